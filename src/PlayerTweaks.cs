using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Changing gear faster than the game allows, running while a weapon is swapped, and hiding
    /// the helmet.
    /// </summary>
    /// <remarks>
    /// Valheim queues every piece of equipping and unequipping as a minor action with its own
    /// wind-up, and while a weapon action is at the front of that queue the player is slowed.
    /// Nothing here decides whether an equip happens, only how long its own wind-up is.
    /// </remarks>
    [HarmonyPatch]
    internal static class PlayerTweaks
    {
        internal static Synced<bool> InstantWeapons;
        internal static Synced<bool> InstantArmour;
        internal static Synced<bool> EquipWhileRunning;
        internal static Synced<bool> HideHelmetAllowed;

        // The player's own choice of when to hide the helmet, and the key that switches it.
        internal static PlayerOption<string> HideHelmet;
        internal static ConfigEntry<KeyboardShortcut> HideHelmetKey;

        private static readonly AccessTools.FieldRef<Player, List<Player.MinorActionData>> Queue =
            SafeAccess.FieldRef<Player, List<Player.MinorActionData>>("m_actionQueue");

        // SetupVisEquipment re-reads every slot, so asking it again after the helmet is to be
        // hidden or shown redraws it.
        private static readonly AccessTools.FieldRef<Humanoid, VisEquipment> Vis =
            SafeAccess.FieldRef<Humanoid, VisEquipment>("m_visEquipment");

        // Humanoid's own SetupVisEquipment, reached by reflection.
        private static readonly Action<Humanoid, VisEquipment, bool> Dress =
            SafeAccess.Call<Action<Humanoid, VisEquipment, bool>>(typeof(Humanoid), "SetupVisEquipment");

        private static bool _hidden;
        private static float _nextLook;

        private static bool Armour(ItemDrop.ItemData item)
        {
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Trinket:
                    return true;
                default:
                    return false;
            }
        }

        private static bool Instant(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
            {
                return false;
            }
            // Armour follows its own switch and everything else, weapons and tools, follows the
            // weapon switch.
            return Armour(item)
                ? InstantArmour != null && InstantArmour.Value
                : InstantWeapons != null && InstantWeapons.Value;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Player), "QueueEquipAction")]
        private static void QuickEquip(Player __instance, ItemDrop.ItemData item)
        {
            // As a postfix it runs after the game has queued the action, so the entry is there to
            // change.
            Quicken(__instance, item);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Player), "QueueUnequipAction")]
        private static void QuickUnequip(Player __instance, ItemDrop.ItemData item)
        {
            Quicken(__instance, item);
        }

        /// <summary>
        /// Zeroes the wind-up and start effect of every equip or unequip of this item in the queue.
        /// </summary>
        private static void Quicken(Player player, ItemDrop.ItemData item)
        {
            if (Queue == null || player == null || !Instant(item))
            {
                return;
            }
            var queue = Queue(player);
            if (queue == null)
            {
                return;
            }
            for (int i = 0; i < queue.Count; i++)
            {
                Player.MinorActionData action = queue[i];
                // Only entries for this exact item object are changed, so other queued actions
                // keep their wind-up.
                if (action == null || action.m_item != item)
                {
                    continue;
                }
                if (action.m_type == Player.MinorActionData.ActionType.Equip
                    || action.m_type == Player.MinorActionData.ActionType.Unequip)
                {
                    // No wind-up and no start effect, so the action finishes on its next step.
                    action.m_duration = 0f;
                    action.m_startEffect = null;
                }
            }
        }

        /// <summary>
        /// Lets a player keep running while a weapon is being equipped or unequipped.
        /// </summary>
        /// <remarks>
        /// Only the front of the queue is looked at, and armour is left alone.
        /// </remarks>
        [HarmonyPostfix, HarmonyPatch(typeof(Player), "InMinorActionSlowdown")]
        private static void KeepRunning(Player __instance, ref bool __result)
        {
            // Only ever turns a slowdown off, never on.
            if (!__result || EquipWhileRunning == null || !EquipWhileRunning.Value || Queue == null)
            {
                return;
            }
            var queue = Queue(__instance);
            if (queue == null || queue.Count == 0)
            {
                return;
            }
            Player.MinorActionData front = queue[0];
            if (front == null
                || (front.m_type != Player.MinorActionData.ActionType.Equip
                    && front.m_type != Player.MinorActionData.ActionType.Unequip))
            {
                return;
            }
            if (front.m_item == null || front.m_item.m_shared == null || Armour(front.m_item))
            {
                return;
            }
            __result = false;
        }

        /// <summary>
        /// When the player asked for the helmet to be hidden, or Never where that is not allowed.
        /// </summary>
        private static string HelmetMode
        {
            get
            {
                // Never while hiding is not allowed, so the helmet comes back the moment it is
                // forbidden.
                if (HideHelmetAllowed == null || !HideHelmetAllowed.Value || HideHelmet == null)
                {
                    return "Never";
                }
                // A null choice reads as Never; unknown values come out as neither Always nor
                // Indoors and so show the helmet.
                return HideHelmet.Value ?? "Never";
            }
        }

        private static bool WantHidden(Player player)
        {
            string mode = HelmetMode;
            if (mode == "Always")
            {
                return true;
            }
            // Indoors follows the game's own shelter test.
            return mode == "Indoors" && player.InShelter();
        }

        /// <summary>
        /// Holds the helmet off the local player while it is to be hidden.
        /// </summary>
        [HarmonyPrefix, HarmonyPriority(Priority.Low), HarmonyPatch(typeof(VisEquipment), "SetHelmetItem")]
        private static void HelmetOff(VisEquipment __instance, ref int itemHash)
        {
            Player player = Player.m_localPlayer;
            // Only the local player's own equipment, so other players' helmets are still drawn.
            if (!_hidden || player == null || __instance == null || __instance.gameObject != player.gameObject)
            {
                return;
            }
            // A hash of 0 is taken as no helmet; the item stays equipped, only unseen.
            itemHash = 0;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Player), "Update")]
        private static void HelmetTick(Player __instance)
        {
            if (__instance != Player.m_localPlayer)
            {
                return;
            }
            // A shortcut with no main key means none is bound; the key is ignored while a menu has
            // focus.
            if (HideHelmetKey != null && HideHelmet != null && HideHelmetKey.Value.MainKey != KeyCode.None
                && Shortcuts.Down(HideHelmetKey.Value) && !Ui.Busy())
            {
                if (HideHelmetAllowed == null || !HideHelmetAllowed.Value)
                {
                    __instance.Message(MessageHud.MessageType.TopLeft, Loc.T("qol_helmet_not_allowed"));
                }
                else
                {
                    // Shown now means it is to be hidden always; hidden now means never.
                    bool asked = HelmetMode == "Never" || (HelmetMode == "Indoors" && !__instance.InShelter());
                    HideHelmet.Value = asked ? "Always" : "Never";
                    __instance.Message(MessageHud.MessageType.TopLeft,
                        Loc.T(asked ? "qol_helmet_hidden" : "qol_helmet_shown"));
                    // Looked at again at once rather than on the next half second.
                    _nextLook = 0f;
                }
            }
            if (Time.time < _nextLook)
            {
                return;
            }
            _nextLook = Time.time + 0.5f;
            bool want = WantHidden(__instance);
            // The redraw only happens when the wish changes, and only when both reflected members
            // were found.
            if (want == _hidden || Vis == null || Dress == null)
            {
                return;
            }
            // Set before the redraw, so the HelmetOff prefix sees the new state when
            // SetupVisEquipment sets the helmet again.
            _hidden = want;
            VisEquipment vis = Vis(__instance);
            if (vis != null)
            {
                Dress(__instance, vis, false);
            }
        }
    }
}
