/*
 * Adds location types to worlds that were generated before those types existed, and does so only
 * on the server. After each ZNet.Update, Tick steps queued runs one try at a time until a
 * per-frame time budget is spent. A run first counts what the world already holds of its kind. It
 * then samples random spots and checks each one against biome, ground, spacing and nearby
 * player-made objects. A good spot is registered when its land is ungenerated, or parked in
 * Waiting when the land is explored, and TryWaiting later builds a parked spot through the game's
 * own PlaceLocations once no player is near. Finished kinds are appended to a per-world file so
 * they are skipped on the next load, and admins drive the catch up through a console command
 * relayed over two routed RPCs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Puts place types that an old world was generated without into it.
    ///
    /// A world keeps every location it placed, and what it is still owed is worked out from that. A kind added
    /// here turns up in a world that is already explored the same way it turns up in a new one: in land nobody
    /// has walked it is registered and the game builds it when someone comes near, and in explored land it is
    /// set down once nobody is near it.
    ///
    /// It never places while a player is within reach of the spot, re-reads the ground immediately before
    /// placing, counts what the world already has before it chooses anything, and keeps its spacing from every
    /// other place. A place that is already standing is left alone. More kinds are added by calling Add.
    /// </summary>
    internal static class OldPlaces
    {
        /// <summary>
        /// Routed RPC a client uses to send a verb, an argument and its own position to the server.
        /// RegisterRpcs registers it and OnAsk handles it.
        /// </summary>
        internal const string AskRpc = "CysaRa_PlacesAsk";

        /// <summary>
        /// Routed RPC the server answers on. The payload is an int count followed by that many
        /// coded lines, which OnAnswer reads. Tell uses the same RPC with a count of one for
        /// messages sent later in a run.
        /// </summary>
        internal const string AnswerRpc = "CysaRa_PlacesAnswer";

        /// <summary>
        /// The only verbs that Command and OnAsk accept. Command falls back to status when no verb
        /// is given, while OnAsk sends no answer at all to a verb outside this list.
        /// </summary>
        internal static readonly string[] Verbs = { "status", "catchup", "here" };

        /// <summary>
        /// Joins a coded line's key to its arguments. It is the ASCII unit separator control
        /// character, so it does not occur in labels, prefab names or numbers.
        /// </summary>
        private const char Separator = '\u001f';

        /// <summary>
        /// Decode only splits messages whose key starts with this prefix. Lines that lack it, such
        /// as AdminLock.Locked, pass through unchanged. An argument that starts with it is shown
        /// through Label instead of as it stands.
        /// </summary>
        private const string Prefix = "places_";

        /// <summary>
        /// Asker id for the console on the machine that runs the server, where Tell prints directly
        /// instead of sending an RPC. An asker of zero means nobody is told anything.
        /// </summary>
        private const long Local = -1L;

        /// <summary>
        /// Caps the lines in one answer in both directions: OnAsk writes at most this many, and
        /// OnAnswer reads at most this many whatever count arrives.
        /// </summary>
        private const int MostLines = 60;

        // Switches the whole catch up on and off, read through On. A place that was already put down is never
        // touched.
        internal static Synced<bool> Enabled;

        // The world has been loaded this long before the first pass, so a busy loading screen is over.
        private const float FirstRunAfter = 45f;

        /// <summary>
        /// Seconds between passes of TryWaiting over the parked spots.
        /// </summary>
        private const float WaitCheckEvery = 5f;

        /// <summary>
        /// Extra metres beyond a place's radius that must be free of players before a parked spot
        /// is set down. Every kind registered in the static constructor also uses it as its margin
        /// for player-made objects.
        /// </summary>
        private const float DeferMargin = 40f;

        /// <summary>
        /// Metres kept between the radius of a new spot and the footprint of any standing or parked
        /// place, used by Crowded.
        /// </summary>
        private const float PlaceMargin = 24f;

        /// <summary>
        /// Metres added to the radius when deciding whether the zone of a terrain-edit record
        /// touches a candidate spot.
        /// </summary>
        private const float TerrainMargin = 8f;

        // Spots tried per missing place, never more than MostTriesEver in one run, so a kind that is simply hard
        // to fit cannot loop for ever.
        private const int TriesPerMissing = 8000;

        /// <summary>
        /// With 8000 tries per missing place, this cap is reached at 25 missing places, so runs
        /// with more missing places get no extra tries.
        /// </summary>
        private const int MostTriesEver = 200000;

        /// <summary>
        /// How many nearby spots Step tries around one refused spot before that try counts as
        /// refused.
        /// </summary>
        private const int NudgeTries = 8;

        /// <summary>
        /// Every registered kind, in registration order. Add replaces an entry with the same id
        /// rather than adding a second one, so ids stay unique here.
        /// </summary>
        private static readonly List<Kind> Kinds = new List<Kind>();

        /// <summary>
        /// Ordinary catch-up runs, taken one at a time by Tick.
        /// </summary>
        private static readonly Queue<Run> Runs = new Queue<Run>();

        /// <summary>
        /// Runs an admin asked for with here. Tick empties this queue before it takes anything from
        /// Runs.
        /// </summary>
        private static readonly Queue<Run> HereRuns = new Queue<Run>();

        /// <summary>
        /// Spots chosen in explored land that wait until no player is near and the ground is ready.
        /// Reserved, Crowded and OtherVillages also read this list, so a later choice avoids a zone
        /// already parked and keeps its distance from parked spots.
        /// </summary>
        private static readonly List<Pick> Waiting = new List<Pick>();

        /// <summary>
        /// Ids of kinds already caught up in this world. LoadMarks fills it from the marks file and
        /// MarkDone adds to it. QueueAll skips these kinds unless the catch up is forced.
        /// </summary>
        private static readonly HashSet<string> Done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private static readonly Dictionary<string, Run> Open = new Dictionary<string, Run>(StringComparer.OrdinalIgnoreCase);

        // Ward radius per ward prefab, and the widest one. A ward next to a candidate spot counts as player made
        // there whether or not anyone is in it, because it has been built.
        private static readonly Dictionary<int, float> Wards = new Dictionary<int, float>();

        /// <summary>
        /// Stable hashes of the vegetation prefabs the zone system generates. Clear removes only
        /// ZDOs whose prefab is in this set.
        /// </summary>
        private static readonly HashSet<int> Vegetation = new HashSet<int>();

        // How far a turned down spot is moved when the land around it is looked at.
        private const float NudgeReach = 160f;

        /// <summary>
        /// A here run samples no closer to the asker than this plus the kind's radius, so the
        /// place's ground does not reach the spot where the asker stands.
        /// </summary>
        private const float HereLeast = 48f;

        /// <summary>
        /// Farthest a here run samples from the asker. It is also the distance quoted back in the
        /// here answers.
        /// </summary>
        private const float HereMost = 260f;

        /// <summary>
        /// The whole try budget of a here run. Here runs never nudge refused spots, so each try
        /// costs one Check.
        /// </summary>
        private const int HereTries = 800;

        // Anything this high up is a dungeon interior and is left alone when the ground is cleared or checked.
        private const float InteriorFloor = 4000f;

        /// <summary>
        /// Bound by Ready to the game's IsZoneGenerated. It tells registered but unbuilt land from
        /// land the game has already generated.
        /// </summary>
        private static OldPlaces.ZoneDone _zoneDone;

        /// <summary>
        /// Bound by Ready to the game's RegisterLocation. It adds an unplaced location instance for
        /// the zone of the given position.
        /// </summary>
        private static OldPlaces.PutLocation _put;

        /// <summary>
        /// The game's PlaceLocations, invoked by reflection in PlaceNow to build one registered
        /// instance.
        /// </summary>
        private static MethodInfo _placeLocations;

        /// <summary>
        /// The ZoneSystem list that PlaceLocations fills with clear areas. PlaceNow empties it
        /// before and after every build.
        /// </summary>
        private static FieldInfo _clearAreas;

        /// <summary>
        /// Set on the first Ready call, so the lookups run once per session even when they fail.
        /// </summary>
        private static bool _lookedUp;

        /// <summary>
        /// Set by LookAround and cleared by Forget, so the ward and vegetation tables are rebuilt
        /// once for each world.
        /// </summary>
        private static bool _looked;

        /// <summary>
        /// Widest ward radius found, never below 32 metres. Scan searches this far beyond the
        /// place's radius so that any ward whose own radius could reach the spot is found.
        /// </summary>
        private static float _wardReach = 32f;

        /// <summary>
        /// The run Tick is stepping. It is null between runs and is cleared before Finish is
        /// called.
        /// </summary>
        private static Run _run;

        /// <summary>
        /// The world this state belongs to. When ZNet.World is a different object, Tick forgets
        /// everything and reloads the marks.
        /// </summary>
        private static World _world;

        /// <summary>
        /// Marks file for the current world. It is null when the world has no name, and then Write
        /// does nothing.
        /// </summary>
        private static string _path;

        /// <summary>
        /// Real time when the world was first seen. The automatic catch up waits FirstRunAfter
        /// seconds from this moment.
        /// </summary>
        private static float _loadedAt;

        private static float _nextWait;

        /// <summary>
        /// Set once the automatic catch up has been queued, so it happens once per world load.
        /// </summary>
        private static bool _autoQueued;

        /// <summary>
        /// Once an exception escapes a tick, this flag makes Tick return at once for the rest of
        /// the session. Forget does not clear it.
        /// </summary>
        private static bool _tickFailed;

        /// <summary>
        /// Scratch list reused by Scan and Clear. Each of them empties it again after use.
        /// </summary>
        private static readonly List<ZDO> Found = new List<ZDO>();

        /// <summary>
        /// Ground heights at ring points around a spot, filled by Check. It holds two belts of at
        /// most 16 points each.
        /// </summary>
        private static readonly float[] Ring = new float[8 * 4];

        /// <summary>
        /// Prefab hash of the game's terrain-edit record. Scan refuses a spot when the zone of such
        /// a record comes within reach of the spot.
        /// </summary>
        private static readonly int TerrainHash = StringExtensionMethods.GetStableHashCode("_TerrainCompiler");

        /// <summary>
        /// Player and zone-control ZDOs are skipped by Scan. Players are handled separately by
        /// PlayerNear when a parked spot is set down.
        /// </summary>
        private static readonly int PlayerHash = StringExtensionMethods.GetStableHashCode("Player");

        private static readonly int ZoneCtrlHash = StringExtensionMethods.GetStableHashCode("_ZoneCtrl");

        /// <summary>
        /// Timing slot that the ZNet.Update postfix adds the duration of each tick to.
        /// </summary>
        private static readonly int RunTiming = Timing.Part("Old places after ZNet.Update");

        /// <summary>
        /// Same shape as ZoneSystem.RegisterLocation with the instance as the first parameter, so a
        /// delegate over that method can be called on ZoneSystem.instance.
        /// </summary>
        private delegate void PutLocation(ZoneSystem zones, ZoneSystem.ZoneLocation location, Vector3 pos, bool generated);

        /// <summary>
        /// Same shape as ZoneSystem.IsZoneGenerated with the instance as the first parameter.
        /// </summary>
        private delegate bool ZoneDone(ZoneSystem zones, Vector2s zone);

        /// <summary>
        /// One place type the catch up can add: its location prefab, the check that switches it on,
        /// how many the world is owed, and the rules its spot is judged by. Add builds every
        /// instance and clamps the numbers.
        /// </summary>
        internal sealed class Kind
        {
            /// <summary>What the admin types in chat. One word, no spaces.</summary>
            public string Id;

            /// <summary>The prefab name of the location.</summary>
            public string Location;

            /// <summary>Whether this kind is added at all. A check, so it follows the config while the server runs.</summary>
            public Func<bool> On;

            /// <summary>How many the world is owed. Zero takes it from the location.</summary>
            public int Count;

            /// <summary>Which ground rule the spot is judged by.</summary>
            public int Ground;

            /// <summary>Nothing player made may come within this many metres of the spot.</summary>
            public float Margin;

            /// <summary>Overrides the biome the location itself asks for.</summary>
            public Heightmap.Biome Biome;

            /// <summary>Overrides the ground radius. Zero takes it from the location's exterior radius.</summary>
            public float Radius;

            /// <summary>The Localization key printed for it. Left empty, "places_kind_" plus Id is used.</summary>
            public string Label;

            /// <summary>
            /// When true, the kind only goes into land nobody has walked yet. Read each time it is needed, so a
            /// setting changed while the server is running is followed. Left empty for kinds without such a setting.
            /// </summary>
            public Func<bool> NewLandOnly;

            public Kind()
            {
            }
        }

        /// <summary>
        /// A spot chosen in explored land. It stays in Waiting until TryWaiting sets it down or
        /// drops it.
        /// </summary>
        private sealed class Pick
        {
            public Kind Kind;

            public ZoneSystem.ZoneLocation Location;

            public Vector3 Spot;

            /// <summary>
            /// The zone the spot lies in, which is also the key its location instance is registered
            /// under in the world's list.
            /// </summary>
            public Vector2s Zone;

            /// <summary>A place that was already chosen for land that is explored now, so no spot is looked for again.</summary>
            public bool Stuck;

            /// <summary>
            /// Set for spots chosen by a here run, so the asker is told when the spot is set down,
            /// fails or is dropped. Settle ignores these picks.
            /// </summary>
            public bool Here;

            /// <summary>
            /// Who is told about this spot: Local, a peer id, or zero for nobody.
            /// </summary>
            public long Asker;

        }

        /// <summary>
        /// One pass over one kind. It holds the counts taken at its start, its try budget and
        /// random state for sampling, and the tallies reported in the closing log line and answer.
        /// </summary>
        private sealed class Run
        {
            public Kind Kind;

            public ZoneSystem.ZoneLocation Location;

            /// <summary>
            /// A here run wants exactly one place near Centre. It skips the reach check, spacing
            /// from similar places, the village and altar spacing, and nudging.
            /// </summary>
            public bool Here;

            /// <summary>
            /// Set for admin catch ups and for Wake. QueueAll only queues a kind that is marked
            /// done when the run is forced.
            /// </summary>
            public bool Forced;

            public Vector3 Centre;

            public long Asker;

            /// <summary>
            /// Wanted, Standing and Missing are filled in by Count. Missing is how many spots the
            /// run tries to choose.
            /// </summary>
            public int Wanted;

            public int Standing;

            public int Built;

            public int Unwalked;

            /// <summary>
            /// Built places of the kind whose height the kind's ground rule counts as under the
            /// sea. They are left standing and are not part of Standing.
            /// </summary>
            public int Drowned;

            /// <summary>
            /// Unbuilt places whose zone the game has already generated, so the game will not build
            /// them by itself.
            /// </summary>
            public int Stuck;

            public int Missing;

            /// <summary>
            /// Spots taken so far, including stuck places that Count kept.
            /// </summary>
            public int Chosen;

            /// <summary>
            /// Chosen spots in ungenerated land that went straight to RegisterLocation. Chosen
            /// minus Registered gives the spots parked in explored land.
            /// </summary>
            public int Registered;

            // Spots that stand but are not set down yet, counted when the run began.
            public int Waiting;

            public int Tries;

            /// <summary>
            /// Try budget that Step sets from Missing once counting is done.
            /// </summary>
            public int MostTries;

            /// <summary>
            /// Spots found by the nudge loop instead of by the first sample of a try.
            /// </summary>
            public int Nudged;

            /// <summary>
            /// Seeded from the world seed and the kind, so repeated runs on the same world try the
            /// same sequence of spots.
            /// </summary>
            public System.Random Dice;

            /// <summary>Where standing or chosen places of the same kind are, for the spacing check.</summary>
            public List<Vector3> Similar;

            /// <summary>Why each refused spot was refused, for the closing line.</summary>
            public Dictionary<string, int> Why;

            /// <summary>
            /// False until the first Step, which performs the setup and the counting without
            /// spending a try.
            /// </summary>
            public bool Begun;
        }

        // The places console command: status, catchup, or here with a kind.
        internal static List<string> Command(string[] args)
        {
            List<string> lines = new List<string>();
            // args[0] is the command word itself, so the verb is args[1] and the kind for here is
            // args[2]. With no verb given, status is shown.
            string verb = args != null && args.Length > 1 ? args[1].ToLowerInvariant() : "status";
            string what = args != null && args.Length > 2 ? args[2] : "";
            // An unknown verb, or here without a kind, prints usage with every kind id listed.
            if (Array.IndexOf(Verbs, verb) < 0 || (verb == "here" && what.Length == 0))
            {
                lines.Add(Loc.T("places_usage", Types()));
                return lines;
            }

            ZNet net = ZNet.instance;
            if (net == null || ZoneSystem.instance == null || ZRoutedRpc.instance == null)
            {
                lines.Add(Loc.T("places_no_world"));
                return lines;
            }

            // Checked on the client as well, so a non-admin gets an answer without a round trip.
            // OnAsk checks again on the server by peer id.
            if (!AdminPanel.LocalAdmin())
            {
                lines.Add(Loc.T("places_not_admin"));
                return lines;
            }

            // Where someone stands is what here reads. Read from the player when there is one, otherwise from
            // the reference position.
            Vector3 from = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : net.GetReferencePosition();

            // On a server, or on a host, the answer is worked out locally. Local is passed as the
            // asker, so messages a run sends later print to this same console.
            if (net.IsServer())
            {
                foreach (string text in Answer(verb, what, from, Local))
                {
                    lines.Add(Decode(text));
                }
                return lines;
            }

            ZNetPeer server = net.GetServerPeer();
            if (server == null)
            {
                lines.Add(Loc.T("places_no_world"));
                return lines;
            }

            // Written in the order OnAsk reads: verb, kind word, position.
            ZPackage package = new ZPackage();
            package.Write(verb);
            package.Write(what);
            package.Write(from);
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, AskRpc, package);
            // The real answer arrives later through AnswerRpc and OnAnswer. This line only
            // confirms that the request went out.
            lines.Add(Loc.T("places_asked"));
            return lines;
        }

        internal static string Types()
        {
            return string.Join(", ", new List<string>(KindIds()).ToArray());
        }

        private static List<string> Answer(string verb, string what, Vector3 from, long asker)
        {
            // Lines are built as coded keys and arguments, not as finished text, so Decode can
            // turn them into text on whichever machine prints them.
            List<string> lines = new List<string>();
            if (verb == "catchup")
            {
                if (!On)
                {
                    lines.Add(Coded("places_off"));
                }
                else if (!Ready())
                {
                    lines.Add(Coded("places_cannot"));
                }
                else
                {
                    // catchup is forced, so kinds already marked done are counted again. Kinds
                    // that are already open are skipped, so a catchup while every kind is still
                    // open queues nothing and reports busy.
                    int asked = QueueAll(true, asker);
                    lines.Add(asked > 0 ? Coded("places_catchup_started", asked) : Coded("places_catchup_busy"));
                    Plugin.Log.LogInfo("New places in old worlds: an admin asked for a catch up, " + asked + " place type(s) queued.");
                }
            }
            else if (verb == "here")
            {
                Kind kind = Find(what);
                if (kind == null)
                {
                    lines.Add(Coded("places_here_unknown", what, Types()));
                }
                else if (!On)
                {
                    lines.Add(Coded("places_off"));
                }
                else if (!KindOn(kind))
                {
                    lines.Add(Coded("places_here_kind_off", kind.Label));
                }
                else if (!Ready())
                {
                    lines.Add(Coded("places_cannot"));
                }
                else if (Open.ContainsKey(kind.Id + "@here"))
                {
                    lines.Add(Coded("places_here_busy", kind.Label));
                }
                else
                {
                    // Here runs have their own Open key, so a kind can have one here run and one
                    // ordinary run open together, but never two here runs.
                    Run run = new Run { Kind = kind, Here = true, Forced = true, Centre = from, Asker = asker };
                    Open[kind.Id + "@here"] = run;
                    HereRuns.Enqueue(run);
                    lines.Add(Coded("places_here_looking", kind.Label, Whole(HereMost)));
                    // The height is set to zero so Where leaves out the height part.
                    Plugin.Log.LogInfo("New places in old worlds: an admin asked for " + kind.Location + " near " + Where(new Vector3(from.x, 0f, from.z)) + ".");
                }
            }
            else
            {
                lines.AddRange(Status());
            }

            return lines;
        }

        private static List<string> Status()
        {
            List<string> lines = new List<string>();
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null)
            {
                lines.Add(Coded("places_no_world"));
                return lines;
            }

            lines.Add(Coded(On ? "places_head" : "places_head_off"));
            // Called only to bind the IsZoneGenerated delegate before Measure counts stuck places.
            Ready();
            foreach (Kind kind in Kinds)
            {
                if (!KindOn(kind))
                {
                    lines.Add(Coded("places_line_off", kind.Label, kind.Location));
                    continue;
                }

                // A throwaway run, used only as a holder for Measure's counts. Nothing is queued
                // and the world's list is not touched.
                Run run = new Run { Kind = kind, Location = LocationOf(kind) };
                if (run.Location == null)
                {
                    lines.Add(Coded("places_missing_location", kind.Label, kind.Location));
                    continue;
                }

                Measure(run, zones);
                lines.Add(Coded("places_line", kind.Label, run.Wanted, run.Standing, run.Built, run.Unwalked, run.Drowned, run.Stuck, run.Missing));
                if (Open.ContainsKey(kind.Id))
                {
                    // An open kind is either the run being stepped, or it is queued or still has
                    // parked spots. The waiting count comes from this fresh measure.
                    lines.Add(_run != null && _run.Kind == kind && !_run.Here ? Coded("places_state_running") : Coded("places_state_waiting", run.Waiting));
                }
                else if (Done.Contains(kind.Id))
                {
                    lines.Add(Coded("places_state_done"));
                }
                else
                {
                    lines.Add(Coded(On ? "places_state_todo" : "places_state_off"));
                }
            }

            return lines;
        }

        /// <summary>What is there now and what the world is owed, without changing anything.</summary>
        private static void Measure(Run run, ZoneSystem zones)
        {
            // Read-only version of the counting in Count: stuck and drowned unbuilt places are
            // only counted here, while Count removes or rechecks them. A drowned place counts as
            // drowned whether it was built or not.
            float sea = zones.m_waterLevel;
            foreach (KeyValuePair<Vector2s, ZoneSystem.LocationInstance> entry in zones.m_locationInstances)
            {
                ZoneSystem.ZoneLocation location = entry.Value.m_location;
                if (location == null)
                {
                    continue;
                }

                if (location.m_prefabName != run.Location.m_prefabName)
                {
                    continue;
                }

                // An unplaced instance in a generated zone is one the game passed over. It is
                // counted as stuck before any other test is made.
                if (!entry.Value.m_placed && OldPlaces._zoneDone != null && OldPlaces._zoneDone(zones, entry.Key))
                {
                    run.Stuck++;
                    continue;
                }

                if (PlaceSpotMath.Drowned(run.Kind.Ground, entry.Value.m_position.y, sea))
                {
                    run.Drowned++;
                    continue;
                }

                if (entry.Value.m_placed)
                {
                    run.Built++;
                }
                else
                {
                    run.Unwalked++;
                }
            }

            foreach (Pick pick in Waiting)
            {
                if (pick.Kind == run.Kind && !pick.Stuck)
                {
                    run.Waiting++;
                }
            }

            // Standing covers built places, unbuilt places in new land and parked spots, but not
            // stuck or drowned ones. Example: 1 built, 1 unwalked and 1 waiting give Standing 3,
            // and Missing comes from PlaceSpotMath.Missing with Wanted and 3.
            run.Standing = run.Built + run.Unwalked + run.Waiting;
            run.Wanted = PlaceSpotMath.Wanted(run.Kind.Count, run.Location.m_quantity);
            run.Missing = PlaceSpotMath.Missing(run.Wanted, run.Standing);
        }

        private static string Coded(string key, params object[] args)
        {
            // Example: Coded("places_line_off", "places_kind_village", "MP_Village") gives the key
            // followed by each argument, each one after a separator. Numbers are written with the
            // invariant culture so every machine reads them the same way.
            StringBuilder text = new StringBuilder(key);
            foreach (object part in args)
            {
                text.Append(Separator).Append(Convert.ToString(part, CultureInfo.InvariantCulture));
            }

            return text.ToString();
        }

        private static string Decode(string message)
        {
            if (message == null || !message.StartsWith(Prefix, StringComparison.Ordinal))
            {
                return message;
            }

            // The first part is the key and the rest are its arguments. A message with no
            // arguments produces an empty argument array.
            string[] parts = message.Split(Separator);
            object[] args = new object[parts.Length - 1];
            for (int i = 1; i < parts.Length; i++)
            {
                string part = parts[i];
                // Kind labels travel as keys, so an argument that starts with the prefix, or that
                // Loc.Has finds under English, goes through Label. Numbers and prefab names are
                // passed on as they stand.
                args[i - 1] = part.StartsWith(Prefix, StringComparison.Ordinal) || Loc.Has("English", part) ? Label(part) : part;
            }

            return Loc.T(parts[0], args);
        }

        private static string Label(string key)
        {
            // When Loc.T gives back the key unchanged, the key has no text. The kind's location
            // prefab name is shown instead, found by cutting places_kind_ off the key.
            string words = Loc.T(key);
            if (words != key)
            {
                return words;
            }

            // Math.Min keeps Substring within range for a key shorter than places_kind_. Such a
            // key becomes an empty word, Find matches nothing, and the key itself is shown.
            Kind kind = Find(key.Substring(Math.Min(key.Length, Prefix.Length + "kind_".Length)));
            return kind != null ? kind.Location : key;
        }

        private static void Tell(long asker, string coded)
        {
            // Zero is the asker of the automatic catch up and of Wake, so those runs tell nobody.
            if (asker == 0L || coded == null)
            {
                return;
            }

            // The host's own console is told directly, with no RPC.
            if (asker == Local)
            {
                Say(Decode(coded));
                return;
            }

            if (ZRoutedRpc.instance == null)
            {
                return;
            }

            // Sent as a one-line answer, so OnAnswer reads it the same way as a full reply.
            ZPackage package = new ZPackage();
            package.Write(1);
            package.Write(coded);
            ZRoutedRpc.instance.InvokeRoutedRPC(asker, AnswerRpc, package);
        }

        private static void Say(string text)
        {
            // A failing console is ignored, so the log line below is still written.
            try
            {
                if (Console.instance != null)
                {
                    Console.instance.Print(text);
                }
            }
            catch (Exception)
            {
            }

            Plugin.Log.LogInfo(text);
        }

        private static void OnAsk(long sender, ZPackage package)
        {
            ZNet net = ZNet.instance;
            // Only the server answers. A client that receives a request does nothing with it.
            if (net == null || !net.IsServer() || ZRoutedRpc.instance == null || package == null)
            {
                return;
            }

            // The sender has to be a connected peer with a socket, because the host-name check and
            // the player name both come from it.
            ZNetPeer peer = net.GetPeer(sender);
            if (peer == null || peer.m_socket == null)
            {
                return;
            }

            List<string> lines;
            // Admin status is checked by sender id, then AdminLock checks the peer's host name. A
            // failure at either step sends back a single refusal line.
            if (!AdminPanel.IsAdmin(sender))
            {
                lines = new List<string> { Coded("places_not_admin") };
                Plugin.Log.LogWarning("Peer " + sender + " (" + peer.m_playerName + ") asked for cysara places without being an admin.");
            }
            else if (!AdminLock.PeerAllowed(peer.m_socket.GetHostName()))
            {
                lines = new List<string> { AdminLock.Locked };
            }
            else
            {
                string verb;
                string what;
                Vector3 from;
                // A request too short to read is dropped without an answer.
                try
                {
                    verb = package.ReadString();
                    what = package.ReadString();
                    from = package.ReadVector3();
                }
                catch (Exception)
                {
                    return;
                }

                if (Array.IndexOf(Verbs, verb) < 0)
                {
                    return;
                }

                Plugin.Log.LogInfo(peer.m_playerName + " asked for cysara places " + verb + (what.Length > 0 ? " " + what : "") + ".");
                // For here, the asker's own reference position is used rather than the spot that was sent.
                lines = Answer(verb, what, verb == "here" ? peer.m_refPos : from, sender);
            }

            ZPackage answer = new ZPackage();
            // Lines beyond MostLines are not sent, and a null line is sent as empty text.
            int most = Math.Min(lines.Count, MostLines);
            answer.Write(most);
            for (int i = 0; i < most; i++)
            {
                answer.Write(lines[i] ?? "");
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(sender, AnswerRpc, answer);
        }

        private static void OnAnswer(long sender, ZPackage package)
        {
            // Only clients act on answers, and only when ConfigSync.FromServer accepts the sender.
            // Answers from any other sender are ignored.
            if (package == null || ZNet.instance == null || ZNet.instance.IsServer() || !ConfigSync.FromServer(sender))
            {
                return;
            }

            // A short or malformed package stops the reading silently. Lines printed before that
            // point stay printed.
            try
            {
                int count = package.ReadInt();
                for (int i = 0; i < count && i < MostLines; i++)
                {
                    Say(Decode(package.ReadString()));
                }
            }
            catch (Exception)
            {
            }
        }

        internal static void RegisterRpcs()
        {
            ZRoutedRpc routed = ZRoutedRpc.instance;
            if (routed == null)
            {
                return;
            }

            // Registration runs from the Game.Start postfix. If it fails, the command still works
            // on a host, but clients cannot reach the server.
            try
            {
                routed.Register<ZPackage>(AskRpc, OnAsk);
                routed.Register<ZPackage>(AnswerRpc, OnAnswer);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not set up the places messages, so cysara places will not reach the server this session. " + e.Message);
            }
        }

        internal static bool On
        {
            get
            {
                // Off until the synced setting has been created.
                return Enabled != null && Enabled.Value;
            }
        }

        static OldPlaces()
        {
            // Built-in kinds. Count 1 for the start village fixes how many are owed, while 0 takes
            // the location's own quantity. The fifth argument selects the ground rule, and every
            // kind here keeps DeferMargin clear of player-made objects.
            Add("villagestart", "MP_VillageStart", () => Village.On && Village.NearTheStart != null && Village.NearTheStart.Value, 1, 0, DeferMargin);
            Add("village", "MP_Village", () => Village.On, 0, 0, DeferMargin);
            Add("hamlet", "MP_VillageHamlet", () => VillageTiers.On, 0, 0, DeferMargin);
            Add("town", "MP_VillageTown", () => VillageTiers.On, 0, 0, DeferMargin);
            Add("stronghold", "MP_VillageStronghold", () => VillageTiers.On, 0, 0, DeferMargin);
            Add("mosskin", "MP_MosskinAltar", () => Mosskin.On, 0, 0, DeferMargin);
            Add("gravejarl", "MP_GravejarlAltar", () => Gravejarl.On, 0, 1, DeferMargin);
            Add("vordr", "MP_VordrAltar", () => Vordr.On, 0, 2, DeferMargin);
            Add("redone", "MP_RedShrine", () => Plugin.SagaStonesEnabled != null && Plugin.SagaStonesEnabled.Value, 0, 0, DeferMargin);
            Add("ulfarr", "MP_UlfarrAltar", () => Ulfarr.On, 0, 0, DeferMargin);
            Add("hraevengr", "MP_HraevengrAltar", () => Hraevengr.On, 0, 0, DeferMargin);
            Add("bokr", "MP_BokrAltar", () => Bokr.On, 0, 0, DeferMargin);
            Add("thogn", "MP_ThognAltar", () => Thogn.On, 0, 0, DeferMargin);
            // Six biome villages taken from VillageBiomeMath's two parallel tables. The first uses
            // ground rule 1, and all of them go into new land only while VillageBiomes.Explored is
            // false.
            for (int i = 0; i < 6; i++)
            {
                Add(VillageBiomeMath.Ids[i], VillageBiomeMath.Names[i], () => VillageBiomes.On, 0, i == 0 ? 1 : 0, DeferMargin,
                    newLandOnly: () => !VillageBiomes.Explored);
            }
        }

        private static bool NewLandOnly(Kind kind)
        {
            // A check that throws counts as new land only, which is the stricter answer. A kind
            // without a check may go into explored land.
            try
            {
                return kind != null && kind.NewLandOnly != null && kind.NewLandOnly();
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>Adds or replaces one place type.</summary>
        internal static void Add(string id, string location, Func<bool> on, int count = 0, int ground = 0,
            float margin = 40f, Heightmap.Biome biome = Heightmap.Biome.None, float radius = 0f, string label = null,
            Func<bool> newLandOnly = null)
        {
            // An empty id or location is ignored without a message.
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(location))
            {
                return;
            }

            // The id compare ignores case, so registering "Village" after "village" replaces the
            // first entry. The stored id is lower case.
            Kinds.RemoveAll(k => string.Equals(k.Id, id, StringComparison.OrdinalIgnoreCase));
            // Negative count, margin and radius are clamped to zero. A null check means the kind
            // is always on.
            Kinds.Add(new Kind
            {
                Id = id.ToLowerInvariant(),
                Location = location,
                On = on ?? (() => true),
                Count = Math.Max(0, count),
                Ground = ground,
                Margin = Mathf.Max(0f, margin),
                Biome = biome,
                Radius = Mathf.Max(0f, radius),
                Label = label ?? "places_kind_" + id.ToLowerInvariant(),
                NewLandOnly = newLandOnly,
            });
        }

        internal static IEnumerable<string> KindIds()
        {
            foreach (Kind kind in Kinds)
            {
                yield return kind.Id;
            }
        }

        private static Kind Find(string word)
        {
            // Matches the id or the location prefab name, ignoring case, and the first kind in
            // registration order wins. The admin can therefore type either word.
            foreach (Kind kind in Kinds)
            {
                if (string.Equals(kind.Id, word, StringComparison.OrdinalIgnoreCase) || string.Equals(kind.Location, word, StringComparison.OrdinalIgnoreCase))
                {
                    return kind;
                }
            }

            return null;
        }

        private static Kind ByLocation(string name)
        {
            // Exact, case-sensitive match on the prefab name as the game's own code passes it to
            // Wake and to GetLocationIcon.
            foreach (Kind kind in Kinds)
            {
                if (string.Equals(kind.Location, name, StringComparison.Ordinal))
                {
                    return kind;
                }
            }

            return null;
        }

        private static bool KindOn(Kind kind)
        {
            // A check that throws counts as off, so a broken setting stops the kind instead of the
            // whole tick.
            try
            {
                return kind.On();
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool Ready()
        {
            // The four lookups are tried only once. If any of them is missing, Ready stays false
            // for the whole session: status still answers, but nothing is counted as stuck and
            // nothing is placed.
            if (!_lookedUp)
            {
                _lookedUp = true;
                // Both delegates are checked for null below, together with the two reflection
                // lookups.
                _zoneDone = SafeAccess.Call<ZoneDone>(typeof(ZoneSystem), "IsZoneGenerated", typeof(Vector2s));
                _put = SafeAccess.Call<PutLocation>(typeof(ZoneSystem), "RegisterLocation", typeof(ZoneSystem.ZoneLocation), typeof(Vector3), typeof(bool));
                try
                {
                    _placeLocations = AccessTools.Method(typeof(ZoneSystem), "PlaceLocations");
                    _clearAreas = AccessTools.Field(typeof(ZoneSystem), "m_tempClearAreas");
                }
                catch (Exception)
                {
                    _placeLocations = null;
                    _clearAreas = null;
                }

                if (_zoneDone == null || _put == null || _placeLocations == null || _clearAreas == null)
                {
                    Plugin.Log.LogWarning("New places in old worlds could not reach the game's own way of placing locations, so nothing is added to this world. Everything else still works.");
                }
            }

            // Checked again on every call, so callers only need this result.
            return _zoneDone != null && _put != null && _placeLocations != null && _clearAreas != null;
        }

        /// <summary>Reads the ward radii and the vegetation prefabs once per world.</summary>
        private static void LookAround()
        {
            if (_looked || ZNetScene.instance == null || ZoneSystem.instance == null)
            {
                return;
            }

            // Marked as looked before the scan, so a world whose prefab list is empty is still
            // scanned only once.
            _looked = true;
            Wards.Clear();
            Vegetation.Clear();
            _wardReach = 32f;
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                PrivateArea ward = prefab != null ? prefab.GetComponent<PrivateArea>() : null;
                if (ward != null)
                {
                    // Every prefab with a PrivateArea counts as a ward, with a radius of at least
                    // 8. Example: a radius of 6 is stored as 8, and a ward of 40 raises _wardReach
                    // from 32 to 40.
                    float reach = Mathf.Max(8f, ward.m_radius);
                    Wards[prefab.name.GetStableHashCode()] = reach;
                    _wardReach = Mathf.Max(_wardReach, reach);
                }
            }

            // Only generated vegetation types are recorded here. Clear also skips anything marked
            // as player built.
            foreach (ZoneSystem.ZoneVegetation vegetation in ZoneSystem.instance.m_vegetation)
            {
                if (vegetation != null && vegetation.m_prefab != null)
                {
                    Vegetation.Add(vegetation.m_prefab.name.GetStableHashCode());
                }
            }
        }

        /// <summary>Drops everything a world had: on shutdown and any time the world changes underneath.</summary>
        internal static void Forget()
        {
            // _tickFailed and the Ready lookups are not cleared, so both last for the whole
            // session across worlds.
            Runs.Clear();
            HereRuns.Clear();
            Waiting.Clear();
            Done.Clear();
            Open.Clear();
            _run = null;
            _world = null;
            _path = null;
            _loadedAt = 0f;
            _nextWait = 0f;
            _autoQueued = false;
            _looked = false;
        }

        internal static void Tick()
        {
            ZNet net = ZNet.instance;
            ZoneSystem zones = ZoneSystem.instance;
            // Runs only on the server, and only once every game system it reads exists.
            if (_tickFailed || net == null || zones == null || !net.IsServer() || ZDOMan.instance == null || ZNetScene.instance == null || WorldGenerator.instance == null)
            {
                return;
            }

            World world = ZNet.World;
            if (world == null)
            {
                return;
            }

            try
            {
                // A new world object, the first one included, drops all state from the previous
                // world and loads the marks for this one.
                if (world != _world)
                {
                    Forget();
                    _world = world;
                    _loadedAt = Time.realtimeSinceStartup;
                    LoadMarks();
                }

                // Nothing is counted before the game has placed its own locations, because every
                // kind would otherwise look missing.
                if (!zones.LocationsGenerated)
                {
                    return;
                }

                if (!On)
                {
                    // Switching it off stops it going on with a world that is still open, and the spots still
                    // waiting are let go. What was already standing is left where it is.
                    if (Runs.Count > 0 || HereRuns.Count > 0 || Waiting.Count > 0 || _run != null)
                    {
                        Runs.Clear();
                        HereRuns.Clear();
                        Waiting.Clear();
                        Open.Clear();
                        _run = null;
                        Plugin.Log.LogInfo("New places in old worlds was turned off, so the places still waiting to be set down are let go. Nothing else changed.");
                    }

                    return;
                }

                // Without the game's placing methods nothing can be added, so Tick stops here on
                // every frame.
                if (!Ready())
                {
                    return;
                }

                LookAround();
                float now = Time.realtimeSinceStartup;

                // The automatic catch up is not forced, so kinds marked done are skipped. Its
                // asker is zero, so only the log hears about it.
                if (!_autoQueued && now - _loadedAt >= FirstRunAfter)
                {
                    _autoQueued = true;
                    int started = QueueAll(false, 0L);
                    Plugin.Log.LogInfo(started > 0
                        ? "New places in old worlds: looking for spots for " + started + " place type(s) this world has not been caught up on yet. Each one is logged with its position, and nothing is set down while a player is near it."
                        : "New places in old worlds: every place type was already caught up in this world, so nothing is looked for. cysara places catchup runs it again.");
                }

                // Runs are stepped until ZdoSweep's per-frame deadline passes. One step is one
                // try, so a long run spreads over many frames without holding up the game.
                long deadline = ZdoSweep.Deadline();
                while (!ZdoSweep.Past(deadline))
                {
                    if (_run == null)
                    {
                        // Spots somebody asked for before the ordinary ones: the catch up started at load must not
                        // be able to queue itself in front of what an admin is waiting on.
                        if (HereRuns.Count > 0)
                        {
                            _run = HereRuns.Dequeue();
                        }
                        else if (Runs.Count > 0)
                        {
                            _run = Runs.Dequeue();
                        }
                        else
                        {
                            break;
                        }
                    }

                    // When Step reports the run over, Finish is called and the loop takes the next
                    // queued run in the same frame if time is left.
                    if (!Step(_run))
                    {
                        Run done = _run;
                        _run = null;
                        Finish(done);
                    }
                }

                // Each pass of TryWaiting sets down or drops at most one parked spot.
                if (now >= _nextWait)
                {
                    _nextWait = now + WaitCheckEvery;
                    TryWaiting();
                }
            }
            catch (Exception e)
            {
                _tickFailed = true;
                Plugin.Log.LogError("New places in old worlds tripped up and stops for this session. Nothing more is placed. " + e);
            }
        }

        /// <summary>Queues the place types still owed, all of them when forced. Reports how many were queued.</summary>
        private static int QueueAll(bool forced, long asker)
        {
            int count = 0;
            foreach (Kind kind in Kinds)
            {
                // Disabled kinds and kinds already open are never queued, and done kinds are
                // queued only when forced. The count returned is the number of runs started.
                if (!KindOn(kind) || (!forced && Done.Contains(kind.Id)) || Open.ContainsKey(kind.Id))
                {
                    continue;
                }

                Queue(new Run { Kind = kind, Forced = forced, Asker = asker });
                count++;
            }

            return count;
        }

        private static void Queue(Run run)
        {
            // Keyed by the plain id. Here runs use their own key and do not pass through this
            // method.
            Open[run.Kind.Id] = run;
            Runs.Enqueue(run);
        }

        /// <summary>
        /// Called when a location has no spot left in unexplored land. The kind is then looked for in explored
        /// land too, with the same safety rules, unless it only goes into land nobody has walked yet.
        /// </summary>
        internal static void Wake(string location)
        {
            try
            {
                // Queued as forced with asker zero, unless the kind is unknown, already open, off,
                // or limited to new land.
                Kind kind = ByLocation(location);
                if (kind == null || !On || ZNet.instance == null || !ZNet.instance.IsServer() || Open.ContainsKey(kind.Id) || !KindOn(kind) || NewLandOnly(kind))
                {
                    return;
                }

                Queue(new Run { Kind = kind, Forced = true });
                Plugin.Log.LogInfo("New places in old worlds: " + location + " has no spot left in unexplored land, so explored land is searched for one too, with the same safety rules.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("New places in old worlds could not look for " + location + " in explored land. " + e.Message);
            }
        }

        private static ZoneSystem.ZoneLocation LocationOf(Kind kind)
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null)
            {
                return null;
            }

            // The first enabled location with this prefab name and a valid prefab reference. Null
            // makes the run end at once and Finish report the kind as not registered.
            foreach (ZoneSystem.ZoneLocation location in zones.m_locations)
            {
                if (location != null && location.m_enable && location.m_prefabName == kind.Location && location.m_prefab.IsValid)
                {
                    return location;
                }
            }

            return null;
        }

        private static float RadiusOf(Kind kind, ZoneSystem.ZoneLocation location)
        {
            // A kind's own radius wins. Otherwise the location's exterior radius is raised to at
            // least 4, and 16 is used without a location. Example: an exterior radius of 2.5 gives
            // 4.
            if (kind != null && kind.Radius > 0f)
            {
                return kind.Radius;
            }

            if (location == null)
            {
                return 16f;
            }

            return Mathf.Max(location.m_exteriorRadius, 4f);
        }

        private static float FootOf(ZoneSystem.ZoneLocation location)
        {
            if (location == null)
            {
                return 0f;
            }

            // Unlike RadiusOf there is no floor, so a location without an exterior radius clears
            // no vegetation and takes no room in Crowded.
            return Mathf.Max(0f, location.m_exteriorRadius);
        }

        private static bool Generated(Vector2s zone)
        {
            // Counts as generated when the delegate is missing, so Choose parks the spot instead
            // of registering it.
            return _zoneDone == null || _zoneDone(ZoneSystem.instance, zone);
        }

        /// <summary>
        /// Counts what the world already has of a kind before anything is chosen. An unbuilt place under the sea
        /// is taken off the world's list, and a place chosen for land that was explored before it was built is
        /// kept where its spot is still safe and taken off the list where it is not.
        /// </summary>
        private static void Count(Run run)
        {
            ZoneSystem zones = ZoneSystem.instance;
            float sea = zones.m_waterLevel;
            run.Similar = new List<Vector3>();
            List<Vector2s> stuck = new List<Vector2s>();
            List<Vector2s> drowned = new List<Vector2s>();
            // Other locations in the same non-empty group also go into Similar, so the spacing
            // check keeps the kind away from them too.
            string group = run.Location.m_group ?? "";
            foreach (KeyValuePair<Vector2s, ZoneSystem.LocationInstance> entry in zones.m_locationInstances)
            {
                ZoneSystem.ZoneLocation location = entry.Value.m_location;
                if (location == null)
                {
                    continue;
                }

                bool same = location.m_prefabName == run.Location.m_prefabName;
                if (same || (group.Length > 0 && location.m_group == group))
                {
                    run.Similar.Add(entry.Value.m_position);
                }

                if (!same)
                {
                    continue;
                }

                // Order matters. Stuck is tested first, so an unbuilt place in explored land is
                // handled as stuck even when it is under the sea. A built place under the sea is
                // only counted and never removed.
                if (!entry.Value.m_placed && Generated(entry.Key))
                {
                    run.Stuck++;
                    stuck.Add(entry.Key);
                }
                else if (PlaceSpotMath.Drowned(run.Kind.Ground, entry.Value.m_position.y, sea))
                {
                    if (!entry.Value.m_placed)
                    {
                        drowned.Add(entry.Key);
                    }
                    else
                    {
                        run.Drowned++;
                    }
                }
                else if (entry.Value.m_placed)
                {
                    run.Built++;
                }
                else
                {
                    run.Unwalked++;
                }
            }

            // The removals happen after the loop, because the dictionary cannot change while it is
            // being enumerated. Removing the position from Similar keeps the drowned spot from
            // blocking new choices.
            foreach (Vector2s zone in drowned)
            {
                Vector3 position = zones.m_locationInstances[zone].m_position;
                zones.m_locationInstances.Remove(zone);
                run.Similar.Remove(position);
                Plugin.Log.LogInfo("New places in old worlds: " + run.Location.m_prefabName + " was waiting to be built at " + Where(position) + ", which is under the sea. Nobody has walked there yet, so it was taken off the world's list before it could be built under water, and a dry spot is looked for instead.");
            }

            // Parked spots of the kind count as standing and take part in spacing. Stuck picks are
            // left out here, because their instances were already counted as stuck.
            foreach (Pick pick in Waiting)
            {
                if (pick.Kind == run.Kind && !pick.Stuck)
                {
                    run.Similar.Add(pick.Spot);
                    run.Waiting++;
                }
            }

            run.Standing = run.Built + run.Unwalked + run.Waiting;
            // A here run always wants exactly one, whatever already stands.
            run.Wanted = run.Here ? 1 : PlaceSpotMath.Wanted(run.Kind.Count, run.Location.m_quantity);
            run.Missing = run.Here ? 1 : PlaceSpotMath.Missing(run.Wanted, run.Standing);
            if (run.Here)
            {
                return;
            }

            // A kind that only goes into new land could set a stuck place down only in explored
            // land, so every stuck place of that kind is removed from the list.
            if (NewLandOnly(run.Kind))
            {
                foreach (Vector2s zone in stuck)
                {
                    Vector3 position = zones.m_locationInstances[zone].m_position;
                    zones.m_locationInstances.Remove(zone);
                    run.Similar.Remove(position);
                    Plugin.Log.LogInfo("New places in old worlds: " + run.Location.m_prefabName + " at " + Where(position) + " was chosen for land that was explored before it was built, so it never appeared. This kind only goes into land nobody has walked yet, so it was taken off the world's list and a spot in new land is looked for instead.");
                }

                stuck.Clear();
            }

            // Each stuck place is rechecked at its own spot, with its own zone skipped so its
            // instance does not count against it. A safe one is parked as a stuck pick. Once
            // Chosen reaches Missing, the remaining ones stay on the list untouched.
            foreach (Vector2s zone in stuck)
            {
                if (run.Chosen >= run.Missing)
                {
                    return;
                }

                ZoneSystem.LocationInstance instance = zones.m_locationInstances[zone];
                string why = Check(run, instance.m_position, zone, true);
                if (why == null)
                {
                    Waiting.Add(new Pick { Kind = run.Kind, Location = run.Location, Spot = instance.m_position, Zone = zone, Stuck = true, Asker = run.Asker });
                    run.Chosen++;
                    Plugin.Log.LogInfo("New places in old worlds: " + run.Location.m_prefabName + " at " + Where(instance.m_position) + " was chosen for land that was explored before it was built, so it never appeared. The spot is safe, so it is set down there as soon as nobody is near.");
                }
                else
                {
                    // An unsafe stuck place is removed, so its zone is free for a new spot and its
                    // position no longer counts in spacing.
                    zones.m_locationInstances.Remove(zone);
                    run.Similar.Remove(instance.m_position);
                    Plugin.Log.LogInfo("New places in old worlds: " + run.Location.m_prefabName + " at " + Where(instance.m_position) + " was chosen for land that was explored before it was built, so it never appeared, and the spot is not safe now (" + why + "). It was taken off the world's list and a new spot is looked for.");
                }
            }
        }

        /// <summary>One try of a run. Returns false once the run is over.</summary>
        private static bool Step(Run run)
        {
            if (!run.Begun)
            {
                // The first call does the setup and the counting and spends no try.
                run.Begun = true;
                run.Location = LocationOf(run.Kind);
                run.Why = new Dictionary<string, int>(StringComparer.Ordinal);
                if (run.Location == null || !KindOn(run.Kind))
                {
                    return false;
                }

                int seed = WorldGenerator.instance != null ? WorldGenerator.instance.GetSeed() : 0;
                // The world seed, the location's hash and, for here runs, a value taken from the
                // asker's position are combined with XOR, so a request from the same spot samples
                // the same way again.
                run.Dice = new System.Random(seed ^ run.Kind.Location.GetStableHashCode() ^ (run.Here ? Mathf.RoundToInt(run.Centre.x * 7f + run.Centre.z * 13f) : 0));
                Count(run);
                // Example: 3 missing and none chosen give 24000 tries, while 30 missing would give
                // 240000 and is clamped to 200000. A here run gets 800 tries whatever is missing.
                run.MostTries = run.Here ? HereTries : Mathf.Clamp(TriesPerMissing * Mathf.Max(1, run.Missing - run.Chosen), TriesPerMissing, MostTriesEver);
                // Counting alone can finish a run, when the stuck places it kept cover everything
                // that was missing.
                return run.Chosen < run.Missing;
            }

            if (run.Chosen >= run.Missing || run.Tries >= run.MostTries)
            {
                return false;
            }

            run.Tries++;
            Vector3 spot = Sample(run);
            Vector2s zone = ZoneSystem.GetZone(spot);
            Vector3 centre = ZoneSystem.GetZonePos(zone);
            float radius = RadiusOf(run.Kind, run.Location);
            // Each axis is adjusted by PlaceSpotMath.IntoZone against the zone centre and the
            // place's radius before any check, so every later test sees the final spot.
            spot.x = PlaceSpotMath.IntoZone(spot.x, centre.x, radius);
            spot.z = PlaceSpotMath.IntoZone(spot.z, centre.z, radius);
            // Reach is checked after the adjustment, since the adjustment can move the spot. Here
            // runs ignore the location's distance bounds.
            if (!run.Here && !PlaceSpotMath.InReach(Utils.LengthXZ(spot), Least(run.Location), Most(run.Location)))
            {
                Tally(run, "reach");
                return true;
            }

            string why = Check(run, spot, zone, false);
            if (why != null && !run.Here && VillageFitMath.Nudges(why))
            {
                // A turned down spot gets a few looks around it before the try is given up.
                for (int i = 0; i < NudgeTries && why != null; i++)
                {
                    // Only reasons that VillageFitMath.Nudges accepts are nudged, and never in a
                    // here run. Each nudge moves 16 to 176 metres in a random direction, is
                    // adjusted into its own zone, and must pass reach and the full Check. Once one
                    // passes, the loop stops.
                    double angle = run.Dice.NextDouble() * Math.PI * 2d;
                    float step = (float)(run.Dice.NextDouble() * NudgeReach) + 16f;
                    Vector3 nudged = new Vector3(spot.x + (float)Math.Sin(angle) * step, 0f, spot.z + (float)Math.Cos(angle) * step);
                    Vector2s nudgedZone = ZoneSystem.GetZone(nudged);
                    Vector3 nudgedCentre = ZoneSystem.GetZonePos(nudgedZone);
                    nudged.x = PlaceSpotMath.IntoZone(nudged.x, nudgedCentre.x, radius);
                    nudged.z = PlaceSpotMath.IntoZone(nudged.z, nudgedCentre.z, radius);
                    if (PlaceSpotMath.InReach(Utils.LengthXZ(nudged), Least(run.Location), Most(run.Location)) && Check(run, nudged, nudgedZone, false) == null)
                    {
                        why = null;
                        spot = nudged;
                        zone = nudgedZone;
                        run.Nudged++;
                    }
                }
            }

            if (why != null)
            {
                Tally(run, why);
                return true;
            }

            // The height is filled in only now, because Check works on spots whose y is zero. The
            // stored spot therefore has ground height, which Where prints.
            spot.y = WorldGenerator.instance.GetHeight(spot.x, spot.z);
            Choose(run, spot, zone);
            // The run ends as soon as enough spots are chosen, without spending another call.
            return run.Chosen < run.Missing;
        }

        private static float Least(ZoneSystem.ZoneLocation location)
        {
            // The location's distance bounds are scaled by WorldShape.PlaceScale, so they follow
            // the world's shape settings.
            return WorldShapeMath.Scaled(location.m_minDistance, WorldShape.PlaceScale);
        }

        private static float Most(ZoneSystem.ZoneLocation location)
        {
            return WorldShapeMath.Scaled(location.m_maxDistance, WorldShape.PlaceScale);
        }

        private static void Tally(Run run, string why)
        {
            // Counts per reason key. Reasons prints these counts, and Finish and Sum group them.
            run.Why[why] = run.Why.TryGetValue(why, out int count) ? count + 1 : 1;
        }

        /// <summary>A random spot: around the asker for here, otherwise within the location's own distance bounds.</summary>
        private static Vector3 Sample(Run run)
        {
            double angle = run.Dice.NextDouble() * Math.PI * 2d;
            float distance;
            if (run.Here)
            {
                // The annulus starts at HereLeast plus the kind's radius and ends at HereMost,
                // centred on the asker.
                distance = PlaceSpotMath.Annulus(run.Dice.NextDouble(), HereLeast + RadiusOf(run.Kind, run.Location), HereMost);
                return new Vector3(run.Centre.x + (float)Math.Sin(angle) * distance, 0f, run.Centre.z + (float)Math.Cos(angle) * distance);
            }

            float least = Mathf.Max(0f, Least(run.Location));
            // A location without a maximum distance is sampled out to WorldShape.Layout. A
            // centerFirst location has its outer bound set by PlaceSpotMath.CentreReach from the
            // number of tries made so far.
            float most = run.Location.m_maxDistance > 0f ? Most(run.Location) : WorldShape.Layout;
            if (run.Location.m_centerFirst)
            {
                most = PlaceSpotMath.CentreReach(least, most, run.Tries);
            }

            distance = PlaceSpotMath.Annulus(run.Dice.NextDouble(), least, most);
            // Ordinary runs sample around the world origin, unlike here runs.
            return new Vector3((float)Math.Sin(angle) * distance, 0f, (float)Math.Cos(angle) * distance);
        }

        /// <summary>Why a spot cannot take the place, or null when it can.</summary>
        private static string Check(Run run, Vector3 spot, Vector2s zone, bool skipOwnZone)
        {
            ZoneSystem zones = ZoneSystem.instance;
            WorldGenerator generator = WorldGenerator.instance;
            ZoneSystem.ZoneLocation location = run.Location;
            Kind kind = run.Kind;

            // skipOwnZone is set for stuck places, whose own zone already holds their instance.
            if (!skipOwnZone)
            {
                if (zones.m_locationInstances.ContainsKey(zone) || Reserved(zone))
                {
                    return "taken";
                }
            }

            // New-land-only kinds refuse generated zones, except in a here run.
            if (!run.Here && NewLandOnly(kind) && Generated(zone))
            {
                return "explored";
            }

            Heightmap.Biome biome = kind.Biome != Heightmap.Biome.None ? kind.Biome : location.m_biome;
            // Both the biome at the spot and the biome area of its zone must share a bit with the
            // location's masks. A kind's Biome replaces the location's biome but not its biome
            // area.
            if ((generator.GetBiome(spot) & biome) == 0 || (location.m_biomeArea & generator.GetBiomeArea(ZoneSystem.GetZonePos(zone))) == 0)
            {
                return "biome";
            }

            // Where a village may stand, before anything about the ground.
            string verdict = VillageSite.Verdict(location.m_prefabName, spot, !run.Here);
            if (verdict != null)
            {
                return verdict;
            }

            float radius = RadiusOf(kind, location);
            // The lowest allowed height depends on the kind's ground rule and the location's
            // minimum altitude.
            float lowest = PlaceSpotMath.Lowest(kind.Ground, location.m_minAltitude);
            float sea = zones.m_waterLevel;
            float level = generator.GetHeight(spot.x, spot.z);
            // Heights are sampled on two belts, at the full radius and at half of it, with at most
            // 16 points per belt so the 32 slots of Ring are never exceeded.
            int points = Mathf.Min(PlaceSpotMath.RingPoints(radius), Ring.Length / 2);
            int sets = 0;
            for (int belt = 0; belt < 2; belt++)
            {
                float reach = belt == 0 ? radius : radius * 0.5f;
                for (int i = 0; i < points; i++)
                {
                    PlaceSpotMath.RingPoint(reach, i, points, belt, out float left, out float forward);
                    Ring[sets++] = generator.GetHeight(spot.x + left, spot.z + forward);
                }
            }

            // Judge returns a code: 1 or 2 is water, 3 is steep, 4 is too high or low, and any
            // other value passes. The slope limit passed is the location's maximum terrain delta
            // plus 2 metres.
            int ground = PlaceSpotMath.Judge(kind.Ground, level, Ring, sets, sea, lowest, location.m_maxAltitude, location.m_maxTerrainDelta + 2f);
            if (ground == 1 || ground == 2)
            {
                return "water";
            }

            if (ground == 4)
            {
                return "height";
            }

            if (ground == 3)
            {
                return "steep";
            }

            // A second slope test uses the game's own terrain delta over the exterior radius, at
            // least 1 metre, and the result has to lie between the location's minimum and maximum
            // delta.
            generator.GetTerrainDelta(new Vector3(spot.x, level, spot.z), Mathf.Max(location.m_exteriorRadius, 1f), out float delta, out Vector3 slope);
            if (delta > location.m_maxTerrainDelta || delta < location.m_minTerrainDelta)
            {
                return "steep";
            }

            // Spacing from the same kind and its group, skipped for here runs. For a stuck place,
            // entries in its own zone are ignored so the place is not too close to itself.
            if (!run.Here && location.m_minDistanceFromSimilar > 0f)
            {
                foreach (Vector3 spotted in run.Similar)
                {
                    if (PlaceSpotMath.TooSimilar(Utils.DistanceXZ(spotted, spot), location.m_minDistanceFromSimilar) && (!skipOwnZone || ZoneSystem.GetZone(spotted) != zone))
                    {
                        return "similar";
                    }
                }
            }

            // Boss altars keep their own spacing from each other.
            string altarVerdict;
            // The altar verdict text is not used, and any crowding counts as similar.
            if (!run.Here && BossAltarSpacing.Crowded(zones, location.m_prefabName, spot, out altarVerdict))
            {
                return "similar";
            }

            // Villages also keep VillageSite's distance from every other village, standing or
            // parked.
            if (!run.Here && VillageSite.IsVillage(location.m_prefabName) &&
                VillageSite.CloseToOther(spot, OtherVillages(zone, skipOwnZone)))
            {
                return "similar";
            }

            // Spacing from places comes before Scan, which walks every ZDO nearby.
            string crowded = Crowded(spot, zone, radius, skipOwnZone);
            if (crowded != null)
            {
                return crowded;
            }

            // The last test. Its reason, or null, is the result of the whole check.
            return Scan(spot, radius, kind.Margin);
        }

        /// <summary>Every village already standing and every one queued to be set down, with its own place.</summary>
        private static IEnumerable<Vector3> OtherVillages(Vector2s zone, bool skipOwnZone)
        {
            // Yields from the world's list first and then from the parked picks. The spot's own
            // zone is left out when checking a stuck place.
            foreach (KeyValuePair<Vector2s, ZoneSystem.LocationInstance> entry in ZoneSystem.instance.m_locationInstances)
            {
                if (entry.Value.m_location != null && VillageSite.IsVillage(entry.Value.m_location.m_prefabName) &&
                    (!skipOwnZone || entry.Key != zone))
                {
                    yield return entry.Value.m_position;
                }
            }

            foreach (Pick pick in Waiting)
            {
                if (pick.Location != null && VillageSite.IsVillage(pick.Location.m_prefabName) && (!skipOwnZone || pick.Zone != zone))
                {
                    yield return pick.Spot;
                }
            }
        }

        /// <summary>A spot already chosen and waiting for its land is not available to anything else.</summary>
        private static bool Reserved(Vector2s zone)
        {
            // Any pick in a zone makes that zone unavailable, whichever kind the pick belongs to.
            foreach (Pick pick in Waiting)
            {
                if (pick.Zone == zone)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Keeps a spot clear of every place standing or waiting nearby, with PlaceMargin between their radii.
        /// </summary>
        private static string Crowded(Vector3 spot, Vector2s zone, float radius, bool skipOwnZone)
        {
            ZoneSystem zones = ZoneSystem.instance;
            // Searches the zones within a span that covers the radius, a 64-metre allowance and
            // the margin. Standing places are measured by their footprint from FootOf, and parked
            // picks by RadiusOf, wherever they are.
            int span = PlaceSpotMath.Span(radius + 64f + PlaceMargin);
            for (int dx = -span; dx <= span; dx++)
            {
                for (int dy = -span; dy <= span; dy++)
                {
                    Vector2s near = new Vector2s(zone.x + dx, zone.y + dy);
                    if (skipOwnZone && near == zone)
                    {
                        continue;
                    }

                    if (zones.m_locationInstances.TryGetValue(near, out ZoneSystem.LocationInstance standing))
                    {
                        if (standing.m_location != null && !PlaceSpotMath.Spaced(Utils.DistanceXZ(standing.m_position, spot), radius, FootOf(standing.m_location), PlaceMargin))
                        {
                            return "places";
                        }
                    }
                }
            }

            // Parked picks are checked one by one, because they have no entry in the world's list
            // yet.
            foreach (Pick pick in Waiting)
            {
                if (skipOwnZone && pick.Zone == zone)
                {
                    continue;
                }

                if (!PlaceSpotMath.Spaced(Utils.DistanceXZ(pick.Spot, spot), radius, RadiusOf(pick.Kind, pick.Location), PlaceMargin))
                {
                    return "places";
                }
            }

            return null;
        }

        /// <summary>
        /// Looks at every ZDO around the spot for terrain edits, wards, player pieces, tombstones, tames and
        /// crafted or picked up items.
        /// </summary>
        private static string Scan(Vector3 spot, float radius, float margin)
        {
            // The reach covers the margin and also the widest ward, so a ward whose radius reaches
            // the spot is found even when the margin is smaller.
            float reach = radius + Mathf.Max(margin, _wardReach);
            ZdoSweep.Near(ZDOMan.instance, ZoneSystem.GetZone(spot), PlaceSpotMath.Span(reach), Found);
            string failed = null;
            foreach (ZDO zdo in Found)
            {
                Vector3 at = zdo.GetPosition();
                int prefab = zdo.GetPrefab();
                // A terrain-edit record refuses the spot when the square of its zone comes within
                // the radius plus 8 metres, measured from the record's zone rather than from its
                // own position.
                if (prefab == TerrainHash)
                {
                    if (!TouchesZone(spot, radius + TerrainMargin, ZoneSystem.GetZone(at)))
                    {
                        continue;
                    }

                    failed = "terrain";
                    break;
                }

                if (prefab == PlayerHash || prefab == ZoneCtrlHash)
                {
                    continue;
                }

                float distance = Utils.DistanceXZ(at, spot);
                // A ward refuses the spot when it is within the ward's own radius, however small
                // the kind's margin is.
                if (Wards.TryGetValue(prefab, out float wardRadius) && PlaceSpotMath.Within(distance, radius, wardRadius))
                {
                    failed = "ward";
                    break;
                }

                // Everything past this point only counts within the kind's margin.
                if (!PlaceSpotMath.Within(distance, radius, margin))
                {
                    continue;
                }

                if (WorldRecovery.PlayerBuilt(zdo))
                {
                    failed = "pieces";
                    break;
                }

                if (WorldRecovery.IsTombstone(prefab))
                {
                    failed = "tombstone";
                    break;
                }

                if (zdo.GetBool(ZDOVars.s_tamed, false))
                {
                    failed = "tame";
                    break;
                }

                // Picked-up or crafted items count only inside the place's own radius and below
                // the interior floor, so objects above the floor do not block the spot.
                if (at.y < InteriorFloor && distance < radius && (zdo.GetBool(ZDOVars.s_pickedUp, false) || zdo.GetLong(ZDOVars.s_crafterID, 0L) != 0L))
                {
                    failed = "items";
                    break;
                }
            }

            // The scratch list is emptied on every path, including the early breaks.
            Found.Clear();
            return failed;
        }

        /// <summary>Whether the square of a zone comes within reach of the spot.</summary>
        private static bool TouchesZone(Vector3 spot, float reach, Vector2s zone)
        {
            // Distance from the spot to the nearest point of a square 32 metres each way from the
            // zone centre, compared as squares. Example: a spot 50 m east and 10 m north gives x
            // 18 and z 0, so a reach of 20 touches.
            Vector3 center = ZoneSystem.GetZonePos(zone);
            float x = Mathf.Max(0f, Mathf.Abs(spot.x - center.x) - 32f);
            float z = Mathf.Max(0f, Mathf.Abs(spot.z - center.z) - 32f);
            return x * x + z * z < reach * reach;
        }

        /// <summary>
        /// Takes a spot: in land nobody has walked it is registered for the game to build, in explored land it
        /// waits until nobody is near.
        /// </summary>
        private static void Choose(Run run, Vector3 spot, Vector2s zone)
        {
            // The spot goes into Similar at once, so later tries in the same run keep their
            // spacing from it.
            run.Chosen++;
            run.Similar.Add(spot);
            // In an ungenerated zone the instance is registered unplaced and the game builds it
            // with the zone. In a generated zone the spot is parked, and its zone is reserved
            // through Waiting.
            if (!Generated(zone))
            {
                _put(ZoneSystem.instance, run.Location, spot, false);
                run.Registered++;
                // Only registered spots are marked now. Parked ones are marked by SetDown once
                // they are built.
                MarkPlaced(run.Kind, spot, "unexplored");
                Plugin.Log.LogInfo("New places in old worlds: " + run.Location.m_prefabName + " was chosen at " + Where(spot) + " in land nobody has walked yet. The game builds it when someone first comes near, exactly like a place in a new world.");
                if (run.Here)
                {
                    Tell(run.Asker, Coded("places_here_registered", run.Kind.Label, Whole(spot.x), Whole(spot.z)));
                }
            }
            else
            {
                Waiting.Add(new Pick { Kind = run.Kind, Location = run.Location, Spot = spot, Zone = zone, Here = run.Here, Asker = run.Asker });
                run.Waiting++;
                // The distance in the log is the same one PlayerNear checks: the radius plus
                // DeferMargin.
                Plugin.Log.LogInfo("New places in old worlds: " + run.Location.m_prefabName + " was chosen at " + Where(spot) + " in explored land with no player building, ward, tombstone or tame near it. It is set down as soon as nobody is within " + Whole(RadiusOf(run.Kind, run.Location) + DeferMargin) + " m of it.");
                if (run.Here)
                {
                    Vector3 nearest = run.Centre;
                    Tell(run.Asker, Coded("places_here_chosen", run.Kind.Label, Whole(spot.x), Whole(spot.z), Whole(Utils.DistanceXZ(nearest, spot)), Whole(RadiusOf(run.Kind, run.Location) + DeferMargin)));
                }
            }
        }

        private static void Finish(Run run)
        {
            // A here run only frees its own key and reports failures. A registered spot was
            // already reported by Choose, and a parked one reports through TryWaiting. A here run
            // never marks its kind done.
            if (run.Here)
            {
                Open.Remove(run.Kind.Id + "@here");
                if (run.Location == null)
                {
                    Tell(run.Asker, Coded("places_missing_location", run.Kind.Label, run.Kind.Location));
                }
                else if (run.Chosen == 0)
                {
                    Tell(run.Asker, Coded("places_here_refused", run.Kind.Label, Whole(HereMost), Sum(run, "water"), Sum(run, "steep", "height"), Sum(run, "biome"), Sum(run, "places", "taken", "similar"), Sum(run, "pieces", "ward", "tombstone", "tame", "items"), Sum(run, "terrain")));
                    Plugin.Log.LogInfo("New places in old worlds: no safe spot for " + run.Kind.Location + " within " + Whole(HereMost) + " m of " + Where(run.Centre) + " after " + run.Tries + " tries (" + Reasons(run) + "). Nothing was placed.");
                }

                return;
            }

            // Removed from Open without being marked done, so the kind is tried again the next
            // time the world loads.
            if (run.Location == null)
            {
                Open.Remove(run.Kind.Id);
                if (KindOn(run.Kind))
                {
                    Plugin.Log.LogWarning("New places in old worlds: " + run.Kind.Location + " is not registered this session, so it is skipped and looked at again next time the world loads.");
                }

                Tell(run.Asker, Coded("places_missing_location", run.Kind.Label, run.Kind.Location));
                return;
            }

            // Spots the run could not fit within its budget, never negative.
            int unfitted = Math.Max(0, run.Missing - run.Chosen);
            Plugin.Log.LogInfo("New places in old worlds: " + run.Location.m_prefabName + " wants " + run.Wanted + ", had " + run.Standing + " standing (" + run.Built + " built, " + run.Unwalked + " waiting in land nobody has walked), " + run.Drowned + " under water and " + run.Stuck + " stuck in explored land. " + run.Chosen + " new spot(s) chosen: " + run.Registered + " in land nobody has walked, " + (run.Chosen - run.Registered) + " in explored land" + (run.Nudged > 0 ? ", " + run.Nudged + " of them found by looking around a spot that was turned down" : "") + (unfitted > 0 ? ", and " + unfitted + " could not be fitted after " + run.Tries + " tries (" + Reasons(run) + ")" : "") + ".");
            Tell(run.Asker, Coded("places_run_done", run.Kind.Label, run.Wanted, run.Standing, run.Chosen, run.Registered, run.Chosen - run.Registered, unfitted));
            if (unfitted > 0)
            {
                // The reason tallies are grouped as slope, spacing, water, land rules and
                // player-made objects, and VillageFitMath.Split divides the unfitted count among
                // those groups.
                int[] groups = VillageFitMath.Split(unfitted, Sum(run, "steep", "height"), Sum(run, "places", "taken", "similar"), Sum(run, "water", "lava"), Sum(run, "biome", "tier", "explored", "reach"), Sum(run, "pieces", "ward", "tombstone", "tame", "items", "terrain"));
                Tell(run.Asker, Coded("places_run_why", run.Kind.Label, unfitted, groups[0], groups[1], groups[2], groups[3], groups[4]));
            }

            // Marks the kind done now when nothing of it is parked. Otherwise the last pick to go
            // does this through Drop or TryWaiting.
            Settle(run.Kind);
        }

        /// <summary>When a kind has nothing left waiting and its run has ended, it is marked done.</summary>
        private static void Settle(Kind kind)
        {
            // A kind is marked done only when no ordinary pick of it waits, it is not the run
            // being stepped, and its run is still in Open. Drop and TryWaiting call this again
            // after each pick leaves, so the last one to go marks the kind done.
            foreach (Pick pick in Waiting)
            {
                if (pick.Kind == kind && !pick.Here)
                {
                    return;
                }
            }

            if (_run != null && _run.Kind == kind && !_run.Here)
            {
                return;
            }

            // Without an open entry, for example after switching the feature off emptied Open,
            // nothing is marked.
            if (!Open.TryGetValue(kind.Id, out Run finished))
            {
                return;
            }

            Open.Remove(kind.Id);
            MarkDone(kind, finished);
        }

        /// <summary>How many of the refused spots of one group there were, across the reasons that group is made of.</summary>
        private static int Sum(Run run, params string[] keys)
        {
            int total = 0;
            foreach (string key in keys)
            {
                if (run.Why != null && run.Why.TryGetValue(key, out int count))
                {
                    total += count;
                }
            }

            return total;
        }

        // Most common reasons first, so the line in the console reads the way the problem does.
        private static string Reasons(Run run)
        {
            if (run.Why == null || run.Why.Count == 0)
            {
                return "none tried";
            }

            // The top five reasons by count, each written as key and count. Reasons with equal
            // counts can come out in either order.
            List<KeyValuePair<string, int>> tried = new List<KeyValuePair<string, int>>(run.Why);
            tried.Sort((a, b) => b.Value.CompareTo(a.Value));
            StringBuilder text = new StringBuilder();
            for (int i = 0; i < tried.Count && i < 5; i++)
            {
                if (text.Length > 0)
                {
                    text.Append(", ");
                }

                text.Append(tried[i].Key).Append(' ').Append(tried[i].Value);
            }

            return text.ToString();
        }

        private static bool PlayerNear(Vector3 spot, float radius)
        {
            // A player within the place's radius plus DeferMargin, as judged by
            // PlaceSpotMath.Within, holds the spot back until a later pass.
            foreach (KeyValuePair<Vector3, float> player in WorldRecovery.Players())
            {
                if (PlaceSpotMath.Within(Utils.DistanceXZ(player.Key, spot), radius, DeferMargin))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Whether the game has the ground of a zone ready to be built on.</summary>
        private static bool GroundReady(Vector2s zone)
        {
            ZoneSystem zones = ZoneSystem.instance;
            // The zone prefab's heightmap supplies the size and scale that HeightmapBuilder is
            // asked about. When anything is missing the answer is false, so the pick keeps
            // waiting.
            Heightmap map = zones.m_zonePrefab != null ? zones.m_zonePrefab.GetComponentInChildren<Heightmap>() : null;
            if (map == null || HeightmapBuilder.instance == null || WorldGenerator.instance == null)
            {
                return false;
            }

            return HeightmapBuilder.instance.IsTerrainReady(ZoneSystem.GetZonePos(zone), map.m_width, map.m_scale, map.IsDistantLod, WorldGenerator.instance);
        }

        private static void TryWaiting()
        {
            if (Waiting.Count == 0)
            {
                return;
            }

            ZoneSystem zones = ZoneSystem.instance;
            // Acts on the first pick it can settle and then returns, which keeps the list indices
            // valid after a removal. Picks near players or on unready ground are skipped for now.
            for (int i = 0; i < Waiting.Count; i++)
            {
                Pick pick = Waiting[i];
                float radius = RadiusOf(pick.Kind, pick.Location);
                // A kind switched off drops its picks one at a time, one per pass.
                if (!KindOn(pick.Kind))
                {
                    Drop(i, "it was switched off");
                    return;
                }

                // An ordinary spot is only safe while its zone is still free. One chosen for land that was
                // explored before the spot was reached keeps its zone, because it is placed at the exact spot
                // and nowhere else.
                if (!pick.Stuck && zones.m_locationInstances.ContainsKey(pick.Zone))
                {
                    Drop(i, "another place took that land first");
                    return;
                }

                if (pick.Stuck)
                {
                    // A stuck pick needs its own instance still present and unbuilt. Otherwise it
                    // is dropped.
                    if (!zones.m_locationInstances.TryGetValue(pick.Zone, out ZoneSystem.LocationInstance standing) || standing.m_placed)
                    {
                        Drop(i, standing.m_location != null ? "it was built meanwhile" : "it left the world's list");
                        return;
                    }
                }
                // Being near a player or waiting for the ground only postpones a pick and is never
                // a reason to drop it.
                if (PlayerNear(pick.Spot, radius) || !GroundReady(pick.Zone))
                {
                    continue;
                }

                // One more look at what is around the spot right now, because someone may have built something
                // on it since it was chosen.
                string gone = Scan(pick.Spot, radius, pick.Kind.Margin);
                if (gone != null)
                {
                    if (pick.Stuck)
                    {
                        // A stuck pick's instance is removed too, because the game would not build
                        // it in land that is already generated.
                        zones.m_locationInstances.Remove(pick.Zone);
                    }
                    Drop(i, "the spot is not safe any more (" + gone + ")");
                    return;
                }

                // Removed before SetDown, so the Settle call that follows no longer counts this
                // pick.
                Waiting.RemoveAt(i);
                SetDown(pick, radius);
                Settle(pick.Kind);
                return;
            }
        }

        private static void Drop(int index, string why)
        {
            // The pick is removed and logged before Settle, so Settle can see that it is gone.
            Pick pick = Waiting[index];
            Waiting.RemoveAt(index);
            Plugin.Log.LogInfo("New places in old worlds: " + pick.Location.m_prefabName + " at " + Where(pick.Spot) + " was let go: " + why + ". Nothing was placed there.");
            if (pick.Here)
            {
                Tell(pick.Asker, Coded("places_here_dropped", pick.Kind.Label, Whole(pick.Spot.x), Whole(pick.Spot.z)));
            }

            Settle(pick.Kind);
        }

        private static void SetDown(Pick pick, float radius)
        {
            ZoneSystem zones = ZoneSystem.instance;
            // Vegetation is cleared over the footprint before the build. If the build then fails,
            // the cleared vegetation stays gone.
            int cleared = pick.Location.m_clearArea ? Clear(pick.Spot, FootOf(pick.Location)) : 0;
            // A stuck pick is already on the world's list. Only a fresh pick is registered here,
            // at its exact spot.
            if (!pick.Stuck)
            {
                _put(zones, pick.Location, pick.Spot, false);
            }

            string failure = PlaceNow(pick.Zone);
            if (failure != null)
            {
                // After a failed build, an unbuilt instance is removed so no unbuilt instance
                // stays behind in land that is already generated.
                if (zones.m_locationInstances.TryGetValue(pick.Zone, out ZoneSystem.LocationInstance leftover) && !leftover.m_placed)
                {
                    zones.m_locationInstances.Remove(pick.Zone);
                }

                Plugin.Log.LogWarning("New places in old worlds: could not set down " + pick.Location.m_prefabName + " at " + Where(pick.Spot) + ": " + failure + ". The land is left as it was" + (cleared > 0 ? " apart from " + cleared + " wild trees, rocks or bushes cleared for it" : "") + ".");
                if (pick.Here)
                {
                    Tell(pick.Asker, Coded("places_here_failed", pick.Kind.Label, Whole(pick.Spot.x), Whole(pick.Spot.z)));
                }

                return;
            }

            MarkPlaced(pick.Kind, pick.Spot, pick.Stuck ? "stuck" : "explored");
            Plugin.Log.LogInfo("New places in old worlds: set down " + pick.Location.m_prefabName + " at " + Where(pick.Spot) + " in explored land. " + cleared + " wild trees, rocks or bushes were cleared from its ground and the game built it the way it builds a place in new land, levelling included. No player building, ward, tombstone or tame was within " + Whole(radius + pick.Kind.Margin) + " m.");
            if (pick.Here)
            {
                Tell(pick.Asker, Coded("places_placed", pick.Kind.Label, Whole(pick.Spot.x), Whole(pick.Spot.z)));
            }
        }

        /// <summary>
        /// Removes the wild vegetation standing on a place's ground before it is built, so no tree or rock is
        /// left floating over it. Only the vegetation types the world generates are removed, found through the
        /// ZDOs around the spot. Anything a player built, or that is deep in a dungeon interior, is left where it is.
        /// </summary>
        private static int Clear(Vector3 spot, float radius)
        {
            // Without a footprint, or when no vegetation types are known, nothing is removed.
            if (radius <= 0f || Vegetation.Count == 0)
            {
                return 0;
            }

            ZdoSweep.Near(ZDOMan.instance, ZoneSystem.GetZone(spot), PlaceSpotMath.Span(radius), Found);
            List<ZDO> removed = new List<ZDO>();
            foreach (ZDO zdo in Found)
            {
                Vector3 at = zdo.GetPosition();
                // Objects above the interior floor, objects that are not generated vegetation, and
                // player-built objects are skipped.
                if (at.y >= InteriorFloor || !Vegetation.Contains(zdo.GetPrefab()) || WorldRecovery.PlayerBuilt(zdo))
                {
                    continue;
                }

                if (Utils.DistanceXZ(at, spot) < radius)
                {
                    removed.Add(zdo);
                }
            }

            Found.Clear();
            // Matches are collected first and destroyed afterwards. Each one takes this session as
            // owner, then is destroyed through its live object, or directly on the ZDO when it is
            // not loaded.
            long session = ZDOMan.GetSessionID();
            foreach (ZDO zdo in removed)
            {
                if (zdo == null || !zdo.IsValid())
                {
                    continue;
                }

                ZNetView view = ZNetScene.instance.FindInstance(zdo);
                zdo.SetOwnerInternal(session);
                if (view != null)
                {
                    ZNetScene.instance.Destroy(view.gameObject);
                }
                else
                {
                    ZDOMan.instance.DestroyZDO(zdo);
                }
            }

            return removed.Count;
        }

        /// <summary>
        /// Builds one registered place the way the game builds it when its zone is generated: a scratch copy of
        /// the zone prefab is laid at the zone, the game's PlaceLocations runs on it, and the scratch objects are
        /// destroyed afterwards. Returns why it failed, or null.
        /// </summary>
        private static string PlaceNow(Vector2s zone)
        {
            ZoneSystem zones = ZoneSystem.instance;
            // Only an unbuilt instance already on the world's list can be built.
            if (!zones.m_locationInstances.TryGetValue(zone, out ZoneSystem.LocationInstance instance))
            {
                return "the place is not in the world's list";
            }

            if (instance.m_placed)
            {
                return "the game had already built it";
            }

            Vector3 center = ZoneSystem.GetZonePos(zone);
            GameObject probe = null;
            List<GameObject> ladders = new List<GameObject>();
            System.Collections.IList ownClear = null;
            try
            {
                // A scratch copy of the zone prefab is placed at the zone centre and handed to
                // PlaceLocations as the parent and heightmap to build against.
                probe = UnityEngine.Object.Instantiate(zones.m_zonePrefab, center, Quaternion.identity);
                Heightmap map = probe.GetComponentInChildren<Heightmap>();
                ownClear = _clearAreas.GetValue(zones) as System.Collections.IList;
                if (ownClear == null)
                {
                    return "the game's clear list was not there";
                }

                // The shared list is emptied before the call, so this build only sees its own
                // clear areas.
                ownClear.Clear();
                // The arguments follow PlaceLocations' parameter order. SpawnMode.Ghost is passed,
                // and whatever the game adds to ladders is destroyed in finally together with the
                // scratch zone.
                _placeLocations.Invoke(zones, new object[] { zone, center, probe.transform, map, ownClear, ZoneSystem.SpawnMode.Ghost, ladders });
            }
            catch (Exception e)
            {
                // Reflection wraps the game's exception, so the inner one is reported when there
                // is one.
                Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                return inner.GetType().Name + ": " + inner.Message;
            }
            finally
            {
                foreach (GameObject ladder in ladders)
                {
                    if (ladder != null)
                    {
                        UnityEngine.Object.Destroy(ladder);
                    }
                }

                ladders.Clear();
                // The game's shared clear list is emptied again so nothing of this build is left in it.
                if (ownClear != null)
                {
                    ownClear.Clear();
                }

                if (probe != null)
                {
                    UnityEngine.Object.Destroy(probe);
                }
            }

            // Success is judged by the instance being marked placed afterwards, not by the call
            // returning without an exception.
            if (!zones.m_locationInstances.TryGetValue(zone, out ZoneSystem.LocationInstance after) || !after.m_placed)
            {
                return "the game did not set the place down";
            }

            return null;
        }

        private static string Where(Vector3 spot)
        {
            // Height is shown above the sea level, taking 30 when there is no zone system. A y of
            // exactly zero, as in sampled spots, prints no height.
            return Whole(spot.x) + ", " + Whole(spot.z) + (spot.y != 0f ? " (ground " + Whole(spot.y - (ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f)) + " m above the sea)" : "");
        }

        private static string Whole(float value)
        {
            return Mathf.RoundToInt(value).ToString(CultureInfo.InvariantCulture);
        }

        private static void LoadMarks()
        {
            Done.Clear();
            _path = null;
            World world = ZNet.World;
            if (world == null || string.IsNullOrEmpty(world.m_name))
            {
                return;
            }

            // One file per world name in the BepInEx config folder. Only lines that begin with
            // done are read back, and placed lines are a record only.
            _path = Path.Combine(Paths.ConfigPath, "cysara-places-" + world.m_name + ".txt");
            try
            {
                if (!File.Exists(_path))
                {
                    return;
                }

                foreach (string line in File.ReadAllLines(_path, Encoding.UTF8))
                {
                    // Fields are split on the pipe. The second field is the kind id, matched
                    // case-insensitively through Done's comparer.
                    string[] fields = line.Split('|');
                    if (fields.Length >= 2 && fields[0] == "done" && fields[1].Length > 0)
                    {
                        Done.Add(fields[1]);
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not read " + _path + ", so every place type is looked at again. Nothing is placed twice: what the world already has is counted first. " + e.Message);
            }
        }

        private static void Write(string line)
        {
            if (_path == null)
            {
                return;
            }

            try
            {
                // Append only, one line per event. A write that fails is logged and otherwise
                // ignored.
                File.AppendAllText(_path, line + Environment.NewLine, Encoding.UTF8);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not write " + _path + ". " + e.Message);
            }
        }

        private static string Stamp()
        {
            // Local time to the minute, written with the invariant culture.
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }

        private static void MarkDone(Kind kind, Run run)
        {
            Done.Add(kind.Id);
            // Line layout: done, id, location, then wanted, standing and chosen counts and a
            // stamp. LoadMarks reads only the first two fields.
            Write("done|" + kind.Id + "|" + kind.Location + "|wanted " + run.Wanted + "|had " + run.Standing + "|chosen " + run.Chosen + "|" + Stamp());
        }

        private static void MarkPlaced(Kind kind, Vector3 spot, string how)
        {
            // Line layout: placed, id, location, rounded x and z, how it got there (unexplored,
            // stuck or explored) and a stamp.
            Write("placed|" + kind.Id + "|" + kind.Location + "|" + Whole(spot.x) + "|" + Whole(spot.z) + "|" + how + "|" + Stamp());
        }

        [HarmonyPatch]
        private static class Patches
        {
            [HarmonyPostfix]
            [HarmonyPatch(typeof(ZNet), "Update")]
            private static void OldPlacesTick()
            {
                // Timing is added in finally, so a tick that throws is still measured.
                long at = Timing.Begin();
                try
                {
                    OldPlaces.Tick();
                }
                finally
                {
                    Timing.Add(OldPlaces.RunTiming, at);
                }
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(ZNet), "Shutdown")]
            private static void ForgetOldPlaces()
            {
                // Leaving a world drops all state, so the next world starts clean.
                OldPlaces.Forget();
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(Game), "Start")]
            private static void RegisterOldPlacesRpcs()
            {
                // Registered at game start, before any world exists, so the RPCs are in place
                // before ZNet.Update starts calling Tick.
                OldPlaces.RegisterRpcs();
            }

            /// <summary>
            /// When the map icon the game picked for one of these kinds is under water, it points at a copy of
            /// the same place that is on dry ground instead.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(ZoneSystem), "GetLocationIcon")]
            private static void PreferDryIcon(ZoneSystem __instance, string name, ref Vector3 pos, ref bool __result)
            {
                try
                {
                    // Only a successful lookup of a kind registered here is changed, and only when
                    // the kind's ground rule counts the chosen icon as under the sea.
                    if (!__result || __instance == null)
                    {
                        return;
                    }

                    Kind kind = OldPlaces.ByLocation(name);
                    float sea = __instance.m_waterLevel;
                    if (kind == null || !PlaceSpotMath.Drowned(kind.Ground, pos.y, sea))
                    {
                        return;
                    }

                    // The first dry icon with the same name replaces the position. When every icon
                    // is drowned, the original position stays.
                    Dictionary<Vector3, string> icons = new Dictionary<Vector3, string>();
                    __instance.GetLocationIcons(icons);
                    foreach (KeyValuePair<Vector3, string> icon in icons)
                    {
                        if (icon.Value == name && !PlaceSpotMath.Drowned(kind.Ground, icon.Key.y, sea))
                        {
                            pos = icon.Key;
                            return;
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
