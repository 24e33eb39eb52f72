/*
 * Keeps a skill-point tree where the server decides what each character holds and earns, and the
 * client only asks, acts and shows the result. Every few seconds Tick sends a request package with
 * the character's skill total, deeds, boss count, carried build code and claims. The server's
 * Handle checks the sender and a rate limit, finds or makes a per-character record, keeps only
 * progress that grew, seeds the record once or applies an act, saves the world's record file and
 * answers with a state package. OnState reads that answer whole before taking any of it, and
 * Recalculate turns the held nodes into bonuses, skill values and loot marks. Two tree definitions
 * exist side by side, the forest and the map, chosen by MapOn, and each has its own embedded file,
 * server override, carried key and record file. On a host the same packages skip the router:
 * SendToServer calls Handle and Deliver calls the client handlers on a fresh copy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using BepInEx;
using CysaRa.Patches;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The great tree. The client asks the server, the server works out what the character has
    /// earned and which nodes it holds, and the answer comes back as one package. The client
    /// never sends a number of its own for the server to write onto the character.
    /// </summary>
    internal static class GreatTree
    {
        /// <summary>
        /// Request, Act and DataAsk travel from client to server and all land in Handle; State,
        /// Notice, Data and Pay travel back and land in the client handlers. Fell is registered
        /// with a string and a Vector3 rather than a package.
        /// </summary>
        internal const string RequestRpc = "CysaRa_Tree2Request";
        internal const string ActRpc = "CysaRa_Tree2Act";
        internal const string StateRpc = "CysaRa_Tree2State";
        internal const string NoticeRpc = "CysaRa_Tree2Notice";
        internal const string DataAskRpc = "CysaRa_Tree2DataAsk";
        internal const string DataRpc = "CysaRa_Tree2Data";
        internal const string PayRpc = "CysaRa_Tree2Pay";
        internal const string FellRpc = "CysaRa_Tree2Fell";
        /// <summary>
        /// Keys in the character's custom data: CarriedKey holds the forest build code that Mirror
        /// writes and Ask sends, and FreeKey holds the claims text that WriteClaims produces and
        /// ReadClaims reads back.
        /// </summary>
        internal const string CarriedKey = "MP_Tree2";
        internal const string FreeKey = "MP_Tree2Free";
        /// <summary>
        /// Resource is the manifest resource LoadEmbedded reads; OverrideFile is looked for in the
        /// BepInEx config folder by LoadServerDef and, when it reads, replaces the embedded tree on
        /// the server.
        /// </summary>
        internal const string Resource = "CysaRa.Data.tree1121.json";
        internal const string OverrideFile = "cysara-tree1121.json";
        /// <summary>
        /// The first int of every request, act, data-ask, state and data package. A reader that
        /// finds another value drops the package without a word. Notice and pay packages do not
        /// carry it.
        /// </summary>
        internal const int StateVersion = 2;
        /// <summary>Take a node. The argument is the node's id.</summary>
        internal const int OpTake = 1;
        /// <summary>Take a node back. Only a leaf comes off.</summary>
        internal const int OpBack = 2;
        /// <summary>Start over. Everything given back, free the first time, then for a price.</summary>
        internal const int OpReset = 3;
        /// <summary>Take every node of a list, in the list's order, as far as the points reach.</summary>
        internal const int OpFollow = 4;
        /// <summary>Credit points another system has earned for the character.</summary>
        internal const int OpClaim = 5;

        // -------------------------------------------------------------- client state

        private const float AskEvery = 5f;
        /// <summary>
        /// With a request at most every AskEvery seconds, several answers in a row must go missing
        /// before Tick clears the client state, so one dropped answer does not wipe the window.
        /// </summary>
        private const float StateStale = 30f;
        /// <summary>
        /// MaxIds caps every list count read or written on the wire, and also the length in
        /// characters of the claims text. MaxIdLength is the length each id or argument is clipped
        /// to on both sides.
        /// </summary>
        private const int MaxIds = 600;
        private const int MaxIdLength = 48;

        // ------------------------------------------------------------------ config

        internal static Synced<bool> Enabled;
        /// <summary>
        /// Synced values from the server's config. Each property that reads one clamps it to a
        /// range and falls back to a fixed default while the setting is still null.
        /// </summary>
        internal static Synced<string> Balance;
        internal static Synced<float> LevelSpeed;
        internal static Synced<string> PointCeilings;
        internal static Synced<int> PerBoss;
        internal static Synced<int> PerMidgardBoss;
        internal static Synced<int> DeedsPerPoint;
        internal static Synced<int> FloorsPerPoint;
        internal static Synced<int> FreeCap;
        internal static Synced<bool> AcceptsImports;
        internal static Synced<int> RefundCoins;
        internal static Synced<int> ResetCoins;
        internal static Synced<int> UndoMinutes;
        internal static Synced<string> NodesOff;

        /// <summary>Raised whenever the bonuses are worked out again.</summary>
        internal static event System.Action Changed;

        /// <summary>
        /// On needs the base upgrade tree on and this tree enabled. Active adds that a state answer
        /// has arrived, and MarksOn adds that at least one mark came out of Recalculate.
        /// </summary>
        internal static bool On
        {
            get { return UpgradeTree.On && Enabled != null && Enabled.Value; }
        }

        internal static bool Active
        {
            get { return On && _stateAt > 0f; }
        }

        internal static bool MarksOn
        {
            get { return Active && Marks.Count > 0; }
        }

        /// <summary>The tally the server gave this character, broken down so it can be shown.</summary>
        internal static TreeTally Tally
        {
            get { return _tally; }
        }

        // -------------------------------------------------------------- client state

        /// <summary>Features other mods say are present. A node that needs one is not bought without it.</summary>
        internal static readonly HashSet<string> Provided = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>Pages other mods added, kept so a rebuilt tree gets them back.</summary>
        private static readonly List<KeyValuePair<string, string>> Tabs = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// The client's tree sources: the embedded tree, loaded lazily, and the one the server
        /// sent, which Def prefers. _off is a cache of switched-off ids, rebuilt only when the
        /// definition object or the setting text changes.
        /// </summary>
        private static TreeDef _embedded;
        private static string _embeddedText;
        private static TreeDef _sent;
        private static bool _warnedData;
        private static HashSet<string> _off = new HashSet<string>(StringComparer.Ordinal);
        private static string _offText;
        private static TreeDef _offFor;
        private static UpgradeTree.Bonus _bonus;
        /// <summary>
        /// Owned is the set of node ids the server last reported. Recent maps a node id to the Unix
        /// second until which taking it back is free. Sums and Capped are filled by Recalculate
        /// from the raw stat sums; SkillDamage and Marks hold the skill and mark parts of those
        /// sums.
        /// </summary>
        private static readonly HashSet<string> Owned = new HashSet<string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, long> Recent = new Dictionary<string, long>(StringComparer.Ordinal);
        private static TreeTally _tally = new TreeTally();
        private static readonly Dictionary<string, float> Sums = new Dictionary<string, float>(StringComparer.Ordinal);
        private static readonly HashSet<string> Capped = new HashSet<string>(StringComparer.Ordinal);
        private static readonly Dictionary<Skills.SkillType, float> SkillDamage = new Dictionary<Skills.SkillType, float>();
        private static readonly Dictionary<string, float> Marks = new Dictionary<string, float>(StringComparer.Ordinal);
        private static int _level;
        private static int _bosses;
        private static int _spent;
        private static int _resets;
        /// <summary>
        /// _resetReady is an absolute Unix second; _stateAt is the Time.time of the last state,
        /// with zero meaning none yet; _askAt is when the next request may go; _askedData is the
        /// fingerprint already asked for, so a tree is requested once; _sig is the last applied
        /// state's signature; _mirrored is the player the state belongs to.
        /// </summary>
        private static long _resetReady;
        private static float _stateAt;
        private static float _askAt;
        private static string _askedData = "";
        private static string _sig = "";
        private static int _viewVersion;
        private static Player _mirrored;
        private static bool _adderHooked;
        private static bool _tickFailed;

        /// <summary>
        /// The bonus struct built by the last Recalculate; default while no state has been applied.
        /// </summary>
        internal static UpgradeTree.Bonus Gain
        {
            get { return _bonus; }
        }

        internal static int Level
        {
            get { return _level; }
        }

        internal static int Bosses
        {
            get { return _bosses; }
        }

        internal static int Spent
        {
            get { return _spent; }
        }

        /// <summary>What the character has earned.</summary>
        internal static int Earned
        {
            get { return _tally.Earned; }
        }

        internal static int Available
        {
            // Example: earned 40 and spent 45 gives Available 0 and Over 5; earned 45 and spent 40
            // gives Available 5 and Over 0. Both are floored at zero, so at most one of them is
            // ever above zero.
            get { return Math.Max(0, _tally.Earned - _spent); }
        }

        /// <summary>Points spent past what the character has earned.</summary>
        internal static int Over
        {
            get { return Math.Max(0, _spent - _tally.Earned); }
        }

        /// <summary>Raised whenever the view changes, so the window knows to draw again.</summary>
        internal static int ViewVersion
        {
            get { return _viewVersion; }
        }

        /// <summary>
        /// Returns the live Owned set behind a read-only interface, not a copy, so it changes when
        /// the next state arrives.
        /// </summary>
        internal static IReadOnlyCollection<string> Held
        {
            get { return Owned; }
        }

        /// <summary>The nodes the character plans to take, in order.</summary>
        private static readonly List<string> Planned = new List<string>();

        /// <summary>
        /// The live plan list; SetPlan and TakeMap are the only writers here.
        /// </summary>
        internal static IReadOnlyList<string> Plan
        {
            get { return Planned; }
        }

        /// <summary>
        /// A null id is never in the plan; otherwise a linear search of the ordered list.
        /// </summary>
        internal static bool InPlan(string id)
        {
            return id != null && Planned.Contains(id);
        }

        /// <summary>Whether the next respec is free.</summary>
        internal static bool FreeResetLeft
        {
            // Matches the server's price rule for a reset and a paid move: the first reset costs
            // nothing, and so does any reset while the server reports free resets left.
            get { return _resets == 0 || _freeResets > 0; }
        }

        internal static float HitCap
        {
            get
            {
                // The definition's cap scaled by the preset's second number read as a percent, so
                // a preset value of 100 leaves the cap as written. With no definition a fixed 0.30
                // is used.
                return Def == null ? 0.30f : Def.HitCap * PresetCaps / 100f;
            }
        }

        internal static float HitFloor
        {
            get
            {
                // Same scaling as HitCap, applied to the definition's floor; without a definition
                // a fixed -0.15.
                return Def == null ? -0.15f : Def.HitFloor * PresetCaps / 100f;
            }
        }

        internal static int RefundPrice
        {
            // Coins per point of a taken-back node, clamped to 0 through 100, default 5 before the
            // config exists.
            get { return RefundCoins == null ? 5 : Mathf.Clamp(RefundCoins.Value, 0, 100); }
        }

        /// <summary>
        /// Coins for a paid reset or a paid move of start, clamped to 0 through 5000, default 200.
        /// </summary>
        internal static int ResetPrice
        {
            get { return ResetCoins == null ? 200 : Mathf.Clamp(ResetCoins.Value, 0, 5000); }
        }

        /// <summary>
        /// Minutes after a take during which giving the node back is free, clamped to 0 through 60.
        /// </summary>
        internal static int UndoWindow
        {
            get { return UndoMinutes == null ? 5 : Mathf.Clamp(UndoMinutes.Value, 0, 60); }
        }

        /// <summary>How fast levels come against the skill total.</summary>
        internal static float Speed
        {
            // Clamped to 0.25 through 4; passed to TreeModel both when the server turns a skill
            // total into a level and when the client shows what the next level needs.
            get { return LevelSpeed == null ? 1f : Mathf.Clamp(LevelSpeed.Value, 0.25f, 4f); }
        }

        /// <summary>The balance preset in force.</summary>
        internal static string PresetId
        {
            get
            {
                // Matched by prefix, ignoring case: a setting starting with "Path" gives "path",
                // one starting with "Strong" gives "stronger", and anything else, empty included,
                // gives "vanilla".
                string text = Balance == null ? "" : Balance.Value ?? "";
                if (text.StartsWith("Path", StringComparison.OrdinalIgnoreCase))
                {
                    return "path";
                }
                if (text.StartsWith("Strong", StringComparison.OrdinalIgnoreCase))
                {
                    return "stronger";
                }
                return "vanilla";
            }
        }

        private static float PresetCaps
        {
            get
            {
                float[] shape;
                // The preset's second number scales the caps; StatLines uses the first as the stat
                // multiplier. With no definition or an unknown preset id the result is 1.
                return Def != null && Def.Presets.TryGetValue(PresetId, out shape) ? shape[1] : 1f;
            }
        }

        /// <summary>The mod's own tree, read once, before any of it is asked for.</summary>
        internal static TreeDef Embedded
        {
            get
            {
                // Loaded on first read. A missing or unreadable resource leaves an empty TreeDef,
                // which is not null, so it is not read again; a text that fails Build leaves null,
                // so the next read tries again.
                if (_embedded == null)
                {
                    LoadEmbedded();
                }
                return _embedded;
            }
        }

        /// <summary>What this client runs on. The server's word when it has sent one, else the mod's own.</summary>
        internal static TreeDef Def
        {
            get
            {
                // A tree the server sent replaces only the embedded tree of its own kind, so
                // switching the map on or off falls back to the right embedded file when the
                // server sent only one.
                if (!MapOn)
                {
                    return _sent ?? Embedded;
                }
                return _sentMap ?? EmbeddedMap;
            }
        }

        /// <summary>The nodes the server has switched off.</summary>
        internal static HashSet<string> Off
        {
            get
            {
                TreeDef def = Def;
                string text = NodesOff == null ? "" : NodesOff.Value ?? "";
                // Compared by reference, so a rebuilt definition with the same content still gets
                // a fresh set.
                if (!ReferenceEquals(def, _offFor) || text != _offText)
                {
                    _offFor = def;
                    _offText = text;
                    _off = def == null ? new HashSet<string>(StringComparer.Ordinal) : TreeModel.OffSet(def, text);
                }
                return _off;
            }
        }

        internal static TreeRules Rules
        {
            get
            {
                TreeDef def = Def;
                // The definition's own ceilings are the fallback when the config text does not
                // parse; with no definition a single ceiling of 300 is used.
                int[] fallback = def != null ? def.PointCeilings : new[] { 300 };
                // Built fresh on each read, so a config change is seen at once. Every count is
                // clamped: PerBoss 0 to 50, PerMidgardBoss 0 to 20, DeedsPerPoint 0 to 50,
                // FloorsPerPoint 0 to 100, FreeCap 0 to 500.
                return new TreeRules
                {
                    PerBoss = PerBoss == null ? 10 : Mathf.Clamp(PerBoss.Value, 0, 50),
                    PerMidgardBoss = PerMidgardBoss == null ? 3 : Mathf.Clamp(PerMidgardBoss.Value, 0, 20),
                    DeedsPerPoint = DeedsPerPoint == null ? 2 : Mathf.Clamp(DeedsPerPoint.Value, 0, 50),
                    FloorsPerPoint = FloorsPerPoint == null ? 10 : Mathf.Clamp(FloorsPerPoint.Value, 0, 100),
                    FreeCap = FreeCap == null ? 50 : Mathf.Clamp(FreeCap.Value, 0, 500),
                    LevelSpeed = Speed,
                    PointCeilings = TreeModel.ParseCeilings(PointCeilings == null ? "" : PointCeilings.Value, fallback)
                };
            }
        }

        private static void LoadEmbedded()
        {
            try
            {
                // The resource name must match the embedded file's manifest name exactly;
                // GetManifestResourceStream returns null when it does not.
                using (Stream stream = typeof(GreatTree).Assembly.GetManifestResourceStream(Resource))
                {
                    if (stream == null)
                    {
                        Plugin.Log.LogError("The great tree's data file is missing from the mod, so the great tree stays empty. The rest of CysaRa is set up.");
                        _embedded = new TreeDef();
                        return;
                    }
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        _embeddedText = reader.ReadToEnd();
                        // The raw text is kept because SendData sends the text itself, not the
                        // parsed tree, to clients that ask.
                        _embedded = Build(_embeddedText, "the mod's own tree");
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("The great tree's data file could not be read, so the great tree stays empty. " + ex.Message);
                _embedded = new TreeDef();
            }
        }

        /// <summary>
        /// Any parse problem rejects the whole text, and only the first six problems reach the log.
        /// A tree that parses then gets every page other mods added, in the order they were added,
        /// and a page that fails is logged and skipped while the rest of the tree is kept.
        /// </summary>
        private static TreeDef Build(string text, string what)
        {
            List<string> problems;
            TreeDef def = TreeModel.Parse(text, out problems);
            if (def == null || problems.Count > 0)
            {
                Plugin.Log.LogError("The great tree could not use " + what + ": " + string.Join("; ", (problems.Count > 6 ? problems.GetRange(0, 6) : problems).ToArray()));
                return null;
            }
            foreach (KeyValuePair<string, string> tab in Tabs)
            {
                string error;
                if (!TreeModel.AddTab(def, tab.Value, tab.Key, out error))
                {
                    Plugin.Log.LogWarning("The great tree left out the page from " + tab.Key + ": " + error);
                }
            }
            return def;
        }

        /// <summary>
        /// Add a page to the great tree, from another mod. It is added to the mod's own tree now,
        /// and to the map when the map is loaded. The pages are remembered so a tree built later
        /// gets them back. A page that does not read is left out and the tree stays whole.
        /// </summary>
        internal static bool AddTab(string owner, string json, out string problem)
        {
            // Refused while the embedded tree is empty, which is also the state after its resource
            // failed to load.
            problem = "";
            TreeDef target = Embedded;
            if (target == null || target.Nodes.Count == 0)
            {
                problem = "the great tree has no data to add to";
                return false;
            }
            // The forest is changed first; if it refuses the page, nothing else is touched and
            // nothing is remembered.
            if (!TreeModel.AddTab(target, json, owner, out problem))
            {
                return false;
            }
            // The map shows the same pages, so it gets its own copy.
            string mapError;
            // The map gets the page directly only if it is already loaded and has nodes; a map
            // loaded later receives it from Tabs inside Build, so it is not added twice.
            if (_embeddedMap != null && _embeddedMap.Nodes.Count > 0 && !TreeModel.AddTab(_embeddedMap, json, owner, out mapError))
            {
                Plugin.Log.LogWarning("The great tree map left out the page from " + owner + ": " + mapError);
            }
            // Remembered for a tree the server sends later, which is built fresh.
            Tabs.Add(new KeyValuePair<string, string>(owner ?? "", json));
            // Bumping the view version makes the window draw the new page.
            _viewVersion++;
            return true;
        }

        /// <summary>
        /// A feature that is here. A node that waits on a feature the character is not running
        /// is not bought. Idempotent, so it can be called every frame.
        /// </summary>
        internal static void Provide(string feature)
        {
            // HashSet.Add returns false for a feature already present, so repeated calls neither
            // bump the view nor recalculate.
            if (!string.IsNullOrEmpty(feature) && Provided.Add(feature))
            {
                _viewVersion++;
                Recalculate();
            }
        }

        internal static void Init()
        {
            // The flag keeps the two handlers from being added again on every Tick.
            if (_adderHooked)
            {
                return;
            }
            _adderHooked = true;
            LootMarks.Adders += AddMarks;
            ConfigSync.Changed += SettingsChanged;
        }

        /// <summary>A recalculate is idempotent, so it is safe on every config event.</summary>
        private static void SettingsChanged()
        {
            // Before any state arrived there are no bonuses to rework, and the next request is
            // already due.
            if (_stateAt > 0f)
            {
                Recalculate();
                AskSoon();
            }
        }

        internal static void TickFailed(Exception ex)
        {
            // Only the first failure is logged, so a tick that throws every frame does not flood
            // the log.
            if (!_tickFailed)
            {
                _tickFailed = true;
                Plugin.Log.LogError("The great tree tripped up on its tick. The rest keep going. " + ex);
            }
        }

        /// <summary>Logging out, or a server that will not answer, must not leave old points behind.</summary>
        internal static void Reset()
        {
            // Clears the server half as well, so a host leaving one world drops that world's
            // records and override trees. Clearing _askedData lets the next session ask for the
            // server's tree again.
            ResetServer();
            _sent = null;
            _sentMap = null;
            _askedData = "";
            ClearClient();
        }

        /// <summary>
        /// The plan, provided features and the trees the server sent are left alone. had is taken
        /// before anything is cleared, so the game-side refresh below runs only when there was
        /// something to take off.
        /// </summary>
        private static void ClearClient()
        {
            bool had = Owned.Count > 0 || _stateAt > 0f;
            Owned.Clear();
            Recent.Clear();
            Sums.Clear();
            Capped.Clear();
            SkillDamage.Clear();
            Marks.Clear();
            _bonus = default(UpgradeTree.Bonus);
            _tally = new TreeTally();
            _level = 0;
            _bosses = 0;
            _spent = 0;
            _resets = 0;
            _resetReady = 0;
            _stateAt = 0f;
            _sig = "";
            ClearMap();
            _viewVersion++;
            if (had)
            {
                // A mark that fell away gets its bonus off the tooltip, not only off the next fight.
                LootMarks.Touch();
                LootMarks.Forget(Player.m_localPlayer);
                Tuning.ApplyToPlayer(Player.m_localPlayer);
            }
        }

        /// <summary>
        /// The checks run in order: a changed local player, the tree switched off, the map switched
        /// on or off, and a stale state each clear what the client shows, and only then is a
        /// request considered.
        /// </summary>
        internal static void Tick()
        {
            Init();
            if (ZNet.instance == null)
            {
                return;
            }
            Player player = Player.m_localPlayer;
            // Runs before the On check, so a character switch always drops the old character's
            // nodes, even while the tree is off.
            if (!ReferenceEquals(player, _mirrored))
            {
                _mirrored = player;
                ClearClient();
                _askAt = 0f;
            }

            if (!On)
            {
                if (_stateAt > 0f)
                {
                    ClearClient();
                }
                return;
            }
            if (player == null)
            {
                return;
            }
            // The forest and the map report different builds, so the old one is cleared and a
            // request goes out at once.
            if (_mapWas != MapOn)
            {
                _mapWas = MapOn;
                ClearClient();
                _askAt = 0f;
            }
            if (_stateAt > 0f && Time.time - _stateAt > StateStale)
            {
                ClearClient();
            }
            // Because of the short-circuit, HeavyTurn.Take is only asked once the wait is over, so
            // a turn is not used up while waiting.
            if (Time.time < _askAt || !HeavyTurn.Take())
            {
                return;
            }
            _askAt = Time.time + AskEvery;
            Ask();
        }

        /// <summary>
        /// Removes the current keys and three older ones as well, then clears the plan and the
        /// shown state, so nothing of the previous character is sent in the next request.
        /// </summary>
        internal static void ForgetCarried(Player player)
        {
            if (player != null && player.m_customData != null)
            {
                player.m_customData.Remove(CarriedKey);
                // The map's key goes with it, so a new character does not wake up on the old one's map.
                player.m_customData.Remove(MapCarriedKey);
                player.m_customData.Remove(FreeKey);
                player.m_customData.Remove("MP_TreeNodes");
                player.m_customData.Remove("MP_TreeEarned");
                player.m_customData.Remove("MP_TreeLevel");
            }
            Planned.Clear();
            ClearClient();
        }

        /// <summary>Ask again straight away, for the window. Harmless if nothing changed.</summary>
        internal static void AskSoon()
        {
            _askAt = 0f;
        }

        // ------------------------------------------------------------------ messages

        private static void Ask()
        {
            // The write order must match what Handle reads for a request: version, fingerprint
            // (which the server reads and discards), skill total, deeds, boss count, carried
            // build, old node list, claims.
            Player player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null)
            {
                return;
            }
            ZPackage pkg = new ZPackage();
            pkg.Write(StateVersion);
            pkg.Write(Def != null ? Def.Fingerprint : "");
            pkg.Write(UpgradeTree.SkillTotal(player));
            // Zero deeds when the saga deeds system is off; the server keeps only a larger value,
            // so a zero never lowers a stored count.
            pkg.Write(SagaDeeds.On ? SagaDeeds.EarnedCount : 0);
            // -1 tells the server that no boss count was carried; Handle stores only a value of
            // zero or more.
            pkg.Write(BossProgress.On ? BossProgress.Carried() : -1);
            pkg.Write(CarriedCode(player));
            // The old node list under the legacy key, at most 1200 characters, which is also what
            // the server clips it to.
            pkg.Write(Carried(player, "MP_TreeNodes", 1200));
            pkg.Write(Carried(player, FreeKey, MaxIds));
            SendToServer(RequestRpc, pkg);
        }

        /// <summary>
        /// Returns an empty string for a missing player, data, key or value, and cuts a longer
        /// value to max characters.
        /// </summary>
        private static string Carried(Player player, string key, int max)
        {
            string text;
            if (player == null || player.m_customData == null || !player.m_customData.TryGetValue(key, out text) || text == null)
            {
                return "";
            }
            return text.Length > max ? text.Substring(0, max) : text;
        }

        internal static void SendTake(string id)
        {
            SendAct(OpTake, id, null);
        }

        internal static void SendBack(string id)
        {
            // The price is checked here only to spare a request the client cannot pay; the server
            // applies its own rule and asks for coins afterwards.
            int price = BackPrice(Def == null ? null : Def.Of(id));
            if (price > 0 && !CanPay(price))
            {
                Tell(Loc.T("t21_msg_coins", price.ToString(CultureInfo.InvariantCulture), Coins().ToString(CultureInfo.InvariantCulture)));
                return;
            }
            SendAct(OpBack, id, null);
        }

        internal static void SendReset()
        {
            // A free reset sends no price check at all; otherwise the reset price must be covered
            // by inventory and wallet coins together.
            int price = FreeResetLeft ? 0 : ResetPrice;
            if (price > 0 && !CanPay(price))
            {
                Tell(Loc.T("t21_msg_coins", price.ToString(CultureInfo.InvariantCulture), Coins().ToString(CultureInfo.InvariantCulture)));
                return;
            }
            SendAct(OpReset, "", null);
        }

        /// <summary>Take the planned nodes, in the plan's order.</summary>
        internal static void SendFollow()
        {
            SendAct(OpFollow, "", Planned);
        }

        internal static void SendClaim(string source, int points)
        {
            // The points travel as the first list entry in invariant-culture digits, because the
            // act package has only a string argument and a string list; OpClaim parses them back
            // the same way.
            SendAct(OpClaim, source, new List<string> { points.ToString(CultureInfo.InvariantCulture) });
        }

        /// <summary>
        /// Refused with a message when not connected or the tree is off. The package is version,
        /// op, argument, count, then the ids, with the count capped at MaxIds and each string
        /// clipped to MaxIdLength, the same limits Handle enforces.
        /// </summary>
        private static void SendAct(int op, string arg, List<string> list)
        {
            if (ZNet.instance == null || Player.m_localPlayer == null)
            {
                Tell(Loc.T("tree_not_connected"));
                return;
            }
            if (!On)
            {
                Tell(Loc.T("tree_off"));
                return;
            }
            ZPackage pkg = new ZPackage();
            pkg.Write(StateVersion);
            pkg.Write(op);
            pkg.Write(Clip(arg, MaxIdLength));
            int count = list == null ? 0 : Math.Min(list.Count, MaxIds);
            pkg.Write(count);
            for (int i = 0; i < count; i++)
            {
                pkg.Write(Clip(list[i], MaxIdLength));
            }
            SendToServer(ActRpc, pkg);
        }

        /// <summary>On a host, handled in here; otherwise sent to the server peer.</summary>
        private static void SendToServer(string rpc, ZPackage pkg)
        {
            if (ZNet.instance == null)
            {
                return;
            }
            if (ZNet.instance.IsServer())
            {
                // A new package made from the written bytes starts reading at its beginning, which
                // the just-written package would not, so Handle reads it as if it had come over
                // the wire.
                Handle(ZNet.GetUID(), rpc, new ZPackage(pkg.GetArray()));
                return;
            }
            ZNetPeer peer = ZNet.instance.GetServerPeer();
            if (peer == null || ZRoutedRpc.instance == null)
            {
                return;
            }
            // Sent to the server peer only; the routed call carries the package as its single
            // argument.
            ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, rpc, new object[] { pkg });
        }

        /// <summary>
        /// Everything is read into locals first and nothing is applied until the whole package has
        /// read, so a short or broken package changes nothing. The order must match BuildState.
        /// </summary>
        private static void OnState(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || pkg == null || !ConfigSync.FromServer(sender))
            {
                return;
            }
            List<string> ids = new List<string>();
            Dictionary<string, long> recent = new Dictionary<string, long>(StringComparer.Ordinal);
            TreeTally tally = new TreeTally();
            string fingerprint;
            int level;
            int bosses;
            int spent;
            int resets;
            long resetLeft;
            string mapStart = "";
            List<string> oldBuild = new List<string>();
            int freeResets = 0;
            int freeMoves = 0;
            try
            {
                // A package from a different version is dropped before any field is used.
                if (pkg.ReadInt() != StateVersion)
                {
                    return;
                }
                fingerprint = pkg.ReadString();
                level = pkg.ReadInt();
                bosses = pkg.ReadInt();
                tally.FromLevels = pkg.ReadInt();
                tally.FromBosses = pkg.ReadInt();
                tally.FromMidgardBosses = pkg.ReadInt();
                tally.FromDeeds = pkg.ReadInt();
                tally.FromFloors = pkg.ReadInt();
                tally.FromFree = pkg.ReadInt();
                tally.Raw = pkg.ReadInt();
                tally.Ceiling = pkg.ReadInt();
                tally.NextCeiling = pkg.ReadInt();
                tally.Earned = pkg.ReadInt();
                spent = pkg.ReadInt();
                resets = pkg.ReadInt();
                resetLeft = pkg.ReadLong();
                int idCount = pkg.ReadInt();
                // A count outside 0 to MaxIds drops the package, so a bad count cannot make the
                // loop run away.
                if (idCount < 0 || idCount > MaxIds)
                {
                    return;
                }
                for (int i = 0; i < idCount; i++)
                {
                    ids.Add(Clip(pkg.ReadString(), MaxIdLength));
                }
                int recentCount = pkg.ReadInt();
                if (recentCount < 0 || recentCount > MaxIds)
                {
                    return;
                }
                long now = Now();
                for (int i = 0; i < recentCount; i++)
                {
                    string id = Clip(pkg.ReadString(), MaxIdLength);
                    // The server sends seconds left; they become an absolute Unix second on this
                    // clock. Example: 120 seconds at Now() 1000 gives 1120, and BackPrice stays at
                    // zero while Now() is below 1120. A negative value becomes now.
                    recent[id] = now + Math.Max(0L, pkg.ReadLong());
                }
                // The map's tail, only on a map tree.
                if (pkg.GetPos() < pkg.Size())
                {
                    mapStart = Clip(pkg.ReadString(), MaxIdLength);
                    int oldCount = pkg.ReadInt();
                    if (oldCount < 0 || oldCount > MaxIds)
                    {
                        return;
                    }
                    for (int i = 0; i < oldCount; i++)
                    {
                        oldBuild.Add(Clip(pkg.ReadString(), MaxIdLength));
                    }
                    freeResets = pkg.ReadInt();
                    freeMoves = pkg.ReadInt();
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Could not read a great tree update from the server: " + ex.Message);
                return;
            }

            // A different fingerprint means the server runs another tree. It is asked for once per
            // fingerprint, because _askedData remembers the last one asked for. With no local
            // definition nothing is asked.
            if (Def != null && fingerprint != Def.Fingerprint && fingerprint != _askedData)
            {
                _askedData = fingerprint;
                ZPackage dataRequest = new ZPackage();
                dataRequest.Write(StateVersion);
                SendToServer(DataAskRpc, dataRequest);
            }

            // The signature covers what changes the build and the totals shown. The undo seconds,
            // the reset wait and the per-source breakdown are left out, so an answer that differs
            // only there takes the quick path below.
            string sig = fingerprint + "|" + level + "|" + bosses + "|" + tally.Raw + "|" + tally.Earned + "|" + tally.Ceiling + "|" + tally.NextCeiling + "|" + tally.FromFree + "|" + spent + "|" + resets + "|" + string.Join(",", ids.ToArray()) + "|" + string.Join(",", new List<string>(recent.Keys).ToArray()) + "|" + mapStart + "|" + oldBuild.Count + "|" + freeResets + "|" + freeMoves;
            // Even on the quick path the reset deadline and the undo deadlines are refreshed,
            // since they are re-based on Now() each time; the node set and totals are kept as they
            // are.
            if (_stateAt > 0f && sig == _sig)
            {
                // An answer the client already has. Touch the clock, so a live server is not
                // mistaken for a dead one.
                _stateAt = Time.time;
                _resetReady = Now() + Math.Max(0L, resetLeft);
                foreach (KeyValuePair<string, long> pair in recent)
                {
                    Recent[pair.Key] = pair.Value;
                }
                return;
            }

            _sig = sig;
            // A changed answer replaces the held set and the undo deadlines outright rather than
            // merging, so a node the server dropped disappears here too.
            Owned.Clear();
            foreach (string id in ids)
            {
                Owned.Add(id);
            }
            Recent.Clear();
            foreach (KeyValuePair<string, long> pair in recent)
            {
                Recent[pair.Key] = pair.Value;
            }
            _tally = tally;
            _level = Math.Max(0, level);
            _bosses = Math.Max(0, bosses);
            _spent = Math.Max(0, spent);
            _resets = Math.Max(0, resets);
            _resetReady = Now() + Math.Max(0L, resetLeft);
            _stateAt = Time.time;
            // TakeMap must run before Mirror, because Mirror encodes the map build with StartId,
            // which reads the start TakeMap has just set.
            TakeMap(mapStart, oldBuild, freeResets, freeMoves);
            Recalculate();
            Mirror();
        }

        /// <summary>The tree the server runs, sent when the client's fingerprint differs.</summary>
        private static void OnData(long sender, ZPackage pkg)
        {
            // The host never takes a tree from itself; it already runs ServerDef.
            if (ZNet.instance == null || pkg == null || !ConfigSync.FromServer(sender) || ZNet.instance.IsServer())
            {
                return;
            }
            string text;
            try
            {
                if (pkg.ReadInt() != StateVersion)
                {
                    return;
                }
                // Unpack throws on a text over 4 MB or on bytes that are not gzip; either lands in
                // the catch and the current tree stays.
                text = Unpack(pkg.ReadByteArray());
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("The server's great tree could not be read, so this window shows the mod's own tree. " + ex.Message);
                return;
            }
            // A tree that fails Build is dropped and the previous one stays in use. The client's
            // own added pages are put back onto it inside Build.
            TreeDef def = Build(text, "the server's tree");
            if (def == null)
            {
                return;
            }
            // The forest and the map are kept apart.
            if (def.IsMap)
            {
                _sentMap = def;
            }
            else
            {
                _sent = def;
            }
            _viewVersion++;
            Plugin.Log.LogInfo("The great tree follows the server's own tree this session (" + def.Nodes.Count + " nodes).");
            // The flag is not cleared by Reset, so the player sees this notice once per game
            // session.
            if (!_warnedData)
            {
                _warnedData = true;
                Tell(Loc.T("t21_msg_data"));
            }
            Recalculate();
        }

        /// <summary>The tree text, gzipped for the wire.</summary>
        internal static byte[] Pack(string text)
        {
            // The GZipStream is closed before ToArray, because the compressed stream's last block
            // and trailer are only written on close; reading the buffer inside the inner using
            // would give a cut-off archive.
            using (MemoryStream stream = new MemoryStream())
            {
                using (GZipStream zip = new GZipStream(stream, CompressionLevel.Optimal))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(text ?? "");
                    zip.Write(bytes, 0, bytes.Length);
                }
                return stream.ToArray();
            }
        }

        internal static string Unpack(byte[] data)
        {
            using (MemoryStream input = new MemoryStream(data ?? new byte[0]))
            {
                using (GZipStream zip = new GZipStream(input, CompressionMode.Decompress))
                {
                    using (MemoryStream output = new MemoryStream())
                    {
                        // Read in 16 KB chunks with a running total, so a small package that
                        // expands to more than 4 MB throws instead of filling memory.
                        byte[] buffer = new byte[16384];
                        int total = 0;
                        int read;
                        while ((read = zip.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            total += read;
                            // A tree is a few tens of kilobytes. A bomb is not unpacked.
                            if (total > 4 * 1024 * 1024)
                            {
                                throw new InvalidDataException("the tree is larger than 4 MB");
                            }
                            output.Write(buffer, 0, read);
                        }
                        return Encoding.UTF8.GetString(output.ToArray());
                    }
                }
            }
        }

        // ------------------------------------------------------------------ changes (server)

        // A text from the server, by its key. The server sends keys, never words.
        private static void OnNotice(long sender, ZPackage pkg)
        {
            // Only the server may send notices. The package is key, argument count and arguments;
            // there is no version field.
            if (ZNet.instance == null || pkg == null || !ConfigSync.FromServer(sender))
            {
                return;
            }
            string key;
            string[] args;
            int count;
            try
            {
                key = pkg.ReadString();
                count = pkg.ReadInt();
                // More than four arguments drops the message, and each argument is cut to 80
                // characters.
                if (count < 0 || count > 4)
                {
                    return;
                }
                args = new string[count];
                for (int i = 0; i < count; i++)
                {
                    args[i] = Clip(pkg.ReadString(), 80);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Could not read a great tree message from the server: " + ex.Message);
                return;
            }
            // Because && binds tighter than ||, the key is refused either when it has none of the
            // three prefixes or when the English table does not know it.
            if (key == null || (!key.StartsWith("t21_msg_", StringComparison.Ordinal) && !key.StartsWith("tpoe_msg_", StringComparison.Ordinal) && !key.StartsWith("tree_", StringComparison.Ordinal) || !Loc.Has("English", key)))
            {
                return;
            }
            // A node named in an argument is shown by its name in the client's language, a
            // region likewise.
            for (int i = 0; i < args.Length; i++)
            {
                // "@" marks a node id and is replaced by that node's localized name, or an empty
                // string when the node is unknown; "#" marks a region id, replaced by RegionName.
                if (args[i].StartsWith("@", StringComparison.Ordinal))
                {
                    args[i] = NodeName(Def == null ? null : Def.Of(args[i].Substring(1)));
                }
                else if (args[i].StartsWith("#", StringComparison.Ordinal))
                {
                    args[i] = RegionName(args[i].Substring(1));
                }
            }
            object[] shown = args;
            Tell(Loc.T(key, shown));
        }

        /// <summary>The server asks the client to pay coins for a respec or a refund.</summary>
        private static void OnPay(long sender, ZPackage pkg)
        {
            // Amounts outside 1 to 100000 are ignored, and so is a message when no local player
            // exists.
            if (ZNet.instance == null || pkg == null || !ConfigSync.FromServer(sender))
            {
                return;
            }
            int amount;
            try
            {
                amount = pkg.ReadInt();
            }
            catch (Exception)
            {
                return;
            }
            Player player = Player.m_localPlayer;
            if (player == null || amount <= 0 || amount > 100000)
            {
                return;
            }
            // Takes what the character has, up to the amount, and reports the coins actually
            // taken, which can be fewer than asked.
            int taken = TakeCoins(player, amount);
            if (taken > 0)
            {
                Tell(Loc.T("t21_msg_paid", taken.ToString(CultureInfo.InvariantCulture)));
            }
        }

        /// <summary>Coins in the inventory plus the coin wallet.</summary>
        internal static int Coins()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return 0;
            }
            Inventory inventory = player.GetInventory();
            // "$item_coins" is the game's coin token; the wallet's count is added to the
            // inventory's.
            return (inventory != null ? inventory.CountItems("$item_coins", -1, true) : 0) + CoinWallet.Held(player);
        }

        internal static bool CanPay(int price)
        {
            return price <= 0 || Coins() >= price;
        }

        /// <summary>
        /// Inventory coins go first, then the wallet. Example: 200 asked with 150 in the inventory
        /// and 100 in the wallet removes 150, sets the wallet to 50 and returns 200. With 150 and
        /// 20 it returns 170.
        /// </summary>
        private static int TakeCoins(Player player, int amount)
        {
            Inventory inventory = player.GetInventory();
            int fromInventory = inventory == null ? 0 : Math.Min(amount, inventory.CountItems("$item_coins", -1, true));
            if (fromInventory > 0)
            {
                inventory.RemoveItem("$item_coins", fromInventory, -1, true);
            }
            int left = amount - fromInventory;
            int wallet = CoinWallet.Held(player);
            int fromWallet = Math.Min(left, wallet);
            if (fromWallet > 0)
            {
                CoinWallet.Set(player, wallet - fromWallet);
            }
            return fromInventory + fromWallet;
        }

        /// <summary>
        /// What taking a node back costs, in coins: RefundPrice per point, and nothing while the
        /// undo window is still open or the node does nothing.
        /// </summary>
        internal static int BackPrice(TreeNodeDef node)
        {
            // A null node, one switched off, or one inert under the provided features costs
            // nothing to give back.
            if (node == null || TreeModel.Inert(node, Off, Provided))
            {
                return 0;
            }
            long was;
            // Free while the undo deadline lies ahead; otherwise price per point times the node's
            // cost. Example: RefundPrice 5 and a node costing 3 gives 15.
            return Recent.TryGetValue(node.Id, out was) && was > Now() ? 0 : RefundPrice * node.Cost;
        }

        /// <summary>
        /// Zero once the reset deadline has passed; otherwise the seconds still to wait.
        /// </summary>
        internal static long ResetSecondsLeft()
        {
            long now = Now();
            return _resetReady <= now ? 0L : _resetReady - now;
        }

        /// <summary>Builds the bonus set from the nodes the server says the character holds.</summary>
        private static void Recalculate()
        {
            // Every derived collection is cleared first, so a tree switched off or a state dropped
            // leaves no bonus behind. Nodes are summed only with a definition, the tree on and a
            // state present.
            TreeDef def = Def;
            Sums.Clear();
            Capped.Clear();
            SkillDamage.Clear();
            Marks.Clear();
            UpgradeTree.Bonus bonus = default(UpgradeTree.Bonus);
            if (def != null && On && _stateAt > 0f)
            {
                // TreeModel.Sum also fills Capped with the stats held at their cap, which
                // StatLines and AtCeiling read.
                foreach (KeyValuePair<string, float> sum in TreeModel.Sum(def, Owned, Off, Provided, UpgradeTree.Power, PresetId, Capped))
                {
                    // The raw sum is kept for Stat, which runs it through TreeModel.Applied again
                    // when read; stats with no definition still land here but add nothing else.
                    Sums[sum.Key] = sum.Value;
                    TreeStatDef stat;
                    if (!def.Stats.TryGetValue(sum.Key, out stat))
                    {
                        continue;
                    }
                    float value = TreeModel.Applied(stat, sum.Value);
                    switch (stat.Kind)
                    {
                        case "own":
                            Own(ref bonus, stat.Id, value);
                            break;
                        // The skill name is parsed against the game's enum; a name that does not
                        // parse adds nothing, and several stats naming one skill add up.
                        case "skill":
                            Skills.SkillType skill;
                            if (Enum.TryParse(stat.Skill, out skill))
                            {
                                float had;
                                SkillDamage.TryGetValue(skill, out had);
                                SkillDamage[skill] = had + value;
                            }
                            break;
                        case "mark":
                            // The raw sum is stored, not the applied value, and only when the code
                            // is non-empty and the applied value is above zero; AddMarks
                            // multiplies it by the affix unit.
                            if (stat.Code.Length > 0 && value > 0f)
                            {
                                Marks[stat.Code] = sum.Value;
                            }
                            break;
                    }
                }
            }
            _bonus = bonus;
            _viewVersion++;
            // A new node moves the bonus an affix line shows, so the lines are drawn again.
            LootMarks.Touch();
            LootMarks.Forget(Player.m_localPlayer);
            Tuning.ApplyToPlayer(Player.m_localPlayer);
            System.Action handler = Changed;
            if (handler == null)
            {
                return;
            }
            // Each subscriber runs in its own try, so one that throws is reported and the others
            // still run.
            foreach (Delegate sub in handler.GetInvocationList())
            {
                try
                {
                    ((System.Action)sub)();
                }
                catch (Exception ex)
                {
                    CysaRa.Api.MidgardApi.Tripped("the great tree changing", ex);
                }
            }
        }

        /// <summary>
        /// Maps a stat id onto UpgradeTree.Bonus, field for field. A stat id not known here adds
        /// nothing.
        /// </summary>
        private static void Own(ref UpgradeTree.Bonus bonus, string id, float value)
        {
            // An id not in this switch adds nothing. Each case adds, so two stats mapping onto one
            // field add up.
            switch (id)
            {
                case "health": bonus.Health += value; break;
                case "stamina": bonus.Stamina += value; break;
                case "eitr": bonus.Eitr += value; break;
                case "health_regen": bonus.HealthRegen += value; break;
                case "stamina_regen": bonus.StaminaRegen += value; break;
                case "eitr_regen": bonus.EitrRegen += value; break;
                case "stamina_cost": bonus.StaminaCost += value; break;
                case "carry": bonus.Carry += value; break;
                case "damage": bonus.DamageDealt += value; break;
                case "damage_taken": bonus.DamageTaken += value; break;
                case "skill_gain": bonus.SkillGain += value; break;
                case "creature_loot": bonus.CreatureLoot += value; break;
                case "pickup_range": bonus.PickupRange += value; break;
                case "build_reach": bonus.BuildRange += value; break;
                case "run_speed": bonus.RunSpeed += value; break;
                // Comfort is counted in whole points.
                case "comfort": bonus.Comfort += Mathf.RoundToInt(value); break;
            }
        }

        internal static float SkillGain(Skills.SkillType skill)
        {
            float value;
            // Zero unless a state is active, so an old value never shows once the state is
            // cleared.
            return Active && SkillDamage.TryGetValue(skill, out value) ? value : 0f;
        }

        /// <summary>A tree stat's total by its id. 0 when the tree is off or no node holds it.</summary>
        internal static float Stat(string id)
        {
            float sum;
            TreeStatDef def;
            // Returns the applied value, recomputed from the raw sum on each call; zero when
            // inactive, for a null id, with no definition, or when no held node carries the stat.
            return !Active || id == null || Def == null || !Sums.TryGetValue(id, out sum) || !Def.Stats.TryGetValue(id, out def)
                ? 0f
                : TreeModel.Applied(def, sum);
        }

        /// <summary>Whether a stat is held at its capped value.</summary>
        internal static bool AtCeiling(string id)
        {
            // A null id is never capped; Capped is rebuilt by each Recalculate.
            return id != null && Capped.Contains(id);
        }

        /// <summary>Adds the character's marks from the tree to the affix sums.</summary>
        private static void AddMarks(Player player, Dictionary<string, float> sums)
        {
            // Marks are added only for the local player and only while the tree is active and
            // holds at least one mark.
            if (player == null || !ReferenceEquals(player, Player.m_localPlayer) || !MarksOn)
            {
                return;
            }
            foreach (KeyValuePair<string, float> mark in Marks)
            {
                LootMarks.Affix affix = LootMarks.Find(mark.Key);
                if (affix != null)
                {
                    // A mark whose code LootMarks does not know is skipped.
                    LootMarks.Give(sums, mark.Key, mark.Value * affix.Unit);
                }
            }
        }

        /// <summary>Puts the build back on the character, so it can be carried to another world.</summary>
        private static void Mirror()
        {
            Player player = Player.m_localPlayer;
            TreeDef def = Def;
            // Skipped without a player, custom data or a tree with nodes, so an empty tree never
            // overwrites a carried build.
            if (player == null || player.m_customData == null || def == null || def.Nodes.Count == 0)
            {
                return;
            }
            // The map and the forest each keep their own key.
            if (def.IsMap)
            {
                // The map's code includes the start node, so another world can rebuild it from
                // there.
                player.m_customData[MapCarriedKey] = TreeModel.Encode(def, Owned, StartId);
            }
            else
            {
                player.m_customData[CarriedKey] = TreeModel.Encode(def, Owned);
            }
        }

        /// <summary>
        /// Points another system has earned for the character, kept per source. Only a larger
        /// claim replaces the one before. Client only.
        /// </summary>
        internal static void Claim(Player player, int points, string source)
        {
            // Only the local player's claims are kept, and a null or empty source is ignored.
            if (player == null || !ReferenceEquals(player, Player.m_localPlayer) || player.m_customData == null || string.IsNullOrEmpty(source))
            {
                return;
            }
            // The cleaned key is both what is stored and what is sent, so the server's second
            // cleaning of it changes nothing.
            string key = CleanSource(source);
            if (key.Length == 0)
            {
                return;
            }
            Dictionary<string, int> claims = ReadClaims(Carried(player, FreeKey, MaxIds));
            int had;
            claims.TryGetValue(key, out had);
            // Clamped to 0 through 500. Example: with 20 stored, a claim of 15 changes nothing and
            // a claim of 30 replaces it.
            int value = Mathf.Clamp(points, 0, 500);
            if (value <= had)
            {
                return;
            }
            claims[key] = value;
            // Kept on the character, so dying or crashing does not cost the points.
            player.m_customData[FreeKey] = WriteClaims(claims);
            // Stored even while the tree is off; the server picks it up from the next request's
            // claims text.
            if (On)
            {
                SendClaim(key, value);
            }
        }

        /// <summary>
        /// Lower-cased, then only a to z, digits, dots and underscores are kept, stopping at 32
        /// characters. Example: "My Mod!" becomes "mymod", and a source with no allowed character
        /// becomes empty, which callers refuse.
        /// </summary>
        internal static string CleanSource(string source)
        {
            StringBuilder sb = new StringBuilder();
            string s = (source ?? "").ToLowerInvariant();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '.' || c == '_')
                {
                    sb.Append(c);
                }
                if (sb.Length >= 32)
                {
                    break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Pieces without a colon, or with it first, are skipped; a value must be a positive
        /// invariant integer and is capped at 500. Example: "a:10,b:x,c:700" gives a=10 and c=500.
        /// A later piece with the same key wins, and reading stops once 16 keys are held.
        /// </summary>
        internal static Dictionary<string, int> ReadClaims(string text)
        {
            Dictionary<string, int> claims = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (string piece in (text ?? "").Split(','))
            {
                // LastIndexOf, so a source that ever carries a colon still reads back whole.
                int split = piece.LastIndexOf(':');
                if (split <= 0)
                {
                    continue;
                }
                string key = CleanSource(piece.Substring(0, split));
                int value;
                if (key.Length > 0 && int.TryParse(piece.Substring(split + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) && value > 0)
                {
                    claims[key] = Math.Min(500, value);
                }
                if (claims.Count >= 16)
                {
                    break;
                }
            }
            return claims;
        }

        /// <summary>
        /// Pairs are written as "key:value", joined by commas; ReadClaims reads exactly this shape.
        /// </summary>
        internal static string WriteClaims(Dictionary<string, int> claims)
        {
            List<string> pieces = new List<string>();
            foreach (KeyValuePair<string, int> pair in claims)
            {
                pieces.Add(pair.Key + ":" + pair.Value.ToString(CultureInfo.InvariantCulture));
            }
            // Sorted, so the same claims always write the same string.
            pieces.Sort(StringComparer.Ordinal);
            return string.Join(",", pieces.ToArray());
        }

        // ------------------------------------------------------------------ for the window

        /// <summary>Where a node stands for this character.</summary>
        internal enum Spot
        {
            /// <summary>
            /// Owned is held and working; Open can be taken now; Short fails only on points; Locked
            /// has no held neighbour or no node; Bosses needs more bosses; Needs waits on a
            /// feature.
            /// </summary>
            Owned,
            Open,
            Short,
            Locked,
            Bosses,
            Needs,
            /// <summary>A node the server has switched off.</summary>
            Off,
            /// <summary>Held, and switched off or doing nothing.</summary>
            OffOwned
        }

        /// <summary>
        /// The checks follow the server's Refusal order: held, switched off, missing feature,
        /// bosses, a held neighbour, then points. So the window shows the reason the server would
        /// give first.
        /// </summary>
        internal static Spot StateOf(TreeNodeDef node)
        {
            if (node == null)
            {
                return Spot.Locked;
            }
            bool off = Off.Contains(node.Id);
            if (Owned.Contains(node.Id))
            {
                // Off was computed above, so the inert check passes no off set and looks only at
                // the provided features.
                return off || TreeModel.Inert(node, null, Provided) ? Spot.OffOwned : Spot.Owned;
            }
            if (off)
            {
                return Spot.Off;
            }
            if (node.Needs.Length > 0 && !Provided.Contains(node.Needs))
            {
                return Spot.Needs;
            }
            if (node.Bosses > _bosses)
            {
                return Spot.Bosses;
            }
            // A node with no taken neighbour is locked, as the server would refuse it.
            if (!TreeModel.Touches(Def, Owned, node.Id, StartId))
            {
                return Spot.Locked;
            }
            // A debt refuses every node while it lasts, the same rule the server applies.
            return node.Cost <= Available && Over <= 0 ? Spot.Open : Spot.Short;
        }

        /// <summary>Can this node be given back? A leaf only.</summary>
        internal static bool CanTakeBack(TreeNodeDef node)
        {
            // Only a held node that TreeModel.CanRelease allows, under the same start node the
            // server uses.
            return node != null && Owned.Contains(node.Id) && TreeModel.CanRelease(Def, Owned, node.Id, StartId);
        }

        /// <summary>The plan. The client's own; the server only sees it when it is followed.</summary>
        internal static void SetPlan(List<string> ids)
        {
            // Ids the current definition does not know and repeats are dropped; the rest keep
            // their order. Only the client holds the plan until SendFollow sends it.
            Planned.Clear();
            if (ids != null)
            {
                foreach (string id in ids)
                {
                    if (Def != null && Def.Of(id) != null && !Planned.Contains(id))
                    {
                        Planned.Add(id);
                    }
                }
            }
            _viewVersion++;
        }

        /// <summary>The character's build as a shareable code.</summary>
        internal static string CurrentCode()
        {
            // Empty without a definition; the map's code carries the start so it can be rebuilt
            // elsewhere.
            TreeDef def = Def;
            if (def == null)
            {
                return "";
            }
            // The map's code carries the start node.
            return def.IsMap ? TreeModel.Encode(def, Owned, StartId) : TreeModel.Encode(def, Owned);
        }

        /// <summary>What is needed for the next level.</summary>
        internal static int NextLevelNeed()
        {
            TreeDef def = Def;
            // Zero without a definition; otherwise what the next level above the server's level
            // needs at the current speed.
            return def == null ? 0 : TreeModel.Need(def, _level + 1, Speed);
        }

        /// <summary>The highest level this character can reach with the bosses it has beaten.</summary>
        internal static int LevelTop()
        {
            TreeDef def = Def;
            if (def == null)
            {
                return 0;
            }
            // The definition's top level, lowered to the ceiling its level ceilings give for the
            // bosses beaten.
            return Math.Min(def.MaxLevel, TreeModel.CeilingFor(def.LevelCeilings, _bosses));
        }

        /// <summary>
        /// The node's own name key first, then its cluster's name, then the bare id. Text falls
        /// back to the id when a key is unknown.
        /// </summary>
        internal static string NodeName(TreeNodeDef node)
        {
            if (node == null)
            {
                return "";
            }
            if (node.Name.Length > 0)
            {
                return Text(node.Name, node.Id);
            }
            TreeClusterDef cluster;
            cluster = Def != null && Def.Clusters.TryGetValue(node.Cluster, out cluster) ? cluster : null;
            return cluster == null ? node.Id : Text(cluster.Name, node.Id);
        }

        /// <summary>
        /// A node with a name of its own but no gloss shows none, rather than borrowing its
        /// cluster's gloss.
        /// </summary>
        internal static string NodeGloss(TreeNodeDef node)
        {
            if (node == null)
            {
                return "";
            }
            if (node.Gloss.Length > 0)
            {
                return Text(node.Gloss, "");
            }
            if (node.Name.Length > 0)
            {
                return "";
            }
            TreeClusterDef cluster;
            cluster = Def != null && Def.Clusters.TryGetValue(node.Cluster, out cluster) ? cluster : null;
            return cluster == null ? "" : Text(cluster.Gloss, "");
        }

        internal static string ClusterName(TreeNodeDef node)
        {
            TreeClusterDef cluster;
            // Empty without a cluster; otherwise its name, with its gloss in parentheses when
            // there is one.
            cluster = node != null && Def != null && Def.Clusters.TryGetValue(node.Cluster, out cluster) ? cluster : null;
            if (cluster == null)
            {
                return "";
            }
            string gloss = Text(cluster.Gloss, "");
            return Text(cluster.Name, cluster.Id) + (gloss.Length > 0 ? " (" + gloss + ")" : "");
        }

        /// <summary>A localized text by its key, or the fallback when the key is unknown.</summary>
        internal static string Text(string key, string fallback)
        {
            // The English table decides whether a key exists, so a key missing there falls back
            // even if another language has it.
            return string.IsNullOrEmpty(key) || !Loc.Has("English", key) ? fallback : Loc.T(key);
        }

        /// <summary>
        /// What one node adds, multiplied through the power and the preset, as the lines the
        /// window shows. The flag marks a negative stat.
        /// </summary>
        internal static List<KeyValuePair<string, bool>> StatLines(TreeNodeDef node)
        {
            List<KeyValuePair<string, bool>> lines = new List<KeyValuePair<string, bool>>();
            TreeDef def = Def;
            if (node == null || def == null)
            {
                return lines;
            }
            float multiple;
            float[] shape;
            // Power times the preset's first number. Example: a node stat of 0.5 with a multiple
            // of 2 shows "+1", and an inverted stat shows "-1".
            multiple = UpgradeTree.Power * (def.Presets.TryGetValue(PresetId, out shape) ? shape[0] : 1f);
            foreach (KeyValuePair<string, float> stat in node.Stats)
            {
                TreeStatDef def1;
                if (!def.Stats.TryGetValue(stat.Key, out def1))
                {
                    continue;
                }
                float value = stat.Value * multiple;
                string line;
                if (def1.Kind == "mark")
                {
                    // A mark line shows the size only, with no sign.
                    line = Text(def1.Text, def1.Id).Replace("{0}", Number(Math.Abs(value)));
                }
                else
                {
                    float shown = def1.Invert ? -value : value;
                    line = Text(def1.Text, def1.Id).Replace("{0}", (shown >= 0f ? "+" : "-") + Number(Math.Abs(shown)));
                }
                if (Capped.Contains(def1.Id) && Owned.Contains(node.Id))
                {
                    line += " " + Loc.T("t21_ui_capped");
                }
                // The flag comes from the node's own raw value, not the shown one, so an inverted
                // stat keeps the sign it was written with.
                lines.Add(new KeyValuePair<string, bool>(line, stat.Value < 0f));
            }
            return lines;
        }

        /// <summary>
        /// Within 0.05 of a whole number the integer is shown, else one decimal. Example: 2.97
        /// shows "3", 2.4 shows "2.4", 2.06 shows "2.1".
        /// </summary>
        private static string Number(float value)
        {
            return Math.Abs(value - Mathf.Round(value)) < 0.05f
                ? Mathf.RoundToInt(value).ToString(CultureInfo.InvariantCulture)
                : value.ToString("0.#", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Shown in the screen centre when a player exists, and printed to the console as well; a
        /// console error is swallowed so it never stops the caller.
        /// </summary>
        internal static void Tell(string text)
        {
            Player player = Player.m_localPlayer;
            if (player != null)
            {
                player.Message(MessageHud.MessageType.Center, text);
            }
            // Also to the console, where a command may have asked for it.
            try
            {
                Console.instance?.Print(text);
            }
            catch (Exception)
            {
            }
        }

        internal static string Clip(string text, int max)
        {
            // Null becomes an empty string; a longer text is cut to max characters.
            return text == null ? "" : text.Length > max ? text.Substring(0, max) : text;
        }

        internal static long Now()
        {
            // Whole Unix seconds in UTC. Client and server deadlines both use it, the client only
            // after re-basing the server's seconds left.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        internal static string GuideText()
        {
            // Empty while the tree is off; otherwise the guide filled with the current prices and
            // undo window.
            return On ? Loc.T("t21_guide_body", UpgradeTree.KeyText()) + "\n\n" + Loc.T("t21_guide_respec", RefundPrice.ToString(CultureInfo.InvariantCulture), UndoWindow.ToString(CultureInfo.InvariantCulture), ResetPrice.ToString(CultureInfo.InvariantCulture)) : "";
        }

        /// <summary>Switches one node off or back on, through the admin panel's setting.</summary>
        internal static void SwitchNode(string id)
        {
            // Reads the switched-off setting as a list, lower-cased and with repeats dropped. A
            // node now off is switched on, otherwise off, and the new list goes to the admin panel
            // setting.
            TreeDef def = Def;
            if (def == null || string.IsNullOrEmpty(id))
            {
                return;
            }
            List<string> list = new List<string>();
            foreach (string part in (NodesOff == null ? "" : NodesOff.Value ?? "").Split(new[] { ',', ';', ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string one = part.Trim().ToLowerInvariant();
                if (one.Length > 0 && !list.Contains(one))
                {
                    list.Add(one);
                }
            }
            // True means the node is off now and is being switched back on.
            bool on = Off.Contains(id);
            if (on)
            {
                list.Remove(id);
                TreeNodeDef node = def.Of(id);
                // Example: the list holds cluster "forge" and the id is one of its nodes; "forge"
                // comes off the list and every other node of that cluster goes on by id, so only
                // the named node turns on.
                if (node != null && (list.Contains(node.Cluster) || list.Contains(node.Theme)))
                {
                    // The node is switched off as part of its cluster or theme: the group comes
                    // off the list and its other nodes go on it one by one.
                    string key = list.Contains(node.Cluster) ? node.Cluster : node.Theme;
                    list.Remove(key);
                    foreach (TreeNodeDef other in def.Nodes)
                    {
                        if (other.Id != id && (other.Cluster == key || other.Theme == key) && !list.Contains(other.Id))
                        {
                            list.Add(other.Id);
                        }
                    }
                }
            }
            else
            {
                list.Add(id);
            }
            string note = AdminPanel.SwitchTreeSetting("Great tree nodes off", string.Join(", ", list.ToArray()));
            Tell(Loc.T(on ? "t21_msg_switched_on" : "t21_msg_switched_off", NodeName(def.Of(id))) + (note.Length > 0 ? "\n" + note : ""));
        }

        // -------------------------------------------------------------- the map tree
        //
        // A second tree, with its own graph and its own saved records.

        internal const string MapResource = "CysaRa.Data.treepoe.json";
        /// <summary>
        /// The map's own files and key. OpStart and OpMoved reach ActMap through Act's default
        /// case.
        /// </summary>
        internal const string MapOverrideFile = "cysara-treepoe.json";
        internal const string MapCarriedKey = "MP_Tree3";
        internal const int OpStart = 6;
        internal const int OpMoved = 7;
        internal static Synced<bool> MapEnabled;

        /// <summary>
        /// The map's definitions, kept apart from the forest's. _mapWas is the last MapOn value
        /// Tick saw, so a toggle is noticed once.
        /// </summary>
        private static TreeDef _embeddedMap;
        private static string _embeddedMapText;
        private static TreeDef _sentMap;
        private static TreeDef _serverMap;
        private static string _serverMapText;
        private static bool _mapWas;

        /// <summary>
        /// The map needs the whole tree on as well as its own setting.
        /// </summary>
        internal static bool MapOn
        {
            get { return On && MapEnabled != null && MapEnabled.Value; }
        }

        /// <summary>The map tree the mod ships with, read once, kept apart from the forest's.</summary>
        internal static TreeDef EmbeddedMap
        {
            get
            {
                if (_embeddedMap == null)
                {
                    LoadEmbeddedMap();
                }
                return _embeddedMap;
            }
        }

        /// <summary>The start node the character's map build grows from.</summary>
        internal static string StartId
        {
            // The character's start only on a map whose definition knows it as a start; otherwise
            // the definition's root, and "root" with no definition at all. RecordStart applies the
            // same rule on the server.
            get
            {
                TreeDef def = Def;
                if (def == null)
                {
                    return "root";
                }
                return def.IsMap && def.IsStart(_start) ? _start : def.Root;
            }
        }

        /// <summary>True once the character has picked a start.</summary>
        internal static bool StartPicked
        {
            // True once the server has reported any start; ClearMap empties it.
            get { return _start.Length > 0; }
        }

        /// <summary>The region of the character's start, for the window's title.</summary>
        internal static string StartRegion
        {
            // Empty unless the definition in use is a map.
            get { return Def != null && Def.IsMap ? Def.RegionOfStart(StartId) : ""; }
        }

        /// <summary>The build a move of start replaced, offered to be rebuilt.</summary>
        internal static IReadOnlyList<string> OldBuild
        {
            get { return MovedFrom; }
        }

        /// <summary>Moves the character can still make for nothing.</summary>
        internal static int FreeMovesLeft
        {
            get { return _freeMoves; }
        }

        /// <summary>The map tree the mod ships with, read once.</summary>
        private static void LoadEmbeddedMap()
        {
            // Unlike the forest, a text that fails Build also leaves an empty TreeDef, so a bad
            // map file is read once and not again.
            try
            {
                using (Stream stream = typeof(GreatTree).Assembly.GetManifestResourceStream(MapResource))
                {
                    if (stream == null)
                    {
                        Plugin.Log.LogError("The great tree map's data file is missing from the mod, so the map stays empty. The pages still work.");
                        _embeddedMap = new TreeDef();
                        return;
                    }
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        _embeddedMapText = reader.ReadToEnd();
                        _embeddedMap = Build(_embeddedMapText, "the mod's own map") ?? new TreeDef();
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("The great tree map's data file could not be read, so the map stays empty. " + ex.Message);
                _embeddedMap = new TreeDef();
            }
        }

        /// <summary>The server's own map file in the config folder, read once. Only a map is taken.</summary>
        private static void LoadServerMapDef()
        {
            // Cleared first, so a file removed since the last load is no longer used. A file that
            // reads but is not a map is logged and ignored.
            _serverMap = null;
            _serverMapText = null;
            string path = Path.Combine(Paths.ConfigPath, MapOverrideFile);
            if (!File.Exists(path))
            {
                return;
            }
            try
            {
                string text = File.ReadAllText(path, Encoding.UTF8);
                TreeDef def = Build(text, path);
                if (def != null && def.IsMap)
                {
                    _serverMap = def;
                    _serverMapText = text;
                    Plugin.Log.LogInfo("The great tree map uses the server's own map from " + path + " (" + def.Nodes.Count + " nodes, revision " + def.Revision + ").");
                }
                else if (def != null)
                {
                    Plugin.Log.LogWarning("The great tree map left " + path + " alone, it is not a map (format 3), so it uses the mod's own map.");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("The great tree map could not read " + path + ", so it uses the mod's own map. " + ex.Message);
            }
        }

        // The map's own client state: where the character starts and the build a move replaced.
        private static string _start = "";
        private static readonly List<string> MovedFrom = new List<string>();
        private static int _freeResets;
        private static int _freeMoves;

        /// <summary>
        /// Called by ClearClient, so everything the map tail set is dropped with the rest.
        /// </summary>
        private static void ClearMap()
        {
            _start = "";
            MovedFrom.Clear();
            _freeResets = 0;
            _freeMoves = 0;
        }

        /// <summary>
        /// What a state package carried for the map. When an old build first arrives and there
        /// is no plan, the old build becomes the plan.
        /// </summary>
        private static void TakeMap(string start, List<string> old, int freeResets, int freeMoves)
        {
            // True only when no old build was held before and one arrives now, so the plan is
            // filled from the old build once, and only when the plan is empty.
            bool wasEmpty = MovedFrom.Count == 0 && old.Count > 0;
            _start = start ?? "";
            MovedFrom.Clear();
            TreeDef def = Def;
            // Ids the current definition does not know and repeats are dropped, the order kept.
            foreach (string id in old)
            {
                if (def != null && def.Of(id) != null && !MovedFrom.Contains(id))
                {
                    MovedFrom.Add(id);
                }
            }
            if (wasEmpty && Planned.Count == 0)
            {
                Planned.AddRange(MovedFrom);
            }
            _freeResets = Math.Max(0, freeResets);
            _freeMoves = Math.Max(0, freeMoves);
        }

        /// <summary>The carried build: the map's own key when the map is on and has one, else the forest's.</summary>
        private static string CarriedCode(Player player)
        {
            // The map key wins only while the map is on and holds a code; otherwise the forest's
            // code is sent, so a first map request can seed from the forest build.
            if (MapOn)
            {
                string code = Carried(player, MapCarriedKey, 4000);
                if (code.Length > 0)
                {
                    return code;
                }
            }
            return Carried(player, CarriedKey, 4000);
        }

        /// <summary>Whether a node is switched on, waiting on nothing, and within the bosses beaten.</summary>
        internal static bool Allowed(TreeNodeDef node)
        {
            // The same reach rule as the server's AllowedFor, with the boss count the server last
            // reported.
            return node != null && !Off.Contains(node.Id) && (node.Needs.Length == 0 || Provided.Contains(node.Needs)) && node.Bosses <= _bosses;
        }

        /// <summary>The nodes in the order the character takes them, to a target, with what the trip costs.</summary>
        internal static List<string> PathFromHeld(string target, out int cost)
        {
            // cost stays -1 and the list is empty for an unknown or already held target.
            TreeDef def = Def;
            cost = -1;
            if (def == null || def.Of(target) == null || Owned.Contains(target))
            {
                return new List<string>();
            }
            return TreeModel.PathTo(def, Owned, StartId, target, Allowed, out cost);
        }

        /// <summary>Nothing while the move is free, ResetPrice once it is not.</summary>
        internal static int MoveStartPrice()
        {
            // Mirrors ActMap: free with an empty build, a free move left or a free reset left;
            // otherwise the reset price.
            return Owned.Count == 0 || _freeMoves > 0 || FreeResetLeft ? 0 : ResetPrice;
        }

        internal static void SendStart(string region)
        {
            int price = MoveStartPrice();
            if (price > 0 && !CanPay(price))
            {
                Tell(Loc.T("t21_msg_coins", price.ToString(CultureInfo.InvariantCulture), Coins().ToString(CultureInfo.InvariantCulture)));
                return;
            }
            SendAct(OpStart, region ?? "", null);
        }

        internal static void SendMoved(bool rebuild)
        {
            // The server treats anything other than "rebuild" as a declined offer and forgets the
            // old build either way.
            SendAct(OpMoved, rebuild ? "rebuild" : "fresh", null);
        }

        internal static void SendPath(string target)
        {
            // Sent as OpFollow with a one-entry list; on a map the server runs TreeModel.Rebuild
            // from the start with it.
            SendAct(OpFollow, "", new List<string> { target ?? "" });
        }

        /// <summary>A region's name, with its gloss in parentheses.</summary>
        internal static string RegionName(string region)
        {
            // An unknown region or no definition gives the text back as it came, null becoming
            // empty.
            TreeRegionDef def = Def?.RegionDef(region ?? "");
            if (def == null)
            {
                return region ?? "";
            }
            string gloss = Text(def.Gloss, "");
            return Text(def.Name, def.Id) + (gloss.Length > 0 ? " (" + gloss + ")" : "");
        }

        // -------------------------------------------------------------- server rules

        /// <summary>The start node a record grows from on this tree.</summary>
        private static string RecordStart(TreeDef def, TreeRecord record)
        {
            // The server's form of StartId: a record's start only counts on a map that knows it as
            // a start.
            return def.IsMap && def.IsStart(record.Start) ? record.Start : def.Root;
        }

        /// <summary>The server's reach rule for one record.</summary>
        private static Func<TreeNodeDef, bool> AllowedFor(TreeDef def, TreeRecord record)
        {
            // The off set and the boss count are worked out once here and captured, so the
            // returned check costs little per node.
            HashSet<string> off = OffOnServer(def);
            int bosses = BossesOf(record);
            return node => !off.Contains(node.Id) && (node.Needs.Length == 0 || Provided.Contains(node.Needs)) && node.Bosses <= bosses;
        }

        /// <summary>The records in a save file. With no file, none.</summary>
        private static Dictionary<long, TreeRecord> ReadRecords(string path)
        {
            // Empty without a path or file. A file that fails to parse also gives an empty result,
            // since the partial records are cleared.
            Dictionary<long, TreeRecord> records = new Dictionary<long, TreeRecord>();
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return records;
            }
            try
            {
                Parse(File.ReadAllText(path, Encoding.UTF8), records);
            }
            catch (Exception ex)
            {
                records.Clear();
                Plugin.Log.LogWarning("Great tree: could not read " + path + " to carry progress over. " + ex.Message);
            }
            return records;
        }

        /// <summary>Merges in what the other tree's file knows about each character.</summary>
        private static void MergeOther()
        {
            // The records of the tree not in use are merged into Records, so progress earned under
            // one tree counts under the other.
            TreeRecords.Merge(Records, ReadRecords(PathFor(!MapOn)));
        }

        /// <summary>
        /// The starting map build, once. The other tree's progress is copied first; then the
        /// build comes from the pages, the old upgrade tree, the carried code, or the old node
        /// list, and is moved onto the map from the best start.
        /// </summary>
        private static void SeedMap(long uid, TreeDef def, TreeRecord record, string carried, string oldNodes)
        {
            // Progress from the forest's record is copied first. The build then comes from the
            // first source that has one: the forest's page build, the old upgrade tree, the
            // carried code, the old node list. A page build that was empty stops here and the map
            // starts empty.
            TreeRecord inTheOther;
            ReadRecords(PathFor(false)).TryGetValue(record.Id, out inTheOther);
            TreeRecords.CopyProgress(inTheOther, record);
            bool hasPage;
            List<string> ids = TreeRecords.PageBuild(inTheOther, out hasPage);
            if (ids == null && hasPage)
            {
                Plugin.Log.LogInfo("Great tree map: " + record.Name + " had an empty build on the pages, so the map starts empty too.");
                return;
            }
            if (ids == null)
            {
                List<string> ours = UpgradeTree.OldNodes(record.Id);
                if (ours != null && ours.Count > 0)
                {
                    ids = ours;
                }
            }
            // Decode reports the start a map code names; a forest code names none and its ids are
            // moved like any other list below.
            if (ids == null && !string.IsNullOrEmpty(carried) && TreeModel.Decode(def, carried, out List<string> chosen, out _, out string owner))
            {
                if (owner.Length > 0)
                {
                    // A carried map code names its start, so it is rebuilt from there.
                    record.Start = owner;
                    TreeTally carriedTally = TallyOf(def, record);
                    // Rebuilt from an empty set under that start, within this world's rules and
                    // the points the record has earned.
                    foreach (string id in TreeModel.Rebuild(def, new HashSet<string>(StringComparer.Ordinal), owner, chosen, AllowedFor(def, record), carriedTally.Earned))
                    {
                        record.Nodes.Add(id);
                    }
                    Plugin.Log.LogInfo("Great tree map: " + record.Name + " starts with " + record.Nodes.Count + " node(s) carried from another world, within this world's rules.");
                    return;
                }
                ids = chosen;
            }
            if (ids == null && !string.IsNullOrEmpty(oldNodes))
            {
                ids = new List<string>(oldNodes.Split(','));
            }

            // Ids are trimmed, unknown ones and repeats dropped; with none left the record stays
            // empty.
            List<string> wanted = new List<string>();
            foreach (string id in ids ?? new List<string>())
            {
                string clean = (id ?? "").Trim();
                if (def.Of(clean) != null && !wanted.Contains(clean))
                {
                    wanted.Add(clean);
                }
            }
            if (wanted.Count == 0)
            {
                return;
            }
            TreeTally tally = TallyOf(def, record);
            // TreeModel.Move picks the start and what is kept. The whole wanted list becomes the
            // old build for the rebuild offer, and one free reset and one free move are granted.
            TreeMove move = TreeModel.Move(def, wanted, AllowedFor(def, record), tally.Earned);
            record.Start = move.Start;
            record.Nodes.Clear();
            record.Nodes.AddRange(move.Kept);
            record.OldBuild.Clear();
            record.OldBuild.AddRange(wanted);
            record.Moved = 1;
            record.FreeResets = 1;
            record.FreeMoves = 1;
            Notice(uid, "tpoe_msg_moved", move.Kept.Count.ToString(CultureInfo.InvariantCulture), move.Back.ToString(CultureInfo.InvariantCulture));
            bool roots = false;
            foreach (string id in wanted)
            {
                // Every id in wanted is known to the definition, so def.Of never returns null
                // here.
                if (def.Of(id).Theme == "roots")
                {
                    roots = true;
                }
            }
            if (roots && move.Start != def.Root)
            {
                Notice(uid, "tpoe_msg_moved_roots");
            }
            Plugin.Log.LogInfo("Great tree map: " + record.Name + " moved over to start " + move.Start + ", kept " + move.KeptPoints + " of " + move.OldPoints + " point(s), " + move.Back + " back to spend, the old build is the plan.");
        }

        /// <summary>A map act: moving the start, or answering the offer to rebuild.</summary>
        private static bool ActMap(long uid, TreeDef def, TreeRecord record, int op, string arg, HashSet<string> owned, TreeTally tally, int spent, long now)
        {
            // A forest tree answers no map op.
            if (!def.IsMap)
            {
                return false;
            }
            string start = RecordStart(def, record);
            switch (op)
            {
                case OpStart:
                {
                    // A start node's id, or a region's name.
                    string chosen = def.IsStart(arg) ? arg : def.RegionDef(arg) != null ? def.StartOf(arg) : "";
                    if (chosen.Length == 0)
                    {
                        Notice(uid, "t21_msg_nothing");
                        return false;
                    }
                    string region = def.RegionOfStart(chosen);
                    if (record.Start == chosen)
                    {
                        Notice(uid, "tpoe_msg_start_same", "#" + region);
                        return false;
                    }
                    // An empty build changes start for nothing: no price, no wait, no free move
                    // used.
                    if (record.Nodes.Count == 0)
                    {
                        // An empty build has nothing to move.
                        record.Start = chosen;
                        Notice(uid, "tpoe_msg_start", "#" + region);
                        return true;
                    }
                    // A free move costs nothing; otherwise the same price and wait as a respec.
                    bool free = record.FreeMoves > 0;
                    int price = 0;
                    if (!free)
                    {
                        // The wait after a reset, in seconds. A second reset inside it is refused
                        // unless a free reset is left.
                        long waitEnds = record.ResetAt + UpgradeTree.RespecWait * 60L;
                        bool zero = record.Resets == 0 || record.FreeResets > 0;
                        if (record.Resets > 0 && now < waitEnds && record.FreeResets <= 0)
                        {
                            // Minutes are rounded up and at least one. Example: 61 seconds left
                            // shows 2.
                            Notice(uid, "t21_msg_wait", Math.Max(1L, (waitEnds - now + 59) / 60).ToString(CultureInfo.InvariantCulture));
                            return false;
                        }
                        // Free for the first reset or while a free reset is left. The free count
                        // only drops when a reset has already happened, so the first move does not
                        // use it up.
                        price = zero ? 0 : ResetPrice;
                        if (record.Resets > 0 && record.FreeResets > 0)
                        {
                            record.FreeResets--;
                        }
                        record.Resets++;
                        record.ResetAt = now;
                    }
                    else
                    {
                        record.FreeMoves--;
                    }
                    // A move starts the build over under the new start; the undo times go with it.
                    record.Nodes.Clear();
                    record.TakenAt.Clear();
                    record.Start = chosen;
                    Notice(uid, "tpoe_msg_start_moved", "#" + region);
                    // Asked after the change, and nothing is sent for a price of zero.
                    Pay(uid, price);
                    Plugin.Log.LogInfo("Great tree map: " + record.Name + " moved their start to " + chosen + ".");
                    return true;
                }
                case OpMoved:
                {
                    // Refused with no old build, so the offer is answered once.
                    if (record.OldBuild.Count == 0)
                    {
                        return false;
                    }
                    if (arg == "rebuild")
                    {
                        // One new build under the start node, in the old build's order.
                        List<string> kept = TreeModel.Rebuild(def, owned, start, record.OldBuild, AllowedFor(def, record), tally.Earned - spent);
                        foreach (string id in kept)
                        {
                            record.Nodes.Add(id);
                            record.TakenAt[id] = now;
                        }
                        if (kept.Count > 0 && record.Start.Length == 0)
                        {
                            record.Start = start;
                        }
                        // Old-build ids still not held after the rebuild, reported alongside the
                        // count taken.
                        int left = 0;
                        foreach (string id in record.OldBuild)
                        {
                            if (!record.Nodes.Contains(id))
                            {
                                left++;
                            }
                        }
                        Notice(uid, "t21_msg_plan_done", kept.Count.ToString(CultureInfo.InvariantCulture), left.ToString(CultureInfo.InvariantCulture));
                    }
                    // A declined rebuild forgets the old build the same way; the offer is made once.
                    record.OldBuild.Clear();
                    return true;
                }
                default:
                    return false;
            }
        }

        /// <summary>The map's tail of a state package.</summary>
        private static void WriteMapTail(ZPackage pkg, TreeDef def, TreeRecord record)
        {
            // A forest state ends before this tail, which is how OnState tells the two apart.
            if (!def.IsMap)
            {
                return;
            }
            pkg.Write(record.Start ?? "");
            int old = Math.Min(record.OldBuild.Count, MaxIds);
            pkg.Write(old);
            for (int i = 0; i < old; i++)
            {
                pkg.Write(record.OldBuild[i]);
            }
            pkg.Write(record.FreeResets);
            pkg.Write(record.FreeMoves);
        }

        // -------------------------------------------------------------- server state

        private const int FileFormat = 2;
        private const int MaxName = 40;
        private const float Window = 10f;
        private const int MaxPerWindow = 20;

        /// <summary>
        /// _path is the records file now loaded, null before any. Records is keyed by character id;
        /// the two window maps are keyed by the sender's peer id; CarriedBosses holds the last
        /// non-negative boss count each character sent.
        /// </summary>
        private static string _path;
        private static TreeDef _server;
        private static string _serverText;
        private static bool _serverLoaded;
        private static readonly Dictionary<long, TreeRecord> Records = new Dictionary<long, TreeRecord>();
        private static readonly Dictionary<long, float> WindowStart = new Dictionary<long, float>();
        private static readonly Dictionary<long, int> WindowCount = new Dictionary<long, int>();
        private static readonly Dictionary<long, int> CarriedBosses = new Dictionary<long, int>();

        /// <summary>What the server decides on: its own tree file, else the mod's own.</summary>
        internal static TreeDef ServerDef
        {
            // Both override files are read on first use and again only after ResetServer; then
            // MapOn picks between the map and the forest.
            get
            {
                if (!_serverLoaded)
                {
                    _serverLoaded = true;
                    LoadServerDef();
                    LoadServerMapDef();
                }
                if (MapOn)
                {
                    return _serverMap ?? EmbeddedMap;
                }
                return _server ?? Embedded;
            }
        }

        /// <summary>The server's own tree file, read once. When it does not read, the mod's own tree.</summary>
        private static void LoadServerDef()
        {
            // Cleared first, so a removed file stops being used after a reset. A file that fails
            // Build keeps the embedded tree in use.
            _server = null;
            _serverText = null;
            string path = Path.Combine(Paths.ConfigPath, OverrideFile);
            if (!File.Exists(path))
            {
                return;
            }
            try
            {
                string text = File.ReadAllText(path, Encoding.UTF8);
                TreeDef def = Build(text, path);
                if (def != null)
                {
                    _server = def;
                    _serverText = text;
                    Plugin.Log.LogInfo("The great tree uses the server's own tree from " + path + " (" + def.Nodes.Count + " nodes, revision " + def.Revision + ").");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("The great tree could not read " + path + ", so it uses the mod's own tree. " + ex.Message);
            }
        }

        /// <summary>
        /// The source key under which TallyOf counts imported points; FreeRoom leaves it out of the
        /// room taken.
        /// </summary>
        internal const string ImportSource = "free:character import";

        // The router changes between worlds, so registration is redone for a new one.
        private static ZRoutedRpc _router;

        /// <summary>Register the great tree's RPCs on the game's router. Idempotent per router.</summary>
        internal static void RegisterRpcs()
        {
            // Request, act and data-ask go through Handle with their name, so one handler reads
            // all three; the other four go straight to the client handlers. Each registration has
            // its own try, so one failure does not stop the rest.
            ZRoutedRpc router = ZRoutedRpc.instance;
            if (router == null || ReferenceEquals(router, _router))
            {
                return;
            }
            _router = router;
            Register(router, RequestRpc, (sender, pkg) => Handle(sender, RequestRpc, pkg));
            Register(router, ActRpc, (sender, pkg) => Handle(sender, ActRpc, pkg));
            Register(router, DataAskRpc, (sender, pkg) => Handle(sender, DataAskRpc, pkg));
            Register(router, StateRpc, OnState);
            Register(router, NoticeRpc, OnNotice);
            Register(router, DataRpc, OnData);
            Register(router, PayRpc, OnPay);
            try
            {
                router.Register<string, Vector3>(FellRpc, OnFell);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Could not set up the " + FellRpc + " message, so CysaRa bosses give no great tree points this session. " + ex.Message);
            }
        }

        private static void Register(ZRoutedRpc router, string name, Action<long, ZPackage> handler)
        {
            try
            {
                router.Register<ZPackage>(name, handler);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Could not set up the " + name + " message, so the great tree will not answer this session. The rest of CysaRa is set up. " + ex.Message);
            }
        }

        private static void ResetServer()
        {
            // Clearing _serverLoaded makes ServerDef read both override files again on its next
            // use.
            Records.Clear();
            WindowStart.Clear();
            WindowCount.Clear();
            CarriedBosses.Clear();
            _path = null;
            _server = null;
            _serverText = null;
            _serverMap = null;
            _serverMapText = null;
            _serverLoaded = false;
        }

        // ------------------------------------------------------------------ handling

        private static void Handle(long uid, string rpc, ZPackage pkg)
        {
            // Each gate drops the message silently: not the server, no package, tree off, a sender
            // that is neither connected nor the host, over the rate limit, no known character, or
            // an empty tree.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || pkg == null || !On)
            {
                return;
            }
            // Only a connected peer, or the host itself.
            if (uid != ZNet.GetUID() && ZNet.instance.GetPeer(uid) == null)
            {
                return;
            }
            // The rate limit counts a message before the character is known, so rejected messages
            // still use up the window.
            if (!Allow(uid))
            {
                return;
            }
            long character;
            string name;
            string host;
            if (!Parties.Identify(uid, out character, out name, out host))
            {
                return;
            }
            TreeDef def = ServerDef;
            if (def == null || def.Nodes.Count == 0)
            {
                return;
            }
            // A data ask is answered before its package is read; its version field is never
            // checked.
            if (rpc == DataAskRpc)
            {
                SendData(uid);
                return;
            }

            int skillTotal = -1;
            int deeds = -1;
            int bosses = -1;
            string carried = "";
            string free = "";
            string claims = "";
            int op = 0;
            string arg = "";
            List<string> list = new List<string>();
            try
            {
                if (pkg.ReadInt() != StateVersion)
                {
                    return;
                }
                if (rpc == RequestRpc)
                {
                    // The client's fingerprint is read only to move past it.
                    pkg.ReadString();
                    skillTotal = Mathf.Clamp(pkg.ReadInt(), 0, 100000);
                    deeds = Mathf.Clamp(pkg.ReadInt(), 0, 1000);
                    // Not clamped: a negative value means none was carried and is not stored
                    // below.
                    bosses = pkg.ReadInt();
                    carried = Clip(pkg.ReadString(), 4000);
                    free = Clip(pkg.ReadString(), 1200);
                    claims = Clip(pkg.ReadString(), MaxIds);
                }
                else
                {
                    op = pkg.ReadInt();
                    arg = Clip(pkg.ReadString(), MaxIdLength);
                    int count = pkg.ReadInt();
                    if (count < 0 || count > MaxIds)
                    {
                        return;
                    }
                    for (int i = 0; i < count; i++)
                    {
                        list.Add(Clip(pkg.ReadString(), MaxIdLength));
                    }
                }
            }
            catch (Exception)
            {
                Plugin.Log.LogWarning("Great tree: peer " + uid + " sent a message that could not be read.");
                return;
            }

            EnsureLoaded();
            // A record made by this message counts as a change, so it is saved even if nothing
            // else happens.
            bool created = !Records.ContainsKey(character);
            TreeRecord record = RecordFor(character, name, host);
            if (record == null)
            {
                return;
            }
            bool changed = created;

            if (rpc == RequestRpc)
            {
                if (bosses >= 0)
                {
                    CarriedBosses[character] = bosses;
                }
                // Progress is taken before seeding, so the seeded build is limited by the points
                // the latest numbers give.
                changed |= Accept(def, record, skillTotal, deeds, claims);
                // Seeding happens once per record. Seeded is set before the seed runs, so a seed
                // that finds nothing is not tried again.
                if (record.Seeded == 0)
                {
                    // Seeded once, so a reset is not undone by seeding again.
                    record.Seeded = 1;
                    if (def.IsMap)
                    {
                        SeedMap(uid, def, record, carried, free);
                    }
                    else
                    {
                        Seed(uid, def, record, carried, free);
                    }
                    changed = true;
                }
            }
            else
            {
                changed |= Act(uid, def, record, op, arg, list);
            }

            if (changed)
            {
                Save();
            }
            // Every accepted message is answered with the full state, whether or not anything
            // changed, so a refused act still refreshes the client.
            Deliver(uid, StateRpc, BuildState(def, record));
        }

        /// <summary>Small enough that the file cannot be hammered, roomy enough that a click is never dropped.</summary>
        private static bool Allow(long uid)
        {
            // Example: a first message at time 0 opens the window with count 1; the twentieth at 9
            // s passes, the twenty-first is refused; a message after 10 s opens a new window.
            float start;
            if (!WindowStart.TryGetValue(uid, out start) || Time.time - start > Window)
            {
                WindowStart[uid] = Time.time;
                WindowCount[uid] = 1;
                return true;
            }
            int count;
            int next = (WindowCount.TryGetValue(uid, out count) ? count : 0) + 1;
            WindowCount[uid] = next;
            return next <= MaxPerWindow;
        }

        private static TreeRecord RecordFor(long id, string name, string host)
        {
            // Id zero is treated as no character.
            if (id == 0)
            {
                return null;
            }
            TreeRecord record;
            if (Records.TryGetValue(id, out record))
            {
                // A record bound to one host refuses a message from a different host, and nothing
                // about it changes.
                if (!string.IsNullOrEmpty(record.Host) && !string.IsNullOrEmpty(host) && !Parties.SameHost(record.Host, host))
                {
                    Plugin.Log.LogWarning("Great tree: a player on another account claimed character " + id + ", so nothing was changed.");
                    return null;
                }
                // An empty host is filled in, and an unbound one is replaced by a bound one; a
                // bound host is never replaced.
                if (string.IsNullOrEmpty(record.Host) || Parties.Unbound(record.Host) && !Parties.Unbound(host))
                {
                    record.Host = host ?? "";
                }
                record.Name = Clip(name, MaxName);
                return record;
            }
            // Name and host are cut to MaxName characters.
            TreeRecord fresh = new TreeRecord { Id = id, Name = Clip(name, MaxName), Host = Clip(host, MaxName) };
            Records[id] = fresh;
            return fresh;
        }

        /// <summary>Keeps whatever is larger, so dying or crashing never takes progress back.</summary>
        private static bool Accept(TreeDef def, TreeRecord record, int skillTotal, int deeds, string claims)
        {
            // Level and deeds only go up, so a lower number sent after a death or crash changes
            // nothing.
            bool changed = false;
            if (skillTotal >= 0)
            {
                int level = TreeModel.LevelFor(def, skillTotal, Speed);
                if (level > record.Level)
                {
                    record.Level = level;
                    changed = true;
                }
            }
            if (deeds > record.Deeds)
            {
                record.Deeds = deeds;
                changed = true;
            }
            // Claims are read only while imports are accepted, and each source is stored under the
            // "free:" prefix.
            if (AcceptsImports != null && AcceptsImports.Value)
            {
                foreach (KeyValuePair<string, int> claim in ReadClaims(claims))
                {
                    changed |= Credit(record, "free:" + claim.Key, claim.Value);
                }
            }
            return changed;
        }

        /// <summary>
        /// One point value per source, and the larger one wins. A free source is capped at
        /// FreeCap, so repeating a claim cannot add to it.
        /// </summary>
        private static bool Credit(TreeRecord record, string key, int value)
        {
            // Example: with FreeCap 50, a claim of 80 stores 50; a later claim of 60 is clamped to
            // 50, which is not more, so nothing changes. Other sources are capped at 100000.
            int cap = key.StartsWith("free:", StringComparison.Ordinal) ? Math.Max(0, Rules.FreeCap) : 100000;
            int wanted = Mathf.Clamp(value, 0, cap);
            int had;
            record.Sources.TryGetValue(key, out had);
            if (wanted <= had)
            {
                return false;
            }
            record.Sources[key] = wanted;
            return true;
        }

        /// <summary>
        /// The starting nodes, once: the old upgrade tree's nodes first, else the carried build
        /// within this world's rules, else the old node list.
        /// </summary>
        private static void Seed(long uid, TreeDef def, TreeRecord record, string carried, string oldNodes)
        {
            // The old upgrade tree's nodes win, migrated from its first format; else the carried
            // code, followed under this world's switched-off nodes, features and bosses with the
            // points earned; else the old node list, migrated the same way.
            List<string> old = UpgradeTree.OldNodes(record.Id);
            if (old != null && old.Count > 0)
            {
                Adopt(def, record, TreeModel.Migrate(def, 1, old), uid, true);
            }
            else if (!string.IsNullOrEmpty(carried) && TreeModel.Decode(def, carried, out List<string> ids, out _))
            {
                TreeTally carriedTally = TallyOf(def, record);
                List<string> landed = TreeModel.Follow(def, new HashSet<string>(StringComparer.Ordinal), ids, node => !TreeModel.Inert(node, OffOnServer(def), Provided) && node.Bosses <= BossesOf(record), carriedTally.Earned);
                Adopt(def, record, landed, uid, false);
            }
            else if (!string.IsNullOrEmpty(oldNodes))
            {
                Adopt(def, record, TreeModel.Migrate(def, 1, oldNodes.Split(',')), uid, true);
            }
        }

        /// <summary>
        /// Unknown ids and repeats are skipped. A migration sets the flag even when nothing landed,
        /// but only a non-empty build gets the notice and the log line.
        /// </summary>
        private static void Adopt(TreeDef def, TreeRecord record, List<string> ids, long uid, bool migrated)
        {
            foreach (string id in ids)
            {
                if (def.ById.ContainsKey(id) && !record.Nodes.Contains(id))
                {
                    record.Nodes.Add(id);
                }
            }
            if (migrated)
            {
                record.Migrated = 1;
                if (record.Nodes.Count > 0)
                {
                    Notice(uid, "t21_msg_migrated", record.Nodes.Count.ToString(CultureInfo.InvariantCulture));
                }
            }
            if (record.Nodes.Count > 0)
            {
                Plugin.Log.LogInfo("Great tree: " + record.Name + " starts with " + record.Nodes.Count + " node(s)" + (migrated ? " from the old upgrade tree." : " carried from another world, within this world's rules."));
            }
        }

        /// <summary>The nodes switched off, on the server's own definition.</summary>
        private static HashSet<string> OffOnServer(TreeDef def)
        {
            // The server's own definition is used, so the set matches the tree the server decides
            // on.
            return TreeModel.OffSet(def, NodesOff == null ? "" : NodesOff.Value ?? "");
        }

        /// <summary>
        /// The bosses a character counts: the world's count, lowered to what the character
        /// carried in when boss progress is on.
        /// </summary>
        private static int BossesOf(TreeRecord record)
        {
            // Example: five bosses down in the world and three carried gives 3; with boss progress
            // off it gives 5. A character that never sent a count gets the world's count.
            int world = BossProgress.WorldCount();
            int carried;
            if (BossProgress.On && CarriedBosses.TryGetValue(record.Id, out carried) && carried >= 0)
            {
                return Math.Min(world, carried);
            }
            return world;
        }

        /// <summary>How many free points a character can still be credited, under FreeCap.</summary>
        internal static int FreeRoom(long character)
        {
            // Not on a server, the whole cap is returned. Otherwise every free source but imports
            // is taken off. Example: cap 50 with free sources of 20 and 15 leaves 15.
            int room = Math.Max(0, Rules.FreeCap);
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return room;
            }
            EnsureLoaded();
            TreeRecord record;
            if (Records.TryGetValue(character, out record))
            {
                foreach (KeyValuePair<string, int> pair in record.Sources)
                {
                    if (pair.Key.StartsWith("free:", StringComparison.Ordinal) && pair.Key != ImportSource)
                    {
                        room -= Math.Max(0, pair.Value);
                    }
                }
            }
            return Math.Max(0, room);
        }

        /// <summary>The points a character imported from elsewhere.</summary>
        internal static int ImportedPoints(long character)
        {
            // PerBoss is at least 1 here, even when the config sets it to zero.
            return TreeImport.Bonus(character, Math.Max(1, Rules.PerBoss));
        }

        /// <summary>What a character has earned, by source.</summary>
        private static TreeTally TallyOf(TreeDef def, TreeRecord record)
        {
            // The sources are gathered here and TreeModel.Tally applies the rules and ceilings.
            // Floors come from the record's "himinbjorg" source, every "free:" source is passed
            // through, and a positive import bonus is added under ImportSource, replacing any
            // stored value under that key.
            TreeSources sources = new TreeSources
            {
                Level = record.Level,
                Bosses = BossesOf(record),
                MidgardBosses = record.MidgardBosses.Count,
                Deeds = record.Deeds
            };
            int floors;
            sources.Floors = record.Sources.TryGetValue("himinbjorg", out floors) ? floors : 0;
            foreach (KeyValuePair<string, int> pair in record.Sources)
            {
                if (pair.Key.StartsWith("free:", StringComparison.Ordinal))
                {
                    sources.Free[pair.Key] = pair.Value;
                }
            }
            int carried = ImportedPoints(record.Id);
            if (carried > 0)
            {
                sources.Free[ImportSource] = carried;
            }
            return TreeModel.Tally(def, sources, Rules);
        }

        // ---------------------------------------------------------------- state machine

        /// <summary>Takes, giving back and a respec, against what the server counted. Whether anything changed.</summary>
        private static bool Act(long uid, TreeDef def, TreeRecord record, int op, string arg, List<string> list)
        {
            // A node switched off is not bought, taken or refunded.
            HashSet<string> off = OffOnServer(def);
            // A snapshot of the held nodes; the record's list is changed while this set stays as
            // it was. Spent leaves out switched-off and inert nodes, which is why a debt can
            // appear or disappear when the settings change.
            HashSet<string> owned = new HashSet<string>(record.Nodes, StringComparer.Ordinal);
            TreeTally tally = TallyOf(def, record);
            int spent = TreeModel.Spent(def, owned, off, Provided);
            int bosses = BossesOf(record);
            long now = Now();
            string start = RecordStart(def, record);
            switch (op)
            {
                case OpTake:
                {
                    TreeNodeDef node = def.Of(arg);
                    // Unspent points are earned minus spent, so a debt makes this negative and
                    // refuses any node with a cost above that.
                    string refusal = Refusal(def, node, owned, off, bosses, tally.Earned - spent, start);
                    if (refusal != null)
                    {
                        // The notice's argument is the boss count for a boss refusal, the
                        // feature's English name for a needs refusal, and empty otherwise.
                        Notice(uid, refusal, refusal == "t21_msg_bosses" ? node.Bosses.ToString(CultureInfo.InvariantCulture) : refusal == "t21_msg_needs" ? FeatureName(def, node.Needs) : "");
                        return false;
                    }
                    record.Nodes.Add(node.Id);
                    record.TakenAt[node.Id] = now;
                    // The first node taken on a map fixes the record's start to the one in use.
                    if (def.IsMap && record.Start.Length == 0)
                    {
                        record.Start = start;
                    }
                    // "@" makes the client show the node by its localized name.
                    Notice(uid, "t21_msg_taken", "@" + node.Id);
                    return true;
                }
                case OpBack:
                {
                    TreeNodeDef node = def.Of(arg);
                    if (node == null || !owned.Contains(node.Id))
                    {
                        Notice(uid, "t21_msg_nothing");
                        return false;
                    }
                    // Only a node nothing stands on comes off.
                    if (!TreeModel.CanRelease(def, owned, node.Id, start))
                    {
                        Notice(uid, "t21_msg_not_leaf");
                        return false;
                    }
                    // Free inside the undo window, or for a node that does nothing.
                    bool free = TreeModel.Inert(node, off, Provided);
                    long taken;
                    free = free || record.TakenAt.TryGetValue(node.Id, out taken) && now - taken <= UndoWindow * 60L;
                    record.Nodes.Remove(node.Id);
                    record.TakenAt.Remove(node.Id);
                    Notice(uid, "t21_msg_back", "@" + node.Id);
                    // The node is removed before payment is asked, and the client pays what it
                    // can.
                    if (!free)
                    {
                        Pay(uid, RefundPrice * node.Cost);
                    }
                    return true;
                }
                case OpReset:
                {
                    // An empty build has nothing to reset and is refused.
                    if (record.Nodes.Count == 0)
                    {
                        Notice(uid, "t21_msg_nothing");
                        return false;
                    }
                    long waitEnds = record.ResetAt + UpgradeTree.RespecWait * 60L;
                    if (record.Resets > 0 && now < waitEnds && record.FreeResets <= 0)
                    {
                        Notice(uid, "t21_msg_wait", Math.Max(1L, (waitEnds - now + 59) / 60).ToString(CultureInfo.InvariantCulture));
                        return false;
                    }
                    // The first reset is free, and so is any free reset left.
                    int price = record.Resets == 0 || record.FreeResets > 0 ? 0 : ResetPrice;
                    if (record.Resets > 0 && record.FreeResets > 0)
                    {
                        record.FreeResets--;
                    }
                    record.Nodes.Clear();
                    record.TakenAt.Clear();
                    record.Resets++;
                    record.ResetAt = now;
                    Notice(uid, "t21_msg_reset");
                    Pay(uid, price);
                    Plugin.Log.LogInfo("Great tree: " + record.Name + " started over.");
                    return true;
                }
                case OpFollow:
                {
                    // The order is the list's own.
                    int left = tally.Earned - spent;
                    Func<TreeNodeDef, bool> allowed = node => !off.Contains(node.Id)
                        && (node.Needs.Length == 0 || Provided.Contains(node.Needs))
                        && node.Bosses <= bosses;
                    // On a map the list is rebuilt from the start node; on the forest it is
                    // followed in its own order as far as the points reach.
                    List<string> taken = def.IsMap
                        ? TreeModel.Rebuild(def, owned, start, list, allowed, left)
                        : TreeModel.Follow(def, owned, list, allowed, left);
                    foreach (string id in taken)
                    {
                        record.Nodes.Add(id);
                        record.TakenAt[id] = now;
                    }
                    if (def.IsMap && taken.Count > 0 && record.Start.Length == 0)
                    {
                        record.Start = start;
                    }
                    // Known ids in the list still not held afterwards; ones held before the act
                    // are not counted.
                    int refused = 0;
                    foreach (string id in list)
                    {
                        if (def.ById.ContainsKey(id) && !record.Nodes.Contains(id))
                        {
                            refused++;
                        }
                    }
                    Notice(uid, "t21_msg_plan_done", taken.Count.ToString(CultureInfo.InvariantCulture), refused.ToString(CultureInfo.InvariantCulture));
                    return taken.Count > 0;
                }
                case OpClaim:
                {
                    int value;
                    // Refused unless imports are accepted and the first list entry is an invariant
                    // integer.
                    if (AcceptsImports == null || !AcceptsImports.Value || list.Count == 0 || !int.TryParse(list[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                    {
                        return false;
                    }
                    string source = CleanSource(arg);
                    if (source.Length == 0 || !Credit(record, "free:" + source, value))
                    {
                        return false;
                    }
                    // The notice shows the stored value, which may be lower than asked because of
                    // the cap.
                    Notice(uid, "t21_msg_free_points", record.Sources["free:" + source].ToString(CultureInfo.InvariantCulture), source);
                    return true;
                }
                default:
                    // Map ops go to ActMap, which returns false on a forest tree and for any
                    // unknown op.
                    return ActMap(uid, def, record, op, arg, owned, tally, spent, now);
            }
        }

        /// <summary>
        /// The first rule that fails gives the key, in the same order StateOf uses; null means the
        /// node may be taken.
        /// </summary>
        private static string Refusal(TreeDef def, TreeNodeDef node, HashSet<string> owned, HashSet<string> off, int bosses, int left, string start)
        {
            if (node == null)
            {
                return "tree_no_node";
            }
            if (owned.Contains(node.Id))
            {
                return "tree_already";
            }
            if (off.Contains(node.Id))
            {
                return "t21_msg_off";
            }
            if (node.Needs.Length > 0 && !Provided.Contains(node.Needs))
            {
                return "t21_msg_needs";
            }
            if (node.Bosses > bosses)
            {
                return "t21_msg_bosses";
            }
            if (!TreeModel.Touches(def, owned, node.Id, start))
            {
                return "t21_msg_not_next";
            }
            if (node.Cost > left)
            {
                return "t21_msg_no_points";
            }
            return null;
        }

        private static string FeatureName(TreeDef def, string feature)
        {
            string key;
            // English text on the server, because the client passes arguments without "@" or "#"
            // through as they are.
            return def.Features.TryGetValue(feature ?? "", out key) && Loc.Has("English", key) ? Loc.En(key) : feature ?? "";
        }

        /// <summary>Asks the client to pay a price in coins. Zero asks nothing.</summary>
        private static void Pay(long uid, int amount)
        {
            // Nothing is sent for zero or less, so free acts send no pay message.
            if (amount <= 0)
            {
                return;
            }
            ZPackage pkg = new ZPackage();
            pkg.Write(amount);
            Deliver(uid, PayRpc, pkg);
        }

        // ------------------------------------------------------------------ to the client

        private static ZPackage BuildState(TreeDef def, TreeRecord record)
        {
            // The field order must match OnState. Spent is worked out again from the record, so a
            // change in switched-off nodes shows at once.
            HashSet<string> off = OffOnServer(def);
            TreeTally tally = TallyOf(def, record);
            long now = Now();
            ZPackage pkg = new ZPackage();
            pkg.Write(StateVersion);
            // The definition the answer was worked out against.
            pkg.Write(def.Fingerprint);
            pkg.Write(record.Level);
            pkg.Write(BossesOf(record));
            pkg.Write(tally.FromLevels);
            pkg.Write(tally.FromBosses);
            pkg.Write(tally.FromMidgardBosses);
            pkg.Write(tally.FromDeeds);
            pkg.Write(tally.FromFloors);
            pkg.Write(tally.FromFree);
            pkg.Write(tally.Raw);
            pkg.Write(tally.Ceiling);
            pkg.Write(tally.NextCeiling);
            pkg.Write(tally.Earned);
            pkg.Write(TreeModel.Spent(def, record.Nodes, off, Provided));
            pkg.Write(record.Resets);
            // Seconds left on the reset wait, and zero before any reset.
            pkg.Write(record.Resets > 0 ? Math.Max(0L, record.ResetAt + UpgradeTree.RespecWait * 60L - now) : 0L);
            int count = Math.Min(record.Nodes.Count, MaxIds);
            pkg.Write(count);
            for (int i = 0; i < count; i++)
            {
                pkg.Write(record.Nodes[i]);
            }
            // The undo time left on each recently taken node.
            List<KeyValuePair<string, long>> recent = new List<KeyValuePair<string, long>>();
            // Only nodes still inside their undo window are sent, as seconds left, at most MaxIds
            // of them.
            foreach (KeyValuePair<string, long> pair in record.TakenAt)
            {
                long left = pair.Value + UndoWindow * 60L - now;
                if (left > 0 && recent.Count < MaxIds)
                {
                    recent.Add(new KeyValuePair<string, long>(pair.Key, left));
                }
            }
            pkg.Write(recent.Count);
            foreach (KeyValuePair<string, long> pair in recent)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
            WriteMapTail(pkg, def, record);
            return pkg;
        }

        /// <summary>The tree the server runs, zipped, for a client that asked.</summary>
        private static void SendData(long uid)
        {
            // The raw text of the tree in force is sent, not the parsed tree; the client adds its
            // own pages when it builds it. An empty string goes out when no text was ever read.
            ZPackage pkg = new ZPackage();
            pkg.Write(StateVersion);
            string text;
            if (!MapOn)
            {
                text = _serverText ?? _embeddedText ?? "";
            }
            else
            {
                text = _serverMapText ?? _embeddedMapText ?? "";
            }
            pkg.Write(Pack(text));
            Deliver(uid, DataRpc, pkg);
        }

        private static void Notice(long uid, string key, params string[] args)
        {
            // No version field; OnNotice reads the key first.
            ZPackage pkg = new ZPackage();
            pkg.Write(key);
            pkg.Write(args.Length);
            foreach (string arg in args)
            {
                pkg.Write(arg ?? "");
            }
            Deliver(uid, NoticeRpc, pkg);
        }

        private static void Deliver(long uid, string rpc, ZPackage pkg)
        {
            if (ZNet.instance == null)
            {
                return;
            }
            // To the host itself, the four client handlers are called directly on a fresh copy
            // that reads from its start. Any other name is dropped here.
            if (uid == ZNet.GetUID())
            {
                ZPackage copy = new ZPackage(pkg.GetArray());
                if (rpc == StateRpc)
                {
                    OnState(uid, copy);
                }
                else if (rpc == NoticeRpc)
                {
                    OnNotice(uid, copy);
                }
                else if (rpc == DataRpc)
                {
                    OnData(uid, copy);
                }
                else if (rpc == PayRpc)
                {
                    OnPay(uid, copy);
                }
                return;
            }
            if (ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(uid, rpc, new object[] { pkg });
            }
        }

        // ------------------------------------------------------------------ boss kills

        private const float FellReach = 60f;

        /// <summary>Tell the server a boss fell. Client side.</summary>
        internal static void BossFell(Character who)
        {
            // Players and creatures BossRewards does not know are ignored. The host credits
            // directly; any other client sends the boss key and position to
            // BossRewards.ServerUid().
            if (!On || who == null || who.IsPlayer() || ZRoutedRpc.instance == null || ZNet.instance == null)
            {
                return;
            }
            BossRewards.Boss boss = BossRewards.ForCreature(Utils.GetPrefabName(who.gameObject));
            if (boss == null)
            {
                return;
            }
            long target = BossRewards.ServerUid();
            if (ZNet.instance.IsServer())
            {
                OnFell(ZNet.GetUID(), boss.Key, who.transform.position);
            }
            else
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(target, FellRpc, new object[] { boss.Key, who.transform.position });
            }
        }

        /// <summary>Credits the boss to every character within reach of where it fell.</summary>
        private static void OnFell(long sender, string key, Vector3 where)
        {
            // Only a known boss key on a running server with the tree on is credited.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !On || BossRewards.ForKey(key) == null)
            {
                return;
            }
            EnsureLoaded();
            int credited = 0;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                // A peer counts when it is ready and its reference position is within reach of
                // where the boss fell.
                if (peer != null && peer.IsReady()
                    && Utils.DistanceXZ(peer.m_refPos, where) <= FellReach)
                {
                    credited += CreditBoss(LegendCaches.PlayerOf(peer.m_uid), peer.m_playerName, key);
                }
            }
            // The host's own character, which is not among the peers.
            Player local = ZNet.instance.IsDedicated() ? null : Player.m_localPlayer;
            if (local != null && !local.IsDead() && Utils.DistanceXZ(local.transform.position, where) <= FellReach)
            {
                credited += CreditBoss(local.GetPlayerID(), local.GetPlayerName(), key);
            }
            // Saved only when at least one character gained the boss.
            if (credited > 0)
            {
                Save();
                Plugin.Log.LogInfo("Great tree: " + key + " fell and " + credited + " character(s) within " + Mathf.RoundToInt(FellReach) + " m earned its points.");
            }
        }

        private static int CreditBoss(long id, string name, string key)
        {
            // Id zero is treated as no character. A character without a record gets one here, with
            // no host set.
            if (id == 0)
            {
                return 0;
            }
            TreeRecord record;
            if (!Records.TryGetValue(id, out record))
            {
                record = new TreeRecord { Id = id, Name = Clip(name, MaxName) };
                Records[id] = record;
            }
            // A boss counts once per character.
            return record.MidgardBosses.Add(key) ? 1 : 0;
        }

        /// <summary>Credits points from a source on the server. A free source stays under its cap.</summary>
        internal static bool ServerCredit(long id, string source, int value, bool free)
        {
            // Only on a running server with the tree on and a non-zero id.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !On || id == 0)
            {
                return false;
            }
            string key = CleanSource(source);
            if (key.Length == 0)
            {
                return false;
            }
            EnsureLoaded();
            TreeRecord record;
            if (!Records.TryGetValue(id, out record))
            {
                record = new TreeRecord { Id = id };
                Records[id] = record;
            }
            // A free source is stored with the "free:" prefix and capped by FreeCap inside Credit;
            // any other source is stored by its cleaned key, capped at 100000.
            if (!Credit(record, free ? "free:" + key : key, value))
            {
                return false;
            }
            Save();
            return true;
        }

        // ------------------------------------------------------------------ saving

        /// <summary>The file the active tree's records are saved to in this world, or null without a world.</summary>
        private static string PathFor()
        {
            // Follows MapOn, so switching the map makes EnsureLoaded load the other file.
            return PathFor(MapOn);
        }

        /// <summary>
        /// The file one tree's records are saved to: beside the world's save when it has one,
        /// else in the config folder under the world's name.
        /// </summary>
        private static string PathFor(bool map)
        {
            // Legacy world saves get a file beside the world's .db file. Anything else, or a
            // failure finding the path, uses the config folder. Example: a world named "My World"
            // gives "cysara-tree2-My_World.json".
            string tag = map ? "tree3" : "tree2";
            World world = ZNet.World;
            if (world == null)
            {
                return null;
            }
            try
            {
                if (world.m_fileSource == FileHelpers.FileSource.Legacy)
                {
                    string worldFile = world.GetDBPath();
                    if (!string.IsNullOrEmpty(worldFile) && worldFile.EndsWith(".db", StringComparison.OrdinalIgnoreCase))
                    {
                        // beside the world's own save
                        return worldFile.Substring(0, worldFile.Length - 3) + (map ? ".cysara-tree3.json" : ".cysara-tree2.json");
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Great tree: no world save path, using the config folder: " + ex.Message);
            }
            StringBuilder safe = new StringBuilder();
            string name = world.m_name ?? "world";
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                safe.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
            }
            return Path.Combine(Paths.ConfigPath, "cysara-" + tag + "-" + safe + ".json");
        }

        /// <summary>The file is re-read when the world changes, so a character never sees another world's tree.</summary>
        private static void EnsureLoaded()
        {
            // Only a server loads records, and only when the path changed, so a world switch or a
            // map toggle never mixes two files' records.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            string path = PathFor();
            if (path == null || path == _path)
            {
                return;
            }
            _path = path;
            // Cleared before reading, so a failed read leaves no records from the previous file.
            Records.Clear();
            try
            {
                if (File.Exists(path))
                {
                    Parse(File.ReadAllText(path, Encoding.UTF8), Records);
                    Plugin.Log.LogInfo("Great tree: loaded " + Records.Count + " character record(s) from " + path + ".");
                }
                // Runs after this file's records are in, so the other tree's file adds to them.
                MergeOther();
            }
            catch (Exception ex)
            {
                Records.Clear();
                try
                {
                    // A copy is kept before the next Save overwrites the unreadable file; a failed
                    // copy is ignored.
                    File.Copy(path, path + ".unreadable", true);
                }
                catch (Exception)
                {
                }
                Plugin.Log.LogWarning("Great tree: could not read " + path + ", so the world starts with no records. A copy was kept beside it as .unreadable. " + ex.Message);
            }
        }

        /// <summary>Test-only. Forgets one character's record on the server.</summary>
        internal static bool WipeForTest(long id)
        {
            // Also clears the rate limit of the host's own peer id, so a test can send again at
            // once.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return false;
            }
            EnsureLoaded();
            bool had = Records.Remove(id);
            CarriedBosses.Remove(id);
            WindowStart.Remove(ZNet.GetUID());
            WindowCount.Remove(ZNet.GetUID());
            Save();
            return had;
        }

        /// <summary>Test-only. Writes the records now.</summary>
        internal static void SaveForTest()
        {
            Save();
        }

        /// <summary>Test-only. Reads the records again and returns how many there are.</summary>
        internal static int ReloadForTest()
        {
            // Clearing the path makes EnsureLoaded read the file again.
            _path = null;
            EnsureLoaded();
            return Records.Count;
        }

        /// <summary>Test-only. What the server counts a character as having earned, or -1.</summary>
        internal static int EarnedOnServer(long id)
        {
            EnsureLoaded();
            TreeDef def = ServerDef;
            TreeRecord record;
            // -1 for no definition or no record; otherwise the earned total the server would use
            // now.
            return def == null || !Records.TryGetValue(id, out record) ? -1 : TallyOf(def, record).Earned;
        }

        /// <summary>A character's nodes on the server's side, or null.</summary>
        internal static List<string> NodesOnServer(long id)
        {
            EnsureLoaded();
            TreeRecord record;
            // A copy, so the caller cannot change the record through it.
            return Records.TryGetValue(id, out record) ? new List<string>(record.Nodes) : null;
        }

        private static void Save()
        {
            // Nothing is written before EnsureLoaded has set a path.
            if (_path == null)
            {
                return;
            }
            string temp = _path + ".tmp";
            try
            {
                // Written to a temporary file first, without a byte-order mark, then swapped in
                // with File.Replace, so a failed write does not touch the existing file.
                File.WriteAllText(temp, ToJson(), new UTF8Encoding(false));
                if (File.Exists(_path))
                {
                    try
                    {
                        File.Replace(temp, _path, null);
                        return;
                    }
                    catch (Exception)
                    {
                        // When the replace throws, the old file is deleted and the temporary one
                        // moved into its place.
                        File.Delete(_path);
                    }
                }
                File.Move(temp, _path);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Great tree: could not save " + _path + ": " + ex.Message);
            }
        }

        private static string ToJson()
        {
            // The file format number is written along with the records.
            return TreeRecords.ToJson(Records.Values, FileFormat);
        }

        private static void Parse(string json, Dictionary<long, TreeRecord> into)
        {
            // A newer format is read as far as TreeRecords understands it, with a warning.
            long version = TreeRecords.Parse(json, into);
            if (version > FileFormat)
            {
                Plugin.Log.LogWarning("Great tree: the records were saved by a newer CysaRa (format " + version + "). They are read as far as this one understands them.");
            }
        }
    }
}
