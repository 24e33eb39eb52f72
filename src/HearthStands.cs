/*
 * Lets the local player trade gear with an item stand or an armour stand in one key press. Tick
 * reads the press, finds the hovered stand and hands a swap action to Begin. Begin runs that
 * action at once if this client owns the stand's network object; otherwise it requests ownership
 * and a coroutine waits up to OwnerWait seconds before running it. SwapRack trades the held hand
 * item with the rack's single stored item, and SwapArmour plans slot by slot, writes worn pieces
 * onto the stand, then gives back what the stand held. Claims repeats Tick's checks so other
 * handlers of the key can yield, and two Harmony postfixes name the key in hover texts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Hearth stands: one key press swaps what you hold with what an item stand holds, or what you wear with what an
    // armour stand wears.
    [HarmonyPatch]
    internal static class HearthStands
    {
        /// <summary>
        /// Treated as off while null, see On.
        /// </summary>
        internal static Synced<bool> Swap;
        internal static ConfigEntry<KeyboardShortcut> SwapKey;

        // The frame on which the swap key last went to a stand, so other handlers of the same press can leave it alone.
        private static int _claimedFrame = -1;

        // You have to be this close.
        private const float Reach = 5f;
        /// <summary>
        /// Seconds WaitForOwner keeps polling for ownership before it gives up with a busy message.
        /// </summary>
        private const float OwnerWait = 3f;
        /// <summary>
        /// Set when ownership is requested and cleared when the wait ends or Tick throws; together
        /// with _busyStand it blocks new swaps through Waiting.
        /// </summary>
        private static bool _busy;
        // The stand whose coroutine is waiting; if it is destroyed or deactivated the wait no longer holds.
        private static MonoBehaviour _busyStand;
        /// <summary>
        /// A destroyed or inactive stand makes this false even while _busy is still set, so a
        /// coroutine that died with its stand cannot lock swapping for good.
        /// </summary>
        private static bool Waiting => _busy && _busyStand != null && _busyStand.gameObject.activeInHierarchy;

        /// <summary>
        /// Tick treats a null field reference as having no view, and Begin then does nothing.
        /// </summary>
        private static readonly AccessTools.FieldRef<ItemStand, ZNetView> RackView = SafeAccess.FieldRef<ItemStand, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<ArmorStand, ZNetView> ArmourView = SafeAccess.FieldRef<ArmorStand, ZNetView>("m_nview");
        /// <summary>
        /// The stand's own CanAttach, invoked by reflection in SwapRack; if it was not found, every
        /// held item is refused.
        /// </summary>
        private static readonly System.Reflection.MethodInfo RackTakes = AccessTools.Method(typeof(ItemStand), "CanAttach");

        // Asked once the stand holds the new pieces, so it refreshes its supports as it does when you hang something yourself.
        private static readonly System.Reflection.MethodInfo ArmourSupports = AccessTools.Method(typeof(ArmorStand), "UpdateSupports");

        // The armour an armour stand slot may take part in a swap for.
        private static readonly HashSet<ItemDrop.ItemData.ItemType> ArmourTypes = new HashSet<ItemDrop.ItemData.ItemType>
        {
            ItemDrop.ItemData.ItemType.Legs,
            ItemDrop.ItemData.ItemType.Chest,
            ItemDrop.ItemData.ItemType.Shoulder,
            ItemDrop.ItemData.ItemType.Helmet,
        };

        /// <summary>
        /// The types a rack's stored item must have before the player may take it in a swap.
        /// </summary>
        private static readonly HashSet<ItemDrop.ItemData.ItemType> HandTypes = new HashSet<ItemDrop.ItemData.ItemType>
        {
            ItemDrop.ItemData.ItemType.OneHandedWeapon,
            ItemDrop.ItemData.ItemType.TwoHandedWeapon,
            ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft,
            ItemDrop.ItemData.ItemType.Bow,
            ItemDrop.ItemData.ItemType.Shield,
            ItemDrop.ItemData.ItemType.Tool,
            ItemDrop.ItemData.ItemType.Torch,
        };

        internal static bool On => Swap != null && Swap.Value;

        /// <summary>
        /// Null when no main key is bound, in which case the hover postfixes add nothing.
        /// </summary>
        private static string KeyText => SwapKey != null && SwapKey.Value.MainKey != KeyCode.None ? SwapKey.Value.ToString() : null;

        // Whether this frame's press of the swap key belongs to a stand, so other handlers can leave it alone.
        internal static bool Claims()
        {
            // Once Tick has claimed this frame, answer yes without checking again.
            if (_claimedFrame == Time.frameCount) return true;
            // Same gates as Tick; a press while a swap waits for ownership belongs to no stand.
            if (!On || Waiting || SwapKey == null) return false;
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead() || Ui.Busy() || !Shortcuts.Down(SwapKey.Value)) return false;
            GameObject hover = p.GetHoverObject();
            if (hover == null) return false;
            // Any armour stand claims the press, while an item stand must also pass Rack; ward
            // access and the network view are not checked here, so a claimed press may still move
            // nothing.
            if (hover.GetComponentInParent<ArmorStand>() != null) return true;
            ItemStand rack = hover.GetComponentInParent<ItemStand>();
            return rack != null && Rack(rack);
        }

        // Starts a swap with the stand being looked at when the key is pressed.
        internal static void Tick()
        {
            if (!On || Waiting || SwapKey == null) return;
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || Ui.Busy() || !Shortcuts.Down(SwapKey.Value)) return;
            GameObject hover = player.GetHoverObject();
            if (hover == null) return;

            try
            {
                // Armour stands are looked for first, so an object under both kinds of stand goes
                // to the armour swap.
                ArmorStand armour = hover.GetComponentInParent<ArmorStand>();
                if (armour != null)
                {
                    // Set before Begin, so Claims answers yes for the rest of this frame even if
                    // Begin declines.
                    _claimedFrame = Time.frameCount;
                    ZNetView view = ArmourView != null ? ArmourView(armour) : null;
                    // The lambda keeps the stand, view and player, so the same swap can run later
                    // from the coroutine.
                    Begin(armour, view, player, () => SwapArmour(armour, view, player));
                    return;
                }

                ItemStand stand = hover.GetComponentInParent<ItemStand>();
                if (stand != null && Rack(stand))
                {
                    _claimedFrame = Time.frameCount;
                    ZNetView view = RackView != null ? RackView(stand) : null;
                    Begin(stand, view, player, () => SwapRack(stand, view, player));
                }
            }
            catch (Exception e)
            {
                // Frees the key again if anything threw after Begin marked the swap as waiting.
                _busy = false;
                Plugin.Log.LogWarning("Could not swap gear with a stand, so nothing was moved. " + e.Message);
            }
        }

        /// <summary>
        /// A rack here is a removable stand that does not attach on its own, grants no guardian
        /// power and is not a trophy display.
        /// </summary>
        private static bool Rack(ItemStand stand) =>
            stand.m_canBeRemoved && !stand.m_autoAttach && stand.m_guardianPower == null && !TrophyDisplays.IsDisplay(stand);

        private static void Begin(MonoBehaviour stand, ZNetView view, Player player, Action swap)
        {
            if (view == null || !view.IsValid()) return;
            // Only where the ward lets you in.
            if (!PrivateArea.CheckAccess(stand.transform.position, 0f, true, false)) return;

            // The owner may write the stand's ZDO directly, so the swap runs in this frame.
            if (view.IsOwner())
            {
                swap();
                return;
            }

            // Ask the owner for the stand and stay busy until it arrives, so holding the key does not ask again and again.
            view.InvokeRPC("RPC_RequestOwn");
            // Only the non-owner path sets these; they are read back through Waiting.
            _busy = true;
            _busyStand = stand;
            // The coroutine runs on the stand, so it stops if the stand goes away.
            stand.StartCoroutine(WaitForOwner(stand, view, player, swap));
        }

        private static IEnumerator WaitForOwner(MonoBehaviour stand, ZNetView view, Player player, Action swap)
        {
            float until = Time.time + OwnerWait;
            while (stand != null && view != null && view.IsValid() && !view.IsOwner() && Time.time < until) yield return null;
            // Cleared before any early exit, so every ending of the wait frees the key.
            _busy = false;
            if (stand == null || view == null || !view.IsValid()) yield break;

            // The deadline passed without ownership.
            if (!view.IsOwner())
            {
                if (player != null)
                    player.Message(MessageHud.MessageType.Center, Loc.T("hearth_stand_busy"));
                yield break;
            }

            // Errors here need their own catch, since Tick's catch only covers the frame in which
            // the press happened.
            try { swap(); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not swap gear with a stand. " + e.Message);
            }
        }

        /// <summary>
        /// Checked again when the swap actually runs, because during the wait the player may have
        /// moved, died or stopped being the local player; the stand must lie within Reach, five
        /// units.
        /// </summary>
        private static bool Ready(MonoBehaviour stand, ZNetView view, Player player)
        {
            return stand != null && view != null && view.IsValid() && view.IsOwner() &&
                player != null && player == Player.m_localPlayer && !player.IsDead() &&
                Vector3.Distance(player.transform.position, stand.transform.position) <= Reach;
        }

        /// <summary>
        /// Rebuilds a stored item from the prefab hash in the ZDO. A zero hash means the place is
        /// empty: null with unknown false. A hash whose prefab has no ItemDrop gives null with
        /// unknown true. Otherwise the prefab's item data is cloned and the saved fields at index
        /// are loaded over it: -1 for an item stand, the slot index for an armour stand.
        /// </summary>
        private static ItemDrop.ItemData Stored(ZDO zdo, int hash, int index, out bool unknown)
        {
            unknown = false;
            if (hash == 0) return null;
            GameObject prefab = ObjectDB.instance?.GetItemPrefab(hash);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                // An item this world does not know.
                unknown = true;
                return null;
            }

            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            ItemDrop.LoadFromZDO(item, zdo, index);
            // Assigned again after loading, so the result points at the prefab whatever the load
            // left there.
            item.m_dropPrefab = prefab;
            item.m_equipped = false;
            if (item.m_stack < 1) item.m_stack = 1;
            return item;
        }

        /// <summary>
        /// Adds the item to the inventory; if it does not fit, it is dropped half a unit above the
        /// player's position with a message. It is equipped only when asked to and when the
        /// inventory confirms it holds the item.
        /// </summary>
        private static void Give(Player player, ItemDrop.ItemData item, bool wear)
        {
            item.m_equipped = false;
            Inventory inv = player.GetInventory();
            if (!inv.AddItem(item))
            {
                ItemDrop.DropItem(item, 0, player.transform.position + Vector3.up * 0.5f, Quaternion.identity);
                player.Message(MessageHud.MessageType.Center, Localization.instance.Localize(Loc.T("hearth_stand_dropped", item.m_shared.m_name)));
                return;
            }
            if (wear && inv.ContainsItem(item)) player.EquipItem(item);
        }

        /// <summary>
        /// Order: read both sides, refuse with a message before anything moves, then remove the
        /// held item and write it to the stand (or clear the stand), then give the stored item.
        /// </summary>
        private static void SwapRack(ItemStand stand, ZNetView view, Player player)
        {
            if (!Ready(stand, view, player)) return;

            ZDO zdo = view.GetZDO();
            Inventory inv = player.GetInventory();
            // The right hand is preferred; the left hand item is used only when the right hand is
            // empty.
            ItemDrop.ItemData wearing = player.RightItem ?? player.LeftItem;
            ItemDrop.ItemData stored = Stored(zdo, zdo.GetInt(ZDOVars.s_item, 0), -1, out bool unknown);
            // An unknown stored item stops the swap before anything moves.
            if (unknown) { player.Message(MessageHud.MessageType.Center, Loc.T("hearth_stand_unknown")); return; }
            if (wearing == null && stored == null) return;

            if (stored != null && !HandTypes.Contains(stored.m_shared.m_itemType))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("hearth_stand_not_gear"));
                return;
            }
            // The held item needs a drop prefab, whose name hash is what the stand stores, and the
            // stand's own CanAttach must accept it.
            if (wearing != null && (wearing.m_dropPrefab == null || RackTakes == null || !(bool)RackTakes.Invoke(stand, new object[] { wearing })))
            {
                player.Message(MessageHud.MessageType.Center, "$piece_itemstand_cantattach");
                return;
            }
            // Counted before the held item is removed, so with a full inventory and something
            // stored the swap is refused even though removing the held item could free a slot.
            if (stored != null && inv.GetEmptySlots() < 1)
            {
                player.Message(MessageHud.MessageType.Center, Loc.Plural("hearth_stand_room", 1));
                return;
            }

            string hung = null;
            if (wearing != null)
            {
                if (!inv.ContainsItem(wearing)) return;

                // The copy of one is what the stand keeps; it is made before removal so its data
                // survives.
                ItemDrop.ItemData copy = wearing.Clone();
                copy.m_stack = 1;
                copy.m_equipped = false;
                player.UnequipItem(wearing);
                // If no item could be removed, it is equipped again so the player ends as before
                // and the stand is untouched.
                if (!inv.RemoveOneItem(wearing))
                {
                    player.EquipItem(wearing);
                    return;
                }

                int hash = wearing.m_dropPrefab.name.GetStableHashCode();
                // The hash, type 0 and the copy's saved data at index -1 make up the stand's
                // record; the RPC then shows the new item to every client.
                zdo.Set(ZDOVars.s_item, hash);
                zdo.Set(ZDOVars.s_type, 0, false);
                ItemDrop.SaveToZDO(copy, zdo, -1);
                view.InvokeRPC(ZNetView.Everybody, "SetVisualItem", hash, copy.m_variant, copy.m_quality, 0);
                hung = copy.m_shared.m_name;
            }
            else
            {
                // Empty hands with something stored: the stand is cleared before the stored item
                // is given.
                zdo.Set(ZDOVars.s_item, 0);
                zdo.Set(ZDOVars.s_type, 0, false);
                view.InvokeRPC(ZNetView.Everybody, "SetVisualItem", 0, 0, 0, 0);
            }

            stand.m_effects.Create(stand.transform.position, Quaternion.identity);

            // Given only after the stand's record has changed.
            if (stored != null) Give(player, stored, wear: true);

            // Both null returned earlier, so when nothing was hung, stored is set here.
            string line = hung != null && stored != null ? Loc.T("hearth_stand_swapped_rack", hung, stored.m_shared.m_name)
                : hung != null ? Loc.T("hearth_stand_hung", hung) : Loc.T("hearth_stand_took", stored.m_shared.m_name);
            player.Message(MessageHud.MessageType.Center, Localization.instance.Localize(line));
        }

        /// <summary>
        /// One per armour slot taking part. Skip marks a worn piece that could not be removed, so
        /// that slot's stored piece is not handed out.
        /// </summary>
        private sealed class Plan
        {
            public int Index;
            public ItemDrop.ItemData Wearing;
            public ItemDrop.ItemData Stored;
            public bool Skip;
        }

        /// <summary>
        /// A slot takes part only if it lists at least one supported type and every listed type is
        /// armour; a slot that also takes any other type is left out.
        /// </summary>
        private static bool ArmourSlot(ArmorStand.ArmorStandSlot slot)
        {
            if (slot?.m_supportedTypes == null || slot.m_supportedTypes.Count == 0) return false;
            foreach (ItemDrop.ItemData.ItemType type in slot.m_supportedTypes)
                if (!ArmourTypes.Contains(type)) return false;
            return true;
        }

        // The type the piece attaches as: its attach override if it has one, otherwise its own type.
        private static bool Fits(ArmorStand.ArmorStandSlot slot, ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.ItemType to = item.m_shared.m_attachOverride != ItemDrop.ItemData.ItemType.None ? item.m_shared.m_attachOverride : item.m_shared.m_itemType;
            return slot.m_supportedTypes.Contains(to);
        }

        // Whether a worn piece can be shown on the stand: legs and chests always, anything else only when its prefab has
        // an "attach" or "attach_skin" child.
        private static bool Shows(ItemDrop.ItemData item)
        {
            // Without a drop prefab there is no hash to store.
            if (item.m_dropPrefab == null) return false;
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Legs ||
                item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest) return true;

            Transform t = item.m_dropPrefab.transform;
            for (int i = 0; i < t.childCount; i++)
            {
                string name = t.GetChild(i).gameObject.name;
                if (name == "attach" || name == "attach_skin") return true;
            }
            return false;
        }

        /// <summary>
        /// Three passes: build a plan per slot, write worn pieces to the stand or clear the slots,
        /// then give the stored pieces and equip them. The room check comes before any change.
        /// </summary>
        private static void SwapArmour(ArmorStand stand, ZNetView view, Player player)
        {
            if (!Ready(stand, view, player) || stand.m_slots == null) return;

            ZDO zdo = view.GetZDO();
            Inventory inv = player.GetInventory();
            List<ItemDrop.ItemData> worn = inv.GetEquippedItems();
            // A worn piece matched to one slot cannot be matched again to a later slot.
            HashSet<ItemDrop.ItemData> taken = new HashSet<ItemDrop.ItemData>();
            List<Plan> who = new List<Plan>();

            for (int i = 0; i < stand.m_slots.Count; i++)
            {
                ArmorStand.ArmorStandSlot slot = stand.m_slots[i];
                if (!ArmourSlot(slot)) continue;

                ItemDrop.ItemData stored = Stored(zdo, zdo.GetInt(ItemKey(i), 0), i, out bool unknown);
                // Only this slot is skipped; the other slots still swap.
                if (unknown) continue;

                ItemDrop.ItemData wearing = null;
                // The first unmatched worn armour piece that fits, in the order the equipped list
                // gives.
                foreach (ItemDrop.ItemData item in worn)
                {
                    if (item == null || taken.Contains(item)) continue;
                    if (!ArmourTypes.Contains(item.m_shared.m_itemType) || !Fits(slot, item)) continue;
                    wearing = item;
                    break;
                }
                // A worn piece that cannot be shown leaves the whole slot out, so its stored piece
                // stays on the stand too.
                if (wearing != null && !Shows(wearing)) continue;
                if (wearing == null && stored == null) continue;

                if (wearing != null) taken.Add(wearing);
                who.Add(new Plan { Index = i, Wearing = wearing, Stored = stored });
            }

            if (who.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("hearth_stand_nothing"));
                return;
            }

            // Every stored piece needs an empty slot of its own. Worn pieces about to leave are
            // not counted, so three stored pieces with one empty slot reports a shortage of two.
            int need = 0;
            foreach (Plan plan in who) if (plan.Stored != null) need++;
            if (inv.GetEmptySlots() < need)
            {
                player.Message(MessageHud.MessageType.Center, Loc.Plural("hearth_stand_room", need - inv.GetEmptySlots()));
                return;
            }

            // Read before any change, for the message comparing body armour before and after.
            float before = player.GetBodyArmor();
            foreach (Plan plan in who)
            {
                int i = plan.Index;
                // A slot with nothing worn only gives: it is cleared here, and its stored piece is
                // handed over in the next pass.
                if (plan.Wearing == null)
                {
                    zdo.Set(ItemKey(i), 0);
                    view.InvokeRPC(ZNetView.Everybody, "RPC_SetVisualItem", i, 0, 0);
                    continue;
                }

                ItemDrop.ItemData piece = plan.Wearing;
                if (!inv.ContainsItem(piece)) { plan.Skip = true; continue; }

                ItemDrop.ItemData copy = piece.Clone();
                copy.m_stack = 1;
                copy.m_equipped = false;
                // No equip effects per piece; the stand plays one effect after all the pieces have
                // moved.
                player.UnequipItem(piece, triggerEquipEffects: false);
                if (!inv.RemoveOneItem(piece))
                {
                    player.EquipItem(piece, triggerEquipEffects: false);
                    plan.Skip = true;
                    continue;
                }

                // The slot's item hash, variant and saved data, then an RPC so every client shows
                // the piece.
                int hash = piece.m_dropPrefab.name.GetStableHashCode();
                zdo.Set(ItemKey(i), hash);
                zdo.Set(VariantKey(i), copy.m_variant);
                ItemDrop.SaveToZDO(copy, zdo, i);
                view.InvokeRPC(ZNetView.Everybody, "RPC_SetVisualItem", i, hash, copy.m_variant);
            }

            // Counts every slot that was not skipped, including slots that only gave a piece back.
            int done = 0;
            foreach (Plan plan in who)
            {
                if (plan.Skip) continue;
                done++;
                if (plan.Stored != null) Give(player, plan.Stored, wear: true);
            }

            // A missing or failing refresh is only logged and does not undo the swap.
            try { ArmourSupports?.Invoke(stand, null); }
            catch (Exception e) { Plugin.Detail("Armour stand supports did not refresh after a swap: " + e.Message); }

            stand.m_effects.Create(stand.transform.position, Quaternion.identity);
            float after = player.GetBodyArmor();
            player.Message(MessageHud.MessageType.Center,
                Loc.Plural("hearth_stand_swapped_armour", done, Mathf.RoundToInt(before), Mathf.RoundToInt(after)));
        }

        /// <summary>
        /// Per-slot ZDO keys; slot 2 reads "2_item" and "2_variant", hashed.
        /// </summary>
        private static int ItemKey(int index) => (index + "_item").GetStableHashCode();
        private static int VariantKey(int index) => (index + "_variant").GetStableHashCode();

        // The hover text names the swap key.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemStand), nameof(ItemStand.GetHoverText))]
        private static void TellAboutTheRack(ItemStand __instance, ref string __result)
        {
            // Adds the line only to a non-empty original text and only on stands that pass Rack.
            if (!On || string.IsNullOrEmpty(__result) || __instance == null || !Rack(__instance)) return;
            string key = KeyText;
            if (key != null) __result += "\n" + Loc.T("hearth_stand_hover_rack", key);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Switch), nameof(Switch.GetHoverText))]
        private static void TellAboutTheArmourStand(Switch __instance, ref string __result)
        {
            // Only switches that sit under an armour stand get the line.
            if (!On || string.IsNullOrEmpty(__result) || __instance == null) return;
            string key = KeyText;
            if (key != null && __instance.GetComponentInParent<ArmorStand>() != null)
                __result += "\n" + Loc.T("hearth_stand_hover_armour", key);
        }
    }
}
