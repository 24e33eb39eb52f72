using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The fire half of the legendary gaze – the bite: how much fire a bolt carries and the pause between
    /// bolts, new and fully grown, with its reach, look, sound and share against players. The frost half
    /// is in Gaze.cs.
    /// </summary>
    internal sealed class SkollsEmber
    {
        /// <summary>Fire each bolt carries, new and grown.</summary>
        internal float Fire = 15f;
        internal float GrownFire = 60f;

        /// <summary>The pause after each bite, new and grown.</summary>
        internal float Rest = 3f;
        /// <summary>
        /// Unlike Fire, the rest shortens with growth: 3 seconds new, 1.5 grown.
        /// </summary>
        internal float GrownRest = 1.5f;

        /// <summary>How far the gaze reaches, in metres.</summary>
        internal float Reach = 6f;

        /// <summary>The bolt's flame, its sound and the glow's colour.</summary>
        internal string Look = "fx_DvergerMage_Fire_hit";
        internal string Sound = "sfx_wolf_attack";
        internal Color Tint = new Color(1f, 0.16f, 0.07f, 1f);
        internal float Glow = 2.2f;
        internal float Pvp = 0.5f;

        /// <summary>Fire one bite carries at this growth.</summary>
        internal float FireOf(float growth) { return Mathf.Lerp(Fire, GrownFire, growth); }

        /// <summary>The pause after a bite, in seconds.</summary>
        internal float RestOf(float growth) { return Mathf.Lerp(Rest, GrownRest, growth); }

        /// <summary>The bite's own hover line – the numbers it bites with, read off the item.</summary>
        internal string Describe(ItemDrop.ItemData item)
        {
            float growth = AllarixUlfhednar.Growth(item);
            return Loc.T("legend_power_dalrotia_skollhati_ember",
                Mathf.RoundToInt(FireOf(growth)).ToString(System.Globalization.CultureInfo.InvariantCulture), RestOf(growth).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// The fire round of the legendary gaze: its radius, the fire each round carries and the cooldown
    /// between rounds, new and fully grown.
    /// </summary>
    internal sealed class EmberTracks
    {
        /// <summary>How far a round reaches, new and grown.</summary>
        internal float Radius = 3f;
        /// <summary>
        /// Growth 0.5 gives a radius of 4, fire 37.5 and a cooldown of 4.5.
        /// </summary>
        internal float GrownRadius = 5f;

        /// <summary>What one round of it burns at, new and grown.</summary>
        internal float Fire = 15f;
        internal float GrownFire = 60f;

        /// <summary>Seconds between rounds, new and grown.</summary>
        internal float Cooldown = 6f;
        internal float GrownCooldown = 3f;

        /// <summary>Its own flame, sound and glow.</summary>
        internal string Look = "fx_fireball_staff_explosion";
        internal string Sound = "sfx_wolf_alerted";
        internal Color Tint = new Color(1f, 0.16f, 0.07f, 1f);
        internal float Glow = 2.2f;
        internal float Pvp = 0.5f;

        /// <summary>Each measure at this growth.</summary>
        internal float RadiusOf(float growth) { return Mathf.Lerp(Radius, GrownRadius, growth); }
        internal float FireOf(float growth) { return Mathf.Lerp(Fire, GrownFire, growth); }
        internal float CooldownOf(float growth) { return Mathf.Lerp(Cooldown, GrownCooldown, growth); }

        /// <summary>The round's hover line – its three measures, read off the item.</summary>
        internal string Describe(ItemDrop.ItemData item)
        {
            float growth = AllarixUlfhednar.Growth(item);
            // Radius and fire are rounded to whole numbers in the line; 37.5 fire reads as 38. The
            // cooldown keeps one decimal.
            return Loc.T("legend_power_dalrotia_skollhati_tracks",
                Mathf.RoundToInt(RadiusOf(growth)).ToString(System.Globalization.CultureInfo.InvariantCulture), Mathf.RoundToInt(FireOf(growth)).ToString(System.Globalization.CultureInfo.InvariantCulture), CooldownOf(growth).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture));
        }

    }
}
