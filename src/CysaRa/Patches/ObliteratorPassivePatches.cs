using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using CysaRa.Content;
using UnityEngine;

namespace CysaRa.Patches
{
    // A lit Obliterator as a shrine. Listed items in its basket are taken for whoever pulled the
    // lever, or held back and put back again when fuel is not used up, and what it grants counts
    // as a door key.
    [HarmonyPatch]
    internal static class ObliteratorPassivePatches
    {
        /// <summary>
        /// Set only for the duration of one burn step; the finalizer clears it, so outside a step
        /// it is always null.
        /// </summary>
        private static Incinerator _burning;
        /// <summary>
        /// Stays null unless at least one listed item was consumed, which is what decides whether a
        /// grant is sent.
        /// </summary>
        private static Dictionary<string, int> _taken;
        private static (long uid, long playerID) _requester;
        private static ZDOID _burningId;
        private static readonly AccessTools.FieldRef<Incinerator, bool> InUse = SafeAccess.FieldRef<Incinerator, bool>("isInUse");
        /// <summary>
        /// One pending request per Obliterator; a later lever pull before the burn replaces the
        /// earlier puller.
        /// </summary>
        private static readonly Dictionary<Incinerator, (long uid, long playerID)> Requests = new Dictionary<Incinerator, (long, long)>();
        /// <summary>
        /// Items lifted out of the basket for the current step only; must be empty again once the
        /// step ends.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> Held = new List<ItemDrop.ItemData>();

        [HarmonyPostfix, HarmonyPatch(typeof(Incinerator), "Awake")]
        private static void Track(Incinerator __instance)
        {
            if (!ObliteratorPassives.Obliterators.Contains(__instance))
            {
                ObliteratorPassives.Obliterators.Add(__instance);
            }
        }

        // Remembers who pulled the lever, so what is taken from the basket is granted to them.
        // Only an Obliterator that is not already in use takes a new request.
        [HarmonyPrefix, HarmonyPatch(typeof(Incinerator), "RPC_RequestIncinerate")]
        private static void RememberPuller(Incinerator __instance, long uid, long playerID)
        {
            // With the field not found, no request is ever recorded, so used-up fuel never grants
            // anything.
            if (InUse != null && !InUse(__instance))
            {
                Requests[__instance] = (uid, playerID);
            }
        }

        // The lever's hover text names what the shrine grants and how far it reaches.
        [HarmonyPostfix, HarmonyPatch(typeof(Incinerator), "GetLeverHoverText")]
        private static void ShrineHover(Incinerator __instance, ref string __result)
        {
            if (!ObliteratorPassives.Shrine) return;
            List<string> granted = ObliteratorPassives.GrantsOf(__instance);
            if (granted.Count == 0) return;

            List<string> named = new List<string>();
            foreach (string name in granted) named.Add(ObliteratorPassives.DisplayName(name));
            // An unset range falls back to 30 metres; any value is held to 5..100, so 150 shows as
            // 100.
            float range = Mathf.Clamp(Plugin.ObliteratorShrineRange != null ? Plugin.ObliteratorShrineRange.Value : 30f, 5f, 100f);
            __result = __result + "\n" + Loc.T("featb_shrine_hover", Mathf.RoundToInt(range), string.Join(", ", named.ToArray()));
        }

        // A door also opens for a key the shrine grants.
        [HarmonyPostfix, HarmonyPatch(typeof(Door), "HaveKey")]
        private static void KeyPassive(Door __instance, Humanoid player, ref bool __result)
        {
            // Only a door the game has already refused is widened, and only when it names a key
            // item at all.
            if (!__result && __instance.m_keyItem != null
                && ObliteratorPassives.GrantsKey(player, __instance.m_keyItem.m_itemData.m_shared.m_name))
            {
                __result = true;
            }
        }

        // When the burning basket is emptied, the held shrine items go straight back in.
        [HarmonyPostfix, HarmonyPatch(typeof(Inventory), "RemoveAll")]
        private static void PutShrineItemsBack(Inventory __instance)
        {
            // Only the basket being burned right now counts; RemoveAll on any other inventory is
            // left alone.
            if (_burning == null || Held.Count == 0 || _burning.m_container == null || __instance != _burning.m_container.GetInventory())
            {
                return;
            }
            Restore(__instance);
        }

