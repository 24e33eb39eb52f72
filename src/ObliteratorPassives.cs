/*
 * Gives the local player the equip status effects of configured passive items without the items
 * being worn. Tick runs at most every ScanSeconds and rebuilds the Active set. In "Used up" or
 * "Shrine" mode it reads the prefab ids kept in the player's custom data. In "Shrine" mode it also
 * adds listed items held by Obliterators in range. Apply then adds or removes effects to match
 * Active. OnGranted checks the grants that SendGrant pushes over a routed RPC, records them in
 * custom data and forces a rescan. Items are matched by their shared m_name, not by their prefab
 * object.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class ObliteratorPassives
    {
        internal const string GrantedRpc = "CysaRa_PassiveGranted";
        /// <summary>
        /// Key in the player's m_customData that holds the comma-separated prefab ids of granted
        /// copies that were kept.
        /// </summary>
        private const string DataKey = "MP_Passives";
        private const float ScanSeconds = 2.5f;
        /// <summary>
        /// Upper bound on entries OnGranted accepts from one package; any larger count drops the
        /// whole package.
        /// </summary>
        private const int MaxEntries = 32;

        /// <summary>
        /// Obliterators checked for shrine grants; ScanShrines removes entries that compare null.
        /// </summary>
        internal static readonly List<Incinerator> Obliterators = new List<Incinerator>();
        /// <summary>
        /// Prefab ids whose effects should be on the player now; cleared and rebuilt on every scan.
        /// </summary>
        private static readonly HashSet<string> Active =
            new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Name hashes of the status effects this class added, so Apply removes only its own.
        /// </summary>
        private static readonly HashSet<int> Added = new HashSet<int>();
        /// <summary>
        /// Wanted and Scratch are reused buffers for Apply; Scratch lets Added change after it has
        /// been enumerated.
        /// </summary>
        private static readonly HashSet<int> Wanted = new HashSet<int>();
        private static readonly List<int> Scratch = new List<int>();
        private static readonly List<string> ListCache = new List<string>();
        /// <summary>
        /// Last raw setting that was parsed; it starts as null, so the first call to Listed always
        /// parses.
        /// </summary>
        private static string _listRaw;
        /// <summary>
        /// Time.time at which Tick may scan again; setting it to 0 makes the next Tick scan at
        /// once.
        /// </summary>
        private static float _nextScan;
        private static Player _player;

        /// <summary>
        /// True only when the mode setting equals "Used up" exactly; the comparison is ordinal and
        /// case-sensitive.
        /// </summary>
        internal static bool UsedUp
        {
            get { return Plugin.ObliteratorPassiveMode != null &&
                         Plugin.ObliteratorPassiveMode.Value == "Used up"; }
        }

        internal static bool Shrine
        {
            get { return Plugin.ObliteratorPassiveMode != null &&
                         Plugin.ObliteratorPassiveMode.Value == "Shrine"; }
        }

        // The configured passive items, re-parsed when the setting changes.
        internal static List<string> Listed()
        {
            // A missing setting or null value becomes an empty string, which gives an empty list.
            string raw = Plugin.ObliteratorPassiveItems == null
                ? "" : Plugin.ObliteratorPassiveItems.Value ?? "";
            if (raw != _listRaw)
            {
                _listRaw = raw;
                ListCache.Clear();
                // Blank and duplicate tokens are dropped and order is kept, e.g. " Wishbone,
                // ,Demister,Wishbone" gives [Wishbone, Demister].
                foreach (string part in raw.Split(','))
                {
                    string id = part.Trim();
                    if (id.Length > 0 && !ListCache.Contains(id))
                        ListCache.Add(id);
                }
            }
            // Returns the shared cache, so callers must not change it.
            return ListCache;
        }

        /// <summary>
        /// Resolves a prefab name to its shared item data; returns null if ObjectDB is missing, the
        /// prefab is unknown or it has no ItemDrop.
        /// </summary>
        internal static ItemDrop.ItemData.SharedData Shared(string prefab)
        {
            if (ObjectDB.instance == null || string.IsNullOrEmpty(prefab))
                return null;
            GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            return drop == null || drop.m_itemData == null ? null : drop.m_itemData.m_shared;
        }

        // The configured item a chest item is, matched by item name — the
        // same identity the grants list uses.
        internal static string ListedName(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
                return null;
            // Checks each listed id in turn and returns the first prefab id whose shared name
            // matches.
            foreach (string id in Listed())
            {
                ItemDrop.ItemData.SharedData data = Shared(id);
                if (data != null && data.m_name == item.m_shared.m_name)
                    return id;
            }
            return null;
        }

        internal static string DisplayName(string prefab)
        {
            ItemDrop.ItemData.SharedData data = Shared(prefab);
            if (data == null)
                return prefab;
            // Without Localization the raw name token is returned.
            return Localization.instance == null
                ? data.m_name : Localization.instance.Localize(data.m_name);
        }

        // Listed passive items the Obliterator holds.
        internal static List<string> GrantsOf(Incinerator obliterator)
        {
            List<string> found = new List<string>();
            Inventory inv = obliterator != null && obliterator.m_container != null
                ? obliterator.m_container.GetInventory() : null;
            if (inv == null)
                return found;
            foreach (string id in Listed())
            {
                ItemDrop.ItemData.SharedData data = Shared(id);
                if (data != null && inv.HaveItem(data.m_name, false))
                    found.Add(id);
            }
            return found;
        }

        // Whether an active grant gives the local player the named key item.
        internal static bool GrantsKey(Humanoid who, string keyName)
        {
            // Only the local player can get keys; any other Humanoid gets false.
            if (who == null || who != Player.m_localPlayer || string.IsNullOrEmpty(keyName))
                return false;
            // Reads Active only, so a change in grants shows here up to ScanSeconds later.
            foreach (string id in Active)
            {
                ItemDrop.ItemData.SharedData data = Shared(id);
                if (data != null && data.m_name == keyName)
                    return true;
            }
            return false;
        }

        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            // A new player object, or none, resets the tracking and forces a scan; Added is
            // cleared without removing effects from the old object.
            if (player != _player)
            {
                _player = player;
                Added.Clear();
                Active.Clear();
                _nextScan = 0f;
            }
            if (player == null || ObjectDB.instance == null || Time.time < _nextScan)
                return;
            _nextScan = Time.time + ScanSeconds;
            // Active is cleared on every scan, so in any other mode Apply strips the effects it
            // added before.
            Active.Clear();
            if (UsedUp || Shrine)
            {
                // Used up: the granted copies kept aside.
                List<string> listed = Listed();
                // A stored id counts only while it is still configured, so taking it out of the
                // list ends its grant while the stored data stays.
                foreach (string id in Stored(player))
                    if (listed.Contains(id))
                        Active.Add(id);
                // Shrine: Obliterators in range extend the same grant while
                // they hold the item.
                if (Shrine)
                    ScanShrines(player);
            }
            Apply(player);
        }

        private static void ScanShrines(Player player)
        {
            // The range is clamped to 5..100, e.g. 200 becomes 100 and r2 becomes 10000; squared
            // distances avoid a square root.
            float range = Mathf.Clamp(Plugin.ObliteratorShrineRange != null
                ? Plugin.ObliteratorShrineRange.Value : 30f, 5f, 100f);
            float r2 = range * range;
            Vector3 me = player.transform.position;
            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = Obliterators.Count - 1; i >= 0; i--)
            {
                Incinerator obliterator = Obliterators[i];
                if (obliterator == null)
                {
                    Obliterators.RemoveAt(i);
                    continue;
                }
                // Disabled Obliterators stay in the list but grant nothing.
                if (!obliterator.isActiveAndEnabled)
                    continue;
                if ((obliterator.transform.position - me).sqrMagnitude > r2)
                    continue;
                foreach (string id in GrantsOf(obliterator))
                    Active.Add(id);
            }
        }

        // Keep the equip status effects on the player matching the active
        // list; only effects added here are ever removed.
        private static void Apply(Player player)
        {
            Character character = player;
            SEMan sem = character.GetSEMan();
            if (sem == null)
                return;

            Wanted.Clear();
            foreach (string id in Active)
            {
                // An item with no equip status effect grants nothing.
                StatusEffect se = Shared(id)?.m_equipStatusEffect;
                if (se == null)
                    continue;
                int hash = se.NameHash();
                Wanted.Add(hash);
                // An effect already present, e.g. from a worn item, is not added again and is not
                // recorded in Added, so this code never removes it.
                if (!sem.HaveStatusEffect(hash))
                {
                    sem.AddStatusEffect(se, false, 0, 0f, -1);
                    Added.Add(hash);
                }
            }

            // Collects the hashes to drop first, because Added cannot change while it is
            // enumerated.
            Scratch.Clear();
            foreach (int hash in Added)
                if (!Wanted.Contains(hash))
                    Scratch.Add(hash);
            foreach (int hash in Scratch)
            {
                // The hash leaves Added even when removal is skipped, so the effect is no longer
                // tracked here.
                Added.Remove(hash);
                // Only remove when no equipped item gives the same effect.
                if (!Equipped(player, hash))
                    sem.RemoveStatusEffect(hash, true);
            }
        }

        /// <summary>
        /// True when any equipped item carries an equip effect with the same name hash.
        /// </summary>
        private static bool Equipped(Player player, int hash)
        {
            Inventory worn = player.GetInventory();
            if (worn == null)
                return false;
            foreach (ItemDrop.ItemData item in worn.GetEquippedItems())
            {
                StatusEffect se = item?.m_shared?.m_equipStatusEffect;
                if (se != null && se.NameHash() == hash)
                    return true;
            }
            return false;
        }

        // ---- persistence ----------------------------------------------------

        private static List<string> Stored(Player player)
        {
            // Parses the stored string like the config list; the list is empty when the key is
            // absent or empty.
            List<string> found = new List<string>();
            string raw;
            if (player.m_customData != null &&
                player.m_customData.TryGetValue(DataKey, out raw) && !string.IsNullOrEmpty(raw))
            {
                foreach (string part in raw.Split(','))
                {
                    string id = part.Trim();
                    if (id.Length > 0 && !found.Contains(id))
                        found.Add(id);
                }
            }
            return found;
        }

        // ---- grant push -----------------------------------------------------

        // Server -> owning client: the copies the Obliterator gave up.
        internal static void SendGrant(long uid, ZDOID obliterator, long playerID,
                                       Dictionary<string, int> taken)
        {
            // An empty or null map sends nothing.
            if (ZRoutedRpc.instance == null || taken == null || taken.Count == 0)
                return;
            // Layout: ZDOID, player id, count, then count pairs of prefab id and copies; OnGranted
            // reads them in this order.
            ZPackage pkg = new ZPackage();
            pkg.Write(obliterator);
            pkg.Write(playerID);
            pkg.Write(taken.Count);
            foreach (KeyValuePair<string, int> entry in taken)
            {
                pkg.Write(entry.Key);
                pkg.Write(entry.Value);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(uid, GrantedRpc, pkg);
        }

        internal static void OnGranted(long sender, ZPackage pkg)
        {
            Player player = Player.m_localPlayer;
            // Grants are ignored unless the mode is "Used up", even when a server sends them.
            if (pkg == null || player == null || Game.instance == null ||
                ZNet.instance == null || !UsedUp)
                return;
            ZDOID oid;
            long playerID;
            Dictionary<string, int> taken = new Dictionary<string, int>(StringComparer.Ordinal);
            try
            {
                oid = pkg.ReadZDOID();
                playerID = pkg.ReadLong();
                int count = pkg.ReadInt();
                // A negative count or one above MaxEntries rejects the package before any entries
                // are read.
                if (count < 0 || count > MaxEntries)
                    return;
                for (int i = 0; i < count; i++)
                {
                    string id = pkg.ReadString();
                    int amt = pkg.ReadInt();
                    // A duplicate id keeps its first amount; amounts are clamped, e.g. 0 becomes 1
                    // and 20000 becomes 9999.
                    if (!taken.ContainsKey(id))
                        taken[id] = Mathf.Clamp(amt, 1, 9999);
                }
            }
            catch (Exception)
            {
                // A truncated or malformed package is dropped without a message.
                return;
            }
            // Drops grants meant for another character's profile and grants from a peer that fails
            // SenderOwns.
            if (Game.instance.GetPlayerProfile() == null ||
                Game.instance.GetPlayerProfile().GetPlayerID() != playerID ||
                !SenderOwns(sender, oid))
                return;

            List<string> listed = Listed();
            List<string> stored = Stored(player);
            StringBuilder sb = new StringBuilder();
            bool any = false;
            foreach (KeyValuePair<string, int> entry in taken)
            {
                // Ids that are not configured, or whose prefab is unknown, are skipped without a
                // message line.
                if (!listed.Contains(entry.Key) || Shared(entry.Key) == null)
                    continue;
                // Already has this one: the message says so.
                bool had = stored.Contains(entry.Key);
                if (!had)
                {
                    stored.Add(entry.Key);
                    any = true;
                }
                if (sb.Length > 0)
                    sb.Append('\n');
                sb.Append(Line(entry.Key, entry.Value, had));
            }
            // Custom data is written only when at least one new id was added.
            if (any)
                player.m_customData[DataKey] = string.Join(",", stored);
            if (sb.Length > 0)
                player.Message(MessageHud.MessageType.Center, sb.ToString(), 0, null, false);
            // Makes the next Tick rescan at once so a new grant applies without waiting.
            _nextScan = 0f;
        }

        private static bool SenderOwns(long sender, ZDOID id)
        {
            // The server may always send a grant.
            if (ConfigSync.FromServer(sender))
                return true;
            // A peer other than the server must own the ZDO, and that ZDO's instance must have an
            // Incinerator.
            if (id == ZDOID.None || ZDOMan.instance == null)
                return false;
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            if (zdo == null || zdo.GetOwner() != sender ||
                ZNetScene.instance == null)
                return false;
            ZNetView view = ZNetScene.instance.FindInstance(zdo);
            return view != null && view.GetComponent<Incinerator>() != null;
        }

        private static string Line(string prefab, int copies, bool alreadyHad)
        {
            string item = DisplayName(prefab);
            string power = Power(prefab);
            // More than one copy picks the plural key, with the count as its first format
            // argument.
            if (copies > 1)
                return Loc.T(alreadyHad ? "featb_obl_many_had" : "featb_obl_many", copies, item, power);
            return Loc.T(alreadyHad ? "featb_obl_one_had" : "featb_obl_one", item, power);
        }

        private static string Power(string prefab)
        {
            // The four named prefabs get their own power text; any other prefab gets the generic
            // one.
            switch (prefab)
            {
                case "BeltStrength": return Loc.T("featb_power_strength");
                case "Wishbone": return Loc.T("featb_power_wishbone");
                case "Demister": return Loc.T("featb_power_light");
                case "CryptKey": return Loc.T("featb_power_cryptkey");
                default: return Loc.T("featb_power_generic");
            }
        }
    }
}
