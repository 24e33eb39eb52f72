/*
 * Provides empty Register and Tick hooks that HallowHunt calls.
 */
using HarmonyLib;

namespace CysaRa.Content
{
    internal static class HallowEvernight
    {
        internal static void Register() { }

        internal static void Tick() { }
    }
}
