using System.Globalization;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    // ── Huginn and Muninn ──────────────────────────────────────────────────
    //
    // The ravens fly off every few seconds and let their owner see what is
    // around; how often, how many, how far and how long grows with the item.

    internal sealed class HuginMunin
    {
        /// <summary>Seconds between the birds flying off.</summary>
        internal float EveryOf(float growth)
            => Mathf.Lerp(Every, GrownEvery, growth);

        internal float Every = 12.0f;
        internal float GrownEvery = 6.0f;

        // Effect and sound of the birds flying off
        internal string Ravens = "vfx_crow_death";
        internal string Sound  = "sfx_crow_death";

        // What the ravens reveal: for how long, how many and how far
        internal readonly WolfSight Sight = new WolfSight
        {
            Lasts = 4f, GrownLasts = 10f,
            Most = 2, GrownMost = 6,
            Range = 30f, GrownRange = 60f,
            Tint = new Color(1.0f, 0.78f, 0.30f, 1f),
            Glow = 2f,
            Look = "fx_Lightning"
        };

        internal string Describe(ItemDrop.ItemData item)
        {
            // Numbers in the text are rounded for display; the seconds of sight keep one decimal,
            // so 7 seconds shows as "7" and 6.5 as "6.5".
            float growth = AllarixUlfhednar.Growth(item);
            return Loc.T("legend_power_odins_alfodr_ravens",
                Mathf.RoundToInt(EveryOf(growth)).ToString(CultureInfo.InvariantCulture),
                Sight.MostOf(growth).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Sight.RangeOf(growth)).ToString(CultureInfo.InvariantCulture),
                Sight.LastsOf(growth).ToString("0.#", CultureInfo.InvariantCulture));
        }
    }
}
