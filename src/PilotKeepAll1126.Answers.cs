/*
 * Checks that items left in a player's bag survive a real server restart unchanged, and holds the
 * client and server pieces used to ask the server about marked test items. On the first launch
 * KeepMixed saves the recorded state; after the restart Unpacked compares the recorded bag items
 * with the bag as it is now and fails the check if any are gone or changed. ClearMixed removes the
 * marked items, asks the server to save and report what it still holds, and then renames the state
 * file. PilotKeepAnswer.Read decodes a reply package in a fixed field order, PilotKeepWatch
 * tallies matching log lines under a lock, and PilotKeepServe registers the server route once for
 * each new ZRoutedRpc instance.
 */
using BepInEx;
using BepInEx.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// One game, launched twice, with a real server restart between.  The first
    /// launch remembers what the bag held and what was dropped, writes that to a
    /// state file and says how to restart the server.  After the restart,
    /// `keepall1126mixedback` joins again and checks that what was left in the
    /// bag is still there and unchanged.
    /// </summary>
    internal static partial class PilotKeepAll1126
    {
        internal static readonly string[] Prefixes = { "MP_", "MPL_" };
        /// <summary>
        /// Both entries begin with "MPL_", so every name matching one of these also matches the
        /// second entry of Prefixes.
        /// </summary>
        internal static readonly string[] Conjured = { "MPL_Art_", "MPL_SpellConj_" };
        internal static readonly string[] Harness = {
            "Admin devcommands", "Admin console commands", "Server-only mode",
            "Lock settings between updates", "Settings added by updates start off"
        };
        /// <summary>
        /// The first key is the same marker string that MarkHash and MarkBytes are built from.
        /// </summary>
        internal static readonly string[] KeptKeys = { "keepall1126", "MP_Rarity", "MP_Runes",
            "MP_Paint", "MP_legend_fed", "MP_Set" };

        /// <summary>
        /// GetStableHashCode gives the same value in every process, unlike string.GetHashCode, so
        /// these hashes agree between client and server.
        /// </summary>
        private static readonly int MarkHash = "keepall1126".GetStableHashCode();
        private static readonly byte[] MarkBytes = Encoding.UTF8.GetBytes("keepall1126");
        private static readonly int GraveKeyHash = "MPTestGrave".GetStableHashCode();
        private static readonly int StateHash = "state".GetStableHashCode();

        /// <summary>Stock item data keys.</summary>
        private static readonly string[] Vanilla = {
            "creator", "creatorName", "TamedName", "tamed", "level", "text", "tag",
            "item", "variant", "quality", "author"
        };

        /// <summary>
        /// These three collections compare keys ordinally, so names that differ only in case stay
        /// distinct.
        /// </summary>
        private static readonly Dictionary<string, string> PutInA = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly HashSet<string> EquipsInA = new HashSet<string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> UseInA = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly int GraveHash = "Player_tombstone".GetStableHashCode();

        /// <summary>
        /// Picks the prefab hash and the ZDO id out of a log line.
        /// </summary>
        private static readonly Regex HashText = new Regex(
            @"(?:Missing prefab(?: hash:)?|prefab hash:)\s*(-?[0-9]+)");
        /// <summary>
        /// Captures an "owner:id" pair after "ZDO", with or without the colon: "ZDO: -5:17" and
        /// "ZDO -5:17" both give "-5:17".
        /// </summary>
        private static readonly Regex UidText = new Regex(@"ZDO:?\s*(-?[0-9]+:[0-9]+)");

        /// <summary>
        /// Answers are kept per question so a slow answer cannot be credited to
        /// a different one.
        /// </summary>
        private static readonly Dictionary<string, PilotKeepAnswer> Answers
            = new Dictionary<string, PilotKeepAnswer>(StringComparer.Ordinal);

        /// <summary>
        /// Compares each item recorded as in the bag with the live bag. An item counts as kept only
        /// if neither the missing check nor Item added a problem for it.
        /// </summary>
        private static void Unpacked(TestPilot t, TestPilot.Check c, PilotKeepState st)
        {
            // Sorting by Id ordinally makes the problem list come out in the same order on every
            // run.
            var left = st.Items.Values.Where(i => i.Where == "bag")
                .OrderBy(i => i.Id, StringComparer.Ordinal).ToList();
            if (left.Count == 0)
            {
                // With nothing recorded there is nothing to compare, so the check is skipped
                // rather than passed with 0/0.
                c.Skip("nothing was left in the bag in the first launch");
                return;
            }
            var items = new Dictionary<string, ItemDrop.ItemData>(StringComparer.Ordinal);
            var places = new Dictionary<string, string>(StringComparer.Ordinal);
            // Fills items and places keyed by item id, so places[k.Id] below always has an entry
            // whenever items does.
            Collect(PilotKit.Bag, "bag", items, places);
            var problems = new List<string>();
            var notes = new List<string>();
            var lost = new Dictionary<string, int>(StringComparer.Ordinal);
            int kept = 0;
            foreach (var k in left)
            {
                // The problem count before this item lets the loop tell whether this item added
                // any problems, because Item may append several.
                int before = problems.Count;
                if (!items.TryGetValue(k.Id, out ItemDrop.ItemData now))
                    problems.Add(k.Id + " " + k.Prefab + ": gone from the bag after logging out and back in");
                else
                    Item(k, now, places[k.Id], problems, notes);
                // For example, with three recorded items where one vanished, kept ends at 2 and
                // the check reports "2/3".
                if (problems.Count == before) kept++;
                else Lost(lost, st, k.Prefab);
            }
            c.Put("kept", kept + "/" + left.Count);
            c.Put("problems", problems.Count);
            c.Put("notes", notes.Count);
            if (lost.Count > 0)
                c.Put("lost_by_feature", Short(lost.OrderByDescending(kv => kv.Value)
                    .Select(kv => kv.Key + " " + kv.Value), 3000));
            if (notes.Count > 0)
                c.Put("notes_list", Short(notes, 3000));
            Table(t, c, "mixedbag-restart", problems.Select(h => "problem\t" + h)
                .Concat(notes.Select(s => "note\t" + s)));
            if (problems.Count > 0)
            {
                c.Put("problems_list", Short(problems, 4000));
                // The failure message uses a shorter 900-character cut, while the full list goes
                // to problems_list above.
                c.Fail(problems.Count + " item(s) left in the bag lost or changed by logging out and back in on this server: "
                    + Short(problems, 900));
            }
        }

        /// <summary>
        /// Ends the first launch: writes the state to the path MixedPath gives and reports counts
        /// taken from it. The relaunch reads this file back.
        /// </summary>
        private static void KeepMixed(TestPilot t, TestPilot.Check c, PilotKeepState st)
        {
            string path = MixedPath(t);
            st.Save(path);
            c.Put("state_file", path);
            c.Put("dropped_items", st.Things.Values.Count(x => x.Kind == "drop"));
            c.Put("left_in_the_bag", st.Items.Values.Count(i => i.Where == "bag"));
            c.Put("registered_here", st.Registered.Count);
            c.Put("registered_at_the_server", st.RegisteredOff.Count);
            c.Note("auto pickup stays off until this game quits; restart the server with isolated.py unserve and serve, then join again with keepall1126mixedback within the hour, before dropped items may despawn");
        }

        /// <summary>
        /// Coroutine that removes the marked items, waits, asks the server to save, and moves the
        /// state file aside. Each failure only adds a note, so the check itself does not fail here.
        /// </summary>
        private static IEnumerator ClearMixed(TestPilot.Check c, string path, List<string> ids)
        {
            c.Put("removed", RemoveMarked());
            // Realtime seconds keep counting when the game's time scale is changed or paused.
            yield return new WaitForSecondsRealtime(3f);
            PilotKeepAnswer answer = null;
            // The callback sets answer only when a reply arrives; if the 60-second wait runs out
            // it stays null.
            yield return Ask("save", ids, x => { answer = x; }, 60f);
            if (answer == null)
            {
                c.Note("the server did not answer, so it may still hold test items until its world is put back from the copy");
            }
            else
            {
                c.Put("server_saved", answer.Saved);
                c.Put("server_still_holds", answer.Held.Count);
                if (!answer.Saved)
                    c.Note("the server did not save after the test items went: " + answer.SaveNote
                        + "; putting its world back from the copy clears them");
                if (answer.Held.Count > 0)
                    c.Note("the server still holds " + answer.Held.Count
                        + " marked test item(s) far from here; putting its world back from the copy clears them");
            }
            try
            {
                // GetDirectoryName returns null for a root path, so the empty string keeps
                // Path.Combine valid. A file "keep.json" becomes "keep-done-<stamp>.txt" in the
                // same folder.
                string done = Path.Combine(Path.GetDirectoryName(path) ?? "",
                    Path.GetFileNameWithoutExtension(path) + "-done-"
                    + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".txt");
                // Moving rather than deleting keeps the record. A clash or an IO error lands in
                // the catch below.
                File.Move(path, done);
                c.Put("state_kept_as", done);
            }
            catch (Exception e)
            {
                c.Note("could not set the state file aside: " + e.Message);
            }
        }
    }

    /// <summary>
    /// One marked item the server reported still holding, as decoded by PilotKeepAnswer.Read.
    /// </summary>
    internal sealed class PilotKeepHeld
    {
        internal string Id = "";
        internal int Prefab;
        /// <summary>Whether the server's prefab list contained the hash at all.</summary>
        internal bool Known;
        internal Vector3 At;
        /// <summary>
        /// Owner is read as a 64-bit number straight from the reply.
        /// </summary>
        internal long Owner;
        internal string Uid = "";
        /// <summary>The drop's own item data, rebuilt here - see <see cref="PilotKeepAnswer"/>.</summary>
        internal ItemDrop.ItemData Item;
    }

    /// <summary>
    /// What the server found when asked: its version and settings, whether it
    /// saved, the marked items it still holds, and what its log said.
    /// </summary>
    internal sealed class PilotKeepAnswer
    {
        /// <summary>
        /// Token is the first string after the marker in the reply.
        /// </summary>
        internal string Token = "";
        internal string Version = "";
        internal string Megin = "";
        internal bool Dedicated;
        /// <summary>
        /// Whether the server's admin list holds the one asking.
        /// </summary>
        internal bool Admin;

        /// <summary>
        /// Whether the world was written to disk by this request.
        /// </summary>
        internal bool Saved;
        internal string SaveNote = "";
        internal long Written;
        internal readonly Dictionary<string, string> Settings = new Dictionary<string, string>(StringComparer.Ordinal);
        internal readonly Dictionary<string, string> Kinds = new Dictionary<string, string>(StringComparer.Ordinal);
        internal readonly Dictionary<string, PilotKeepHeld> Held = new Dictionary<string, PilotKeepHeld>(StringComparer.Ordinal);

        /// <summary>
        /// What the server's log said, each distinct line with how often it came.
        /// </summary>
        internal readonly Dictionary<string, int> Lines = new Dictionary<string, int>(StringComparer.Ordinal);
        internal readonly Dictionary<string, int> Errors = new Dictionary<string, int>(StringComparer.Ordinal);
        internal readonly Dictionary<string, int> FileLines = new Dictionary<string, int>(StringComparer.Ordinal);
        internal int Seen;
        internal int ErrorCount;
        internal string LogPath = "";
        internal bool LogRead;
        internal int LogUnity;

        /// <summary>
        /// Reads fields in exactly the order the sender wrote them; any change of order or type on
        /// one side breaks every field after it. A marker other than 3 returns null before anything
        /// else is read.
        /// </summary>
        internal static PilotKeepAnswer Read(ZPackage p)
        {
            if (p.ReadInt() != 3) return null;
            var a = new PilotKeepAnswer();
            a.Token = p.ReadString();
            a.Version = p.ReadString();
            a.Megin = p.ReadString();
            a.Dedicated = p.ReadBool();
            a.Admin = p.ReadBool();
            a.Saved = p.ReadBool();
            a.SaveNote = p.ReadString();
            a.Written = p.ReadLong();
            // The count comes first; "i-- > 0" runs the body exactly count times, and a zero or
            // negative count reads nothing. A repeated key keeps its last value.
            for (int i = p.ReadInt(); i-- > 0; )
            {
                var k = p.ReadString(); a.Settings[k] = p.ReadString();
            }
            for (int i = p.ReadInt(); i-- > 0; )
            {
                var k = p.ReadString(); a.Kinds[k] = p.ReadString();
            }
            for (int i = p.ReadInt(); i-- > 0; )
            {
                var h = new PilotKeepHeld();
                h.Id = p.ReadString(); h.Prefab = p.ReadInt(); h.Known = p.ReadBool();
                h.At = p.ReadVector3(); h.Owner = p.ReadLong(); h.Uid = p.ReadString();
                // A flag says whether item data follows; when it is false, Item stays null and no
                // item fields are read.
                if (p.ReadBool())
                {
                    // Rebuilt from the fields the server wrote for the item.
                    var it = new ItemDrop.ItemData();
                    it.m_stack = p.ReadInt(); it.m_quality = p.ReadInt(); it.m_variant = p.ReadInt();
                    it.m_worldLevel = p.ReadInt(); it.m_durability = p.ReadSingle();
                    it.m_crafterID = p.ReadLong(); it.m_crafterName = p.ReadString();
                    for (int j = p.ReadInt(); j-- > 0; )
                    {
                        var k = p.ReadString(); it.m_customData[k] = p.ReadString();
                    }
                    // Without a ZNetScene the hash cannot be resolved, so the drop prefab is left
                    // null.
                    it.m_dropPrefab = ZNetScene.instance != null
                        ? ZNetScene.instance.GetPrefab(h.Prefab) : null;
                    h.Item = it;
                }
                // A held entry whose Id repeats replaces the earlier one.
                a.Held[h.Id] = h;
            }
            ReadLines(p, a.Lines);
            a.Seen = p.ReadInt();
            a.ErrorCount = p.ReadInt();
            ReadLines(p, a.Errors);
            a.LogPath = p.ReadString();
            a.LogRead = p.ReadBool();
            a.LogUnity = p.ReadInt();
            ReadLines(p, a.FileLines);
            return a;
        }

        /// <summary>
        /// Reads a count, then that many string-and-count pairs, in the same way as the loops in
        /// Read.
        /// </summary>
        private static void ReadLines(ZPackage p, Dictionary<string, int> into)
        {
            for (int n = p.ReadInt(); n-- > 0; )
            {
                var k = p.ReadString();
                into[k] = p.ReadInt();
            }
        }
    }
    /// <summary>
    /// Listens to the server's log and keeps what matched.  The same line is
    /// counted rather than kept twice, and only a bounded number of distinct
    /// lines is kept.
    /// </summary>
    internal sealed class PilotKeepWatch : ILogListener
    {
        /// <summary>
        /// The game's ways of failing to find or create a prefab.
        /// </summary>
        internal static readonly string[] Patterns = {
            "Missing prefab", "Destroyed invalid prefab ZDO", "Destroyed invalid predab ZDO",
            "not used when creating object"
        };

        /// <summary>
        /// Seen counts every event, Matched those fitting Patterns, and Errors the other error or
        /// fatal events.
        /// </summary>
        internal int Errors;
        internal int Seen;
        internal int Matched;
        internal const int Most = 400;
        private const int MostErrors = 40;

        private readonly object _gate = new object();
        private readonly Dictionary<string, int> _lines = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly Dictionary<string, int> _errors = new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Each event goes to at most one tally: a pattern match is never also counted as an error.
        /// </summary>
        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            if (eventArgs == null) return;
            // Data may be any object; a null result from the conversion becomes the empty string,
            // which Matches rejects.
            var text = Convert.ToString(eventArgs.Data, CultureInfo.InvariantCulture) ?? "";
            // The lock keeps the counters and dictionaries consistent with the copies taken by
            // Lines and ErrorLines.
            lock (_gate)
            {
                Seen += 1;
                if (Matches(text))
                {
                    Matched += 1;
                    Add(_lines, Core(text), Most);
                }
                else if ((eventArgs.Level & (LogLevel.Error | LogLevel.Fatal)) != 0
                    && !text.StartsWith("[MPTEST]", StringComparison.Ordinal))
                {
                    Errors += 1;
                    // Errors are keyed by source name and first line, so the same error from two
                    // sources counts as two lines. At most 40 distinct error lines are kept.
                    Add(_errors, (eventArgs.Source?.SourceName ?? "?") + ": " + Head(text), MostErrors);
                }
            }
        }

        internal static bool Matches(string text)
        {
            // Any text containing "[MPTEST]" is ignored, so the harness's own log lines never
            // count as matches.
            if (string.IsNullOrEmpty(text) || text.IndexOf("[MPTEST]", StringComparison.Ordinal) >= 0) return false;
            foreach (var e in Patterns) if (text.IndexOf(e, StringComparison.Ordinal) >= 0) return true;
            return false;
        }

        internal static string Head(string text)
        {
            // Splitting on '\n' keeps only the first line; for example a 500-character first line
            // is cut to 300.
            string t = (text ?? "").Split('\n')[0].Trim();
            return t.Length <= 300 ? t : t.Substring(0, 300);
        }

        /// <summary>
        /// The part of a message that says WHAT happened - the first line, from
        /// the matched wording on, so the same failure counts as one line.
        /// </summary>
        internal static string Core(string text)
        {
            string t = (text ?? "").Split('\n')[0].Trim();
            foreach (var e in Patterns)
            {
                int i = t.IndexOf(e, StringComparison.Ordinal);
                // Patterns are tried in order and the first hit wins: "ZNetScene: Missing prefab
                // hash: 42" becomes "Missing prefab hash: 42", so the same failure from different
                // callers merges into one line.
                if (i >= 0) { t = t.Substring(i).Trim(); break; }
            }
            return t.Length <= 300 ? t : t.Substring(0, 300);
        }

        internal static void Add(Dictionary<string, int> into, string line, int most)
        {
            // A known line is always counted, even at the cap; a new line past the cap is dropped
            // without any count.
            if (into.TryGetValue(line, out int n)) into[line] = n + 1;
            else if (into.Count < most) into[line] = 1;
        }

        internal Dictionary<string, int> Lines()
        {
            // Returns a copy so the caller can go through it while logging goes on.
            lock (_gate) return new Dictionary<string, int>(_lines, StringComparer.Ordinal);
        }

        internal Dictionary<string, int> ErrorLines()
        {
            lock (_gate) return new Dictionary<string, int>(_errors, StringComparer.Ordinal);
        }

        /// <summary>
        /// ILogListener is disposable; this listener holds nothing that needs releasing.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The server side of the question.
    /// </summary>
    internal sealed class PilotKeepServe : MonoBehaviour
    {
        internal static PilotKeepServe Instance;
        internal readonly PilotKeepWatch Watch = new PilotKeepWatch();
        private ZRoutedRpc _rpc;

        /// <summary>
        /// Runs every frame, but it registers only when a new ZRoutedRpc instance appears, such as
        /// after a new connection.
        /// </summary>
        private void Update()
        {
            PilotRoof67Srv.Tell();
            var r = ZRoutedRpc.instance;
            if (r == null || r == _rpc) return;
            // The instance is stored before registering, so a registration that throws is not
            // retried for that same instance.
            _rpc = r;
            try
            {
                // A route for the helper's own question.
                r.Register("CysaRa_KeepMixedAsk", (Action<long, ZPackage>)PilotKeepAll1126.Asked);
                Plugin.Log.LogInfo("[MPTEST] keepall1126mixed helper listens in this game");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[MPTEST] keepall1126mixed helper could not listen: " + e.Message);
            }
        }
    }
}
