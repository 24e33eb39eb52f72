using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The frost half of the legendary gaze: how often its breath comes and how much frost it carries,
    /// new and fully grown, with its look, sound and share against players.
    /// </summary>
    internal sealed class HatiGaze
    {
        /// <summary>Seconds between breaths when the piece is new, and when it is fully grown.</summary>
        internal float Every = 10f;
        /// <summary>
        /// Growth runs 0 to 1; Lerp clamps it, so values outside that range give the new or grown
        /// figure.
        /// </summary>
        internal float GrownEvery = 5f;

        /// <summary>Frost each breath wears a foe down with, new and grown.</summary>
        internal float Frost = 20f;
        internal float GrownFrost = 80f;

        /// <summary>The hit effect, the sound and the gaze's colour and glow.</summary>
        internal string Look = "fx_iceshard_hit";
        internal string Sound = "sfx_ice_destroyed";
        internal Color Tint = new Color(0.78f, 0.9f, 1f, 1f);
        internal float Glow = 1.6f;

        /// <summary>The share of it that lands on a player.</summary>
        internal float Pvp = 0.5f;

        /// <summary>Seconds between breaths at this growth.</summary>
        internal float EveryOf(float growth) { return Mathf.Lerp(Every, GrownEvery, growth); }

        /// <summary>Frost each breath wears a foe down with, in points.</summary>
        internal float FrostOf(float growth) { return Mathf.Lerp(Frost, GrownFrost, growth); }

        /// <summary>The item's own hover line, naming what the gaze does while it is worn.</summary>
        internal string Describe(ItemDrop.ItemData item)
        {
            float growth = AllarixUlfhednar.Growth(item);
            // Both figures are rounded to whole numbers in the line, so 7.5 seconds reads as 8.
            return Loc.T("legend_power_dalrotia_skollhati_gaze",
                Mathf.RoundToInt(EveryOf(growth)).ToString(System.Globalization.CultureInfo.InvariantCulture), Mathf.RoundToInt(FrostOf(growth)).ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}
