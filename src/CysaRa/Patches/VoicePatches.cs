using System;
using HarmonyLib;
using CysaRa.Content;
using UnityEngine;

namespace CysaRa.Patches;

/// <summary>
/// NEW-6: hooks proximity voice into the game: its routes when the game starts,
/// its tick after the network update, its speaking marks after the camera has
/// moved, and a reset when leaving a session.
/// </summary>
[HarmonyPatch]
internal static class VoicePatches
{
    private static readonly int VoiceTickTiming = Timing.Part("ProximityVoice after ZNet.Update");

    /// <summary>
    /// Registers the voice routes when the game starts.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Game), "Start")]
    private static void RegisterVoiceRpcs()
    {
        ProximityVoice.RegisterRpcs();
    }

    /// <summary>
    /// Runs once the game's own networking has had its say this frame, and is timed
    /// so the profiler shows its cost. A failure is logged once.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(ZNet), "Update")]
    private static void VoiceTick()
    {
        long timingBegin = Timing.Begin();
        try
        {
            ProximityVoice.Tick();
        }
        catch (Exception e)
        {
            // Only the first failure is logged, so a failing tick does not flood the log each
            // frame.
            if (!_tickFailed)
            {
                _tickFailed = true;
                Plugin.Log.LogError("Proximity voice tripped up on its tick. " +
                                    "The rest of CysaRa keeps going. " + e);
            }
        }
        finally { Timing.Add(VoiceTickTiming, timingBegin); }
    }

    /// <summary>
    /// Places the speaking marks once the camera has moved this frame.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
    private static void VoiceMarks()
    {
        try
        {
            ProximityVoice.PlaceMarks();
        }
        catch (Exception e)
        {
            // Logged once for the same reason as the tick.
            if (!_marksFailed)
            {
                _marksFailed = true;
                Plugin.Log.LogError("Proximity voice could not place its speaking marks. " +
                                    "The rest of CysaRa keeps going. " + e);
            }
        }
    }

    /// <summary>
    /// Leaving a session resets proximity voice, so the next session starts from nothing.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(ZNet), "Shutdown")]
    private static void ForgetVoice()
    {
        // Runs before the game shuts down its networking, and a failure here must not stop the
        // shutdown.
        try { ProximityVoice.Reset(); }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Proximity voice could not tidy up on leaving: " + e.Message);
        }
    }

    private static bool _tickFailed;
    private static bool _marksFailed;
}
