/*
 * Tracks every line, trail and streaky particle renderer in the scene while the pilot runs, noting
 * when each was first seen and its largest move between samples. On each shot it appends one JSON
 * record describing them, then fails the check if a Megin line or trail is far too long, or long
 * and old. Begin resets the record, hooks Dump into PilotDev5.BeforeShot, hides vanilla wind
 * trails and starts the Watch loop; End unhooks and re-enables what was hidden. Known, Calmed and
 * _bits are static state shared by the watcher, the dump and the guard. In deep mode each dump
 * also saves extra pictures.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// The line check in the dev5 pilot.
///
/// A Megin line must not be left behind, either far too long or long and
/// standing still. That is what this checks, on every dump, and any line
/// that fails fails the check.
///
/// Vanilla's global wind draws its own trailing lines, and when the
/// player is in that wind vanilla leaves them on screen. That is the
/// game, not this mod, so they are hidden before the capture starts.
/// </summary>
internal static class PilotStrays
{
    // Lines at least this long are counted as long in the dump.
    internal const float Long = 12f;

    // A Megin line this long, or one this long-lived and at least a
    // straight piece long, has been left somewhere.
    internal const float StrayLength = 40f;
    /// <summary>
    /// Age in seconds since Track first saw the renderer. Together with StraightPiece: a longest
    /// segment of 8 m seen 5.5 s ago fails, 8 m seen 4 s ago passes, and 40 m or more fails at any
    /// age.
    /// </summary>
    internal const float StraySeconds = 5f;

    /// <summary>
    /// Shortest longest-segment that can fail on age alone; a 5.9 m line never fails however old it
    /// is.
    /// </summary>
    internal const float StraightPiece = 6f;
    /// <summary>
    /// Compared with the simple assembly name of each component in Megin.
    /// </summary>
    private const string LodgeAssembly = "CysaRaLodge";

    /// <summary>One number format for both dumps.</summary>
    private static readonly CultureInfo Plain = CultureInfo.InvariantCulture;

    /// <summary>When and where each line was first seen, and how far it has jumped since.</summary>
    private sealed class Seen
    {
        /// <summary>
        /// Time.time at first sighting; Guard and Write subtract it to get the age.
        /// </summary>
        internal float At;
        /// <summary>
        /// Wall-clock time of first sighting, written as is into the dump.
        /// </summary>
        internal string When;
        /// <summary>
        /// The pilot step that was running at first sighting, or empty when no pilot instance
        /// existed.
        /// </summary>
        internal string Step;
        /// <summary>
        /// Transform position at the latest Track tick, not a point of the line itself.
        /// </summary>
        internal Vector3 Was;
        /// <summary>
        /// Largest distance moved between two consecutive ticks, not the distance from the first
        /// position.
        /// </summary>
        internal float Jump;
        /// <summary>
        /// The step during which Jump was last raised.
        /// </summary>
        internal string JumpStep = "";
    }

    /// <summary>
    /// Keyed by Unity instance ID and cleared only in Begin, so ages count from the first sighting
    /// after the latest Begin.
    /// </summary>
    private static readonly Dictionary<int, Seen> Known = new Dictionary<int, Seen>();
    /// <summary>
    /// Keeps a single Watch loop alive; End clears it and the loop exits after its current 0.1 s
    /// wait.
    /// </summary>
    private static bool _watching;
    /// <summary>
    /// Set when MP_STRAYS equals "deep", ignoring case; it turns on the extra pictures in Dump.
    /// </summary>
    private static bool _deep;
    /// <summary>
    /// Set only by Begin, and Write appends to it, so Begin must run before any dump.
    /// </summary>
    private static string _file;

    /// <summary>
    /// Starts a check run: forgets old sightings, picks the output file, hooks the dump and hides
    /// wind trails before any shot is taken.
    /// </summary>
    internal static void Begin()
    {
        Known.Clear();
        // Records are appended and nothing here truncates the file, so repeated runs with the same
        // tag add to it.
        _file = Path.Combine(TestPilot.Instance.OutDir, TestPilot.Instance.Tag + "-strays.jsonl");
        _deep = string.Equals(Environment.GetEnvironmentVariable("MP_STRAYS"), "deep", StringComparison.OrdinalIgnoreCase);
        // PilotDev5 calls Dump before each shot from now on.
        PilotDev5.BeforeShot = Dump;
        // Runs before any capture, so shots never include the vanilla trails; the count is written
        // into every dump.
        CalmWind();
        // If End and Begin come within one beat, the old loop sees the flag set again and carries
        // on, so a second loop is never started.
        if (!_watching)
        {
            _watching = true;
            TestPilot.Instance.StartCoroutine(Watch());
        }
    }

    internal static void End()
    {
        // Watch notices this only after its current wait, so it may run one more Track.
        _watching = false;
        PilotDev5.BeforeShot = null;
        // Only the renderers CalmWind turned off are turned back on, so ones that were already off
        // stay off.
        foreach (var meter in Calmed)
        {
            // Destroyed Unity objects compare equal to null, so wind objects unloaded in the
            // meantime are skipped.
            if (meter != null)
            {
                meter.enabled = true;
            }
        }

        Calmed.Clear();
    }

    /// <summary>
    /// Wind renderers this class disabled; End undoes exactly this list.
    /// </summary>
    private static readonly List<Renderer> Calmed = new List<Renderer>();

    /// <summary>
    /// Vanilla's wind draws a line trailing behind the player, and when the
    /// player is in a strong wind it stays after them. It is the game's own
    /// line, not this mod's.
    ///
    /// It is hidden here, and the hiding is named in the dump so the shot is
    /// never quietly missing something. Only the vanilla wind systems with
    /// trails on are hidden; the rest are left because they are the wind.
    /// </summary>
    internal static void CalmWind()
    {
        // Cleared first so the count reported in dumps covers only this call.
        Calmed.Clear();
        // Without an environment manager nothing is hidden and nothing is logged.
        if (EnvMan.instance == null)
        {
            return;
        }

        // The true argument includes wind objects on inactive children.
        foreach (var wind in EnvMan.instance.GetComponentsInChildren<GlobalWind>(true))
        {
            var system = wind.GetComponent<ParticleSystem>();
            var meter = wind.GetComponent<ParticleSystemRenderer>();
            // Renderers that are already disabled are left out, so End never enables something
            // that was off.
            if (system == null || meter == null || !meter.enabled)
            {
                continue;
            }

            // Wind systems without trails draw no lines and stay visible.
            if (!system.trails.enabled)
            {
                continue;
            }

            meter.enabled = false;
            Calmed.Add(meter);
        }

        TestPilot.Log("strays: vanilla wind lines hidden for the showcase: "
            + string.Join(", ", Calmed.Select(r => PathOf(r.transform)).ToArray()));
    }

    /// <summary>
    /// Samples the scene every 0.1 s of scaled game time until End clears _watching.
    /// </summary>
    private static IEnumerator Watch()
    {
        var beat = new WaitForSeconds(0.1f);
        while (_watching)
        {
            // A failing tick is logged and the loop keeps going; the yield stays outside the try.
            try { Track(); }
            catch (Exception e) { TestPilot.Log("strays watch: " + e.Message); }
            yield return beat;
        }
    }

    /// <summary>
    /// Line renderers come first, then trail renderers; these are the only kinds Guard ever judges.
    /// </summary>
    private static IEnumerable<Renderer> Lines()
    {
        foreach (var line in UnityEngine.Object.FindObjectsByType<LineRenderer>(FindObjectsSortMode.None))
        {
            if (line != null)
            {
                yield return line;
            }
        }

        foreach (var trail in UnityEngine.Object.FindObjectsByType<TrailRenderer>(FindObjectsSortMode.None))
        {
            if (trail != null)
            {
                yield return trail;
            }
        }
    }

    /// <summary>
    /// Particle renderers that can draw long streaks: those with trails on or stretched billboards.
    /// One is skipped only when both are absent.
    /// </summary>
    private static IEnumerable<ParticleSystemRenderer> Streaky()
    {
        foreach (var meter in UnityEngine.Object.FindObjectsByType<ParticleSystemRenderer>(FindObjectsSortMode.None))
        {
            if (meter == null)
            {
                continue;
            }

            var system = meter.GetComponent<ParticleSystem>();
            if (system == null)
            {
                continue;
            }

            // Skipped only when neither trails nor Stretch mode is in use.
            if (!system.trails.enabled && meter.renderMode != ParticleSystemRenderMode.Stretch)
            {
                continue;
            }

            yield return meter;
        }
    }

    /// <summary>
    /// On first sight a renderer only gets an entry; on later ticks its biggest jump is updated
    /// from the transform position.
    /// </summary>
    private static void Track()
    {
        var step = TestPilot.Instance != null ? TestPilot.Instance.Running : "";
        // Particle renderers are tracked as well, so their age and jump can be written in the
        // dump.
        foreach (var r in Lines().Concat(Streaky().Cast<Renderer>()))
        {
            var id = r.GetInstanceID();
            var at = r.transform.position;
            if (!Known.TryGetValue(id, out var seen))
            {
                // Jump starts at zero because the first tick has nothing to compare against.
                Known[id] = new Seen { At = Time.time, When = DateTime.Now.ToString("HH:mm:ss.fff", Plain), Step = step, Was = at };
                continue;
            }

            // Moving from (0,0,0) to (3,4,0) in one tick gives 5, which replaces Jump only if
            // larger.
            var moved = Vector3.Distance(at, seen.Was);
            if (moved > seen.Jump)
            {
                seen.Jump = moved;
                seen.JumpStep = step;
            }

            // Updated on every tick, so Jump is the largest single-tick step, not the total drift.
            seen.Was = at;
        }
    }

    /// <summary>The points a line hangs between, in the world.</summary>
    internal static Vector3[] Points(Renderer r)
    {
        // Line renderers may keep local points; these are moved into world space so segment
        // lengths and screen tests use world metres.
        if (r is LineRenderer line)
        {
            var points = new Vector3[line.positionCount];
            line.GetPositions(points);
            if (!line.useWorldSpace)
            {
                for (int i = 0; i < points.Length; i++)
                {
                    points[i] = line.transform.TransformPoint(points[i]);
                }
            }

            return points;
        }

        // Trail points are used without any conversion.
        if (r is TrailRenderer trail)
        {
            var points = new Vector3[trail.positionCount];
            trail.GetPositions(points);
            return points;
        }

        // Any other renderer has no points, so Longest returns 0 and the line can never fail
        // Guard.
        return new Vector3[0];
    }

    /// <summary>The longest single segment of a line, and where it starts.</summary>
    internal static float Longest(Vector3[] at, out int from)
    {
        // Stays -1 when there are fewer than two points or every segment has zero length.
        from = -1;
        float longest = 0f;
        // Points (0,0,0), (0,0,6), (0,0,46) give segments of 6 and 40; the result is 40 with from
        // = 1. The strict comparison keeps the earlier segment on ties.
        for (int i = 1; i < at.Length; i++)
        {
            var d = Vector3.Distance(at[i - 1], at[i]);
            if (d > longest)
            {
                longest = d;
                from = i - 1;
            }
        }

        return longest;
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal mark in the JSON on any locale, e.g.
    /// "1.0,2.5,-3.0".
    /// </summary>
    private static string V(Vector3 v) => v.x.ToString("0.0", Plain) + "," + v.y.ToString("0.0", Plain) + "," + v.z.ToString("0.0", Plain);
    private static string C(Color c) => c.r.ToString("0.00", Plain) + "," + c.g.ToString("0.00", Plain) + "," + c.b.ToString("0.00", Plain) + "," + c.a.ToString("0.00", Plain);
    /// <summary>
    /// Up to three decimals with trailing zeros dropped: 3.14159 gives "3.142" and 12.5 gives
    /// "12.5".
    /// </summary>
    private static string F(float f) => f.ToString("0.###", Plain);

    /// <summary>
    /// Makes a string fit inside a JSON string on one line. Null becomes empty, which covers a
    /// missing running step.
    /// </summary>
    private static string Esc(string s)
    {
        if (s == null)
        {
            return "";
        }

        var b = new StringBuilder(s.Length + 8);
        foreach (var ch in s)
        {
            if (ch == '"' || ch == '\\')
            {
                // Quotes and backslashes get a leading backslash.
                b.Append('\\').Append(ch);
            }
            else if (ch < ' ')
            {
                // Control characters, newlines among them, become spaces, so a record never spans
                // two lines of the file.
                b.Append(' ');
            }
            else
            {
                b.Append(ch);
            }
        }

        return b.ToString();
    }

    /// <summary>
    /// Names from the top down, joined by '/', e.g. "root/a/b".
    /// </summary>
    private static string PathOf(Transform t)
    {
        var names = new List<string>();
        // At most 12 levels are taken, counted from the object upward, so deeper hierarchies lose
        // their topmost names.
        for (var at = t; at != null && names.Count < 12; at = at.parent)
        {
            names.Add(at.name);
        }

        names.Reverse();
        return string.Join("/", names.ToArray());
    }

    /// <summary>What else is on the object and its root, so the line's maker can be told.</summary>
    private static string Makers(Transform t)
    {
        // Lists up to eight "Assembly:Type@object" entries from the object and its root, leaving
        // out transforms, renderers, mesh filters and particle systems.
        var names = new List<string>();
        var places = new List<Transform>();
        places.Add(t);
        // When the object is its own root, the same transform is read twice; Contains keeps the
        // names from repeating.
        places.Add(t.root);
        for (var i = 0; i < places.Count; i++)
        {
            foreach (var c in places[i].GetComponents<Component>())
            {
                // Null components, such as missing scripts, are skipped.
                if (c == null || c is Transform || c is Renderer || c is MeshFilter || c is ParticleSystem)
                {
                    continue;
                }

                var type = c.GetType();
                var name = type.Assembly.GetName().Name + ":" + type.Name + "@" + places[i].name;
                if (!names.Contains(name) && names.Count < 8)
                {
                    names.Add(name);
                }
            }
        }

        return string.Join(" ", names.ToArray());
    }

    /// <summary>
    /// A line is Megin when it or one of its parents is named MPL_, or carries a
    /// component from the lodge assembly.
    /// </summary>
    private static bool Megin(Transform t)
    {
        // Walks up to the root with no depth limit. At each level the name prefix (ordinal,
        // case-sensitive) is checked before the components.
        for (var at = t; at != null; at = at.parent)
        {
            if (at.name.StartsWith("MPL_", StringComparison.Ordinal))
            {
                return true;
            }

            foreach (var component in at.GetComponents<Component>())
            {
                if (component != null && component.GetType().Assembly.GetName().Name == LodgeAssembly)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Fraction of a segment's 21 evenly spaced samples that lie in front of the camera and inside
    /// the viewport. For example, 11 visible samples give about 0.524. With no camera it returns
    /// -1.
    /// </summary>
    private static float OnScreen(Camera eye, Vector3 a, Vector3 b)
    {
        if (eye == null)
        {
            return -1f;
        }

        int seen = 0;
        const int steps = 20;
        for (int i = 0; i <= steps; i++)
        {
            var p = eye.WorldToViewportPoint(Vector3.Lerp(a, b, (float)i / steps));
            // z must be positive, or points behind the camera would still project into 0..1.
            if (p.z > 0f && p.x >= 0f && p.x <= 1f && p.y >= 0f && p.y <= 1f)
            {
                seen++;
            }
        }

        return (float)seen / (steps + 1);
    }

    private static Camera Eye()
    {
        // Prefers the Camera on the game camera object; if that has none, the result is null and
        // OnScreen gives -1.
        return GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
    }

    /// <summary>The check through dev5's drops: any line left anywhere, including by a decoration.</summary>
    internal static void Dump(string shot, TestPilot.Check check)
    {
        // Write and Guard share one try, so a failed write skips the verdict and only leaves a
        // note on the check.
        try
        {
            Write(shot);
            if (check != null)
            {
                Guard(shot, check);
            }
        }
        catch (Exception e)
        {
            TestPilot.Log("strays dump " + shot + ": " + e);
            check?.Note("strays dump failed: " + e.Message);
        }

        // Extra pictures are taken only in deep mode with a check, and never for shots named
        // meginshow_real_ or meginshow_combo_.
        if (!_deep || check == null || shot.StartsWith("meginshow_real_", StringComparison.Ordinal) || shot.StartsWith("meginshow_combo_", StringComparison.Ordinal))
        {
            return;
        }

        // The plain frame is captured first, before anything is hidden.
        Screen(shot, check);
        // Each Without restores its renderers before the next one runs, so each picture lacks
        // exactly one kind: trailed particles, then all particles, then lines and trails.
        Without(shot, "notrails", (Renderer r) => r is ParticleSystemRenderer p && p.GetComponent<ParticleSystem>() != null && p.GetComponent<ParticleSystem>().trails.enabled);
        Without(shot, "noparticles", (Renderer r) => r is ParticleSystemRenderer);
        Without(shot, "nolines", (Renderer r) => r is LineRenderer || r is TrailRenderer);
    }

    /// <summary>Every Megin decoration in the frame, named and measured, with a verdict.</summary>
    private static void Guard(string shot, TestPilot.Check check)
    {
        // Judges only enabled, active Megin line and trail renderers; particle streaks are written
        // in the dump but never judged.
        int left = 0;
        var guilty = new List<string>();
        foreach (var r in Lines())
        {
            if (!r.enabled || !r.gameObject.activeInHierarchy || !Megin(r.transform))
            {
                continue;
            }

            var at = Points(r);
            var longest = Longest(at, out _);
            // A renderer Track has not seen yet has age 0, so it can fail only by being 40 m or
            // longer.
            Known.TryGetValue(r.GetInstanceID(), out var seen);
            var age = seen != null ? Time.time - seen.At : 0f;
            if (longest >= StrayLength || (longest >= StraightPiece && age >= StraySeconds))
            {
                // Entries read like "MPL_StrayProbeFar 50 m, 0.0 s".
                guilty.Add(PathOf(r.transform) + " " + longest.ToString("0", Plain) + " m, " + age.ToString("0.0", Plain) + " s");
            }
        }

        left = guilty.Count;
        check.Put("strays_" + shot, left);
        check.Put("wind_lines_hidden", Calmed.Count);
        // The check fails when any entry exists, and the list is cut to 300 characters.
        check.Expect(left == 0, "Megin line left behind at " + shot + ": "
            + TestPilot.Short(string.Join("; ", guilty.ToArray()), 300));
    }

    /// <summary>
    /// The check tested against lines that are made on purpose: one line left standing too
    /// long and one far too long, both of which the check must catch.
    /// </summary>
    internal static IEnumerator SelfTest(TestPilot.Check c)
    {
        // Probes go 2 m above the local player, or at the origin without one.
        var at = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position + Vector3.up * 2f : Vector3.zero;
        // An 8 m line is above StraightPiece but below StrayLength, so it can only be caught by
        // age. That needs Watch (started by Begin) to see it early; otherwise its age reads 0 and
        // it passes.
        var old = Probe("MPL_StrayProbeOld", at, at + Vector3.forward * 8f);
        yield return new WaitForSeconds(5.5f);
        // Each probe is judged on its own check, so the expected failure does not mark c.
        var aged = new TestPilot.Check(c.Suite, "probe");
        Guard("probe_old", aged);
        // Destroy takes effect at the end of the frame.
        UnityEngine.Object.Destroy(old);

        // A 50 m line fails on length alone, so one frame is enough.
        var far = Probe("MPL_StrayProbeFar", at, at + Vector3.forward * 50f);
        yield return null;
        var beyond = new TestPilot.Check(c.Suite, "probe");
        Guard("probe_far", beyond);
        UnityEngine.Object.Destroy(far);

        // Both flags are true only when each probe check failed.
        c.Put("old_line_caught", aged.Status == "FAIL");
        c.Put("far_line_caught", beyond.Status == "FAIL");
        c.Expect(aged.Status == "FAIL", "the line check let an 8 m Megin line stay " + 5.5f.ToString("0.0", Plain) + " s");
        c.Expect(beyond.Status == "FAIL", "the line check let a " + 50f.ToString("0", Plain) + " m Megin line through");
        // The probes are destroyed; they are read next frame,
        // once the engine has dropped them.
        yield return null;
        // This passes only if no other Megin line in the scene is stray at this moment.
        var clean = new TestPilot.Check(c.Suite, "probe");
        Guard("probe_clean", clean);
        c.Expect(clean.Status == "PASS", "the line check still fails after the probes are gone: " + string.Join("; ", clean.Notes.ToArray()));
    }

    /// <summary>
    /// Builds a two-point world-space line named after the probe. The MPL_ prefix makes it Megin,
    /// and zero width keeps it invisible while it still counts as enabled and active.
    /// </summary>
    private static GameObject Probe(string name, Vector3 from, Vector3 to)
    {
        var o = new GameObject(name);
        var line = o.AddComponent<LineRenderer>();
        line.useWorldSpace = true;
        line.positionCount = 2;
        line.SetPosition(0, from);
        line.SetPosition(1, to);
        line.startWidth = 0f;
        line.endWidth = 0f;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        return o;
    }

    /// <summary>
    /// The game's own frame at full screen size, saved beside the shot.
    /// </summary>
    private static void Screen(string shot, TestPilot.Check c)
    {
        try
        {
            // With no active render texture, ReadPixels reads the screen; the previous target is
            // put back afterwards.
            var saved = RenderTexture.active;
            RenderTexture.active = null;
            var read = new Texture2D(UnityEngine.Screen.width, UnityEngine.Screen.height, TextureFormat.RGB24, false);
            read.ReadPixels(new Rect(0, 0, UnityEngine.Screen.width, UnityEngine.Screen.height), 0, 0);
            read.Apply();
            RenderTexture.active = saved;
            // Saved as <shot>_<Tag>_screen.png in the shot folder, and the path is recorded on the
            // check.
            var png = Path.Combine(PilotDev5.ShotDir(), shot + "_" + TestPilot.Instance.Tag + "_screen.png");
            File.WriteAllBytes(png, read.EncodeToPNG());
            UnityEngine.Object.Destroy(read);
            c.Put("screen_" + shot, png);
        }
        catch (Exception e)
        {
            TestPilot.Log("strays screen " + shot + ": " + e.Message);
        }
    }

    /// <summary>
    /// The whole frame again with one kind of renderer hidden, so what each kind draws can
    /// be told apart. No check reads this picture.
    /// </summary>
    private static void Without(string shot, string label, Func<Renderer, bool> hide)
    {
        // Disables the matching enabled renderers, renders one picture, then re-enables only those
        // it disabled, even when rendering throws.
        var hidden = new List<Renderer>();
        try
        {
            foreach (var r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            {
                // Renderers that are already off are left alone, so the finally block does not
                // turn them on.
                if (r == null || !r.enabled || !hide(r))
                {
                    continue;
                }

                r.enabled = false;
                hidden.Add(r);
            }

            // Written as <shot>_<Tag>_<label>.png next to the screen capture.
            PilotDev5.Render(Path.Combine(PilotDev5.ShotDir(), shot + "_" + TestPilot.Instance.Tag + "_" + label + ".png"));
            TestPilot.Log("strays " + label + " " + shot + " hid " + hidden.Count);
        }
        catch (Exception e)
        {
            TestPilot.Log("strays " + label + " " + shot + ": " + e.Message);
        }
        finally
        {
            foreach (var r in hidden)
            {
                if (r != null)
                {
                    r.enabled = true;
                }
            }
        }
    }

    private static void Write(string shot)
    {
        // A Track pass first gives new renderers an entry and refreshes their positions before
        // they are written.
        Track();
        var eye = Eye();
        var player = Player.m_localPlayer;
        var me = player != null ? player.transform.position : Vector3.zero;
        var b = new StringBuilder(4096);
        b.Append("{\"shot\":\"").Append(Esc(shot)).Append("\",\"t\":\"").Append(DateTime.Now.ToString("HH:mm:ss.fff", Plain)).Append("\",\"step\":\"").Append(Esc(TestPilot.Instance?.Running)).Append("\",\"time\":").Append(F(Time.time));
        b.Append(",\"player\":\"").Append(V(me)).Append("\",\"camera\":\"").Append(eye != null ? V(eye.transform.position) : "").Append("\",\"wind_lines_hidden\":").Append(Calmed.Count).Append(",\"items\":[");
        // n and longs count only line and trail items; longs counts drawn ones whose longest
        // segment is at least 12 m.
        int n = 0, longs = 0;
        bool first = true;
        // Every line and trail is written, drawn or not, Megin or not.
        foreach (var r in Lines())
        {
            var drawn = r.enabled && r.gameObject.activeInHierarchy;
            var at = Points(r);
            var longest = Longest(at, out var seg);
            float total = 0f;
            for (int i = 1; i < at.Length; i++) total += Vector3.Distance(at[i - 1], at[i]);
            // Ends of the longest segment. Without one, the first and last points are used, or the
            // object's position when there are no points.
            var from = seg >= 0 ? at[seg] : (at.Length != 0 ? at[0] : r.transform.position);
            var to = seg >= 0 ? at[seg + 1] : (at.Length != 0 ? at[at.Length - 1] : r.transform.position);
            Known.TryGetValue(r.GetInstanceID(), out var seen);

            n++;
            if (drawn && longest >= Long) longs++;
            if (!first) b.Append(',');
            first = false;
            b.Append("{\"kind\":\"").Append(r is TrailRenderer ? "trail" : "line").Append("\",\"drawn\":").Append(drawn ? "true" : "false");
            b.Append(",\"visible\":").Append(r.isVisible ? "true" : "false").Append(",\"megin\":").Append(Megin(r.transform) ? "true" : "false");
            b.Append(",\"path\":\"").Append(Esc(PathOf(r.transform))).Append('"');
            b.Append(",\"makers\":\"").Append(Esc(Makers(r.transform))).Append('"');
            b.Append(",\"points\":").Append(at.Length);
            b.Append(",\"start\":\"").Append(at.Length != 0 ? V(at[0]) : "").Append("\",\"end\":\"").Append(at.Length != 0 ? V(at[at.Length - 1]) : "").Append('"');
            b.Append(",\"longest\":").Append(F(longest)).Append(",\"longest_from\":\"").Append(V(from)).Append("\",\"longest_to\":\"").Append(V(to)).Append('"');
            b.Append(",\"total\":").Append(F(total)).Append(",\"from_player\":").Append(F(Vector3.Distance(from, me))).Append(",\"on_screen\":").Append(F(OnScreen(eye, from, to)));
            if (r is LineRenderer line)
            {
                b.Append(",\"world\":").Append(line.useWorldSpace ? "true" : "false").Append(",\"loop\":").Append(line.loop ? "true" : "false");
                b.Append(",\"width\":\"").Append(F(line.startWidth)).Append('/').Append(F(line.endWidth)).Append('x').Append(F(line.widthMultiplier)).Append('"');
                b.Append(",\"colour\":\"").Append(C(line.startColor)).Append('/').Append(C(line.endColor)).Append('"');
            }
            else if (r is TrailRenderer trail)
            {
                b.Append(",\"trail_time\":").Append(F(trail.time)).Append(",\"emitting\":").Append(trail.emitting ? "true" : "false");
                b.Append(",\"width\":\"").Append(F(trail.startWidth)).Append('/').Append(F(trail.endWidth)).Append('x').Append(F(trail.widthMultiplier)).Append('"');
                b.Append(",\"colour\":\"").Append(C(trail.startColor)).Append('/').Append(C(trail.endColor)).Append('"');
            }

            var material = r.sharedMaterial;
            b.Append(",\"material\":\"").Append(Esc(material != null ? material.name : "none")).Append('"');
            if (seen != null)
            {
                b.Append(",\"age\":").Append(F(Time.time - seen.At)).Append(",\"first_seen\":\"").Append(seen.When).Append("\",\"first_step\":\"").Append(Esc(seen.Step)).Append('"');
                b.Append(",\"biggest_jump\":").Append(F(seen.Jump));
            }

            b.Append('}');
        }

        foreach (var meter in Streaky())
        {
            var system = meter.GetComponent<ParticleSystem>();
            if (!meter.gameObject.activeInHierarchy || system.particleCount == 0)
            {
                continue;
            }

            // The shared buffer grows to the largest count seen and is reused; it never shrinks.
            if (_bits.Length < system.particleCount)
            {
                _bits = new ParticleSystem.Particle[system.particleCount];
            }

            int alive = system.GetParticles(_bits);
            float fastest = 0f, widest = 0f;
            for (int i = 0; i < alive; i++)
            {
                fastest = Mathf.Max(fastest, _bits[i].totalVelocity.magnitude);
                widest = Mathf.Max(widest, _bits[i].GetCurrentSize(system));
            }

            var main = system.main;
            var trails = system.trails;
            // Estimated streak length. With trails: speed × max start lifetime × max trail
            // lifetime, e.g. 10 × 2 × 0.5 = 10. Stretched: size × lengthScale + speed ×
            // velocityScale, e.g. 1 × 2 + 20 × 0.5 = 12.
            var streak = trails.enabled
                ? fastest * main.startLifetime.constantMax * trails.lifetime.constantMax
                : widest * meter.lengthScale + fastest * meter.velocityScale;
            // Stretched systems under 12 m are left out; trailed systems are always written.
            if (!trails.enabled && streak < Long)
            {
                continue;
            }

            Known.TryGetValue(meter.GetInstanceID(), out var seen);
            b.Append(",{\"kind\":\"").Append(trails.enabled ? "particle trails" : "stretched particles").Append("\",\"drawn\":").Append(meter.enabled ? "true" : "false").Append(",\"visible\":").Append(meter.isVisible ? "true" : "false");
            b.Append(",\"megin\":").Append(Megin(meter.transform) ? "true" : "false").Append(",\"path\":\"").Append(Esc(PathOf(meter.transform))).Append("\",\"makers\":\"").Append(Esc(Makers(meter.transform))).Append('"');
            b.Append(",\"count\":").Append(alive).Append(",\"space\":\"").Append(main.simulationSpace).Append("\",\"speed\":").Append(F(fastest)).Append(",\"streak\":").Append(F(streak));
            b.Append(",\"bounds_centre\":\"").Append(V(meter.bounds.center)).Append("\",\"bounds_size\":\"").Append(V(meter.bounds.size)).Append("\",\"object_at\":\"").Append(V(meter.transform.position)).Append('"');
            // Trailed systems report their trail material, others their shared material.
            b.Append(",\"material\":\"").Append(Esc(trails.enabled ? (meter.trailMaterial != null ? meter.trailMaterial.name : "none") : (meter.sharedMaterial != null ? meter.sharedMaterial.name : "none"))).Append('"');
            if (seen != null)
            {
                b.Append(",\"age\":").Append(F(Time.time - seen.At)).Append(",\"biggest_jump\":").Append(F(seen.Jump));
            }

            b.Append('}');
        }

        // Closes the items array. The line counts leave out particle entries.
        b.Append("],\"lines\":").Append(n).Append(",\"long\":").Append(longs).Append('}');
        // One JSON object per line, appended to the file chosen in Begin.
        File.AppendAllText(_file, b + "\n");
    }

    /// <summary>
    /// Reusable particle buffer for Write, starting at 256 entries.
    /// </summary>
    private static ParticleSystem.Particle[] _bits = new ParticleSystem.Particle[256];
}
