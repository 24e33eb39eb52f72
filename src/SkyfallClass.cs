/*
 * Turns a legend's parameter dictionary into a Skyfall or Wingsweep state object, registered under
 * the keys "skyfall" and "wingsweep". Attach starts from a freshly built state and reads each
 * setting through Num, Tone or LegendDefinitions.Str, passing the state's own starting value as
 * the fallback along with a lower and an upper bound. The other overrides take that same kind of
 * state object, pattern-match it, and hand the work to its Forge, Describe or Forget.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>Leap through the sky and crash down, smashing the ground around you.</summary>
internal sealed class SkyfallClass : PackClass
{
    internal const string Key = "skyfall";
    internal override string Name => Key;

    /// <summary>
    /// Every setting falls back to the value the new Skyfall already holds, so a key absent from p
    /// leaves that built-in value as the argument passed on.
    /// </summary>
    internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
    {
        Skyfall skyfall = new();
        skyfall.Leap = Num(p, "leap", skyfall.Leap, 0f, 14f);
        skyfall.Lift = Num(p, "lift", skyfall.Lift, 0f, 6f);
        skyfall.Span = Num(p, "span", skyfall.Span, 0.15f, 2f);
        skyfall.Wait = Num(p, "wait", skyfall.Wait, 0f, 1.5f);
        skyfall.Radius = Num(p, "radius", skyfall.Radius, 1f, 16f);
        // The lower bound is the Radius read on the line above, so this line must stay after it;
        // with radius 12, grown_radius is read with bounds 12 to 20.
        skyfall.GrownRadius = Num(p, "grown_radius", skyfall.GrownRadius, skyfall.Radius, 20f);
        skyfall.Share = Num(p, "share", skyfall.Share, 0f, 3f);
        // Same ordering rule as the radius: with share 1.5, grown_share is read with bounds 1.5 to
        // 4.
        skyfall.GrownShare = Num(p, "grown_share", skyfall.GrownShare, skyfall.Share, 4f);
        skyfall.Push = Num(p, "push", skyfall.Push, 0f, 300f);
        skyfall.Stagger = Num(p, "stagger", skyfall.Stagger, 0f, 5f);
        skyfall.Cooldown = Num(p, "cooldown", skyfall.Cooldown, 1f, 120f);
        // Here the base Cooldown read just above is the upper bound, so the grown value is held
        // between 1 and the base; with cooldown 30, grown_cooldown gets bounds 1 to 30.
        skyfall.GrownCooldown = Num(p, "grown_cooldown", skyfall.GrownCooldown, 1f, skyfall.Cooldown);
        skyfall.Pvp = Num(p, "pvp", skyfall.Pvp, 0f, 1f);
        skyfall.Rise = LegendDefinitions.Str(p, "rise", skyfall.Rise);
        skyfall.Look = LegendDefinitions.Str(p, "look", skyfall.Look);
        skyfall.Hit = LegendDefinitions.Str(p, "hit", skyfall.Hit);
        skyfall.Sound = LegendDefinitions.Str(p, "sound", skyfall.Sound);
        skyfall.Land = LegendDefinitions.Str(p, "land", skyfall.Land);
        skyfall.Tint = Tone(p, "tint", skyfall.Tint);
        skyfall.Glow = Num(p, "glow", skyfall.Glow, 0f, 4f);
        return skyfall;
    }

    /// <summary>
    /// The as-cast yields null for any other state type, and the null-conditional call then does
    /// nothing.
    /// </summary>
    internal override void Forget(Legend legend, object state) => (state as Skyfall)?.Forget();

    /// <summary>
    /// A state that is not a Skyfall yields an empty string rather than an error.
    /// </summary>
    internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state) =>
        state is Skyfall skyfall ? skyfall.Forge() : "";

    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state) =>
        state is Skyfall skyfall ? skyfall.Describe(item) : "";
}

/// <summary>Spin in the air, battering everything about you.</summary>
internal sealed class WingsweepClass : PackClass
{
    internal const string Key = "wingsweep";
    internal override string Name => Key;

    internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
    {
        Wingsweep wingsweep = new();
        wingsweep.Ring = Num(p, "ring", wingsweep.Ring, 1f, 12f);
        // GrownRing, GrownReach and GrownShare each take the base value read just before them as
        // their lower bound, so those pairs must keep this order.
        wingsweep.GrownRing = Num(p, "grown_ring", wingsweep.GrownRing, wingsweep.Ring, 16f);
        wingsweep.Reach = Num(p, "reach", wingsweep.Reach, 1f, 14f);
        wingsweep.GrownReach = Num(p, "grown_reach", wingsweep.GrownReach, wingsweep.Reach, 18f);
        wingsweep.Arc = Num(p, "arc", wingsweep.Arc, 20f, 360f);
        wingsweep.Share = Num(p, "share", wingsweep.Share, 0f, 3f);
        wingsweep.GrownShare = Num(p, "grown_share", wingsweep.GrownShare, wingsweep.Share, 4f);
        wingsweep.Push = Num(p, "push", wingsweep.Push, 0f, 300f);
        wingsweep.Stagger = Num(p, "stagger", wingsweep.Stagger, 0f, 5f);
        wingsweep.Pvp = Num(p, "pvp", wingsweep.Pvp, 0f, 1f);
        wingsweep.Look = LegendDefinitions.Str(p, "look", wingsweep.Look);
        wingsweep.Hit = LegendDefinitions.Str(p, "hit", wingsweep.Hit);
        wingsweep.Embers = LegendDefinitions.Str(p, "embers", wingsweep.Embers);
        wingsweep.Sound = LegendDefinitions.Str(p, "sound", wingsweep.Sound);
        wingsweep.Tint = Tone(p, "tint", wingsweep.Tint);
        wingsweep.Glow = Num(p, "glow", wingsweep.Glow, 0f, 4f);
        wingsweep.Fire = Num(p, "fire", wingsweep.Fire, 0f, 1f);
        return wingsweep;
    }

    internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state) =>
        state is Wingsweep ring ? ring.Forge() : "";

    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state) =>
        state is Wingsweep ring ? ring.Describe(item) : "";
}
