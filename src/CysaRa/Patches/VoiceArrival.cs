using HarmonyLib;

namespace CysaRa.Patches;

/// <summary>
/// Remembers the connection a routed call arrived on while the game handles it.
///
/// The connection is written down on the way in and the previous value put back
/// however the call ends, which is what the finalizer is for: an exception in the
/// game's own code must not leave this pointing at a connection that is long gone.
/// </summary>
[HarmonyPatch]
internal static class VoiceArrival
{
    internal static ZRpc Rpc;

    [HarmonyPrefix]
    [HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC")]
    private static void Arriving(ZRpc rpc, out ZRpc __state)
    {
        // The previous value is kept so a call arriving inside another one restores the outer
        // connection.
        __state = Rpc;
        Rpc = rpc;
    }

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC")]
    private static void Arrived(ZRpc __state)
    {
        // A finalizer runs even when the game's handler throws.
        Rpc = __state;
    }
}
