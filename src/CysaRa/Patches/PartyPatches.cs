using System.Collections.Generic;
using HarmonyLib;
using CysaRa.Content;

namespace CysaRa.Patches
{
    // A party: a few players who see each other on the map, whom a ward lets in, and who may
    // not hurt each other.
    [HarmonyPatch]
    internal static class PartyPatches
    {
        /// <summary>
        /// Named timing slot for measuring how long each party tick takes.
        /// </summary>
        private static readonly int PartyTickTiming = Timing.Part("Parties after ZNet.Update");

        // The party RPCs are registered once a game starts.
        [HarmonyPostfix, HarmonyPatch(typeof(Game), "Start")]
        private static void RegisterPartyRpcs()
        {
            Parties.RegisterRpcs();
        }

        [HarmonyPostfix, HarmonyPatch(typeof(ZNet), "Update")]
        private static void PartyTick()
        {
            long start = Timing.Begin();
            try
            {
                Parties.Tick();
            }
            catch (System.Exception caught)
            {
                // A failing tick is handed to Parties and does not escape into ZNet.Update.
                Parties.TickFailed(caught);
            }
            finally
            {
                Timing.Add(PartyTickTiming, start);
            }
        }

        /// <summary>
        /// Party state is dropped before the network shuts down, so nothing carries into the next
        /// session.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static void ForgetParties()
        {
            Parties.Reset();
        }

        // The player list is adjusted after the game updates it, so party members stay visible.
        [HarmonyPostfix, HarmonyPatch(typeof(ZNet), "UpdatePlayerList")]
        private static void EveryoneOnTheMap(ZNet __instance)
        {
            Parties.ForceVisible(__instance);
        }

        // Party members are added to the list of other players the map draws.
        [HarmonyPostfix, HarmonyPatch(typeof(ZNet), "GetOtherPublicPlayers")]
        private static void PartyOnTheMap(List<ZNet.PlayerInfo> playerList)
        {
            Parties.AddToMap(playerList);
        }

        // Damage between party members is dropped.
        [HarmonyPrefix, HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static bool NoPartyHits(Character __instance, HitData hit)
        {
            // Returning false skips the game's damage handling entirely for a blocked hit.
            return !Parties.BlocksHit(__instance, hit);
        }

        // A duel ends when the local player dies.
        [HarmonyPostfix, HarmonyPatch(typeof(Player), "OnDeath")]
        private static void DuelEndsOnDeath(Player __instance)
        {
            Parties.LocalDied(__instance);
        }

        // A ward also permits the party of its owner.
        [HarmonyPostfix, HarmonyPatch(typeof(PrivateArea), "IsPermitted")]
        private static void PartyMayUse(PrivateArea __instance, long playerID, ref bool __result)
        {
            // Only widens permission; a ward that already allows the player is left untouched.
            if (!__result && Parties.WardLetsIn(__instance, playerID))
            {
                __result = true;
            }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(PrivateArea), "Awake")]
        private static void ListenOnWard(PrivateArea __instance)
        {
            Parties.RegisterWard(__instance);
        }

        // The ward's hover text says what the party toggle would do.
        [HarmonyPostfix, HarmonyPatch(typeof(PrivateArea), "GetHoverText")]
        private static void PartyHover(PrivateArea __instance, ref string __result)
        {
            __result = Parties.WardHover(__instance, __result);
        }

        // When the party toggle handles the interaction, the game's own is skipped.
        [HarmonyPrefix, HarmonyPatch(typeof(PrivateArea), "Interact")]
        private static bool PartyToggle(PrivateArea __instance, Humanoid human, bool hold, bool alt, ref bool __result)
        {
            if (!Parties.WardInteract(__instance, human, hold, alt))
            {
                // When the toggle does not take it, the game's own interaction runs as normal.
                return true;
            }
            __result = true;
            return false;
        }
    }
}
