using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// Per-player loot chests: each player who opens a world chest gets a private copy of its contents, kept on the chest's ZDO under the player's id. The first opener takes what the chest held; later openers get a fresh roll from its drop table.
    internal static class LootChests
    {
        /// The key of each player's copy on a chest's ZDO, followed by the player's id.
        internal const string CopyPrefix = "MP_LootCopy_";

        /// The players with a copy on a chest and when each last opened it, one "id:seconds" pair per copy.
        internal const string IndexKey = "MP_LootIndex";

        /// Marks a chest that has had its first opening.
        internal const string StartedKey = "MP_LootStarted";

        /// The copies one chest's ZDO carries at once; past it, the copy opened longest ago is dropped.
        internal const int MaxCopies = 32;

        /// The largest copy that is still read.
        internal const int MaxCopyBytes = 65536;

        /// The most items a copy may list and still be read.
        private const int MaxItemsInCopy = 256;

        /// The chest whose copy is open, between Begin and End.
        internal static Container Session;

        /// Whose copy writes go to, fixed at Begin.
        internal static long SessionPlayer;

        private static readonly AccessTools.FieldRef<Container, Inventory> Items = SafeAccess.FieldRef<Container, Inventory>("m_inventory");
        private static readonly AccessTools.FieldRef<Container, bool> Loading = SafeAccess.FieldRef<Container, bool>("m_loading");
        private static readonly AccessTools.FieldRef<Container, uint> LastRevision = SafeAccess.FieldRef<Container, uint>("m_lastRevision");
        private static readonly AccessTools.FieldRef<InventoryGui, Container> Current = SafeAccess.FieldRef<InventoryGui, Container>("m_currentContainer");
        private static readonly Action<Container> FitRows = SafeAccess.Call<Action<Container>>(typeof(Container), "UpdateRows");

        /// Whether every game member this relies on was found.
        private static bool Ready => Items != null && Loading != null && LastRevision != null && Current != null && SharedChests.View != null;

        /// Whether chests keep a copy per player.
        internal static bool On => Ready && Plugin.LootChestsPerPlayer != null && Plugin.LootChestsPerPlayer.Value;

        /// A copy's key on a chest's ZDO for a player's id.
        internal static string CopyKey(long playerId)
        {
            return CopyPrefix + playerId.ToString(CultureInfo.InvariantCulture);
        }

        /// Whether a container's contents are kept per player.
        internal static bool Counts(Container container)
        {
            return On && IsWorldLoot(container);
        }

        /// A container that came with the world: not a wagon, tombstone, ship's hold or creature, not built or placed by a player, and not holding a legend cache.
        internal static bool IsWorldLoot(Container container)
        {
            if (container == null || !Ready)
                return false;
            var view = SharedChests.View(container);
            if (view == null || !view.IsValid() || Items(container) == null)
                return false;
            if (!LooksLikeLoot(container))
                return false;
            var zdo = view.GetZDO();
            // A recorded creator, or any legend cache mark, keeps the container shared.
            if (zdo.GetLong(ZDOVars.s_creator, 0L) != 0L || zdo.GetString("MP_LegendCache", "").Length > 0)
                return false;
            // A piece anyone built or placed is a cupboard, whatever its prefab.
            var piece = container.GetComponent<Piece>();
            if (piece != null && piece.IsPlacedByPlayer())
                return false;
            return true;
        }

        /// Whether each container, by instance id, looks like a loot chest; scored once.
        private static readonly Dictionary<int, bool> Shape = new Dictionary<int, bool>();


        private static bool LooksLikeLoot(Container container)
        {
            var id = container.GetInstanceID();
            // Scored by Unity instance id, so the result lasts only as long as that object.
            if (Shape.TryGetValue(id, out var scored))
                return scored;
            scored = false;
            if (container.m_wagon == null
                && !container.m_autoDestroyEmpty
                && container.m_privacy == Container.PrivacySetting.Public
                && container.GetComponent<TombStone>() == null
                && container.GetComponent<Character>() == null
                && container.GetComponentInParent<Ship>() == null)
            {
                var filled = container.m_defaultItems != null && container.m_defaultItems.m_drops != null && container.m_defaultItems.m_drops.Count > 0;
                var named = Utils.GetPrefabName(container.gameObject).StartsWith("TreasureChest_", System.StringComparison.Ordinal);
                // A chest counts when it has a drop table or its prefab name starts with
                // "TreasureChest_".
                scored = filled || named;
            }
            // Bounded so the cache cannot grow without end across scenes.
            if (Shape.Count > 4096)
                Shape.Clear();
            Shape[id] = scored;
            return scored;
        }

        /// The local player's id: what names the copy its writes go to.
        private static long LocalPlayerId()
        {
            if (Game.instance == null || Game.instance.GetPlayerProfile() == null)
                return 0L;
            return Game.instance.GetPlayerProfile().GetPlayerID();
        }

        /// Opens this player's copy of a chest, making one on the first opening.
        internal static void Begin(Container container)
        {
            if (Session == container)
                return;
            // Only the chest's owner opens copies, so one machine holds the copy writes for a
            // chest at a time.
            if (!Counts(container) || !container.IsOwner())
            {
                return;
            }
            // A copy still open on another chest is saved and closed first, since only one session
            // is kept.
            if (Session != null)
                End(Session);
            var playerId = LocalPlayerId();
            if (playerId == 0L)
                return;
            var zdo = SharedChests.View(container).GetZDO();
            var items = Items(container);
            // The game has put items back into the shared chest since its first opening: the old copies go and it starts over.
            if (Refilled(zdo))
            {
                Forget(zdo);
                zdo.Set(StartedKey, false);
            }
            var copy = zdo.GetByteArray(CopyKey(playerId), null);
            if (copy != null)
            {
                Fill(container, copy);
            }
            else if (!zdo.GetBool(StartedKey, false))
            {
                // First arrival: this player's copy is what the chest holds.
                Fill(container, zdo.GetByteArray(ZDOVars.s_items, null));
                zdo.Set(StartedKey, true);
                // The shared contents are left empty; later openers roll their own.
                zdo.Set(ZDOVars.s_items, Empty(items));
            }
            else
            {
                // A later arrival: a fresh set from the chest's drop table.
                Fill(container, null);
                var cheat = GameAccess.Cheated(zdo) && !GameAccess.CheatChecksBypassed;
                // Loading stays set while rolling so these additions are not saved as the chest's
                // shared contents; InChest counts the nesting for loot multipliers and the finally
                // block always undoes both.
                Loading(container) = true;
                LootMultipliers.InChest++;
                try
                {
                    foreach (var item in container.m_defaultItems.GetDropListItems())
                    {
                        if (cheat)
                            item.m_cheated = true;
                        items.AddItem(item);
                    }
                }
                finally
                {
                    LootMultipliers.InChest--;
                    Loading(container) = false;
                }
            }
            Session = container;
            SessionPlayer = playerId;
            // The copy is written straight away so a new copy and its index entry exist before any
            // change.
            WriteCopy(container);
            LastRevision(container) = zdo.DataRevision;
        }

        /// Saves the open copy and puts the chest's shared contents back in front of it.
        internal static void End(Container container)
        {
            if (!ReferenceEquals(Session, container))
                return;
            if (container == null)
            {
                // The object is already gone.
                Session = null;
                SessionPlayer = 0L;
                return;
            }
            var view = SharedChests.View(container);
            if (view != null && view.IsValid())
            {
                // Only the owner writes, so a machine that has lost ownership does not overwrite
                // the copy.
                if (view.IsOwner())
                    WriteCopy(container);
                // The session is cleared before refilling so this load is not taken as a copy
                // write.
                Session = null;
                SessionPlayer = 0L;
                Fill(container, view.GetZDO().GetByteArray(ZDOVars.s_items, null));
                // The container's revision is set to the ZDO's so it does not reload over the
                // restored shared contents.
                LastRevision(container) = view.GetZDO().DataRevision;
                return;
            }
            // The chest's ZDO is gone; there is nothing to save to.
            Session = null;
            SessionPlayer = 0L;
        }

        /// While a copy is open, saves it as the player's copy instead of the chest's own contents.
        internal static bool SaveInstead(Container container)
        {
            if (Session == null || Session != container)
                return false;
            var view = SharedChests.View(container);
            if (view != null && view.IsValid() && view.IsOwner())
            {
                WriteCopy(container);
                LastRevision(container) = view.GetZDO().DataRevision;
            }
            // True means the caller's own save is skipped even when this machine does not own the
            // chest, so the shared contents are never written during a session.
            return true;
        }

        /// Ends the session once the inventory screen no longer shows this chest.
        internal static void Watch(Container container)
        {
            if (Session == null || Session != container)
                return;
            var ui = InventoryGui.instance;
            if (ui == null || !ui.IsContainerOpen() || Current(ui) != container)
            {
                End(container);
            }
        }

        private static void WriteCopy(Container container)
        {
            var zdo = SharedChests.View(container).GetZDO();
            var pack = new ZPackage();
            Items(container).Save(pack);
            // The copy key is the session player fixed at Begin, so a change in profile later
            // still writes to the right copy.
            zdo.Set(CopyKey(SessionPlayer), pack.GetArray());
            Touch(zdo, SessionPlayer);
        }

        /// The bytes of an inventory of the same size with nothing in it.
        private static byte[] Empty(Inventory like)
        {
            var pack = new ZPackage();
            new Inventory(like.GetName(), null, like.GetWidth(), like.GetHeight()).Save(pack);
            return pack.GetArray();
        }

        private static void Fill(Container container, byte[] bytes)
        {
            var inventory = Items(container);
            Loading(container) = true;
            try
            {
                // Bytes that are missing, too long or list too many items are not loaded; the chest opens empty.
                if (bytes == null || bytes.Length == 0 || bytes.Length > MaxCopyBytes || !Readable(bytes))
                    inventory.RemoveAll();
                else
                    inventory.Load(new ZPackage(bytes));
            }
            catch (Exception ex)
            {
                inventory.RemoveAll();
                Plugin.Log.LogWarning("Loot chest: a saved copy could not be read (" + ex.GetType().Name + "), so it opens empty.");
            }
            finally
            {
                Loading(container) = false;
            }
            // Rows are refitted after every fill; when UpdateRows was not found this step is
            // skipped.
            FitRows?.Invoke(container);
        }

        private static bool Readable(byte[] bytes)
        {
            var count = ItemCount(bytes);
            return count >= 0 && count <= MaxItemsInCopy;
        }

        /// What Inventory.Save writes: its own version, then the item count. -1 when the bytes cannot answer that.
        private static int ItemCount(byte[] bytes)
        {
            // Six bytes are the least that hold the int version and the ushort count.
            if (bytes == null || bytes.Length < 6)
                return -1;
            try
            {
                var pack = new ZPackage(bytes);
                pack.ReadInt();
                return pack.ReadUShort();
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// The chest's index of copies: each player's id and when they last opened it.
        private static List<KeyValuePair<long, long>> ReadIndex(ZDO zdo)
        {
            var index = new List<KeyValuePair<long, long>>();
            var data = zdo.GetString(IndexKey, "");
            if (string.IsNullOrEmpty(data))
                return index;
            foreach (var entry in data.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // At most 64 entries are read, so a large index string cannot make this work grow
                // without end.
                if (index.Count >= 64)
                    break;
                var at = entry.IndexOf(':');
                if (at <= 0 || !long.TryParse(entry.Substring(0, at), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)
                    || !long.TryParse(entry.Substring(at + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var opened))
                    continue;
                // Entries with id 0 are dropped, as 0 means no player.
                if (id != 0L)
                    index.Add(new KeyValuePair<long, long>(id, opened));
            }
            return index;
        }

        /// Whether a chest that has had its first opening holds shared items again.
        private static bool Refilled(ZDO zdo)
        {
            // A chest that has had its first opening and holds any shared items again counts as
            // refilled.
            return zdo.GetBool(StartedKey, false) && ItemCount(zdo.GetByteArray(ZDOVars.s_items, null)) > 0;
        }

        /// Clears a chest's copies and its index.
        private static void Forget(ZDO zdo)
        {
            foreach (var entry in ReadIndex(zdo))
                zdo.RemoveByteArray(CopyKey(entry.Key).GetStableHashCode());
            zdo.Set(IndexKey, "");
        }

        /// Marks a player's copy as just opened, dropping the oldest copies past MaxCopies.
        private static void Touch(ZDO zdo, long playerId)
        {
            var index = ReadIndex(zdo);
            // Without a network instance the time is 0, which sorts the entry as the oldest.
            var now = ZNet.instance != null ? (long)Math.Floor(ZNet.instance.GetTimeSeconds()) : 0L;
            // The player's old entry goes before the new one is added, so each player has one
            // entry.
            index.RemoveAll(entry => entry.Key == playerId);
            index.Add(new KeyValuePair<long, long>(playerId, now));
            // Sorted oldest first, so trimming from the front drops the copies opened longest ago.
            index.Sort((a, b) => a.Value.CompareTo(b.Value));
            while (index.Count > MaxCopies)
            {
                var gone = index[0];
                index.RemoveAt(0);
                // The player just touched is never dropped; entries with the same time may sort
                // either way.
                if (gone.Key != playerId)
                    zdo.RemoveByteArray(CopyKey(gone.Key).GetStableHashCode());
            }
            var packed = new System.Text.StringBuilder();
            foreach (var entry in index)
                packed.Append(entry.Key.ToString(CultureInfo.InvariantCulture)).Append(':').Append(entry.Value.ToString(CultureInfo.InvariantCulture)).Append(';');
            zdo.Set(IndexKey, packed.ToString());
        }

        private static ZDOID _hoverChest = ZDOID.None;
        private static uint _hoverRevision;
        private static long _hoverPlayer;
        private static int _hoverCount;
        private static bool _hoverFresh;

        /// Writes an opened chest's hover text, saying whether the player will find a fresh roll or their own copy.
        internal static void Hover(Container container, ref string text)
        {
            if (!Counts(container) || Session == container || Localization.instance == null)
                return;
            // Inside a ward the player may not use, the game's own hover text is left as it is.
            if (container.m_checkGuardStone && !PrivateArea.CheckAccess(container.transform.position, 0f, false, false))
                return;
            var zdo = SharedChests.View(container).GetZDO();
            if (!zdo.GetBool(StartedKey, false))
                return;
            var playerId = LocalPlayerId();
            // The hover result is cached per chest, data revision and player, so copy bytes are
            // read only when one of them changes.
            if (zdo.m_uid != _hoverChest || zdo.DataRevision != _hoverRevision || playerId != _hoverPlayer)
            {
                _hoverChest = zdo.m_uid;
                _hoverRevision = zdo.DataRevision;
                _hoverPlayer = playerId;
                var copy = zdo.GetByteArray(CopyKey(playerId), null);
                _hoverFresh = copy == null || Refilled(zdo);
                // A fresh roll is shown as not empty; a copy shows as empty when its count is 0 or
                // cannot be read.
                _hoverCount = _hoverFresh ? 1 : Math.Max(0, ItemCount(copy));
            }
            var prompt = _hoverCount > 0 ? container.m_name : container.m_name + " ( $piece_container_empty )";
            prompt += "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open";
            text = Localization.instance.Localize(prompt) + "\n" + Loc.T(_hoverFresh ? "lootr_hover_fresh" : "lootr_hover_yours");
        }

        /// Refuses another peer's stack request on a copied chest; only the local player's own open copy may take one.
        internal static bool RefuseStack(Container container, long uid)
        {
            if (!Counts(container) || !container.IsOwner())
                return false;
            // The local player's own stack request into their open copy goes through.
            if (Session == container && uid == ZNet.GetUID())
                return false;
            // Answers the request as failed.
            SharedChests.View(container).InvokeRPC(uid, "RPC_StackResponse", new object[] { false });
            return true;
        }

        /// Blocks stacking into a copied chest the local player does not have open, with a message.
        internal static bool BlockLocalStack(Container container)
        {
            if (!Counts(container) || Session == container)
                return false;
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Loc.T("lootr_no_stacking"));
            return true;
        }
    }
}
