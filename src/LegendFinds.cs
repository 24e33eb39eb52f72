/*
 * Rolls supporter legendaries as extra loot when a creature's drops are generated or a world chest
 * gets its default items, and delivers the winner to the player who earned it. Either trigger
 * looks the source up in Index, which Rebuild must fill first; the killer's client, reached over
 * KillCall when another machine handled the death, sends an AskCall to the server carrying its
 * list of legends already held. The server's Asking handler ignores repeat requests by object id,
 * rolls in Roll with pity counts kept by LegendCaches, and Grant sends the winner back over
 * GiveCall. Given records the legend on the player and puts it into the chest or onto the ground.
 * Send calls the local handler directly whenever the target is this machine, and Where renders the
 * same drop tables and rules as a text report.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Hosts Harmony patches on Game.Start, ZNet.Shutdown, CharacterDrop.GenerateDropList and
    /// Container.AddDefaultItems.
    /// </summary>
    [HarmonyPatch]
    internal static class LegendFinds
    {
        /// <summary>
        /// Synced setting, in percent, for chances outside a legend's stretch; it is read through
        /// Outside, which clamps it.
        /// </summary>
        internal static Synced<float> OutsidePercent;

        /// <summary>
        /// Pairs a legend with one of its drop entries, so a legend that lists a source twice
        /// yields two entries; Roll's Seen set keeps it from rolling twice.
        /// </summary>
        private sealed class Entry
        {
            internal Legend Legend;
            internal LegendDrop Drop;
        }

        /// <summary>
        /// Keyed by Key(source, chest); each list holds every allowed legend-and-drop pair for that
        /// source, in the order of the legends and their drops.
        /// </summary>
        private static readonly Dictionary<string, List<Entry>> Index = new Dictionary<string, List<Entry>>(System.StringComparer.Ordinal);
        /// <summary>
        /// Object ids of kills and chests the server has already rolled for, so the same event
        /// reported twice rolls once; cleared on shutdown or when it reaches MostAsked.
        /// </summary>
        private static readonly HashSet<ZDOID> Asked = new HashSet<ZDOID>();
        /// <summary>
        /// Fitting, Owed and Seen are scratch collections that every Roll reuses and clears at its
        /// start: legends that passed, legends whose misses count toward pity, and ids already
        /// rolled this time.
        /// </summary>
        private static readonly List<Legend> Fitting = new List<Legend>(4);
        private static readonly List<Legend> Owed = new List<Legend>(4);
        private static readonly HashSet<string> Seen = new HashSet<string>(System.StringComparer.Ordinal);
        /// <summary>
        /// Legend-and-source pairs already warned about, never cleared here, so each warning is
        /// logged once per session even across rebuilds.
        /// </summary>
        private static readonly HashSet<string> Barred = new HashSet<string>(System.StringComparer.Ordinal);
        /// <summary>
        /// Reads Character's non-public m_lastHit; Killer checks it for null and then falls back to
        /// the nearest player.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, HitData> LastHit = SafeAccess.FieldRef<Character, HitData>("m_lastHit");
        /// <summary>
        /// Set after the first warning, so Warn logs only once per session.
        /// </summary>
        private static bool _warned;

        internal const string KillCall = "MP_LegendKill";
        internal const string AskCall = "MP_LegendAsk";
        internal const string GiveCall = "MP_LegendGive";
        /// <summary>
        /// Key in the player's custom data that holds the comma-joined ids of legends given to
        /// them.
        /// </summary>
        internal const string HadKey = "MP_legend_had";
        /// <summary>
        /// Fraction of the chance left for a legend the player already holds: a 4 percent drop
        /// rolls at 1 percent.
        /// </summary>
        internal const float Again = 0.25f;

        // Once a player has missed a legend this many times in a row at a source inside
        // its stretch, the next such roll that names it gives it regardless of the chance.
        internal const int PityAt = 40;

        /// <summary>
        /// Size at which Asked is emptied wholesale.
        /// </summary>
        private const int MostAsked = 512;
        /// <summary>
        /// Radius, in world units, for the nearest-player fallback when the last hit names no
        /// player.
        /// </summary>
        private const float NearKill = 48f;

        /// <summary>Where the world outside every stretch stands, from the synced value or 100 percent where it is unset.</summary>
        internal static float Outside
        {
            // Worked: a setting of 0.5 is lifted to 1 and returns 0.01, 150 is cut to 100 and
            // returns 1, and 40 returns 0.4.
            get
            {
                if (OutsidePercent != null)
                {
                    float value = OutsidePercent.Value;
                    if (value < 1f)
                    {
                        value = 1f;
                    }

                    if (value > 100f)
                    {
                        value = 100f;
                    }

                    return value / 100f;
                }

                // With no synced value, the outside chance is left whole.
                return 1f;
            }
        }

        /// <summary>
        /// The index key for a source prefab, prefixed c for a chest and k for a creature
        /// so the same name in each place keeps its own entry.
        /// </summary>
        private static string Key(string source, bool chest)
        {
            return (chest ? "c|" : "k|") + source;
        }

        /// <summary>
        /// Rebuilds the index from scratch, skipping held legends, legends without drops and drops
        /// without a source; a source that LegendRumours.Allowed refuses is left out of the index.
        /// </summary>
        internal static void Rebuild(List<Legend> all)
        {
            Index.Clear();
            int links = 0;

            foreach (Legend legend in all)
            {
                if (legend == null || legend.Held || legend.Drops == null)
                {
                    continue;
                }

                foreach (LegendDrop drop in legend.Drops)
                {
                    if (drop == null || string.IsNullOrEmpty(drop.Source))
                    {
                        continue;
                    }

                    if (!LegendRumours.Allowed(legend, drop))
                    {
                        if (Barred.Add(legend.Id + "|" + drop.Source))
                        {
                            // Said once per legend and source.
                            Plugin.Log.LogWarning("Supporter legendaries: " + legend.Prefab + " would drop from " + drop.Source + ", which is easier than its tier, so that source is left out.");
                        }

                        continue;
                    }

                    string key = Key(drop.Source, drop.Chest);

                    if (!Index.TryGetValue(key, out List<Entry> at))
                    {
                        at = new List<Entry>(4);
                        Index[key] = at;
                    }

                    at.Add(new Entry { Legend = legend, Drop = drop });
                    links++;
                }
            }

            Plugin.Detail("Supporter legendaries: " + links + " drop source(s) across " + Index.Count + " creature and chest kind(s).");
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), "Start")]
        private static void RegisterRpc()
        {
            // Without a routed RPC instance nothing is registered, so no loot calls arrive through
            // this start.
            if (ZRoutedRpc.instance == null)
            {
                return;
            }

            // A failure is logged and swallowed, so Game.Start carries on without legendary loot.
            try
            {
                ZRoutedRpc.instance.Register<ZPackage>(KillCall, (System.Action<long, ZPackage>)Killed);
                ZRoutedRpc.instance.Register<ZPackage>(AskCall, (System.Action<long, ZPackage>)Asking);
                ZRoutedRpc.instance.Register<ZPackage>(GiveCall, (System.Action<long, ZPackage>)Given);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("Supporter legendaries: the loot calls could not be set up, so no legendary drops this session: " + ex.Message);
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static void Reset()
        {
            // Emptying the seen ids when leaving a world lets the same ids be rolled again in the
            // next session.
            Asked.Clear();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
        private static void FromCreatures(CharacterDrop __instance)
        {
            // With the loot switch off or an empty index, no creature is a source.
            if (!SupporterLegendaries.Loot || __instance == null || Index.Count == 0)
            {
                return;
            }

            // The prefab name is used without the clone suffix, so the key matches the drop's
            // Source.
            string prefab = Utils.GetPrefabName(__instance.gameObject);

            if (!Index.ContainsKey(Key(prefab, false)))
            {
                return;
            }

            try
            {
                Character body = __instance.GetComponent<Character>();

                // Legendary caches: with the switch on a monster is not a legendary
                // source at all, unless it is a boss.
                if (!CacheAllows(body))
                {
                    return;
                }

                ZNetView view = __instance.GetComponent<ZNetView>();
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                // A creature without a valid network object sends ZDOID.None, which skips the
                // server's repeat check.
                ZDOID kill = zdo != null ? zdo.m_uid : ZDOID.None;
                // Stars are level minus one: level 1 has 0 stars and level 3 has 2; without a
                // Character the value is 0.
                int stars = body != null ? Mathf.Max(0, body.GetLevel() - 1) : 0;
                Vector3 at = __instance.transform.position;
                Player killer = Killer(body, at);

                if (killer == null)
                {
                    return;
                }

                // The killer's own client does the asking, so the held list comes from the right
                // player; this machine asks directly when it is the killer.
                if (killer == Player.m_localPlayer)
                {
                    Ask(prefab, false, stars, at, kill);

                    return;
                }

                // Otherwise the kill details go to the peer that owns the killer's network object,
                // whose Killed handler then calls Ask itself.
                ZNetView owner = killer.GetComponent<ZNetView>();
                ZDO peer = owner != null && owner.IsValid() ? owner.GetZDO() : null;

                if (peer == null || ZRoutedRpc.instance == null)
                {
                    return;
                }

                ZPackage package = new ZPackage();
                package.Write(prefab);
                package.Write(stars);
                package.Write(at);
                package.Write(kill);
                ZRoutedRpc.instance.InvokeRoutedRPC(peer.GetOwner(), KillCall, new object[] { package });
            }
            catch (System.Exception ex)
            {
                // Any failure drops only this roll, with one warning per session.
                Warn(ex);
            }
        }

        /// <summary>Whether a creature may roll legends: always with Legendary caches off, only a boss with them on.</summary>
        internal static bool CacheAllows(Character body)
        {
            return !LegendCaches.On || (body != null && body.IsBoss());
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Container), "AddDefaultItems")]
        private static void FromChests(Container __instance)
        {
            // A local player is required, since this machine asks on behalf of its own player.
            if (!SupporterLegendaries.Loot || __instance == null || Index.Count == 0 || Player.m_localPlayer == null)
            {
                return;
            }

            string prefab = Utils.GetPrefabName(__instance.gameObject);

            if (!Index.ContainsKey(Key(prefab, true)))
            {
                return;
            }

            // Chests that a player placed are not sources; only chests not placed by a player
            // roll.
            Piece piece = __instance.GetComponentInParent<Piece>();

            if (piece != null && piece.IsPlacedByPlayer())
            {
                return;
            }

            try
            {
                ZNetView view = __instance.GetComponent<ZNetView>();
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;

                // A chest always asks with zero stars and its own object id, which Given later
                // uses to put the legend inside.
                Ask(prefab, true, 0, __instance.transform.position, zdo != null ? zdo.m_uid : ZDOID.None);
            }
            catch (System.Exception ex)
            {
                Warn(ex);
            }
        }

        private static Player Killer(Character body, Vector3 at)
        {
            // The attacker in the creature's last hit counts first; when that is not a player, the
            // closest player within NearKill of the body counts, or nobody does.
            HitData hit = body != null && LastHit != null ? LastHit(body) : null;
            Player player = hit != null ? hit.GetAttacker() as Player : null;

            return player != null ? player : Player.GetClosestPlayer(at, NearKill);
        }

        /// <summary>
        /// Handler for KillCall on the killer's machine; it reads the fields in the order
        /// FromCreatures wrote them.
        /// </summary>
        private static void Killed(long sender, ZPackage package)
        {
            try
            {
                string prefab = package.ReadString();
                int stars = package.ReadInt();
                Vector3 at = package.ReadVector3();
                ZDOID kill = package.ReadZDOID();

                // The fields are read first; then a machine with no local player or with loot off
                // does nothing.
                if (Player.m_localPlayer == null || !SupporterLegendaries.Loot)
                {
                    return;
                }

                Ask(prefab, false, stars, at, kill);
            }
            catch (System.Exception ex)
            {
                Warn(ex);
            }
        }

        /// <summary>
        /// The package order must match the reads in Asking: source, chest flag, stars, position,
        /// object id, held list.
        /// </summary>
        private static void Ask(string source, bool chest, int stars, Vector3 at, ZDOID kill)
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }

            ZPackage package = new ZPackage();
            package.Write(source);
            package.Write(chest);
            package.Write(stars);
            package.Write(at);
            package.Write(kill);
            package.Write(Had(Player.m_localPlayer));
            // Asking is passed as the local handler, so a host can ask itself without going
            // through the network.
            Send(ServerUid(), AskCall, package, Asking);
        }

        /// <summary>
        /// Returns 0 when there is no network or no server peer, and Send then drops the call.
        /// </summary>
        private static long ServerUid()
        {
            if (ZNet.instance == null)
            {
                return 0L;
            }

            if (ZNet.instance.IsServer())
            {
                return ZNet.GetUID();
            }

            ZNetPeer peer = ZNet.instance.GetServerPeer();

            return peer != null ? peer.m_uid : 0L;
        }

        /// <summary>
        /// Delivers the call to the given player whether that player is this one or not,
        /// since a co-op host asking about its own kill must not route to itself.
        /// </summary>
        private static void Send(long target, string call, ZPackage package, System.Action<long, ZPackage> here)
        {
            if (target == 0L || ZRoutedRpc.instance == null)
            {
                return;
            }

            // Rewinds the package to its start so the local handler reads from the first field.
            if (target == ZNet.GetUID())
            {
                package.SetPos(0);
                here(target, package);

                return;
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(target, call, new object[] { package });
        }

        private static void Asking(long sender, ZPackage package)
        {
            // Only the server rolls, so every chance and pity count is decided in one place.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !SupporterLegendaries.Loot)
            {
                return;
            }

            try
            {
                string source = package.ReadString();
                bool chest = package.ReadBool();
                int stars = package.ReadInt();
                Vector3 at = package.ReadVector3();
                ZDOID kill = package.ReadZDOID();

                // What this player already holds, so a repeat rolls at a lower chance.
                string had = package.ReadString();

                // Legendary caches: with the switch on, world chests roll no legendaries.
                if (chest && LegendCaches.On)
                {
                    Plugin.Detail("Legendary caches: a legendary roll from the world chest " + source + " was left out, since with Legendary caches on legendaries come only from the guarded caches.");

                    return;
                }

                // A second ask for the same kill or chest is ignored; a set that has reached
                // MostAsked is emptied first, so very old ids could roll again.
                if (!kill.IsNone())
                {
                    if (Asked.Count >= MostAsked)
                    {
                        Asked.Clear();
                    }

                    if (!Asked.Add(kill))
                    {
                        return;
                    }
                }

                // The sender is mapped to a player id for pity counts, and 0 there turns pity off
                // in Roll.
                Legend legend = Roll(source, chest, stars, at, had, LegendCaches.PlayerOf(sender));

                if (legend == null)
                {
                    return;
                }

                // The legend goes back to the sender, the player who asked.
                Grant(sender, legend, chest, at, kill);
            }
            catch (System.Exception ex)
            {
                Warn(ex);
            }
        }

        /// <summary>
        /// Sends one granted legend on to the player who earned the roll.
        /// </summary>
        internal static void Grant(long target, Legend legend, bool chest, Vector3 at, ZDOID kill)
        {
            if (legend == null)
            {
                return;
            }

            ZPackage package = new ZPackage();
            package.Write(legend.Prefab);
            package.Write(legend.Id);
            package.Write(chest);
            package.Write(at);
            package.Write(kill);
            // The package order must match the reads in Given: prefab, id, chest flag, position,
            // object id.
            Send(target, GiveCall, package, Given);
        }

        /// <summary>
        /// Rolls every legend that drops from this source, then picks one of those that
        /// passed at random.
        /// </summary>
        private static Legend Roll(string source, bool chest, int stars, Vector3 at, string had, long player)
        {
            // An empty source, or one with no index entry, rolls nothing.
            if (string.IsNullOrEmpty(source) || !Index.TryGetValue(Key(source, chest), out List<Entry> named))
            {
                return null;
            }

            Fitting.Clear();
            Owed.Clear();
            Seen.Clear();

            // Misses are counted only for a known player and only with Legendary caches off.
            bool keep = player != 0L && !LegendCaches.On;

            foreach (Entry entry in named)
            {
                Legend candidate = entry.Legend;

                if (candidate == null || candidate.Held)
                {
                    continue;
                }

                // A legend is skipped when the source has too few stars or LegendRumours.Earned
                // refuses it; after that, Seen lets only the first fitting entry of each legend
                // roll.
                if (stars < LegendRumours.NeedStars(entry.Drop) || !LegendRumours.Earned(candidate, entry.Drop))
                {
                    continue;
                }

                if (!Seen.Add(candidate.Id))
                {
                    continue;
                }

                // The chance is in percent: a 2 percent drop with a pull of 1.5 rolls at 3, and at
                // 0.75 when the legend is already held.
                float chance = entry.Drop.Percent * LegendRumours.Pull(candidate, entry.Drop, at);
                bool repeat = Owned(had, candidate.Id);

                // A legend already held rolls at the fraction Again of its chance.
                if (repeat)
                {
                    chance *= Again;
                }

                // A miss counts toward pity only when pity is on, the player does not hold the
                // legend, LegendRumours.Fixed does not mark the source, and the spot lies inside
                // the legend's stretch.
                bool owed = keep
                    && !repeat
                    && !LegendRumours.Fixed(entry.Drop.Source)
                    && LegendRumours.Inside(candidate, at);

                if (owed)
                {
                    Owed.Add(candidate);
                }

                // The pity count is read before this roll adds to it, so with PityAt at 40 a
                // legend that has missed 39 times passes on the fortieth try.
                if (Random.Range(0f, 100f) < chance
                    || (owed && LegendCaches.PityOf(player, candidate.Id) + 1 >= PityAt))
                {
                    Fitting.Add(candidate);
                }
            }

            // When nothing passed, every owed legend takes a miss.
            if (Fitting.Count == 0)
            {
                foreach (Legend missed in Owed)
                {
                    LegendCaches.Missed(player, missed.Id);
                }

                Owed.Clear();

                return null;
            }

            // One pass is picked uniformly; the integer Random.Range excludes its upper bound, so
            // every index can be chosen.
            Legend chosen = Fitting[Random.Range(0, Fitting.Count)];

            foreach (Legend missed in Owed)
            {
                // The chosen legend settles its count; every other owed one adds a miss.
                if (ReferenceEquals(missed, chosen))
                {
                    LegendCaches.Found(player, missed.Id);
                }
                else
                {
                    LegendCaches.Missed(player, missed.Id);
                }
            }

            Owed.Clear();
            Fitting.Clear();

            // Reports the win with a key naming the source and the legend, and whether the spot
            // lay inside the legend's stretch.
            SupporterLegendaries.Tell(
                "won:" + source + ":" + chosen.Prefab,
                source + " rolled " + chosen.Prefab + " for " + chosen.Supporter + (LegendRumours.Inside(chosen, at) ? " inside its stretch" : " outside its stretch"));

            return chosen;
        }

        /// <summary>Whether a player's list of legends already held names the given legend.</summary>
        internal static bool Owned(string had, string id)
        {
            // Matches exactly and case-sensitively against each comma-separated id, so an id of Ax
            // does not match a held Axe.
            if (string.IsNullOrEmpty(had) || string.IsNullOrEmpty(id))
            {
                return false;
            }

            foreach (string name in had.Split(','))
            {
                if (string.Equals(name, id, System.StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        private static void Given(long sender, ZPackage package)
        {
            // Only a call from the server's id is obeyed; a host sending to itself passes because
            // its own id is the server id.
            if (sender != ServerUid())
            {
                return;
            }

            try
            {
                string prefab = package.ReadString();
                string id = package.ReadString();
                bool chest = package.ReadBool();
                Vector3 at = package.ReadVector3();
                ZDOID kill = package.ReadZDOID();
                // An unknown prefab name ends here without recording anything.
                GameObject prefabObject = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;

                if (prefabObject == null)
                {
                    return;
                }

                // The id is recorded before the item is placed, so this player's next ask reports
                // it as held.
                Remember(Player.m_localPlayer, id);

                // A chest drop goes into the chest that rolled it when it has an empty
                // slot, rather than onto the ground.
                if (chest && Into(kill, prefab))
                {
                    SupporterLegendaries.Tell("chest:" + prefab, "a chest was filled with " + prefab);

                    return;
                }

                Vector2 scatter = Random.insideUnitCircle * 0.5f;
                // The item appears within half a unit of the spot horizontally, 0.6 above it,
                // turned to a random angle.
                GameObject made = Object.Instantiate(prefabObject, at + new Vector3(scatter.x, 0.6f, scatter.y), Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
                ItemDrop drop = made != null ? made.GetComponent<ItemDrop>() : null;

                if (drop != null)
                {
                    ItemDrop.OnCreateNew(drop, false);
                }

                SupporterLegendaries.Tell("drop:" + prefab, prefab + " fell where it was won");
            }
            catch (System.Exception ex)
            {
                Warn(ex);
            }
        }

        /// <summary>
        /// Only the machine that owns the chest's network object adds to it; when it does not, or
        /// the chest is gone or full, Given drops the legend on the ground instead.
        /// </summary>
        private static bool Into(ZDOID kill, string prefabName)
        {
            if (kill.IsNone() || ZNetScene.instance == null)
            {
                return false;
            }

            GameObject instance = ZNetScene.instance.FindInstance(kill);
            Container box = instance != null ? instance.GetComponent<Container>() : null;
            ZNetView view = box != null ? box.GetComponent<ZNetView>() : null;
            Inventory inventory = box != null ? box.GetInventory() : null;

            if (view == null || !view.IsValid() || !view.IsOwner() || inventory == null || !inventory.HaveEmptySlot())
            {
                return false;
            }

            return inventory.AddItem(prefabName, 1, 1, 0, 0L, "", false, false) != null;
        }

        /// <summary>
        /// Every legend this player has ever been given, as a comma joined list of
        /// ids, kept on the player so it survives logging out. Any legend the player
        /// is carrying is folded in each time it is asked.
        /// </summary>
        internal static string Had(Player player)
        {
            if (player == null)
            {
                return "";
            }

            HashSet<string> names = new HashSet<string>(System.StringComparer.Ordinal);

            if (player.m_customData.TryGetValue(HadKey, out string had) && !string.IsNullOrEmpty(had))
            {
                foreach (string name in had.Split(','))
                {
                    if (name.Length > 0)
                    {
                        names.Add(name);
                    }
                }
            }

            // The stored list is rewritten only when carried items add a new id, so an ask leaves
            // custom data alone otherwise.
            int known = names.Count;
            Inventory inventory = player.GetInventory();

            if (inventory != null)
            {
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    Legend legend = SupporterLegendaries.Of(item);

                    if (legend != null && !string.IsNullOrEmpty(legend.Id))
                    {
                        names.Add(legend.Id);
                    }
                }
            }

            string list = string.Join(",", names);

            if (names.Count != known)
            {
                player.m_customData[HadKey] = list;
            }

            return list;
        }

        /// <summary>
        /// The ids this player has found, as a set. Read from Had, which keeps the list
        /// and folds in any legend the player is carrying.
        /// </summary>
        internal static HashSet<string> FoundBy(Player player)
        {
            HashSet<string> names = new HashSet<string>(System.StringComparer.Ordinal);

            // Built from Had, so reading the set also folds carried legends into the stored list.
            foreach (string id in Had(player).Split(','))
            {
                if (id.Length > 0)
                {
                    names.Add(id);
                }
            }

            return names;
        }

        /// <summary>
        /// Appends one id to the stored list unless it is already there; a missing entry starts a
        /// new list.
        /// </summary>
        private static void Remember(Player player, string id)
        {
            if (player == null || string.IsNullOrEmpty(id))
            {
                return;
            }

            if (!player.m_customData.TryGetValue(HadKey, out string had))
            {
                had = "";
            }

            if (!Owned(had, id))
            {
                player.m_customData[HadKey] = had.Length > 0 ? had + "," + id : id;
            }
        }

        private static void Warn(System.Exception ex)
        {
            if (!_warned)
            {
                _warned = true;
                Plugin.Log.LogWarning("Supporter legendaries: a loot roll could not finish, so nothing dropped that time. Everything else carries on. " + ex.Message);
            }
        }

        private static string Number(float value)
        {
            // Two decimals at 1 or above and three below, with trailing zeros dropped: 12.5 prints
            // 12.5, 0.25 prints 0.25, 0.0004 prints 0.
            return value.ToString(value >= 1f ? "0.##" : "0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>The loot board read: every drop, what it asks and rolls, and where the legend lives.</summary>
        internal static string Where(string wanted)
        {
            // Each found legend gets a header, an optional set line, one line per drop, its home
            // or lack of one, any lock line and any cache line; the rule lines close the report
            // once for all of them.
            List<Legend> found = SupporterLegendaries.Find(wanted);

            if (found.Count == 0)
            {
                return Loc.T("legend_where_missing", wanted);
            }

            StringBuilder lines = new StringBuilder();
            float outside = Outside;

            foreach (Legend legend in found)
            {
                if (lines.Length > 0)
                {
                    lines.Append('\n');
                }

                int tier = LegendRumours.TierOf(legend);

                lines.Append(Loc.T("legend_where_head", SupporterLegendaries.NameOf(legend), legend.Id, tier.ToString(CultureInfo.InvariantCulture)));

                if (!string.IsNullOrEmpty(legend.Set))
                {
                    lines.Append('\n').Append(Loc.T("legend_where_set", legend.Set));
                }

                foreach (LegendDrop drop in legend.Drops ?? new LegendDrop[0])
                {
                    string kind = LegendRumours.KindOf(drop.Source);
                    string land = LegendRumours.LandOf(drop.Source).ToString();
                    bool boss = LegendRumours.Fixed(drop.Source);

                    // A boss reads as it rolls, since that side is never dimmed; any other
                    // source shows its chance inside and outside its stretch.
                    float inside = boss ? drop.Percent : Mathf.Min(100f, drop.Percent * LegendRumours.InsideFavour);
                    float outsideAt = boss || outside >= 1f ? drop.Percent : drop.Percent * outside;

                    string line = Loc.T(
                        "legend_where_drop",
                        drop.Source,
                        drop.Chest ? Loc.T("legend_where_chest") : Loc.T("legend_where_creature"),
                        land,
                        kind.Length > 0 ? kind : "?",
                        LegendRumours.NeedStars(drop).ToString(CultureInfo.InvariantCulture),
                        Number(drop.Percent),
                        Number(inside),
                        Number(outsideAt));

                    // A source that Rebuild leaves out still appears here, marked as barred.
                    if (!LegendRumours.Allowed(legend, drop))
                    {
                        line += " " + Loc.T("legend_where_barred");
                    }

                    lines.Append('\n').Append(line);
                }

                LegendHome home = LegendRumours.Home(legend);
                if (home == null)
                {
                    lines.Append('\n').Append(Loc.T("legend_where_nohome"));
                }
                else
                {
                    lines.Append('\n').Append(Loc.T("legend_where_home", Mathf.RoundToInt(home.Reach).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(home.At.x).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(home.At.z).ToString(CultureInfo.InvariantCulture), LegendRumours.Where(home), LegendRumours.Place(home), home.Source));
                }

                if (!LegendRumours.Open(legend))
                {
                    lines.Append('\n').Append(Loc.T("legend_where_locked", LegendRumours.GateOf(legend)));
                }

                // The guarded cache line, when the switch is on and the legend has one.
                string corner = LegendCaches.Describe(legend);

                if (corner.Length > 0)
                {
                    lines.Append('\n').Append(corner);
                }
            }

            // The outside chance, the inside favour, and the star band.
            lines.Append('\n').Append(Loc.T("legend_where_rule", Number(outside * 100f), Number(LegendRumours.InsideFavour), Number(25f)));

            // The pity count runs only with Legendary caches off.
            if (!LegendCaches.On)
            {
                lines.Append('\n').Append(Loc.T("legend_where_pity", PityAt.ToString(CultureInfo.InvariantCulture)));
            }

            return lines.ToString();
        }
    }
}
