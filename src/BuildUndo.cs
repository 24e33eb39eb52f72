using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    // One key takes back the last drag-build, however many pieces it laid, or the last move.
    //
    // A piece is not safe to remember as an object: it can have been destroyed since. So we
    // keep the id and check what is at it, and only destroy the piece when it is still there
    // and still the player's.
    internal static class BuildUndo
    {
        internal sealed class Placed
        {
            /// <summary>
            /// Only the id is kept, since the piece itself may be gone by the time the key is
            /// pressed.
            /// </summary>
            public ZDOID Id;
            public Piece Prefab;
            public bool Paid;
            /// <summary>
            /// Checked against the piece found later, so a plan and a finished piece at the same id
            /// are never confused.
            /// </summary>
            public bool Plan;
            public bool Cheated;
        }

        // What one drag left behind, kept long enough to give it back if it was a mistake.
        private sealed class Entry
        {
            public List<Placed> Last;
            /// <summary>
            /// None marks a drag entry; any other id marks a move, and then the list of placed
            /// pieces stays null.
            /// </summary>
            public ZDOID Moved = ZDOID.None;
            public Vector3 From, To;
            public Quaternion FromTurn, ToTurn;
            public float At;
            /// <summary>
            /// Entries from several players can share the stack; undo only takes back the caller's
            /// own.
            /// </summary>
            public long Owner;
        }

        internal static ConfigEntry<KeyboardShortcut> Key;

        private static readonly List<Entry> Stack = new List<Entry>();

        internal const float UndoSeconds = 120f;
        internal const int Most = 10;

        // How many entries there are to take back.
        internal static int Count => Stack.Count;

        internal static void Forget() => Stack.Clear();

        private static void Push(Entry entry)
        {
            // Past the limit the oldest entries are dropped, so the stack holds at most ten.
            Stack.Add(entry);
            while (Stack.Count > Most) Stack.RemoveAt(0);
        }

        // What a drag just left in the world, for the key to take back.
        internal static void Remember(Player player, List<Placed> placed)
        {
            var kept = new List<Placed>();
            foreach (var one in placed)
            {
                // Pieces that never got an id cannot be found again, and a drag with none left is
                // not pushed.
                if (one.Id != ZDOID.None) kept.Add(one);
            }
            if (kept.Count == 0) return;
            Push(new Entry { Last = kept, At = Time.time, Owner = player.GetPlayerID() });
        }

        // A single remembered move, for the key to put back where it was.
        internal static void RememberMove(Player player, ZDOID id, Vector3 from, Quaternion fromTurn, Vector3 to, Quaternion toTurn)
        {
            if (player == null || id.IsNone()) return;
            Push(new Entry { Moved = id, From = from, FromTurn = fromTurn, To = to, ToTurn = toTurn,
                At = Time.time, Owner = player.GetPlayerID() });
        }

        // True for the frame the key was pressed.
        internal static bool Pressed()
        {
            // An unset main key means the shortcut is switched off.
            if (BuildUndo.Key == null || BuildUndo.Key.Value.MainKey == KeyCode.None) return false;
            return Shortcuts.Down(BuildUndo.Key.Value);
        }

        // Takes back the player's most recent entry, if it is not too old.
        internal static void Undo(Player player)
        {
            Entry entry = null;
            // Entries of other players met on the way down are popped and lost, not kept for them.
            while (Stack.Count > 0)
            {
                entry = Stack[Stack.Count - 1];
                Stack.RemoveAt(Stack.Count - 1);
                if (entry.Owner == player.GetPlayerID()) break;
                entry = null;
            }
            if (entry == null)
            {
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("drag_undo_nothing"), 0, null);
                return;
            }
            if (Time.time - entry.At > UndoSeconds)
            {
                // Everything below is older still, so one expired entry clears the whole stack.
                Stack.Clear();
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("drag_undo_late"), 0, null);
                return;
            }

            if (!entry.Moved.IsNone())
            {
                GrabCarry.SendBack(player, entry.Moved, entry.To, entry.ToTurn, entry.From, entry.FromTurn);
                return;
            }

            int total = entry.Last.Count, took = 0;
            foreach (var one in entry.Last)
            {
                if (TakeBack(player, one)) took++;
            }
            // The entry has already been popped; clearing it lets nothing take the same pieces
            // back twice.
            entry.Last.Clear();

            Plugin.Log.LogInfo("Build undo took back " + took + " of " + total + " from the last drag.");
            if (took == 0)
            {
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("drag_undo_none"), 0, null);
                return;
            }

            var tool = GameAccess.RightItem(player);
            // The destroy effect of the tool in the right hand plays once for the whole drag, not
            // for each piece.
            tool?.m_shared?.m_destroyEffect?.Create(player.transform.position, Quaternion.identity);

            player.Message(MessageHud.MessageType.TopLeft,
                took == total ? Loc.T("drag_undo_all", Loc.Plural("drag_count", took))
                              : Loc.T("drag_undo_some", took, total));
        }

        private static bool TakeBack(Player player, Placed one)
        {
            if (ZNetScene.instance == null || one.Prefab == null) return false;
            var found = ZNetScene.instance.FindInstance(one.Id);
            var piece = found != null ? found.GetComponent<Piece>() : null;
            var view = found != null ? found.GetComponent<ZNetView>() : null;

            // Gone already, not ours any more or not removable by the game's rules - no harm
            // done in trying.
            if (piece == null || view == null || !view.IsValid()) return false;
            // A different creator means the piece was replaced or changed hands since it was
            // placed.
            if (piece.GetCreator() != player.GetPlayerID() || Plans.IsPlan(piece) != one.Plan) return false;
            if (!PrivateArea.CheckAccess(found.transform.position, 0f, true, false) || !piece.CanBeRemoved()) return false;

            // Removal hooks run before the destroy so the piece can clean up while it still
            // exists.
            piece.GetComponent<IRemoved>()?.OnRemoved();
            // Ownership is claimed so the network destroy goes through from this client.
            view.ClaimOwnership();
            ZNetScene.instance.Destroy(found);

            // Refunds only follow a destroy that happened, so a failed take-back never yields
            // materials.
            if (one.Paid) Refund(player, one.Prefab, one.Cheated);
            return true;
        }

        // Gives back what the piece cost, unless the world builds for free.
        private static void Refund(Player player, Piece prefab, bool cheated)
        {
            // A world that builds for free charged nothing, so nothing is handed back.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(prefab.FreeBuildKey())) return;

            var bag = player.GetInventory();
            var wanted = prefab.m_resources ?? new Piece.Requirement[0];
            foreach (var cost in wanted)
            {
                // Null entries, parts the game does not recover and zero amounts are skipped.
                if (cost?.m_resItem == null || !cost.m_recover || cost.m_amount <= 0) continue;

                // The item's own prefab from the object database, where there is one.
                var material = ObjectDB.instance != null
                    ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(cost.m_resItem.gameObject)) : null;
                Give(player, bag, material != null ? material : cost.m_resItem.gameObject, cost.m_amount, cheated);
            }
        }

        private static void Give(Player player, Inventory bag, GameObject prefab, int amount, bool cheated)
        {
            var sample = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (sample == null) return;
            // Given out in full stacks. For 120 of an item stacking to 50: 50, 50, then 20.
            int stack = Mathf.Max(1, sample.m_itemData.m_shared.m_maxStackSize);

            while (amount > 0)
            {
                int now = Mathf.Min(amount, stack);
                amount -= now;
                if (bag != null && bag.CanAddItem(prefab, now))
                {
                    var data = sample.m_itemData.Clone();
                    data.m_dropPrefab = prefab;
                    data.m_stack = now;
                    data.m_worldLevel = (byte)Game.m_worldLevel;
                    data.m_cheated = cheated;
                    // A stack that fits nowhere is dropped rather than lost, one stack at a time.
                    if (bag.AddItem(data)) continue;
                }

                // No room left in the bag: drop it just above the player.
                var made = UnityEngine.Object.Instantiate(prefab, player.transform.position + Vector3.up, Quaternion.identity);
                var drop = made != null ? made.GetComponent<ItemDrop>() : null;
                if (drop != null)
                {
                    drop.SetStack(now);
                    ItemDrop.OnCreateNew(drop, cheated);
                }
            }
        }
    }

    [HarmonyPatch]
    internal static class BuildSitePatches
    {
        private static readonly HarmonyLib.AccessTools.FieldRef<Player, GameObject> Ghost = SafeAccess.FieldRef<Player, GameObject>("m_placementGhost");

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        private static void ShowTheWholeSite(Player __instance)
        {
            // Only the local player's ghost is mirrored, and a null ghost clears the preview.
            if (__instance != Player.m_localPlayer || Ghost == null) return;
            BuildSites.ShowPreview(__instance, __instance.InPlaceMode() ? Ghost(__instance) : null);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Update")]
        private static void HideSiteOutOfHammer(Player __instance)
        {
            if (__instance == Player.m_localPlayer && !__instance.InPlaceMode())
                BuildSites.ShowPreview(__instance, null);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Piece), "DropResources")]
        private static void SiteGivesBackWhatWasBrought(Piece __instance)
        {
            var board = __instance != null ? __instance.GetComponent<SiteBoard>() : null;
            // Returns what was carried to a site board as well as the piece's own cost.
            if (board != null) board.Refund();
        }
    }
}