        // Each held item goes back to its own slot, else anywhere in the basket, else on the ground.
        private static void Restore(Inventory inventory)
        {
            foreach (var item in Held)
            {
                // AddItem at the old grid spot fails if that slot is taken; the second call takes
                // any free slot.
                if (!inventory.AddItem(item, item.m_gridPos) && !inventory.AddItem(item) && _burning != null)
                {
                    var spot = _burning.transform;
                    ItemDrop.DropItem(item, item.m_stack, spot.position + Vector3.up, spot.rotation);
                }
            }
            // Cleared here so the finalizer does not restore the same items a second time.
            Held.Clear();
        }

        [HarmonyPatch]
        private static class BurnStep
        {
            private static FieldInfo _owner;
            private static FieldInfo _state;

            // Incinerate is a coroutine; its work runs in the MoveNext of the iterator class the
            // compiler generates for it.
            private static MethodBase TargetMethod()
            {
                var step = AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(Incinerator), "Incinerate"));
                if (step != null)
                {
                    // These compiler-named fields hold the Incinerator and the coroutine's current
                    // state.
                    _owner = AccessTools.Field(step.DeclaringType, "<>4__this");
                    _state = AccessTools.Field(step.DeclaringType, "<>1__state");
                }
                return step;
            }

            // In the step that leaves state 1, listed items are taken out of the basket before they burn.
            private static void Prefix(object __instance)
            {
                // Leftovers from an earlier step are cleared first, so nothing stale is restored
                // or granted.
                _burning = null;
                _taken = null;
                Held.Clear();
                if (_owner == null || _state == null || (!ObliteratorPassives.UsedUp && !ObliteratorPassives.Shrine)) return;

                object state = _state.GetValue(__instance);
                // Only the step that runs while the state is 1 is acted on; every other step
                // passes through untouched.
                if (!(state is int) || (int)state != 1) return;
                var ours = _owner.GetValue(__instance) as Incinerator;
                if (ours == null || ours.m_container == null) return;

                var view = ours.GetComponent<ZNetView>();
                // Only the owner of the networked object edits the basket, so peers do not each
                // take the same items.
                if (view == null || !view.IsValid() || !view.IsOwner()) return;
                // A basket someone has open is left alone.
                if (ours.m_container.IsInUse()) return;

                var inventory = ours.m_container.GetInventory();
                if (inventory == null) return;
                _burning = ours;
                _burningId = view.GetZDO().m_uid;

                // With fuel used up, the listed items are consumed and counted for the requester.
                if (ObliteratorPassives.UsedUp)
                {
                    // With no recorded puller, nothing is taken and the items burn as usual.
                    if (!Requests.TryGetValue(ours, out _requester)) return;
                    var taken = new Dictionary<string, int>();
                    // Iterates a copy because RemoveItem changes the inventory's list.
                    foreach (var item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
                    {
                        string name = ObliteratorPassives.ListedName(item);
                        if (name != null)
                        {
                            taken.TryGetValue(name, out int have);
                            // A stack of 0 still counts as one, so three stacks of 5, 5 and 0 add
                            // up to 11.
                            taken[name] = have + Mathf.Max(1, item.m_stack);
                            inventory.RemoveItem(item);
                        }
                    }
                    // An empty tally leaves _taken null, so no grant is sent.
                    if (taken.Count > 0) _taken = taken;
                }
                else
                {
                    // Shrine only, no fuel: the listed items are set aside so they do not burn.
                    foreach (var item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
                    {
                        if (ObliteratorPassives.ListedName(item) != null)
                        {
                            Held.Add(item);
                            inventory.RemoveItem(item);
                        }
                    }
                }
            }

            // Even if the step throws, whatever is still held is put back and the grant is sent.
            private static Exception Finalizer(Exception __exception)
            {
                if (_burning != null)
                {
                    if (Held.Count > 0 && _burning.m_container != null && _burning.m_container.GetInventory() != null)
                    {
                        Restore(_burning.m_container.GetInventory());
                    }
                    if (_taken != null)
                    {
                        // The request is used once; the next burn needs a new lever pull.
                        Requests.Remove(_burning);
                        ObliteratorPassives.SendGrant(_requester.uid, _burningId, _requester.playerID, _taken);
                    }
                }
                _burning = null;
                _taken = null;
                Held.Clear();
                // The exception, if any, is passed on unchanged; this only guarantees the cleanup.
                return __exception;
            }
        }
    }
}
