using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;

namespace CysaRa.Content
{
    /// <summary>
    /// A bench that lets a player rest part of the day away.
    ///
    /// Sitting down works as on any bench; the alternate use asks the server to skip
    /// ahead to midday, to evening or to night, whichever the clock reaches next. It
    /// needs a fire close by, a full stomach and no enemy that has noticed you, and it
    /// is refused at night. The server, which owns the clock, decides and skips the
    /// time over a few real seconds.
    ///
    /// Skipping time costs you: your food burns for the time skipped, and there is a
    /// chance the rest ends halfway with raiders from the biome coming for you. With
    /// more players online, either everyone has to be near the bench or, with voting
    /// turned on, a majority has to say yes while the vote is open.
    /// </summary>
    internal static class RestBench
    {
        internal const string PrefabName = "MP_RestBench";
        private const string Source = "piece_bench01";

        internal const string AskCall = "MP_RestAsk";
        internal const string VoteCall = "MP_RestVote";
        internal const string YesCall = "MP_RestYes";
        internal const string DoneCall = "MP_RestDone";
        internal const string SayCall = "MP_RestSay";

        /// <summary>How close your fire has to be.</summary>
        internal const float FireReach = 5f;

        /// <summary>How close the rest of the party has to be when there is no vote.</summary>
        internal const float NearReach = 20f;

        /// <summary>How long a vote stays open, in real seconds.</summary>
        internal const float VoteTime = 30f;

        /// <summary>The skip happens over this many real seconds, not instantly.</summary>
        internal const float SkipSeconds = 8f;

        /// <summary>Roughly where night begins on the day fraction.</summary>
        private const float NightStarts = 0.75f;

        /// <summary>The longest the sky is held to the clock after a rest, in real seconds past the skip.</summary>
        private const float CatchUpMost = 60f;

        internal static Synced<string> Mode;
        internal static Synced<float> AmbushChance;
        internal static Synced<float> FoodCost;
        internal static ConfigEntry<KeyboardShortcut> VoteKey;

        /// <summary>
        /// Client side: real-time moment until which the sky is held to the clock; zero means no
        /// catch-up is running.
        /// </summary>
        static float catchUpUntil;
        /// <summary>
        /// Hard cap on how long a catch-up may be extended while the clock still lags behind the
        /// target.
        /// </summary>
        static float catchUpLimit;
        /// <summary>
        /// Server time the last rest skipped to; zero when unknown, which turns off the extension
        /// in CatchUpLight.
        /// </summary>
        static double catchUpTo;
        static Vote vote;
        /// <summary>
        /// Server only: the one open vote. Null when none is open; only one may be open at a time,
        /// so a second ask while it is set is refused as busy.
        /// </summary>
        static float voteShownUntil;
        /// <summary>
        /// Set only when every RPC registered; Ask sends nothing while it is false.
        /// </summary>
        static bool rpcs;

        internal static bool On => Mode != null && Mode.Value != "Off";

        /// <summary>
        /// Compared with the ZDO prefab hash, so it must stay equal to PrefabName or no bench will
        /// be recognized.
        /// </summary>
        static readonly int Hash = "MP_RestBench".GetStableHashCode();
        static readonly List<Piece> Pieces = new List<Piece>();

        internal static bool IsBench(Component component)
        {
            // Looks on the parent, because the Chair can sit on a child of the networked object.
            ZNetView view = component != null ? component.GetComponentInParent<ZNetView>() : null;
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            return zdo != null && zdo.GetPrefab() == Hash;
        }

