using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The rime pelt: a heavy blow, at least 15% of your life by default, wakes it, and what lands after it
    /// lands the lesser number for a few seconds; then the pelt rests before it can wake again.
    /// </summary>
    internal sealed class RimePelt
    {
        /// <summary>
        /// With 200 maximum life the default needs a single blow of 30.
        /// </summary>
        internal float Above = 0.15f;       // a single blow must take at least this fraction of the maximum life
        internal float Cut = 0.20f;         // share taken off what lands after
        internal float GrownCut = 0.40f;
        internal float Lasts = 4f;          // seconds the cut lasts
        internal float GrownLasts = 6f;
        internal float Cooldown = 30f;      // seconds before the pelt can wake again
        internal float GrownCooldown = 15f;
        internal string Look = "fx_DvergerMage_Ice_hit";
        internal string Sound = "sfx_ice_destroyed";
        internal Color Tint = new Color(0.78f, 0.90f, 1f, 1f);
        internal float Glow = 1.6f;

        /// <summary>
        /// Mathf.Lerp clamps growth to 0..1. At growth 0.5 the cut is 0.30 for 5 s with a 22.5 s
        /// cooldown, which Describe shows as 22.
        /// </summary>
        internal float CutOf(float growth) => Mathf.Lerp(Cut, GrownCut, growth);

        internal float LastsOf(float growth) => Mathf.Lerp(Lasts, GrownLasts, growth);

        internal float CooldownOf(float growth) => Mathf.Lerp(Cooldown, GrownCooldown, growth);

        internal string Describe(ItemDrop.ItemData item)
        {
            float t = AllarixUlfhednar.Growth(item);
            return Loc.T("legend_power_dalrotia_skollhati_pelt",
                Mathf.RoundToInt(Above * 100f).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(CutOf(t) * 100f).ToString(CultureInfo.InvariantCulture),
                LastsOf(t).ToString("0.#", CultureInfo.InvariantCulture),
                Mathf.RoundToInt(CooldownOf(t)).ToString(CultureInfo.InvariantCulture));
        }
    }
}
