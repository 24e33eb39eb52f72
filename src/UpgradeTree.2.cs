/*
 * Runs a five-branch upgrade tree split between server and client. The client asks for its state
 * every few seconds, sending its skill total and the picks saved on the player. The server checks
 * the sender, the message rate and the version, then updates that character's Record. It replies
 * with a state package holding earned and spent points, level, bosses, respec wait and nodes. The
 * client replaces Active with those nodes, rebuilds a clamped Bonus and mirrors the picks onto the
 * player. Records live in one JSON file per world, loaded by EnsureLoaded and rewritten by Save
 * after each change.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace CysaRa.Content
{
    // A small skill tree that a character spends points on as it goes. It stands aside while the Great Tree is on.
    //
    // Points are earned from two places: every few skill levels, and a number for each boss the world has beaten. The level that counts is capped by how many bosses are down, and the total is capped by the server's settings.
    //
    // Spent nodes and the tally are kept per character by the server, in a file beside the world save, and mirrored onto the player for the client. The server works the points out from its own record rather than believing the client, so a changed client cannot claim more than the host allows. Where the file cannot be written the tree lasts only for as long as the server is up.
    //
    // Every handler checks the sender, numbers off the wire are checked before they are used, and failures are logged rather than thrown.
    internal static class UpgradeTree
    {
        /// <summary>
        /// Message names shared by sender and receiver; both ends must register and send the same
        /// strings for a message to arrive.
        /// </summary>
        internal const string RequestRpc = "CysaRa_TreeRequest";
        internal const string SpendRpc = "CysaRa_TreeSpend";
        internal const string RespecRpc = "CysaRa_TreeRespec";
        internal const string StateRpc = "CysaRa_TreeState";
        internal const string NoticeRpc = "CysaRa_TreeNotice";

        // Where this is mirrored on the player, so other mod features can read what has been spent without reaching in here.
        internal const string NodesKey = "MP_TreeNodes";
        /// <summary>
        /// Holds the client's point total as a plain invariant-culture number, written by Mirror
        /// next to the node list.
        /// </summary>
        internal const string EarnedKey = "MP_TreeEarned";
        internal const string LevelKey = "MP_TreeLevel";

        /// <summary>
        /// Leads every request, spend, respec and state package; a package with any other first int
        /// is dropped unread on both ends.
        /// </summary>
        private const int StateVersion = 1;
        /// <summary>
        /// Longest name, host or notice argument kept, in characters, after Clip.
        /// </summary>
        private const int MaxName = 40;
        /// <summary>
        /// Longest node key read off the wire or from the file; real keys are four characters, such
        /// as "ein1".
        /// </summary>
        private const int MaxKeyLength = 16;
        /// <summary>
        /// Ceiling on any level, whether from skills, bosses, the file or the state package.
        /// </summary>
        private const int MaxLevel = 100;
        /// <summary>
        /// Levels allowed per boss step: with b bosses down the level may reach (b + 1) * 4, so 0
        /// bosses allow 4 and all 7 allow 32.
        /// </summary>
        private const int LevelsPerTier = 4;
        /// <summary>
        /// Most node keys read from one state package; Ask and Handle also size the carried list
        /// from it as 17 * 64 = 1088 characters, a key plus its comma each.
        /// </summary>
        private const int MaxNodesInPackage = 64;

        /// <summary>
        /// Length in seconds of a peer's rate window in Allow; Build also uses it for node amounts,
        /// where Window / 2f is 5 and Window is 10.
        /// </summary>
        private const float Window = 10f;
        private const int MaxPerWindow = 12;
        /// <summary>
        /// Seconds between client requests in Tick.
        /// </summary>
        private const float AskEvery = 5f;
        /// <summary>
        /// Seconds without a state package before the client drops what it holds.
        /// </summary>
        private const float StateStale = 30f;

        /// <summary>
        /// Server settings read through Value; the numeric ones are clamped wherever they are read,
        /// and a null setting falls back to a fixed default.
        /// </summary>
        internal static Synced<bool> Enabled;
        internal static Synced<int> PointsPerLevel;
        internal static Synced<int> SkillTotalPerLevel;
        internal static Synced<int> PointsPerMilestone;
        internal static Synced<int> MaxPoints;
        internal static Synced<int> RespecCost;
        internal static Synced<int> RespecCooldownMinutes;
        internal static Synced<float> Strength;

        /// <summary>
        /// Reaches the private skill table on Skills; SkillTotal checks it for null and returns 0
        /// when it is missing.
        /// </summary>
        private static readonly AccessTools.FieldRef<Skills, Dictionary<Skills.SkillType, Skills.Skill>> SkillData =
            SafeAccess.FieldRef<Skills, Dictionary<Skills.SkillType, Skills.Skill>>("m_skillData");
        /// <summary>
        /// Nodes keeps Build's order and ByKey looks nodes up by key; both are filled once, on the
        /// first Build call.
        /// </summary>
        private static readonly List<Node> Nodes = new List<Node>();
        private static readonly Dictionary<string, Node> ByKey = new Dictionary<string, Node>(StringComparer.Ordinal);
        private static readonly string[] Branches = { "ein", "vei", "smi", "far", "tho" };

        private static string _path;
        /// <summary>
        /// Server records by character id, filled from the file and by RecordFor; the two window
        /// maps are keyed by peer uid and feed Allow.
        /// </summary>
        private static readonly Dictionary<long, Record> Records = new Dictionary<long, Record>();
        private static readonly Dictionary<long, float> WindowStart = new Dictionary<long, float>();
        private static readonly Dictionary<long, int> WindowCount = new Dictionary<long, int>();

        internal static bool On => Enabled != null && Enabled.Value;

        // What is spent, applied directly. Read again on every calculation.
        private static readonly HashSet<string> Active = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Client copies of the last state package, set by OnState and zeroed by ClearClient.
        /// </summary>
        private static Bonus _bonus;
        private static int _points;
        private static int _spent;
        private static int _level;
        private static int _milestones;
        /// <summary>
        /// Unix seconds at which the respec wait ends, worked out on this machine from the seconds
        /// left that the server sent.
        /// </summary>
        private static long _respecReady;
        /// <summary>
        /// Time.time of the last accepted state package, and Time.time of the next ask.
        /// </summary>
        private static float _stateAt;
        private static float _askAt;
        /// <summary>
        /// Bumped on every state change or clear, so anything comparing ViewVersion sees that the
        /// tree changed.
        /// </summary>
        private static int _viewVersion;
        /// <summary>
        /// The local player the client state belongs to; a different player object makes Tick clear
        /// everything and ask at once.
        /// </summary>
        private static Player _mirrored;

        /// <summary>
        /// While the Great Tree is active this hands out its bonus instead of the one built here.
        /// </summary>
        internal static Bonus Gain => GreatTree.Active ? GreatTree.Gain : _bonus;
        internal static int Points => _points;
        internal static int Spent => _spent;
        /// <summary>
        /// Never below zero, even when the server reports more spent than earned.
        /// </summary>
        internal static int Available => Mathf.Max(0, _points - _spent);
        internal static int Level => _level;
        internal static int Milestones => _milestones;
        internal static int ViewVersion => _viewVersion;

        internal static IEnumerable<string> BranchKeys => Branches;

        // The cap on points a character can hold, clamped down rather than up so a bad config value cannot open up more than a server set.
        internal static int Cap => MaxPoints == null ? 20 : Mathf.Clamp(MaxPoints.Value, 0, 200);
        /// <summary>
        /// Points taken away for good by a respec, 0 to 50, 1 by default; the wait is in minutes, 0
        /// to 1440, 10 by default.
        /// </summary>
        internal static int RespecPrice => RespecCost == null ? 1 : Mathf.Clamp(RespecCost.Value, 0, 50);
        internal static int RespecWait => RespecCooldownMinutes == null ? 10 : Mathf.Clamp(RespecCooldownMinutes.Value, 0, 1440);

        // How much of each upgrade is worth. Scales the whole of one character's tree up or down.
        internal static float Power => Strength == null ? 1f : Mathf.Clamp(Strength.Value, 0f, 2f);

        /// <summary>
        /// Reads only the client's Active set, so it answers for the local character after a state
        /// package has arrived.
        /// </summary>
        internal static bool Has(string key)
        {
            return key != null && Active.Contains(key);
        }

        /// <summary>
        /// Builds the tree on first use; an unknown or null key gives null.
        /// </summary>
        internal static Node Of(string key)
        {
            Build();
            Node node;
            return key != null && ByKey.TryGetValue(key, out node) ? node : null;
        }

        /// <summary>
        /// Returns a new list in Build order, so tiers come out from 1 to 5.
        /// </summary>
        internal static List<Node> InBranch(string branch)
        {
            Build();
            List<Node> list = new List<Node>();
            foreach (Node node in Nodes)
            {
                if (node.Branch == branch)
                {
                    list.Add(node);
                }
            }
            return list;
        }

        /// <summary>
        /// Measured against this machine's clock; the server sent seconds left rather than a time,
        /// so a clock that differs between machines does not shift the wait.
        /// </summary>
        internal static long RespecSecondsLeft()
        {
            long now = Now();
            return _respecReady <= now ? 0 : _respecReady - now;
        }

        /// <summary>
        /// Whole seconds since 1970 in UTC, the unit used for RespecAt and the respec wait.
        /// </summary>
        private static long Now()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        // The tree. Five branches of five nodes each; the last node of a branch costs two points and gives more than the others. Each tier needs the one before it.
        private static void Build()
        {
            // Nodes already filled means the tree is built; Add would otherwise put every node in
            // twice.
            if (Nodes.Count > 0)
            {
                return;
            }
            // Window is 10, so Window / 2f gives 5 and Window gives 10 of the flat stat.
            Add("ein", 1, 1, new Bonus { DamageDealt = 0.03f });
            Add("ein", 2, 1, new Bonus { DamageTaken = 0.03f });
            Add("ein", 3, 1, new Bonus { Health = Window / 2f });
            Add("ein", 4, 1, new Bonus { Stamina = Window / 2f });
            Add("ein", 5, 2, new Bonus { DamageDealt = 0.06f, Health = Window });

            Add("vei", 1, 1, new Bonus { SkillGain = 0.04f });
            Add("vei", 2, 1, new Bonus { CreatureLoot = 0.05f });
            Add("vei", 3, 1, new Bonus { PickupRange = 0.15f });
            Add("vei", 4, 1, new Bonus { RunSpeed = 0.03f });
            Add("vei", 5, 2, new Bonus { CreatureLoot = 0.1f, SkillGain = 0.06f });

            Add("smi", 1, 1, new Bonus { BuildRange = 0.1f });
            Add("smi", 2, 1, new Bonus { Comfort = 1 });
            Add("smi", 3, 1, new Bonus { Eitr = Window / 2f });
            Add("smi", 4, 1, new Bonus { EitrRegen = 0.04f });
            Add("smi", 5, 2, new Bonus { BuildRange = 0.15f, Eitr = Window / 2f, EitrRegen = 0.04f });

            Add("far", 1, 1, new Bonus { Carry = 8f });
            Add("far", 2, 1, new Bonus { StaminaCost = 0.03f });
            Add("far", 3, 1, new Bonus { RunSpeed = 0.03f });
            Add("far", 4, 1, new Bonus { Stamina = Window / 2f });
            Add("far", 5, 2, new Bonus { Carry = 12f, StaminaRegen = 0.05f });

            Add("tho", 1, 1, new Bonus { HealthRegen = 0.05f });
            Add("tho", 2, 1, new Bonus { Health = Window / 2f });
            Add("tho", 3, 1, new Bonus { DamageTaken = 0.02f });
            Add("tho", 4, 1, new Bonus { StaminaCost = 0.03f });
            Add("tho", 5, 2, new Bonus { HealthRegen = 0.1f, DamageTaken = 0.03f });
        }

        /// <summary>
        /// The key is the branch plus the tier in invariant digits, so "ein" tier 3 becomes "ein3";
        /// ByKey keeps the last node added under a key.
        /// </summary>
        private static void Add(string branch, int tier, int cost, Bonus gain)
        {
            Node node = new Node { Key = branch + tier.ToString(CultureInfo.InvariantCulture), Branch = branch, Tier = tier, Cost = cost, Gain = gain };
            Nodes.Add(node);
            ByKey[node.Key] = node;
        }

        /// <summary>
        /// Strips the tier and puts back one less, so "ein3" gives "ein2"; tier 1 has no parent and
        /// gives null.
        /// </summary>
        internal static string Parent(Node node)
        {
            return node == null || node.Tier <= 1 ? null : node.Branch + (node.Tier - 1).ToString(CultureInfo.InvariantCulture);
        }

        // Whether a node is not yet taken and the one before it in its branch is.
        internal static bool Unlockable(string key)
        {
            // Checks the client's Active set, not the server record, so it shows what the last
            // state package allows.
            Node node = Of(key);
            if (node == null || Active.Contains(node.Key))
            {
                return false;
            }
            string parent = Parent(node);
            return parent == null || Active.Contains(parent);
        }

        // Server side bookkeeping

        // Registers the tree's messages with the router.
        internal static void RegisterRpcs()
        {
            // With no router yet nothing is registered, and the tree's messages go unanswered
            // until this is called again.
            ZRoutedRpc router = ZRoutedRpc.instance;
            if (router == null)
            {
                return;
            }
            Register(router, RequestRpc, OnRequest);
            Register(router, SpendRpc, OnSpend);
            Register(router, RespecRpc, OnRespec);
            Register(router, StateRpc, OnState);
            Register(router, NoticeRpc, OnNotice);
        }

        /// <summary>
        /// Each registration is wrapped alone, so one failing name is logged and the others still
        /// register.
        /// </summary>
        private static void Register(ZRoutedRpc router, string name, Action<long, ZPackage> handler)
        {
            try
            {
                router.Register(name, handler);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Could not set up the " + name + " message, so the upgrade tree will not answer this session. The rest of CysaRa is set up. " + ex.Message);
            }
        }

        // Forgets what has been decided, so a test starts from nothing.
        internal static void Reset()
        {
            // Clearing _path makes the next EnsureLoaded read the file again rather than keep the
            // cleared Records.
            Records.Clear();
            WindowStart.Clear();
            WindowCount.Clear();
            _path = null;
            ClearClient();
        }

        /// <summary>
        /// Zeroes every client value and reapplies tuning to the local player, so a dropped tree
        /// stops giving its bonus at once.
        /// </summary>
        private static void ClearClient()
        {
            Active.Clear();
            _bonus = default(Bonus);
            _points = 0;
            _spent = 0;
            _level = 0;
            _milestones = 0;
            _respecReady = 0;
            _stateAt = 0f;
            _viewVersion++;
            Tuning.ApplyToPlayer(Player.m_localPlayer);
        }

        /// <summary>
        /// Logs only the first failure; nothing here sets _tickFailed back, so later failures are
        /// quiet.
        /// </summary>
        internal static void TickFailed(Exception ex)
        {
            if (!_tickFailed)
            {
                _tickFailed = true;
                Plugin.Log.LogError("The upgrade tree tripped up on its tick. The rest keep going. " + ex);
            }
        }

        private static bool _tickFailed;

        /// <summary>
        /// Order: follow a change of local player, drop state when the tree is off or the Great
        /// Tree is on, drop stale state, then ask on a five second beat.
        /// </summary>
        internal static void Tick()
        {
            if (ZNet.instance == null)
            {
                return;
            }
            Player player = Player.m_localPlayer;
            if (player != _mirrored)
            {
                _mirrored = player;
                ClearClient();
                // Zero means the next Tick with a player asks at once.
                _askAt = 0f;
            }

            if (!On || GreatTree.On)
            {
                // It does not run with the Great Tree on, so whatever it held is dropped.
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
            // A clean client state if nothing has been heard for a while, then a fresh ask every few seconds.
            if (_stateAt > 0f && Time.time - _stateAt > StateStale && Active.Count > 0)
            {
                ClearClient();
            }
            if (Time.time < _askAt)
            {
                return;
            }
            // The next ask is set before sending, so a send that fails still waits five seconds
            // before trying again.
            _askAt = Time.time + AskEvery;
            Ask();
        }

        // Asks the server where this character stands, sending its skill total and the nodes saved on the player. The host decides the level from it.
        private static void Ask()
        {
            // Package layout is version, skill total, saved nodes; Handle reads RequestRpc in that
            // order.
            Player player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null)
            {
                return;
            }
            ZPackage pkg = new ZPackage();
            pkg.Write(StateVersion);
            pkg.Write(SkillTotal(player));
            pkg.Write(SavedNodes(player));
            SendToServer(RequestRpc, pkg);
        }

        /// <summary>
        /// Sends only the key; the server decides whether it can be taken and answers with a notice
        /// and a fresh state.
        /// </summary>
        internal static void SendSpend(string key)
        {
            if (!Guard())
            {
                return;
            }
            // A null key goes as an empty string, which the server treats as an unknown node.
            ZPackage pkg = new ZPackage();
            pkg.Write(StateVersion);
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
        /// Stops a send when not connected or with the tree off, and tells the player why.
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

        // Sends a message to the server peer.
        private static void SendToServer(string rpc, ZPackage pkg)
        {
            if (ZNet.instance == null)
            {
                return;
            }
            if (ZNet.instance.IsServer())
            {
                // The host is both ends, so it handles its own copy.
                Handle(ZNet.GetUID(), rpc, new ZPackage(pkg.GetArray()));
                return;
            }
            // Without a server peer or router the message is dropped quietly; the next ask in Tick
            // tries again.
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server == null || ZRoutedRpc.instance == null)
            {
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, rpc, new object[] { pkg });
        }

        // Reading

        internal static int SkillTotal(Player player)
        {
            // Each skill counts between 0 and 100, the sum is floored and held to 20000; skills at
            // 25.7 and 40.5 give 66.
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
                    total += Mathf.Clamp(pair.Value.m_level, 0f, 100f);
                }
            }
            return Mathf.Clamp(Mathf.FloorToInt(total), 0, 100 * 200);
        }

        /// <summary>
        /// Returns the comma list Mirror wrote earlier, clipped to 1088 characters, or an empty
        /// string if there is none.
        /// </summary>
        private static string SavedNodes(Player player)
        {
            if (player == null || player.m_customData == null)
            {
                return "";
            }
            string text;
            return player.m_customData.TryGetValue(NodesKey, out text) ? Clip(text, (MaxKeyLength + 1) * MaxNodesInPackage) : "";
        }

        // Server side message handling

        private static void OnRequest(long sender, ZPackage pkg)
        {
            Handle(sender, RequestRpc, pkg);
        }

        private static void OnSpend(long sender, ZPackage pkg)
        {
            Handle(sender, SpendRpc, pkg);
        }

        private static void OnRespec(long sender, ZPackage pkg)
        {
            Handle(sender, RespecRpc, pkg);
        }

        /// <summary>
        /// Checks run in order: server only, a known peer or the host itself, tree on, rate, then
        /// identity; any failure drops the message without reply.
        /// </summary>
        private static void Handle(long uid, string rpc, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || pkg == null)
            {
                return;
            }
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
            long id;
            string name;
            string host;
            // Turns the peer into a character id, name and host; a peer it cannot name is ignored.
            if (!Parties.Identify(uid, out id, out name, out host))
            {
                return;
            }

            // Defaults stay for messages that do not carry them, so a spend or respec for a
            // character not yet seen creates its record at level 0 with nothing imported.
            int skillTotal = 0;
            string carried = "";
            string key = "";
            try
            {
                if (pkg.ReadInt() != StateVersion)
                {
                    return;
                }
                // The version is read first for every message; only a request carries a skill
                // total and node list, and only a spend carries a key.
                if (rpc == RequestRpc)
                {
                    skillTotal = pkg.ReadInt();
                    carried = Clip(pkg.ReadString(), (MaxKeyLength + 1) * MaxNodesInPackage);
                }
                else if (rpc == SpendRpc)
                {
                    key = Clip(pkg.ReadString(), MaxKeyLength);
                }
            }
            catch (Exception)
            {
                Warn(uid, "sent an upgrade tree message that could not be read");
                return;
            }

            // Loads or reloads the file for the current world before any record is touched.
            EnsureLoaded();
            Record record = RecordFor(id, name, host, carried, skillTotal);
            if (record == null)
            {
                return;
            }

            // A request only raises the level; the reply below still carries the whole state.
            if (rpc == RequestRpc)
            {
                AcceptLevel(record, skillTotal);
            }
            else if (rpc == SpendRpc)
            {
                DoSpend(uid, record, key);
            }
            else if (rpc == RespecRpc)
            {
                DoRespec(uid, record);
            }
            // The state is sent after every handled message, refused or not, so a client that
            // guessed wrong is corrected straight away.
            Deliver(uid, StateRpc, BuildState(record));
        }

        // Answers at most a dozen messages per peer in any ten seconds.
        private static bool Allow(long uid)
        {
            // A new or expired window restarts the count at 1; within a window the 13th message
            // and any after it are refused until ten seconds have passed.
            float start;
            if (!WindowStart.TryGetValue(uid, out start) || Time.time - start > Window)
            {
                WindowStart[uid] = Time.time;
                WindowCount[uid] = 1;
                return true;
            }
            int count;
            int countNow = (WindowCount.TryGetValue(uid, out count) ? count : 0) + 1;
            WindowCount[uid] = countNow;
            return countNow <= MaxPerWindow;
        }

        /// <summary>
        /// Id 0 means no character and gives no record.
        /// </summary>
        private static Record RecordFor(long id, string name, string host, string carried, int claimedTotal)
        {
            if (id == 0)
            {
                return null;
            }
            Record record;
            if (Records.TryGetValue(id, out record))
            {
                // A known character claimed from a different host is refused, but only when both
                // hosts are known.
                if (!string.IsNullOrEmpty(record.Host) && !string.IsNullOrEmpty(host) && !Parties.SameHost(record.Host, host))
                {
                    Plugin.Log.LogWarning("Upgrade tree: a player on another account claimed character " + id + ", so nothing was changed.");
                    return null;
                }
                // && binds tighter than ||: the host is set when none is stored, or when the
                // stored one counts as unbound to Parties and the new one does not.
                if (string.IsNullOrEmpty(record.Host) || Parties.Unbound(record.Host) && !Parties.Unbound(host))
                {
                    record.Host = host ?? "";
                }
                // The name is refreshed each time, so a renamed character shows its new name in
                // logs and the file.
                record.Name = Clip(name, MaxName);
                return record;
            }
            // A new record takes its level from the claimed total before Import, so Import's point
            // budget already counts that level.
            record = new Record { Id = id, Name = Clip(name, MaxName), Host = Clip(host, MaxName) };
            Records[id] = record;
            AcceptLevel(record, claimedTotal);
            Import(record, carried);
            Save();
            return record;
        }

        // Brings in the nodes a character carried across on the player, keeping only known nodes whose parent came too and only as many as its points in this world cover, and logs the count it brought. Called once per character, when it is first seen here.
        private static void Import(Record record, string carried)
        {
            if (string.IsNullOrEmpty(carried))
            {
                return;
            }
            // Works through the list in its order, so a child is kept only if its parent appeared
            // earlier; Mirror's ordinal sort puts "ein1" before "ein2", which keeps whole branches
            // intact.
            Build();
            int earned = Earned(record);
            foreach (string raw in carried.Split(','))
            {
                string key = Clip((raw ?? "").Trim(), MaxKeyLength);
                Node node = Of(key);
                // Skips unknown keys, repeats, and anything once the record holds as many keys as
                // the tree has nodes.
                if (node == null || record.Nodes.Contains(key) || record.Nodes.Count >= Nodes.Count)
                {
                    continue;
                }
                string parent = Parent(node);
                if (parent != null && !record.Nodes.Contains(parent))
                {
                    continue;
                }
                // Each node is kept only while the running spend stays within earned; with 3
                // earned, ein1 and ein2 fit and ein3 is dropped.
                if (SpentBy(record) + node.Cost <= earned)
                {
                    record.Nodes.Add(key);
                }
            }
            Sort(record);
            if (record.Nodes.Count > 0)
            {
                Plugin.Log.LogInfo("Upgrade tree: character " + record.Id + " brought " + record.Nodes.Count + " node(s) with it, within this world's rules.");
            }
        }

        /// <summary>
        /// Ordinal order keeps the file and the state package the same for the same picks.
        /// </summary>
        private static void Sort(Record record)
        {
            record.Nodes.Sort(StringComparer.Ordinal);
        }

        // The level is the character's skill total divided into levels, capped at a few levels per boss this world has beaten, and never taken back.
        private static void AcceptLevel(Record record, int claimedTotal)
        {
            // Example: a skill total of 430 at 50 per level gives 8; one boss down allows (1 + 1)
            // * 4 = 8, so 8 is kept if it is above the stored level.
            int per = SkillTotalPerLevel != null ? Mathf.Clamp(SkillTotalPerLevel.Value, 1, 1000) : 50;
            int fromSkills = Mathf.Clamp(claimedTotal / per, 0, MaxLevel);
            int fromBosses = Mathf.Clamp((BossesDown() + 1) * LevelsPerTier, 0, MaxLevel);
            int allowed = Mathf.Min(fromSkills, fromBosses);
            // Only raises the level, so a lower total later, or a claim that outruns the bosses,
            // never lowers it.
            if (allowed > record.Level)
            {
                record.Level = allowed;
                Save();
            }
        }

        // The level that counts: the higher of the stored and the imported level, held down to what the bosses this world has beaten allow.
        private static int UsableLevel(Record record)
        {
            // The imported level is looked up on each call, so a change to it shows at the next
            // state reply without rewriting the record.
            int reachable = Mathf.Clamp((BossesDown() + 1) * LevelsPerTier, 0, MaxLevel);
            return Mathf.Clamp(Mathf.Min(Mathf.Max(record.Level, TreeImport.Level(record.Id)), reachable), 0, MaxLevel);
        }

        // The bosses this world has beaten, as the game's own global keys say.
        private static readonly string[] BossKeys =
        {
            "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader"
        };

        /// <summary>
        /// Counts the seven keys one by one; a key that throws counts as not beaten, so the result
        /// is 0 to 7.
        /// </summary>
        private static int BossesDown()
        {
            if (ZoneSystem.instance == null)
            {
                return 0;
            }
            int count = 0;
            foreach (string key in BossKeys)
            {
                try
                {
                    if (ZoneSystem.instance.GetGlobalKey(key))
                    {
                        count++;
                    }
                }
                catch (Exception)
                {
                }
            }
            return count;
        }

        /// <summary>
        /// Example: usable level 8 at 1 point, 2 bosses at 1 point, no import bonus and 1 burned
        /// gives 8 + 2 - 1 = 9, then held to the cap.
        /// </summary>
        private static int Earned(Record record)
        {
            int per = PointsPerLevel != null ? Mathf.Clamp(PointsPerLevel.Value, 0, 10) : 1;
            int bossPer = PointsPerMilestone != null ? Mathf.Clamp(PointsPerMilestone.Value, 0, 10) : 1;
            int raw = UsableLevel(record) * per + BossesDown() * bossPer + TreeImport.Bonus(record.Id, bossPer);
            // Burned is held within raw first, so it can bring the total to zero but never below,
            // whatever it has grown to.
            return Mathf.Clamp(raw - Mathf.Clamp(record.Burned, 0, raw), 0, Cap);
        }

        /// <summary>
        /// Sums the cost of each stored key, skipping any key the tree does not know.
        /// </summary>
        private static int SpentBy(Record record)
        {
            Build();
            int cost = 0;
            foreach (string key in record.Nodes)
            {
                Node node = Of(key);
                if (node != null)
                {
                    cost += node.Cost;
                }
            }
            return cost;
        }

        /// <summary>
        /// Checks in order: known node, not yet taken, parent taken, enough points; each refusal
        /// sends its own notice and changes nothing.
        /// </summary>
        private static void DoSpend(long uid, Record record, string key)
        {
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
            // Example: 5 earned, 4 spent and a two-point node gives 2 > 1, so it is refused.
            if (node.Cost > Earned(record) - SpentBy(record))
            {
                Notice(uid, "tree_no_points");
                return;
            }
            record.Nodes.Add(node.Key);
            Sort(record);
            Save();
            Notice(uid, "tree_taken", Loc.T("tree_node_" + node.Key));
            Plugin.Log.LogInfo("Upgrade tree: " + record.Name + " took " + node.Key + ".");
        }

        private static void DoRespec(long uid, Record record)
        {
            // A respec with nothing spent is refused before the wait is checked, so it starts no
            // wait and burns nothing.
            if (record.Nodes.Count == 0)
            {
                Notice(uid, "tree_nothing_to_undo");
                return;
            }
            long now = Now();
            // RespecAt starts at 0, so the first respec is never held back.
            long ready = record.RespecAt + RespecWait * 60L;
            if (now < ready)
            {
                Notice(uid, "tree_respec_wait", Minutes(ready - now));
                return;
            }

            // Clearing and charging happen together, on the server, after the wait was checked.
            record.Nodes.Clear();
            // Burned stays down for good, so each respec lowers Earned by the price from then on;
            // it is held to 1000.
            record.Burned = Mathf.Clamp(record.Burned + RespecPrice, 0, 1000);
            record.RespecAt = now;
            Save();
            Notice(uid, "tree_respec_done", RespecPrice.ToString(CultureInfo.InvariantCulture));
            Plugin.Log.LogInfo("Upgrade tree: " + record.Name + " took every point back.");
        }

        /// <summary>
        /// Rounds up with a floor of one minute: 61 seconds shows as 2 and 5 seconds as 1.
        /// </summary>
        private static string Minutes(long seconds)
        {
            return Mathf.Max(1, Mathf.CeilToInt(seconds / 60f)).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Fields must stay in the order OnState reads them: version, earned, spent, level, bosses,
        /// respec seconds left, node count, keys.
        /// </summary>
        private static ZPackage BuildState(Record record)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(StateVersion);
            pkg.Write(Earned(record));
            pkg.Write(SpentBy(record));
            pkg.Write(UsableLevel(record));
            pkg.Write(BossesDown());
            // Seconds until the next respec is allowed, negative once the wait has passed; OnState
            // treats anything below zero as no wait.
            pkg.Write(record.RespecAt + RespecWait * 60L - Now());
            pkg.Write(record.Nodes.Count);
            foreach (string key in record.Nodes)
            {
                pkg.Write(key);
            }
            return pkg;
        }

        /// <summary>
        /// Layout is key, argument count, arguments; OnNotice drops a package with more than four.
        /// </summary>
        private static void Notice(long uid, string key, params string[] args)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(key);
            pkg.Write(args.Length);
            foreach (string arg in args)
            {
                pkg.Write(arg ?? "");
            }
            Deliver(uid, NoticeRpc, pkg);
        }

        /// <summary>
        /// Replies to any other peer go through the router; with no router the reply is dropped.
        /// </summary>
        private static void Deliver(long uid, string rpc, ZPackage pkg)
        {
            if (ZNet.instance == null)
            {
                return;
            }
            if (uid == ZNet.GetUID())
            {
                // Standing at the server it is both ends, and the peer is not in its own list, so handle it here rather than routing to oneself.
                ZPackage copy = new ZPackage(pkg.GetArray());
                if (rpc == StateRpc)
                {
                    OnState(uid, copy);
                }
                else if (rpc == NoticeRpc)
                {
                    OnNotice(uid, copy);
                }
                return;
            }
            if (ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(uid, rpc, new object[] { pkg });
            }
        }

        // Client side

        private static void OnState(long sender, ZPackage pkg)
        {
            // Only a package from the server is accepted, so another peer cannot push a state to
            // this client.
            if (ZNet.instance == null || pkg == null || !ConfigSync.FromServer(sender))
            {
                return;
            }
            List<string> nodes = new List<string>();
            int earned;
            int spent;
            int level;
            int milestones;
            long ready;
            try
            {
                if (pkg.ReadInt() != StateVersion)
                {
                    return;
                }
                // Every number is clamped to what the server could have sent; 200 matches the
                // ceiling on Cap.
                earned = Mathf.Clamp(pkg.ReadInt(), 0, 200);
                spent = Mathf.Clamp(pkg.ReadInt(), 0, 200);
                level = Mathf.Clamp(pkg.ReadInt(), 0, MaxLevel);
                milestones = Mathf.Clamp(pkg.ReadInt(), 0, BossKeys.Length);
                ready = pkg.ReadLong();
                int count = pkg.ReadInt();
                // A count outside 0 to 64 drops the whole package before any key is read.
                if (count < 0 || count > MaxNodesInPackage)
                {
                    return;
                }
                for (int i = 0; i < count; i++)
                {
                    string key = Clip(pkg.ReadString(), MaxKeyLength);
                    // Unknown and repeated keys are dropped while reading, so Active only ever
                    // holds real nodes.
                    if (Of(key) != null && !nodes.Contains(key))
                    {
                        nodes.Add(key);
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Could not read an upgrade tree update from the server: " + ex.Message);
                return;
            }

            // Active is replaced only after the whole package was read, so a broken package leaves
            // the old state in place.
            Active.Clear();
            foreach (string key in nodes)
            {
                Active.Add(key);
            }
            _points = earned;
            _spent = spent;
            _level = level;
            _milestones = milestones;
            _respecReady = Now() + Math.Max(0L, ready);
            _stateAt = Time.time;
            _viewVersion++;
            // Rebuilds the bonus before mirroring, so the stats and the saved picks reflect the
            // same state.
            Recalculate();
            Mirror();
        }

        private static void OnNotice(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || pkg == null || !ConfigSync.FromServer(sender))
            {
                return;
            }
            string key;
            string[] args;
            try
            {
                // Up to four arguments, each clipped to 40 characters before it is shown.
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
            // Only the keys this mod writes here are accepted, so the server cannot get an arbitrary string in through this path.
            if (key == null || !key.StartsWith("tree_", StringComparison.Ordinal) || !Loc.Has("English", key))
            {
                return;
            }
            Tell(Loc.T(key, args));
        }

        private static void Tell(string text)
        {
            // Shows the text in the middle of the screen and prints it to the console when there
            // is one; a console failure is ignored.
            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, text, 0, null);
            }
            try
            {
                Console.instance?.Print(text);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Writes nodes, earned and level into the player's custom data, where Ask reads the nodes
        /// back on the next request.
        /// </summary>
        private static void Mirror()
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.m_customData == null)
            {
                return;
            }
            // Sorted so identical picks always produce identical bytes in the save.
            List<string> sorted = new List<string>(Active);
            sorted.Sort(StringComparer.Ordinal);
            player.m_customData[NodesKey] = string.Join(",", sorted.ToArray());
            player.m_customData[EarnedKey] = _points.ToString(CultureInfo.InvariantCulture);
            player.m_customData[LevelKey] = _level.ToString(CultureInfo.InvariantCulture);
        }

        // The bonus from what is spent, with every total on it clamped to a fixed ceiling. Each node's gain is scaled by the Strength setting at the point it is added, so the setting only moves the totals and can still never open one past its clamp.
        private static void Recalculate()
        {
            // Example at Strength 1: ein3 (5), ein5 (10) and tho2 (5) give 20 health; at Strength
            // 2 the sum is 40 and the clamp holds it at 30.
            Build();
            Bonus total = new Bonus();
            float scale = Power;
            foreach (string key in Active)
            {
                Node node = Of(key);
                if (node == null)
                {
                    continue;
                }
                total.Health += node.Gain.Health * scale;
                total.Stamina += node.Gain.Stamina * scale;
                total.Eitr += node.Gain.Eitr * scale;
                total.HealthRegen += node.Gain.HealthRegen * scale;
                total.EitrRegen += node.Gain.EitrRegen * scale;
                total.StaminaRegen += node.Gain.StaminaRegen * scale;
                total.StaminaCost += node.Gain.StaminaCost * scale;
                total.Carry += node.Gain.Carry * scale;
                total.DamageDealt += node.Gain.DamageDealt * scale;
                total.DamageTaken += node.Gain.DamageTaken * scale;
                total.SkillGain += node.Gain.SkillGain * scale;
                total.CreatureLoot += node.Gain.CreatureLoot * scale;
                total.PickupRange += node.Gain.PickupRange * scale;
                total.BuildRange += node.Gain.BuildRange * scale;
                total.RunSpeed += node.Gain.RunSpeed * scale;
                // Comfort is added unscaled, so Strength never changes it, and it is held to 1.
                total.Comfort += node.Gain.Comfort;
            }
            total.Health = Mathf.Clamp(total.Health, 0f, 30f);
            total.Stamina = Mathf.Clamp(total.Stamina, 0f, 20f);
            total.Eitr = Mathf.Clamp(total.Eitr, 0f, 15f);
            total.HealthRegen = Mathf.Clamp(total.HealthRegen, 0f, 0.25f);
            total.EitrRegen = Mathf.Clamp(total.EitrRegen, 0f, 0.15f);
            total.StaminaRegen = Mathf.Clamp(total.StaminaRegen, 0f, 0.15f);
            total.StaminaCost = Mathf.Clamp(total.StaminaCost, 0f, 0.1f);
            total.Carry = Mathf.Clamp(total.Carry, 0f, 30f);
            total.DamageDealt = Mathf.Clamp(total.DamageDealt, 0f, 0.15f);
            total.DamageTaken = Mathf.Clamp(total.DamageTaken, 0f, 0.1f);
            total.SkillGain = Mathf.Clamp(total.SkillGain, 0f, 0.15f);
            total.CreatureLoot = Mathf.Clamp(total.CreatureLoot, 0f, 0.2f);
            total.PickupRange = Mathf.Clamp(total.PickupRange, 0f, 0.25f);
            total.BuildRange = Mathf.Clamp(total.BuildRange, 0f, 0.25f);
            total.RunSpeed = Mathf.Clamp(total.RunSpeed, 0f, 0.08f);
            total.Comfort = Mathf.Clamp(total.Comfort, 0, 1);
            _bonus = total;
            // Pushes the new totals to the local player at once.
            Tuning.ApplyToPlayer(Player.m_localPlayer);
        }

        // Wording

        internal static string BranchName(string branch)
        {
            // Branch, blurb and node names come from keys built on the branch or node key.
            return Loc.T("tree_branch_" + branch);
        }

        internal static string BranchBlurb(string branch)
        {
            return Loc.T("tree_blurb_" + branch);
        }

        internal static string NodeName(Node node)
        {
            return node == null ? "" : Loc.T("tree_node_" + node.Key);
        }

        // What a node gives, scaled by the Strength setting.
        internal static string NodeText(Node node)
        {
            // Lists only amounts above 0.0001 after scaling, so at Strength 0 the text is empty.
            if (node == null)
            {
                return "";
            }
            Bonus gain = node.Gain;
            List<string> parts = new List<string>();
            float scale = Power;
            Percent(parts, "tree_gain_damage", gain.DamageDealt * scale);
            Percent(parts, "tree_gain_armour", gain.DamageTaken * scale);
            Flat(parts, "tree_gain_health", gain.Health * scale);
            Flat(parts, "tree_gain_stamina", gain.Stamina * scale);
            Flat(parts, "tree_gain_eitr", gain.Eitr * scale);
            Percent(parts, "tree_gain_healthregen", gain.HealthRegen * scale);
            Percent(parts, "tree_gain_eitrregen", gain.EitrRegen * scale);
            Percent(parts, "tree_gain_staminaregen", gain.StaminaRegen * scale);
            Percent(parts, "tree_gain_staminacost", gain.StaminaCost * scale);
            Flat(parts, "tree_gain_carry", gain.Carry * scale);
            Percent(parts, "tree_gain_skill", gain.SkillGain * scale);
            Percent(parts, "tree_gain_loot", gain.CreatureLoot * scale);
            Percent(parts, "tree_gain_pickup", gain.PickupRange * scale);
            Percent(parts, "tree_gain_build", gain.BuildRange * scale);
            Percent(parts, "tree_gain_run", gain.RunSpeed * scale);
            if (gain.Comfort > 0)
            {
                parts.Add(Loc.T("tree_gain_comfort", gain.Comfort.ToString(CultureInfo.InvariantCulture)));
            }
            return string.Join(", ", parts.ToArray());
        }

        /// <summary>
        /// Shows a fraction as a whole percent: 0.03 at Strength 1 shows as 3.
        /// </summary>
        private static void Percent(List<string> parts, string key, float value)
        {
            if (value > 0.0001f)
            {
                parts.Add(Loc.T(key, Mathf.RoundToInt(value * 100f).ToString(CultureInfo.InvariantCulture)));
            }
        }

        /// <summary>
        /// Rounds a flat amount to a whole number: 5 health at Strength 1.5 is 7.5 and shows as 8.
        /// </summary>
        private static void Flat(List<string> parts, string key, float value)
        {
            if (value > 0.0001f)
            {
                parts.Add(Loc.T(key, Mathf.RoundToInt(value).ToString(CultureInfo.InvariantCulture)));
            }
        }

        // What the guide and the panel say about the tree itself.
        internal static string GuideTitle()
        {
            return GreatTree.On ? Loc.T("t21_guide_title") : Loc.T("tree_guide_title");
        }

        // Forgets a character this run knows of, and writes the tree back without it. Refuses a character the run does not know of.
        internal static bool ForgetForTest(long id)
        {
            // Loads first so a record in the file can be removed; a removal is written straight
            // back.
            EnsureLoaded();
            if (!Records.Remove(id))
            {
                return false;
            }
            Save();
            return true;
        }

        // The nodes the server holds for a character, or null if it holds none.
        internal static List<string> OldNodes(long id)
        {
            // Returns a copy, so a caller cannot change the record through it.
            EnsureLoaded();
            Record record;
            if (!Records.TryGetValue(id, out record) || record.Nodes.Count <= 0)
            {
                return null;
            }
            return new List<string>(record.Nodes);
        }

        // The tree's text in the guide book: how to open it, how points are earned, and what a respec costs.
        internal static string GuideText()
        {
            if (!On)
            {
                return "";
            }
            if (GreatTree.On)
            {
                // With the Great Tree on, its own guide text is shown instead.
                return GreatTree.GuideText();
            }
            StringBuilder sb = new StringBuilder();
            sb.Append(Loc.T("tree_guide_body", KeyText(), Cap.ToString(CultureInfo.InvariantCulture)));

            // Uses the same clamps as AcceptLevel and Earned, so the guide states the numbers the
            // server works with.
            int step = SkillTotalPerLevel != null ? Mathf.Clamp(SkillTotalPerLevel.Value, 1, 1000) : 50;
            int skillPer = PointsPerLevel != null ? Mathf.Clamp(PointsPerLevel.Value, 0, 10) : 1;
            int bossPer = PointsPerMilestone != null ? Mathf.Clamp(PointsPerMilestone.Value, 0, 10) : 1;
            sb.Append("\n\n").Append(Loc.T("tree_guide_points", step.ToString(CultureInfo.InvariantCulture), skillPer.ToString(CultureInfo.InvariantCulture), bossPer.ToString(CultureInfo.InvariantCulture)));

            sb.Append("\n\n").Append(Loc.T("tree_guide_respec", RespecPrice.ToString(CultureInfo.InvariantCulture), RespecWait.ToString(CultureInfo.InvariantCulture)));
            return sb.ToString();
        }

        internal static string KeyText()
        {
            // Shows a fallback text when no key is bound or the setting is missing.
            return Plugin.UpgradeTreeKey == null || Plugin.UpgradeTreeKey.Value.MainKey == global::UnityEngine.KeyCode.None
                ? Loc.T("tree_no_key")
                : Plugin.UpgradeTreeKey.Value.ToString();
        }

        internal static void FromRadial()
        {
            UpgradeTreePanel.Open();
        }

        internal static string RadialLabel()
        {
            return Loc.T("tree_radial");
        }

        // Helpers

        private static void Warn(long uid, string what)
        {
            Plugin.Log.LogWarning("Upgrade tree: peer " + uid + " " + what + ".");
        }

        /// <summary>
        /// Null becomes an empty string and longer text is cut to max characters; shorter text is
        /// left as it is.
        /// </summary>
        private static string Clip(string text, int max)
        {
            if (text == null)
            {
                return "";
            }
            return text.Length > max ? text.Substring(0, max) : text;
        }

        // File

        private static string PathFor()
        {
            // No world means no path, so EnsureLoaded loads nothing and Save writes nothing.
            World world = ZNet.World;
            if (world == null)
            {
                return null;
            }
            try
            {
                if (world.m_fileSource == FileHelpers.FileSource.Local)
                {
                    string dbPath = world.GetDBPath();
                    if (!string.IsNullOrEmpty(dbPath) && dbPath.EndsWith(".db", StringComparison.OrdinalIgnoreCase))
                    {
                        // ".db" has 3 characters, so for example "world.db" becomes
                        // "world.cysara-tree.json" beside the save.
                        return dbPath.Substring(0, dbPath.Length - 3) + ".cysara-tree.json";
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Upgrade tree: no world save path, using the config folder: " + ex.Message);
            }
            // Falls back to the config folder when the world is not local or its path does not end
            // in ".db", replacing any other character with an underscore: "My World!" becomes
            // "cysara-tree-My_World_.json".
            StringBuilder safe = new StringBuilder();
            string name = world.m_name ?? "world";
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                safe.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
            }
            return Path.Combine(Paths.ConfigPath, "cysara-tree-" + safe + ".json");
        }

        private static void EnsureLoaded()
        {
            // Only the server keeps records; a client call does nothing.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            string path = PathFor();
            // A path equal to the one loaded means this world is already in memory; a new path,
            // such as after a world change, drops the old records and reads the new file.
            if (path == null || path == _path)
            {
                return;
            }
            _path = path;
            Records.Clear();
            try
            {
                // A missing file is not an error: the world starts with no records, and the first
                // Save creates it.
                if (File.Exists(path))
                {
                    Parse(File.ReadAllText(path, Encoding.UTF8));
                    Plugin.Log.LogInfo("Upgrade tree: loaded " + Records.Count + " character record(s) from " + path + ".");
                }
            }
            catch (Exception ex)
            {
                // A broken file is copied aside and the records emptied, so the next Save
                // overwrites it with what this run knows.
                Records.Clear();
                try
                {
                    File.Copy(path, path + ".unreadable", true);
                }
                catch (Exception)
                {
                }
                Plugin.Log.LogWarning("Upgrade tree: could not read " + path + ", so the world starts with no records. A copy was kept beside it as .unreadable. " + ex.Message);
            }
        }

        private static void Save()
        {
            // Without a loaded path nothing is written, so records made before EnsureLoaded found
            // a path live only in memory.
            if (_path == null)
            {
                return;
            }
            // Writes to a side file first and swaps it in, so a failed write leaves the old file
            // whole; if the swap fails the old file is deleted and the new one moved into place.
            string tmp = _path + ".tmp";
            try
            {
                File.WriteAllText(tmp, ToJson(), new UTF8Encoding(false));
                if (File.Exists(_path))
                {
                    try
                    {
                        File.Replace(tmp, _path, null);
                        return;
                    }
                    catch (Exception)
                    {
                        File.Delete(_path);
                    }
                }
                File.Move(tmp, _path);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Upgrade tree: could not save " + _path + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Numbers are written inside quotes; strings go through Quote.
        /// </summary>
        private static string ToJson()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{\n  \"characters\": [");
            bool first = true;
            foreach (KeyValuePair<long, Record> pair in Records)
            {
                Record record = pair.Value;
                sb.Append(first ? "" : ",").Append("\n    {\"id\": \"").Append(record.Id.ToString(CultureInfo.InvariantCulture)).Append("\", \"name\": ");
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
                else if (c < 0x20)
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
            int index = 0;
            Dictionary<string, object> root = Parties.ReadJson(json, ref index) as Dictionary<string, object>;
            object list;
            List<object> characters;
            // A file without a "characters" list loads as no records.
            if (root == null || !root.TryGetValue("characters", out list) || (characters = list as List<object>) == null)
            {
                return;
            }
            Build();
            foreach (object item in characters)
            {
                Dictionary<string, object> entry = item as Dictionary<string, object>;
                if (entry == null)
                {
                    continue;
                }
                long id = Parties.JsonLong(entry, "id");
                // Id 0 and repeated ids are skipped, so the first entry for an id wins.
                if (id == 0 || Records.ContainsKey(id))
                {
                    continue;
                }
                Record record = new Record
                {
                    Id = id,
                    Name = Clip(Parties.JsonString(entry, "name"), MaxName),
                    Host = Clip(Parties.JsonString(entry, "host"), MaxName),
                    Level = Mathf.Clamp((int)Parties.JsonLong(entry, "level"), 0, MaxLevel),
                    Burned = Mathf.Clamp((int)Parties.JsonLong(entry, "burned"), 0, 1000),
                    RespecAt = Parties.JsonLong(entry, "respec")
                };
                object nodes;
                if (entry.TryGetValue("nodes", out nodes))
                {
                    List<object> keys = nodes as List<object>;
                    if (keys != null)
                    {
                        foreach (object raw in keys)
                        {
                            // Entries that are not strings clip to empty and are dropped with
                            // unknown or repeated keys.
                            string key = Clip(raw as string, MaxKeyLength);
                            if (Of(key) != null && !record.Nodes.Contains(key))
                            {
                                record.Nodes.Add(key);
                            }
                        }
                    }
                }
                Sort(record);
                Records[id] = record;
            }
        }

        // Character import

        internal static IList<string> ImportBosses => BossKeys;

        /// <summary>
        /// With all seven bosses down this is (7 + 1) * 4 = 32.
        /// </summary>
        internal static int ImportFullLevel => Mathf.Clamp((BossKeys.Length + 1) * LevelsPerTier, 0, MaxLevel);

        /// <summary>
        /// Any failure or missing zone system counts as not set.
        /// </summary>
        internal static bool WorldHas(string key)
        {
            if (ZoneSystem.instance == null || string.IsNullOrEmpty(key))
            {
                return false;
            }
            try
            {
                return ZoneSystem.instance.GetGlobalKey(key);
            }
            catch (Exception)
            {
                return false;
            }
        }

        // How many more points a character would have if it brought the given level and bonus with it, compared with what it has now.
        internal static int ImportGain(long id, int importLevel, int bonus)
        {
            // Returns 0 anywhere but the server.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return 0;
            }
            EnsureLoaded();
            Record record;
            Records.TryGetValue(id, out record);
            int level = record != null ? record.Level : 0;
            int burned = record != null ? record.Burned : 0;
            int per = PointsPerLevel != null ? Mathf.Clamp(PointsPerLevel.Value, 0, 10) : 1;
            int bossPer = PointsPerMilestone != null ? Mathf.Clamp(PointsPerMilestone.Value, 0, 10) : 1;
            int reachable = Mathf.Clamp((BossesDown() + 1) * LevelsPerTier, 0, MaxLevel);
            int fromBosses = BossesDown() * bossPer;
            // Compares points before and after with the same cap and burn, taking the higher level
            // but never past what beaten bosses allow. Example with 1 boss, 1 point each, level 8,
            // import level 20 and bonus 3: reachable is 8, so before is 8 + 1 = 9 and after is 8 +
            // 1 + 3 = 12, a gain of 3.
            int rawBefore = Mathf.Min(level, reachable) * per + fromBosses;
            int rawAfter = Mathf.Min(Mathf.Max(level, importLevel), reachable) * per + fromBosses + Mathf.Max(0, bonus);
            int before = Mathf.Clamp(rawBefore - Mathf.Clamp(burned, 0, rawBefore), 0, Cap);
            int after = Mathf.Clamp(rawAfter - Mathf.Clamp(burned, 0, rawAfter), 0, Cap);
            return Mathf.Max(0, after - before);
        }

        // Clears a character's nodes without charge when it has spent more than it now earns.
        internal static void Refit(long id)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            EnsureLoaded();
            Record record;
            // Nothing happens when the record is missing, empty, or still within what it earns.
            if (!Records.TryGetValue(id, out record) || record.Nodes.Count == 0 || SpentBy(record) <= Earned(record))
            {
                return;
            }
            int count = record.Nodes.Count;
            // Clears without adding to Burned or setting RespecAt, so it costs nothing and starts
            // no wait.
            record.Nodes.Clear();
            Save();
            Plugin.Log.LogInfo("Upgrade tree: character " + id + " got " + count + " node(s) back for free because points from a character import were taken back.");
        }

        /// <summary>
        /// Server record for one character: Level only rises, Burned counts points lost to respecs,
        /// RespecAt is the Unix second of the last respec, and Nodes is kept in ordinal order.
        /// </summary>
        private sealed class Record
        {
            public long Id;
            public string Name = "";
            public string Host = "";
            public int Level;
            public int Burned;
            public long RespecAt;
            public readonly List<string> Nodes = new List<string>();
        }

        /// <summary>
        /// One tree node: key such as "ein3", branch, tier 1 to 5, point cost and the unscaled
        /// gain.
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
        /// Totals for each stat; fractions such as 0.03 mean 3 percent, and Health, Stamina, Eitr
        /// and Carry are flat amounts.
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
    }
}
