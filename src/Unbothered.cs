// The plug-in's own Unbothered, written from its users: the Sparkleguard's lightning pulse.
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Unbothered: a pulse of lightning from the wearer's feet that strikes every foe within Radius
    /// for Damage and pushes them by Push (scaled by Pvp against players), then rests for Cooldown.
    /// Each number grows from its base to its grown value as the piece grows (growth 0 to 1); the
    /// cooldown shortens as it grows.
    /// </summary>
    internal sealed class Unbothered
    {
        internal float Cooldown = 20f;
        internal float GrownCooldown = 12f;
        internal float Radius = 5f;
        internal float GrownRadius = 8f;
        internal float Damage = 30f;
        internal float GrownDamage = 60f;
        internal float Push = 40f;
        internal float GrownPush = 80f;
        internal string Look = "";
        internal string Ring = "";
        internal string Sound = "";
        internal Color Tint = new Color(0.6f, 0.8f, 1f, 1f);
        internal float Glow = 2f;
        internal float Pvp = 0.5f;

        internal float CooldownOf(float growth) => Mathf.Lerp(Cooldown, GrownCooldown, growth);

        internal float RadiusOf(float growth) => Mathf.Lerp(Radius, GrownRadius, growth);

        internal float DamageOf(float growth) => Mathf.Lerp(Damage, GrownDamage, growth);

        internal float PushOf(float growth) => Mathf.Lerp(Push, GrownPush, growth);

        internal string Describe(ItemDrop.ItemData item)
        {
            float growth = AllarixUlfhednar.Growth(item);
            return Loc.T("legend_power_melbelio_sparkleguard_unbothered",
                Mathf.RoundToInt(RadiusOf(growth)).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(DamageOf(growth)).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(CooldownOf(growth)).ToString(CultureInfo.InvariantCulture));
        }
    }
}
