// The plug-in's own RedMantle, written from its users: one of the Ulfhednar set's powers.
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The red cloak: when the wearer's health falls below Below, spirits burst out around them within
    /// Radius, burning with Fire and pushing with Push, then it waits Cooldown (shorter when grown);
    /// Pvp scales it against players. The defaults are placeholders inside RedMantleClass's bounds.
    /// </summary>
    internal sealed class RedMantle
    {
        internal float Below = 0.3f;
        internal float Cooldown = 300f;
        internal float GrownCooldown = 180f;
        internal float Radius = 6f;
        internal float GrownRadius = 9f;
        internal float Fire = 40f;
        internal float GrownFire = 80f;
        internal float Push = 60f;
        internal float GrownPush = 100f;
        internal int Spirits = 4;
        internal int GrownSpirits = 8;
        internal string Look = "";
        internal string Howl = "";
        internal Color Tint = new Color(0.85f, 0.2f, 0.1f, 1f);
        internal float Glow = 2f;
        internal float Pvp = 0.5f;

        internal float CooldownOf(float growth) => Mathf.Lerp(Cooldown, GrownCooldown, growth);

        internal float RadiusOf(float growth) => Mathf.Lerp(Radius, GrownRadius, growth);

        internal float FireOf(float growth) => Mathf.Lerp(Fire, GrownFire, growth);

        internal float PushOf(float growth) => Mathf.Lerp(Push, GrownPush, growth);

        internal int SpiritsOf(float growth) => Mathf.RoundToInt(Mathf.Lerp(Spirits, GrownSpirits, growth));

        internal string Describe(ItemDrop.ItemData item)
        {
            float growth = AllarixUlfhednar.Growth(item);
            return Loc.T("legend_power_allarix_ulfhednar_red_mantle",
                Mathf.RoundToInt(Below * 100f).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(RadiusOf(growth)).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(FireOf(growth)).ToString(CultureInfo.InvariantCulture),
                SpiritsOf(growth).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(CooldownOf(growth)).ToString(CultureInfo.InvariantCulture));
        }
    }
}
