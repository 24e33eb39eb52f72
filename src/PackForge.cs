/*
 * Holds four standalone powers whose paired numbers blend from a base value to a grown value by
 * the item's growth and feed a localized description. They follow the same pattern as the set
 * powers but not their base class, so each carries its own Pvp and none has a piece count. Several
 * pairs fall as growth rises, such as intervals and cooldowns; Mathf.Lerp handles these the same
 * way as rising pairs. Describe reads growth from JacksDrekarbrynja.Growth and formats each number
 * with the invariant culture, some rounded to whole numbers and some to one decimal.
 */
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class DrekisGlare
    {
        internal float Every = 8f;
        internal float GrownEvery = 4f;
        internal float Damage = 40f;
        internal float GrownDamage = 160f;
        internal float Range = 30f;
        internal float Speed = 30f;
        internal float Scale = 1.4f;
        internal float Push = 20f;
        internal string Look = "Imp_fireball_projectile";
        internal string Cast = "vfx_FlameBall_launch";
        internal string Sound = "sfx_imp_fireball_launch";
        internal float Pvp = 0.5f;

        /// <summary>
        /// Every shrinks as growth rises: growth 0.5 gives 6 and growth 1 gives 4. Lerp clamps
        /// growth outside 0..1.
        /// </summary>
        internal float EveryOf(float growth) { return Mathf.Lerp(Every, GrownEvery, growth); }
        internal float DamageOf(float growth) { return Mathf.Lerp(Damage, GrownDamage, growth); }

        internal string Describe(ItemDrop.ItemData item)
        {
            float g = JacksDrekarbrynja.Growth(item);
            // Both values are rounded to whole numbers for the text. At growth 0.625 the interval
            // is 5.5, which rounds to the even 6.
            return Loc.T("legend_power_jacks_drekarbrynja_glare", new object[] {
                Mathf.RoundToInt(EveryOf(g)).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(DamageOf(g)).ToString(CultureInfo.InvariantCulture) });
        }
    }

    internal sealed class MoltenScales
    {
        internal float Fire = 15f;
        internal float GrownFire = 60f;
        internal float Rest = 2f;
        internal float GrownRest = 1f;
        internal float Reach = 5f;
        internal string Look = "vfx_FireballHit";
        internal string Sound = "sfx_fader_fissure_fire";
        internal float Pvp = 0.5f;

        internal float FireOf(float growth) { return Mathf.Lerp(Fire, GrownFire, growth); }
        /// <summary>
        /// Rest falls from 2 at growth 0 to 1 at growth 1.
        /// </summary>
        internal float RestOf(float growth) { return Mathf.Lerp(Rest, GrownRest, growth); }

        internal string Describe(ItemDrop.ItemData item)
        {
            float g = JacksDrekarbrynja.Growth(item);
            // Rest keeps one decimal through the "0.#" format, so growth 0.5 shows 1.5 and a whole
            // value shows without a trailing .0.
            return Loc.T("legend_power_jacks_drekarbrynja_scales", new object[] {
                Mathf.RoundToInt(FireOf(g)).ToString(CultureInfo.InvariantCulture),
                RestOf(g).ToString("0.#", CultureInfo.InvariantCulture) });
        }
    }

    internal sealed class WyrmStride
    {
        internal float Delay = 0.45f;
        internal float Radius = 3f;
        internal float GrownRadius = 5f;
        internal float Fire = 20f;
        internal float GrownFire = 80f;
        internal float Cooldown = 4f;
        internal float GrownCooldown = 2f;
        internal float Push = 30f;
        internal string Look = "fx_fireskeleton_nova";
        internal string Sound = "sfx_fader_fissure_fire";
        internal float Pvp = 0.5f;

        internal float RadiusOf(float growth) { return Mathf.Lerp(Radius, GrownRadius, growth); }
        internal float FireOf(float growth) { return Mathf.Lerp(Fire, GrownFire, growth); }
        /// <summary>
        /// Cooldown halves across growth: 4 at 0, 3 at 0.5 and 2 at 1.
        /// </summary>
        internal float CooldownOf(float growth) { return Mathf.Lerp(Cooldown, GrownCooldown, growth); }

        internal string Describe(ItemDrop.ItemData item)
        {
            float g = JacksDrekarbrynja.Growth(item);
            // Delay and Push do not appear in the text; only radius, fire and cooldown do.
            return Loc.T("legend_power_jacks_drekarbrynja_stride", new object[] {
                Mathf.RoundToInt(RadiusOf(g)).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(FireOf(g)).ToString(CultureInfo.InvariantCulture),
                CooldownOf(g).ToString("0.#", CultureInfo.InvariantCulture) });
        }
    }

    internal sealed class AshenWings
    {
        /// <summary>
        /// Root has no initializer and starts at 0. It appears only in the Words variant of the
        /// description.
        /// </summary>
        internal float Root;
        internal float Below = 0.35f;
        internal float Heal = 0.1f;
        internal float GrownHeal = 0.25f;
        internal float Radius = 5f;
        internal float GrownRadius = 8f;
        internal float Fire = 30f;
        internal float GrownFire = 120f;
        internal float Push = 80f;
        internal float Cooldown = 120f;
        internal float GrownCooldown = 60f;
        internal string Look = "fx_fireball_staff_explosion";
        internal string Sound = "sfx_dragon_alerted";
        internal float Pvp = 0.5f;
        internal HitData.DamageType Element = HitData.DamageType.Fire;
        internal string Ring = "";
        /// <summary>
        /// Takes its default colour from JacksDrekarbrynja.Ember when the object is built.
        /// </summary>
        internal Color Tint = JacksDrekarbrynja.Ember;
        internal float Glow = 1.4f;
        internal string Words = "";

        internal float HealOf(float growth) { return Mathf.Lerp(Heal, GrownHeal, growth); }
        internal float RadiusOf(float growth) { return Mathf.Lerp(Radius, GrownRadius, growth); }
        internal float FireOf(float growth) { return Mathf.Lerp(Fire, GrownFire, growth); }
        internal float CooldownOf(float growth) { return Mathf.Lerp(Cooldown, GrownCooldown, growth); }

        internal string Describe(ItemDrop.ItemData item)
        {
            float g = JacksDrekarbrynja.Growth(item);
            // Below is a fraction shown as a percent, unaffected by growth: 0.35 gives 35.
            string below = Mathf.RoundToInt(Below * 100f).ToString(CultureInfo.InvariantCulture);
            string fire = Mathf.RoundToInt(FireOf(g)).ToString(CultureInfo.InvariantCulture);
            string radius = Mathf.RoundToInt(RadiusOf(g)).ToString(CultureInfo.InvariantCulture);
            string cooldown = Mathf.RoundToInt(CooldownOf(g)).ToString(CultureInfo.InvariantCulture);
            // A non-empty Words picks the key Words + "_power" and puts Root, with one decimal,
            // where the default text puts the heal percent. The other four arguments keep their
            // places.
            if (Words.Length > 0)
                return Loc.T(Words + "_power", new object[] {
                    below, fire, radius, Root.ToString("0.#", CultureInfo.InvariantCulture), cooldown });
            // Heal is shown as a whole percent: growth 0 gives 10, 0.5 gives 18 (17.5 rounded to
            // even) and 1 gives 25.
            return Loc.T("legend_power_jacks_drekarbrynja_wings", new object[] {
                below, fire, radius,
                Mathf.RoundToInt(HealOf(g) * 100f).ToString(CultureInfo.InvariantCulture), cooldown });
        }
    }
}
