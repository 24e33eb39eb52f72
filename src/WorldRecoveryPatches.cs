using System;
using HarmonyLib;

namespace CysaRa.Content;

/// <summary>
/// <para>Hooks world recovery into the game: its RPCs once the game starts, its work after every
/// network update, a mark on every freshly placed zone, the player's own id before a piece is
/// placed, and forgetting it all when the network shuts down.</para>
/// </summary>
[HarmonyPatch]
internal static class WorldRecoveryPatches
{
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Game), "Start")]
    private static void RegisterRecoveryRpcs()
    {
        WorldRecovery.RegisterRpcs();
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(ZNet), "Update")]
    private static void RecoveryTick()
    {
        // Timing is added in finally, so a tick that throws still counts its time.
        long start = Timing.Begin();
        try { WorldRecovery.Tick(); }
        finally { Timing.Add(RecoveryTickTiming, start); }
    }

    private static readonly int RecoveryTickTiming = Timing.Part("World recovery after ZNet.Update");

    [HarmonyPostfix]
    [HarmonyPatch(typeof(ZoneSystem), "PlaceLocations")]
    private static void MarkFreshPlace(ZoneSystem __instance, Vector2s zoneID)
    {
        // A failure while marking is swallowed so the game's own zone placement is never broken by
        // it.
        try { WorldRecovery.MarkNewPlace(__instance, zoneID); }
        catch (Exception) { }
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Player), "PlacePiece")]
    private static void OwnIdBeforePlacing(Player __instance)
    {
        // Swallowed, so placing a piece still goes ahead if mending the id fails.
        try { WorldRecovery.MendPlayerId(__instance); }
        catch (Exception) { }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(ZNet), "Shutdown")]
    private static void ForgetRecovery()
    {
        WorldRecovery.Forget();
    }
}
