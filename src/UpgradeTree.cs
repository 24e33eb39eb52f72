/*
 * Keeps a per-character point tree: the server holds each character's bought nodes, level and
 * respec history in a JSON file beside the world save, and each client holds only a copy it
 * receives. Every few seconds Tick has the client send its skill total and its saved node list
 * through Ask. The server's Handle rate-limits and identifies the sender, loads the file with
 * EnsureLoaded, finds or creates the Record, and applies the request. It then answers that sender
 * alone with a full state package. OnState replaces the client copy, Recalculate turns it into the
 * scaled and capped Bonus, and Mirror writes it into the player file, where the next Ask picks it
 * up.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // A point tree with five branches. Points come from levelling skills and from the
    // bosses beaten in the world.
    //
    // The server keeps what every character has bought, because the result changes how
    // they fight. It does not trust the copy in the player file: what a character shows
    // has to come from the server, and the server has to remember it even when that
    // character is not online.
    internal static class UpgradeTree
    {
        /// <summary>
        /// The first three names carry client requests into Handle, and the last two carry the
        /// server's answers back to one client. RegisterRpcs registers all five on every machine,
        /// so a host can also receive its own answers through Deliver.
        /// </summary>
        internal const string RequestRpc = "CysaRa_TreeRequest";
        internal const string SpendRpc = "CysaRa_TreeSpend";
        internal const string RespecRpc = "CysaRa_TreeRespec";
        internal const string StateRpc = "CysaRa_TreeState";
        internal const string NoticeRpc = "CysaRa_TreeNotice";

        // Keys the client's copy of its state is mirrored under in the player's custom data.
        internal const string NodesKey = "MP_TreeNodes";
        internal const string EarnedKey = "MP_TreeEarned";
        internal const string LevelKey = "MP_TreeLevel";

        /// <summary>
        /// The first int of every request and state package. Handle and OnState drop a package
        /// whose first int differs. Notice packages do not carry it.
        /// </summary>
        private const int StateVersion = 1;
        /// <summary>
        /// Names, hosts and notice arguments are cut to this many characters wherever they are read
        /// or stored.
        /// </summary>
        private const int MaxName = 40;
        /// <summary>
        /// Node keys read from packages, the player file and the save file are cut to this length
        /// before they are looked up.
        /// </summary>
        private const int MaxKeyLength = 16;
        private const int MaxLevel = 100;
        /// <summary>
        /// Each boss down raises the level ceiling by this much, starting one tier up. With no boss
        /// down the ceiling is (0+1)*4 = 4, and with all seven down it is 32.
        /// </summary>
        private const int LevelsPerTier = 4;
        /// <summary>
        /// OnState discards a whole state package that claims more keys than this, instead of
        /// reading part of it.
        /// </summary>
        private const int MaxNodesInPackage = 64;
        /// <summary>
        /// Window (seconds of Time.time) and MaxPerWindow together let each sender have at most 12
        /// handled messages in a 10-second window.
        /// </summary>
        private const float Window = 10f;
        private const int MaxPerWindow = 12;
        /// <summary>
        /// AskEvery is the client's delay between state requests. StateStale is how long the client
        /// keeps nodes without hearing from the server before it drops them.
        /// </summary>
        private const float AskEvery = 5f;
        private const float StateStale = 30f;

        /// <summary>
        /// Shared config values. Each one is read only through a property or local that clamps it
        /// and falls back to a default while the value is null.
        /// </summary>
        internal static Synced<bool> Enabled;
        internal static Synced<int> PointsPerLevel;
        internal static Synced<int> SkillTotalPerLevel;
        internal static Synced<int> PointsPerMilestone;
        internal static Synced<int> MaxPoints;
        internal static Synced<int> RespecCost;
        internal static Synced<int> RespecCooldownMinutes;

        // How much the whole tree counts for. Every bought gain is multiplied by this,
        // from 0 (everything bought is switched off) up to 2.
        internal static Synced<float> Strength;

        /// <summary>
        /// The save file the records belong to. EnsureLoaded reloads only when the world's path
        /// differs from this, and Save does nothing while it is null.
        /// </summary>
        private static string _path;
        /// <summary>
        /// Server side: one Record per character id, filled from the save file and from first
        /// visits.
        /// </summary>
        private static readonly Dictionary<long, Record> Records = new Dictionary<long, Record>();
        /// <summary>
        /// The fixed node table and its lookup by key, filled once by Build and only read after
        /// that.
        /// </summary>
        private static readonly List<Node> Nodes = new List<Node>();
        private static readonly Dictionary<string, Node> ByKey =
            new Dictionary<string, Node>(StringComparer.Ordinal);                      // Node by key
        private static readonly string[] Branches = { "ein", "vei", "smi", "far", "tho" };

        /// <summary>
        /// Per-sender rate-limit state for Allow: when the current window opened and how many
        /// messages arrived in it.
        /// </summary>
        private static readonly Dictionary<long, float> WindowStart = new Dictionary<long, float>();
        private static readonly Dictionary<long, int> WindowCount = new Dictionary<long, int>();

        /// <summary>
        /// Client side: the keys the server last said this character owns. Only OnState fills it,
        /// and ClearClient empties it.
        /// </summary>
        private static readonly HashSet<string> Active = new HashSet<string>(StringComparer.Ordinal); // keys owned here
        /// <summary>
        /// The summed bonus from Recalculate. Gain returns it unless the Great Tree is active.
        /// </summary>
        private static Bonus _bonus;
        private static int _points;
        private static int _spent;
        private static int _level;
        private static int _milestones;
        /// <summary>
        /// Local Unix second at which a respec becomes possible, worked out in OnState from the
        /// server's relative seconds.
        /// </summary>
        private static long _respecReady;
        /// <summary>
        /// Time.time when the last state arrived, or 0 if none has arrived since the last clear.
        /// Tick uses it for the stale check.
        /// </summary>
        private static float _stateAt;
        /// <summary>
        /// Time.time before which Tick will not ask again. It is set to 0 when the local player
        /// changes, so a new character asks at once.
        /// </summary>
        private static float _askAt;
        /// <summary>
        /// Set after the first tick failure, so the error is logged only once.
        /// </summary>
        private static bool _tickFailed;
        /// <summary>
        /// Bumped whenever the client copy changes or is cleared, so views can compare it with the
        /// value they last drew.
        /// </summary>
        private static int _viewVersion;
        /// <summary>
        /// The local player the client copy belongs to. When Player.m_localPlayer changes, Tick
        /// clears the copy so one character never shows another's nodes.
        /// </summary>
        private static Player _mirrored;

        internal static bool On => Enabled != null && Enabled.Value;

        // This is what everything reads. Under the Great Tree it is the Great Tree's gain,
        // not the tree's, so no other code has to ask which one is running.
        internal static Bonus Gain => GreatTree.Active ? GreatTree.Gain : _bonus;
        internal static int Points => _points;
        internal static int Spent => _spent;
        /// <summary>
        /// Never negative, even if the server's spent figure is above its earned one.
        /// </summary>
        internal static int Available => Mathf.Max(0, _points - _spent);
        internal static int Level => _level;
        internal static int Milestones => _milestones;
        internal static int ViewVersion => _viewVersion;
        internal static IEnumerable<string> BranchKeys => Branches;

        /// <summary>
        /// Each of these four properties clamps the synced value and falls back to a default while
        /// it is null. For example, MaxPoints 500 reads as 200, and no config reads as 20.
        /// </summary>
        internal static int Cap => MaxPoints == null ? 20 : Mathf.Clamp(MaxPoints.Value, 0, 200);
        internal static int RespecPrice => RespecCost == null ? 1 : Mathf.Clamp(RespecCost.Value, 0, 50);
        internal static int RespecWait => RespecCooldownMinutes == null
            ? 10 : Mathf.Clamp(RespecCooldownMinutes.Value, 0, 1440);
        internal static float Power => Strength == null ? 1f : Mathf.Clamp(Strength.Value, 0f, 2f);

        /// <summary>
        /// Reads the client copy only, so it is false until a state package has arrived.
        /// </summary>
        internal static bool Has(string key) => key != null && Active.Contains(key);
        /// <summary>
        /// Builds the table on first use. Returns null for a null key or for any key that is not in
        /// the table.
        /// </summary>
        internal static Node Of(string key)
        {
            Build();
            return key != null && ByKey.TryGetValue(key, out Node node) ? node : null;
        }

        /// <summary>
        /// Returns a new list in table order, which for each branch runs from tier 1 up to tier 5.
        /// </summary>
        internal static List<Node> InBranch(string branch)
        {
            Build();
            List<Node> owned = new List<Node>();
            foreach (Node node in Nodes)
            {
                if (node.Branch == branch)
                {
                    owned.Add(node);
                }
            }

            return owned;
        }
        /// <summary>
        /// Counts down against the local clock from the time OnState set, and reads 0 once that
        /// time has passed.
        /// </summary>
        internal static long RespecSecondsLeft()
        {
            long now = Now();
            return _respecReady <= now ? 0 : _respecReady - now;
        }
        /// <summary>
        /// Whole seconds since 1970 in UTC. RespecAt is stored in this clock so a respec wait
        /// carries over a restart.
        /// </summary>
        private static long Now() => (long)(DateTime.UtcNow
            - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;

        /// <summary>
        /// One buyable step: Key is the branch plus the tier, Cost is in points, and Gain is its
        /// unscaled bonus.
        /// </summary>
        internal sealed class Node
        {
            public string Key = "";
            public string Branch = "";
            public int Tier;
            public int Cost;
            public Bonus Gain;
        }

        /// <summary>
        /// Reads the private m_skillData table of Skills. The field ref can be null, and SkillTotal
        /// checks for that before calling it.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<Skills, Dictionary<Skills.SkillType, Skills.Skill>> SkillData =
            SafeAccess.FieldRef<Skills, Dictionary<Skills.SkillType, Skills.Skill>>("m_skillData");

        /// <summary>
        /// Fills 25 nodes, five per branch. Tiers 1–4 cost 1 point and tier 5 costs 2, so a full
        /// branch costs 6 and the whole tree 30, which is more than the default Cap of 20. The
        /// early return makes repeated calls cheap.
        /// </summary>
        private static void Build()
        {
            if (Nodes.Count > 0)
            {
                return;
            }

            Add("ein", 1, 1, new Bonus { DamageDealt = 0.03f });
            Add("ein", 2, 1, new Bonus { DamageTaken = 0.03f });
            Add("ein", 3, 1, new Bonus { Health = 5f });
            Add("ein", 4, 1, new Bonus { Stamina = 5f });
            Add("ein", 5, 2, new Bonus { DamageDealt = 0.06f, Health = 10f });

            Add("vei", 1, 1, new Bonus { SkillGain = 0.04f });
            Add("vei", 2, 1, new Bonus { CreatureLoot = 0.05f });
            Add("vei", 3, 1, new Bonus { PickupRange = 0.15f });
            Add("vei", 4, 1, new Bonus { RunSpeed = 0.03f });
            Add("vei", 5, 2, new Bonus { CreatureLoot = 0.10f, SkillGain = 0.06f });

            Add("smi", 1, 1, new Bonus { BuildRange = 0.10f });
            Add("smi", 2, 1, new Bonus { Comfort = 1 });
            Add("smi", 3, 1, new Bonus { Eitr = 5f });
            Add("smi", 4, 1, new Bonus { EitrRegen = 0.04f });
            Add("smi", 5, 2, new Bonus { BuildRange = 0.15f, Eitr = 5f, EitrRegen = 0.04f });

            Add("far", 1, 1, new Bonus { Carry = 8f });
            Add("far", 2, 1, new Bonus { StaminaCost = 0.03f });
            Add("far", 3, 1, new Bonus { RunSpeed = 0.03f });
            Add("far", 4, 1, new Bonus { Stamina = 5f });
            Add("far", 5, 2, new Bonus { Carry = 12f, StaminaRegen = 0.05f });

            Add("tho", 1, 1, new Bonus { HealthRegen = 0.05f });
            Add("tho", 2, 1, new Bonus { Health = 5f });
            Add("tho", 3, 1, new Bonus { DamageTaken = 0.02f });
            Add("tho", 4, 1, new Bonus { StaminaCost = 0.03f });
            Add("tho", 5, 2, new Bonus { HealthRegen = 0.10f, DamageTaken = 0.03f });
        }

        /// <summary>
        /// The key is the branch plus the tier in invariant digits, for example "smi" and 4 give
        /// "smi4". ByKey is indexed, not Add-ed, so a repeated key replaces the lookup entry.
        /// </summary>
        private static void Add(string branch, int tier, int cost, Bonus gain)
        {
            Node node = new Node { Key = branch + tier.ToString(CultureInfo.InvariantCulture), Branch = branch, Tier = tier, Cost = cost, Gain = gain };
            Nodes.Add(node);
            ByKey[node.Key] = node;
        }

        // The tier above in the same branch, or nothing for the first node.
        internal static string Parent(Node node)
        {
            // For example, "far3" has the parent "far2", and any tier 1 or a null node has none.
            return node == null || node.Tier <= 1 ? null : node.Branch + (node.Tier - 1).ToString(CultureInfo.InvariantCulture);
        }

        // Whether this node could be bought now. Only the server's answer counts;
        // this is only what to show while waiting for one.
        internal static bool Unlockable(string key)
        {
            // Points are not checked here, only ownership and the parent, both against the client
            // copy.
            Node node = Of(key);
            if (node == null || Active.Contains(node.Key))
            {
                return false;
            }

            string parent = Parent(node);
            return parent == null || Active.Contains(parent);
        }

        // ----- server: state this machine is authoritative for -----
        internal static void RegisterRpcs()
        {
            // Without a router there is nothing to register with, so the tree stays silent for the
            // session.
            ZRoutedRpc router = ZRoutedRpc.instance;
            if (router == null)
            {
                return;
            }

            // Each name is registered on its own, so one failure leaves the other four working.
            Register(router, RequestRpc, OnRequest);
            Register(router, SpendRpc, OnSpend);
            Register(router, RespecRpc, OnRespec);
            Register(router, StateRpc, OnState);
            Register(router, NoticeRpc, OnNotice);
        }

        private static void Register(ZRoutedRpc router, string name, Action<long, ZPackage> handler)
        {
            try { router.Register(name, handler); }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Could not set up the " + name + " message, so the upgrade tree"
                    + " will not answer this session. The rest of CysaRa is set up. " + ex.Message);
            }
        }

        // A new world. The file path is remembered, so without clearing it the old
        // world's records would stay loaded for this one.
        internal static void Reset()
        {
            // The rate-limit windows are cleared as well, so uids from the last session start
            // fresh.
            Records.Clear();
            WindowStart.Clear();
            WindowCount.Clear();
            _path = null;
            ClearClient();
        }

        /// <summary>
        /// Clearing also re-applies player tuning, so the removed bonuses stop at once instead of
        /// at the next state package.
        /// </summary>
        private static void ClearClient()
        {
            Active.Clear();
            _bonus = default;
            _points = _spent = _level = _milestones = 0;
            _respecReady = 0;
            _stateAt = 0f;
            _viewVersion++;
            Tuning.ApplyToPlayer(Player.m_localPlayer);
        }

        internal static void TickFailed(Exception ex)
        {
            if (!_tickFailed)
            {
                _tickFailed = true;
                Plugin.Log.LogError("The upgrade tree tripped up on its tick. The rest keep going. " + ex);
            }
        }

        internal static void Tick()
        {
            // Nothing runs outside a network session.
            if (ZNet.instance == null)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            if (player != _mirrored)
            {
                _mirrored = player;
                ClearClient();
                _askAt = 0f;
            }

            // The tree is off here, or the Great Tree replaces it.
            if (!On || GreatTree.On)
            {
                // Somewhere that is not on keeps none of it: a single player who switches
                // the tree off should not arrive in a friend's world still holding it.
                if (Active.Count > 0 || _points > 0)
                {
                    ClearClient();
                }
                return;
            }

            if (player == null)
            {
                return;
            }

            // The clear happens only after at least one state has arrived and the server has then
            // gone quiet for more than 30 seconds.
            if (_stateAt > 0f && Time.time - _stateAt > StateStale && Active.Count > 0)
            {
                ClearClient();
            }

            // HeavyTurn.Take is asked only once the wait is over. If it says no, _askAt stays
            // where it was, so the next tick tries again.
            if (Time.time < _askAt || !HeavyTurn.Take())
            {
                return;
            }

            _askAt = Time.time + AskEvery;
            Ask();
        }

        private static void Ask()
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null)
            {
                return;
            }

            // Package layout: version, skill total, saved node list. Handle reads it in the same
            // order.
            ZPackage pkg = new ZPackage();
            pkg.Write(StateVersion);
            pkg.Write(SkillTotal(player));
            pkg.Write(SavedNodes(player));
            SendToServer(RequestRpc, pkg);
        }

        internal static void SendSpend(string key)
        {
            if (!Guard())
            {
                return;
            }

            ZPackage pkg = new ZPackage();
            pkg.Write(StateVersion);
            // A null key is sent as "", which the server refuses with tree_no_node.
            pkg.Write(key ?? "");
            SendToServer(SpendRpc, pkg);
        }

        internal static void SendRespec()
        {
            if (!Guard())
            {
                return;
            }

            ZPackage pkg = new ZPackage();
            pkg.Write(StateVersion);
            SendToServer(RespecRpc, pkg);
        }

        /// <summary>
        /// On refusal the player is told why, and nothing is sent.
        /// </summary>
        private static bool Guard()
        {
            if (ZNet.instance == null || Player.m_localPlayer == null)
            {
                Tell(Loc.T("tree_not_connected"));
                return false;
            }

            if (!On)
            {
                Tell(Loc.T("tree_off"));
                return false;
            }

            return true;
        }

        private static void SendToServer(string rpc, ZPackage pkg)
        {
            if (ZNet.instance == null)
            {
                return;
            }

            // A host is its own server, so the request goes straight to Handle under its own uid.
            // The package is rebuilt from its bytes so reading starts at the front.
            if (ZNet.instance.IsServer())
            {
                Handle(ZNet.GetUID(), rpc, new ZPackage(pkg.GetArray()));
                return;
            }

            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server != null && ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, rpc, pkg);
            }
        }

        // The sum of the player's skill levels, each counted up to 100.
        internal static int SkillTotal(Player player)
        {
            // Returns 0 when there is no player, no skills or no field access.
            Skills skills = player != null ? player.GetSkills() : null;
            Dictionary<Skills.SkillType, Skills.Skill> data = skills != null && SkillData != null ? SkillData(skills) : null;
            if (data == null)
            {
                return 0;
            }

            float total = 0f;
            foreach (KeyValuePair<Skills.SkillType, Skills.Skill> pair in data)
            {
                if (pair.Value != null)
                {
                    // Each skill adds at most 100. For example, levels 35.6 and 20.7 add up to
                    // 56.3, which floors to 56, and the total stops at 20000.
                    total += Mathf.Clamp(pair.Value.m_level, 0f, 100f);
                }
            }
            return Mathf.Clamp(Mathf.FloorToInt(total), 0, 20000);
        }

        // What this player's file says they have bought, offered to the server alongside
        // the skill total. It is not trusted by the server and is only used on a
        // character's first visit.
        private static string SavedNodes(Player player)
        {
            // Returns "" when nothing is saved. The list is cut to 1088 characters, the same limit
            // Handle applies to what it reads.
            return player == null || player.m_customData == null
                ? ""
                : player.m_customData.TryGetValue(NodesKey, out string saved) ? Clip(saved, 1088) : "";
        }
        private static void OnRequest(long sender, ZPackage pkg) => Handle(sender, RequestRpc, pkg);
        private static void OnSpend(long sender, ZPackage pkg) => Handle(sender, SpendRpc, pkg);
        private static void OnRespec(long sender, ZPackage pkg) => Handle(sender, RespecRpc, pkg);
        /// <summary>
        /// The checks run in order: server only, a known peer or this machine, tree enabled, rate
        /// limit, identity, then the version and fields. Rate limiting comes before reading, so
        /// unreadable messages use up the window too.
        /// </summary>
        private static void Handle(long uid, string rpc, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || pkg == null)
            {
                return;
            }

            // A uid that is neither this machine nor a connected peer is dropped without a reply.
            if (uid != ZNet.GetUID() && ZNet.instance.GetPeer(uid) == null)
            {
                return;
            }

            if (!On || GreatTree.On)
            {
                return;
            }

            if (!Allow(uid))
            {
                return;
            }

            if (!Parties.Identify(uid, out long id, out string host, out string name))
            {
                return;
            }

            // Defaults for the fields a given message does not carry. Respec carries only the
            // version.
            string spend = "";
            int claimed = 0;
            string carried = "";
            try
            {
                // Version first, so a future revision is refused instead of misread.
                if (pkg.ReadInt() != StateVersion)
                {
                    return;
                }

                if (rpc == RequestRpc)
                {
                    claimed = pkg.ReadInt();
                    carried = Clip(pkg.ReadString(), 1088);
                }
                else if (rpc == SpendRpc)
                {
                    spend = Clip(pkg.ReadString(), MaxKeyLength);
                }
            }
            catch (Exception)
            {
                Warn(uid, "sent an upgrade tree message that could not be read");
                return;
            }

            // The records must be loaded for the current world before they are looked up.
            // Otherwise a first visit could create a record that the file already holds.
            EnsureLoaded();
            // carried and claimed matter only if no record exists yet. For a spend or respec they
            // stay empty and 0.
            Record record = RecordFor(id, name, host, carried, claimed);
            if (record == null)
            {
                return;
            }

            if (rpc == RequestRpc)
            {
                AcceptLevel(record, claimed);
            }
            else if (rpc == SpendRpc)
            {
                DoSpend(uid, record, spend);
            }
            else if (rpc == RespecRpc)
            {
                DoRespec(uid, record);
            }

            // Every handled message, even a refused one, gets the full state back, so the client
            // copy follows the server's after each exchange.
            Deliver(uid, StateRpc, BuildState(record));
        }

        private static bool Allow(long uid)
        {
            // A new sender, or one whose window has passed 10 seconds, opens a fresh window that
            // counts this message as 1.
            if (!WindowStart.TryGetValue(uid, out float opened) || Time.time - opened > Window)
            {
                WindowStart[uid] = Time.time;
                WindowCount[uid] = 1;
                return true;
            }

            // Refused messages still raise the count. For example, the 13th message at second 9 is
            // refused, and nothing more passes until a message after second 10 opens a new window.
            int count = (WindowCount.TryGetValue(uid, out int seen) ? seen : 0) + 1;
            WindowCount[uid] = count;
            return count <= MaxPerWindow;
        }

        // A record is made the first time this character plays, and from then on the
        // machine holds it and decides. The pack the character arrives with is only used
        // on their first visit.
        private static Record RecordFor(long id, string name, string host, string carried, int claimedTotal)
        {
            if (id == 0L)
            {
                // No character id means no claim on anything.
                return null;
            }

            if (Records.TryGetValue(id, out Record existing))
            {
                // Both sides must name a host and disagree for the claim to be refused. An empty
                // host on either side is let through.
                if (!string.IsNullOrEmpty(existing.Host) && !string.IsNullOrEmpty(host)
                    && !Parties.SameHost(existing.Host, host))
                {
                    Plugin.Log.LogWarning("Upgrade tree: a player on another account claimed character "
                        + id + ", so nothing was changed.");
                    return null;
                }

                if (string.IsNullOrEmpty(existing.Host) || (Parties.Unbound(existing.Host) && !Parties.Unbound(host)))
                {
                    // A record with no account, or an unbound one, is bound to the first
                    // real account that claims it.
                    existing.Host = host ?? "";
                }

                // The stored name follows the latest login, cut to MaxName.
                existing.Name = Clip(name, MaxName);
                return existing;
            }

            // A new record takes its level from the claimed skill total, then imports the carried
            // nodes against that level, and is saved at once.
            Record record = new Record { Id = id, Name = Clip(name, MaxName), Host = Clip(host, MaxName) };
            Records[id] = record;
            AcceptLevel(record, claimedTotal);

            // Anything the character brought with it is taken, as far as its earned points go.
            Import(record, carried);
            Save();
            return record;
        }

        // Keep only nodes that are really there, extend from the base, and stop at the
        // earned points.
        private static void Import(Record record, string carried)
        {
            // An empty list adds nothing.
            if (string.IsNullOrEmpty(carried))
            {
                return;
            }

            Build();
            int earned = Earned(record);
            // Keys are taken in the order listed, and a parent must already be in the record. So
            // "ein2,ein1" keeps only ein1, while "ein1,ein2" keeps both if the points allow.
            foreach (string part in carried.Split(','))
            {
                string key = Clip((part ?? "").Trim(), MaxKeyLength);
                Node node = Of(key);
                // Unknown keys and repeats are skipped. The count check stops the loop from adding
                // past the size of the table.
                if (node == null || record.Nodes.Contains(key) || record.Nodes.Count >= Nodes.Count)
                {
                    continue;
                }

                string parent = Parent(node);
                if (parent != null && !record.Nodes.Contains(parent))
                {
                    continue;
                }

                // Each node is kept only if its cost still fits into the earned points, so a list
                // that costs more than the character has earned is cut short.
                if (SpentBy(record) + node.Cost <= earned)
                {
                    record.Nodes.Add(key);
                }
            }

            Sort(record);

            if (record.Nodes.Count > 0)
            {
                Plugin.Log.LogInfo("Upgrade tree: character " + record.Id + " brought " + record.Nodes.Count
                    + " node(s) with it, within this world's rules.");
            }
        }

        private static void Sort(Record record)
        {
            // Ordinal order keeps the saved file and the state packages the same whatever order
            // the nodes were bought in.
            record.Nodes.Sort(StringComparer.Ordinal);
        }

        // A higher number from the player only counts when it lines up with what this
        // world allows: enough skill work for it, and no more than four levels past each
        // boss down.
        private static void AcceptLevel(Record record, int claimedTotal)
        {
            // Example: with 50 per level and a claimed total of 700, the skills give 14. With 2
            // bosses down, the bosses give (2+1)*4 = 12, so 12 is granted. The level only ever
            // rises here, and the file is saved only when it does.
            int perLevel = SkillTotalPerLevel == null ? 50 : Mathf.Clamp(SkillTotalPerLevel.Value, 1, 1000);
            int fromSkills = Mathf.Clamp(claimedTotal / perLevel, 0, MaxLevel);
            int fromBosses = Mathf.Clamp((BossesDown() + 1) * LevelsPerTier, 0, MaxLevel);
            int granted = Mathf.Min(fromSkills, fromBosses);
            if (granted > record.Level)
            {
                record.Level = granted;
                Save();
            }
        }

        // What a character gets to play with: the higher of the record's level and an
        // imported one, capped by the bosses down.
        private static int UsableLevel(Record record)
        {
            int fromBosses = Mathf.Clamp((BossesDown() + 1) * LevelsPerTier, 0, MaxLevel);
            // The level from TreeImport for this id can lift the record's level, but never past
            // the boss ceiling.
            return Mathf.Clamp(Mathf.Min(Mathf.Max(record.Level, TreeImport.Level(record.Id)), fromBosses), 0, MaxLevel);
        }

        // The world keys set when each boss falls.
        private static readonly string[] BossKeys =
        {
            "defeated_eikthyr", "defeated_gdking", "defeated_bonemass",
            "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader",
        };

        /// <summary>
        /// With no ZoneSystem the count is 0. A key whose lookup throws counts as not down, and the
        /// rest are still checked.
        /// </summary>
        private static int BossesDown()
        {
            if (ZoneSystem.instance == null)
            {
                return 0;
            }

            int down = 0;
            foreach (string key in BossKeys)
            {
                try { if (ZoneSystem.instance.GetGlobalKey(key)) { down++; } } catch (Exception) { }
            }

            return down;
        }

        private static int Earned(Record record)
        {
            // Example: usable level 12 at 1 point per level, plus 2 bosses at 1 each, plus an
            // import bonus of 0, gives 14. With 3 burned that is 11, then capped at Cap. Burned is
            // clamped to the total first, so the result is never below 0.
            int per = PointsPerLevel == null ? 1 : Mathf.Clamp(PointsPerLevel.Value, 0, 10);
            int milestone = PointsPerMilestone == null ? 1 : Mathf.Clamp(PointsPerMilestone.Value, 0, 10);
            int spendable = UsableLevel(record) * per + BossesDown() * milestone + TreeImport.Bonus(record.Id, milestone);
            return Mathf.Clamp(spendable - Mathf.Clamp(record.Burned, 0, spendable), 0, Cap);
        }

        /// <summary>
        /// Unknown keys add nothing, so a record is never charged for a node missing from the
        /// table.
        /// </summary>
        private static int SpentBy(Record record)
        {
            Build();
            int total = 0;
            foreach (string key in record.Nodes)
            {
                Node node = Of(key);
                if (node != null)
                {
                    total += node.Cost;
                }
            }

            return total;
        }

        private static void DoSpend(long uid, Record record, string key)
        {
            // The checks run in order: the node exists, it is not owned, its parent is owned, and
            // the points suffice. Each refusal sends its own notice and changes nothing.
            Node node = Of(key);
            if (node == null)
            {
                Notice(uid, "tree_no_node");
                return;
            }

            if (record.Nodes.Contains(node.Key))
            {
                Notice(uid, "tree_already");
                return;
            }

            string parent = Parent(node);
            if (parent != null && !record.Nodes.Contains(parent))
            {
                Notice(uid, "tree_locked");
                return;
            }

            // Available is worked out fresh from the world's current state. For example, earned 11
            // and spent 10 leave 1, so a tier-5 node costing 2 is refused.
            int available = Earned(record) - SpentBy(record);
            if (node.Cost > available)
            {
                Notice(uid, "tree_no_points");
                return;
            }

            record.Nodes.Add(node.Key);
            Sort(record);
            Save();
            Notice(uid, "tree_taken", NodeName(node));
            Plugin.Log.LogInfo("Upgrade tree: " + record.Name + " took " + node.Key + ".");
        }

        // Everything back to points. It burns points and has a wait, which is what stops
        // a character trading points with itself.
        private static void DoRespec(long uid, Record record)
        {
            // With nothing bought, a respec is refused before the cooldown is checked, and no
            // points are burned.
            if (record.Nodes.Count == 0)
            {
                Notice(uid, "tree_nothing_to_undo");
                return;
            }

            long now = Now();
            // A record that has never respecced has RespecAt 0, so it passes at once. After a
            // respec with a 10-minute wait, the next one is refused until 600 seconds later.
            long ready = record.RespecAt + RespecWait * 60L;
            if (now < ready)
            {
                Notice(uid, "tree_respec_wait", Minutes(ready - now));
                return;
            }

            record.Nodes.Clear();
            // The burned points come off Earned for good. The 1000 limit matches what Parse
            // accepts when it loads.
            record.Burned = Mathf.Clamp(record.Burned + RespecPrice, 0, 1000);
            record.RespecAt = now;
            Save();
            Notice(uid, "tree_respec_done", RespecPrice.ToString(CultureInfo.InvariantCulture));
            Plugin.Log.LogInfo("Upgrade tree: " + record.Name + " took every point back.");
        }

        /// <summary>
        /// Rounds up and shows at least 1. For example, 61 seconds shows as 2 and 5 seconds as 1.
        /// </summary>
        private static string Minutes(long seconds) => Mathf.Max(1, Mathf.CeilToInt(seconds / 60f))
            .ToString(CultureInfo.InvariantCulture);
        private static ZPackage BuildState(Record record)
        {
            int usable = UsableLevel(record);
            ZPackage pkg = new ZPackage();
            // The field order must match the reads in OnState. The fifth field is the boss count,
            // which the client reads as milestones.
            pkg.Write(StateVersion);
            pkg.Write(Earned(record));
            pkg.Write(SpentBy(record));
            pkg.Write(usable);
            pkg.Write(BossesDown());
            // Seconds until the next respec. This is negative once the wait has passed, and the
            // client treats anything below 0 as ready.
            pkg.Write(record.RespecAt + RespecWait * 60L - Now());
            pkg.Write(record.Nodes.Count);
            foreach (string key in record.Nodes)
            {
                pkg.Write(key);
            }

            return pkg;
        }

        private static void Notice(long uid, string key, params string[] args)
        {
            // Layout: the text key, the argument count, then the arguments. OnNotice drops any
            // notice with more than four arguments.
            ZPackage pkg = new ZPackage();
            pkg.Write(key);
            pkg.Write(args.Length);
            foreach (string arg in args)
            {
                pkg.Write(arg ?? "");
            }

            Deliver(uid, NoticeRpc, pkg);
        }

        // Sent to whoever the answer is about, and only them: one player's refused point
        // belongs to that player and should not appear in everyone else's chat.
        // Sent to this machine itself, it goes straight to the handler on a copy.
        private static void Deliver(long uid, string rpc, ZPackage pkg)
        {
            if (ZNet.instance == null) return;
            // The host's own answers skip the network and go to the handlers on a fresh copy of
            // the bytes, so they read from the start.
            if (uid == ZNet.GetUID())
            {
                ZPackage copy = new ZPackage(pkg.GetArray());
                if (rpc == StateRpc) OnState(uid, copy);
                else if (rpc == NoticeRpc) OnNotice(uid, copy);
                return;
            }

            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(uid, rpc, pkg);
        }

        private static void OnState(long sender, ZPackage pkg)
        {
            // Only the server's packages are accepted, so no other peer can set this client's
            // tree.
            if (ZNet.instance == null || pkg == null || !ConfigSync.FromServer(sender))
            {
                return;
            }

            List<string> keys = new List<string>();
            int earned, spent, level, milestones;
            long ready;
            // Everything is read into locals first. A bad version, a bad count or a read error
            // returns before any client state changes.
            try
            {
                if (pkg.ReadInt() != StateVersion)
                {
                    return;
                }

                // Each number is clamped to what this build allows, such as earned and spent at
                // most 200 and milestones at most the number of boss keys.
                earned = Mathf.Clamp(pkg.ReadInt(), 0, 200);
                spent = Mathf.Clamp(pkg.ReadInt(), 0, 200);
                level = Mathf.Clamp(pkg.ReadInt(), 0, MaxLevel);
                milestones = Mathf.Clamp(pkg.ReadInt(), 0, BossKeys.Length);
                ready = pkg.ReadLong();
                int count = pkg.ReadInt();
                if (count < 0 || count > MaxNodesInPackage)
                {
                    return;
                }

                for (int i = 0; i < count; i++)
                {
                    string key = Clip(pkg.ReadString(), MaxKeyLength);
                    // Unknown keys and repeats are dropped, so Active holds only real, distinct
                    // nodes.
                    if (Of(key) != null && !keys.Contains(key))
                    {
                        keys.Add(key);
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Could not read an upgrade tree update from the server: " + ex.Message);
                return;
            }

            Active.Clear();
            foreach (string key in keys)
            {
                Active.Add(key);
            }

            _points = earned;
            _spent = spent;
            _level = level;
            _milestones = milestones;
            // The server sends seconds left rather than a time, and this turns them into the local
            // clock. A negative value means ready now.
            _respecReady = Now() + Math.Max(0L, ready);
            _stateAt = Time.time;
            _viewVersion++;
            // Recalculate must follow the new Active set, and Mirror writes that same set into the
            // player file.
            Recalculate();
            Mirror();
        }

        private static void OnNotice(long sender, ZPackage pkg)
        {
            // As with state, only notices from the server are shown.
            if (ZNet.instance == null || pkg == null || !ConfigSync.FromServer(sender))
            {
                return;
            }

            string key;
            string[] args;
            try
            {
                key = pkg.ReadString();
                int count = pkg.ReadInt();
                if (count < 0 || count > 4)
                {
                    return;
                }

                args = new string[count];
                for (int i = 0; i < count; i++)
                {
                    args[i] = Clip(pkg.ReadString(), MaxName);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Could not read an upgrade tree message from the server: " + ex.Message);
                return;
            }

            // Only text this build knows. A newer server sending a key an older client
            // has never heard of would otherwise print the raw key.
            if (key == null || !key.StartsWith("tree_", StringComparison.Ordinal) || !Loc.Has("English", key))
            {
                return;
            }

            object[] formatArgs = args;
            Tell(Loc.T(key, formatArgs));
        }

        private static void Tell(string text)
        {
            ((Character)Player.m_localPlayer)?.Message(MessageHud.MessageType.Center, text);
            try
            {
                Console.instance?.Print(text);
            }
            catch (Exception)
            {
            }
        }

        // The state from the server is also written into the player file, where the
        // next first visit offers it to a server.
        private static void Mirror()
        {
            // Sorted keys, earned points and level go into the player's custom data. SavedNodes
            // reads the node list back for the next Ask.
            Player player = Player.m_localPlayer;
            if (player == null || player.m_customData == null)
            {
                return;
            }

            List<string> owned = new List<string>(Active);
            owned.Sort(StringComparer.Ordinal);
            player.m_customData[NodesKey] = string.Join(",", owned.ToArray());
            player.m_customData[EarnedKey] = _points.ToString(CultureInfo.InvariantCulture);
            player.m_customData[LevelKey] = _level.ToString(CultureInfo.InvariantCulture);
        }

        private static void Recalculate()
        {
            Build();
            Bonus total = new Bonus();
            // Every gain is scaled by Power except Comfort, which is a whole number and is added
            // unscaled.
            float power = Power;
            foreach (string key in Active)
            {
                Node node = Of(key);
                if (node == null)
                {
                    continue;
                }

                total.Health += node.Gain.Health * power;
                total.Stamina += node.Gain.Stamina * power;
                total.Eitr += node.Gain.Eitr * power;
                total.HealthRegen += node.Gain.HealthRegen * power;
                total.EitrRegen += node.Gain.EitrRegen * power;
                total.StaminaRegen += node.Gain.StaminaRegen * power;
                total.StaminaCost += node.Gain.StaminaCost * power;
                total.Carry += node.Gain.Carry * power;
                total.DamageDealt += node.Gain.DamageDealt * power;
                total.DamageTaken += node.Gain.DamageTaken * power;
                total.SkillGain += node.Gain.SkillGain * power;
                total.CreatureLoot += node.Gain.CreatureLoot * power;
                total.PickupRange += node.Gain.PickupRange * power;
                total.BuildRange += node.Gain.BuildRange * power;
                total.RunSpeed += node.Gain.RunSpeed * power;
                total.Comfort += node.Gain.Comfort;
            }

            // The caps apply to the sums. For example, Health from ein3, ein5 and tho2 is 20 at
            // power 1, but at power 2 it would be 40 and is held to 30. DamageDealt from ein1 and
            // ein5 is 0.09, or 0.18 at power 2, held to 0.15.
            total.Health = Mathf.Clamp(total.Health, 0f, 30f);
            total.Stamina = Mathf.Clamp(total.Stamina, 0f, 20f);
            total.Eitr = Mathf.Clamp(total.Eitr, 0f, 15f);
            total.HealthRegen = Mathf.Clamp(total.HealthRegen, 0f, 0.25f);
            total.EitrRegen = Mathf.Clamp(total.EitrRegen, 0f, 0.15f);
            total.StaminaRegen = Mathf.Clamp(total.StaminaRegen, 0f, 0.15f);
            total.StaminaCost = Mathf.Clamp(total.StaminaCost, 0f, 0.10f);
            total.Carry = Mathf.Clamp(total.Carry, 0f, 30f);
            total.DamageDealt = Mathf.Clamp(total.DamageDealt, 0f, 0.15f);
            total.DamageTaken = Mathf.Clamp(total.DamageTaken, 0f, 0.10f);
            total.SkillGain = Mathf.Clamp(total.SkillGain, 0f, 0.15f);
            total.CreatureLoot = Mathf.Clamp(total.CreatureLoot, 0f, 0.20f);
            total.PickupRange = Mathf.Clamp(total.PickupRange, 0f, 0.25f);
            total.BuildRange = Mathf.Clamp(total.BuildRange, 0f, 0.25f);
            total.RunSpeed = Mathf.Clamp(total.RunSpeed, 0f, 0.08f);
            total.Comfort = Mathf.Clamp(total.Comfort, 0, 1);
            _bonus = total;
            // Tuning is re-applied so the new bonus reaches the player now instead of on some
            // later change.
            Tuning.ApplyToPlayer(Player.m_localPlayer);
        }

        internal static string BranchName(string branch) => Loc.T("tree_branch_" + branch);
        internal static string BranchBlurb(string branch) => Loc.T("tree_blurb_" + branch);
        internal static string NodeName(Node node) => node == null ? "" : Loc.T("tree_node_" + node.Key);

        // What a node gives, for the prospectus. Read from the node itself so the
        // numbers shown are what the server will actually add up.
        internal static string NodeText(Node node)
        {
            if (node == null)
            {
                return "";
            }

            List<string> parts = new List<string>();
            // Each node is shown scaled by Power but not capped like the totals. So at power 2,
            // ein5's 0.06 damage shows as 12.
            float scale = Power;

            Percent(parts, "tree_gain_damage", node.Gain.DamageDealt * scale);
            Percent(parts, "tree_gain_armour", node.Gain.DamageTaken * scale);
            Flat(parts, "tree_gain_health", node.Gain.Health * scale);
            Flat(parts, "tree_gain_stamina", node.Gain.Stamina * scale);
            Flat(parts, "tree_gain_eitr", node.Gain.Eitr * scale);
            Percent(parts, "tree_gain_healthregen", node.Gain.HealthRegen * scale);
            Percent(parts, "tree_gain_eitrregen", node.Gain.EitrRegen * scale);
            Percent(parts, "tree_gain_staminaregen", node.Gain.StaminaRegen * scale);
            Percent(parts, "tree_gain_staminacost", node.Gain.StaminaCost * scale);
            Flat(parts, "tree_gain_carry", node.Gain.Carry * scale);
            Percent(parts, "tree_gain_skill", node.Gain.SkillGain * scale);
            Percent(parts, "tree_gain_loot", node.Gain.CreatureLoot * scale);
            Percent(parts, "tree_gain_pickup", node.Gain.PickupRange * scale);
            Percent(parts, "tree_gain_build", node.Gain.BuildRange * scale);
            Percent(parts, "tree_gain_run", node.Gain.RunSpeed * scale);
            if (node.Gain.Comfort > 0)
            {
                parts.Add(Loc.T("tree_gain_comfort", node.Gain.Comfort.ToString(CultureInfo.InvariantCulture)));
            }

            return string.Join(", ", parts.ToArray());
        }

        private static void Percent(List<string> parts, string key, float value)
        {
            // Fractions are shown as whole percents, for example 0.03 as 3. Values of 0.0001 or
            // less are left out, so a zero Power shows an empty text.
            if (value > 0.0001f)
            {
                parts.Add(Loc.T(key, Mathf.RoundToInt(value * 100f)
                    .ToString(CultureInfo.InvariantCulture)));
            }
        }

        private static void Flat(List<string> parts, string key, float value)
        {
            if (value > 0.0001f)
            {
                // Flat amounts are rounded to whole numbers, for example 12.5 carry shows as 12,
                // since Unity rounds halves to even.
                parts.Add(Loc.T(key, Mathf.RoundToInt(value).ToString(CultureInfo.InvariantCulture)));
            }
        }

        internal static string GuideTitle() => GreatTree.On
            ? Loc.T("t21_guide_title")
            : Loc.T("tree_guide_title");

        // Test use: clears what the server remembers for one character, as if that
        // character had never been on this server.
        internal static bool ForgetForTest(long id)
        {
            // Returns true only when a record was removed, and saves only in that case.
            EnsureLoaded();
            if (!Records.Remove(id))
            {
                return false;
            }

            Save();
            return true;
        }

        // Test use: what is in the saved record for one character, or nothing if it
        // has no nodes.
        internal static List<string> OldNodes(long id)
        {
            EnsureLoaded();
            // Returns a copy, so the caller cannot change the stored record through it.
            return Records.TryGetValue(id, out Record record) && record.Nodes.Count > 0
                ? new List<string>(record.Nodes)
                : null;
        }

        internal static string GuideText()
        {
            if (!On)
            {
                return "";
            }

            // Under the Great Tree the bonuses are fixed and there is nothing to buy,
            // so the page talks about the Great Tree instead.
            if (GreatTree.On)
            {
                return GreatTree.GuideText();
            }

            StringBuilder sb = new StringBuilder();
            sb.Append(Loc.T("tree_guide_body", KeyText(), Cap.ToString(CultureInfo.InvariantCulture)));

            // These clamps and defaults repeat the ones in AcceptLevel and Earned, so the guide
            // shows the numbers the server uses.
            int perLevel = SkillTotalPerLevel == null ? 50 : Mathf.Clamp(SkillTotalPerLevel.Value, 1, 1000);
            int per = PointsPerLevel == null ? 1 : Mathf.Clamp(PointsPerLevel.Value, 0, 10);
            int milestone = PointsPerMilestone == null ? 1 : Mathf.Clamp(PointsPerMilestone.Value, 0, 10);
            sb.Append("\n\n").Append(Loc.T("tree_guide_points",
                perLevel.ToString(CultureInfo.InvariantCulture), per.ToString(CultureInfo.InvariantCulture),
                milestone.ToString(CultureInfo.InvariantCulture)));
            sb.Append("\n\n").Append(Loc.T("tree_guide_respec", RespecPrice.ToString(CultureInfo.InvariantCulture),
                RespecWait.ToString(CultureInfo.InvariantCulture)));
            return sb.ToString();
        }

        internal static string KeyText()
        {
            // When the key is unset or bound to None, the guide shows a "no key" text instead of a
            // key name.
            return Plugin.UpgradeTreeKey == null || Plugin.UpgradeTreeKey.Value.MainKey == KeyCode.None
                ? Loc.T("tree_no_key")
                : Plugin.UpgradeTreeKey.Value.ToString();
        }

        internal static void FromRadial() => UpgradeTreePanel.Open();
        internal static string RadialLabel() => Loc.T("tree_radial");

        private static void Warn(long uid, string what)
        {
            Plugin.Log.LogWarning("Upgrade tree: peer " + uid + " " + what + ".");
        }

        private static string Clip(string text, int max)
        {
            // Null becomes "", and longer text is cut to max characters. Every string read from
            // outside passes through here.
            if (text == null)
            {
                return "";
            }

            return text.Length <= max ? text : text.Substring(0, max);
        }

        private static string PathFor()
        {
            World world = ZNet.World;
            if (world == null)
            {
                return null;
            }

            try
            {
                // A local world keeps its records beside its .db. For example, "Home.db" gives
                // "Home.cysara-tree.json".
                if (world.m_fileSource == FileHelpers.FileSource.Local)
                {
                    string dbPath = world.GetDBPath();
                    if (!string.IsNullOrEmpty(dbPath) && dbPath.EndsWith(".db", StringComparison.OrdinalIgnoreCase))
                    {
                        // Lives and dies with the world it belongs to.
                        return dbPath.Substring(0, dbPath.Length - 3) + ".cysara-tree.json";
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Upgrade tree: no world save path, using the config folder: " + ex.Message);
            }

            // Otherwise the file goes in the config folder under the world's name, with anything
            // but letters, digits, '-' and '_' turned into '_'. For example, "My World!" gives
            // "cysara-tree-My_World_.json".
            StringBuilder safe = new StringBuilder();
            string name = world.m_name ?? "world";
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                safe.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
            }

            return Path.Combine(BepInEx.Paths.ConfigPath, "cysara-tree-" + safe + ".json");
        }

        private static void EnsureLoaded()
        {
            // Only a server holds records. Clients return at once.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            string path = PathFor();
            // The file is read once per world. Later calls are no-ops until the world's path
            // changes.
            if (path == null || path == _path)
            {
                return;
            }

            // _path is set before reading, so the next Save writes to it even when the read fails.
            // The .unreadable copy keeps the old contents.
            _path = path;
            Records.Clear();
            try
            {
                if (File.Exists(path))
                {
                    Parse(File.ReadAllText(path, Encoding.UTF8));
                    Plugin.Log.LogInfo("Upgrade tree: loaded " + Records.Count + " character record(s) from " + path + ".");
                }
            }
            catch (Exception ex)
            {
                Records.Clear();
                try
                {
                    File.Copy(path, path + ".unreadable", true);
                }
                catch (Exception)
                {
                }

                Plugin.Log.LogWarning("Upgrade tree: could not read " + path + ", so the world starts with no"
                    + " records. A copy was kept beside it as .unreadable. " + ex.Message);
            }
        }

        private static void Save()
        {
            if (_path == null)
            {
                return;
            }

            // Everything is written to a .tmp file first and then swapped in, so a failed write
            // leaves the previous save in place.
            string tmp = _path + ".tmp";
            try
            {
                File.WriteAllText(tmp, ToJson(), new UTF8Encoding(false));
                if (File.Exists(_path))
                {
                    try
                    {
                        File.Replace(tmp, _path, null);
                    }
                    catch (Exception)
                    {
                        // If Replace fails, the old file is deleted and the new one moved in. A
                        // failure here is logged, and the records stay in memory.
                        File.Delete(_path);
                        File.Move(tmp, _path);
                    }
                }
                else
                {
                    File.Move(tmp, _path);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Upgrade tree: could not save " + _path + ": " + ex.Message);
            }
        }

        private static string ToJson()
        {
            StringBuilder sb = new StringBuilder();
            // Numbers are written as quoted strings, and records come out in dictionary order.
            sb.Append("{\n  \"characters\": [");
            bool first = true;
            foreach (KeyValuePair<long, Record> pair in Records)
            {
                Record record = pair.Value;
                sb.Append(first ? "" : ",");
                sb.Append("\n    {\"id\": \"").Append(record.Id.ToString(CultureInfo.InvariantCulture)).Append("\", \"name\": ");
                Quote(sb, record.Name);
                sb.Append(", \"host\": ");
                Quote(sb, record.Host);
                sb.Append(", \"level\": \"").Append(record.Level.ToString(CultureInfo.InvariantCulture));
                sb.Append("\", \"burned\": \"").Append(record.Burned.ToString(CultureInfo.InvariantCulture));
                sb.Append("\", \"respec\": \"").Append(record.RespecAt.ToString(CultureInfo.InvariantCulture)).Append("\", \"nodes\": [");
                for (int i = 0; i < record.Nodes.Count; i++)
                {
                    sb.Append(i > 0 ? ", " : "");
                    Quote(sb, record.Nodes[i]);
                }

                sb.Append("]}");
                first = false;
            }

            sb.Append("\n  ]\n}\n");
            return sb.ToString();
        }

        private static void Quote(StringBuilder sb, string text)
        {
            sb.Append('"');
            string value = text ?? "";
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c == '"' || c == '\\')
                {
                    sb.Append('\\').Append(c);
                }
                else if (c < ' ')
                {
                    sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                }
                else
                {
                    sb.Append(c);
                }
            }

            sb.Append('"');
        }

        private static void Parse(string json)
        {
            int pos = 0;
            object root = Parties.ReadJson(json, ref pos);
            // A file without a "characters" list loads no records.
            if (!(root is Dictionary<string, object> map) || !map.TryGetValue("characters", out object list)
                || !(list is List<object> items))
            {
                return;
            }

            Build();
            foreach (object item in items)
            {
                if (!(item is Dictionary<string, object> obj))
                {
                    continue;
                }

                long id = Parties.JsonLong(obj, "id");
                // Entries with id 0 are skipped, and so are repeats of an id already loaded, so
                // the first entry for an id wins.
                if (id == 0 || Records.ContainsKey(id))
                {
                    continue;
                }

                // Level and burned are clamped to the same limits the game uses. Unknown or
                // repeated node keys are dropped when the list is read.
                Record record = new Record { Id = id, Name = Clip(Parties.JsonString(obj, "name"), MaxName),
                    Host = Clip(Parties.JsonString(obj, "host"), MaxName),
                    Level = Mathf.Clamp((int)Parties.JsonLong(obj, "level"), 0, MaxLevel),
                    Burned = Mathf.Clamp((int)Parties.JsonLong(obj, "burned"), 0, 1000),
                    RespecAt = Parties.JsonLong(obj, "respec") };
                if (obj.TryGetValue("nodes", out object nodes) && nodes is List<object> nodeList)
                {
                    foreach (object raw in nodeList)
                    {
                        string key = Clip(raw as string, MaxKeyLength);
                        if (Of(key) != null && !record.Nodes.Contains(key))
                        {
                            record.Nodes.Add(key);
                        }
                    }
                }

                Sort(record);
                Records[id] = record;
            }
        }

        /// <summary>
        /// Server-side truth for one character. Level is the highest granted level, Burned is the
        /// points lost to respecs, and RespecAt is the Unix second of the last respec.
        /// </summary>
        private sealed class Record
        {
            public long Id;
            public string Host = "";
            public string Name = "";
            public readonly List<string> Nodes = new List<string>();
            public int Level;
            public int Burned;
            public long RespecAt;
        }

        /// <summary>
        /// Most fields are fractions, where 0.03 is shown as 3%. Health, Stamina, Eitr and Carry
        /// are flat amounts, and Comfort is a whole step.
        /// </summary>
        internal struct Bonus
        {
            public float Health;
            public float Stamina;
            public float Eitr;
            public float HealthRegen;
            public float EitrRegen;
            public float StaminaRegen;
            public float StaminaCost;
            public float Carry;
            public float DamageDealt;
            public float DamageTaken;
            public float SkillGain;
            public float CreatureLoot;
            public float PickupRange;
            public float BuildRange;
            public float RunSpeed;
            public int Comfort;
        }

        internal static IList<string> ImportBosses => BossKeys;
        /// <summary>
        /// The level once every boss is down: (7+1)*4 = 32.
        /// </summary>
        internal static int ImportFullLevel => Mathf.Clamp((BossKeys.Length + 1) * LevelsPerTier, 0, MaxLevel);

        /// <summary>
        /// Returns false when there is no ZoneSystem, for an empty key, or when the lookup throws.
        /// </summary>
        internal static bool WorldHas(string key)
        {
            if (ZoneSystem.instance == null || string.IsNullOrEmpty(key))
            {
                return false;
            }

            try { return ZoneSystem.instance.GetGlobalKey(key); }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Works out, without changing anything, how many more spendable points the character would
        /// have with importLevel and bonus applied. Example: level 8, import 20, 2 bosses (ceiling
        /// 12), 1 point per level and milestone, 1 burned. Now is 8+2-1 = 9, with the import 12+2-1
        /// = 13, so the gain is 4.
        /// </summary>
        internal static int ImportGain(long id, int importLevel, int bonus)
        {
            // Only a server holds records, so a client gets 0.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return 0;
            }

            EnsureLoaded();
            Records.TryGetValue(id, out Record record);
            int was = record != null ? record.Level : 0;
            int spent = record != null ? record.Burned : 0;
            int perLevel = PointsPerLevel == null ? 1 : Mathf.Clamp(PointsPerLevel.Value, 0, 10);
            int perMilestone = PointsPerMilestone == null ? 1 : Mathf.Clamp(PointsPerMilestone.Value, 0, 10);
            int bossCap = Mathf.Clamp((BossesDown() + 1) * LevelsPerTier, 0, MaxLevel);
            int fromBosses = BossesDown() * perMilestone;
            int current = Mathf.Min(was, bossCap) * perLevel + fromBosses;
            int proposed = Mathf.Min(Mathf.Max(was, importLevel), bossCap) * perLevel
                + fromBosses + Mathf.Max(0, bonus);
            int nowTotal = Mathf.Clamp(current - Mathf.Clamp(spent, 0, current), 0, Cap);
            int wouldBe = Mathf.Clamp(proposed - Mathf.Clamp(spent, 0, proposed), 0, Cap);
            return Mathf.Max(0, wouldBe - nowTotal);
        }

        // When points from a character import are taken back and a character has spent
        // more than it now earns, every node it bought is returned.
        internal static void Refit(long id)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            EnsureLoaded();
            // With no record or no nodes there is nothing to return.
            if (!Records.TryGetValue(id, out Record record) || record.Nodes.Count == 0)
            {
                return;
            }

            // Nodes stay while what they cost still fits what the character earns.
            if (SpentBy(record) <= Earned(record))
            {
                return;
            }

            int refunded = record.Nodes.Count;
            // Every node is cleared, not only the ones over the limit.
            record.Nodes.Clear();
            // Nothing is burned: the player did not ask to have anything taken away.
            Save();
            Plugin.Log.LogInfo("Upgrade tree: character " + id + " got " + refunded + " node(s) back for free"
                + " because points from a character import were taken back.");
        }
    }
}
