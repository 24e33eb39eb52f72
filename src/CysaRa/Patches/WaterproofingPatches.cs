/*
 * Lets the local player seal a building piece with tar or resin by using the item on it, and shows
 * the sealing hint at the crosshair. The UseItem prefix returns false, skipping the game's own
 * handling, only when a hovered interactable or Waterproofing.UseOn takes the press. Any exception
 * sets _failed, which turns the feature off for the session. Each WearNTear is registered with
 * Waterproofing in Awake, and the sealed tint is put back after every highlight reset.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using CysaRa.Content;
using UnityEngine;

namespace CysaRa.Patches
{
    // Putting tar or resin on a building, by using it on the building from the
    // inventory.
    [HarmonyPatch]
    internal static class WaterproofingPatches
    {
        /// <summary>
        /// May be null if the game lacks this method, and the null-conditional invoke then just
        /// skips the animation.
        /// </summary>
        private static readonly MethodInfo InteractAnimation =
            AccessTools.Method(typeof(Humanoid), "DoInteractAnimation", new[] { typeof(GameObject) });

        /// <summary>
        /// Shared across crosshair updates so the hover line is rebuilt only when the cache stops
        /// being fresh.
        /// </summary>
        private static readonly HoverCache Hovered = new HoverCache();

        /// <summary>
        /// Never cleared once set, so every later use falls straight through to the game.
        /// </summary>
        private static bool _failed;

        // Running before the game's own code is the whole point.
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem), typeof(Inventory), typeof(ItemDrop.ItemData), typeof(bool))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Low)]
        private static bool WaterproofByUsing(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
        {
            // Returning true lets the game's own UseItem run unchanged.
            if (_failed || fromInventoryGui || __instance == null || __instance != Player.m_localPlayer
                || !Waterproofing.IsMaterial(item) || Waterproofing.ByUsing == null || !Waterproofing.ByUsing.Value)
            {
                return true;
            }

            try
            {
                // The cast holds because the check above limits __instance to the local player.
                var player = (Player)__instance;
                // When no inventory is passed, the player's own inventory is searched for the
                // item.
                var stored = inventory ?? player.GetInventory();
                if (stored == null || !stored.ContainsItem(item))
                {
                    return true;
                }

                var hovered = player.GetHoverObject();
                if (hovered == null || hovered.GetComponentInParent<Piece>() == null)
                {
                    return true;
                }

                // Only an interactable that declines hands the press to the item.
                var interactable = hovered.GetComponentInParent<Interactable>();
                // The item is handed to Waterproofing only when there is no interactable here, or
                // when it has no Hoverable or declines the item.
                if (interactable != null && hovered.GetComponentInParent<Hoverable>() != null
                    && interactable.UseItem(player, item))
                {
                    InteractAnimation?.Invoke(player, new object[] { hovered });

                    return false;
                }

                // UseOn returning true means the press was handled, so the prefix returns false
                // and the game's code is skipped.
                return !Waterproofing.UseOn(player, item, hovered);
            }
            catch (Exception ex)
            {
                _failed = true;
                Plugin.Log.LogError("Waterproofing by using tar or resin tripped up and is off until the game restarts. " + ex);
                return true;
            }
        }

        [HarmonyPatch(typeof(WearNTear), "Awake")]
        [HarmonyPostfix]
        private static void RegisterWaterproofRpc(WearNTear __instance)
        {
            if (__instance != null)
            {
                Waterproofing.Register(__instance);
            }
        }

        // A highlight resets the piece's colour, so the sealed tint goes back on after it.
        [HarmonyPatch(typeof(WearNTear), "ResetHighlight")]
        [HarmonyPostfix]
        private static void SealedTintAgain(WearNTear __instance)
        {
            RainWreck.AfterHighlight(__instance);
        }

        [HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Low)]
        private static void WaterproofHoverText(Hud __instance, Player player)
        {
            if (__instance == null || __instance.m_hoverName == null)
            {
                return;
            }

            var hovered = player != null ? player.GetHoverObject() : null;
            var piece = player != null ? player.GetHoveringPiece() : null;
            // The cache is refreshed when the hovered object or piece changes or its time runs
            // out, with 0.15 passed to Keep.
            if (!Hovered.Fresh(hovered, piece))
            {
                Hovered.Keep(hovered, piece, Waterproofing.HoverLine(player), 0.15f);
            }

            // An empty line leaves the hover name as the game set it.
            if (string.IsNullOrEmpty(Hovered.Line))
            {
                return;
            }

            HoverName.Add(__instance, Hovered);
        }
    }
}
