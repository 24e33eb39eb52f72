/*
 * Runs admin console commands on the server that count, list and take away stored world objects,
 * reset zones, and watch for objects multiplying. A command typed on a client is packed by Command
 * and sent over AskRpc; OnAsk checks the sender and the position and calls Run, and the coded
 * answer lines go back over AnswerRpc, where Decode turns them into text on the reader's side.
 * Destructive verbs first run as a preview through Do and park a Job for the sender, and only
 * Confirm runs that same Job for real, after a save with a backup. The static state (Jobs, Undo,
 * Samples, Alerts, Clearance) lives for one world and Forget clears it. Tick, run on the server's
 * frames, expires jobs, rearms the backup flag and takes the watch samples.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace CysaRa.Content
{
    // Server side world tools, run from the in game console by an admin: counting
    // and moving what is already in the world. The server runs a command itself
    // and a client asks the server for it.
    //
    //   cysara world count    <prefab filter> [near radius] [zone]
    //   cysara world find     <prefab filter> [near radius] [zone]
    //   cysara world remove   <prefab filter> [near radius] [zone] [builds] [nobackup]
    //   cysara world reset    [here | near radius] [zone] [builds] [force]
    //   cysara world places   <near radius> [<prefab filter>]
    //   cysara world watch
    //   cysara world fix      <alert id> [all] [builds]
    //   cysara world confirm | cancel | undo
    //
    // A prefab filter matches the whole prefab name, case insensitive; a "*" at the
    // end matches a beginning, at the start an end, at both ends anything that
    // contains it. The default radius is 32 metres (128 for find), at most 2000.
    //
    // The player, zone controllers, terrain edits, location markers and tombstones
    // are never touched. What players built or own stays unless you say builds.
    //
    // remove, reset, places and fix first show what they would do and wait up to
    // two minutes for "cysara world confirm". Confirm saves the world first,
    // asking the game to keep a backup, unless nobackup is given, and stops when
    // the save does not work. At most 50000 objects are removed in one command,
    // and "cysara world undo" puts the last removal back while the world is
    // still running.
    //
    // reset takes away what is in a zone and lets the game make the zone again. It
    // refuses more than 49 zones at once. Without "builds" it keeps what players
    // own and the place in the zone, and for 30 minutes takes away again what the
    // game puts back on top of the kept place or the kept pieces.
    //
    // watch counts what is in the zones around each player every 10 seconds and
    // tells the admins when one thing gains more than the limit (300 by default)
    // in a zone within a minute; the same thing in the same zone is not reported
    // again for five minutes. "fix" takes away what multiplied.
    internal static class WorldTools
    {
        /// <summary>
        /// Synced master switch for the tools; it is read only through On, so a setting that was
        /// never assigned counts as off.
        /// </summary>
        internal static Synced<bool> Enabled;
        /// <summary>
        /// Synced switch for the watch; when it is on but Enabled is off, Allowed still lets the
        /// watch-related verbs through.
        /// </summary>
        internal static Synced<bool> Watch;
        /// <summary>
        /// Synced alert limit; it is always read through LimitValue, which supplies 300 when the
        /// setting is unassigned and clamps the value.
        /// </summary>
        internal static Synced<int> Limit;

        internal static bool On { get { return Enabled != null && Enabled.Value; } }
        internal static bool WatchOn { get { return Watch != null && Watch.Value; } }
        /// <summary>
        /// Objects kept from the most recent confirmed removal; a new removal, an undo or Forget
        /// empties the list.
        /// </summary>
        internal static int UndoCount { get { return Undo.Count; } }

        /// <summary>
        /// Names of the three routed calls. RegisterRpcs binds them to OnAsk, OnAnswer and OnAlert,
        /// so server and client must use the same strings.
        /// </summary>
        internal const string AskRpc = "CysaRa_WorldToolsAsk";
        internal const string AnswerRpc = "CysaRa_WorldToolsAnswer";
        internal const string AlertRpc = "CysaRa_WorldToolsAlert";
        /// <summary>
        /// How a removal treats an object: Guarded is never taken, Owned only when "builds" is
        /// given, and Free whenever it matches.
        /// </summary>
        internal enum Kind { Free, Owned, Guarded }

        // What the last run matched and did.
        internal sealed class Outcome
        {
            /// <summary>
            /// Matched is what the verb found or would touch. Run parks a confirm job only when it
            /// is above zero after a preview, and Finish sets it back to zero when a removal is too
            /// big.
            /// </summary>
            public int Matched;
            public int Done;
            public int Owned;
            public int Guarded;
            public int Zones;
            /// <summary>
            /// Zones a reset passed over because a protected place stood there and "force" was not
            /// given.
            /// </summary>
            public int Skipped;
            /// <summary>
            /// True when the run only showed what would happen.
            /// </summary>
            public bool Preview;
            public string Verb = "";
        }

        /// <summary>
        /// Replaced by Run at the start of each command that passes its checks, so counters such as
        /// Guarded and Owned, which helpers only add to, start from zero each time.
        /// </summary>
        internal static Outcome Last = new Outcome();

        /// <summary>
        /// Decode translates a message only when it starts with this, so every key that crosses the
        /// wire must begin with it; argument parts that start with it are translated too.
        /// </summary>
        internal const string Prefix = "worldtools_";
        /// <summary>
        /// Separator splits a line into its key and its top-level arguments, and Inner splits a
        /// nested part. Because the two characters differ, a part built by Part passes whole
        /// through the outer split. An argument that contains either character is split at it.
        /// </summary>
        private const char Separator = '\u001F';
        private const char Inner = '\u001E';

        internal const float DefaultRadius = 32f;
        internal const float MostRadius = 2000f;
        internal const int MostZones = 49;
        internal const int MostTouched = 50000;
        internal const int MostShown = 15;
        internal const float ConfirmSeconds = 120f;
        /// <summary>
        /// Height above which an object counts as a place's interior, in both Reset and AfterSpawn.
        /// </summary>
        internal const float InteriorFloor = 4000f;
        /// <summary>
        /// Both the size of a Cell and how far from a kept piece, on each flat axis, regrowth is
        /// taken away.
        /// </summary>
        internal const float PieceClearance = 3f;
        /// <summary>
        /// How long after a reset AfterSpawn still acts on a zone: 1800 seconds, the 30 minutes.
        /// </summary>
        private const float ClearanceSeconds = 1800f;

        /// <summary>
        /// With Zone true the area is exactly the zone ZoneId; otherwise it is every object within
        /// Radius of From, measured flat, found through ZonesOf and Collect.
        /// </summary>
        internal sealed class Area
        {
            public bool Zone;
            public Vector2s ZoneId;
            public Vector3 From;
            public float Radius;
        }

        /// <summary>
        /// A waiting destructive command, parked per sender by Run and replayed by Confirm with the
        /// same words and position. At is realtimeSinceStartup; Confirm refuses the job after
        /// ConfirmSeconds and Tick drops it after twice that.
        /// </summary>
        private sealed class Job
        {
            public string Verb;
            public string[] Words;
            public Vector3 From;
            public float At;
        }

        /// <summary>
        /// Serialized copy of a removed object, which RestoreUndo recreates at Position with
        /// Prefab.
        /// </summary>
        private sealed class Kept
        {
            public int Prefab;
            public Vector3 Position;
            public byte[] Data;
        }

        /// <summary>
        /// Stable hashes of these prefab names, compared with ZDO.GetPrefab to spare players, zone
        /// controllers, terrain edits and location markers.
        /// </summary>
        private static readonly int PlayerHash = "Player".GetStableHashCode();
        private static readonly int ZoneCtrlHash = "_ZoneCtrl".GetStableHashCode();
        private static readonly int TerrainHash = "_TerrainCompiler".GetStableHashCode();
        private static readonly int MarkerHash = "LocationProxy".GetStableHashCode();
        /// <summary>
        /// Keyed by the sender's id, so each sender has at most one waiting job and a new preview
        /// replaces the old one.
        /// </summary>
        private static readonly Dictionary<long, Job> Jobs = new Dictionary<long, Job>();
        /// <summary>
        /// Holds only the last confirmed removal. Finish empties it before each new removal, and
        /// Reset stores nothing here.
        /// </summary>
        private static readonly List<Kept> Undo = new List<Kept>();
        private static string _undoWhat = "";
        /// <summary>
        /// Set by Backup once a save has started, so that RearmBackup sets the backup flag again
        /// after that save ends.
        /// </summary>
        private static bool _rearm;

        /// <summary>
        /// Reads the game's private set of generated zones through an accessor that is looked up
        /// once; a failed lookup is cached too and not tried again. The set returned is the live
        /// one, so removing a zone from it in Reset is what makes the game build that zone again.
        /// Null means the field, the zone system or the read is unavailable, and Reset then
        /// refuses.
        /// </summary>
        internal static HashSet<Vector2s> Generated()
        {
            if (!_lookedUp)
            {
                _lookedUp = true;
                _generated = SafeAccess.FieldRef<ZoneSystem, HashSet<Vector2s>>("m_generatedZones");
            }
            if (_generated == null || ZoneSystem.instance == null)
            {
                return null;
            }
            try
            {
                return _generated(ZoneSystem.instance);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static HarmonyLib.AccessTools.FieldRef<ZoneSystem, HashSet<Vector2s>> _generated;
        private static bool _lookedUp;

        /// <summary>
        /// Counts the saves that Backup started.
        /// </summary>
        internal static int BackupsAsked;

        // Between a word and its arguments, used only for words sent from the
        // server to a client, which may be running a different language.
        internal static string Coded(string key, params object[] args)
        {
            var sb = new System.Text.StringBuilder(key);
            foreach (var a in args)
            {
                sb.Append(Separator).Append(Convert.ToString(a, CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        // Part of a word, sent inside another so that the reader picks the number
        // form itself.
        internal static string Part(string key, params object[] args)
        {
            var sb = new System.Text.StringBuilder(key);
            foreach (var a in args)
            {
                sb.Append(Inner).Append(Convert.ToString(a, CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        // A line that was sent before is looked up where it is read.
        internal static string Decode(string message, bool english)
        {
            if (message == null)
            {
                return "";
            }
            if (message.StartsWith("recovery_", StringComparison.Ordinal))
            {
                return WorldRecovery.Decode(message, english);
            }
            if (!message.StartsWith(Prefix, StringComparison.Ordinal))
            {
                return message;
            }
            string[] bits = message.Split(Separator);
            object[] args = new object[bits.Length - 1];
            for (int i = 1; i < bits.Length; i++)
            {
                args[i - 1] = bits[i].StartsWith(Prefix, StringComparison.Ordinal) ? DecodePart(bits[i], english) : bits[i];
            }
            return english ? Loc.En(bits[0], args) : Loc.T(bits[0], args);
        }

        /// <summary>
        /// Parts go only one level deep: their arguments stay plain strings and are not decoded
        /// further.
        /// </summary>
        private static string DecodePart(string part, bool english)
        {
            string[] bits = part.Split(Inner);
            object[] args = new object[bits.Length - 1];
            Array.Copy(bits, 1, args, 0, args.Length);
            return english ? Loc.En(bits[0], args) : Loc.T(bits[0], args);
        }

        /// <summary>
        /// Mathf.RoundToInt rounds a half to the even number, so 2.5 becomes "2" and 3.5 becomes
        /// "4"; the text uses the invariant culture.
        /// </summary>
        internal static string Whole(float value)
        {
            return Mathf.RoundToInt(value).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A hash the scene does not know becomes "#" followed by its number, and a name filter
        /// then compares that like any other name.
        /// </summary>
        internal static string NameOf(int prefab)
        {
            var obj = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            return obj != null ? obj.name : "#" + prefab.ToString(CultureInfo.InvariantCulture);
        }

        // A filter matches the whole name, or a beginning or end, in any case. An
        // empty filter and a lone star both match everything.
        internal static bool Matches(string filter, string name)
        {
            if (string.IsNullOrEmpty(filter) || filter == "*")
            {
                return true;
            }
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            bool ends = filter.EndsWith("*", StringComparison.Ordinal);
            bool begins = filter.StartsWith("*", StringComparison.Ordinal);
            string core = filter.Trim('*');
            if (core.Length == 0)
            {
                return true;
            }
            if (begins && ends)
            {
                return name.IndexOf(core, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            if (ends)
            {
                return name.StartsWith(core, StringComparison.OrdinalIgnoreCase);
            }
            if (begins)
            {
                return name.EndsWith(core, StringComparison.OrdinalIgnoreCase);
            }
            return string.Equals(name, core, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The prefabs no verb may take: players, zone controllers, terrain edits, location markers
        /// and tombstones.
        /// </summary>
        internal static bool Guarded(int prefab)
        {
            return prefab == PlayerHash || prefab == ZoneCtrlHash || prefab == TerrainHash || prefab == MarkerHash ||
                   WorldRecovery.IsTombstone(prefab);
        }

        /// <summary>
        /// Guarded is checked before ownership, so a guarded prefab is never reported as Owned, and
        /// a null ZDO is Guarded so that callers skip it. Owned means built by a player or tied to
        /// one through WorldRecovery.PlayerThing.
        /// </summary>
        internal static Kind KindOf(ZDO zdo)
        {
            if (zdo == null)
            {
                return Kind.Guarded;
            }
            if (Guarded(zdo.GetPrefab()))
            {
                return Kind.Guarded;
            }
            if (WorldRecovery.PlayerBuilt(zdo) || WorldRecovery.PlayerThing(zdo) != null)
            {
                return Kind.Owned;
            }
            return Kind.Free;
        }

        // The objects the server holds for one zone, without waking any of them.
        internal static List<ZDO> InZone(Vector2s zone)
        {
            var list = new List<ZDO>();
            // With no ZDOMan the list is empty rather than null, so callers can still loop over
            // it.
            if (ZDOMan.instance == null)
            {
                return list;
            }
            var found = new List<ZDO>();
            // The search covers the zone's own sector. The position check below drops anything it
            // returns whose position lies in another zone, so no object appears in two zones'
            // lists.
            ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(0, 0, false), found, null);
            foreach (var zdo in found)
            {
                if (zdo != null && zdo.IsValid() && ZoneSystem.GetZone(zdo.GetPosition()) == zone)
                {
                    list.Add(zdo);
                }
            }
            return list;
        }

        // Every zone the area reaches, from the one it starts in.
        internal static List<Vector2s> ZonesOf(Area area)
        {
            var list = new List<Vector2s>();
            if (area.Zone)
            {
                list.Add(area.ZoneId);
                return list;
            }
            var start = ZoneSystem.GetZone(area.From);
            // Each zone is taken as a 64 metre square around GetZonePos. span covers the radius
            // plus one zone; with the default 32 metre radius it is 2, a 5 by 5 block of
            // candidates.
            int span = Mathf.CeilToInt(area.Radius / 64f) + 1;
            for (int dx = -span; dx <= span; dx++)
            {
                for (int dz = -span; dz <= span; dz++)
                {
                    var candidate = new Vector2s(start.x + dx, start.y + dz);
                    var center = ZoneSystem.GetZonePos(candidate);
                    // px and pz are the distances from From to the nearest edge of the candidate's
                    // square, zero inside it. Standing at a zone centre with radius 32, a side
                    // neighbour gives px 32 and pz 0, and 1024 <= 1024 takes it in; a diagonal
                    // gives 2048 and is left out, which leaves five zones.
                    float px = Mathf.Max(Mathf.Abs(area.From.x - center.x) - 32f, 0f);
                    float pz = Mathf.Max(Mathf.Abs(area.From.z - center.z) - 32f, 0f);
                    if (px * px + pz * pz <= area.Radius * area.Radius)
                    {
                        list.Add(candidate);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// A zone area keeps every object in the zone; a radius area keeps only those within Radius
        /// of From, measured flat. Since InZone lists each object under one zone only, no object is
        /// collected twice.
        /// </summary>
        internal static List<ZDO> Collect(Area area)
        {
            var list = new List<ZDO>();
            foreach (var zone in ZonesOf(area))
            {
                foreach (var zdo in InZone(zone))
                {
                    if (!area.Zone && WorldRecovery.FlatDistance(zdo.GetPosition(), area.From) > area.Radius)
                    {
                        continue;
                    }
                    list.Add(zdo);
                }
            }
            return list;
        }

        /// <summary>
        /// Built with Part, so it can sit inside a coded line and the reader renders it in their
        /// own language.
        /// </summary>
        internal static string AreaText(Area area)
        {
            return area.Zone ? Part("worldtools_area_zone", area.ZoneId.x, area.ZoneId.y) : Part("worldtools_area_radius", Whole(area.Radius));
        }

        /// <summary>
        /// With a loaded instance the object goes through ZNetScene.Destroy; without one,
        /// ZDOMan.DestroyZDO removes the stored object directly. Null or invalid ZDOs, and a
        /// missing ZDOMan, are ignored.
        /// </summary>
        internal static void Destroy(ZDO zdo)
        {
            if (zdo == null || !zdo.IsValid() || ZDOMan.instance == null)
            {
                return;
            }
            var view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
            // The server takes the object over so that it may destroy it.
            zdo.SetOwnerInternal(ZDOMan.GetSessionID());
            if (view != null)
            {
                ZNetScene.instance.Destroy(view.gameObject);
            }
            else
            {
                ZDOMan.instance.DestroyZDO(zdo);
            }
        }

        /// <summary>
        /// A copy that fails to serialize is logged and skipped; Finish still destroys the object,
        /// which then cannot be put back.
        /// </summary>
        private static void Keep(ZDO zdo)
        {
            try
            {
                var pkg = new ZPackage();
                zdo.Serialize(pkg);
                Undo.Add(new Kept { Prefab = zdo.GetPrefab(), Position = zdo.GetPosition(), Data = pkg.GetArray() });
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("World tools could not keep an undo copy of a " + NameOf(zdo.GetPrefab()) + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Each copy becomes a new ZDO at the kept position and prefab and then takes on the kept
        /// data. The list is emptied even when some copies failed, so a second undo finds nothing;
        /// the return value counts only the objects put back.
        /// </summary>
        internal static int RestoreUndo()
        {
            int done = 0;
            if (ZDOMan.instance == null)
            {
                return 0;
            }
            foreach (var kept in Undo)
            {
                try
                {
                    var zdo = ZDOMan.instance.CreateNewZDO(kept.Position, kept.Prefab);
                    zdo.Deserialize(new ZPackage(kept.Data));
                    done++;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("World tools could not put a " + NameOf(kept.Prefab) + " back: " + ex.Message);
                }
            }
            Undo.Clear();
            return done;
        }

        /// <summary>
        /// With Enabled on, every verb is allowed; with only the watch on, just watch, fix,
        /// confirm, cancel and undo are. Confirm asks again for the parked verb, so switching the
        /// tools off between preview and confirm stops the job.
        /// </summary>
        internal static bool Allowed(string verb)
        {
            return On || (WatchOn && (verb == "watch" || verb == "fix" || verb == "confirm" || verb == "cancel" || verb == "undo"));
        }

        /// <summary>
        /// The verbs whose first run is a preview and whose second needs confirm; they are the ones
        /// Do dispatches.
        /// </summary>
        internal static bool Destructive(string verb)
        {
            return verb == "remove" || verb == "reset" || verb == "places" || verb == "fix";
        }

        /// <summary>
        /// True when the word appears anywhere among the words, in any case.
        /// </summary>
        internal static bool Has(string[] words, string word)
        {
            return words.Any(w => string.Equals(w, word, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Takes the first word that parses as a positive number and clamps it to 1 through
        /// MostRadius: "5000" gives 2000, "0.5" gives 1, and "-3" or "0" are passed over. With no
        /// such word the fallback comes back, and a fallback of 0 lets a caller see that no number
        /// was given.
        /// </summary>
        internal static float RadiusIn(string[] words, float fallback)
        {
            foreach (var word in words)
            {
                float value;
                if (float.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value > 0f)
                {
                    return Mathf.Clamp(value, 1f, MostRadius);
                }
            }
            return fallback;
        }

        /// <summary>
        /// Takes the first word that is neither a flag nor a number, so word order matters: in
        /// "Beech* near 50" the filter is "Beech*", and later words are not considered. Returns
        /// null when every word is a flag or a number.
        /// </summary>
        internal static string FilterIn(string[] words)
        {
            foreach (string word in words)
            {
                if (Flags.Any(f => string.Equals(f, word, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
                float ignored;
                if (float.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out ignored))
                {
                    continue;
                }
                return word;
            }
            return null;
        }

        /// <summary>
        /// Words FilterIn never takes as a filter.
        /// </summary>
        private static readonly string[] Flags = { "zone", "builds", "force", "nobackup", "all", "here" };
        /// <summary>
        /// Verbs that both Command and Run accept; anything else gets the usage line.
        /// </summary>
        internal static readonly string[] VerbNames = { "count", "find", "remove", "reset", "places", "watch", "fix", "confirm", "cancel", "undo" };

        /// <summary>
        /// ZoneId is always the sender's own zone. RadiusIn never returns less than 1 from a word,
        /// so a radius of 0 only comes from a fallback of 0, and that turns the area into the
        /// sender's zone.
        /// </summary>
        internal static Area AreaIn(string[] words, Vector3 from, float fallback)
        {
            var area = new Area { From = from, Radius = RadiusIn(words, fallback), ZoneId = ZoneSystem.GetZone(from) };
            area.Zone = Has(words, "zone") || Has(words, "here") || area.Radius <= 0f;
            return area;
        }

        // Returned lines are answers to one command, sent back to whoever gave it.
        internal static List<string> Run(long sender, string verb, string[] words, Vector3 from)
        {
            var lines = new List<string>();
            verb = (verb ?? "").ToLowerInvariant();
            words = words ?? new string[0];

            // The checks run in order: a loaded world, a known verb, then Allowed. Last is
            // replaced only after all three, so a refused command leaves the previous outcome as
            // it was.
            if (ZNet.instance == null || ZDOMan.instance == null || ZoneSystem.instance == null || ZNetScene.instance == null)
            {
                lines.Add(Coded("worldtools_no_world"));
                return lines;
            }
            if (!VerbNames.Contains(verb))
            {
                lines.Add(Coded("worldtools_usage"));
                return lines;
            }
            if (!Allowed(verb))
            {
                lines.Add(Coded("worldtools_off"));
                return lines;
            }

            // A new Outcome, carrying the verb, for every command that gets this far.
            Last = new Outcome { Verb = verb };
            switch (verb)
            {
                case "count":
                    return Count(words, from);
                case "find":
                    return Find(words, from);
                case "watch":
                    return WatchReport();
                case "cancel":
                {
                    // Cancel drops only this sender's job.
                    bool had = Jobs.Remove(sender);
                    lines.Add(Coded(had ? "worldtools_cancelled" : "worldtools_nothing_waiting"));
                    return lines;
                }
                case "undo":
                {
                    if (Undo.Count == 0)
                    {
                        lines.Add(Coded("worldtools_undo_none"));
                        return lines;
                    }
                    // The description is read before RestoreUndo, and the message reports how many
                    // objects came back, which can be fewer than were kept.
                    string what = _undoWhat;
                    int put = RestoreUndo();
                    Last.Done = put;
                    Plugin.Log.LogInfo("World tools put back " + put + " object(s) from the last removal (" + what + ").");
                    lines.Add(Coded("worldtools_undo_done", put, what));
                    return lines;
                }
                case "confirm":
                    return Confirm(sender);
                default:
                {
                    // A destructive verb runs first as a preview. If anything matched, the job is
                    // parked with the sender's words, position and the time, replacing any earlier
                    // one.
                    var job = new Job { Verb = verb, Words = words, From = from, At = Time.realtimeSinceStartup };
                    lines.AddRange(Do(job, false));
                    if (Last.Matched > 0)
                    {
                        Jobs[sender] = job;
                        // The hint tells how long the job waits, 120 seconds, and has its own
                        // wording when no backup will be made.
                        lines.Add(Coded(Has(words, "nobackup") ? "worldtools_confirm_hint_nobackup" : "worldtools_confirm_hint", (int)ConfirmSeconds));
                    }
                    return lines;
                }
            }
        }

        // The second step. The world is saved first so that a mistake can be put
        // back with the game's own backup when the save still works; if it does
        // not, the change stops rather than going ahead unrecoverable.
        private static List<string> Confirm(long sender)
        {
            var lines = new List<string>();
            Job job;
            if (!Jobs.TryGetValue(sender, out job))
            {
                lines.Add(Coded("worldtools_nothing_waiting"));
                return lines;
            }
            // The job is removed before any check, so a confirm that is late, refused or stopped
            // cannot be repeated; the admin must preview again.
            Jobs.Remove(sender);
            if (Time.realtimeSinceStartup - job.At > ConfirmSeconds)
            {
                lines.Add(Coded("worldtools_too_late", (int)ConfirmSeconds));
                return lines;
            }
            // The settings may have changed since the preview.
            if (!Allowed(job.Verb))
            {
                lines.Add(Coded("worldtools_off"));
                return lines;
            }
            if (!Has(job.Words, "nobackup"))
            {
                // The backup line is shown either way. Success is recognised by the coded key at
                // its start, so Backup's success key and this test must stay the same.
                string backup = Backup();
                lines.Add(backup);
                if (!backup.StartsWith("worldtools_backup_done", StringComparison.Ordinal))
                {
                    lines.Add(Coded("worldtools_backup_stop"));
                    return lines;
                }
            }
            // Do runs the parked words and position again, so it acts on what is there now, which
            // may differ from the preview.
            lines.AddRange(Do(job, true));
            return lines;
        }

        // Asks the server to save the world, telling the game to copy the save
        // aside first. It fails when saving is turned off or the game skips the
        // save.
        internal static string Backup()
        {
            var net = ZNet.instance;
            var world = ZNet.World;
            if (net == null || !net.IsServer() || world == null)
            {
                return Coded("worldtools_backup_failed", "no world");
            }
            try
            {
                if (SaveSystem.HasSessionFlag(SaveSystemSessionFlags.FilesystemDisabled))
                {
                    return Coded("worldtools_backup_failed", "saving is turned off for this world");
                }
                // The flag asks the game to copy the existing save aside before writing. IsSaving,
                // read right after Save, tells whether the save really started: when it did not,
                // the flag is cleared here, and when it did, _rearm lets RearmBackup set the flag
                // again after the save ends.
                world.m_createBackupBeforeSaving = true;
                net.Save(false, false, false);
                if (!net.IsSaving())
                {
                    world.m_createBackupBeforeSaving = false;
                    return Coded("worldtools_backup_failed", "the game skipped the save");
                }
                _rearm = true;
                BackupsAsked++;
                Plugin.Log.LogInfo("World tools saved the world before changing it, and the game keeps a backup of the save before that. The save after this change keeps a second backup of the world as it was right before.");
                return Coded("worldtools_backup_done", world.m_name);
            }
            catch (Exception ex)
            {
                return Coded("worldtools_backup_failed", ex.Message);
            }
        }

        // Once the save is over, the backup flag is set again for the next save.
        internal static void RearmBackup()
        {
            // Called from every Tick; it waits while the save is still running and acts once for
            // each Backup.
            if (!_rearm || ZNet.instance == null || ZNet.instance.IsSaving() || ZNet.World == null)
            {
                return;
            }
            _rearm = false;
            ZNet.World.m_createBackupBeforeSaving = true;
        }

        /// <summary>
        /// Only the four destructive verbs get here; any other verb is answered with the usage
        /// line.
        /// </summary>
        private static List<string> Do(Job job, bool doIt)
        {
            switch (job.Verb)
            {
                case "remove":
                    return Remove(job, doIt);
                case "reset":
                    return Reset(job, doIt);
                case "places":
                    return Places(job, doIt);
                case "fix":
                    return Fix(job, doIt);
            }
            return new List<string> { Coded("worldtools_usage") };
        }

        // How many of each thing are in range, broken down, most plentiful first.
        private static List<string> Count(string[] words, Vector3 from)
        {
            var lines = new List<string>();
            var area = AreaIn(words, from, DefaultRadius);
            string filter = FilterIn(words);
            var counts = new Dictionary<int, int>();
            var built = new Dictionary<int, int>();
            int matched = 0;
            int owned = 0;
            foreach (var zdo in Collect(area))
            {
                int prefab = zdo.GetPrefab();
                // Players are left out but other guarded prefabs are counted. The owned figure
                // counts only player-built pieces, not things tied to a player.
                if (prefab == PlayerHash || !Matches(filter, NameOf(prefab)))
                {
                    continue;
                }
                matched++;
                int n;
                // Keeps totals per prefab, with a second map for the built share of each.
                counts[prefab] = counts.TryGetValue(prefab, out n) ? n + 1 : 1;
                if (WorldRecovery.PlayerBuilt(zdo))
                {
                    owned++;
                    int o;
                    built[prefab] = built.TryGetValue(prefab, out o) ? o + 1 : 1;
                }
            }
            Last.Matched = matched;
            Last.Owned = owned;
            Last.Zones = ZonesOf(area).Count;
            if (matched == 0)
            {
                lines.Add(Coded("worldtools_count_none", AreaText(area)));
                return lines;
            }
            lines.Add(Coded("worldtools_count_head", matched, AreaText(area), owned, counts.Count));
            // Shows at most MostShown rows, largest first; 20 prefabs give 15 rows and a line
            // saying 5 more.
            foreach (var kv in counts.OrderByDescending(p => p.Value).Take(MostShown))
            {
                int group;
                int inside = built.TryGetValue(kv.Key, out group) ? group : 0;
                lines.Add(inside > 0 ? Coded("worldtools_count_row_built", NameOf(kv.Key), kv.Value, inside) : Coded("worldtools_count_row", NameOf(kv.Key), kv.Value));
            }
            if (counts.Count > MostShown)
            {
                lines.Add(Coded("worldtools_more", counts.Count - MostShown));
            }
            return lines;
        }

        // Find looks further round the sender by default, nearest first.
        private static List<string> Find(string[] words, Vector3 from)
        {
            var lines = new List<string>();
            string filter = FilterIn(words);
            // Find insists on a filter but, unlike remove, accepts a lone star.
            if (string.IsNullOrEmpty(filter))
            {
                lines.Add(Coded("worldtools_need_prefab", "find"));
                return lines;
            }
            var area = AreaIn(words, from, 128f);
            // Sorted by flat distance from the sender's position, which is also the centre of a
            // radius area.
            var hits = Collect(area).Where(z => z.GetPrefab() != PlayerHash && Matches(filter, NameOf(z.GetPrefab())))
                .OrderBy(z => WorldRecovery.FlatDistance(z.GetPosition(), from)).ToList();
            Last.Matched = hits.Count;
            if (hits.Count == 0)
            {
                lines.Add(Coded("worldtools_find_none", filter, AreaText(area)));
                return lines;
            }
            lines.Add(Coded("worldtools_find_head", hits.Count, filter, AreaText(area)));
            foreach (var zdo in hits.Take(MostShown))
            {
                var pos = zdo.GetPosition();
                string row = KindOf(zdo) == Kind.Owned ? "worldtools_find_row_owned" : "worldtools_find_row";
                // Coordinates are sent as x, z and then height, each rounded by Whole, followed by
                // the distance.
                lines.Add(Coded(row, NameOf(zdo.GetPrefab()), Whole(pos.x), Whole(pos.z), Whole(pos.y), Whole(WorldRecovery.FlatDistance(pos, from))));
            }
            if (hits.Count > MostShown)
            {
                lines.Add(Coded("worldtools_more", hits.Count - MostShown));
            }
            return lines;
        }

        /// <summary>
        /// Refuses to run without a filter or with a lone star. Each match is then sorted into
        /// guarded, owned without "builds", or taken; the skipped ones are counted in Last for the
        /// report, and Finish either previews the removal or carries it out.
        /// </summary>
        private static List<string> Remove(Job job, bool doIt)
        {
            var lines = new List<string>();
            string filter = FilterIn(job.Words);
            if (string.IsNullOrEmpty(filter) || filter == "*")
            {
                lines.Add(Coded("worldtools_need_prefab", "remove"));
                return lines;
            }
            var area = AreaIn(job.Words, job.From, DefaultRadius);
            bool builds = Has(job.Words, "builds");
            var doomed = new List<ZDO>();
            foreach (var zdo in Collect(area))
            {
                if (!Matches(filter, NameOf(zdo.GetPrefab())))
                {
                    continue;
                }
                var kind = KindOf(zdo);
                if (kind == Kind.Guarded)
                {
                    Last.Guarded++;
                    continue;
                }
                if (kind == Kind.Owned && !builds)
                {
                    Last.Owned++;
                    continue;
                }
                doomed.Add(zdo);
            }
            return Finish(lines, doomed, doIt, area, filter, 0);
        }

        // Says what a removal would take away or, when it is done, takes it away
        // and keeps an undo copy of each object.
        private static List<string> Finish(List<string> lines, List<ZDO> doomed, bool doIt, Area area, string what, int keep)
        {
            Last.Matched = doomed.Count;
            Last.Preview = !doIt;
            if (doomed.Count == 0)
            {
                lines.Add(Coded("worldtools_remove_none", what, AreaText(area), Last.Owned, Last.Guarded));
                return lines;
            }
            // More than MostTouched refuses outright and sets Matched to zero, so Run parks no
            // job; with 50001 matches nothing is taken.
            if (doomed.Count > MostTouched)
            {
                lines.Add(Coded("worldtools_too_many", doomed.Count, MostTouched));
                Last.Matched = 0;
                return lines;
            }
            if (!doIt)
            {
                lines.Add(Coded("worldtools_remove_preview", doomed.Count, what, AreaText(area), Last.Owned, Last.Guarded));
                if (keep > 0)
                {
                    lines.Add(Coded("worldtools_fix_keeps", keep));
                }
                return lines;
            }
            // The previous undo copies are dropped here, so only the latest removal can be put
            // back, and only while this world stays loaded.
            Undo.Clear();
            _undoWhat = what;
            foreach (var zdo in doomed)
            {
                // An object gone since it was collected is skipped and not counted.
                if (zdo == null || !zdo.IsValid())
                {
                    continue;
                }
                Keep(zdo);
                Destroy(zdo);
                Last.Done++;
            }
            // The log line and the remembered note use English, whatever language the server runs
            // in.
            Plugin.Log.LogInfo("World tools removed " + Last.Done + " " + what + " " + Decode(Coded("worldtools_log_area", AreaText(area)), true) + ". cysara world undo puts them back while the world runs.");
            WorldRecovery.Remember("world tools removed " + Last.Done + " " + what + " " + Decode(Coded("worldtools_log_area", AreaText(area)), true));
            lines.Add(Coded("worldtools_remove_done", Last.Done, what, AreaText(area)));
            return lines;
        }

        // Hands the area to the place recovery; it needs a radius.
        private static List<string> Places(Job job, bool doIt)
        {
            var lines = new List<string>();
            // A fallback of 0 shows that no number was given; places has no default radius.
            float radius = RadiusIn(job.Words, 0f);
            if (radius <= 0f)
            {
                lines.Add(Coded("worldtools_places_radius"));
                return lines;
            }
            string filter = FilterIn(job.Words);
            // RunAny fills WorldRecovery's counters: AnyFound for places seen, AnyReady for those
            // ready to act on, AnyDone for those acted on. Matched takes AnyReady, so a preview
            // parks a job only when something is ready.
            var report = WorldRecovery.RunAny(doIt, radius, filter, job.From);
            Last.Matched = WorldRecovery.AnyReady;
            Last.Done = WorldRecovery.AnyDone;
            Last.Preview = !doIt;
            if (WorldRecovery.AnyFound == 0)
            {
                lines.Add(Coded("worldtools_places_none", Whole(radius)));
                return lines;
            }
            lines.Add(Coded(doIt ? "worldtools_places_done" : "worldtools_places_preview", WorldRecovery.AnyFound, Whole(radius), doIt ? WorldRecovery.AnyDone : WorldRecovery.AnyReady));
            lines.AddRange(report);
            return lines;
        }

        // World tools keep nothing across a world unload.
        internal static void Forget()
        {
            // Clears the waiting jobs, the undo list, the pending backup rearm, all watch state
            // and the reset clearances.
            Jobs.Clear();
            Undo.Clear();
            _undoWhat = "";
            _rearm = false;
            ForgetWatch();
            Clearance.Clear();
        }

        // The console command: the server runs it itself, a client asks the server.
        internal static List<string> Command(string[] args)
        {
            var lines = new List<string>();
            // args[0] is the command word itself and args[1] the verb. Words are trimmed, empty
            // ones dropped and at most eight kept, the same cap OnAsk reads.
            string verb = args.Length > 1 ? args[1].ToLowerInvariant() : "";
            string[] words = args.Skip(2).Select(w => (w ?? "").Trim()).Where(w => w.Length > 0).Take(8).ToArray();
            if (!VerbNames.Contains(verb))
            {
                lines.Add(Loc.T("worldtools_usage"));
                return lines;
            }
            var net = ZNet.instance;
            if (net == null || ZRoutedRpc.instance == null)
            {
                lines.Add(Loc.T("worldtools_no_world"));
                return lines;
            }
            // The server or host runs the command at once, with its own id and its player's
            // position, or its reference position when it has no player, and decodes the lines for
            // its own language.
            if (net.IsServer())
            {
                Vector3 from = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : net.GetReferencePosition();
                foreach (string line in Run(ZNet.GetUID(), verb, words, from))
                {
                    lines.Add(Decode(line, false));
                }
                return lines;
            }
            var server = net.GetServerPeer();
            if (server == null)
            {
                lines.Add(Loc.T("worldtools_no_world"));
                return lines;
            }
            // The layout is verb, word count, the words, then a position; OnAsk reads it back in
            // exactly that order.
            var package = new ZPackage();
            package.Write(verb);
            package.Write(words.Length);
            foreach (string word in words)
            {
                package.Write(word);
            }
            // Without a local player a zero position is sent, which OnAsk treats as no position,
            // using the server's own reference for the peer instead.
            Vector3 position = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
            package.Write(position);
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, AskRpc, package);
            // Only an acknowledgement; the real answer arrives later through OnAnswer.
            lines.Add(Loc.T("worldtools_asked"));
            return lines;
        }

        // Watching. Every few seconds the server counts what is in the zones
        // around the players, so that an admin hears about something multiplying
        // before players find it. An alert is information; "world fix" is what
        // takes the things away.

        private sealed class Sample
        {
            public float At;
            public Dictionary<int, int> Counts;
            // The newest object id of each creator when the sample was taken.
            public Dictionary<long, uint> Marks;
        }

        // When a zone was last reset or fixed, so that the watch keeps quiet about
        // it for a while.
        internal static readonly Dictionary<Vector2s, float> Recently = new Dictionary<Vector2s, float>();

        // What a reset kept in a zone, so that what the game puts back on top of
        // the kept place or the kept pieces can be taken away again.
        internal sealed class Clear
        {
            /// <summary>
            /// Ids of what the reset spared; AfterSpawn leaves these alone whatever they are.
            /// </summary>
            public HashSet<ZDOID> Kept = new HashSet<ZDOID>();
            /// <summary>
            /// When the location was kept, the circle of PlaceRadius around Place, and anything
            /// above InteriorFloor, are cleared of new growth.
            /// </summary>
            public bool HasPlace;
            public Vector3 Place;
            public float PlaceRadius;
            /// <summary>
            /// Hashed cells around each kept piece, a quick test before the exact comparison with
            /// Pieces.
            /// </summary>
            public HashSet<long> Cells = new HashSet<long>();
            public List<Vector3> Pieces = new List<Vector3>();
            /// <summary>
            /// The realtime after which AfterSpawn no longer clears anything.
            /// </summary>
            public float Until;
        }

        /// <summary>
        /// One entry per reset zone. AfterSpawn removes it on the first call after the zone is made
        /// again, and a later reset of the same zone replaces it.
        /// </summary>
        internal static readonly Dictionary<Vector2s, Clear> Clearance = new Dictionary<Vector2s, Clear>();

        /// <summary>
        /// The samples of each watched zone, oldest first; a zone no longer near any player loses
        /// its samples.
        /// </summary>
        private static readonly Dictionary<Vector2s, List<Sample>> Samples = new Dictionary<Vector2s, List<Sample>>();
        /// <summary>
        /// Keyed "x,y,prefab", holding the time that pair was last reported.
        /// </summary>
        private static readonly Dictionary<string, float> LastTold = new Dictionary<string, float>();
        /// <summary>
        /// Newest first and at most MostAlerts long; older alerts drop off the end.
        /// </summary>
        internal static readonly List<Alert> Alerts = new List<Alert>();
        private static float _nextSample;
        /// <summary>
        /// Alert ids only grow; ForgetWatch does not reset this counter, so ids stay distinct for
        /// the whole session.
        /// </summary>
        private static int _alertId;
        /// <summary>
        /// Set when a sample throws; Tick then stops sampling until ForgetWatch clears it.
        /// </summary>
        private static bool _tickFailed;
        internal static int SamplesTaken;
        internal static int AlertsRaised;
        /// <summary>
        /// Total objects AfterSpawn has taken away.
        /// </summary>
        internal static int ClearedAfterRegrow;

        /// <summary>
        /// Before and Now are the prefab's counts in the earliest and the latest sample. Where is
        /// the first such object found, or else the zone centre, and Near is the player nearest to
        /// that point.
        /// </summary>
        internal sealed class Alert
        {
            public int Id;
            public Vector2s Zone;
            public int Prefab;
            public string Name;
            public int Before;
            public int Now;
            public float PerMinute;
            public Vector3 Where;
            public string Near = "";
            public float At;
            public bool Fixed;
            // The newest object id of each creator in the earlier sample.
            public Dictionary<long, uint> Marks;
        }

        /// <summary>
        /// Makes the watch's starting message appear once each time the watch is switched on.
        /// </summary>
        private static bool _toldOn;

        // Whether the object was already there when the earlier sample was taken.
        internal static bool WasThere(Alert alert, ZDO zdo)
        {
            // An object counts as already there when its creator appears in the earlier sample and
            // its id is no higher than that creator's newest id then. A creator missing from that
            // sample makes the object new, as does a missing alert, mark set or object.
            uint mark;
            return alert != null && alert.Marks != null && zdo != null &&
                   alert.Marks.TryGetValue(zdo.m_uid.UserID, out mark) && zdo.m_uid.ID <= mark;
        }

        internal static int ZonesWatched { get { return Samples.Count; } }

        /// <summary>
        /// Overrides for the timing. PilotEvery and PilotWindow apply when above zero and
        /// PilotQuiet when zero or more, so PilotQuiet's default of -1 means unset and 0 switches
        /// the quiet time off.
        /// </summary>
        internal static float PilotEvery;
        internal static float PilotWindow;
        internal static float PilotQuiet = -1f;
        private static float EverySeconds { get { return PilotEvery > 0f ? PilotEvery : Every; } }
        private static float WindowSeconds { get { return PilotWindow > 0f ? PilotWindow : Window; } }
        private static float QuietSeconds { get { return PilotQuiet >= 0f ? PilotQuiet : QuietAfterNew; } }

        /// <summary>
        /// Called by Forget; the alert id counter is kept.
        /// </summary>
        internal static void ForgetWatch()
        {
            Samples.Clear();
            Recently.Clear();
            LastTold.Clear();
            Alerts.Clear();
            _nextSample = 0f;
            _toldOn = false;
            _tickFailed = false;
        }

        // Runs on the server's own frames. A failure switches the watch off
        // rather than keeping on doing something that might be the wrong thing.
        internal static void Tick()
        {
            var net = ZNet.instance;
            if (net == null || !net.IsServer())
            {
                return;
            }
            // Rearming the backup and expiring old jobs happen even when the watch is off. A job
            // waits up to 240 seconds before it is dropped, though Confirm refuses it after 120.
            RearmBackup();
            if (Jobs.Count > 0)
            {
                float now = Time.realtimeSinceStartup;
                foreach (long peer in Jobs.Where(p => now - p.Value.At > ConfirmSeconds * 2f).Select(p => p.Key).ToList())
                {
                    Jobs.Remove(peer);
                }
            }
            if (!WatchOn)
            {
                // Turning the watch off throws away the history, so when it is turned on again the
                // rate starts from fresh samples and the start message is logged again.
                if (Samples.Count > 0)
                {
                    Samples.Clear();
                }
                _toldOn = false;
                return;
            }
            if (_tickFailed || ZDOMan.instance == null || ZoneSystem.instance == null || ZNetScene.instance == null)
            {
                return;
            }
            float timeNow = Time.realtimeSinceStartup;
            if (timeNow < _nextSample)
            {
                return;
            }
            // The next sample is timed from now, so a late frame delays it rather than causing two
            // samples in a row.
            _nextSample = timeNow + EverySeconds;
            if (!_toldOn)
            {
                _toldOn = true;
                Plugin.Log.LogInfo("Runaway objects watch is on: every " + Whole(EverySeconds) + " seconds it counts what is in the zones around each player and speaks up when one thing gains more than " + LimitValue() + " copies in a zone within a minute.");
            }
            try
            {
                SampleNow(timeNow);
            }
            catch (Exception ex)
            {
                _tickFailed = true;
                Plugin.Log.LogError("Runaway objects watch tripped up and stops until the next world load. Nothing in the world was changed. " + ex);
            }
        }

        internal static int LimitValue()
        {
            // Uses 300 when no setting is present and keeps the result between 10 and 100000.
            return Mathf.Clamp(Limit != null ? Limit.Value : 300, MostAlerts, 100000);
        }

        internal static void SampleNow(float now)
        {
            // Counts each player's own zone and the 24 around it, a 5 by 5 block; a zone near
            // several players is counted once.
            var zones = new HashSet<Vector2s>();
            foreach (var player in WorldRecovery.Players())
            {
                var zone = ZoneSystem.GetZone(player.Key);
                for (int dx = -2; dx <= 2; dx++)
                {
                    for (int dz = -2; dz <= 2; dz++)
                    {
                        zones.Add(new Vector2s(zone.x + dx, zone.y + dz));
                    }
                }
            }
            SamplesTaken++;
            // Once more than 256 zones have a quiet time recorded, the entries older than twice
            // the quiet time are removed.
            if (Recently.Count > 256)
            {
                foreach (var key in Recently.Where(p => now - p.Value > QuietSeconds * 2f).Select(p => p.Key).ToList())
                {
                    Recently.Remove(key);
                }
            }
            foreach (var zone in zones)
            {
                var counts = new Dictionary<int, int>();
                var marks = new Dictionary<long, uint>();
                foreach (var zdo in InZone(zone))
                {
                    int prefab = zdo.GetPrefab();
                    // Players and player-built pieces are not counted, so building does not raise
                    // an alert. Marks keep the highest id seen in the zone for each creator.
                    if (prefab == PlayerHash || WorldRecovery.PlayerBuilt(zdo))
                    {
                        continue;
                    }
                    int n;
                    counts[prefab] = counts.TryGetValue(prefab, out n) ? n + 1 : 1;
                    long user = zdo.m_uid.UserID;
                    uint best;
                    if (!marks.TryGetValue(user, out best) || zdo.m_uid.ID > best)
                    {
                        marks[user] = zdo.m_uid.ID;
                    }
                }
                List<Sample> list;
                if (!Samples.TryGetValue(zone, out list))
                {
                    list = new List<Sample>();
                    Samples[zone] = list;
                }
                list.Add(new Sample { At = now, Counts = counts, Marks = marks });
                // Keeps at least two samples and drops the oldest while the second oldest is
                // already a whole window old, so list[0] is the newest sample at least a window
                // back. Sampling every 10 seconds with a 60 second window, at 70 seconds the
                // sample from 0 goes and the one from 10 starts a 60 second span.
                while (list.Count > Span && now - list[1].At >= WindowSeconds)
                {
                    list.RemoveAt(0);
                }
                Judge(zone, list, now);
            }
            // Zones no player is near any more lose their samples.
            foreach (var gone in Samples.Where(p => !zones.Contains(p.Key)).Select(p => p.Key).ToList())
            {
                Samples.Remove(gone);
            }
        }

        // The fewest samples a zone keeps while dropping the old ones.
        internal const int Span = 2;

        // What the rate is worked out over.
        internal const float Window = 60f;
        // How long the watch keeps quiet about a zone after a reset or a fix.
        internal const float QuietAfterNew = 120f;
        // How often the watch counts the zones' objects.
        internal const float Every = 10f;
        // The same thing in the same zone is reported again only after this long.
        internal const float TellAgain = 300f;
        /// <summary>
        /// The number of alerts kept, and also the floor LimitValue puts under the limit.
        /// </summary>
        internal const int MostAlerts = 10;

        /// <summary>
        /// Compares the first and the last sample of a zone. It waits for two samples, skips zones
        /// still in their quiet time after a reset or fix, and needs a span of at least half the
        /// window, 30 seconds by default, before it judges anything.
        /// </summary>
        private static void Judge(Vector2s zone, List<Sample> list, float now)
        {
            if (list.Count < 2)
            {
                return;
            }
            float just;
            if (Recently.TryGetValue(zone, out just) && now - just < QuietSeconds)
            {
                return;
            }
            var start = list[0];
            var end = list[list.Count - 1];
            float span = end.At - start.At;
            float window = WindowSeconds;
            if (span < window * 0.5f)
            {
                return; // too little has been said about it yet to put a rate on anything
            }
            // Over a span shorter than the window the limit shrinks in proportion.
            float limit = Mathf.Max(Every, LimitValue() * Mathf.Min(1f, span / window));
            // With the default limit of 300 and a 30 second span the limit is 150, and never below
            // 10. Only prefabs present in the latest sample are looked at; one that is new since
            // the start counts from 0.
            foreach (var now2 in end.Counts)
            {
                int was;
                int before = start.Counts.TryGetValue(now2.Key, out was) ? was : 0;
                int gained = now2.Value - before;
                if (gained < limit)
                {
                    continue;
                }
                // One report per zone and prefab within TellAgain, 300 seconds, however many
                // samples stay above the limit.
                string key = zone.x.ToString(CultureInfo.InvariantCulture) + "," + zone.y.ToString(CultureInfo.InvariantCulture) + "," + now2.Key.ToString(CultureInfo.InvariantCulture);
                float last;
                if (LastTold.TryGetValue(key, out last) && now - last < TellAgain)
                {
                    continue;
                }
                LastTold[key] = now;
                // The rate per minute is the gain times 60 over the span, so 400 more in 40
                // seconds gives 600. The start sample's marks go with the alert, so that "fix" can
                // tell old copies from new ones.
                Raise(zone, now2.Key, before, now2.Value, gained * Window / Mathf.Max(span, 1f), now, start.Marks);
            }
        }

        /// <summary>
        /// Records an alert at the front of the list, trims the list to MostAlerts, logs the alert
        /// in English and sends it to every admin.
        /// </summary>
        private static void Raise(Vector2s zone, int prefab, int before, int count, float perMinute, float now, Dictionary<long, uint> marks)
        {
            var where = ZoneSystem.GetZonePos(zone);
            foreach (var zdo in InZone(zone))
            {
                if (zdo.GetPrefab() == prefab)
                {
                    where = zdo.GetPosition();
                    break;
                }
            }
            var alert = new Alert
            {
                Id = ++_alertId,
                Zone = zone,
                Prefab = prefab,
                Name = NameOf(prefab),
                Before = before,
                Now = count,
                PerMinute = perMinute,
                Where = where,
                Near = Nearest(where),
                At = now,
                Marks = marks
            };
            Alerts.Insert(0, alert);
            while (Alerts.Count > MostAlerts)
            {
                Alerts.RemoveAt(Alerts.Count - 1);
            }
            AlertsRaised++;
            Plugin.Log.LogWarning("Runaway objects: " + alert.Name + " is multiplying in zone " + zone.x + ", " + zone.y + " near " + Whole(where.x) + ", " + Whole(where.z) + (alert.Near.Length > 0 ? " where " + alert.Near + " is" : "") + ": " + count + " now, " + before + " a little earlier, about " + Whole(perMinute) + " more a minute. An admin can type cysara world fix " + alert.Id + " to see what a fix would take away.");
            Tell(Coded("worldtools_alert", alert.Id, alert.Name, zone.x, zone.y, Whole(where.x), Whole(where.z), count, before, Whole(perMinute)));
        }

        /// <summary>
        /// Finds the player whose peer reference position is closest on the flat. The host's own
        /// player is checked last and wins only when strictly closer; the name is empty when there
        /// is nobody.
        /// </summary>
        private static string Nearest(Vector3 where)
        {
            string name = "";
            float best = float.MaxValue;
            var net = ZNet.instance;
            if (net == null)
            {
                return name;
            }
            foreach (ZNetPeer peer in net.GetPeers())
            {
                if (peer == null)
                {
                    continue;
                }
                float d = WorldRecovery.FlatDistance(peer.m_refPos, where);
                if (d < best)
                {
                    best = d;
                    name = peer.m_playerName ?? "";
                }
            }
            if (Player.m_localPlayer != null && WorldRecovery.FlatDistance(Player.m_localPlayer.transform.position, where) < best)
            {
                name = Player.m_localPlayer.GetPlayerName();
            }
            return name;
        }

        /// <summary>
        /// On a host that is not dedicated and whose local player is an admin, the alert is shown
        /// at once. Every admin peer also gets the coded line to decode in its own language; peers
        /// with id 0 are skipped.
        /// </summary>
        private static void Tell(string coded)
        {
            var net = ZNet.instance;
            if (net == null)
            {
                return;
            }
            if (!net.IsDedicated() && AdminPanel.LocalAdmin())
            {
                ShowAlert(Decode(coded, false));
            }
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            foreach (ZNetPeer peer in net.GetPeers())
            {
                if (peer == null || peer.m_uid == 0L || !AdminPanel.IsAdmin(peer.m_uid))
                {
                    continue;
                }
                var pkg = new ZPackage();
                pkg.Write(coded);
                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, AlertRpc, pkg);
            }
        }

        /// <summary>
        /// Printed to the console and the log, and shown at the top left too when there is a local
        /// player.
        /// </summary>
        internal static void ShowAlert(string text)
        {
            Say(text);
            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, text, 0, null, false);
            }
        }

        // The first word that is a number is the alert id; without one, the
        // newest alert not yet fixed.
        internal static Alert AlertIn(string[] words)
        {
            foreach (string word in words)
            {
                int id;
                // The first number decides, even when no alert has that id: the answer is then
                // null and Fix reports the id as unknown.
                if (int.TryParse(word, NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
                {
                    return Alerts.FirstOrDefault(a => a.Id == id);
                }
            }
            // Without a number it takes the newest alert not yet fixed, otherwise the newest of
            // all; null when there are none.
            return Alerts.FirstOrDefault(a => !a.Fixed) ?? Alerts.FirstOrDefault();
        }

        /// <summary>
        /// Lists the alerts even when the watch is off; the age column is minutes since the alert,
        /// rounded by Whole.
        /// </summary>
        private static List<string> WatchReport()
        {
            var lines = new List<string>();
            if (!WatchOn)
            {
                lines.Add(Coded("worldtools_watch_off"));
            }
            else
            {
                lines.Add(Coded("worldtools_watch_head", ZonesWatched, LimitValue(), Alerts.Count));
            }
            float now = Time.realtimeSinceStartup;
            foreach (var alert in Alerts)
            {
                lines.Add(Coded(alert.Fixed ? "worldtools_watch_row_fixed" : "worldtools_watch_row", alert.Id, alert.Name, alert.Zone.x, alert.Zone.y, alert.Before, alert.Now, Whole(alert.PerMinute), Whole((now - alert.At) / Window)));
            }
            if (Alerts.Count == 0 && WatchOn)
            {
                lines.Add(Coded("worldtools_watch_quiet"));
            }
            Last.Matched = Alerts.Count;
            return lines;
        }

        // A cell of PieceClearance metres, for finding kept pieces near a point.
        internal static long Cell(float x, float z)
        {
            // Cells are 3 metres square. cx goes in the high 32 bits and cz, masked, in the low
            // ones, so x 7.5 and z -1 give cx 2 and cz -1: a key of 2 shifted up, with all low
            // bits set. Each pair of ints gets its own key.
            long cx = Mathf.FloorToInt(x / PieceClearance);
            long cz = Mathf.FloorToInt(z / PieceClearance);
            return (cx << 32) ^ (cz & 0xFFFFFFFFL);
        }

        // Takes away what is in the zones and lets the game make them again.
        // Without "builds" the place in a zone and what players own are kept; with
        // "builds" a protected place stops the zone unless "force" is given.
        private static List<string> Reset(Job job, bool doIt)
        {
            var lines = new List<string>();
            bool builds = Has(job.Words, "builds");
            bool force = Has(job.Words, "force");
            var area = AreaIn(job.Words, job.From, 0f);
            // With no "zone", "here" or radius the command means the zone the
            // sender stands in.
            if (!Has(job.Words, "zone") && !Has(job.Words, "here") && RadiusIn(job.Words, 0f) <= 0f)
            {
                area.Zone = true;
            }
            // The zones are counted before anything else, so a reset that is too wide is refused
            // without looking at any object.
            var zones = ZonesOf(area);
            if (zones.Count > MostZones)
            {
                lines.Add(Coded("worldtools_reset_too_wide", zones.Count, MostZones));
                return lines;
            }
            // Zones the game has not generated yet are skipped, since there is nothing to make
            // again.
            var known = Generated();
            if (known == null)
            {
                lines.Add(Coded("worldtools_reset_cannot"));
                return lines;
            }
            Last.Preview = !doIt;
            int cleared = 0, back = 0, again = 0;
            var warnings = new List<string>();
            foreach (var zone in zones)
            {
                if (!known.Contains(zone))
                {
                    continue;
                }
                ZoneSystem.LocationInstance instance;
                // has means the zone holds a placed location; guarded means WorldRecovery treats
                // that location as protected.
                bool has = ZoneSystem.instance.m_locationInstances.TryGetValue(zone, out instance) && instance.m_placed && instance.m_location != null;
                bool guarded = has && WorldRecovery.Protected(instance.m_location);
                // With "builds", a protected place stops this zone with a warning unless "force"
                // is given. Without "builds" the place is kept anyway, so its protection does not
                // matter.
                if (builds && guarded && !force)
                {
                    Last.Skipped++;
                    warnings.Add(Coded("worldtools_reset_guarded_place", zone.x, zone.y, instance.m_location.m_prefabName));
                    continue;
                }
                bool mine = has && !builds;
                // mine means the place is kept. Its area is its exterior radius, at least 8, plus
                // 2: a radius of 20 keeps 22 metres and one of 5 keeps 10.
                float keep = mine ? Mathf.Max(instance.m_location.m_exteriorRadius, 8f) + 2f : 0f;
                var doomed = new List<ZDO>();
                // Built for every zone, but stored in Clearance only when the reset is confirmed
                // without "builds".
                var kept = new Clear { HasPlace = mine, Place = has ? instance.m_position : Vector3.zero, PlaceRadius = keep, Until = Time.realtimeSinceStartup + ClearanceSeconds };
                foreach (var zdo in InZone(zone))
                {
                    int prefab = zdo.GetPrefab();
                    var pos = zdo.GetPosition();
                    // Players and tombstones stay in every reset and are noted as kept.
                    if (prefab == PlayerHash || WorldRecovery.IsTombstone(prefab))
                    {
                        back++;
                        kept.Kept.Add(zdo.m_uid);
                        continue;
                    }
                    // The zone controller always goes, with or without "builds".
                    if (prefab == ZoneCtrlHash)
                    {
                        doomed.Add(zdo);
                        continue;
                    }
                    if (!builds)
                    {
                        // The place, its interior high above, terrain edits and what
                        // players own are kept.
                        bool inPlace = mine && (pos.y > InteriorFloor || WorldRecovery.FlatDistance(pos, instance.m_position) <= keep);
                        // Terrain edits are kept only here; with "builds" they go with everything
                        // else except players and tombstones.
                        if (prefab == TerrainHash || inPlace || KindOf(zdo) == Kind.Owned)
                        {
                            back++;
                            kept.Kept.Add(zdo.m_uid);
                            // Player pieces outside an interior are noted, so that what
                            // grows back on top of them can be taken away again.
                            if (WorldRecovery.PlayerBuilt(zdo) && pos.y < InteriorFloor)
                            {
                                // Each piece adds the 3 by 3 cells around it, so any point within
                                // 3 metres of it on both flat axes lands in a noted cell.
                                kept.Pieces.Add(pos);
                                for (int ddx = -1; ddx <= 1; ddx++)
                                {
                                    for (int ddz = -1; ddz <= 1; ddz++)
                                    {
                                        kept.Cells.Add(Cell(pos.x + ddx * PieceClearance, pos.z + ddz * PieceClearance));
                                    }
                                }
                            }
                            continue;
                        }
                    }
                    doomed.Add(zdo);
                }
                Last.Zones++;
                cleared += doomed.Count;
                // again counts the zones whose place is taken down and will be set down again.
                if (has && !mine)
                {
                    again++;
                }
                if (doIt)
                {
                    foreach (var zdo in doomed)
                    {
                        Destroy(zdo);
                    }
                    // Marking the location as not placed lets the game place it again when it
                    // rebuilds the zone; a kept place stays marked.
                    if (has && !mine)
                    {
                        instance.m_placed = false;
                        ZoneSystem.instance.m_locationInstances[zone] = instance;
                    }
                    // Taking the zone out of the generated set is what makes the game build it
                    // again once a player is near.
                    known.Remove(zone);
                    // Starts the zone's quiet time, so the watch does not report the regrowth.
                    Recently[zone] = Time.realtimeSinceStartup;
                    if (!builds)
                    {
                        Clearance[zone] = kept;
                    }
                    else
                    {
                        Clearance.Remove(zone);
                    }
                    Plugin.Log.LogInfo("World tools reset zone " + zone.x + ", " + zone.y + (builds ? " with everything in it" : " keeping what players own") + ": " + doomed.Count + " object(s) taken away" + (has ? ", " + instance.m_location.m_prefabName + (mine ? " kept as it is" : " set down again") : "") + ". The game makes the zone again as soon as a player is near.");
                    WorldRecovery.Remember("world tools reset zone " + zone.x + ", " + zone.y + (builds ? " with player builds" : " keeping player builds") + ", " + doomed.Count + " objects taken away");
                }
            }
            Last.Matched = cleared;
            Last.Owned = back;
            Last.Done = doIt ? cleared : 0;
            // No zone was acted on, because none was generated or all were skipped; the warnings
            // are still shown and no job is parked.
            if (Last.Zones == 0)
            {
                lines.Add(Coded("worldtools_reset_none", AreaText(area)));
                lines.AddRange(warnings);
                Last.Matched = 0;
                return lines;
            }
            string head = doIt ? (builds ? "worldtools_reset_done_full" : "worldtools_reset_done") : (builds ? "worldtools_reset_preview_full" : "worldtools_reset_preview");
            lines.Add(Coded(head, Last.Zones, AreaText(area), cleared, back, again));
            lines.AddRange(warnings);
            if (Last.Matched == 0)
            {
                Last.Matched = Last.Zones; // a zone already empty is still the thing that was asked for
            }
            return lines;
        }

        // Called when a reset zone has been made again. What nobody owns that the
        // game put on the kept place, or on top of a kept piece, is taken away.
        internal static void AfterSpawn(Vector2s zone)
        {
            Clear kept;
            if (!Clearance.TryGetValue(zone, out kept))
            {
                return;
            }
            var known = Generated();
            // Waits until the zone has been generated again; until then the entry stays.
            if (known == null || !known.Contains(zone))
            {
                return;
            }
            // The entry is used once and then removed, even when its time is over.
            Clearance.Remove(zone);
            if (Time.realtimeSinceStartup > kept.Until)
            {
                return;
            }
            int back = 0;
            foreach (var zdo in InZone(zone))
            {
                if (kept.Kept.Contains(zdo.m_uid))
                {
                    continue;
                }
                int prefab = zdo.GetPrefab();
                // Kept ids, zone controllers, terrain edits, players and anything owned or guarded
                // are left where they are.
                if (prefab == ZoneCtrlHash || prefab == TerrainHash || prefab == PlayerHash || KindOf(zdo) != Kind.Free)
                {
                    continue;
                }
                var pos = zdo.GetPosition();
                bool here = kept.HasPlace && (pos.y > InteriorFloor || WorldRecovery.FlatDistance(pos, kept.Place) <= kept.PlaceRadius);
                bool onPiece = false;
                // The cell is only a quick filter; the exact test is being within 3 metres on both
                // flat axes, and within 12 metres in height, of some kept piece.
                if (!here && kept.Cells.Contains(Cell(pos.x, pos.z)))
                {
                    foreach (var piece in kept.Pieces)
                    {
                        if (Mathf.Abs(piece.x - pos.x) <= PieceClearance && Mathf.Abs(piece.z - pos.z) <= PieceClearance && Mathf.Abs(piece.y - pos.y) <= 12f)
                        {
                            onPiece = true;
                            break;
                        }
                    }
                }
                if (!here && !onPiece)
                {
                    continue;
                }
                Destroy(zdo);
                back++;
            }
            ClearedAfterRegrow += back;
            if (back > 0)
            {
                Plugin.Log.LogInfo("World tools took away " + back + " new tree(s), rock(s) or plant(s) that grew back on top of player builds or a kept place in zone " + zone.x + ", " + zone.y + ".");
            }
        }

        /// <summary>
        /// Takes away the copies of an alert's prefab in its zone beyond the count before the rise.
        /// Guarded copies, and owned ones without "builds", are counted and left.
        /// </summary>
        private static List<string> Fix(Job job, bool doIt)
        {
            var lines = new List<string>();
            var alert = AlertIn(job.Words);
            if (alert == null)
            {
                lines.Add(Coded(Alerts.Count == 0 ? "worldtools_fix_none" : "worldtools_fix_unknown", Alerts.Count));
                return lines;
            }
            bool all = Has(job.Words, "all");
            bool builds = Has(job.Words, "builds");
            var area = new Area { Zone = true, ZoneId = alert.Zone, From = ZoneSystem.GetZonePos(alert.Zone) };
            var copies = new List<ZDO>();
            foreach (var zdo in InZone(alert.Zone))
            {
                if (zdo.GetPrefab() != alert.Prefab)
                {
                    continue;
                }
                var kind = KindOf(zdo);
                if (kind == Kind.Guarded)
                {
                    Last.Guarded++;
                    continue;
                }
                if (kind == Kind.Owned && !builds)
                {
                    Last.Owned++;
                    continue;
                }
                copies.Add(zdo);
            }
            // Copies that were there at the earlier sample come first, then by
            // creator and id, so that the copies kept are the older ones.
            copies.Sort((a, b) =>
            {
                bool was = WasThere(alert, a);
                bool wasNot = WasThere(alert, b);
                if (was != wasNot)
                {
                    return was ? -1 : 1;
                }
                return a.m_uid.UserID != b.m_uid.UserID ? a.m_uid.UserID.CompareTo(b.m_uid.UserID) : a.m_uid.ID.CompareTo(b.m_uid.ID);
            });
            // keep is the earlier count: with Before at 40 and 400 copies, the first 40 after
            // sorting stay and 360 go; "all" keeps none.
            int keep = all ? 0 : Mathf.Clamp(alert.Before, 0, copies.Count);
            var doomed = copies.Skip(keep).ToList();
            lines.Add(Coded("worldtools_fix_head", alert.Id, alert.Name, alert.Zone.x, alert.Zone.y));
            var report = Finish(lines, doomed, doIt, area, alert.Name, keep);
            // Only a removal that took something marks the alert as done and starts the zone's
            // quiet time.
            if (doIt && Last.Done > 0)
            {
                alert.Fixed = true;
                Recently[alert.Zone] = Time.realtimeSinceStartup;
            }
            return report;
        }

        /// <summary>
        /// The server side of a client's request. Anything other than a server with a connected
        /// peer ignores it; otherwise the peer gets one list of coded lines back.
        /// </summary>
        internal static void OnAsk(long sender, ZPackage package)
        {
            var net = ZNet.instance;
            if (net == null || !net.IsServer() || ZRoutedRpc.instance == null || package == null)
            {
                return;
            }
            var peer = net.GetPeer(sender);
            if (peer == null || peer.m_socket == null)
            {
                return;
            }
            List<string> lines;
            // Non-admins, and hosts that AdminLock blocks, get a refusal line, and their command
            // is not read.
            if (!AdminPanel.IsAdmin(sender))
            {
                lines = new List<string> { Coded("worldtools_not_admin") };
                Plugin.Log.LogWarning("Peer " + sender + " (" + peer.m_playerName + ") asked for the world tools without being an admin.");
            }
            else if (!AdminLock.PeerAllowed(peer.m_socket.GetHostName()))
            {
                lines = new List<string> { AdminLock.Locked };
            }
            else
            {
                string cmd;
                string[] words;
                Vector3 from;
                try
                {
                    cmd = package.ReadString();
                    // At most eight words are read, matching Command; a negative count reads none.
                    int n = Mathf.Clamp(package.ReadInt(), 0, 8);
                    words = new string[n];
                    for (int i = 0; i < n; i++)
                    {
                        words[i] = package.ReadString();
                    }
                    from = package.ReadVector3();
                }
                catch (Exception)
                {
                    // A package that cannot be read gets no answer at all.
                    return;
                }
                // A position the peer sent is used only when it is close to where
                // the server already had them, so it cannot aim the radius
                // somewhere else entirely.
                var reference = peer.m_refPos;
                if (from != Vector3.zero && WorldRecovery.FlatDistance(from, peer.m_refPos) < 128f)
                {
                    reference = from;
                }
                Plugin.Log.LogInfo(peer.m_playerName + " asked for cysara world " + cmd + (words.Length > 0 ? " " + string.Join(" ", words) : "") + ".");
                lines = Run(sender, cmd, words, reference);
            }
            var package2 = new ZPackage();
            package2.Write(lines.Count);
            foreach (string line in lines)
            {
                package2.Write(line ?? "");
            }
            // The answer is a count followed by the lines, still coded, so the client decodes them
            // in its own language.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, AnswerRpc, package2);
        }

        internal static void OnAnswer(long sender, ZPackage package)
        {
            // Ignored on the server, and whenever ConfigSync.FromServer does not accept the
            // sender. At most 200 lines are shown, and the first also appears at the top left of
            // the screen.
            if (package == null || ZNet.instance == null || ZNet.instance.IsServer() || !ConfigSync.FromServer(sender))
            {
                return;
            }
            try
            {
                int n = package.ReadInt();
                for (int i = 0; i < n && i < 200; i++)
                {
                    string s = Decode(package.ReadString(), false);
                    Say(s);
                    if (i == 0 && Player.m_localPlayer != null)
                    {
                        Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, s, 0, null, false);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        internal static void OnAlert(long sender, ZPackage package)
        {
            // Same sender checks as OnAnswer; the alert arrives coded and is shown in this
            // client's language.
            if (package == null || ZNet.instance == null || ZNet.instance.IsServer() || !ConfigSync.FromServer(sender))
            {
                return;
            }
            try
            {
                ShowAlert(Decode(package.ReadString(), false));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A console that fails to print does not stop the line from reaching the log.
        /// </summary>
        private static void Say(string text)
        {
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

        /// <summary>
        /// Needs the routed RPC instance of the session; each handler checks for itself whether it
        /// runs on the server or a client.
        /// </summary>
        internal static void RegisterRpcs()
        {
            var router = ZRoutedRpc.instance;
            if (router == null)
            {
                return;
            }
            try
            {
                router.Register<ZPackage>(AskRpc, OnAsk);
                router.Register<ZPackage>(AnswerRpc, OnAnswer);
                router.Register<ZPackage>(AlertRpc, OnAlert);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Could not set up the world tools messages, so cysara world will not reach the server this session. " + ex.Message);
            }
        }
    }
}