        internal static void Register()
        {
            // Pieces are re-enabled or hidden whenever synced config changes, so turning Mode to
            // "Off" hides the piece without a restart.
            ConfigSync.Changed += Apply;
            PieceManager.OnPiecesRegistered += Apply;
            // Register can run more than once; the clone is made only the first time, while the
            // handlers above are attached on every call.
            if (PrefabManager.Instance.GetPrefab(PrefabName) != null) return;

            GameObject bench = PrefabManager.Instance.CreateClonedPrefab(PrefabName, Source);
            if (bench == null)
            {
                Plugin.Log.LogWarning("Could not clone 'piece_bench01'; the rest bench will be unavailable.");
                return;
            }
            Chair chair = bench.GetComponentInChildren<Chair>(true);
            if (chair != null) chair.m_name = Loc.Token("rest_name");

            CustomPiece piece = new CustomPiece(bench, false, new PieceConfig
            {
                Name = Loc.Token("rest_name"),
                Description = Loc.Token("rest_desc"),
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Furniture,
                CraftingStation = CraftingStations.Workbench,
                Requirements = new[]
                {
                    new RequirementConfig { Item = "Wood", Amount = 8, Recover = true },
                    new RequirementConfig { Item = "DeerHide", Amount = 2, Recover = true }
                }
            });
            if (PieceManager.Instance.AddPiece(piece))
            {
                // Kept so Apply can toggle m_enabled later; a piece that failed to add is never
                // toggled.
                Pieces.Add(piece.Piece);
                Plugin.Log.LogInfo("Registered the rest bench.");
            }
            Apply();
        }

        internal static void Apply()
        {
            foreach (Piece piece in Pieces)
                if (piece != null) piece.m_enabled = On;
        }

        internal static void RegisterRpcs()
        {
            if (ZRoutedRpc.instance == null) return;
            try
            {
                ZRoutedRpc.instance.Register<ZPackage>(AskCall, HeardAsk);
                ZRoutedRpc.instance.Register<ZPackage>(VoteCall, HeardVote);
                ZRoutedRpc.instance.Register(YesCall, HeardYes);
                ZRoutedRpc.instance.Register<ZPackage>(DoneCall, HeardDone);
                ZRoutedRpc.instance.Register<ZPackage>(SayCall, HeardSay);
                rpcs = true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("The rest bench could not talk to other players this session: " + ex.Message);
            }
            // A new session starts with no vote, so one left open in an earlier game cannot block
            // asking.
            vote = null;
        }

        static readonly MethodInfo RescaleMethod = AccessTools.Method(typeof(EnvMan), "RescaleDayFraction");

        /// <summary>
        /// The day fraction as the environment shows it: the raw fraction of the
        /// global clock passed through the game's own rescaling. Falls back to the
        /// raw value when that cannot be done.
        /// </summary>
        internal static float Rescale(float raw)
        {
            // The rescale method is private and found by reflection; if it is missing the raw
            // fraction is used, which can move the marks slightly.
            if (EnvMan.instance == null || RescaleMethod == null) return raw;
            try { return (float)RescaleMethod.Invoke(EnvMan.instance, new object[] { raw }); }
            catch (Exception) { return raw; }
        }

        /// <summary>
        /// Which mark the clock reaches next (midday, evening or night) and the server
        /// time at which it does. Returns -1 when resting is not possible: at night,
        /// or when the mark is not at least a second away.
        /// </summary>
        internal static int Step(out double to)
        {
            to = 0;
            EnvMan env = EnvMan.instance;
            if (env == null || ZNet.instance == null || env.m_dayLengthSec <= 0) return -1;

            double now = ZNet.instance.GetTimeSeconds();
            double length = env.m_dayLengthSec;
            double dayStart = Math.Floor(now / length) * length;
            float raw = (float)((now - dayStart) / length);
            float day = Rescale(raw);

            // Resting is refused before morning (0.25) and from just under NightStarts (0.745,
            // which leaves a small margin) on.
            if (day < 0.25f || day >= 0.745f) return -1;

            // Picks the first mark still more than 0.005 ahead. Example: at 0.497 midday is too
            // close, so evening (0.65) is chosen.
            int reachable = day < Marks[0] - 0.005f ? 0 : day < Marks[1] - 0.005f ? 1 : 2;
            // The marks are on the rescaled day, so walk the raw fraction forward
            // until its rescaled value reaches the mark.
            float target = raw;
            // Steps the raw fraction by 0.0005 of a day, about 0.9 s on a 30 min day, until it
            // passes the mark; it stops at 1 so the loop always ends.
            for (; target < 1f && Rescale(target) < Marks[reachable]; target += 0.0005f) { }
            to = dayStart + Mathf.Min(target, 1f) * length;
            // A target less than a second away counts as not restable, so there is never a
            // zero-length skip.
            return to > now + 1 ? reachable : -1;
        }

