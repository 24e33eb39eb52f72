/*
 * Turns a legend's parameter dictionary into a WyrmThunder or SkyWyrm state object, registered
 * under "wyrm_thunder" and "sky_wyrm". Attach fills a new state one setting at a time, each read
 * with the state's starting value as the fallback and with a lower and an upper bound. Several
 * grown settings use a base setting read earlier as their lower bound, which fixes the order of
 * those reads. Forget, Forge and Describe pattern-match the state they receive and hand it on,
 * doing nothing or returning an empty string for any other type.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>Every few hits a strike falls from above, blasting the area around the target.</summary>
internal sealed class WyrmThunderClass : PackClass
{
    internal const string Key = "wyrm_thunder";
    internal override string Name => Key;

    internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
    {
        WyrmThunder flare = new();
        // Every is read as a whole number through Int, with bounds 2 to 12, unlike the fractional
        // settings that follow.
        flare.Every = Int(p, "every", flare.Every, 2, 12);
        flare.Window = Num(p, "window", flare.Window, 0.5f, 20f);
        flare.Radius = Num(p, "radius", flare.Radius, 0.5f, 10f);
        flare.Share = Num(p, "share", flare.Share, 0f, 3f);
        // The lower bound is the Share read just above; with share 0.8, grown_share is read with
        // bounds 0.8 to 4.
        flare.GrownShare = Num(p, "grown_share", flare.GrownShare, flare.Share, 4f);
        flare.Height = Num(p, "height", flare.Height, 2f, 40f);
        flare.Push = Num(p, "push", flare.Push, 0f, 300f);
        flare.Stagger = Num(p, "stagger", flare.Stagger, 0f, 5f);
        flare.Pvp = Num(p, "pvp", flare.Pvp, 0f, 1f);
        flare.Look = LegendDefinitions.Str(p, "look", flare.Look);
        flare.Hit = LegendDefinitions.Str(p, "hit", flare.Hit);
        flare.Sound = LegendDefinitions.Str(p, "sound", flare.Sound);
        flare.Tint = Tone(p, "tint", flare.Tint);
        flare.Glow = Num(p, "glow", flare.Glow, 0f, 4f);
        return flare;
    }

    /// <summary>
    /// The as-cast gives null for a state of another type, and the null-conditional call then skips
    /// Forget.
    /// </summary>
    internal override void Forget(Legend legend, object state) => (state as WyrmThunder)?.Forget();

    internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state) =>
        state is WyrmThunder flare ? flare.Forge() : "";

    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state) =>
        state is WyrmThunder flare ? flare.Describe(item) : "";
}

/// <summary>A storm that circles the hero and strikes over time, ending in a dive that crashes down ahead.</summary>
internal sealed class SkyWyrmClass : PackClass
{
    internal const string Key = "sky_wyrm";
    internal override string Name => Key;

    internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
    {
        // Fallbacks come from the new SkyWyrm's own values, so keys missing from p keep what it
        // starts with.
        SkyWyrm storm = new();
        storm.Hold = Num(p, "hold", storm.Hold, 0.2f, 4f);
        storm.Lasts = Num(p, "lasts", storm.Lasts, 2f, 40f);
        // Lasts, read above, is the lower bound here; with lasts 10, grown_lasts gets bounds 10 to
        // 60.
        storm.GrownLasts = Num(p, "grown_lasts", storm.GrownLasts, storm.Lasts, 60f);
        storm.Breath = Num(p, "breath", storm.Breath, 0.3f, 10f);
        storm.Radius = Num(p, "radius", storm.Radius, 1f, 10f);
        storm.Share = Num(p, "share", storm.Share, 0f, 3f);
        storm.GrownShare = Num(p, "grown_share", storm.GrownShare, storm.Share, 4f);
        storm.Ahead = Num(p, "ahead", storm.Ahead, 2f, 40f);
        storm.Dive = Num(p, "dive", storm.Dive, 0.1f, 2f);
        storm.DiveRadius = Num(p, "dive_radius", storm.DiveRadius, 1f, 16f);
        // The dive radius and dive share pairs follow the same rule: each grown value is read
        // after its base and uses it as the lower bound, so with dive_share 2, grown_dive_share
        // gets bounds 2 to 6.
        storm.GrownDiveRadius = Num(p, "grown_dive_radius", storm.GrownDiveRadius, storm.DiveRadius, 20f);
        storm.DiveShare = Num(p, "dive_share", storm.DiveShare, 0f, 4f);
        storm.GrownDiveShare = Num(p, "grown_dive_share", storm.GrownDiveShare, storm.DiveShare, 6f);
        storm.DivePush = Num(p, "dive_push", storm.DivePush, 0f, 300f);
        storm.Orbit = Num(p, "orbit", storm.Orbit, 1f, 10f);
        storm.Height = Num(p, "height", storm.Height, 1f, 12f);
        storm.Size = Num(p, "size", storm.Size, 0.5f, 6f);
        storm.Push = Num(p, "push", storm.Push, 0f, 300f);
        storm.Pvp = Num(p, "pvp", storm.Pvp, 0f, 1f);
        storm.Gather = LegendDefinitions.Str(p, "gather", storm.Gather);
        storm.Look = LegendDefinitions.Str(p, "look", storm.Look);
        storm.Impact = LegendDefinitions.Str(p, "impact", storm.Impact);
        storm.Sound = LegendDefinitions.Str(p, "sound", storm.Sound);
        storm.Crash = LegendDefinitions.Str(p, "crash", storm.Crash);
        storm.Exhale = LegendDefinitions.Str(p, "exhale", storm.Exhale);
        storm.Tint = Tone(p, "tint", storm.Tint);
        storm.Glow = Num(p, "glow", storm.Glow, 0f, 4f);
        return storm;
    }

    /// <summary>
    /// Any state that is not a SkyWyrm leaves the call as a no-op through the null-conditional.
    /// </summary>
    internal override void Forget(Legend legend, object state) => (state as SkyWyrm)?.Forget();

    internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state) =>
        state is SkyWyrm storm ? storm.Forge() : "";

    /// <summary>
    /// A state of another type gives an empty description.
    /// </summary>
    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state) =>
        state is SkyWyrm storm ? storm.Describe(item) : "";
}
