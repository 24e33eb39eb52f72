/*
 * Every thirty seconds the server sweeps the world's objects for companion and barracks-house
 * prefabs, spreading each sweep over as many ticks as the incremental stepper needs, then counts
 * the houses and judges the companions. Companions present on the first pass, accepted on the pass
 * before, or owned by nobody are kept; each other one is admitted in id order only while its owner
 * has fewer than the limit nearby and, under the barracks rule, room in their houses, and
 * otherwise it is destroyed and the owner is notified. Harmony postfixes on object arrival and
 * creation bring the next pass forward when an unknown companion appears. Notices travel as a
 * routed call carrying a key and an argument, and the receiver shows only listed keys. All state
 * is static and belongs to one object manager, so a new or missing world resets it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Companions per player, enforced on the server. A sweep over the world counts each owner's
    /// companions near one another; a newcomer past the limit, or past what the owner's barracks
    /// house, is sent away and the owner is told why.
    /// </summary>
    [HarmonyPatch]
    internal static class ServerLimits
    {
        /// <summary>
        /// Distance within which an owner's accepted companions count against a newcomer.
        /// </summary>
        private const float CompanionReach = 200f;
        /// <summary>
        /// Taken off the reach so companions a little too far apart still count as near: 200 − 16
        /// gives 184 metres.
        /// </summary>
        private const float LagMargin = 16f;
        /// <summary>
        /// Wait between one finished pass and the next, unless a newcomer asks for one sooner.
        /// </summary>
        private const float ScanSeconds = 30f;
        /// <summary>
        /// Delay after a newcomer is seen before the early pass may start.
        /// </summary>
        private const float NewcomerSeconds = 5f;
        /// <summary>
        /// Filled across ticks by the sweep, then split into houses and companions, and cleared
        /// once judged.
        /// </summary>
        private static readonly List<ZDO> Found = new List<ZDO>();

        /// <summary>Companion and house prefabs the sweep looks for, and their hashes.</summary>
        private static string[] Sweep;
        /// <summary>
        /// One stable hash per name in Sweep, in the same order, handed to the sweep alongside the
        /// names.
        /// </summary>
        private static int[] Hashes;

        /// <summary>Ids accepted on the last pass; only ids not among them are judged as newcomers.</summary>
        private static readonly HashSet<ZDOID> Known = new HashSet<ZDOID>();
        /// <summary>
        /// Scratch list for one Judge call: companions that count against their owner, including
        /// newcomers admitted earlier in the same call.
        /// </summary>
        private static readonly List<ZDO> Accepted = new List<ZDO>();
        /// <summary>
        /// Scratch list for one Judge call: newcomers waiting to be judged, sorted by id.
        /// </summary>
        private static readonly List<ZDO> Fresh = new List<ZDO>();

        /// <summary>
        /// The object manager this state belongs to; while it is null the patches do nothing.
        /// </summary>
        private static ZDOMan World;
        /// <summary>
        /// False until the first Judge has run, so the first pass accepts everything already in the
        /// world.
        /// </summary>
        private static bool Baseline;
        /// <summary>
        /// Zero while a sweep is still stepping; set once the sweep reports that it is done.
        /// </summary>
        private static int Prefab;
        /// <summary>
        /// Cursor passed by reference to the sweep, so the next tick continues where the last one
        /// stopped.
        /// </summary>
        private static int Index;
        /// <summary>
        /// Time at which the next scheduled pass may start.
        /// </summary>
        private static float NextScan;
        /// <summary>
        /// True from the start of a pass until its Judge has run, so a sweep that spans ticks is
        /// not held back by NextScan.
        /// </summary>
        private static bool Scanning;
        /// <summary>
        /// Built on first need from the companion prefab names, used to tell whether a new object
        /// is a companion.
        /// </summary>
        private static HashSet<int> CompanionHashes;
        /// <summary>
        /// Earliest time a newcomer asked for a pass, or zero when none is waiting.
        /// </summary>
        private static float _wantAt;

        // Houses found by the sweep, counted on their own.
        private static readonly List<ZDO> Houses = new List<ZDO>();

        /// <summary>
        /// Drops everything tied to the old world, including the barracks counts, so nothing found
        /// there is judged against the new one.
        /// </summary>
        private static void Restart(ZDOMan world)
        {
            World = world;
            Baseline = false;
            Prefab = 0;
            Index = 0;
            NextScan = 0f;
            Scanning = false;
            _wantAt = 0f;
            Found.Clear();
            Known.Clear();
            Accepted.Clear();
            Fresh.Clear();
            Houses.Clear();
            CompanionBarracks.Restart();
        }

        /// <summary>
        /// Called repeatedly; each call either waits, advances the sweep one step, or finishes a
        /// pass.
        /// </summary>
        internal static void Tick()
        {
            ZNet net = ZNet.instance;
            ZDOMan world = ZDOMan.instance;
            // Clients, a disabled rule or a missing limit setting do no sweeping.
            if (net == null || world == null || !net.IsServer() || Plugin.CompanionsEnabled == null
                || !Plugin.CompanionsEnabled.Value || Plugin.CompanionLimit == null)
            {
                // Forget the old world once it is gone or replaced.
                if (World != null && (world == null || world != World)) Restart(null);
                return;
            }
            // A different object manager means a different world, so state starts over before
            // scanning it.
            if (world != World) Restart(world);
            if (!Scanning)
            {
                // A pass starts once the scheduled time is reached, or earlier once a pending
                // newcomer's time has come.
                if (Time.time < NextScan)
                {
                    // Run early if a newcomer was seen.
                    if (_wantAt <= 0f || Time.time < _wantAt) return;
                }
                Scanning = true;
                _wantAt = 0f;
            }
            // Built once and reused, so the list of names and its hashes keep the same order.
            if (Sweep == null)
            {
                var need = new List<string>(CompanionDismiss.Prefabs);
                need.AddRange(CompanionBarracks.HouseNames);
                Sweep = need.ToArray();
            }
            string[] wanted = Sweep;
            if (Hashes == null || Hashes.Length != wanted.Length)
            {
                Hashes = new int[wanted.Length];
                for (int i = 0; i < wanted.Length; i++) Hashes[i] = wanted[i].GetStableHashCode();
            }
            if (Prefab == 0)
            {
                // False while the sweep still has objects to visit; the pass resumes on a later
                // tick.
                if (!ZdoSweep.StepAny(world, wanted, Hashes, Found, ref Index)) return;
                Prefab = 1;
            }
            // The houses are pulled out of the found list and counted on their own, for the whole world.
            Houses.Clear();
            // Walks backwards so RemoveAt does not skip the item that slides into the removed
            // slot.
            for (int i = Found.Count - 1; i >= 0; i--)
            {
                ZDO zdo = Found[i];
                if (zdo == null || !CompanionBarracks.IsHouse(zdo.GetPrefab())) continue;
                Houses.Add(zdo); Found.RemoveAt(i);
            }
            // House counts are taken before Judge, which depends on them through HasRoom and the
            // barracks cap.
            CompanionBarracks.CountHouses(Houses);
            Houses.Clear();
            Judge();
            Found.Clear();
            Prefab = 0;
            Index = 0;
            Scanning = false;
            // Counts from the end of the pass, so a slow sweep still leaves thirty seconds between
            // passes.
            NextScan = Time.time + ScanSeconds;
        }

        /// <summary>A companion not seen on the last pass brings the next one forward.</summary>
        private static void Newcomer(ZDO zdo, int prefab)
        {
            // Before the first pass every companion counts as already there, so nothing is brought
            // forward.
            if (World == null || !Baseline || zdo == null || prefab == 0) return;
            HashSet<int> hashes = CompanionHashes;
            if (hashes == null)
            {
                hashes = new HashSet<int>();
                foreach (string name in CompanionDismiss.Prefabs) hashes.Add(name.GetStableHashCode());
                CompanionHashes = hashes;
            }
            if (!hashes.Contains(prefab) || Known.Contains(zdo.m_uid)) return;
            float at = Time.time + NewcomerSeconds;
            // Keeps the earliest request: a newcomer at 12 s asks for 17 s, and a later one at 14
            // s leaves it at 17 s.
            if (_wantAt <= 0f || at < _wantAt) _wantAt = at;
        }

        /// <summary>
        /// Runs for each object received from a peer.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZDO), "Deserialize")]
        private static void Received(ZDO __instance)
        {
            if (World != null) Newcomer(__instance, __instance.GetPrefab());
        }

        /// <summary>
        /// Runs for each object made locally.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZDOMan), "CreateNewZDO", new Type[] { typeof(Vector3), typeof(int) })]
        private static void Created(ZDO __result, int prefabHash)
        {
            if (World != null) Newcomer(__result, prefabHash);
        }

        /// <summary>
        /// A missing health value counts as alive; dismissed or dead companions are left out of
        /// every count.
        /// </summary>
        private static bool Alive(ZDO zdo)
        {
            return zdo != null && zdo.IsValid() && !CompanionDismiss.WasDismissed(zdo)
                && zdo.GetFloat(ZDOVars.s_health, 1f) > 0f;
        }

        /// <summary>
        /// Admits, sends away and keeps track of the companions the scan found.
        /// </summary>
        private static void Judge()
        {
            Accepted.Clear();
            Fresh.Clear();
            var seen = new HashSet<ZDOID>();
            foreach (ZDO zdo in Found)
            {
                // The sweep may find one object more than once; only its first appearance is
                // judged.
                if (!Alive(zdo) || !seen.Add(zdo.m_uid)) continue;
                // Present on the first pass, accepted before, or owned by nobody: counts and is
                // never sent away.
                if (!Baseline || Known.Contains(zdo.m_uid) || zdo.GetLong("MP_OwnerId", 0L) == 0L)
                    Accepted.Add(zdo);
                else
                    Fresh.Add(zdo);
            }
            // Set before the newcomers are judged, so later passes treat anything not in Known as
            // new.
            Baseline = true;
            // Id order, so when newcomers compete the same one loses every time.
            Fresh.Sort(Compare);
            // A setting below one still allows one companion.
            int limit = Mathf.Max(1, Plugin.CompanionLimit.Value);
            float reach = CompanionReach - LagMargin;
            foreach (ZDO zdo in Fresh)
            {
                long owner = zdo.GetLong("MP_OwnerId", 0L);
                Vector3 at = zdo.GetPosition();
                int near = 0;
                foreach (ZDO other in Accepted)
                    if (other.GetLong("MP_OwnerId", 0L) == owner
                        && Vector3.Distance(other.GetPosition(), at) <= reach) near++;
                // Example with limit 3: an owner with 3 accepted companions within 184 metres gets
                // near = 3, so the newcomer goes to the last branch and is sent away.
                if (near < limit && HasRoom(owner))
                {
                    Accepted.Add(zdo);
                }
                else if (near < limit)
                {
                    // Reached only when the per-player limit allowed it but the barracks had no
                    // room.
                    int houses = CompanionBarracks.HousesFor(owner);
                    int cap = CompanionBarracks.Cap(houses);
                    Plugin.Log.LogWarning("Companion " + zdo.GetString("MP_CompanionName", "?")
                        + " of " + CompanionDismiss.OwnerOf(zdo) + " was called with "
                        + houses + " barracks housing " + cap + ", so the server sent it away and set "
                        + "down what it carried.");
                    Remove(zdo, true);
                    TellPlayer(owner, "compa_server_barracks", cap.ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    Plugin.Log.LogWarning("Companion " + zdo.GetString("MP_CompanionName", "?")
                        + " of " + CompanionDismiss.OwnerOf(zdo) + " went past Companions per player ("
                        + limit + "), so the server sent it away.");
                    // Passing false releases what it carried before it is destroyed.
                    Remove(zdo, false);
                    TellPlayer(owner, "compa_server_limit",
                        limit.ToString(CultureInfo.InvariantCulture));
                }
            }
            // Only the companions accepted this pass count as known on the next one; those sent
            // away and any gone since drop out.
            Known.Clear();
            foreach (ZDO zdo in Accepted) Known.Add(zdo.m_uid);
            CompanionBarracks.Judged(Accepted);
            Accepted.Clear();
            Fresh.Clear();
        }

        private static int Compare(ZDO a, ZDO b)
        {
            // Orders by creator id first and then by the running id, giving the same order on
            // every pass.
            int by = a.m_uid.UserID.CompareTo(b.m_uid.UserID);
            return by != 0 ? by : a.m_uid.ID.CompareTo(b.m_uid.ID);
        }

        private static bool HasRoom(long owner)
        {
            // Houses only matter when the barracks rule is on, and a companion nobody owns has no
            // house: then the per-player limit alone decides.
            if (!CompanionBarracks.Needed || owner == 0L) return true;
            int houses = CompanionBarracks.HousesFor(owner);
            // With the rule on, an owner without houses has no room at all.
            if (houses <= 0) return false;
            // Counts the owner's accepted companions across the whole world, not only nearby ones.
            int held = 0;
            foreach (ZDO zdo in Accepted)
                if (zdo.GetLong("MP_OwnerId", 0L) == owner) held++;
            return held < CompanionBarracks.Cap(houses);
        }

        private static void Remove(ZDO zdo, bool keepThings)
        {
            // Unless its things stay with it, they are released first.
            if (!keepThings) CompanionKeep.Release(zdo);
            // Takes ownership for this session first, so this peer may destroy it.
            if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
            var view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
            // A spawned object is destroyed through the scene so its game object goes too;
            // otherwise only the stored object is destroyed.
            if (view != null) ZNetScene.instance.Destroy(view.gameObject);
            else ZDOMan.instance.DestroyZDO(zdo);
        }

        /// <summary>
        /// Name of the routed call that carries a notice key and its argument.
        /// </summary>
        internal const string NoticeRpc = "CysaRa_LimitNotice";

        /// <summary>Shows a notice on the given peer, or here when that peer is this one.</summary>
        internal static void Tell(long peer, string key, string arg)
        {
            // Peer zero or an empty key sends nothing.
            if (peer == 0 || string.IsNullOrEmpty(key) || ZNet.instance == null) return;
            if (peer == ZNet.GetUID())
            {
                Show(key, arg);
                return;
            }
            if (ZRoutedRpc.instance == null) return;
            var pkg = new ZPackage();
            pkg.Write(key);
            // A null argument goes out as an empty string, so the receiver always reads two
            // strings.
            pkg.Write(arg ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, NoticeRpc, new object[] { pkg });
        }

        /// <summary>Shows a notice to the player with that id, wherever they are connected.</summary>
        internal static void TellPlayer(long playerId, string key, string arg)
        {
            // Player id zero means nobody to tell.
            if (playerId == 0L || ZNet.instance == null || ZDOMan.instance == null) return;
            Player local = Player.m_localPlayer;
            if (local != null && local.GetPlayerID() == playerId)
            {
                Show(key, arg);
                return;
            }
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer == null) continue;
                // Peers are matched by the player id stored on their character; the first match
                // gets the notice, and if none matches nothing is sent.
                ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (character != null && character.GetLong(ZDOVars.s_playerID, 0L) == playerId)
                {
                    Tell(peer.m_uid, key, arg);
                    return;
                }
            }
        }

        internal static void OnNotice(long sender, ZPackage pkg)
        {
            if (pkg == null) return;
            string key, arg;
            try
            {
                key = pkg.ReadString();
                arg = pkg.ReadString();
            }
            catch (Exception)
            {
                // A package that does not hold two strings is ignored.
                return;
            }
            if (ServerKeys.Contains(key))
            {
                // Server-only keys are shown only when the sender is the server.
                if (!ConfigSync.FromServer(sender)) return;
            }
            else if (!PeerKeys.Contains(key))
            {
                // Keys on neither list are never shown.
                return;
            }
            Show(key, arg);
        }

        private static void Show(string key, string arg)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            float last;
            // The same key within two seconds of its last showing is dropped, so repeated notices
            // do not stack.
            if (Shown.TryGetValue(key, out last) && Time.time - last < 2f) return;
            Shown[key] = Time.time;
            // The argument is cut to sixteen characters before it goes into the localized text.
            if (arg != null && arg.Length > 16) arg = arg.Substring(0, 16);
            string text = string.IsNullOrEmpty(arg) ? Loc.T(key) : Loc.T(key, arg);
            player.Message(MessageHud.MessageType.Center, text, 0, null, false);
        }

        // Keys only the server may send; the peer keys are taken from any peer.
        private static readonly HashSet<string> ServerKeys = new HashSet<string>
        {
            "compa_server_limit", "newest_water_server_removed", "compa_server_barracks",
            "barr_refused_gone", "barr_refused_house", "barr_refused_kind", "barr_refused_healer",
        };
        /// <summary>
        /// Keys shown whoever sent them.
        /// </summary>
        private static readonly HashSet<string> PeerKeys = new HashSet<string>
        {
            "tabs_max_size", "tabs_max_depth",
            "tabs_refused_nobuild", "tabs_refused_ward", "tabs_refused_far", "tabs_refused_unknown",
        };
        /// <summary>
        /// Last time each key was shown here, for the two-second throttle.
        /// </summary>
        private static readonly Dictionary<string, float> Shown = new Dictionary<string, float>();
    }
}