        internal static readonly float[] Marks = { 0.50f, 0.65f, 0.80f };
        internal static readonly string[] MarkWords = { "rest_until_midday", "rest_until_evening", "rest_until_night" };

        internal static string Until(int step)
        {
            return step < 0 || step >= MarkWords.Length ? "" : Loc.T(MarkWords[step]);
        }

        internal static bool FullStomach(Player player)
        {
            // Three foods means every food slot is filled; a null player gives false.
            List<Player.Food> foods = player?.GetFoods();
            return foods != null && foods.Count >= 3;
        }

        internal static bool FireNear(Vector3 at)
        {
            return EffectArea.IsPointInsideArea(at, EffectArea.Type.Heat, FireReach) != null;
        }

        /// <summary>Why this could not happen here and now -- empty when it could.</summary>
        internal static string Problem(Player player, Vector3 at)
        {
            // The order decides which single reason is shown, checking the cheapest and most
            // general rules first.
            if (!On) return Loc.T("rest_off");
            if (Step(out _) < 0) return Loc.T("rest_night");
            if (!FireNear(at)) return Loc.T("rest_nofire");
            if (!FullStomach(player)) return Loc.T("rest_hungry");
            // Safe only after FullStomach, which has already failed for a null player.
            if (player.IsSensed()) return Loc.T("rest_enemies");
            return "";
        }

        internal static string Hover(Chair chair)
        {
            if (!On) return "";
            int step = Step(out _);
            if (step < 0) return "\n<color=#9A9187>" + Loc.T("rest_night") + "</color>";
            return "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] " + Loc.T("rest_hover", Until(step));
        }

        /// <summary>Ask the server; the answer comes back as a message. True if asked.</summary>
        internal static bool Ask(Player player, Vector3 at)
        {
            // Only the local player can ask, so a remote humanoid using the chair sends nothing.
            if (player == null || player != Player.m_localPlayer) return false;
            string problem = Problem(player, at);
            if (problem.Length > 0)
            {
                player.Message(MessageHud.MessageType.Center, problem);
                // Refusals are stored too, so LastAnswer also holds local refusals and not only
                // server replies.
                LastAnswer = problem;
                return false;
            }
            // A request that passed the local checks is still dropped quietly when the RPCs are
            // not registered.
            if (!rpcs || ZRoutedRpc.instance == null) return false;

            ZPackage package = new ZPackage();
            package.Write(at);
            package.Write(player.GetPlayerName());
            ZRoutedRpc.instance.InvokeRoutedRPC(AskCall, package);
            Plugin.Log.LogInfo("Rest bench: asked the server to rest.");
            return true;
        }

        // -- the server ---------------------------------------------------------

        static List<KeyValuePair<long, Vector3>> Online(out Dictionary<long, string> names)
        {
            List<KeyValuePair<long, Vector3>> online = new List<KeyValuePair<long, Vector3>>();
            names = new Dictionary<long, string>();
            if (ZNet.instance == null) return online;

            // A host playing on its own server is not among the peers, so count the
            // local player as well.
            Player local = Player.m_localPlayer;
            if (local != null && ZRoutedRpc.instance != null)
            {
                long uid = ZNet.GetUID();
                online.Add(new KeyValuePair<long, Vector3>(uid, local.transform.position));
                names[uid] = local.GetPlayerName();
            }

            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                // Peers still joining or without a character are left out of both the vote count
                // and the nearness check.
                if (peer == null || !peer.IsReady() || peer.m_characterID.IsNone()) continue;
                Vector3 at = peer.m_refPos;
                ZDO character = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
                // Prefer the character's own position over the peer's reference position.
                if (character != null) at = character.GetPosition();
                online.Add(new KeyValuePair<long, Vector3>(peer.m_uid, at));
                names[peer.m_uid] = peer.m_playerName;
            }
            return online;
        }

        /// <summary>
        /// Writes the same layout as the rest reply (key, arg, seconds, ambush), because HeardDone
        /// reads all four fields.
        /// </summary>
        static void Answer(long to, string key, string arg = "")
        {
            ZPackage package = new ZPackage();
            package.Write(key);
            package.Write(arg);
            package.Write(0);
            package.Write(false);
            ZRoutedRpc.instance.InvokeRoutedRPC(to, DoneCall, package);
        }

