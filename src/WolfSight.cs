// The plug-in's own WolfSight, written from its users: the marking sight a legendary piece gives.
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// A sight that marks creatures near the wearer: how long a mark lasts, how many can be marked
    /// at once and how far it reaches, each growing from its base value to its grown value as the
    /// piece grows (growth 0 to 1), with the tint and glow the marked wear and the effect shown.
    /// </summary>
    internal sealed class WolfSight
    {
        internal float Lasts = 4f;
        internal float GrownLasts = 10f;
        internal int Most = 2;
        internal int GrownMost = 6;
        internal float Range = 30f;
        internal float GrownRange = 60f;
        internal Color Tint = new Color(1f, 0.78f, 0.3f, 1f);
        internal float Glow = 2f;
        internal string Look = "";

        internal float LastsOf(float growth)
        {
            return Mathf.Lerp(Lasts, GrownLasts, growth);
        }

        internal int MostOf(float growth)
        {
            return Mathf.RoundToInt(Mathf.Lerp(Most, GrownMost, growth));
        }

        internal float RangeOf(float growth)
        {
            return Mathf.Lerp(Range, GrownRange, growth);
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            float growth = AllarixUlfhednar.Growth(item);
            return Loc.T("legend_power_allarix_ulfhednar_wolf_sight",
                MostOf(growth).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(RangeOf(growth)).ToString(CultureInfo.InvariantCulture),
                LastsOf(growth).ToString("0.#", CultureInfo.InvariantCulture));
        }
    }
}
