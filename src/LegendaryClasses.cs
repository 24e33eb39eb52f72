/*
 * Defines the four Fetter rule kinds in this group and their shared base class. Each Attach turns
 * a legend's parameter dictionary into a fresh state object: it starts from the object's defaults
 * and clamps every number to a fixed range. Forge and Describe cast that state back to its type
 * and forward the call, returning an empty string when the cast fails. Van's Flow builds a network
 * prefab, so it is refused, and a problem is recorded, on any legend with a slot above zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
namespace CysaRa.Content
{
    /// <summary>The Fetter kind. Shared helpers for its rules: clamped numbers and the check that a rule sits on a shipped legendary.</summary>
    internal abstract class FetterClass : LegendPowerClass
    {
        /// <summary>
        /// A Slot of 0 or less counts as shipped. Otherwise the problem is recorded for the caller
        /// and false is returned.
        /// </summary>
        protected static bool Shipped(Legend legend, string name, List<string> problems)
        {
            if (legend.Slot <= 0) { return true; }
            problems.Add("legend " + legend.Id + " " + name + " makes a new network prefab, so it works only on a shipped legendary, not in a slot");
            return false;
        }
        /// <summary>
        /// Reads a number using the current value as the fallback, then clamps it: a share of 5 on
        /// Van's Flow becomes 2.
        /// </summary>
        protected static float Num(Dictionary<string, object> p, string key, float now, float low, float high) { return Mathf.Clamp(LegendDefinitions.Num(p, key, now), low, high); }
        protected static int Int(Dictionary<string, object> p, string key, int now, int low, int high) { return Mathf.Clamp(LegendDefinitions.Int(p, key, now), low, high); }
    }

    /// <summary>Van's Flow. A cast from the staff throws several visible water marks; only on a shipped legendary.</summary>
    internal sealed class VansFlowClass : FetterClass
    {
        internal const string Key = "vans_flow";
        internal override string Name { get { return Key; } }
        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // A refused rule attaches no state, so its Forge and Describe return empty strings.
            if (!Shipped(legend, Key, problems)) { return null; }
            VansFlow flow = new VansFlow();
            flow.Spits = Int(p, "spits", flow.Spits, 1, 9);
            flow.Share = Num(p, "share", flow.Share, 0f, 2f);
            flow.Speed = Num(p, "speed", flow.Speed, 5f, 120f);
            flow.Range = Num(p, "range", flow.Range, 5f, 90f);
            flow.Spread = Num(p, "spread", flow.Spread, 0f, 60f);
            flow.Push = Num(p, "push", flow.Push, 0f, 300f);
            flow.Blast = Num(p, "blast", flow.Blast, 0f, 8f);
            flow.BurstShare = Num(p, "burst_share", flow.BurstShare, 0f, 2f);
            flow.Source = LegendDefinitions.Str(p, "source", flow.Source);
            flow.Hit = LegendDefinitions.Str(p, "hit", flow.Hit);
            flow.Burst = LegendDefinitions.Str(p, "burst", flow.Burst);
            flow.Rot = LegendDefinitions.Str(p, "rot", flow.Rot);
            return flow;
        }
        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state) { VansFlow flow = state as VansFlow; return flow == null ? "" : flow.Forge(legend); }
        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            VansFlow flow = state as VansFlow;
            // Nothing is described until Forge has produced the flow's prefab.
            return flow == null || flow.Made == null ? "" : flow.Describe(item);
        }
    }

    /// <summary>The Gagged Jaws. A bite in a cone ahead, taken on a tap of the alt attack.</summary>
    internal sealed class GaggedJawsClass : FetterClass
    {
        internal const string Key = "gagged_jaws";
        internal override string Name { get { return Key; } }
        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            GaggedJaws jaws = new GaggedJaws();
            jaws.Range = Num(p, "range", jaws.Range, 2f, 30f);
            jaws.Angle = Num(p, "angle", jaws.Angle, 5f, 180f);
            jaws.Share = Num(p, "share", jaws.Share, 0f, 3f);
            jaws.Push = Num(p, "push", jaws.Push, 0f, 400f);
            jaws.Stagger = Num(p, "stagger", jaws.Stagger, 0f, 20f);
            jaws.Eitr = Num(p, "eitr", jaws.Eitr, 0f, 200f);
            // A cooldown of 0 is allowed, so the bite can be used on every tap.
            jaws.Cooldown = Num(p, "cooldown", jaws.Cooldown, 0f, 120f);
            jaws.Rot = LegendDefinitions.Str(p, "rot", jaws.Rot);
            jaws.Look = LegendDefinitions.Str(p, "look", jaws.Look);
            jaws.Sound = LegendDefinitions.Str(p, "sound", jaws.Sound);
            jaws.Hit = LegendDefinitions.Str(p, "hit", jaws.Hit);
            return jaws;
        }
        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state) { GaggedJaws jaws = state as GaggedJaws; return jaws == null ? "" : jaws.Forge(); }
        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state) { GaggedJaws jaws = state as GaggedJaws; return jaws == null ? "" : jaws.Describe(item); }
    }

    /// <summary>The Lyngvi Bite. A mire welled up ahead of the player on a held alt key.</summary>
    internal sealed class LyngviMireClass : FetterClass
    {
        internal const string Key = "lyngvi_mire";
        internal override string Name { get { return Key; } }
        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            LyngviMire mire = new LyngviMire();
            // Hold is the alt-key time that Gelgja.Reading compares against; its 0.15 s floor
            // keeps a quick tap a bite.
            mire.Hold = Num(p, "hold", mire.Hold, 0.15f, 3f);
            mire.Radius = Num(p, "radius", mire.Radius, 2f, 24f);
            mire.Range = Num(p, "range", mire.Range, 4f, 60f);
            mire.Lasts = Num(p, "lasts", mire.Lasts, 1f, 20f);
            mire.Every = Num(p, "every", mire.Every, 0.25f, 5f);
            mire.Share = Num(p, "share", mire.Share, 0f, 2f);
            mire.Push = Num(p, "push", mire.Push, 0f, 200f);
            mire.Stamina = Num(p, "stamina", mire.Stamina, 0f, 150f);
            mire.Eitr = Num(p, "eitr", mire.Eitr, 0f, 200f);
            mire.Cooldown = Num(p, "cooldown", mire.Cooldown, 0f, 180f);
            mire.Slow = LegendDefinitions.Str(p, "slow", mire.Slow);
            mire.Rot = LegendDefinitions.Str(p, "rot", mire.Rot);
            mire.Look = LegendDefinitions.Str(p, "look", mire.Look);
            mire.Churn = LegendDefinitions.Str(p, "churn", mire.Churn);
            mire.Sound = LegendDefinitions.Str(p, "sound", mire.Sound);
            return mire;
        }
        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state) { LyngviMire mire = state as LyngviMire; return mire == null ? "" : mire.Forge(); }
        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state) { LyngviMire mire = state as LyngviMire; return mire == null ? "" : mire.Describe(item); }
    }

    /// <summary>Thviti Hides in the Rock. Enough marks in quick succession, the last one driven straight down, and the enemies around it are struck and pinned for a moment.</summary>
    internal sealed class ThvitiAnchorClass : FetterClass
    {
        internal const string Key = "thviti_anchor";
        internal override string Name { get { return Key; } }
        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            ThvitiAnchor anchor = new ThvitiAnchor();
            // The lower bound of 2 matches the minimum that Land enforces.
            anchor.Chain = Int(p, "chain", anchor.Chain, 2, 20);
            anchor.Window = Num(p, "window", anchor.Window, 0.5f, 30f);
            anchor.Radius = Num(p, "radius", anchor.Radius, 0.5f, 20f);
            anchor.Share = Num(p, "share", anchor.Share, 0f, 3f);
            anchor.Push = Num(p, "push", anchor.Push, 0f, 400f);
            anchor.Stagger = Num(p, "stagger", anchor.Stagger, 0f, 20f);
            anchor.Hold = LegendDefinitions.Str(p, "hold", anchor.Hold);
            anchor.Look = LegendDefinitions.Str(p, "look", anchor.Look);
            anchor.Sound = LegendDefinitions.Str(p, "sound", anchor.Sound);
            return anchor;
        }
        /// <summary>
        /// Clears the anchor's mark run and its deadline.
        /// </summary>
        internal override void Forget(Legend legend, object state) { ThvitiAnchor anchor = state as ThvitiAnchor; if (anchor != null) { anchor.Forget(); } }
        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state) { ThvitiAnchor anchor = state as ThvitiAnchor; return anchor == null ? "" : anchor.Forge(); }
        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state) { ThvitiAnchor anchor = state as ThvitiAnchor; return anchor == null ? "" : anchor.Describe(item); }
    }
}