        static void HeardAsk(long sender, ZPackage pkg)
        {
            // Every check runs again on the server, since the clock and the vote live there and
            // the client's view can be stale.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            Vector3 at = pkg.ReadVector3();
            string name = pkg.ReadString();

            if (!On) { Answer(sender, "rest_off"); return; }
            int step = Step(out double to);
            if (step < 0) { Answer(sender, "rest_night"); return; }
            if (vote != null || EnvMan.instance != null && EnvMan.instance.IsTimeSkipping())
            { Answer(sender, "rest_busy"); return; }

            List<KeyValuePair<long, Vector3>> online = Online(out Dictionary<long, string> names);
            // Someone alone on the server rests at once, without a vote or a nearness check.
            if (online.Count <= 1) { Approve(sender, name, step, to); return; }

            if (Mode.Value == "Vote")
            {
                vote = new Vote
                {
                    Asker = sender,
                    Name = name,
                    Step = step,
                    To = to,
                    At = at,
                    Until = Time.realtimeSinceStartup + VoteTime
                };
                // The asker counts as a yes, and HeardVote does not show them the vote.
                vote.Yes.Add(sender);

                ZPackage package = new ZPackage();
                package.Write(name);
                package.Write(step);
                package.Write(sender);
                // Straight to everybody.
                ZRoutedRpc.instance.InvokeRoutedRPC(0, VoteCall, package);
                Answer(sender, "rest_asked");
                return;
            }

            // Without a vote, nobody may be left out: everyone has to be near the bench.
            List<string> away = new List<string>();
            foreach (KeyValuePair<long, Vector3> player in online)
                if (Vector3.Distance(player.Value, at) > NearReach)
                    away.Add(names.TryGetValue(player.Key, out string n) ? n : "?");
            if (away.Count > 0) { Answer(sender, "rest_away", string.Join(", ", away.ToArray())); return; }
            Approve(sender, name, step, to);
        }

