using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The sky of the two wolves: kill a certain number of things and a burst swallows what stands round you,
    /// fire and then frost after an instant and a part of the man's own life back.
    /// </summary>
    internal sealed class SkySwallowed : SkollHatiSetPower
    {
        internal int Kills = 15;            // kills that fill the sky
        internal int GrownKills = 8;
        internal float Radius = 8f;         // and the fire takes everything inside
        internal float GrownRadius = 14f;
        internal float Fire = 20f;          // what the flames burn
        internal float GrownFire = 80f;
        internal float Frost = 20f;         // what the cold settles right after
        internal float GrownFrost = 80f;
        internal float Heal = 0.1f;         // share of the maximum life given back
        internal float GrownHeal = 0.2f;
        internal float Push = 80f;
        internal string Look = "fx_fireball_staff_explosion";
        internal string Rime = "fx_DvergerMage_Nova_ring";
        internal string Mend = "vfx_HealthUpgrade";
        internal string Sound = "sfx_wolf_haul";
        internal Color Tint = new Color(1f, 0.16f, 0.07f, 1f);
        internal Color Frosted = new Color(0.78f, 0.90f, 1f, 1f);

        internal SkySwallowed()
        {
            // Four waking pieces of the set are needed, over the base's two.
            Pieces = 4;
        }

        /// <summary>
        /// Never below 1, so the count always has a goal to reach; at growth 1 it is 8 kills.
        /// </summary>
        internal int KillsOf(float growth) =>
            Mathf.Max(1, Mathf.RoundToInt(Mathf.Lerp(Kills, GrownKills, growth)));

        internal float RadiusOf(float growth) => Mathf.Lerp(Radius, GrownRadius, growth);

        internal float FireOf(float growth) => Mathf.Lerp(Fire, GrownFire, growth);

        internal float FrostOf(float growth) => Mathf.Lerp(Frost, GrownFrost, growth);

        /// <summary>
        /// At growth 0.5 the heal share is 0.15, the radius 11 and fire and frost 50 each.
        /// </summary>
        internal float HealOf(float growth) => Mathf.Lerp(Heal, GrownHeal, growth);

        internal string Describe(ItemDrop.ItemData item)
        {
            float t = AllarixUlfhednar.Growth(item);
            // This key must match the literal DalrotiaSkollHati uses; the count ignores the waking
            // gate.
            int worn = DalrotiaSkollHati.WornOf("sky_swallowed", Set);
            return Loc.T("legend_power_dalrotia_skollhati_sky",
                worn.ToString(CultureInfo.InvariantCulture),
                Pieces.ToString(CultureInfo.InvariantCulture),
                KillsOf(t).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(RadiusOf(t)).ToString(CultureInfo.InvariantCulture));
        }
    }
}
