/*
 * Runs the game's random events as sieges, with Harmony patches on the event system, the spawner,
 * the hud and character death. When an event is set, the server opens a Running record in
 * `_running`; a tick every two seconds confirms reported kills, gathers the raiders on the ground
 * and reports due waves, bringing raiders in by hand when a wave placed none. When the event is
 * replaced or cleared, BeforeSet scores it first: Count tallies the site, Reward hands out loot
 * and fame, and Tell shows the result nearby. Spawning, Tag and BringOne share `_tag`, which must
 * be set before a creature is made an event creature. Clients use routed messages for kills,
 * results, the board and console commands.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Watches vanilla world events run as sieges. The siege book decides which events may start, the waves come from the
    /// siege roster, and this counts which raiders came and were slain, brings raiders in when a wave finds nowhere to
    /// spawn, scores whether the site held when the event ended and rewards the defenders.
    /// </summary>
    [HarmonyPatch]
    internal static class SiegeWatch
    {
        /// <summary>
        /// The server's record of the siege being watched: where it is, how wide, which wave is
        /// next, and the ids of raiders seen and slain. It is built in AfterSet and cleared in
        /// Resolve or BeforeSet.
        /// </summary>
        private sealed class Running
        {
            public string Name = "";
            public RandomEvent Event;
            /// <summary>
            /// The event's centre, taken from m_pos when the event began; every distance check for
            /// the site measures from here.
            /// </summary>
            public Vector3 Pos;
            /// <summary>
            /// Radius of the site. Raiders still count up to Range + 40 metres, and results are
            /// told out to Range + 100.
            /// </summary>
            public float Range;
            /// <summary>
            /// Kills counted through CountKill. It is capped at 500 and feeds the score, at most 25
            /// of it.
            /// </summary>
            public int Kills;
            /// <summary>
            /// True when SiegeRoster gave this event a challenge level above zero. A challenge is
            /// held with at most one raider left, and it can end early.
            /// </summary>
            public bool Challenge;
            public int Level;
            public bool Ashen;
            public bool Settlement;
            /// <summary>
            /// Set once any raider has been gathered or brought in. From then on, SiegeScale is
            /// told each tick that raiders came.
            /// </summary>
            public bool Seen;
            /// <summary>
            /// Wave times in seconds after the warning, from SiegeRoster, or a single wave at 0
            /// when the roster has none.
            /// </summary>
            public float[] Waves;
            /// <summary>
            /// Index of the next wave to report. It only grows, and it stops at Waves.Length.
            /// </summary>
            public int Wave;
            /// <summary>
            /// Size of Raiders at the last report, so a report can tell how many are new since the
            /// one before.
            /// </summary>
            public int Before;
            /// <summary>
            /// Every event creature id seen near the site or brought in. A HashSet, so gathering
            /// the same body on each tick adds it once.
            /// </summary>
            public readonly HashSet<ZDOID> Raiders = new HashSet<ZDOID>();
            /// <summary>
            /// Ids already counted as kills. Adding an id a second time fails, so a kill reported
            /// twice counts once.
            /// </summary>
            public readonly HashSet<ZDOID> Slain = new HashSet<ZDOID>();
        }

        /// <summary>
        /// What Count found at the site, plus the score and held flag that Resolve works out from
        /// it.
        /// </summary>
        private sealed class Tally
        {
            public int Defenders;
            public int Wards;
            public int Guards;
            public int Villagers;
            /// <summary>
            /// Event creatures still alive within Range + 40 metres of the site, inside or just
            /// outside it.
            /// </summary>
            public int Left;
            public int Kills;
            public int Score;
            public bool Held;
            /// <summary>
            /// Where the rewards are placed. Count sets it to the first defender found, and Resolve
            /// offsets it.
            /// </summary>
            public Vector3 Spot;
            /// <summary>
            /// The defenders' ZDOs. Reward walks this list to hand out fame and reputation.
            /// </summary>
            public readonly List<ZDO> People = new List<ZDO>();
        }

        /// <summary>
        /// A kill reported by a client that waits until SettleKills confirms it or drops it.
        /// </summary>
        private sealed class PendingKill
        {
            public bool Fighter;
            /// <summary>
            /// The position checked against the site when the kill is counted. It is the body's own
            /// if the server still has it, otherwise the site's or the reporter's.
            /// </summary>
            public Vector3 At;
            /// <summary>
            /// Time.time when the report arrived. After KillGrace seconds without confirmation, the
            /// report is dropped.
            /// </summary>
            public float Since;
        }

        // Raised when a siege board has been built here or has arrived from the server.
        internal static event Action BoardArrived;

        /// <summary>
        /// Names of the routed messages registered in RegisterRpcs. A sender and a receiver must
        /// use the same string.
        /// </summary>
        internal const string KillRpc = "CysaRa_SiegeKill";
        internal const string ResultRpc = "CysaRa_SiegeResult";
        internal const string CommandRpc = "CysaRa_SiegeCommand";
        internal const string ReplyRpc = "CysaRa_SiegeReply";

        /// <summary>
        /// The `sieges` console command added through Jotunn's CommandManager. It hands its
        /// arguments to Command.
        /// </summary>
        private sealed class SiegeCommand : ConsoleCommand
        {
            public override string Name => "sieges";

            public override string Help => Loc.T("siege_cmd_help");

            public override void Run(string[] args) => SiegeWatch.Command(args);
        }
        internal const string BoardAskRpc = "CysaRa_SiegeBoardAsk";
        internal const string BoardRpc = "CysaRa_SiegeBoard";

        /// <summary>
        /// True on the machine hosting the world. Only the server watches, scores and answers
        /// commands.
        /// </summary>
        private static bool Server => ZNet.instance != null && ZNet.instance.IsServer();

        // Marks set on the ZDO of a siege raider and of a siege warlord.
        internal const string RaiderKey = "MP_SiegeRaider";
        internal const string WarlordKey = "MP_SiegeWarlord";

        // Flags for the rewards a siege gave, sent along with its result.
        private const int RewardChest = 1;
        private const int RewardRarity = 2;
        private const int RewardFame = 4;
        private const int RewardVillage = 8;

        // The siege being watched, and whether the game is inside its own event update.
        private static Running _running;
        private static bool _inUpdate;
        // The spawn data name of the creature being spawned, read when it is made an event creature.
        private static string _tag;
        // What the horn has already announced, and when to look again.
        private static RandomEvent _announced;
        private static float _nextTick;
        private static bool _lastHeld;
        private static bool _commandAdded;
        private static bool _printBoard;
        internal static SiegeBoard Latest;
        // The report of the last wave that found no raiders on the ground, and why, for anyone asking why nobody has come.
        internal static string LastWave { get; private set; } = "";
        // The cached countdown line: the visual text it was built from and when its second moved.
        private static string _countdown;
        private static string _countdownHead;
        private static string _countdownLanguage;
        private static int _countdownSeconds;

        // How far the reporting player may stand from a slain raider for the kill to count.
        private const float KillReach = 150f;
        // How long a reported kill waits to be confirmed before it is dropped.
        private const float KillGrace = 10f;
        // How long after a wave is due before it is reported.
        private const float WaveGrace = 25f;

        /// <summary>
        /// Event name mapped to the in-game day it last began on, written in AfterSet. Allowed uses
        /// it to refuse a once-a-day siege a second time on the same day.
        /// </summary>
        private static readonly Dictionary<string, int> FiredOnDay = new Dictionary<string, int>(StringComparer.Ordinal);

        // The kills this server is still waiting on, each with the moment it came.
        private static readonly Dictionary<ZDOID, PendingKill> PendingKills = new Dictionary<ZDOID, PendingKill>();
        /// <summary>
        /// Scratch list of pending kills to remove after the loop. A dictionary cannot be changed
        /// while it is being enumerated.
        /// </summary>
        private static readonly List<ZDOID> Settled = new List<ZDOID>();
        // The most raiders one wave brings in.
        private const int MostBrought = 16;
        // Warlords already crowned.
        private static readonly HashSet<int> Decorated = new HashSet<int>();
        // The last siege's result, for the board.
        private static string _lastName = "";
        /// <summary>
        /// -1 means the last siege gave no score, either because scoring was off or because no
        /// fight happened.
        /// </summary>
        private static int _lastScore = -1;

        /// <summary>
        /// Clears the per-world state at game start and on network shutdown. The cached countdown
        /// text and the last result stay as they are; the siege book is reset as well.
        /// </summary>
        internal static void Reset()
        {
            _running = null;
            _inUpdate = false;
            _tag = null;
            _announced = null;
            _nextTick = 0f;
            PendingKills.Clear();
            FiredOnDay.Clear();
            Decorated.Clear();
            Latest = null;
            LastWave = "";
            SiegeBook.Reset();
        }

        /// <summary>
        /// A ZDO without the mark reads as false, so creatures that were never tagged are not
        /// raiders.
        /// </summary>
        internal static bool IsRaider(ZDO zdo) => zdo != null && zdo.GetBool(RaiderKey);

        // Whether two creatures are event creatures of a running siege, at least one of them marked as a siege raider.
        internal static bool SameRaid(Character a, Character b)
        {
            // Only creatures fight in a raid. With sieges off or no event running, nothing shares
            // a raid.
            if (a == null || b == null || a.IsPlayer() || b.IsPlayer() || !Sieges.On
             || RandEventSystem.instance == null || RandEventSystem.instance.GetCurrentRandomEvent() == null)
                return false;

            ZNetView av = a.GetComponent<ZNetView>();
            ZNetView bv = b.GetComponent<ZNetView>();
            ZDO at = av != null && av.IsValid() ? av.GetZDO() : null;
            ZDO bt = bv != null && bv.IsValid() ? bv.GetZDO() : null;
            // Both creatures must be event creatures; a raid mark on just one of them is then
            // enough.
            if (at == null || bt == null || !at.GetBool(ZDOVars.s_eventCreature, false) || !bt.GetBool(ZDOVars.s_eventCreature, false))
                return false;

            return IsRaider(at) || IsRaider(bt);
        }

        // --- connection -----------------------------------------------------------------------

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        private static void RegisterRpcs()
        {
            // Reset runs before registering, so state from an earlier world never reaches this
            // one.
            Reset();
            // Without the routed RPC system there is nothing to register; the host's own siege
            // logic still runs from the patches.
            ZRoutedRpc z = ZRoutedRpc.instance;
            if (z == null)
            {
                return;
            }
            // When the messages cannot be registered, sieges still work for the host.
            try
            {
                // The siege book and shrine handlers live in their own classes but are registered
                // here, in the same place as the siege messages.
                z.Register<ZPackage>("CysaRa_SiegeBookAsk", SiegeBook.OnAsk);
                z.Register<ZPackage>("CysaRa_SiegeBook", SiegeBook.OnBook);
                z.Register<ZPackage>(KillRpc, OnKill);
                z.Register<ZPackage>(ResultRpc, OnResult);
                z.Register<ZPackage>(CommandRpc, OnCommand);
                z.Register<ZPackage>(ReplyRpc, OnReply);
                z.Register<ZPackage>(BoardAskRpc, OnBoardAsk);
                z.Register<ZPackage>(BoardRpc, OnBoard);
                z.Register<ZPackage>("CysaRa_SiegeShrineCall", SiegeShrine.OnCall);
                z.Register<ZPackage>("CysaRa_SiegeShrineAnswer", SiegeShrine.OnAnswer);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Sieges could not set up their messages this session, so the siege book, results and the war horn shrine only work for the host: " + ex.Message);
            }
        }

        /// <summary>
        /// A client asks the server for its siege book once peer info has been exchanged. The
        /// server has its own book and asks nothing.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_PeerInfo))]
        private static void AskForBook(ZNet __instance)
        {
            if (__instance != null && !__instance.IsServer())
            {
                SiegeBook.Ask();
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        private static void Forget() => Reset();

        // --- watch ----------------------------------------------------------------------------

        [HarmonyPrefix]
        [HarmonyPatch(typeof(RandEventSystem), nameof(RandEventSystem.FixedUpdate))]
        private static void Tick(RandEventSystem __instance)
        {
            // Cleared on every fixed update, so a flag left over from an update that threw cannot
            // block SetRandomEvent later.
            _inUpdate = false;
            if (Time.time < _nextTick || Sieges.SteppedAside || ZNet.instance == null)
            {
                return;
            }

            // The work below runs at most once every two seconds of game time, not on every fixed
            // update.
            _nextTick = Time.time + 2f;
            try
            {
                // The book and roster are looked at even while sieges are off. Rebuild returning
                // true means the roster changed and the settings are applied again.
                SiegeBook.Look();
                if (SiegeRoster.Rebuild(__instance))
                {
                    Sieges.Apply();
                }

                if (!Sieges.On)
                {
                    return;
                }

                if (Server)
                {
                    // Pending kills are settled before Watch, so a confirmed kill counts before
                    // the site is looked at.
                    SettleKills();
                    Watch(__instance);
                }

                // Warlord names are changed on every machine with a local player, since
                // Character.m_name is local to each client.
                if (Player.m_localPlayer != null && RandEventSystem.HaveActiveEvent())
                {
                    Decorate();
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Sieges hit a problem on their tick and skip it this time: " + ex.Message);
            }
        }

        /// <summary>
        /// InUpdate and OutOfUpdate bracket the game's own event update, so BeforeSet can tell a
        /// set made by that update from one made by a command or the shrine.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(RandEventSystem), nameof(RandEventSystem.UpdateRandomEvent))]
        private static void InUpdate() => _inUpdate = true;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(RandEventSystem), nameof(RandEventSystem.UpdateRandomEvent))]
        private static void OutOfUpdate() => _inUpdate = false;

        // --- events ---------------------------------------------------------------------------

        // While an event runs, the game's own update may not set another one over it. When the running event is replaced or
        // cleared, the siege being watched is scored first.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(RandEventSystem), nameof(RandEventSystem.SetRandomEvent))]
        private static bool BeforeSet(RandEventSystem __instance, RandomEvent ev)
        {
            // Clients and a disabled mod leave SetRandomEvent to the game.
            if (!Sieges.On || !Server)
            {
                return true;
            }

            RandomEvent current = __instance.GetCurrentRandomEvent();
            // Returning false from a Harmony prefix skips the original. A new event the update
            // tries to start over a running one is refused, but clearing it (ev null) and sets
            // from outside the update pass through.
            if (_inUpdate && ev != null && current != null)
            {
                return false;
            }

            // A watched siege that is not the current event is dropped rather than scored.
            if (current != null && _running != null && _running.Event != current)
            {
                // The event was swapped without BeforeSet seeing it, so there is nothing valid
                // left to score.
                _running = null;
            }

            if (current != null && _running != null)
            {
                // Natural means the event had a duration and ran past it. For example, m_time 601
                // with m_duration 600 is natural, while a stop at 300 is not and goes unscored.
                bool natural = current.m_duration > 0f && current.m_time > current.m_duration;
                try
                {
                    // Pending kills are counted before Resolve so they are in the tally. Resolve
                    // clears `_running` itself; the catch clears it too if scoring throws.
                    SettleKills();
                    Resolve(natural);
                }
                catch (Exception ex)
                {
                    _running = null;
                    Plugin.Log.LogWarning("Sieges could not score the siege that just ended, so it passes without a result: " + ex.Message);
                }
            }

            return true;
        }

        // The game has set (or cleared) the event by now; a new one becomes the siege being watched.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(RandEventSystem), nameof(RandEventSystem.SetRandomEvent))]
        private static void AfterSet(RandEventSystem __instance)
        {
            if (!Sieges.On || !Server)
            {
                return;
            }

            RandomEvent current = __instance.GetCurrentRandomEvent();
            // Runs after the game set the event. Nothing happens if the event was cleared, or if
            // it is the one already being watched.
            if (current == null || (_running != null && _running.Event == current))
            {
                return;
            }

            // A level above zero marks a war horn challenge; its biome and stars are looked up
            // from this level when rewards are given.
            int challengeLevel = SiegeRoster.LevelOf(current.m_name);
            _running = new Running
            {
                Event = current,
                Name = current.m_name,
                Pos = current.m_pos,
                Range = current.m_eventRange,
                Challenge = challengeLevel > 0,
                Level = challengeLevel,
                Ashen = IsAshen(current),
                Settlement = SettlementSiege.IsOurs(current.m_name),
                Waves = SiegeRoster.WaveTimes(current.m_name) ?? new[] { 0f }
            };
            if (_running.Settlement)
            {
                SettlementSiege.Began(current);
            }

            if (EnvMan.instance != null)
            {
                // Stored for the once-per-day rule that Allowed checks.
                FiredOnDay[current.m_name] = EnvMan.instance.GetDay();
            }

            Plugin.Log.LogInfo("Siege " + current.m_name + " began at " + Mathf.RoundToInt(current.m_pos.x) + ", " + Mathf.RoundToInt(current.m_pos.z) + (current.m_spawnerDelay > 0f ? ", with " + Mathf.RoundToInt(current.m_spawnerDelay) + " seconds of warning" : "") + ".");
        }

        /// <summary>
        /// An event counts as ashen when any of its spawn entries is a siege entry whose name
        /// carries the ashen mark. Ashen sieges earn fame in Reward.
        /// </summary>
        private static bool IsAshen(RandomEvent ev)
        {
            if (ev?.m_spawn == null)
            {
                return false;
            }
            foreach (SpawnSystem.SpawnData critter in ev.m_spawn)
            {
                if (critter != null && critter.m_name != null && critter.m_name.StartsWith("MPSiege", StringComparison.Ordinal) && critter.m_name.Contains("|ashen"))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A postfix on the game's global key check. It can only turn an allowed event into a
        /// refused one, never the reverse, because it returns early when the game already said no.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(RandEventSystem), nameof(RandEventSystem.HaveGlobalKeys))]
        private static void Conditions(RandomEvent ev, ref bool __result)
        {
            if (!__result || ev == null || !Sieges.On)
            {
                return;
            }

            try
            {
                // The reason is thrown away here; Build and the board use Allowed to see the same
                // refusal.
                __result = Allowed(ev, out _);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Sieges could not check the conditions of " + ev.m_name + ", so it is left to the game's own: " + ex.Message);
            }
        }

        // Whether the siege book's season, time of day, age, boss and key rules allow an event now, and whether it has
        // already come today. `why` names the rule that refused it.
        internal static bool Allowed(RandomEvent ev, out string why)
        {
            // Without a plan in the siege book, day and night are both allowed and the season and
            // once-a-day rules are off, unless one of the seasonal names below turns them on.
            why = "";
            SiegePlan plan = SiegeBook.Find(ev.m_name);
            List<string> seasons = plan?.Seasons;
            bool middle = plan != null && plan.SeasonMiddle;
            bool day = plan == null || plan.Day;
            bool night = plan == null || plan.Night;
            bool once = plan != null && plan.OncePerDay;
            // The seasonal sieges have defaults of their own.
            switch (ev.m_name)
            {
                case "mp_siege_winter_wolves":
                    seasons ??= new List<string> { "Winter" };
                    // Winter wolves come only at night unless their plan allows day. This applies
                    // even without a plan, where `day` is false.
                    day = plan != null && plan.Day;
                    break;
                case "mp_siege_equinox_host":
                    seasons ??= new List<string> { "Autumn" };
                    middle = true;
                    once = true;
                    break;
                case "mp_siege_yule_hunt":
                    seasons ??= new List<string> { "Winter" };
                    middle = true;
                    once = true;
                    day = plan != null && plan.Day;
                    break;
            }

            // Challenges are only started from the shrine.
            if (SiegeRoster.IsChallenge(ev.m_name))
            {
                why = "shrine";
                return false;
            }

            if (seasons != null && seasons.Count > 0)
            {
                if (!Seasons.Active)
                {
                    why = "seasons";
                    return false;
                }
                // Seasons.Current is cast to an index into Seasons.Names, and each listed season
                // is compared to that name ignoring case.
                string now = Seasons.Names[(int)Seasons.Current];
                bool right = false;
                foreach (string season in seasons)
                {
                    right |= string.Equals(season, now, StringComparison.OrdinalIgnoreCase);
                }
                if (!right)
                {
                    why = "season";
                    return false;
                }
                // A middle-of-season siege passes only on one day. If Days() returns 10, the test
                // passes only when DaysLeft is 5, since 10 - 5 equals 10 / 2.
                if (middle && Seasons.Days() - Seasons.DaysLeft != Seasons.Days() / 2)
                {
                    why = "season";
                    return false;
                }
            }

            // A night-only plan is refused in daytime, and a day-only plan at night. The reason
            // names the time the event waits for.
            if (!day && EnvMan.IsDay())
            {
                why = "night";
                return false;
            }
            if (!night && EnvMan.IsNight())
            {
                why = "day";
                return false;
            }

            // Day 0 stands in when there is no EnvMan, so an age rule with MinDay above 0 refuses
            // the event then.
            int now2 = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
            if (once && FiredOnDay.TryGetValue(ev.m_name, out int firedOn) && firedOn == now2)
            {
                why = "done";
                return false;
            }

            if (plan == null)
            {
                return true;
            }
            // A bound of zero or less is ignored. MinDay 10 with MaxDay 0 allows every day from 10
            // on.
            if ((plan.MinDay > 0f && now2 < plan.MinDay) || (plan.MaxDay > 0f && now2 > plan.MaxDay))
            {
                why = "age";
                return false;
            }
            if (plan.MinBosses > 0 && Sieges.BossesBeaten() < plan.MinBosses)
            {
                why = "keys";
                return false;
            }
            // One key from the list is enough. When ZoneSystem is missing, this check is skipped.
            if (plan.AnyKeys != null && plan.AnyKeys.Count > 0 && ZoneSystem.instance != null)
            {
                bool any = false;
                foreach (string key in plan.AnyKeys)
                {
                    any |= ZoneSystem.instance.GetGlobalKey(key);
                }
                if (!any)
                {
                    why = "keys";
                    return false;
                }
            }

            return true;
        }

        // Serves the wave the siege roster has due for the active event, and nothing once the roster's stop time has passed.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(RandEventSystem), nameof(RandEventSystem.GetCurrentSpawners))]
        private static void Waves(RandEventSystem __instance, ref List<SpawnSystem.SpawnData> __result)
        {
            // The game's own spawner list is replaced only when it had one, which keeps the game's
            // decision of whether spawning happens at all.
            if (!Sieges.On || __result == null)
            {
                return;
            }

            RandomEvent current = __instance.GetActiveEvent();
            if (current == null)
            {
                return;
            }

            // The event's time counted from the end of its warning.
            float when = current.m_time - current.m_spawnerDelay;
            List<SpawnSystem.SpawnData> wave = SiegeRoster.WaveFor(current.m_name, when);
            if (wave != null)
            {
                // An empty wave becomes null so the game spawns nothing at this moment, while a
                // null wave leaves the game's list in place.
                __result = wave.Count == 0 ? null : wave;
            }
            else
            {
                // Past the roster's stop time the list is emptied; a stop of zero or less never
                // stops.
                float stopAt = SiegeRoster.StopOf(current.m_name);
                if (stopAt > 0f && when > stopAt)
                {
                    __result = null;
                }
            }
        }

        // Sounds the horn and announces the warning once, when an event with a warning of its own becomes the active one.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(RandEventSystem), nameof(RandEventSystem.SetActiveEvent))]
        private static void Horn(RandEventSystem __instance)
        {
            RandomEvent current = __instance.GetActiveEvent();
            // Every active-event change updates `_announced`, including to null. Setting the same
            // event again therefore sounds nothing, and an event that returns after another one is
            // announced again.
            if (current == _announced)
            {
                return;
            }
            _announced = current;

            if (current == null || !Sieges.On || Player.m_localPlayer == null)
            {
                return;
            }
            float left = current.m_spawnerDelay - current.GetTime();
            // No horn for a warning shorter than 3 seconds, or when less than 2 seconds of it are
            // left. With a 30-second delay and GetTime 5, `left` is 25, and the message shows 25.
            if (current.m_spawnerDelay < 3f || left < 2f)
            {
                return;
            }
            SiegeHorn.Play();
            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, Loc.T("siege_horn", Mathf.CeilToInt(left)));
        }

        // Adds the seconds left of the warning under the event's name on the hud. The text is cached on what the game wrote,
        // the language and the second, so the string is built once a second instead of once a frame.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Hud), nameof(Hud.UpdateEvent))]
        private static void Countdown(Hud __instance)
        {
            if (!Sieges.On || __instance == null || __instance.m_eventBar == null || !__instance.m_eventBar.activeSelf
             || __instance.m_eventName == null || RandEventSystem.instance == null)
            {
                return;
            }
            RandomEvent ev = RandEventSystem.instance.GetActiveEvent();
            if (ev == null || ev.m_spawnerDelay < 3f)
            {
                return;
            }
            // Once the warning has run out, the game's own text is left alone. Left 12.3 is shown
            // as 13 by CeilToInt.
            float left = ev.m_spawnerDelay - ev.GetTime();
            if (left <= 0f)
            {
                return;
            }
            // The game rewrites the name each frame, so the cache is compared against that fresh
            // text. Comparing against the countdown itself would add the line twice.
            string head = __instance.m_eventName.text;
            int seconds = Mathf.CeilToInt(left);
            string language = Loc.Current();
            if (_countdown == null || seconds != _countdownSeconds || !string.Equals(head, _countdownHead, StringComparison.Ordinal) || !string.Equals(language, _countdownLanguage, StringComparison.Ordinal))
            {
                _countdownSeconds = seconds;
                _countdownHead = head;
                _countdownLanguage = language;
                _countdown = head + "\n" + Loc.T("siege_hud_countdown", seconds);
            }
            __instance.m_eventName.text = _countdown;
        }

        // --- marking raiders ------------------------------------------------------------------

        // Remembers the name of what SpawnSystem is about to spawn, so the creature can be marked when it is made an event
        // creature.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.Spawn))]
        private static void Spawning(SpawnSystem.SpawnData critter) => _tag = critter?.m_name;

        /// <summary>
        /// Cleared after the spawn, so a later SetEventCreature outside SpawnSystem finds no stale
        /// name.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.Spawn))]
        private static void Spawned() => _tag = null;

        /// <summary>
        /// SetEventCreature is called during SpawnSystem.Spawn, between the two patches above, so
        /// `_tag` still holds the spawn entry's name here. Only entries whose names start with the
        /// siege prefix are marked.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.SetEventCreature))]
        private static void Tag(MonsterAI __instance)
        {
            string tag = _tag;
            if (tag == null || !tag.StartsWith("MPSiege", StringComparison.Ordinal) || __instance == null)
            {
                return;
            }
            try
            {
                ZNetView nv = __instance.GetComponent<ZNetView>();
                ZDO zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                if (zdo == null)
                {
                    return;
                }
                zdo.Set(RaiderKey, true);
                // The ashen side is only written when factions are on; with factions off the
                // raider keeps its default side.
                if (tag.Contains("|ashen") && Factions.On)
                {
                    // Ashen raiders fight for the ashen side from their first swing.
                    zdo.Set("MP_FactionSide", 2);
                }
                // A warlord is marked on the ZDO for other clients, which rename it in Decorate,
                // and renamed at once here.
                if (tag.Contains("|warlord"))
                {
                    zdo.Set(WarlordKey, true);
                    Character body = __instance.GetComponent<Character>();
                    if (body != null)
                    {
                        Crown(body);
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("A siege raider could not be marked, so it fights as a plain one: " + ex.Message);
            }
        }

        // --- kills ----------------------------------------------------------------------------

        private static void Crown(Character body)
        {
            // Unity instance ids are unique per object in this session, so a body is renamed once
            // even if both Tag and Decorate reach it.
            int id = body.GetInstanceID();
            if (!Decorated.Add(id))
            {
                return;
            }
            // The base name is localized before it is wrapped, so the warlord title is built
            // around readable text rather than a token.
            string name = Localization.instance != null ? Localization.instance.Localize(body.m_name) : body.m_name;
            body.m_name = Loc.T("siege_warlord", name);
        }

        // Crowns the warlords this client has not renamed yet.
        private static void Decorate()
        {
            // Called every two seconds while an event is active. Each client renames the warlords
            // it has loaded, since Tag only ran where the raider was spawned.
            List<Character> all = Character.GetAllCharacters();
            if (all == null)
            {
                return;
            }
            foreach (Character body in all)
            {
                if (body == null || body.IsPlayer() || Decorated.Contains(body.GetInstanceID()))
                {
                    continue;
                }
                ZNetView nv = body.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid() && nv.GetZDO().GetBool(WarlordKey))
                {
                    Crown(body);
                }
            }
        }

        // A slain event creature or faction fighter is counted on the server, or reported to the server from a client.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
        private static void Slain(Character __instance)
        {
            // A prefix, so the creature's ZDO is still valid while it dies. Deaths outside a
            // running event are not looked at.
            if (!Sieges.On || __instance == null || __instance.IsPlayer() || RandEventSystem.instance == null || RandEventSystem.instance.GetCurrentRandomEvent() == null)
            {
                return;
            }

            try
            {
                ZNetView nv = __instance.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid())
                {
                    return;
                }
                ZDO zdo = nv.GetZDO();
                bool raider = zdo.GetBool(ZDOVars.s_eventCreature, false);
                // A creature that is both an event creature and a faction fighter counts as a
                // raider. Fighters are only looked at when the creature is not an event creature.
                bool fighter = !raider && Factions.IsFighter(zdo);
                if (!raider && !fighter)
                {
                    return;
                }

                Vector3 where = __instance.transform.position;
                if (Server)
                {
                    // Faction fighters belong to a settlement siege and go to SettlementSiege;
                    // raiders are counted against the watched siege.
                    if (fighter)
                    {
                        SettlementSiege.Slain(zdo.m_uid);
                    }
                    else
                    {
                        CountKill(where, zdo.m_uid, true);
                    }
                }
                else
                {
                    ZNetPeer server = ZNet.instance?.GetServerPeer();
                    if (server != null && ZRoutedRpc.instance != null)
                    {
                        // Written as position, fighter flag, id; OnKill reads them in that order.
                        ZPackage package = new ZPackage();
                        package.Write(where);
                        package.Write(fighter);
                        package.Write(zdo.m_uid);
                        ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, KillRpc, package);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        // A client reporting a slain creature. The server checks that it was a raider or a settlement's foe and that the
        // reporter stood near it, then waits to confirm the kill.
        private static void OnKill(long sender, ZPackage package)
        {
            if (!Server || package == null || !Sieges.On)
            {
                return;
            }

            try
            {
                package.ReadVector3();
                // A package that ends after the position is too short to hold the rest and is
                // ignored.
                if (package.GetPos() >= package.Size())
                {
                    return;
                }
                bool fighter = package.ReadBool();
                ZDOID at = package.ReadZDOID();
                ZNetPeer peer = ZNet.instance.GetPeer(sender);
                // One pending report per creature, and at most 500 waiting at once, so repeated or
                // flooded reports add nothing.
                if (peer == null || at.IsNone() || PendingKills.ContainsKey(at) || PendingKills.Count >= 500)
                {
                    return;
                }
                // The body's own position while the server still has it, otherwise the site's or the reporter's.
                ZDO monster = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(at) : null;
                Vector3 position;
                if (monster != null)
                {
                    // While the server still holds the body, a raider report needs the event
                    // creature mark on it.
                    if (!fighter && !monster.GetBool(ZDOVars.s_eventCreature, false))
                    {
                        return;
                    }
                    position = monster.GetPosition();
                }
                else if (fighter ? SettlementSiege.IsFoe(at) : _running != null && _running.Raiders.Contains(at))
                {
                    position = fighter ? peer.m_refPos : _running.Pos;
                }
                else
                {
                    return;
                }

                // The reporter's reference position must be within 150 metres of that position on
                // the ground plane. A fighter placed at the reporter's own spot always passes.
                if (Utils.DistanceXZ(peer.m_refPos, position) > KillReach)
                {
                    return;
                }
                PendingKills[at] = new PendingKill { Fighter = fighter, At = position, Since = Time.time };
            }
            catch (Exception)
            {
            }
        }

        // Counts the kills a siege waited a little to make sure of: the monster is gone, or still standing after the grace,
        // in which case the report is dropped.
        private static void SettleKills()
        {
            if (PendingKills.Count == 0)
            {
                return;
            }

            Settled.Clear();
            foreach (KeyValuePair<ZDOID, PendingKill> pending in PendingKills)
            {
                ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(pending.Key) : null;
                // A missing or invalid ZDO, or health at or below zero, confirms the kill. Health
                // reads as 1 when the key is unset, so a body without the key counts as alive.
                if (zdo == null || !zdo.IsValid() || zdo.GetFloat(ZDOVars.s_health, 1f) <= 0f)
                {
                    if (pending.Value.Fighter)
                    {
                        SettlementSiege.Slain(pending.Key);
                    }
                    else
                    {
                        CountKill(pending.Value.At, pending.Key, true);
                    }
                    Settled.Add(pending.Key);
                }
                else if (Time.time - pending.Value.Since > KillGrace)
                {
                    Settled.Add(pending.Key);
                }
            }
            foreach (ZDOID key in Settled)
            {
                PendingKills.Remove(key);
            }
            Settled.Clear();
        }

        private static void CountKill(Vector3 where, ZDOID id, bool seen)
        {
            Running run = _running;
            // Kills are counted only while a siege is watched, within Range + 40 metres of its
            // centre, and up to 500.
            if (run == null || id.IsNone() || Utils.DistanceXZ(where, run.Pos) > run.Range + 40f || run.Kills >= 500)
            {
                return;
            }
            // A kill that was not seen counts only for a known raider or an event creature.
            if (!seen && !run.Raiders.Contains(id))
            {
                ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
                if (zdo == null || !zdo.GetBool(ZDOVars.s_eventCreature, false))
                {
                    return;
                }
            }
            // Adding the id to Slain decides duplicates: a second report for the same body stops
            // here.
            if (!run.Slain.Add(id))
            {
                return;
            }
            run.Raiders.Add(id); // a body not seen this tick still counts as one brought
            run.Kills++;
        }

        // --- watching the field ---------------------------------------------------------------

        // Gathers the raiders on the ground and reports each wave once it is due. A challenge is ended early as held once
        // nothing of the horde is left standing and someone still defends the site.
        private static void Watch(RandEventSystem system)
        {
            RandomEvent current = system.GetCurrentRandomEvent();
            // Watches only while the event that began this siege is still the current one.
            if (_running == null || current == null || _running.Event != current)
            {
                return;
            }
            // A settlement siege is watched by its own class and skips wave reports and the early
            // end.
            if (_running.Settlement)
            {
                SettlementSiege.Watch(current);
                return;
            }
            // The event's time counted from the end of its warning, which is what the wave times are given in.
            float when = current.m_time - current.m_spawnerDelay;
            if (when >= 0f)
            {
                int alive = Gather(_running);
                // Seen stays true once set, even after every gathered raider is dead.
                _running.Seen |= _running.Raiders.Count > 0;
                if (_running.Seen)
                {
                    SiegeScale.RaidersCame(_running.Name, _running.Pos);
                }
                // A wave is reported 25 seconds after it is due. The loop catches up on every wave
                // overdue by the same tick, and stops once the event has run its duration.
                while (_running.Waves != null && _running.Wave < _running.Waves.Length && when >= _running.Waves[_running.Wave] + WaveGrace && (current.m_time < current.m_duration))
                {
                    Report(system, current, _running, alive);
                    _running.Wave++;
                }
            }

            if (!_running.Challenge)
            {
                return;
            }
            // The early end waits until 195 seconds after the warning ends, and is skipped once
            // the event has run its course.
            if (current.m_time < current.m_spawnerDelay + 190f + 5f || current.m_time >= current.m_duration)
            {
                return;
            }
            Tally counted = Count(_running.Pos, _running.Range);
            // Held early only when no raider is left near the site and at least one defender is
            // there.
            if (counted.Left == 0 && counted.Defenders > 0)
            {
                // Cut off as if the raiders had simply run out, so it is declared held rather than broken.
                current.m_time = current.m_duration + 0.5f;
                Plugin.Log.LogInfo("War horn challenge " + _running.Level + " was cleared early: nothing of the horde is left standing.");
            }
        }

        /// <summary>
        /// Shared scratch list for sector searches, used by Gather and Count on the server tick.
        /// </summary>
        private static readonly List<ZDO> Near = new List<ZDO>();
        /// <summary>
        /// Prefab hashes compared against ZDO.GetPrefab in Count. Wards count only when enabled,
        /// and guards only when posted at home.
        /// </summary>
        private static readonly int WardHash = "guard_stone".GetStableHashCode();
        private static readonly int[] GuardHashes = { "MP_Companion".GetStableHashCode(), "MP_Viking".GetStableHashCode(), "MP_Fuling".GetStableHashCode() };

        /// <summary>
        /// Adds every event creature within Range + 40 metres, found in the sectors around the
        /// site's zone, to the siege's raiders, and returns how many are there now, dead or alive.
        /// </summary>
        private static int Gather(Running run)
        {
            if (ZDOMan.instance == null)
            {
                return 0;
            }
            Near.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(run.Pos), new SimulationDistance(2, 0, false), Near, null);
            int alive = 0;
            foreach (ZDO zdo in Near)
            {
                if (zdo == null || !zdo.GetBool(ZDOVars.s_eventCreature, false) || Utils.DistanceXZ(zdo.GetPosition(), run.Pos) > run.Range + 40f)
                {
                    continue;
                }
                run.Raiders.Add(zdo.m_uid);
                alive++;
            }
            Near.Clear();
            return alive;
        }

        // Logs how many raiders a due wave put on the ground. When it put none, the reason is logged and told to the
        // village, and when another try can work the wave's raiders are brought in near the players instead.
        private static void Report(RandEventSystem system, RandomEvent current, Running run, int alive)
        {
            // For example, with 12 raiders known now and 5 at the last report, the wave brought 7.
            int fresh = run.Raiders.Count - run.Before;
            run.Before = run.Raiders.Count;
            string line = "Siege " + run.Name + " wave " + (run.Wave + 1) + " of " + run.Waves.Length + " at " + Mathf.RoundToInt(run.Pos.x) + ", " + Mathf.RoundToInt(run.Pos.z) + ": ";

            // Any new or standing raider means the wave is working; only a wave that finds nobody
            // goes on to the diagnosis below.
            if (fresh > 0 || alive > 0)
            {
                Plugin.Log.LogInfo(line + fresh + " new raider(s) on the ground, " + alive + " standing.");
                return;
            }

            float event_Time = current.m_time - current.m_spawnerDelay;
            // The wave to diagnose and bring is the game's current spawner list, then the roster's
            // wave for this moment, then the event's own spawn list.
            List<SpawnSystem.SpawnData> wave = system.GetCurrentSpawners() ?? SiegeRoster.WaveFor(run.Name, event_Time) ?? current.m_spawn;
            string said = Why(run, wave, out bool retry, out string why);
            Plugin.Log.LogInfo(line + "0 raiders on the ground after " + Mathf.RoundToInt(WaveGrace) + " seconds, because " + why + ".");
            LastWave = line + "0 raiders on the ground, because " + why + ".";
            // No retry when spawning is off, the wave has no usable creature, or no player stands
            // in the area. The village is told the reason when there is a key for it.
            if (!retry)
            {
                if (said != null)
                {
                    VillageLife.Tell(run.Pos, run.Range + 100f, 0, said, TellAbout.This);
                }
                return;
            }

            int brought = Bring(run, wave);
            // Before is reset after bringing, so the brought raiders are not counted as fresh at
            // the next report.
            run.Before = run.Raiders.Count;
            if (brought > 0)
            {
                run.Seen = true;
                Plugin.Log.LogInfo(line + "brought " + brought + " raider(s) straight to the defenders instead.");
                LastWave += " Brought " + brought + " raider(s) straight to the defenders instead.";
                // The reason key is passed with a leading #, together with the message that
                // raiders were brought in.
                VillageLife.Tell(run.Pos, run.Range + 100f, 0, "settlement_raid_brought", TellAbout.This, "#" + said);
            }
            else
            {
                Plugin.Log.LogWarning(line + "could not bring any raider in either, so this wave stays empty.");
                LastWave += " Could not bring any raider in either.";
            }
        }

        // Whether a character stands in the world rather than far above it.
        private static bool Outside(Vector3 at) => at.y <= 3000f;

        // Why a wave found nowhere to spawn: the key the village is told (null for nothing to tell), whether another try
        // can work, and the reason in the log's words. Test spots 40 to 80 metres from the players outside in the raid
        // area are probed for water, bases and cover.
        private static string Why(Running run, List<SpawnSystem.SpawnData> list, out bool can, out string said)
        {
            can = false;
            // The order of the checks decides the reason: nospawn first, then an empty wave, then
            // no player outside, then the ground probes.
            if (SpawnSystem.m_nospawn)
            {
                said = "creature spawning is switched off with nospawn";
                return "settlement_raid_nospawn";
            }
            bool listed = false;
            if (list != null)
            {
                foreach (SpawnSystem.SpawnData one in list)
                {
                    // A wave counts as listed when any entry is enabled and has a prefab this game
                    // loaded.
                    listed |= one != null && one.m_enabled && one.m_prefab != null;
                }
            }
            if (!listed)
            {
                said = "it lists no creature this game has";
                return "settlement_raid_empty";
            }
            can = true;
            List<Vector3> outside = new List<Vector3>();
            if (ZNet.instance != null)
            {
                foreach (ZDO zdo in ZNet.instance.GetAllCharacterZDOS())
                {
                    // Only characters outside and within the raid radius are probe centres, and
                    // when there are none, nothing is brought in.
                    if (zdo != null && Outside(zdo.GetPosition()) && Utils.DistanceXZ(zdo.GetPosition(), run.Pos) <= run.Range)
                    {
                        outside.Add(zdo.GetPosition());
                    }
                }
            }
            if (outside.Count == 0)
            {
                can = false;
                said = "no player stands outside in the raid area, so nobody is brought in until someone comes back";
                return null;
            }
            if (ZoneSystem.instance == null)
            {
                said = "the world is not ready";
                return "settlement_why_unknown";
            }
            int onBase = 0;
            int inside = 0;
            int water = 0;
            int open = 0;
            for (int i = 0; i < 40; i++)
            {
                // Forty probes cycle over the players, with i % Count picking the centre, each at
                // a random bearing 40 to 80 metres away and snapped to the ground.
                Vector3 probe = outside[i % outside.Count] + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * UnityEngine.Random.Range(40f, 80f);
                probe.y = ServerFar.Ground(probe);
                // Each probe lands in one bucket, checked in this order: under water, inside a
                // player base, blocked, otherwise open.
                if (probe.y < ZoneSystem.instance.m_waterLevel)
                {
                    water++;
                }
                else if (EffectArea.IsPointInsideArea(probe, EffectArea.Type.PlayerBase) != null)
                {
                    onBase++;
                }
                else if (ZoneSystem.instance.IsBlocked(probe))
                {
                    inside++;
                }
                else
                {
                    open++;
                }
            }
            // With no open probe, the largest bucket is the reason, and ties go to base, then
            // water. Out of 25 base, 10 water and 5 blocked, base is told.
            if (open == 0 && onBase >= inside && onBase >= water)
            {
                said = "every spot 40 to 80 metres from the players is inside a base";
                return "settlement_why_base";
            }
            if (open == 0 && water >= inside)
            {
                said = "every spot 40 to 80 metres from the players is under water";
                return "settlement_why_water";
            }
            if (open == 0)
            {
                said = "buildings or rock cover every spot 40 to 80 metres from the players";
                return "settlement_why_blocked";
            }
            // Some probes were open, so the log gives the counts, and the village is told that the
            // reason is unknown.
            said = "the game placed none of them although " + open + " of 40 test spots looked open, " + onBase + " were inside a base, " + inside + " covered and " + water + " under water";
            return "settlement_why_unknown";
        }

        // Brings a wave's raiders in near the closest player standing outside in the raid area, or near the site when there
        // is none, and returns how many came.
        private static int Bring(Running run, List<SpawnSystem.SpawnData> list)
        {
            if (ZNetScene.instance == null || ZoneSystem.instance == null)
            {
                return 0;
            }

            Vector3 anchor = run.Pos;
            float closest = float.MaxValue;
            if (ZNet.instance != null)
            {
                foreach (ZDO zdo in ZNet.instance.GetAllCharacterZDOS())
                {
                    // The closest player outside within the radius becomes the anchor; without
                    // one, raiders come in around the site's centre.
                    float distance = zdo != null && Outside(zdo.GetPosition()) ? Utils.DistanceXZ(zdo.GetPosition(), run.Pos) : float.MaxValue;
                    if (distance <= run.Range && distance < closest)
                    {
                        closest = distance;
                        anchor = zdo.GetPosition();
                    }
                }
            }

            int brought = 0;
            for (int one = 0; one < list.Count; one++)
            {
                SpawnSystem.SpawnData data = list[one];
                if (data == null || !data.m_enabled || data.m_prefab == null)
                {
                    continue;
                }
                // Each entry brings 1 to 6 raiders, and 16 in all at most. Three entries allowing
                // 6 each bring 6, 6 and 4.
                int most = Mathf.Clamp(data.m_maxSpawned, 1, 6);
                for (int number = 0; number < most && brought < MostBrought; number++)
                {
                    // Each raider gets its own spot, so a failed spawn still counts against the
                    // entry's number but not against `brought`.
                    if (BringOne(run, data, Spot(anchor)))
                    {
                        brought++;
                    }
                }
            }
            return brought;
        }

        private static Vector3 Spot(Vector3 anchor)
        {
            // Up to 30 tries 20 to 40 metres from the anchor for dry ground outside any base and not blocked; failing that,
            // the first dry spot found, or the anchor itself.
            Vector3 first = anchor;
            // Tracks whether any dry spot has been found yet; the first one is kept as the
            // fallback.
            bool measured = false;
            for (int i = 0; i < 30; i++)
            {
                Vector3 at = anchor + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * UnityEngine.Random.Range(20f, 40f);
                at.y = ServerFar.Ground(at);
                if (at.y < ZoneSystem.instance.m_waterLevel)
                {
                    continue;
                }
                if (!measured)
                {
                    first = at;
                    measured = true;
                }
                if (EffectArea.IsPointInsideArea(at, EffectArea.Type.PlayerBase) == null && !ZoneSystem.instance.IsBlocked(at))
                {
                    return at;
                }
            }
            return first;
        }

        // Spawns one raider the way SpawnSystem would, with its level and hunting, and marks it as a siege raider.
        private static bool BringOne(Running run, SpawnSystem.SpawnData one, Vector3 at)
        {
            GameObject made = null;
            try
            {
                // Spawned half a metre above the ground with a random facing.
                made = UnityEngine.Object.Instantiate(one.m_prefab, at + (Vector3.up * 0.5f), Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                ZNetView nv = made != null ? made.GetComponent<ZNetView>() : null;
                // A prefab without a valid ZNetView is not networked; the instance is left as it
                // is and does not count.
                if (nv == null || !nv.IsValid())
                {
                    return false;
                }

                // The int overload of Random.Range excludes its upper bound, so the + 1 makes the
                // maximum level reachable. Min 1 and max 3 give 1, 2 or 3.
                int level = UnityEngine.Random.Range(Mathf.Max(1, one.m_minLevel), Mathf.Max(1, one.m_maxLevel) + 1);
                Character body = made.GetComponent<Character>();
                if (body != null && level > 1)
                {
                    body.SetLevel(level);
                }
                BaseAI ai = made.GetComponent<BaseAI>();
                if (ai != null && one.m_huntPlayer)
                {
                    ai.SetHuntPlayer(true);
                }

                MonsterAI phantom = ai as MonsterAI;
                if (phantom != null)
                {
                    // `_tag` is set by hand so the Tag patch on SetEventCreature marks this raider
                    // the same way as one from SpawnSystem.
                    _tag = one.m_name;
                    SiegeScale.Tagging(one.m_name);
                    phantom.SetEventCreature(true);
                }
                else
                {
                    // A creature without MonsterAI never reaches Tag, so its event mark and raider
                    // mark are written directly.
                    nv.GetZDO().Set(ZDOVars.s_eventCreature, true);
                    nv.GetZDO().Set(RaiderKey, true);
                }
                run.Raiders.Add(nv.GetZDO().m_uid);
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("A siege raider could not be brought in: " + ex.Message);
                if (made != null && ZNetScene.instance != null)
                {
                    ZNetScene.instance.Destroy(made);
                }
                return false;
            }
            finally
            {
                // Runs on success and failure alike, so no later SetEventCreature picks up this
                // name.
                _tag = null;
                SiegeScale.Tagging(null);
            }
        }

        // --- the site -------------------------------------------------------------------------

        // Who is still at the raided site: the players and their positions, the enabled wards, the guards posted at home,
        // the villagers, and the raiders still standing in or near it.
        private static Tally Count(Vector3 pos, float range)
        {
            // An empty tally, with no defenders, scores 0 and is not held.
            Tally tally = new Tally();
            if (ZNet.instance == null || ZDOMan.instance == null || ZoneSystem.instance == null)
            {
                return tally;
            }

            foreach (ZDO zdo in ZNet.instance.GetAllCharacterZDOS())
            {
                // Living characters within the radius are the defenders, and the first one found
                // sets the reward spot.
                if (zdo == null || Utils.DistanceXZ(zdo.GetPosition(), pos) > range || zdo.GetFloat(ZDOVars.s_health, 1f) <= 0f)
                {
                    continue;
                }
                if (tally.Defenders == 0)
                {
                    tally.Spot = zdo.GetPosition();
                }
                tally.Defenders++;
                tally.People.Add(zdo);
            }

            Near.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(pos), new SimulationDistance(2, 0, false), Near, null);
            int villager = Village.VillagerHash;
            foreach (ZDO zdo in Near)
            {
                if (zdo == null)
                {
                    continue;
                }
                int hash = zdo.GetPrefab();
                bool inSite = Utils.DistanceXZ(zdo.GetPosition(), pos) <= range;
                // Outside the radius, only event creatures matter, and only as raiders still
                // standing.
                if (!inSite && !zdo.GetBool(ZDOVars.s_eventCreature, false))
                {
                    continue; // the only outside things that matter are the event's own
                }
                if (!inSite)
                {
                    // Health reads as 1 when unset, so a body with no health key counts as
                    // standing.
                    if (zdo.GetFloat(ZDOVars.s_health, 1f) > 0f && Utils.DistanceXZ(zdo.GetPosition(), pos) <= range + 40f)
                    {
                        tally.Left++;
                    }
                    continue;
                }
                if (hash == WardHash)
                {
                    if (zdo.GetBool(ZDOVars.s_enabled))
                    {
                        tally.Wards++;
                    }
                }
                else if (hash == villager)
                {
                    tally.Villagers++;
                }
                else if (hash == GuardHashes[0] || hash == GuardHashes[1])
                {
                    // A guard counts only with a home position set and no one to follow. A home at
                    // the exact origin reads as unset.
                    if (zdo.GetVec3("MP_Home", Vector3.zero) != Vector3.zero && string.IsNullOrEmpty(zdo.GetString(ZDOVars.s_follow, "")))
                    {
                        tally.Guards++;
                    }
                }
                else if (zdo.GetBool(ZDOVars.s_eventCreature, false) && zdo.GetFloat(ZDOVars.s_health, 1f) > 0f && Utils.DistanceXZ(zdo.GetPosition(), pos) <= range + 40f)
                {
                    tally.Left++;
                }
            }
            Near.Clear();
            return tally;
        }

        // --- results --------------------------------------------------------------------------

        private static void Resolve(bool natural)
        {
            // `_running` is cleared first, so the siege is let go even if scoring below throws.
            Running run = _running;
            _running = null;
            if (run == null)
            {
                return;
            }
            if (run.Settlement)
            {
                SettlementSiege.Ended(natural);
                return;
            }
            // A siege stopped before its duration is told to SiegeScale but gets no score, result
            // or reward.
            if (!natural)
            {
                Plugin.Log.LogInfo("Siege " + run.Name + " was called off before its end, so it is not scored.");
                SiegeScale.Ended(run.Name, run.Pos, false, false);
                return;
            }

            Tally tally = Count(run.Pos, run.Range);
            tally.Kills = run.Kills;

            // With nothing slain and nothing left, no fight happened. The board records the name
            // with no score and no hold, and the village is told nobody came.
            if (tally.Kills == 0 && tally.Left == 0)
            {
                _lastName = run.Name;
                _lastHeld = false;
                _lastScore = -1;
                // Nothing was slain and nothing is left standing: no fight happened, so there is no result and no reward.
                Plugin.Log.LogWarning("Siege " + run.Name + " at " + Mathf.RoundToInt(run.Pos.x) + ", " + Mathf.RoundToInt(run.Pos.z) + (run.Seen ? " ran its course with " + run.Raiders.Count + " raider(s) seen but none slain and none left standing, so they wandered off or were taken away and it is not scored and gives no reward." : " ran its course without one raider reaching it, so it is not scored and gives no reward. The game could find no open ground for them 40 to 80 metres from the players there."));
                VillageLife.Tell(run.Pos, run.Range + 100f, 0, "settlement_nobody_came", TellAbout.This);
                SiegeScale.Ended(run.Name, run.Pos, false, false);
                return;
            }
            // With scoring off a siege is held whenever someone still defends the site; a challenge is held with at most one
            // raider left standing.
            bool scoring = Sieges.Scoring != null && Sieges.Scoring.Value;
            // The score starts at 50 and adds 10 per defender up to 4, 5 per ward up to 4, 6 per
            // guard up to 5, 10 for any villager and 1 per kill up to 25. It subtracts 4 per
            // raider left and is clamped to 0..100. For 2 defenders, 1 ward, 12 kills and 3 left:
            // 50 + 20 + 5 + 12 - 12 = 75.
            tally.Score = Mathf.Clamp(50 + 10 * Mathf.Min(tally.Defenders, 4) + 5 * Mathf.Min(tally.Wards, 4) + 6 * Mathf.Min(tally.Guards, 5) + (tally.Villagers > 0 ? 10 : 0) + Mathf.Min(tally.Kills, 25) - 4 * tally.Left, 0, 100);
            if (tally.Defenders == 0)
            {
                tally.Score = 0;
            }
            // No defender means never held. Otherwise a challenge needs at most one raider left,
            // and an ordinary siege needs a score of 40 or more when scoring is on.
            tally.Held = tally.Defenders > 0 && (run.Challenge ? tally.Left <= 1 : !scoring || !(tally.Score < 40));
            // A challenge puts the rewards beside the site's centre, an ordinary siege beside the
            // first defender.
            tally.Spot = run.Challenge ? run.Pos + new Vector3(2.5f, 0.3f, 0f) : tally.Spot + new Vector3(1.5f, 0.4f, 0f);

            int rewards = tally.Held ? Reward(run, tally, scoring) : 0;
            _lastName = run.Name;
            _lastHeld = tally.Held;
            // The board keeps the score only when it was scored; otherwise it keeps -1.
            _lastScore = scoring || run.Challenge ? tally.Score : -1;
            Plugin.Log.LogInfo("Siege " + run.Name + (tally.Held ? " was held" : " broke through") + ": score " + tally.Score + ", " + tally.Defenders + " defender(s), " + tally.Wards + " ward(s), " + tally.Guards + " guard(s), " + tally.Villagers + " villager(s), " + tally.Kills + " slain, " + tally.Left + " still standing.");

            Tell(run, tally, rewards, scoring || run.Challenge);
            SiegeScale.Ended(run.Name, run.Pos, tally.Held, true);
        }

        // The rewards of a held siege: a chest and rarity drops for a challenge or as the rewards setting asks, and with
        // scoring and fame on, fame for an ashen siege and village reputation for each defender.
        private static int Reward(Running run, Tally tally, bool scoring)
        {
            string mode = Sieges.Rewards != null ? Sieges.Rewards.Value : "Off";
            // A challenge always gets the chest and, when LootRarity awards are on, rarity drops;
            // other sieges follow the rewards setting.
            bool chest = run.Challenge || mode == "Chest" || mode == "Chest and rarity drops";
            bool drops = (run.Challenge || mode == "Rarity drops" || mode == "Chest and rarity drops") && LootRarity.Awards;
            int tier = run.Challenge ? SiegeRoster.BiomeOf(run.Level) : Mathf.Clamp(Sieges.BossesBeaten(), 0, 6);
            int stars = run.Challenge ? SiegeRoster.StarsOf(run.Level) : 1;
            // Valour is 1 when scoring is off for an ordinary siege; otherwise a score of 75 or
            // more gives 2, 60 to 74 gives 1 and below that 0.
            int valour = !scoring && !run.Challenge ? 1 : tally.Score >= 75 ? 2 : tally.Score >= 60 ? 1 : 0;

            int done = 0;
            // The number passed is 3 + tier / 2 + valour + stars - 1. Tier 4, valour 2 and one
            // star pass 3 + 2 + 2 + 0 = 7.
            if (chest && SiegeLoot.Chest(tally.Spot, tier, 3 + tier / 2 + valour + (stars - 1)))
            {
                done |= RewardChest;
            }
            // A score of 80 or more passes 2 instead of 1. The last value is 1 + score / 40 +
            // stars / 3, clamped to 1..4; score 75 with one star gives 2.
            if (drops && SiegeLoot.Rare(tally.Spot, tier, 1 + (tally.Score >= 80 ? 1 : 0), Mathf.Clamp(1 + tally.Score / 40 + stars / 3, 1, 4)))
            {
                done |= RewardRarity;
            }
            // Fame and reputation need scoring, factions and fame all on, and an ashen siege or a
            // village at the site. Each defender with a fame key is rewarded.
            if (scoring && Factions.On && Factions.FameEnabled is { Value: true } && (run.Ashen || tally.Villagers > 0))
            {
                foreach (ZDO body in tally.People)
                {
                    // Defenders whose ZDO has no fame key are skipped.
                    string key = Fame.KeyOf(body.m_uid);
                    if (string.IsNullOrEmpty(key))
                    {
                        continue;
                    }
                    if (run.Ashen)
                    {
                        Fame.Award(key, 3);
                        done |= RewardFame;
                    }
                    if (tally.Villagers > 0)
                    {
                        Fame.AwardReputation(key, 2, 4);
                        done |= RewardVillage;
                    }
                }
            }
            return done;
        }

        // --- messages -------------------------------------------------------------------------

        // Shows the result to the local player and sends it to every ready peer near the site.
        private static void Tell(Running run, Tally tally, int rewards, bool scored)
        {
            // The result is written as: format number 1, name, held, score or -1, defenders,
            // wards, guards, kills, left, village, reward flags. Show reads it in that order.
            ZPackage package = new ZPackage();
            package.Write(1);
            package.Write(run.Name);
            package.Write(tally.Held);
            package.Write(scored ? tally.Score : -1);
            package.Write(tally.Defenders);
            package.Write(tally.Wards);
            package.Write(tally.Guards);
            package.Write(tally.Kills);
            package.Write(tally.Left);
            package.Write(tally.Villagers > 0);
            package.Write(rewards);
            if (ZRoutedRpc.instance == null)
            {
                return;
            }

            // The host's own id goes in `told`, so when the host stands near the site it sees the
            // result locally and is not sent it again.
            HashSet<long> told = new HashSet<long>();
            if (Player.m_localPlayer != null && Utils.DistanceXZ(Player.m_localPlayer.transform.position, run.Pos) <= run.Range + 100f)
            {
                Show(package);
                told.Add(ZNet.GetUID());
            }
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer != null && peer.IsReady() && !told.Contains(peer.m_uid) && Utils.DistanceXZ(peer.m_refPos, run.Pos) <= run.Range + 100f)
                {
                    package.SetPos(0);
                    ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, ResultRpc, package);
                }
            }
        }

        private static void OnResult(long sender, ZPackage package)
        {
            ZNetPeer server = ZNet.instance?.GetServerPeer();
            // Only a client accepts a result, and only from the server peer.
            if (Server || package == null || server == null || server.m_uid != sender)
            {
                return;
            }
            Show(package);
        }

        private static void Show(ZPackage package)
        {
            try
            {
                package.SetPos(0);
                package.ReadInt();
                package.ReadString();
                bool held = package.ReadBool();
                int score = package.ReadInt();
                int defenders = package.ReadInt();
                int wards = package.ReadInt();
                int guards = package.ReadInt();
                int kills = package.ReadInt();
                int left = package.ReadInt();
                bool village = package.ReadBool();
                int rewards = package.ReadInt();

                Player local = Player.m_localPlayer;
                if (local == null)
                {
                    return;
                }

                string head = held
                    ? score >= 0 ? Loc.T("siege_result_held_score", score) : Loc.T("siege_result_held")
                    : score >= 0 ? Loc.T("siege_result_broken_score", score) : Loc.T("siege_result_broken");
                local.Message(MessageHud.MessageType.Center, head);
                // The breakdown line is shown only for a scored siege.
                if (score >= 0)
                {
                    local.Message(MessageHud.MessageType.TopLeft, Loc.T("siege_result_parts", defenders, wards, guards, kills, left));
                }
                if (village)
                {
                    local.Message(MessageHud.MessageType.TopLeft, Loc.T("siege_result_village"));
                }
                if ((rewards & RewardChest) != 0)
                {
                    local.Message(MessageHud.MessageType.TopLeft, Loc.T("siege_reward_chest"));
                }
                if ((rewards & RewardRarity) != 0)
                {
                    local.Message(MessageHud.MessageType.TopLeft, Loc.T("siege_reward_rarity"));
                }
                if ((rewards & RewardFame) != 0)
                {
                    local.Message(MessageHud.MessageType.TopLeft, Loc.T("siege_reward_fame"));
                }
                if ((rewards & RewardVillage) != 0)
                {
                    local.Message(MessageHud.MessageType.TopLeft, Loc.T("siege_reward_village"));
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("A siege result could not be read: " + ex.Message);
            }
        }

        // --- the siege board ------------------------------------------------------------------

        // The state of sieges for the panel: the running event, the next roll of the event system and what each event
        // would do. Built on the server; elsewhere it is what the server last sent.
        internal static SiegeBoard Build()
        {
            // The last result is copied in first, so a board built with sieges off still carries
            // it.
            SiegeBoard board = new SiegeBoard
            {
                On = Sieges.On,
                SteppedAside = Sieges.SteppedAside,
                LastName = _lastName,
                LastHeld = _lastHeld,
                LastScore = _lastScore
            };
            RandEventSystem system = RandEventSystem.instance;
            if (system == null || !board.On)
            {
                return board;
            }

            RandomEvent current = system.GetCurrentRandomEvent();
            if (current != null)
            {
                board.Active = current.m_name;
                // Remaining time and remaining warning are clamped at zero once they have passed.
                board.ActiveLeft = Mathf.Max(0f, current.m_duration - current.m_time);
                board.WarningLeft = Mathf.Max(0f, current.m_spawnerDelay - current.m_time);
                board.Where = current.m_pos;
            }

            // The event rate is floored at 0.01 so the divisions below stay finite, while a rate
            // of 0 or less still shows no chance and a next roll of -1.
            float rate = Mathf.Max(0.01f, Game.m_eventRate);
            board.Interval = system.m_eventIntervalMin;
            // The chance is the event system's chance divided by the rate, clamped to 0..100.
            board.Chance = Game.m_eventRate > 0f ? Mathf.Clamp(system.m_eventChance / rate, 0f, 100f) : 0f;
            float timer = EventTimer != null ? EventTimer(system) : 0f;
            // The next roll is the interval in minutes times 60 times the rate, minus the timer.
            // Interval 46 at rate 1 with 1000 seconds on the timer gives 1760.
            board.NextRoll = Game.m_eventRate > 0f ? Mathf.Max(0f, board.Interval * 60f * rate - timer) : -1f;

            foreach (RandomEvent ev in system.m_events)
            {
                if (ev == null)
                {
                    continue;
                }
                // Challenges are counted but not listed, since they only start from the shrine.
                if (SiegeRoster.IsChallenge(ev.m_name))
                {
                    board.Challenges++;
                    continue;
                }
                // Events that neither roll at random nor run on their own interval are left off
                // the board.
                if (!ev.m_random && ev.m_standaloneInterval <= 0f)
                {
                    continue;
                }

                SiegeBoard.Line line = new SiegeBoard.Line { Name = ev.m_name };
                bool ready = Keys(ev) && Allowed(ev, out _);
                if (ev.m_standaloneInterval > 0f)
                {
                    // The state codes are 2 for a standalone event ready on its clock, 1 for
                    // waiting, 0 for ready and 4 for switched off. StateText turns them into text.
                    line.State = ready ? 2 : 1;
                    // Seconds left until the standalone interval, scaled by the event rate,
                    // clamped at zero.
                    line.Seconds = Mathf.Max(0f, ev.m_standaloneInterval * rate - ev.m_time);
                }
                else
                {
                    line.State = ready ? 0 : 1;
                }
                board.Lines.Add(line);
            }

            // The events switched off in the settings.
            foreach (string name in (Sieges.Disabled?.Value ?? "").Split(new[] { ',', ';' }))
            {
                if (name.Trim().Length > 0)
                {
                    board.Lines.Add(new SiegeBoard.Line { Name = name.Trim(), State = 4 });
                }
            }
            return board;
        }

        /// <summary>
        /// True only when every required global key is set and no forbidden one is. Without a
        /// ZoneSystem, the event is shown as not ready.
        /// </summary>
        private static bool Keys(RandomEvent ev)
        {
            if (ZoneSystem.instance == null)
            {
                return false;
            }
            foreach (string key in ev.m_requiredGlobalKeys)
            {
                if (!ZoneSystem.instance.GetGlobalKey(key))
                {
                    return false;
                }
            }
            foreach (string key in ev.m_notRequiredGlobalKeys)
            {
                if (ZoneSystem.instance.GetGlobalKey(key))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A field reference to the event system's timer; when it cannot be made, Build uses 0 for
        /// the timer.
        /// </summary>
        private static readonly AccessTools.FieldRef<RandEventSystem, float> EventTimer = SafeAccess.FieldRef<RandEventSystem, float>("m_eventTimer");

        internal static void AskBoard()
        {
            // On the server the board is built and raised at once; a client asks the server and
            // waits for OnBoard.
            if (Server)
            {
                Latest = Build();
                Latest.Received = Time.unscaledTime;
                BoardArrived?.Invoke();
                return;
            }
            ZNetPeer server = ZNet.instance?.GetServerPeer();
            if (server != null && ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, BoardAskRpc, new ZPackage());
            }
        }

        private static void OnBoardAsk(long sender, ZPackage package)
        {
            // Only admins get the board; other askers get no reply.
            if (!Server || ZRoutedRpc.instance == null || !AdminPanel.IsAdmin(sender))
            {
                return;
            }
            ZPackage reply = new ZPackage();
            Build().Write(reply);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, BoardRpc, reply);
        }

        private static void OnBoard(long sender, ZPackage package)
        {
            ZNetPeer server = ZNet.instance?.GetServerPeer();
            // A client accepts a board only from the server peer. A package that fails to read
            // leaves Latest as it was.
            if (Server || package == null || server == null || server.m_uid != sender)
            {
                return;
            }
            try
            {
                Latest = SiegeBoard.Read(package);
                BoardArrived?.Invoke();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("The server's siege board could not be read: " + ex.Message);
            }
        }

        /// <summary>
        /// Codes other than 0, 2 and 4, including 1, read as waiting.
        /// </summary>
        internal static string StateText(SiegeBoard.Line line)
        {
            switch (line.State)
            {
                case 2:
                    return Loc.T("siege_board_clock", Clock(line.Seconds));
                case 0:
                    return Loc.T("siege_board_ready");
                case 4:
                    return Loc.T("siege_board_off_one");
                default:
                    return Loc.T("siege_board_waiting");
            }
        }

        internal static string Clock(float seconds)
        {
            // Rounds to whole seconds, floored at zero, and formats as minutes and two-digit
            // seconds. 125.4 gives 2:05.
            int whole = Mathf.Max(0, Mathf.RoundToInt(seconds));
            return (whole / 60).ToString(CultureInfo.InvariantCulture) + ":" + (whole % 60).ToString("00", CultureInfo.InvariantCulture);
        }

        // --- the console command ----------------------------------------------------------------

        // One console command: `sieges list`, `sieges start <name>`, `sieges stop`, `sieges reload`.
        internal static void RegisterCommand()
        {
            // Adds the command once per session; later calls return early even if adding it
            // failed.
            if (_commandAdded)
            {
                return;
            }
            _commandAdded = true;
            try
            {
                CommandManager.Instance.AddConsoleCommand(new SiegeCommand());
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not add the sieges console command: " + ex.Message);
            }
        }

        internal static void Command(string[] args)
        {
            // No arguments means `list`; the verb is matched in lower case.
            string verb = args != null && args.Length > 0 ? args[0].ToLowerInvariant() : "list";
            if (verb == "list" || verb == "status")
            {
                // The board comes from the server; it is printed once it arrives.
                _printBoard = true;
                // Removing before adding keeps one subscription even when `list` is typed twice
                // before the board arrives.
                BoardArrived -= PrintBoard;
                BoardArrived += PrintBoard;
                AskBoard();
                return;
            }
            if (verb != "start" && verb != "stop" && verb != "reload")
            {
                Say(Loc.T("siege_cmd_usage"));
                return;
            }
            string name = args.Length > 1 ? args[1] : "";
            if (Server)
            {
                // On the server the event starts at the local player's position, or at the world
                // origin when there is none.
                Vector3 at = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
                Answer(Run(verb, name, at), name);
                return;
            }
            ZNetPeer server = ZNet.instance?.GetServerPeer();
            if (server == null || ZRoutedRpc.instance == null)
            {
                Say(Loc.T("siege_cmd_no_world"));
                return;
            }
            ZPackage package = new ZPackage();
            package.Write(verb);
            package.Write(name);
            // A client sends the verb and name; the server answers with a message key through
            // ReplyRpc.
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, CommandRpc, package);
        }

        private static void PrintBoard()
        {
            // Unsubscribes itself at once, so one request prints one board.
            BoardArrived -= PrintBoard;
            if (!_printBoard || Latest == null)
            {
                return;
            }
            _printBoard = false;

            SiegeBoard board = Latest;
            if (!board.On)
            {
                Say(Loc.T(board.SteppedAside ? "siege_board_aside" : "siege_board_disabled"));
                return;
            }
            Say(string.IsNullOrEmpty(board.Active) ? Loc.T("siege_board_quiet") : Loc.T("siege_board_active", board.Active, Clock(board.ActiveLeft)));
            Say(board.NextRoll >= 0f ? Loc.T("siege_board_next", Clock(board.NextRoll), Mathf.RoundToInt(board.Chance)) : Loc.T("siege_board_never"));
            foreach (SiegeBoard.Line line in board.Lines)
            {
                Say("  " + line.Name + ": " + StateText(line));
            }
            if (board.Challenges > 0)
            {
                Say(Loc.T("siege_board_challenges", board.Challenges));
            }
        }

        /// <summary>
        /// Returns a message key. `start` needs a name the event system knows and begins that event
        /// at the given position.
        /// </summary>
        private static string Run(string verb, string name, Vector3 at)
        {
            RandEventSystem system = RandEventSystem.instance;
            if (!Sieges.On || system == null)
            {
                return "siege_cmd_off";
            }
            switch (verb)
            {
                case "reload":
                    SiegeBook.ReloadNow();
                    return "siege_cmd_reloaded";
                case "stop":
                    system.ResetRandomEvent();
                    return "siege_cmd_stopped";
            }
            if (string.IsNullOrEmpty(name) || !system.HaveEvent(name))
            {
                return "siege_cmd_unknown";
            }
            system.SetRandomEventByName(name, at);
            return "siege_cmd_started";
        }

        private static void OnCommand(long sender, ZPackage package)
        {
            if (!Server || package == null || ZRoutedRpc.instance == null)
            {
                return;
            }
            // Without admin rights, the reply keeps this key and nothing runs.
            string key = "siege_cmd_not_admin";
            string name = "";
            try
            {
                string verb = package.ReadString();
                name = package.ReadString();
                ZNetPeer requester = ZNet.instance.GetPeer(sender);
                if (requester != null && AdminPanel.IsAdmin(sender))
                {
                    // A client's command starts events at its own reference position.
                    key = Run(verb, name, requester.m_refPos);
                    Plugin.Log.LogInfo(requester.m_playerName + " ran sieges " + verb + " " + name + ": " + key + ".");
                }
            }
            catch (Exception)
            {
                // A package that cannot be read gets no reply.
                return;
            }
            ZPackage reply = new ZPackage();
            reply.Write(key);
            reply.Write(name);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, ReplyRpc, reply);
        }

        private static void OnReply(long sender, ZPackage package)
        {
            ZNetPeer server = ZNet.instance?.GetServerPeer();
            if (Server || package == null || server == null || server.m_uid != sender)
            {
                return;
            }
            try
            {
                string key = package.ReadString();
                string name = package.ReadString();
                // Only keys with the command prefix are accepted from the reply.
                if (key.StartsWith("siege_cmd_", StringComparison.Ordinal))
                {
                    Answer(key, name);
                }
            }
            catch (Exception)
            {
            }
        }

        private static void Answer(string key, string name)
        {
            string message = Loc.T(key, name);
            Say(message);
            // With the console hidden, the answer is also shown on the hud.
            if (Player.m_localPlayer != null && !(Console.instance != null && Console.IsVisible()))
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, message);
            }
        }

        private static void Say(string text)
        {
            try
            {
                // Printing needs a console instance; without one the text goes nowhere.
                if (Console.instance != null)
                {
                    Console.instance.Print(text);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