        static void HeardYes(long sender)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || vote == null) return;
            // A HashSet, so voting twice counts once; yes votes from players who have left are not
            // counted by Count.
            vote.Yes.Add(sender);
            Count();
        }

        static void Count()
        {
            if (vote == null) return;
            List<KeyValuePair<long, Vector3>> online = Online(out _);
            int yes = 0;
            foreach (KeyValuePair<long, Vector3> player in online)
                if (vote.Yes.Contains(player.Key)) ++yes;
            // Needs a strict majority: with 4 online, 3 yes votes; with 2, both.
            if (yes * 2 <= online.Count) return;
            Vote won = vote;
            vote = null;
            // Time went on while voting, so the step and target are worked out again and may now
            // be refused.
            int step = Step(out double to);
            if (step < 0) { Answer(won.Asker, "rest_night"); return; }
            Approve(won.Asker, won.Name, step, to);
        }

        internal static void ServerTick()
        {
            if (vote == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // A vote that is already decided never gets here, because Count clears it.
            if (Time.realtimeSinceStartup <= vote.Until) return;
            long asker = vote.Asker;
            vote = null;
            ZPackage package = new ZPackage();
            package.Write("rest_vote_failed");
            ZRoutedRpc.instance.InvokeRoutedRPC(0, SayCall, package);
            Answer(asker, "rest_vote_failed");
        }

        static void Approve(long asker, string name, int step, double to)
        {
            EnvMan env = EnvMan.instance;
            double now = ZNet.instance.GetTimeSeconds();
            bool ambush = AmbushChance != null && UnityEngine.Random.value < Mathf.Clamp01(AmbushChance.Value);
            // An ambush cuts the skip in half. Example: 400 s to go becomes 200 s, and that
            // shortened time is what gets reported and eaten.
            if (ambush) to = now + (to - now) * 0.5;
            double it = Math.Max(0, to - now);

            // The skip is spread over SkipSeconds of real time, so the sky passes in
            // something a player can watch. Without the game's skip fields the time
            // is simply set.
            if (env != null && SkipTime != null && SkipTo != null && SkipSpeed != null)
            {
                SkipTo(env) = to;
                // Speed in game seconds per real second. Example: 400 s over 8 s is 50.
                SkipSpeed(env) = it / SkipSeconds;
                SkipTime(env) = true;
            }
            else
                ZNet.instance.SetNetTime(to);

            ZPackage answer = new ZPackage();
            answer.Write(ambush ? "rest_ambush" : "rest_rested");
            answer.Write(Until(step));
            // Truncated to whole seconds; HeardDone uses this number for the food cost.
            answer.Write((int)it);
            answer.Write(ambush);
            ZRoutedRpc.instance.InvokeRoutedRPC(asker, DoneCall, answer);

            // Everybody else hears what the clock did, and carries it to their sky.
            ZPackage news = new ZPackage();
            news.Write("rest_done");
            news.Write(name);
            news.Write(step);
            // Sent only in this news message; an older sender that leaves it off is read as 0 by
            // HeardSay.
            news.Write(to);
            // The server starts its own catch-up too, because a host does not get its own
            // broadcast back as a client.
            StartCatchUp(to);
            ZRoutedRpc.instance.InvokeRoutedRPC(0, SayCall, news);
            Plugin.Log.LogInfo("Rest bench: " + name + " rests " + (int)it + " s until "
                + MarkWords[Mathf.Clamp(step, 0, MarkWords.Length - 1)] + (ambush ? ", and gets ambushed." : "."));
        }

        static void HeardVote(long sender, ZPackage pkg)
        {
            string name = pkg.ReadString();
            int step = pkg.ReadInt();
            long asker = pkg.ReadLong();
            Player player = Player.m_localPlayer;
            if (player == null || ZRoutedRpc.instance == null) return;
            if (asker == ZNet.GetUID()) return;

            voteShownUntil = Time.realtimeSinceStartup + VoteTime;
            // KeyboardShortcut.ToString gives the key name; without a bound key the message leaves
            // out the key hint.
            string msg = VoteKey != null && VoteKey.Value.MainKey != KeyCode.None
                ? Loc.T("rest_vote", name, Until(step), VoteKey.Value.ToString())
                : Loc.T("rest_vote_nokey", name, Until(step));
            player.Message(MessageHud.MessageType.Center, msg);
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, msg, 0, null, false, true);
        }

        internal static bool VoteOpen => Time.realtimeSinceStartup < voteShownUntil;

        /// <summary>
        /// Private EnvMan fields; any of them may be null, and then Approve sets the net time
        /// directly instead.
        /// </summary>
        static readonly HarmonyLib.AccessTools.FieldRef<EnvMan, bool> SkipTime = SafeAccess.FieldRef<EnvMan, bool>("m_skipTime");
        static readonly HarmonyLib.AccessTools.FieldRef<EnvMan, double> SkipTo = SafeAccess.FieldRef<EnvMan, double>("m_skipToTime");
        static readonly HarmonyLib.AccessTools.FieldRef<EnvMan, double> SkipSpeed = SafeAccess.FieldRef<EnvMan, double>("m_timeSkipSpeed");
        static readonly HarmonyLib.AccessTools.FieldRef<EnvMan, float> SmoothDay = SafeAccess.FieldRef<EnvMan, float>("m_smoothDayFraction");

        internal static void SayYes()
        {
            if (!VoteOpen || ZRoutedRpc.instance == null) return;
            // Closing the vote locally stops a second press from sending another yes.
            voteShownUntil = 0;
            ZRoutedRpc.instance.InvokeRoutedRPC(YesCall);
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Loc.T("rest_voted"));
        }

        static void HeardSay(long sender, ZPackage pkg)
        {
            Player player = Player.m_localPlayer;
            string first = pkg.ReadString();
            if (first == "rest_vote_failed")
            {
                voteShownUntil = 0;
                if (player != null) player.Message(MessageHud.MessageType.TopLeft, Loc.T("rest_vote_failed"));
                return;
            }
            string name = pkg.ReadString();
            int step = pkg.ReadInt();
            // The time the server skipped to, when it was sent along.
            double to = pkg.GetPos() < pkg.Size() ? pkg.ReadDouble() : 0;
            voteShownUntil = 0;
            StartCatchUp(to);
            if (player != null)
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("rest_done", name, Until(step)));
        }

        static void HeardDone(long sender, ZPackage pkg)
        {
            string key = pkg.ReadString();
            string arg = pkg.ReadString();
            int slept = pkg.ReadInt();
            bool ambush = pkg.ReadBool();
            Player player = Player.m_localPlayer;

            LastAnswer = key;
            Plugin.Log.LogInfo("Rest bench: the server answered " + key + (slept > 0 ? ", " + slept + " s" : "") + ".");
            if (player == null) return;

            // Everything other than a completed rest is a notice whose localized text takes the
            // single argument.
            if (key != "rest_rested" && key != "rest_ambush")
            {
                player.Message(MessageHud.MessageType.Center, Loc.T(key, arg));
                return;
            }
            LastSkipped = slept;
            LastAmbush = ambush;
            // Runs on the resting player's client only, so only the asker pays food; others who
            // voted or stood near do not.
            Eat(player, slept);
            player.Message(MessageHud.MessageType.Center, ambush ? Loc.T("rest_ambush") : Loc.T("rest_rested", arg));
            if (ambush) Ambush(player);
        }

        internal static int LastSkipped;
        internal static bool LastAmbush;

        internal static string LastAnswer = "";

        /// <summary>
        /// Food burns for the seconds of game time skipped, times the configured cost.
        /// </summary>
        internal static void Eat(Player player, float seconds)
        {
            // The cost is clamped to 0..3 and defaults to 1 when not set. Example: 200 s skipped
            // at 1.5 takes 300 s from each food.
            float hours = FoodCost != null ? Mathf.Clamp(FoodCost.Value, 0f, 3f) : 1f;
            float spent = seconds * hours;
            if (spent <= 0) return;
            foreach (Player.Food food in player.GetFoods())
                food.m_time = Mathf.Max(0, food.m_time - spent);
        }

        static string Raider(Heightmap.Biome biome)
        {
            switch (biome)
            {
                case Heightmap.Biome.BlackForest: return "Greydwarf";
                case Heightmap.Biome.Swamp: return "Draugr";
                case Heightmap.Biome.Mountain: return "Wolf";
                case Heightmap.Biome.Plains: return "Goblin";
                case Heightmap.Biome.Mistlands: return "Seeker";
                case Heightmap.Biome.AshLands: return "Charred_Melee";
                case Heightmap.Biome.DeepNorth: return "Wolf";
                default: return "Greyling";
            }
        }

        internal static void Ambush(Player player)
        {
            if (ZNetScene.instance == null) return;
            Heightmap.Biome biome = Heightmap.FindBiome(player.transform.position);
            GameObject prefab = ZNetScene.instance.GetPrefab(Raider(biome));
            if (prefab == null) return;

            // Meadows, which falls to the default case, gets three of the weaker default raiders;
            // every other biome gets two.
            int count = biome == Heightmap.Biome.Meadows ? 3 : 2;
            for (int i = 0; i < count; ++i)
            {
                float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                Vector3 spot = player.transform.position
                    + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * UnityEngine.Random.Range(10f, 14f);
                // Snaps to the ground below, so raiders do not spawn in the air or under the
                // terrain; the check uses a height of 1000.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(spot, out float ground, 1000))
                    spot.y = ground + 0.2f;
                // Faces the player, and Alert below makes them hunt at once and not wander.
                GameObject made = UnityEngine.Object.Instantiate(prefab, spot,
                    Quaternion.LookRotation(player.transform.position - spot));
                BaseAI ai = made != null ? made.GetComponent<BaseAI>() : null;
                if (ai != null) ai.Alert();
            }
        }

        /// <summary>
        /// Hold the sky to the clock for a while after a rest: a few seconds past the
        /// skip, and longer while the clock has not yet reached the time skipped to.
        /// </summary>
        internal static void StartCatchUp(double to)
        {
            float now = Time.realtimeSinceStartup;
            catchUpTo = to;
            // Holds the sky for the skip time plus 3 s, or longer while the clock is still behind
            // (see CatchUpLight).
            catchUpUntil = now + SkipSeconds + 3f;
            catchUpLimit = now + SkipSeconds + CatchUpMost;
            // A fixed time of day would keep the sky from following the skip.
            ClearTimeOverride();
        }

        /// <summary>
        /// Hand the sky back to the clock if a fixed time of day is set.
        /// </summary>
        internal static void ClearTimeOverride()
        {
            EnvMan env = EnvMan.instance;
            if (env != null && env.m_debugTimeOfDay)
            {
                env.m_debugTimeOfDay = false;
                Plugin.Log.LogInfo("Rest bench: cleared a stuck time of day override so the sky follows the clock again.");
            }
        }

        /// <summary>
        /// While catching up, write the rescaled day fraction of the clock into the
        /// sky's smoothed day fraction every frame.
        /// </summary>
        internal static void CatchUpLight()
        {
            if (catchUpUntil <= 0f) return;
            EnvMan env = EnvMan.instance;
            if (env == null || ZNet.instance == null || SmoothDay == null || env.m_dayLengthSec <= 0) return;

            float now = Time.realtimeSinceStartup;
            double time = ZNet.instance.GetTimeSeconds();
            // Keeps extending by 2 s while the clock is more than 1 s short of the target, but
            // never past catchUpLimit.
            if (catchUpTo > 0 && time < catchUpTo - 1 && now < catchUpLimit)
                catchUpUntil = Mathf.Max(catchUpUntil, now + 2f);
            if (now > catchUpUntil)
            {
                catchUpUntil = 0f;
                catchUpTo = 0;
                return;
            }
            ClearTimeOverride();
            double length = env.m_dayLengthSec;
            // Same day fraction as in Step, so the sky jumps straight to the clock's value without
            // the game's smoothing lag.
            float raw = Mathf.Clamp01((float)((time - Math.Floor(time / length) * length) / length));
            SmoothDay(env) = Rescale(raw);
        }

        internal static void ClientTick(Player player)
        {
            if (player == null || player != Player.m_localPlayer || !VoteOpen || VoteKey == null) return;
            // Only the vote key answers a vote.
            if (Shortcuts.Down(VoteKey.Value)) SayYes();
        }

        sealed class Vote
        {
            internal long Asker;
            internal int Step;
            internal double To;
            internal Vector3 At;
            internal float Until;
            internal string Name = "";
            internal readonly HashSet<long> Yes = new HashSet<long>();
        }
    }

    [HarmonyPatch]
    static class RestBenchPatches
    {
        [HarmonyPatch(typeof(Game), "Start"), HarmonyPostfix]
        static void Rpcs() => RestBench.RegisterRpcs();

        [HarmonyPatch(typeof(Chair), "GetHoverText"), HarmonyPostfix]
        static void Hover(Chair __instance, ref string __result)
        {
            if (string.IsNullOrEmpty(__result) || !RestBench.IsBench(__instance)) return;
            try { __result += Localization.instance.Localize(RestBench.Hover(__instance)); }
            catch (Exception ex) { Plugin.Log.LogDebug("Rest bench hover: " + ex.Message); }
        }

        [HarmonyPatch(typeof(Chair), "Interact"), HarmonyPrefix]
        static bool Rest(Chair __instance, Humanoid human, bool hold, bool alt, ref bool __result)
        {
            // Only a plain, non-held alternate use is taken over; any other use falls through to
            // normal sitting.
            if (hold || !alt || !RestBench.On || !RestBench.IsBench(__instance)) return true;
            __result = false;
            try { RestBench.Ask(human as Player, __instance.transform.position); }
            catch (Exception ex) { Plugin.Log.LogWarning("The rest bench tripped up: " + ex.Message); }
            // Skips the original Interact, so resting does not also sit the player down.
            return false;
        }

        [HarmonyPatch(typeof(Player), "Update"), HarmonyPostfix]
        static void Keys(Player __instance) => RestBench.ClientTick(__instance);

        [HarmonyPatch(typeof(ZNet), "Update"), HarmonyPostfix]
        static void Tick()
        {
            // ZNet.Update runs on server and clients alike; ServerTick returns early off the
            // server.
            try { RestBench.ServerTick(); RestBench.CatchUpLight(); }
            catch (Exception ex) { Plugin.Log.LogDebug("Rest bench vote: " + ex.Message); }
        }
    }
}
