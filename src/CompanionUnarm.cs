/*
 * A configurable key cycles the companion under the cursor through armed, weapons away and gear
 * away, storing the step as an int in the companion's ZDO. State reads that value back, falls back
 * to Armed when companions or the key are off or the value is out of range, and keeps NoWeapons
 * whatever the key says. Handed picks which given items a state takes away, and HandBack moves
 * them from the companion's inventory into its bag, or onto the ground when the bag is full. A
 * Harmony postfix on Player.Update runs the key press for the local player, and HoverLine gives
 * the matching hint for the hover text.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// A key that puts a companion's weapons away, or its gear away, and fetches it back.
    /// </summary>
    [HarmonyPatch]
    internal static class CompanionUnarm
    {
        /// <summary>
        /// Values 0 to 2 are the key's cycle; NoWeapons is never written here, and Press only steps
        /// from it back to Armed.
        /// </summary>
        internal const string StateKey = "MP_CompanionUnarmed";
        internal const int Armed = 0;
        internal const int WeaponsAway = 1;
        internal const int GearAway = 2;
        internal const int NoWeapons = 3;

        internal static Synced<bool> Allowed;
        internal static ConfigEntry<KeyboardShortcut> Key;
        private static bool _failed;
        private static readonly int TickTiming = Timing.Part("Companion unarm key after Player.Update");

        /// <summary>Whether the key is allowed and companions are on.</summary>
        internal static bool On
        {
            get
            {
                return Allowed != null && Allowed.Value && Plugin.CompanionsEnabled != null
                    && Plugin.CompanionsEnabled.Value;
            }
        }

        /// <summary>What the companion's owner has told it to carry. No weapons stays whatever the key says.</summary>
        internal static int State(ZNetView view)
        {
            if (view == null || !view.IsValid() || Plugin.CompanionsEnabled == null || !Plugin.CompanionsEnabled.Value)
            {
                return Armed;
            }
            int state = view.GetZDO().GetInt(StateKey, 0);
            // Checked before On, so NoWeapons holds even while the key is disallowed.
            if (state == NoWeapons)
            {
                return NoWeapons;
            }
            // A stored value outside 0 to 2 reads as Armed.
            if (!On || state < Armed || state > GearAway)
            {
                return Armed;
            }
            return state;
        }

        internal static int State(Component body)
        {
            return State(body != null ? body.GetComponent<ZNetView>() : null);
        }

        internal static bool WeaponsPutAway(Component body)
        {
            return State(body) != Armed;
        }

        internal static bool Handed(ItemDrop.ItemData item, int state)
        {
            // Only items CompanionGear.IsGiven accepts are ever taken, and state 0 takes nothing.
            if (item?.m_shared == null || state == 0 || !CompanionGear.IsGiven(item))
            {
                return false;
            }
            ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
            // Weapons, shields and torches go in every other state, NoWeapons included; wearables
            // go only in GearAway.
            return CompanionCombat.IsWeapon(type) || type == ItemDrop.ItemData.ItemType.Shield
                || type == ItemDrop.ItemData.ItemType.Torch
                || (state == GearAway && CompanionGear.IsWearable(type));
        }

        /// <summary>Puts what the state takes away back into the companion's bag, or on the ground when the bag is full.</summary>
        internal static void HandBack(Container bag, Humanoid humanoid, int state)
        {
            Inventory bags = bag != null ? bag.GetInventory() : null;
            Inventory inventory = humanoid != null ? humanoid.GetInventory() : null;
            // Nothing moves during an attack; the items stay until a later call.
            if (bags == null || inventory == null || state == 0 || humanoid.InAttack())
            {
                return;
            }
            int handed = 0;
            // A copy of the list is walked because items are removed from the inventory along the
            // way.
            foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToList())
            {
                if (!Handed(item, state))
                {
                    continue;
                }
                if (item.m_equipped)
                {
                    humanoid.UnequipItem(item);
                }
                ItemDrop.ItemData copy = CompanionGear.Plain(item);
                // The copy is marked unequipped so it does not arrive in the bag as worn.
                copy.m_equipped = false;
                if (bags.AddItem(copy))
                {
                    inventory.RemoveItem(item);
                    handed++;
                }
                else
                {
                    // When the bag is full, the copy is dropped 0.6 ahead of the companion and 0.5
                    // up, and the original is removed just as in the bag case.
                    CompanionGear.Drop(copy, humanoid.transform.position
                        + humanoid.transform.forward * 0.6f + Vector3.up * 0.5f);
                    inventory.RemoveItem(item);
                    handed++;
                }
            }
            if (handed > 0)
            {
                Plugin.Detail("A companion handed back " + handed
                    + " piece(s) of gear because its owner told it to.");
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Update")]
        private static void Listen(Player __instance)
        {
            // Checked before timing starts, so a frame with the key off costs nothing to the
            // timer.
            if (__instance != Player.m_localPlayer || !On || Key == null)
            {
                return;
            }
            long timing = Timing.Begin();
            try
            {
                Press(__instance);
            }
            catch (Exception ex)
            {
                if (!_failed)
                {
                    _failed = true;
                    Plugin.Log.LogWarning("The companion unarm key tripped up. The game carries on, and this is only logged once. " + ex);
                }
            }
            finally
            {
                Timing.Add(TickTiming, timing);
            }
        }

        /// <summary>Steps the companion under the cursor on to its next state: armed, weapons away, gear away.</summary>
        private static void Press(Player player)
        {
            KeyboardShortcut shortcut = Key.Value;
            // Nothing happens with no key bound, while dead, while another UI is busy or while
            // typing.
            if (shortcut.MainKey == KeyCode.None || player.IsDead() || Ui.Busy() || !Shortcuts.Down(shortcut)
                || KeyActions.Typing())
            {
                return;
            }
            GameObject hover = player.GetHoverObject();
            // The Tameable is looked up from the parent, so hovering a child object of the
            // companion still finds it.
            Tameable tameable = hover != null ? hover.GetComponentInParent<Tameable>() : null;
            Character character = tameable != null ? tameable.GetComponent<Character>() : null;
            if (character == null || character.m_group != "CysaRaCompanion" || character.IsDead())
            {
                return;
            }
            if (!CompanionStyler.IsYours(tameable, player))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("compu_not_yours"));
                return;
            }
            ZNetView view = tameable.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                return;
            }
            // Claimed before the write, because only the owner may change the ZDO.
            if (!view.IsOwner())
            {
                view.ClaimOwnership();
            }
            int current = State(view);
            // The steps run 0 to 1, 1 to 2, 2 to 0, and NoWeapons (3) goes to 0.
            int next = current == NoWeapons ? Armed : (current + 1) % 3;
            view.GetZDO().Set(StateKey, next);

            Container bag = tameable.GetComponent<Container>();
            Humanoid humanoid = character as Humanoid;
            // The new state is stored either way; the gear itself only moves when the bag is not
            // in use.
            if (bag != null && humanoid != null && !bag.IsInUse())
            {
                if (next == Armed)
                {
                    CompanionGear.SyncGear(bag, humanoid);
                }
                else
                {
                    HandBack(bag, humanoid, next);
                }
            }

            string name = character.GetHoverName();
            string message;
            switch (next)
            {
                case WeaponsAway:
                    message = Loc.T("compu_weapons_away", name);
                    break;
                case GearAway:
                    message = Loc.T("compu_gear_away", name);
                    break;
                default:
                    message = Loc.T("compu_armed", name);
                    break;
            }
            player.Message(MessageHud.MessageType.Center, message);
        }

        /// <summary>The line the companion's hover text gets for the key, or nothing when there is no key.</summary>
        internal static string HoverLine(Tameable tame)
        {
            if (!On || Key == null || Key.Value.MainKey == KeyCode.None || tame == null)
            {
                return string.Empty;
            }
            string line;
            // The hint names what the next press does: armed leads to weapons away, weapons away
            // to gear away, and the other two to armed.
            switch (State(tame))
            {
                case WeaponsAway:
                    line = Loc.T("compu_hover_gear");
                    break;
                case GearAway:
                case NoWeapons:
                    line = Loc.T("compu_hover_arm");
                    break;
                default:
                    line = Loc.T("compu_hover_weapons");
                    break;
            }
            // The hint goes on a new line, with the key shown in bold yellow brackets ahead of it.
            return "\n[<color=yellow><b>" + Guide.KeyText(Key) + "</b></color>] " + line;
        }
    }
}
