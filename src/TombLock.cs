/*
 * Enforces server-set rules on who may take from a tombstone and whether a tombstone may only
 * give, through Harmony patches on containers, tombstones, inventories and the inventory screen.
 * The Container Awake postfix records each tombstone's inventory in a weak table, and the
 * only-give checks recognise a tombstone's bag by looking it up there. LockedFor reads the grave's
 * owner and time of death from its ZDO and weighs them against the synced mode and minutes; the
 * interact, take-all and hover patches all go through it. The only-give patches share
 * RefuseGiving, which shows the same message each time it refuses.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Jotunn.Extensions;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Lets the server say who may take from a tombstone: anyone, the owner
    /// and their group, or only the owner. The lock can lift after a number
    /// of minutes, and a tombstone can be set to only give.
    /// </summary>
    [HarmonyPatch]
    internal static class TombLock
    {
        /// <summary>
        /// These strings are compared by equality with the synced value, so any other value locks
        /// nothing, just as Anyone does.
        /// </summary>
        internal const string Anyone = "Anyone";
        internal const string OwnerAndGroup = "Owner and group";
        internal const string OwnerOnly = "Owner only";

        /// <summary>
        /// Each setting may still be null, and every reader falls back: Anyone, zero minutes, and
        /// not only giving.
        /// </summary>
        internal static Synced<string> Who;
        internal static Synced<int> Minutes;
        internal static Synced<bool> OnlyGive;

        /// <summary>
        /// A field ref may be null, and each use checks it first.
        /// </summary>
        private static readonly AccessTools.FieldRef<TombStone, ZNetView>
            TombView = SafeAccess.FieldRef<TombStone, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<InventoryGui, Container>
            GuiContainer = SafeAccess.FieldRef<InventoryGui, Container>("m_currentContainer");

        // Weak keys, so a bag whose grave is gone is forgotten rather than
        // kept alive.
        private static readonly ConditionalWeakTable<Inventory, object>
            TombBags = new ConditionalWeakTable<Inventory, object>();

        /// <summary>
        /// A null setting or a null value both read as Anyone.
        /// </summary>
        private static string Mode
            => Who == null ? Anyone : (Who.Value ?? Anyone);

        private static bool Giving => OnlyGive != null && OnlyGive.Value;

        [HarmonyPostfix, HarmonyPatch(typeof(Container), "Awake")]
        private static void KnowTombBags(Container __instance)
        {
            try
            {
                // Only a container that also carries a TombStone has its bag recorded.
                Inventory bag = __instance != null
                    && __instance.GetComponent<TombStone>() != null
                        ? __instance.GetInventory() : null;
                // ConditionalWeakTable.Add throws on a key it already holds, so a bag seen twice
                // is skipped.
                if (bag != null && !TombBags.TryGetValue(bag, out _))
                {
                    TombBags.Add(bag, null);
                }
            }
            catch (Exception e)
            {
                // Failing here only logs, so the container's own Awake still finishes.
                Plugin.Log.LogDebug("Could not note a tombstone's bag: "
                    + e.Message);
            }
        }

        /// <summary>True, and saying whose it is, when this tombstone is not
        /// for this player to take from.</summary>
        internal static bool LockedFor(TombStone tomb, out string owner)
        {
            owner = "";
            string mode = Mode;
            // Only the two owner modes lock anything, and with no local player or game nothing
            // counts as locked.
            if (tomb == null || (mode != OwnerAndGroup && mode != OwnerOnly)
                || Player.m_localPlayer == null || Game.instance == null)
            {
                return false;
            }
            ZNetView view = TombView != null ? TombView.Invoke(tomb) : null;
            if (view == null || !view.IsValid())
            {
                return false;
            }
            ZDO zdo = view.GetZDO();
            long ownerId = zdo.GetLong(ZDOVars.s_owner, 0L);
            long mine = Game.instance.GetPlayerProfile().GetPlayerID();
            // An owner id of 0 means no owner was stored, so the grave is open. The grave's own
            // owner, and a player in god mode, always pass.
            if (ownerId == 0 || ownerId == mine
                || Player.m_localPlayer.InGodMode())
            {
                return false;
            }
            // The lock goes once the grave is old enough.
            int minutes = Minutes != null ? Minutes.Value : 0;
            long died = zdo.GetLong(ZDOVars.s_timeOfDeath, 0L);
            // For example, with Minutes at 10, the lock lifts once 6,000,000,000 ticks (600
            // seconds at 10,000,000 ticks each) have passed since the stored time of death. A zero
            // time of death keeps the grave locked.
            if (minutes > 0 && died > 0 && ZNet.instance != null
                && ZNet.instance.GetTime().Ticks - died
                    >= TimeSpan.FromMinutes(minutes).Ticks)
            {
                return false;
            }
            // Party or guild ties only matter in the group mode. Owner only ignores them.
            if (mode == OwnerAndGroup
                && (Parties.SameParty(ownerId, mine)
                        || Guilds.SameGuild(ownerId, mine)))
            {
                return false;
            }
            // The owner's name is filled in only when the result is true, for use in the message.
            owner = tomb.GetOwnerName();
            return true;
        }

        private static string MinutesLeft(TombStone tomb)
        {
            int minutes = Minutes != null ? Minutes.Value : 0;
            ZNetView view = TombView != null ? TombView.Invoke(tomb) : null;
            if (minutes <= 0 || view == null || !view.IsValid()
                || ZNet.instance == null)
            {
                return "";
            }
            long died = view.GetZDO().GetLong(ZDOVars.s_timeOfDeath, 0L);
            if (died <= 0)
            {
                return "";
            }
            // For example, with 10 minutes set and 3.2 gone, 6.8 are left, and Ceiling makes that
            // 7.
            double left = TimeSpan.FromMinutes(minutes).TotalMinutes
                - TimeSpan.FromTicks(ZNet.instance.GetTime()
                    .Ticks - died).TotalMinutes;
            // The Max keeps the text from ever reading less than 1 minute.
            return Loc.T("wards_tomb_unlocks", Math.Max(1, (int)Math.Ceiling(left)));
        }

        private static TombStone TombOf(Container container)
            => container != null ? container.GetComponent<TombStone>() : null;

        private static bool TellLocked(TombStone tomb, Humanoid who)
        {
            if (!LockedFor(tomb, out string owner))
            {
                return false;
            }
            string left = MinutesLeft(tomb);
            // Picks the group wording or the owner-only wording, to match the mode.
            string note = Loc.T(Mode == OwnerAndGroup
                ? "wards_tomb_locked_group" : "wards_tomb_locked", owner);
            (who ?? (Character)Player.m_localPlayer)?.Message(
                MessageHud.MessageType.Center,
                left.Length > 0 ? note + "\n" + left : note);
            return true;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(TombStone), "Interact")]
        private static bool LockedTomb(TombStone __instance,
            Humanoid character, bool hold, ref bool __result)
        {
            // A held interaction passes untouched, and only a plain press is refused.
            if (hold || !TellLocked(__instance, character))
            {
                return true;
            }
            // Reporting true with the original skipped treats the press as handled, so nothing
            // opens.
            __result = true;
            return false;
        }

        /// <summary>A locked grave says so under its label, and when it
        /// unlocks.</summary>
        [HarmonyPostfix, HarmonyPatch(typeof(TombStone), "GetHoverText")]
        private static void LockedHover(TombStone __instance, ref string __result)
        {
            // An empty label is left empty, so a grave with nothing shown gets no lock line.
            if (string.IsNullOrEmpty(__result)
                || !LockedFor(__instance, out _))
            {
                return;
            }
            string left = MinutesLeft(__instance);
            __result += "\n" + Loc.T(Mode == OwnerAndGroup
                    ? "wards_tomb_hover_group" : "wards_tomb_hover")
                + (left.Length > 0 ? " " + left : "");
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Container), "Interact")]
        private static bool LockedTombChest(Container __instance,
            Humanoid character, bool hold, ref bool __result)
        {
            // A chest that is not a tombstone passes.
            if (hold || !TellLocked(TombOf(__instance), character))
            {
                return true;
            }
            // This refuses the same press when it comes in through the grave's container.
            __result = true;
            return false;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Container), "TakeAll")]
        private static bool LockedTombTake(Container __instance,
            Humanoid character, ref bool __result)
        {
            if (!TellLocked(TombOf(__instance), character))
            {
                return true;
            }
            // A false result, with the original skipped, means nothing was taken.
            __result = false;
            return false;
        }

        /// <summary>Stacking into a tombstone is giving to it, so while only
        /// giving holds nothing is stacked there.</summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Container), "StackAll")]
        private static bool TombTakesNoStacks(Container __instance)
        {
            // Stacking moves items from the player into the container, so under only giving it is
            // refused for tombstones alone.
            if (!Giving || TombOf(__instance) == null)
            {
                return true;
            }
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                Loc.T("wards_tomb_only_gives"));
            return false;
        }

        /// <summary>The stack-all button of an open tombstone, refused the
        /// same way while only giving holds.</summary>
        [HarmonyPrefix, HarmonyPatch(typeof(InventoryGui), "OnStackAll")]
        private static bool TombTakesNoStackButton(InventoryGui __instance)
        {
            // This reads the container the inventory screen has open, which is null when none is.
            Container open = GuiContainer != null && __instance != null
                ? GuiContainer.Invoke(__instance) : null;
            if (!Giving || open == null || TombOf(open) == null)
            {
                return true;
            }
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                Loc.T("wards_tomb_only_gives"));
            return false;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Inventory), "MoveItemToThis",
            typeof(Inventory), typeof(ItemDrop.ItemData))]
        private static bool TombTakesNoMove(Inventory __instance,
            Inventory fromInventory)
        {
            // The original move is skipped exactly when RefuseGiving reports a refusal.
            return !RefuseGiving(__instance, fromInventory);
        }

        /// <summary>Dropping onto a grid is refused when it would give to a
        /// tombstone: either the drop is into its bag, or a whole stack taken
        /// from it lands on a different item, which would be swapped into the
        /// grave. Taking, or stacking onto kin, goes on.</summary>
        [HarmonyPrefix, HarmonyPriority(Priority.First),
            HarmonyPatch(typeof(InventoryGrid), "DropItem")]
        private static bool TombTakesNoDrop(InventoryGrid __instance,
            Inventory fromInventory, ItemDrop.ItemData item, int amount,
            Vector2i pos, ref bool __result)
        {
            // Without only giving, and with a drop that has a source and an item, every drop
            // passes.
            if (!Giving || __instance == null
                || fromInventory == null || item == null)
            {
                return true;
            }
            Inventory toInventory = __instance.GetInventory();
            // A drop within one inventory only rearranges it and gives nothing.
            if (toInventory == null || toInventory == fromInventory)
            {
                return true;
            }
            // This is the direct case: something from elsewhere is dropped into a tombstone's bag.
            if (RefuseGiving(toInventory, fromInventory))
            {
                __result = false;
                return false;
            }
            // A grid over anything else is somebody else's rule.
            if (!IsTombBag(fromInventory))
            {
                return true;
            }
            // A swap means the item already there is pulled back into the grave. That happens when
            // the items differ by name, differ in quality where quality applies, or the one there
            // cannot stack, and the whole stack is moved. For example, dragging all 5 of a stack
            // from the grave onto a different item is refused, while dragging 3 of those 5 goes
            // on.
            ItemDrop.ItemData there = toInventory.GetItemAt(pos.x, pos.y);
            bool swaps = there != null && there != item
                && (there.m_shared.m_name != item.m_shared.m_name
                    || (item.m_shared.m_maxQuality > 1
                        && there.m_quality != item.m_quality)
                    || there.m_shared.m_maxStackSize == 1)
                && item.m_stack == amount;
            if (!swaps)
            {
                return true;
            }
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                Loc.T("wards_tomb_only_gives"));
            __result = false;
            return false;
        }

        /// <summary>True, and saying so, when something from elsewhere is put
        /// into a tombstone's bag while only giving holds.</summary>
        private static bool RefuseGiving(Inventory target, Inventory from)
        {
            // Moving within the tombstone's own bag, or from no source, is not giving.
            if (!Giving || from == null || from == target
                || !IsTombBag(target))
            {
                return false;
            }
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                Loc.T("wards_tomb_only_gives"));
            return true;
        }

        /// <summary>
        /// Only bags recorded when their container woke count as tombstone bags.
        /// </summary>
        private static bool IsTombBag(Inventory inventory)
            => inventory != null && TombBags.TryGetValue(inventory, out _);
}
}
