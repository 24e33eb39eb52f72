/*
 * Builds, for four more dragon-set legends, the settings object each one carries and the tooltip
 * text read back from it. Each Attach checks Worn first and returns null when it fails. It then
 * starts from a fresh object and replaces each field from the pack, with that field's initial
 * value as the fallback. A base value is read before its grown partner because the base becomes
 * one end of the grown range. Damage, radius, fire and heal may only rise with growth, while
 * intervals, rests and cooldowns may only fall. Describe casts the state back and yields an empty
 * string when the cast fails; of these four, only Wyrm Stride also overrides Forget.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Reads the Drekis Glare legend from its pack: interval, damage, range, speed, scale, push, looks, sound and PvP share,
    /// each held within its bounds.
    /// </summary>
    internal sealed class DrekisGlareClass : UlfhednarClass
    {
        internal const string Key = "drekis_glare";

        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // A refused Worn check leaves the legend without state, and Describe then returns an
            // empty string.
            if (!Worn(legend, Key, problems)) return null;
            DrekisGlare force = new DrekisGlare();
            force.Every = PackClass.Num(p, "every", force.Every, 1f, 60f);
            // GrownEvery runs from 1 up to the already bounded Every. With every 12, the grown
            // interval may be anywhere from 1 to 12 but never longer.
            force.GrownEvery = PackClass.Num(p, "grown_every", force.GrownEvery, 1f, force.Every);
            force.Damage = PackClass.Num(p, "damage", force.Damage, 0f, 400f);
            // Damage floors GrownDamage. With damage 150, the grown damage is held between 150 and
            // 600.
            force.GrownDamage = PackClass.Num(p, "grown_damage", force.GrownDamage, force.Damage, 600f);
            // Range, speed, scale and push have no grown partner and keep the same bounds at every
            // growth.
            force.Range = PackClass.Num(p, "range", force.Range, 5f, 60f);
            force.Speed = PackClass.Num(p, "speed", force.Speed, 5f, 80f);
            force.Scale = PackClass.Num(p, "scale", force.Scale, 0.5f, 5f);
            force.Push = PackClass.Num(p, "push", force.Push, 0f, 300f);
            force.Look = LegendDefinitions.Str(p, "look", force.Look);
            force.Cast = LegendDefinitions.Str(p, "cast", force.Cast);
            force.Sound = LegendDefinitions.Str(p, "sound", force.Sound);
            force.Pvp = PackClass.Num(p, "pvp", force.Pvp, 0f, 1f);
            return force;
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            DrekisGlare force = state as DrekisGlare;
            // A state of the wrong type, or a null left by a refused Attach, gives an empty string
            // rather than an error.
            return force == null ? "" : force.Describe(item);
        }
    }

    /// <summary>
    /// Reads the Molten Scales legend from its pack: fire, rest, reach, looks and PvP share, each held within its bounds.
    /// </summary>
    internal sealed class MoltenScalesClass : UlfhednarClass
    {
        internal const string Key = "molten_scales";

        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Worn(legend, Key, problems)) return null;
            MoltenScales armour = new MoltenScales();
            armour.Fire = PackClass.Num(p, "fire", armour.Fire, 0f, 300f);
            // Fire floors GrownFire. With fire 50, the grown fire stays between 50 and 400.
            armour.GrownFire = PackClass.Num(p, "grown_fire", armour.GrownFire, armour.Fire, 400f);
            armour.Rest = PackClass.Num(p, "rest", armour.Rest, 0.2f, 30f);
            // Rest caps GrownRest from above, and 0.2 floors it. With rest 5, the grown rest is
            // held between 0.2 and 5.
            armour.GrownRest = PackClass.Num(p, "grown_rest", armour.GrownRest, 0.2f, armour.Rest);
            // Reach has no grown partner and is always kept between 1 and 12.
            armour.Reach = PackClass.Num(p, "reach", armour.Reach, 1f, 12f);
            armour.Look = LegendDefinitions.Str(p, "look", armour.Look);
            armour.Sound = LegendDefinitions.Str(p, "sound", armour.Sound);
            armour.Pvp = PackClass.Num(p, "pvp", armour.Pvp, 0f, 1f);
            return armour;
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            MoltenScales armour = state as MoltenScales;
            return armour == null ? "" : armour.Describe(item);
        }
    }

    /// <summary>
    /// Reads the Wyrm Stride legend from its pack: delay, radius, fire, cooldown, push, looks and PvP share, each held within its
    /// bounds. Forgetting it calms the armour's state.
    /// </summary>
    internal sealed class WyrmStrideClass : UlfhednarClass
    {
        internal const string Key = "wyrm_stride";

        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Worn(legend, Key, problems)) return null;
            WyrmStride step = new WyrmStride();
            step.Delay = PackClass.Num(p, "delay", step.Delay, 0f, 2f);
            step.Radius = PackClass.Num(p, "radius", step.Radius, 1f, 20f);
            // Radius floors GrownRadius, so with radius 4 the grown radius lies between 4 and 30.
            step.GrownRadius = PackClass.Num(p, "grown_radius", step.GrownRadius, step.Radius, 30f);
            step.Fire = PackClass.Num(p, "fire", step.Fire, 0f, 400f);
            step.GrownFire = PackClass.Num(p, "grown_fire", step.GrownFire, step.Fire, 600f);
            step.Cooldown = PackClass.Num(p, "cooldown", step.Cooldown, 0.5f, 60f);
            // Cooldown caps GrownCooldown. With cooldown 8, the grown value sits between 0.5 and
            // 8.
            step.GrownCooldown = PackClass.Num(p, "grown_cooldown", step.GrownCooldown, 0.5f, step.Cooldown);
            step.Push = PackClass.Num(p, "push", step.Push, 0f, 300f);
            step.Look = LegendDefinitions.Str(p, "look", step.Look);
            step.Sound = LegendDefinitions.Str(p, "sound", step.Sound);
            step.Pvp = PackClass.Num(p, "pvp", step.Pvp, 0f, 1f);
            return step;
        }

        internal override void Forget(Legend legend, object state)
        {
            // Like Hoard Wrath's Forget, this one uses neither argument and only calls the static
            // Calm.
            JacksDrekarbrynja.Calm();
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            WyrmStride step = state as WyrmStride;
            return step == null ? "" : step.Describe(item);
        }
    }

    /// <summary>
    /// Reads the Ashen Wings legend from its pack: health threshold, heal, radius, fire, push, cooldown, looks, PvP share, element,
    /// root, ring, tint, glow and words, each held within its bounds.
    /// </summary>
    internal sealed class AshenWingsClass : UlfhednarClass
    {
        internal const string Key = "ashen_wings";

        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Worn(legend, Key, problems)) return null;
            AshenWings wings = new AshenWings();
            // Below stays strictly inside 0 to 1, between 0.05 and 0.9, so it can be neither zero
            // nor a full share.
            wings.Below = PackClass.Num(p, "below", wings.Below, 0.05f, 0.9f);
            wings.Heal = PackClass.Num(p, "heal", wings.Heal, 0f, 1f);
            // Heal floors GrownHeal, and both are capped at 1. With heal 0.3, the grown heal lies
            // between 0.3 and 1.
            wings.GrownHeal = PackClass.Num(p, "grown_heal", wings.GrownHeal, wings.Heal, 1f);
            wings.Radius = PackClass.Num(p, "radius", wings.Radius, 1f, 20f);
            wings.GrownRadius = PackClass.Num(p, "grown_radius", wings.GrownRadius, wings.Radius, 30f);
            wings.Fire = PackClass.Num(p, "fire", wings.Fire, 0f, 500f);
            wings.GrownFire = PackClass.Num(p, "grown_fire", wings.GrownFire, wings.Fire, 800f);
            wings.Push = PackClass.Num(p, "push", wings.Push, 0f, 300f);
            wings.Cooldown = PackClass.Num(p, "cooldown", wings.Cooldown, 10f, 1800f);
            // This cooldown range is far wider than the others in this file, from 10 up to 1800.
            // GrownCooldown sits between 10 and the bounded Cooldown, so with cooldown 300 it runs
            // from 10 to 300.
            wings.GrownCooldown = PackClass.Num(p, "grown_cooldown", wings.GrownCooldown, 10f, wings.Cooldown);
            wings.Look = LegendDefinitions.Str(p, "look", wings.Look);
            wings.Sound = LegendDefinitions.Str(p, "sound", wings.Sound);
            wings.Pvp = PackClass.Num(p, "pvp", wings.Pvp, 0f, 1f);
            // As in Wyrmfall, a missing element passes the text "fire" to Bite, with the current
            // Element only as Bite's second argument.
            wings.Element = LegendDefinitions.Bite(LegendDefinitions.Str(p, "element", "fire"), wings.Element);
            wings.Root = PackClass.Num(p, "root", wings.Root, 0f, 10f);
            wings.Ring = LegendDefinitions.Str(p, "ring", wings.Ring);
            wings.Tint = PackClass.Tone(p, "tint", wings.Tint);
            // Glow is kept between 0 and 8, so a pack can switch it off with 0.
            wings.Glow = PackClass.Num(p, "glow", wings.Glow, 0f, 8f);
            wings.Words = LegendDefinitions.Str(p, "words", wings.Words);
            return wings;
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            AshenWings wings = state as AshenWings;
            return wings == null ? "" : wings.Describe(item);
        }
    }
}
