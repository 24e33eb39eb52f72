/*
 * Periodic work for the stability fixes runs from a postfix on ZNet.Update, so no thread is
 * involved. Each call first feeds the cleanup frame watch, then runs a batch every 5 seconds and
 * another every 60 seconds, each gated by its own real-time deadline. The log-once helpers share
 * one key set, so a key silences both info and warning lines until it is forgotten. The rule table
 * and key list pair up entry by entry.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using SoftReferenceableAssets;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Fixes for problems in the world and in the game's code that do not
/// belong to any particular content. Each behaviour has its own toggle.
/// This class holds the toggles, the log-once helpers and the shared timer
/// that drives the fixes. It also lists the other mods that carry the same
/// repairs.
/// </summary>
[HarmonyPatch]
internal static class StabilityFixes
{
    // One message per problem and key, so a problem that keeps coming back
    // is reported once and then stays quiet.
    private static readonly HashSet<string> Told = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// The config paths in the Aside rules below start with this same section text.
    /// </summary>
    internal const string Section = "6 - World";

    /// <summary>
    /// Each toggle is read through On, so a toggle that is still null counts as off.
    /// </summary>
    internal static Synced<bool> HourlyCleanup;
    internal static Synced<bool> LeavePause;
    internal static Synced<bool> PortalPairing;
    internal static Synced<bool> PlayerChanges;
    internal static Synced<bool> SpawnerLinks;
    internal static Synced<bool> DoubledObjects;
    internal static Synced<bool> TeleportGhosts;
    internal static Synced<bool> TerrainEdits;
    internal static Synced<bool> JoinCode;
    internal static Synced<bool> StationItems;
    internal static Synced<bool> LogSpam;
    internal static Synced<bool> RunawayItems;

    /// <summary>
    /// Both patterns also appear written out inside the Aside rules. Each is anchored at both ends
    /// and allows the optional prefixes before the mod name.
    /// </summary>
    internal const string VcpName = "^(com)?(midnightmods)?valheimcommunitypatch$";
    internal const string TuneName = "^(com)?(akoozie)?valheimtune$";

    internal static bool On(Synced<bool> toggle) => toggle != null && toggle.Value;
    /// <summary>
    /// Both read false until the network object exists.
    /// </summary>
    internal static bool Server => ZNet.instance != null && ZNet.instance.IsServer();
    internal static bool Dedicated => ZNet.instance != null && ZNet.instance.IsDedicated();

    internal static void TellOnce(string key, string text)
    {
        // If the log is not ready yet, the key is not recorded, so the same message can still be
        // logged once the log exists.
        if (Plugin.Log != null && Told.Add(key))
        {
            Plugin.Log.LogInfo(text);
        }
    }

    /// <summary>
    /// This shares the key set with TellOnce, so a key already used for an info line also silences
    /// a warning with the same key.
    /// </summary>
    internal static void WarnOnce(string key, string text)
    {
        if (Plugin.Log != null && Told.Add(key))
        {
            Plugin.Log.LogWarning(text);
        }
    }

    internal static void Forget(string key)
    {
        // Removing the key lets the next TellOnce or WarnOnce with it log again.
        Told.Remove(key);
    }

    // The timer for light work that runs every few seconds rather than every
    // frame. It uses the game's own network update instead of a thread.
    private static float _nextSlow;
    /// <summary>
    /// Both deadlines start at zero, so the first Update runs both batches at once.
    /// </summary>
    private static float _nextLog;

    [HarmonyPostfix]
    [HarmonyPatch(typeof(ZNet), "Update")]
    private static void Clock(ZNet __instance)
    {
        if (__instance == null)
        {
            return;
        }

        // If a repair fails here, the error is logged once. The game's frame
        // loop keeps running.
        try
        {
            // This stays outside the 5-second gate because the watch needs the length of every
            // frame while it is open.
            StabilityHourlyCleanup.EveryFrame();

            // Real time keeps counting when the game's time scale is slowed or paused.
            var now = Time.realtimeSinceStartup;

            if (now >= _nextSlow)
            {
                // The deadline is moved before the calls run, so a call that throws is retried 5
                // seconds later and not on every frame. It counts from now, not from the old
                // deadline: a check at 12.3 s with a deadline of 10 s sets 17.3 s, with no
                // catch-up runs.
                _nextSlow = now + 5f;

                StabilityHourlyCleanup.Tick();
                // If the cleanup tick throws, this call is skipped for that round, because the
                // catch sits outside the whole batch.
                StabilityTerrainEdits.Tick();
            }

            if (now >= _nextLog)
            {
                // The 60-second batch holds only reporting work.
                _nextLog = now + 60f;

                StabilityLogSpam.Tick();
                StabilityPortalPairing.Report();
            }
        }
        catch (Exception ex)
        {
            // The fixed key means only the first failure is logged. Later failures, even with
            // other messages, stay silent until the key is forgotten.
            WarnOnce("clock",
                $"Stability fixes tripped over their own timer and skip it for now: {ex.Message}");
        }
    }

    // The other mods that carry each repair, listed by the id part of each
    // toggle's key.
    internal static readonly StepAside.Rule[] Aside =
    {
        new StepAside.Rule("stab_hourly_cleanup", "holding the hourly memory cleanup on a dedicated server until it is empty",
            new[] { "6 - World/Fix hourly cleanup stall" },
            new[] { "Akoozie-ValheimTune" },
            new[] { @"^(com)?(midnightmods)?valheimcommunitypatch$", @"^(com)?(akoozie)?valheimtune$" }),
        new StepAside.Rule("stab_leave_pause", "the pause when a Steam player leaves the server",
            new[] { "6 - World/Fix pause when a player leaves" },
            new[] { "Akoozie-ValheimTune" },
            new[] { @"^(com)?(akoozie)?valheimtune$" }),
        new StepAside.Rule("stab_portal_pairing", "the portal pairing check every 5 seconds",
            new[] { "6 - World/Fix slow portal pairing" },
            new string[] { },
            new[] { @"^(com)?(midnightmods)?valheimcommunitypatch$" }),
        new StepAside.Rule("stab_player_changes", "saving changes that come from players' games",
            new[] { "6 - World/Fix unsaved player changes" },
            new[] { "Akoozie-ValheimTune" },
            new[] { @"^(com)?(midnightmods)?valheimcommunitypatch$", @"^(com)?(akoozie)?valheimtune$" }),
        new StepAside.Rule("stab_spawner_links", "keeping spawners linked to what they spawned across saves",
            new[] { "6 - World/Fix broken spawner links" },
            new[] { "Akoozie-ValheimTune" },
            new[] { @"^(com)?(akoozie)?valheimtune$" }),
        new StepAside.Rule("stab_doubled_objects", "loading old worlds that hold two objects with one id",
            new[] { "6 - World/Fix doubled objects on load" },
            new string[] { },
            new[] { @"^(com)?(midnightmods)?valheimcommunitypatch$" }),
        new StepAside.Rule("stab_teleport_ghosts", "clearing players left standing at a portal after a long trip",
            new[] { "6 - World/Fix teleport ghosts" },
            new[] { "Sfantul-PortalGhostFix", "SimplifyDave-BetterNetworking_Valheim" },
            new[] { @"^(com)?(midnightmods)?valheimcommunitypatch$", @"^(sfantul)?portalghostfix$" }),
        new StepAside.Rule("stab_terrain_edits", "doubled terrain compilers and the ground edits they hold",
            new[] { "6 - World/Fix doubled terrain edits" },
            new[] { "FlorpyDorp-DeepNorthTerrainFix" },
            new[] { @"^(com)?(midnightmods)?valheimcommunitypatch$", @"^(florpydorp)?deepnorthterrainfix$" }),
        new StepAside.Rule("stab_join_code", "asking PlayFab again when the crossplay join code check comes back broken",
            new[] { "6 - World/Fix crossplay join code" },
            new[] { "Tie-CrossplayJoinCodeFix" },
            new[] { @"^(tie)?crossplayjoincodefix$" }),
        new StepAside.Rule("stab_station_items", "ore and fuel sent to a station that just changed hands",
            new[] { "6 - World/Fix lost station items" },
            new[] { "MidnightMods-NetworkPerformanceSystem", "VerdantsAscent-FiresGhettoNetworking" },
            new[] { @"^(com)?(midnightmods)?valheimcommunitypatch$", @"^(midnightmods)?networkperformancesystem$", @"^(verdantsascent)?firesghettonetworking$" }),
        new StepAside.Rule("stab_log_spam", "quieting log lines the game repeats",
            new[] { "6 - World/Fix log spam" },
            new[] { "ComfyMods-BetterZeeLog", "Caenos-LogSpamRemover" },
            new[] { @"^(com)?(midnightmods)?valheimcommunitypatch$", @"betterzeelog$", @"^(caenos)?logspamremover$" }),
    };

    /// <summary>
    /// These keys follow the order of the Aside rules, and each one matches the text after the
    /// section name in that rule's config path.
    /// </summary>
    internal static readonly string[] Keys =
    {
        "Fix hourly cleanup stall",
        "Fix pause when a player leaves",
        "Fix slow portal pairing",
        "Fix unsaved player changes",
        "Fix broken spawner links",
        "Fix doubled objects on load",
        "Fix teleport ghosts",
        "Fix doubled terrain edits",
        "Fix crossplay join code",
        "Fix lost station items",
        "Fix log spam",
    };
}
