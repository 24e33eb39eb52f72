/*
 * Turns each dragon-set legend's pack entries into a fresh settings object, and later turns that
 * object back into tooltip text. Attach first passes the legend, its key and the problems list to
 * Worn, and returns null when Worn refuses. Otherwise it reads every value with the new object's
 * own field as the fallback, and any base value is read before its grown partner. Describe
 * receives whatever Attach returned as state and hands it to that object's own Describe. It yields
 * an empty string when the state is null or of another type. In this file only Hoard Wrath also
 * acts on Forget.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Reads the Dragonfire legend from its pack: set, pieces, fire, rest, looks and PvP share, each held within its bounds.
    /// </summary>
    internal sealed class DragonfireClass : UlfhednarClass
    {
        /// <summary>
        /// Key feeds both Name and the Worn check, so the name the base class sees and the key that
        /// is checked cannot differ.
        /// </summary>
        internal const string Key = "dragonfire";

        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // When Worn refuses, no state is made. Describe later receives null and returns an
            // empty string.
            if (!Worn(legend, Key, problems)) return null;
            // A new object is made on every Attach, so its initial field values act as the
            // fallbacks for any key the pack leaves out.
            Dragonfire mark = new Dragonfire();
            mark.Set = LegendDefinitions.Str(p, "set", mark.Set);
            mark.Pieces = PackClass.Int(p, "pieces", mark.Pieces, 1, 4);
            mark.Fire = PackClass.Num(p, "fire", mark.Fire, 0f, 300f);
            // Fire has to be read first because its bounded value is the floor here, so the grown
            // fire can never be lower. With fire 120, grown_fire is held between 120 and 400.
            mark.GrownFire = PackClass.Num(p, "grown_fire", mark.GrownFire, mark.Fire, 400f);
            mark.Rest = PackClass.Num(p, "rest", mark.Rest, 0.1f, 10f);
            mark.Look = LegendDefinitions.Str(p, "look", mark.Look);
            mark.Sound = LegendDefinitions.Str(p, "sound", mark.Sound);
            mark.Pvp = PackClass.Num(p, "pvp", mark.Pvp, 0f, 1f);
            return mark;
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            Dragonfire mark = state as Dragonfire;
            return mark == null ? "" : mark.Describe(item);
        }
    }

    /// <summary>
    /// Reads the Hoard Wrath legend from its pack: set, pieces, interval, gap, cone range and angle, fire, kills, looks, tint and
    /// PvP share, each held within its bounds. Forgetting it calms the armour's state.
    /// </summary>
    internal sealed class HoardWrathClass : UlfhednarClass
    {
        internal const string Key = "hoard_wrath";

        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // Same flow as Dragonfire. A refused Worn check yields no state at all.
            if (!Worn(legend, Key, problems)) return null;
            HoardWrath wrath = new HoardWrath();
            wrath.Set = LegendDefinitions.Str(p, "set", wrath.Set);
            wrath.Pieces = PackClass.Int(p, "pieces", wrath.Pieces, 1, 4);
            wrath.Every = PackClass.Int(p, "every", wrath.Every, 2, 20);
            wrath.Gap = PackClass.Num(p, "gap", wrath.Gap, 0.5f, 10f);
            wrath.Range = PackClass.Num(p, "range", wrath.Range, 2f, 20f);
            wrath.Angle = PackClass.Num(p, "angle", wrath.Angle, 5f, 80f);
            wrath.Fire = PackClass.Num(p, "fire", wrath.Fire, 0f, 300f);
            // Fire is read first because it floors GrownFire. With fire 80, the grown value stays
            // between 80 and 400.
            wrath.GrownFire = PackClass.Num(p, "grown_fire", wrath.GrownFire, wrath.Fire, 400f);
            wrath.Kills = PackClass.Int(p, "kills", wrath.Kills, 1, 100);
            // Kills caps the grown count from above instead of flooring it. With kills 30,
            // grown_kills is held between 1 and 30, so growth can only keep or lower the count.
            wrath.GrownKills = PackClass.Int(p, "grown_kills", wrath.GrownKills, 1, wrath.Kills);
            wrath.Look = LegendDefinitions.Str(p, "look", wrath.Look);
            wrath.Start = LegendDefinitions.Str(p, "start", wrath.Start);
            wrath.Tint = PackClass.Tone(p, "tint", wrath.Tint);
            wrath.Pvp = PackClass.Num(p, "pvp", wrath.Pvp, 0f, 1f);
            return wrath;
        }

        internal override void Forget(Legend legend, object state)
        {
            // Forget uses neither the legend nor the state it is given. It only calls the static
            // Calm.
            JacksDrekarbrynja.Calm();
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            HoardWrath wrath = state as HoardWrath;
            return wrath == null ? "" : wrath.Describe(item);
        }
    }

    /// <summary>
    /// Reads the Wyrmfall legend from its pack: set, pieces, hold, leap, lunge, radius, fire, push, looks, tint, PvP share, kills,
    /// element and words, each held within its bounds.
    /// </summary>
    internal sealed class WyrmfallClass : UlfhednarClass
    {
        internal const string Key = "wyrmfall";

        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Worn(legend, Key, problems)) return null;
            Wyrmfall fall = new Wyrmfall();
            fall.Set = LegendDefinitions.Str(p, "set", fall.Set);
            fall.Pieces = PackClass.Int(p, "pieces", fall.Pieces, 1, 4);
            fall.Hold = PackClass.Num(p, "hold", fall.Hold, 0.1f, 3f);
            fall.Leap = PackClass.Num(p, "leap", fall.Leap, 0f, 8f);
            fall.Lunge = PackClass.Num(p, "lunge", fall.Lunge, 0f, 14f);
            fall.Radius = PackClass.Num(p, "radius", fall.Radius, 2f, 20f);
            // Radius floors GrownRadius. With radius 6, the grown radius runs from 6 to 30.
            fall.GrownRadius = PackClass.Num(p, "grown_radius", fall.GrownRadius, fall.Radius, 30f);
            fall.Fire = PackClass.Num(p, "fire", fall.Fire, 0f, 600f);
            // The fire bounds here are wider than Dragonfire's: 0 to 600, then Fire up to 900 when
            // grown.
            fall.GrownFire = PackClass.Num(p, "grown_fire", fall.GrownFire, fall.Fire, 900f);
            fall.Push = PackClass.Num(p, "push", fall.Push, 0f, 400f);
            fall.Look = LegendDefinitions.Str(p, "look", fall.Look);
            fall.Ring = LegendDefinitions.Str(p, "ring", fall.Ring);
            fall.Sound = LegendDefinitions.Str(p, "sound", fall.Sound);
            fall.Tint = PackClass.Tone(p, "tint", fall.Tint);
            fall.Pvp = PackClass.Num(p, "pvp", fall.Pvp, 0f, 1f);
            fall.Kills = PackClass.Int(p, "kills", fall.Kills, 0, 100);
            // Max keeps this cap at least 1. With kills 0 the grown count may still be 0 or 1,
            // while kills 40 allows 0 to 40.
            fall.GrownKills = PackClass.Int(p, "grown_kills", fall.GrownKills, 0, Mathf.Max(1, fall.Kills));
            // When the pack has no element, the text "fire" is passed to Bite, and the current
            // Element goes only as Bite's second argument.
            fall.Element = LegendDefinitions.Bite(LegendDefinitions.Str(p, "element", "fire"), fall.Element);
            fall.Words = LegendDefinitions.Str(p, "words", fall.Words);
            return fall;
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            Wyrmfall fall = state as Wyrmfall;
            return fall == null ? "" : fall.Describe(item);
        }
    }

    /// <summary>
    /// Reads the Nidhogg's Kin legend from its pack: set, pieces, share, fed and PvP share, each held within its bounds.
    /// </summary>
    internal sealed class NidhoggsKinClass : UlfhednarClass
    {
        internal const string Key = "nidhoggs_kin";

        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Worn(legend, Key, problems)) return null;
            NidhoggsKin kin = new NidhoggsKin();
            kin.Set = LegendDefinitions.Str(p, "set", kin.Set);
            kin.Pieces = PackClass.Int(p, "pieces", kin.Pieces, 1, 4);
            kin.Share = PackClass.Num(p, "share", kin.Share, 0f, 1f);
            // Share is read first so it can floor GrownShare, and both stay within 0 to 1. With
            // share 0.25, the grown share runs from 0.25 to 1.
            kin.GrownShare = PackClass.Num(p, "grown_share", kin.GrownShare, kin.Share, 1f);
            // Fed uses the same 1 to 4 range as Pieces.
            kin.Fed = PackClass.Int(p, "fed", kin.Fed, 1, 4);
            kin.Pvp = PackClass.Num(p, "pvp", kin.Pvp, 0f, 1f);
            return kin;
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            NidhoggsKin kin = state as NidhoggsKin;
            return kin == null ? "" : kin.Describe(item);
        }
    }
}
