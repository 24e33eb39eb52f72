/*
 * Connects the Ulfarr altar code to the game through Harmony patches. When a game session starts
 * it clears UlfarrPowers and registers two routed network messages that hand incoming packages to
 * UlfarrAltar and UlfarrPowers. Rune stone item use, interaction and hover text are passed to
 * UlfarrAltar, which decides whether to take over each action. When a character matched by
 * Ulfarr.Is dies, a tale is told, and its ragdoll is handed to UlfarrDeath.Dress.
 */
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class UlfarrPatches
    {
        // Registers the altar's messages when a game session starts.

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), "Start")]
        private static void UlfarrIsHeard()
        {
            // This runs before the RPC check, so the reset happens even when registration is
            // skipped.
            UlfarrPowers.Forget();

            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null) return;

            // The error is logged and not rethrown, so this postfix never breaks the game's Start;
            // if only the second registration throws, the summon message stays registered.
            try
            {
                rpc.Register<ZPackage>("CysaRa_UlfarrSummon",
                    (sender, package) => UlfarrAltar.OnSummon(sender, package));
                rpc.Register<ZPackage>("CysaRa_UlfarrCall",
                    (sender, package) => UlfarrPowers.Heard(sender, package));
            }
            catch (System.Exception error)
            {
                Plugin.Log.LogError("Could not set up Ulfarr's messages, so the Feeding Stone will not answer this session. "
                    + "The rest of CysaRa is set up. " + error.Message);
            }
        }

        // Using an item on the stone offers it at his altar.

        [HarmonyPrefix]
        [HarmonyPatch(typeof(RuneStone), nameof(RuneStone.UseItem))]
        private static bool LayThePortionOnTheStone(RuneStone __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            Player player = user as Player;
            // Only the local player's own actions are taken over; anyone else falls through to the
            // normal UseItem.
            if (player == null || player != Player.m_localPlayer) return true;

            if (UlfarrAltar.Offer(player, __instance, item))
            {
                __result = true;
                // Returning false skips the original method, so the caller sees this true; when
                // Offer declines, the stone behaves as usual.
                return false;
            }
            return true;
        }

        // Pressing the use key offers too, without an item.

        [HarmonyPrefix]
        [HarmonyPatch(typeof(RuneStone), nameof(RuneStone.Interact))]
        private static bool FeedHimWithTheUseKey(RuneStone __instance, Humanoid character, bool hold, bool alt, ref bool __result)
        {
            // Held or alternate presses keep the normal Interact.
            if (hold | alt) return true;

            Player player = character as Player;
            if (player == null || player != Player.m_localPlayer) return true;

            if (UlfarrAltar.Offer(player, __instance, null))
            {
                __result = true;
                return false;
            }
            return true;
        }

        // The altar adds its own line to the stone's hover text.

        [HarmonyPostfix]
        [HarmonyPatch(typeof(RuneStone), nameof(RuneStone.GetHoverText))]
        private static void TellAboutThePortion(RuneStone __instance, ref string __result)
        {
            // A stone that shows no hover text gets no altar line either.
            if (string.IsNullOrEmpty(__result)) return;
            string line = UlfarrAltar.HoverLine(__instance);
            // An empty altar line adds nothing, not even the newline.
            if (line.Length != 0) __result += "\n" + line;
        }

        // His fall and his body.

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static void UlfarrFell(Character __instance)
        {
            if (__instance == null || __instance.IsPlayer() || !Ulfarr.Is(__instance)) return;
            BossTales.Tell("ulfarr_fall");
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), "OnRagdollCreated")]
        private static void UlfarrKeepsHisBody(Humanoid __instance, Ragdoll ragdoll)
        {
            if (__instance == null || ragdoll == null || !Ulfarr.Is(__instance)) return;

            // Only the owner of a networked ragdoll dresses the body.
            ZNetView view = ragdoll.GetComponent<ZNetView>();
            // A ragdoll with no valid network view is dressed locally.
            if (view != null && view.IsValid() && !view.IsOwner()) return;

            UlfarrDeath.Dress(__instance, ragdoll);
        }
    }
}
