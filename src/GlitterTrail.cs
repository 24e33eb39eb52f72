// The plug-in's own GlitterTrail, written from its users: the Sparkleguard's trail of glitter that slows foes.
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// A trail the wearer leaves: how wide it is, how long it lasts, how much it slows a foe in it
    /// and how often it can be laid, each growing from its base value to its grown value as the
    /// piece grows (growth 0 to 1), with its glow, look and sound. The pack's numbers replace the
    /// defaults here, within the bounds GlitterTrailClass holds them to.
    /// </summary>
    internal sealed class GlitterTrail
    {
        internal float Radius = 1.5f;
        internal float GrownRadius = 3f;
        internal float Lasts = 4f;
        internal float GrownLasts = 8f;
        internal float Slow = 0.2f;
        internal float GrownSlow = 0.4f;
        internal float Cooldown = 10f;
        internal float GrownCooldown = 6f;
        internal float Glow = 2f;
        internal string Look = "";
        internal string Sound = "";

        internal float RadiusOf(float growth) => Mathf.Lerp(Radius, GrownRadius, growth);

        internal float LastsOf(float growth) => Mathf.Lerp(Lasts, GrownLasts, growth);

        internal float SlowOf(float growth) => Mathf.Lerp(Slow, GrownSlow, growth);

        internal float CooldownOf(float growth) => Mathf.Lerp(Cooldown, GrownCooldown, growth);

        internal string Describe(ItemDrop.ItemData item)
        {
            float growth = AllarixUlfhednar.Growth(item);
            return Loc.T("legend_power_melbelio_sparkleguard_glitter_trail",
                RadiusOf(growth).ToString("0.#", CultureInfo.InvariantCulture),
                LastsOf(growth).ToString("0.#", CultureInfo.InvariantCulture),
                Mathf.RoundToInt(SlowOf(growth) * 100f).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(CooldownOf(growth)).ToString(CultureInfo.InvariantCulture));
        }
    }
}
