/*
 * Turns the cursed sword's definition values into live power objects, one class per power. Each
 * Attach creates a fresh power object, overwrites its defaults with values read from the parameter
 * dictionary (numbers clamped to fixed ranges, strings and flags taken as given) and returns it as
 * the legend's state. Forge and Describe later receive that state back, cast it to their power
 * type and return an empty string when the cast fails. Where a power has session state, Forget
 * passes straight to the power's own Forget.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>Base for the cursed sword's power classes: clamped reads of
    /// the definition values, and the check that a power making a new network
    /// prefab sits on a shipped legendary, not in a slot.</summary>
    internal abstract class CursedClass : LegendPowerClass
    {
        /// <summary>
        /// Returns true when legend.Slot is zero or negative. Otherwise it adds a problem line
        /// naming the legend and the power, and returns false so the caller can refuse to build the
        /// power.
        /// </summary>
        protected static bool Shipped(Legend legend, string name, List<string> problems)
        {
            if (legend.Slot <= 0) return true;
            problems.Add("legend " + legend.Id + " " + name + " makes a new network prefab, so it works only on a shipped legendary, not in a slot");
            return false;
        }

        /// <summary>
        /// Whatever LegendDefinitions.Num returns, including the fallback `now`, is clamped into
        /// [low, high]. For example, a "speed" of 200 read with bounds 10 to 180 becomes 180.
        /// </summary>
        protected static float Num(Dictionary<string, object> p, string key, float now, float low, float high)
        {
            return Mathf.Clamp(LegendDefinitions.Num(p, key, now), low, high);
        }

        /// <summary>
        /// This is the integer form of Num, using Mathf.Clamp's int overload. For example, a "most"
        /// of 0 read with bounds 1 to 24 becomes 1.
        /// </summary>
        protected static int Int(Dictionary<string, object> p, string key, int now, int low, int high)
        {
            return Mathf.Clamp(LegendDefinitions.Int(p, key, now), low, high);
        }
    }

    /// <summary>
    /// Blood arc is the only power here that calls Shipped, so it is the only one refused on a
    /// slotted legend.
    /// </summary>
    internal sealed class BloodArcClass : CursedClass
    {
        internal const string Key = "blood_arc";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // On a slotted legend the problem is recorded and null becomes the state. Forge and
            // Describe turn a null state into an empty string.
            if (!Shipped(legend, Key, problems)) return null;
            BloodArc arc = new BloodArc();
            arc.Share = Num(p, "share", arc.Share, 0f, 4f);
            arc.Speed = Num(p, "speed", arc.Speed, 10f, 180f);
            arc.Range = Num(p, "range", arc.Range, 4f, 60f);
            arc.Cooldown = Num(p, "cooldown", arc.Cooldown, 0f, 10f);
            arc.Gain = Num(p, "gain", arc.Gain, 0f, 1f);
            // The lower bound of 1 keeps the count from reaching zero or going negative.
            arc.Most = Int(p, "most", arc.Most, 1, 24);
            arc.Push = Num(p, "push", arc.Push, 0f, 400f);
            arc.Scale = Num(p, "scale", arc.Scale, 0.3f, 5f);
            // String fields are not range-checked. Each keeps the power's own default when the key
            // is absent.
            arc.Source = LegendDefinitions.Str(p, "source", arc.Source);
            arc.Cast = LegendDefinitions.Str(p, "cast", arc.Cast);
            arc.Hit = LegendDefinitions.Str(p, "hit", arc.Hit);
            arc.Sound = LegendDefinitions.Str(p, "sound", arc.Sound);
            return arc;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            BloodArc arc = state as BloodArc;
            // Forge is delegated to the power. A state of any other type yields "".
            return arc == null ? "" : arc.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            BloodArc arc = state as BloodArc;
            // Describe additionally needs arc.Made to be set. Until it is, the arc adds nothing to
            // the item's description.
            return arc != null && arc.Made != null ? arc.Describe(item) : "";
        }
    }

    /// <summary>
    /// Has no Shipped check, so this power attaches to slotted legends too.
    /// </summary>
    internal sealed class DvalinsRansomClass : CursedClass
    {
        internal const string Key = "dvalins_ransom";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            DvalinsRansom ransom = new DvalinsRansom();
            ransom.Radius = Num(p, "radius", ransom.Radius, 2f, 30f);
            ransom.Share = Num(p, "share", ransom.Share, 0f, 4f);
            ransom.Push = Num(p, "push", ransom.Push, 0f, 600f);
            ransom.Stagger = Num(p, "stagger", ransom.Stagger, 0f, 20f);
            // The floor of 0.5 seconds here differs from blood arc's 0. A zero cooldown is not
            // allowed for the ransom.
            ransom.Cooldown = Num(p, "cooldown", ransom.Cooldown, 0.5f, 60f);
            ransom.Life = Num(p, "life", ransom.Life, 1f, 20f);
            ransom.Most = Int(p, "most", ransom.Most, 1, 24);
            // Gap is kept between 0.01 and 0.5.
            ransom.Gap = Num(p, "gap", ransom.Gap, 0.01f, 0.5f);
            ransom.Look = LegendDefinitions.Str(p, "look", ransom.Look);
            ransom.Flash = LegendDefinitions.Str(p, "flash", ransom.Flash);
            ransom.Sound = LegendDefinitions.Str(p, "sound", ransom.Sound);
            ransom.Mark = LegendDefinitions.Str(p, "mark", ransom.Mark);
            return ransom;
        }

        /// <summary>
        /// Tyrfing.Woke also calls this power's Forget directly on each spawn.
        /// </summary>
        internal override void Forget(Legend legend, object state)
        {
            (state as DvalinsRansom)?.Forget();
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            DvalinsRansom ransom = state as DvalinsRansom;
            return ransom == null ? "" : ransom.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            DvalinsRansom ransom = state as DvalinsRansom;
            return ransom == null ? "" : ransom.Describe(item);
        }
    }

    internal sealed class BareTheBladeClass : CursedClass
    {
        internal const string Key = "bare_the_blade";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            BareTheBlade bare = new BareTheBlade();
            // Range and reach are bounded separately: range to 0.5–12, reach to 1–10.
            bare.Range = Num(p, "range", bare.Range, 0.5f, 12f);
            bare.Share = Num(p, "share", bare.Share, 0f, 6f);
            bare.Angle = Num(p, "angle", bare.Angle, 10f, 180f);
            bare.Reach = Num(p, "reach", bare.Reach, 1f, 10f);
            bare.Push = Num(p, "push", bare.Push, 0f, 600f);
            bare.Stagger = Num(p, "stagger", bare.Stagger, 0f, 20f);
            bare.Stamina = Num(p, "stamina", bare.Stamina, 0f, 100f);
            bare.Cooldown = Num(p, "cooldown", bare.Cooldown, 0f, 30f);
            // Hold is kept between 0.05 and 1.5.
            bare.Hold = Num(p, "hold", bare.Hold, 0.05f, 1.5f);
            bare.Start = LegendDefinitions.Str(p, "start", bare.Start);
            bare.Look = LegendDefinitions.Str(p, "look", bare.Look);
            bare.Sound = LegendDefinitions.Str(p, "sound", bare.Sound);
            return bare;
        }

        /// <summary>
        /// Clears the power's session state. It is reached through the class and also from
        /// Tyrfing.Woke.
        /// </summary>
        internal override void Forget(Legend legend, object state)
        {
            (state as BareTheBlade)?.Forget();
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            BareTheBlade bare = state as BareTheBlade;
            return bare == null ? "" : bare.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            BareTheBlade bare = state as BareTheBlade;
            return bare == null ? "" : bare.Describe(item);
        }
    }

    /// <summary>
    /// Has no Forget override, and Tyrfing.Woke does not reset this power either.
    /// </summary>
    internal sealed class ThreeEvilsClass : CursedClass
    {
        internal const string Key = "three_evils";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            ThreeEvils evil = new ThreeEvils();
            // Chain is clamped to 1–12 and blows to 1–6, so both are always at least 1.
            evil.Chain = Int(p, "chain", evil.Chain, 1, 12);
            evil.Blows = Int(p, "blows", evil.Blows, 1, 6);
            evil.Gap = Num(p, "gap", evil.Gap, 0.02f, 1f);
            evil.Share = Num(p, "share", evil.Share, 0f, 4f);
            evil.Radius = Num(p, "radius", evil.Radius, 0.5f, 12f);
            evil.Reach = Num(p, "reach", evil.Reach, 0.5f, 12f);
            evil.Hunt = Num(p, "hunt", evil.Hunt, 2f, 40f);
            // HuntShare has a floor of 1, unlike the other share values, which may be 0.
            evil.HuntShare = Num(p, "hunt_share", evil.HuntShare, 1f, 6f);
            evil.Push = Num(p, "push", evil.Push, 0f, 600f);
            evil.Stagger = Num(p, "stagger", evil.Stagger, 0f, 20f);
            evil.Look = LegendDefinitions.Str(p, "look", evil.Look);
            evil.Sound = LegendDefinitions.Str(p, "sound", evil.Sound);
            evil.Mighty = LegendDefinitions.Str(p, "mighty", evil.Mighty);
            return evil;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            ThreeEvils evil = state as ThreeEvils;
            return evil == null ? "" : evil.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            ThreeEvils evil = state as ThreeEvils;
            return evil == null ? "" : evil.Describe(item);
        }
    }

    internal sealed class SvafrlamisDoomClass : CursedClass
    {
        internal const string Key = "svafrlamis_doom";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            SvafrlamisDoom doom = new SvafrlamisDoom();
            // The 0.2 floor matches the Mathf.Max(0.2f, doom.Hold) in Tyrfing.Curse, so the charge
            // time never drops below 0.2 seconds.
            doom.Hold = Num(p, "hold", doom.Hold, 0.2f, 4f);
            doom.Lasts = Num(p, "lasts", doom.Lasts, 1f, 20f);
            // Bite is kept within 0 to 0.15.
            doom.Bite = Num(p, "bite", doom.Bite, 0f, 0.15f);
            doom.Cap = Num(p, "cap", doom.Cap, 0f, 2000f);
            doom.Radius = Num(p, "radius", doom.Radius, 2f, 30f);
            doom.Share = Num(p, "share", doom.Share, 0f, 8f);
            doom.Push = Num(p, "push", doom.Push, 0f, 600f);
            doom.Stagger = Num(p, "stagger", doom.Stagger, 0f, 20f);
            doom.Stamina = Num(p, "stamina", doom.Stamina, 0f, 100f);
            // The doom's cooldown is at least 1 second and at most 120.
            doom.Cooldown = Num(p, "cooldown", doom.Cooldown, 1f, 120f);
            doom.Charge = LegendDefinitions.Str(p, "charge", doom.Charge);
            doom.Sound = LegendDefinitions.Str(p, "sound", doom.Sound);
            doom.Split = LegendDefinitions.Str(p, "split", doom.Split);
            doom.Ring = LegendDefinitions.Str(p, "ring", doom.Ring);
            doom.Hit = LegendDefinitions.Str(p, "hit", doom.Hit);
            return doom;
        }

        internal override void Forget(Legend legend, object state)
        {
            (state as SvafrlamisDoom)?.Forget();
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            SvafrlamisDoom doom = state as SvafrlamisDoom;
            return doom == null ? "" : doom.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            SvafrlamisDoom doom = state as SvafrlamisDoom;
            return doom == null ? "" : doom.Describe(item);
        }
    }

    /// <summary>
    /// The blood debt's Bound and Standing values drive Tyrfing.Keeping (unequip refusal) and
    /// Tyrfing.Slower (stamina reduction).
    /// </summary>
    internal sealed class BloodDebtClass : CursedClass
    {
        internal const string Key = "blood_debt";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            BloodDebt debt = new BloodDebt();
            // Window is kept between 5 and 600 and Every between 1 and 120. Steps is clamped to
            // 1–9 on the next lines.
            debt.Window = Num(p, "window", debt.Window, 5f, 600f);
            debt.Every = Num(p, "every", debt.Every, 1f, 120f);
            debt.Steps = Int(p, "steps", debt.Steps, 1, 9);
            debt.Regen = Num(p, "regen", debt.Regen, 0f, 0.5f);
            debt.Bleed = Num(p, "bleed", debt.Bleed, 0f, 40f);
            // Bound is read with LegendDefinitions.Bool and is not clamped.
            debt.Bound = LegendDefinitions.Bool(p, "bound", debt.Bound);
            debt.Warn = LegendDefinitions.Str(p, "warn", debt.Warn);
            debt.Look = LegendDefinitions.Str(p, "look", debt.Look);
            return debt;
        }

        /// <summary>
        /// Tyrfing.Woke also calls this Forget on each spawn.
        /// </summary>
        internal override void Forget(Legend legend, object state)
        {
            (state as BloodDebt)?.Forget();
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            BloodDebt debt = state as BloodDebt;
            return debt == null ? "" : debt.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            BloodDebt debt = state as BloodDebt;
            return debt == null ? "" : debt.Describe(item);
        }
    }
}
