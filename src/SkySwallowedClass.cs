using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>The sky-swallowed legend on a worn set: reads the set, the kill counts, the
/// radius, the fire, frost, heal and push, the looks, the sound and the tints off the
/// legend's parameters.</summary>
internal sealed class SkySwallowedClass : UlfhednarClass
{
    internal const string Key = "sky_swallowed";

    internal override string Name => Key;

    internal override object Attach(Legend legend, Dictionary<string, object> p,
        List<string> problems)
    {
        // Without the set worn nothing is attached and the legend carries no state.
        if (!Worn(legend, Key, problems)) return null;
        var state = new SkySwallowed();
        state.Set = LegendDefinitions.Str(p, "set", state.Set);
        state.Pieces = PackClass.Int(p, "pieces", state.Pieces, 1, 4);
        state.Kills = PackClass.Int(p, "kills", state.Kills, 1, 100);
        // The grown count may not exceed the plain count, so the clamp uses the already read kills
        // as its top.
        state.GrownKills = PackClass.Int(p, "grown_kills", state.GrownKills, 1, state.Kills);
        state.Radius = PackClass.Num(p, "radius", state.Radius, 2f, 30f);
        // Each grown value is clamped from its plain value upward, so a grown radius, fire, frost
        // or heal never falls below the plain one; the plain one must be read first.
        state.GrownRadius = PackClass.Num(p, "grown_radius", state.GrownRadius, state.Radius, 40f);
        state.Fire = PackClass.Num(p, "fire", state.Fire, 0f, 300f);
        state.GrownFire = PackClass.Num(p, "grown_fire", state.GrownFire, state.Fire, 600f);
        state.Frost = PackClass.Num(p, "frost", state.Frost, 0f, 300f);
        state.GrownFrost = PackClass.Num(p, "grown_frost", state.GrownFrost, state.Frost, 600f);
        state.Heal = PackClass.Num(p, "heal", state.Heal, 0f, 1f);
        state.GrownHeal = PackClass.Num(p, "grown_heal", state.GrownHeal, state.Heal, 1f);
        state.Push = PackClass.Num(p, "push", state.Push, 0f, 300f);
        state.Look = LegendDefinitions.Str(p, "look", state.Look);
        state.Rime = LegendDefinitions.Str(p, "rime", state.Rime);
        state.Mend = LegendDefinitions.Str(p, "mend", state.Mend);
        state.Sound = LegendDefinitions.Str(p, "sound", state.Sound);
        state.Tint = PackClass.Tone(p, "tint", state.Tint);
        state.Frosted = PackClass.Tone(p, "frosted", state.Frosted);
        state.Pvp = PackClass.Num(p, "pvp", state.Pvp, 0f, 1f);
        return state;
    }

    /// <summary>
    /// Forgetting the legend calms the wolves whatever the state held.
    /// </summary>
    internal override void Forget(Legend legend, object state) => DalrotiaSkollHati.Calm();

    /// <summary>
    /// A state of any other type describes as an empty string.
    /// </summary>
    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        => state is SkySwallowed claw ? claw.Describe(item) : "";
}

/// <summary>One screen walk of the parts drawn over the world, each on its own, so that a
/// broken part is switched off while the rest keep going. Ping first, the edge band and
/// the map after.</summary>
[HarmonyLib.HarmonyPatch]
internal static class ScreenTicks
{
    private static readonly Action[] Parts =
    {
        WorldPing.Tick, EdgeWarnings.Tick, MapZoom.Tick, MapLooks.Tick, PortalLinks.Tick,
        ChestTrails.Tick, CoinWallet.Tick
    };
    /// <summary>
    /// One flag per part, indexed like Parts; a part added there needs this length raised.
    /// </summary>
    private static readonly bool[] Broken = new bool[7];
    private static readonly int Timed = Timing.Part("Screen extras after Hud.Update");

    [HarmonyLib.HarmonyPostfix]
    [HarmonyLib.HarmonyPatch(typeof(Hud), nameof(Hud.Update))]
    private static void Run()
    {
        if (GUIManager.IsHeadless()) return;  // a server draws no screen
        long at = Timing.Begin();
        try
        {
        for (int i = 0; i < Parts.Length; i++)
        {
            // A broken part stays skipped for the rest of the session.
            if (Broken[i]) continue;
            try { Parts[i](); }
            catch (Exception e)
            {
                Broken[i] = true;
                Plugin.Log.LogError((Parts[i].Method.DeclaringType?.Name ?? "A screen part") +
                                    " tripped up and is off until the game restarts. The " +
                                    "rest keep going. " + e);
            }
        }
        } finally { Timing.Add(Timed, at); }
    }
}
