// The plug-in's own LookAtMe, written from its users: the Sparkleguard's shout that draws foes.
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Look at me: a shout that turns every foe within Radius on the wearer for Lasts seconds, their
    /// blows cut by Cut while it lasts, then rests for Cooldown. Each number grows from its base to
    /// its grown value as the piece grows (growth 0 to 1); the cooldown shortens as it grows.
    /// </summary>
    internal sealed class LookAtMe
    {
        internal float Radius = 12f;
        internal float GrownRadius = 18f;
        internal float Lasts = 6f;
        internal float GrownLasts = 10f;
        internal float Cut = 0.15f;
        internal float GrownCut = 0.3f;
        internal float Cooldown = 30f;
        internal float GrownCooldown = 20f;
        internal string Look = "";
        internal string Sound = "";
        internal Color Tint = new Color(1f, 0.55f, 0.85f, 1f);
        internal float Glow = 2f;

        internal float RadiusOf(float growth) => Mathf.Lerp(Radius, GrownRadius, growth);

        internal float LastsOf(float growth) => Mathf.Lerp(Lasts, GrownLasts, growth);

        internal float CutOf(float growth) => Mathf.Lerp(Cut, GrownCut, growth);

        internal float CooldownOf(float growth) => Mathf.Lerp(Cooldown, GrownCooldown, growth);

        internal string Describe(ItemDrop.ItemData item)
        {
            float growth = AllarixUlfhednar.Growth(item);
            return Loc.T("legend_power_melbelio_sparkleguard_look_at_me",
                Mathf.RoundToInt(RadiusOf(growth)).ToString(CultureInfo.InvariantCulture),
                LastsOf(growth).ToString("0.#", CultureInfo.InvariantCulture),
                Mathf.RoundToInt(CutOf(growth) * 100f).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(CooldownOf(growth)).ToString(CultureInfo.InvariantCulture));
        }
    }
}
