/*
 * Measures how the player's cape and worn kit look on screen by rendering the camera's view more
 * than once, once as it is and once with those renderers switched off, and comparing the frames
 * pixel by pixel. Move walks the player to a flat, dry, sunlit place first, and Shot then parks
 * the camera around him, grabs the frames and fills Reading objects through Tally. With probe or
 * shade set, Shot also turns the sun light off to see how much of the light on the kit is
 * sunlight, and renders only the kit's layers over black to find exactly which pixels the cape and
 * kit cover. Grab is the one place that renders, and it puts back the camera target, the active
 * texture and every renderer it hid. Shot must run as a coroutine; it switches the game camera and
 * HUD off while it works and restores them before its final wait.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class PilotKitMeter
    {
        /// <summary>
        /// Seconds Shot waits, in real time, after restoring the camera and HUD.
        /// </summary>
        internal const float SunLine = 0.3f;
        /// <summary>
        /// The measuring frames are half the width and height of the saved pictures, a quarter of
        /// the pixels.
        /// </summary>
        internal const int MeterWide = 960;
        internal const int MeterHigh = 540;
        internal const int EnoughPixels = 400;
        const int Wide = 1920, High = 1080;
        /// <summary>
        /// A pixel counts as drawn by the kit when the summed difference of its three channels from
        /// the frame without the kit is at least this. (100,100,100) against (110,110,110) differs
        /// by 30 and is skipped.
        /// </summary>
        const int Diff = 36;
        const int Edge = 10;          // hits this far apart count as a border between them
        /// <summary>
        /// A pixel is near white only when red, green and blue are all at least this.
        /// </summary>
        internal const byte Near = 200;
        /// <summary>
        /// Luminance from 0 to 1 at or above which a pixel counts as glare.
        /// </summary>
        internal const double Bright = 0.9;
        /// <summary>
        /// Metres the camera must stay above the ground under it.
        /// </summary>
        const float Clearance = 0.6f;

        /// <summary>
        /// Both layer masks are looked up once and cached; a result of 0 is not cached, so it is
        /// asked for again on each use.
        /// </summary>
        static int _solid;
        static int Solid => _solid == 0
            ? _solid = LayerMask.GetMask("Default", "static_solid", "Default_small", "terrain", "piece", "vehicle") : _solid;
        static int _ground;
        static int GroundMask => _ground == 0 ? _ground = LayerMask.GetMask("terrain", "static_solid") : _ground;

        /// <summary>
        /// One measurement of the pixels a part covers; Tally fills every field, and a Reading with
        /// Count 0 has all medians and shares at 0.
        /// </summary>
        internal sealed class Reading
        {
            internal int Count;
            internal int R, G, B;          // medians over the lit pixels of the kit
            internal float NearWhite;      // share of lit pixels that are near white
            internal float Mean;           // average brightness 0..1 of the lit pixels
            internal float Glare;          // share of lit pixels at full sun
            internal int Value;            // median of max(R,G,B) - how LIGHT the pixels are
            internal int Tint;             // median of max-min - how coloured they are
            /// <summary>
            /// One log line with the shares as percentages and the mean to two places, the same in
            /// every culture.
            /// </summary>
            internal string Line => Count + " px, median " + R + "," + G + "," + B +
                ", light " + Value + ", colour " + Tint + ", near white " + Pct(NearWhite) +
                ", glare " + Pct(Glare) + ", mean " + Mean.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 0.123 becomes "12.3%".
        /// </summary>
        internal static string Pct(float share) =>
            (share * 100f).ToString("0.0", CultureInfo.InvariantCulture) + "%";

        // The way toward the sun, flat on the ground.
        internal static Vector3 SunWay()
        {
            // With no environment manager or no directional light, the way falls back to world
            // forward.
            Light sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
            Vector3 to = sun != null ? -sun.transform.forward : Vector3.forward;
            // Flattened so only the compass direction is left; a sun straight overhead leaves
            // almost nothing and also falls back to forward.
            to.y = 0f;
            return to.sqrMagnitude < 0.01f ? Vector3.forward : to.normalized;
        }

        // The renderers of what hangs on his shoulders - the cape.
        internal static List<Renderer> Cape(Player p)
        {
            var parts = new List<Renderer>();
            VisEquipment vis = p != null ? p.GetVisEquipment() : null;
            // The shoulder items are read from a private field by reflection; when it cannot be
            // read, the cape is an empty list.
            List<GameObject> worn = vis != null
                ? Traverse.Create(vis).Field("m_shoulderItemInstances").GetValue<List<GameObject>>() : null;
            if (worn == null) return parts;
            foreach (GameObject item in worn)
            {
                if (item == null) continue;
                foreach (Renderer r in item.GetComponentsInChildren<Renderer>(false))
                {
                    // Particle, trail and line renderers are left out, so only solid meshes take
                    // part when the cape is hidden.
                    if (r != null && !(r is ParticleSystemRenderer) && !(r is TrailRenderer) && !(r is LineRenderer))
                    {
                        parts.Add(r);
                    }
                }
            }
            return parts;
        }

        // The materials the cape draws with, each once.
        internal static List<Material> CapeMaterials(Player p)
        {
            var look = new List<Material>();
            var seen = new HashSet<Material>();
            foreach (Renderer r in Cape(p))
            {
                foreach (Material m in r.sharedMaterials)
                {
                    // The set keeps a material that several renderers share from being listed
                    // twice.
                    if (m != null && seen.Add(m)) look.Add(m);
                }
            }
            return look;
        }

        // The materials the worn kit draws with, each once.
        internal static List<Material> KitMaterials(Player p)
        {
            var look = new List<Material>();
            var seen = new HashSet<Material>();
            foreach (Renderer r in PilotKitLook.Worn(p))
            {
                foreach (Material m in r.sharedMaterials)
                {
                    if (m != null && seen.Add(m)) look.Add(m);
                }
            }
            return look;
        }

        // The height of the ground under a point - the game's ground check where it answers,
        // otherwise the shape of the land from WorldGenerator.
        static float Height(Vector3 at)
        {
            float n;
            // The zone system's answer is taken first; the generated terrain height is used only
            // when it gives none, and the point's own height when neither exists.
            if (ZoneSystem.instance != null
                && ZoneSystem.instance.GetGroundHeight(at, out n)) return n;
            return WorldGenerator.instance == null
                ? at.y : WorldGenerator.instance.GetHeight(at.x, at.z);
        }

        // The camera's place, raised until it is above the ground and can see him.
        static Vector3 Place(Player p, Vector3 focus, float turn, float far, float up, out float raised)
        {
            // The camera is turned around him by `turn` degrees from his own heading, so 0 is in
            // front of him and 180 behind.
            Vector3 pick = Quaternion.Euler(0f, turn + p.transform.eulerAngles.y, 0f) * Vector3.forward;
            Vector3 hold = focus + pick * far + Vector3.up * up;
            float start = hold.y;
            // At most eight tries: each raises the camera by 0.35 m, or straight to the ground
            // plus Clearance when that is higher, until it is above the ground and the line to the
            // focus misses terrain and static solids.
            for (int step = 0; step < 8; step++)
            {
                float ground = Height(hold);
                bool buried = hold.y < ground + Clearance;
                bool blocked = Physics.Linecast(hold, focus, GroundMask, QueryTriggerInteraction.Ignore);
                if (!buried && !blocked) break;
                hold.y = Mathf.Max(hold.y + 0.35f, ground + Clearance);
            }
            // How far it was lifted from the asked height; 0 when the first place was already
            // clear.
            raised = hold.y - start;
            return hold;
        }

        // Whether the sun reaches a place at all, and why not if it does not.
        internal static bool SunOpen(Vector3 feet, out string why)
        {
            // Four tests in turn, each returning false with a reason: no sun or a sun below the
            // horizon, terrain or static solid within 400 m toward it, any solid within 60 m of
            // the body, then trees in a band on the ground.
            why = "";
            Light sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
            if (sun == null) { why = "no sun"; return false; }
            Vector3 to = -sun.transform.forward;
            // Below about 1 degree of elevation the sun counts as down.
            if (to.y <= 0.02f) { why = "the sun is down"; return false; }
            Vector3 flat = new Vector3(to.x, 0f, to.z);
            float reach = flat.magnitude;
            flat = reach < 1e-4f ? Vector3.forward : flat / reach;
            // Rise per metre of ground toward the sun, the tangent of its height; a sun at 45
            // degrees gives 1. The divisor is kept at 0.05 or more.
            float per = to.y / Mathf.Max(0.05f, reach);
            // One ray at shoulder height against terrain and static solids only, reaching far for
            // hills and cliffs.
            if (Physics.Raycast(feet + Vector3.up * 1.1f, to, out RaycastHit own, 400f, GroundMask, QueryTriggerInteraction.Ignore))
            {
                why = "the sun is behind " + Name(own.collider) + " " + own.distance.ToString("F0", CultureInfo.InvariantCulture) + " m away";
                return false;
            }
            // the head as well as the shoulders
            foreach (float at in new[] { 0.5f, 1.1f, 1.7f })
            {
                // A 0.4 m thick sphere at three heights, against the wider solid mask including
                // pieces and vehicles.
                if (Physics.SphereCast(feet + Vector3.up * at, 0.4f, to, out RaycastHit hit, 60f, Solid, QueryTriggerInteraction.Ignore))
                {
                    why = "the sun is blocked " + at.ToString("0.0", CultureInfo.InvariantCulture) + " m up by " + Name(hit.collider) + " " +
                        hit.distance.ToString("F0", CultureInfo.InvariantCulture) + " m away";
                    return false;
                }
            }
            // Trees standing in the band toward the sun.
            float band = Mathf.Min(80f, 25f / Mathf.Max(0.05f, per));
            Vector3 out_ = flat;
            var marked = new HashSet<TreeBase>();
            // One sphere centred halfway along the band, 8 m larger than half the band, catches
            // colliders of every layer.
            foreach (Collider c in Physics.OverlapSphere(feet + out_ * (band * 0.5f), band * 0.5f + 8f, ~0, QueryTriggerInteraction.Ignore))
            {
                TreeBase tree = c != null ? c.GetComponentInParent<TreeBase>() : null;
                // A tree with many colliders is tested only once.
                if (tree == null || !marked.Add(tree)) continue;
                Vector3 to_ = tree.transform.position - feet;
                to_.y = 0f;
                float along = Vector3.Dot(to_, out_);
                float off = (to_ - out_ * along).magnitude;
                // A tree shades when it is at most 3 m behind him, nearer than the band ahead and
                // within 8 m to either side of the line to the sun.
                if (along > -3f && along < band && off < 8f)
                {
                    why = "a tree (" + tree.name + ") stands " + along.ToString("F0", CultureInfo.InvariantCulture) + " m toward the sun";
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Reports the networked object a collider belongs to where there is one, else the
        /// collider's own name.
        /// </summary>
        static string Name(Collider hit)
        {
            if (hit == null) return "-";
            ZNetView view = hit.GetComponentInParent<ZNetView>();
            return view != null ? view.name : hit.name;
        }

        /// <summary>
        /// Lets the caller read Move's result after the coroutine ends.
        /// </summary>
        internal sealed class Moved { internal bool Done; }

        // Goes somewhere flat, dry and open to the sun a little way off. A round with no such
        // place says so and leaves Done false.
        internal static IEnumerator Move(TestPilot.Check c, Player p, string tag, int round, Moved into)
        {
            // Cleared first, so a missing player or a failed search leaves it false.
            into.Done = false;
            if (p == null) yield break;
            Vector3 from = p.transform.position;
            // Six distances times twelve headings 30 degrees apart, nearest ring first. Each round
            // shifts the headings by 15 degrees, so round 0 tries 0, 30, 60 and round 1 tries 15,
            // 45, 75.
            foreach (float step in new[] { 30f, 50f, 75f, 100f, 130f, 160f })
            {
                for (int k = 0; k < 12; k++)
                {
                    Vector3 there = from + Quaternion.Euler(0f, k * 30f + round * 15f, 0f) * Vector3.forward * step;
                    if (!PilotDev5.DryFlat(there, 1f)) continue;
                    // Set to the ground height so SunOpen casts from the feet there.
                    there.y = Height(there);
                    string why;
                    if (!SunOpen(there, out why)) continue;
                    yield return PilotDev5.TeleportNear(there, c, 0f);
                    // Gives the world time to settle after the teleport before the new place is
                    // recorded.
                    yield return new WaitForSeconds(4f);
                    c.Put(tag + "_moved_" + round.ToString(), from.ToString("F0") + " to " + p.transform.position.ToString("F0"));
                    into.Done = true;
                    yield break;
                }
            }
            c.Put(tag + "_moved_" + round.ToString(),
                "no open flat meadow within 160 m of " + from.ToString("F0"));
        }

        /// <summary>
        /// All the readings one call to Shot can fill; the four In and Shade readings stay empty
        /// unless shade was asked for.
        /// </summary>
        internal sealed class Taken
        {
            internal readonly Reading Cape = new Reading();
            internal readonly Reading Kit = new Reading();
            internal readonly Reading CapeIn = new Reading();    // just the cape, where the fabric covers HIM
            internal readonly Reading KitIn = new Reading();
            internal readonly Reading ShadeCape = new Reading();  // and with the sun off
            internal readonly Reading ShadeKit = new Reading();
            internal bool Shaded;
            internal float Raised;     // how far the camera had to be lifted to see him at all
            internal float Daylight = -1f;   // ArmourShade's own measure of the sun where he stood
            internal string Path = "";
            /// <summary>
            /// How much of the light on the kit the sun gives, from 0 to 1; stays -1 unless probe
            /// was asked for.
            /// </summary>
            internal float Sun = -1f;
        }

        // Takes the pictures of one face and measures the player's cape and kit in them -
        // and, when asked, again with the sun turned off.
        internal static IEnumerator Shot(TestPilot.Check c, string name, Player p, float turn, Taken into, float far = 2.1f, float up = 0.15f, float lift = 1f, bool save = true, bool probe = false, bool shade = false)
        {
            // Falls back to the main camera when there is no game camera.
            Camera cam = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
            if (cam == null || TestPilot.Instance == null || p == null) yield break;

            // The game camera is switched off so it does not move the camera back, and the HUD is
            // hidden so it is not in the frames; both states are kept to be restored at the end.
            bool was = GameCamera.instance != null && GameCamera.instance.enabled;
            if (GameCamera.instance != null) GameCamera.instance.enabled = false;
            bool hud = Hud.instance != null && Hud.instance.gameObject.activeSelf;
            Hud.instance?.gameObject.SetActive(false);
            // Motion blur has no business in an inspection.
            if (CameraEffects.instance != null)
            {
                Traverse.Create(CameraEffects.instance).Method("SetMotionBlur", new Type[] { typeof(bool) }).GetValue(new object[] { false });
            }

            // Lifted until he is in the open and above the ground.
            float raised = 0f;
            // Placed again on six frames running, each from his current position, so the camera
            // follows him if he is still moving; `raised` keeps the last value.
            for (int k = 0; k < 6; k++)
            {
                Vector3 focus = p.transform.position + Vector3.up * lift;
                cam.transform.position = Place(p, focus, turn, far, up, out raised);
                cam.transform.LookAt(focus);
                yield return null;
            }
            // Waits for the frame to finish drawing before rendering from it.
            yield return new WaitForEndOfFrame();

            string path = Path.Combine(PilotDev5.ShotDir(), name + "_" + TestPilot.Instance.Tag + ".png");
            try
            {
                // Refreshed at every shot, so each measures where he stands now.
                ArmourShade.Refresh();
                into.Daylight = ArmourShade.Sun;
                into.Raised = raised;
                if (save)
                {
                    Grab(cam, null, Wide, High, path);
                    into.Path = path;
                    c.Put("shot_" + name, path);
                }
                if (raised > 0.01f)
                {
                    c.Put("raised_" + name, raised.ToString("0.00", CultureInfo.InvariantCulture));
                }
                // The frame with everything, then one with the cape hidden and one with the kit
                // hidden; each comparison with the full frame leaves the pixels that part covers.
                Color32[] background = Grab(cam, null, MeterWide, MeterHigh, null);
                Color32[] without = Grab(cam, Cape(p), MeterWide, MeterHigh, null);
                Color32[] kit = Grab(cam, PilotKitLook.Worn(p), MeterWide, MeterHigh, null);
                Measure(background, without, into.Cape);
                Measure(background, kit, into.Kit);
                c.Put("cape_" + name, into.Cape.Line);
                c.Put("kit_" + name, into.Kit.Line);

                // `probe` and `shade` re-take the shot with the sun off.
                Light sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
                // Only when the sun exists and is on; with it already off there would be nothing
                // to compare.
                if ((probe || shade) && sun != null && sun.enabled)
                {
                    Color32[] unlit = null, tweak = null;
                    Color32[] plainIn = null, unlitCape = null, unlitKit = null;
                    // The post-process stack is turned off for the frames that cut the kit out.
                    Behaviour post = Post();
                    bool posts = post != null && post.enabled;
                    // Culling mask, clear flags and background are kept so the finally block
                    // restores the camera even if a grab throws.
                    int mask = cam.cullingMask;
                    CameraClearFlags clear = cam.clearFlags;
                    Color back = cam.backgroundColor;
                    sun.enabled = false;
                    try
                    {
                        if (probe)
                        {
                            unlit = Grab(cam, null, MeterWide, MeterHigh, null);
                        }
                        if (shade)
                        {
                            ArmourShade.Refresh();
                            tweak = Grab(cam, null, MeterWide, MeterHigh, null);
                            if (save) Grab(cam, null, Wide, High, Path.Combine(PilotDev5.ShotDir(), name + "_shade_" + TestPilot.Instance.Tag + ".png"));
                            if (posts) post.enabled = false;
                            // Only the layers the worn kit is on, over black.
                            int kitMask = 0;
                            foreach (Renderer r in PilotKitLook.Worn(p))
                            {
                                // One bit per layer any kit renderer is on, so other objects drop
                                // out of these frames.
                                if (r != null) kitMask |= 1 << r.gameObject.layer;
                            }
                            cam.cullingMask = kitMask;
                            cam.clearFlags = CameraClearFlags.SolidColor;
                            cam.backgroundColor = Color.black;
                            // Kit layers only, sun off, over black; hiding the cape or the kit
                            // then shows which pixels they cover, not just where their colour
                            // changed.
                            plainIn = Grab(cam, null, MeterWide, MeterHigh, null);
                            unlitCape = Grab(cam, Cape(p), MeterWide, MeterHigh, null);
                            unlitKit = Grab(cam, PilotKitLook.Worn(p), MeterWide, MeterHigh, null);
                        }
                    }
                    finally
                    {
                        cam.cullingMask = mask;
                        cam.clearFlags = clear;
                        cam.backgroundColor = back;
                        if (posts) post.enabled = true;
                        // The sun comes back on before the results are worked out, and ArmourShade
                        // is refreshed again so its value is back in daylight.
                        sun.enabled = true;
                        ArmourShade.Refresh();
                    }
                    if (probe)
                    {
                        // Compares the kit pixels of the sunlit frame with the same pixels of the
                        // sun-off full frame.
                        into.Sun = Share(background, kit, unlit);
                        c.Put("sun_" + name, into.Sun.ToString("0.00", CultureInfo.InvariantCulture));
                    }
                    if (shade)
                    {
                        // The lower Edge threshold suits these frames, where the kit is cut out
                        // against plain black.
                        bool[] withCape = Mask(plainIn, unlitCape);
                        bool[] withKit = Mask(plainIn, unlitKit);
                        // The same pixels are read in the sunlit frame and in the sun-off frame
                        // taken after ArmourShade was refreshed.
                        Inside(background, withCape, into.CapeIn);
                        Inside(background, withKit, into.KitIn);
                        Inside(tweak, withCape, into.ShadeCape);
                        Inside(tweak, withKit, into.ShadeKit);
                        into.Shaded = true;
                        c.Put("capein_" + name, into.CapeIn.Line);
                        c.Put("kitin_" + name, into.KitIn.Line);
                        c.Put("shadecape_" + name, into.ShadeCape.Line);
                        c.Put("shadekit_" + name, into.ShadeKit.Line);
                    }
                }
                // The sun as ArmourShade measured it where he stood.
                c.Put("daylight_" + name, into.Daylight.ToString("0.00", CultureInfo.InvariantCulture) + " " + ArmourShade.Why);
                Plugin.Log.LogInfo("[MPKITMETER] " + name
                    + " cape " + into.Cape.Line + " | kit " + into.Kit.Line
                    + " | sun " + into.Sun.ToString("0.00", CultureInfo.InvariantCulture)
                    + " | facing " + Facing(p).ToString("F0", CultureInfo.InvariantCulture)
                    + " | raised " + raised.ToString("0.00", CultureInfo.InvariantCulture)
                    + " | daylight " + into.Daylight.ToString("0.00", CultureInfo.InvariantCulture) + " " + ArmourShade.Why
                    + (into.Shaded ? " | in cape " + into.CapeIn.Line + " | in kit " + into.KitIn.Line
                                   + " | shade cape " + into.ShadeCape.Line + " | shade kit " + into.ShadeKit.Line : ""));
            }
            catch (Exception e)
            {
                // A failure is noted on the check; the HUD and camera are still restored below.
                c.Note("kit shot " + name + " failed: " + e.Message);
            }
            Hud.instance?.gameObject.SetActive(hud);
            if (GameCamera.instance != null) GameCamera.instance.enabled = was;

            yield return new WaitForSecondsRealtime(SunLine);
        }

        /// <summary>
        /// Same two-frame measurement as in Shot, from wherever the camera already is, without
        /// moving it or hiding the HUD.
        /// </summary>
        internal static Reading Meter(Camera cam, List<Renderer> part)
        {
            Reading reading = new Reading();
            Color32[] background = Grab(cam, null, MeterWide, MeterHigh, null);
            Color32[] kit = Grab(cam, part, MeterWide, MeterHigh, null);
            Measure(background, kit, reading);
            return reading;
        }

        /// <summary>
        /// Null when there are no camera effects or no post-processing component on them.
        /// </summary>
        static Behaviour Post() =>
            CameraEffects.instance == null ? null : CameraEffects.instance.GetComponent<UnityEngine.PostProcessing.PostProcessingBehaviour>();

        static bool[] Mask(Color32[] all, Color32[] without)
        {
            // Compared only over the shorter array, so the mask may be shorter than the frames.
            int count = Mathf.Min(all.Length, without.Length);
            bool[] mask = new bool[count];
            for (int i = 0; i < count; i++)
            {
                Color32 a = all[i], b = without[i];
                // Any summed channel difference of 10 or more marks a pixel as covered; a frame of
                // black background against a dark cloth difference of 12 still counts.
                mask[i] = Math.Abs(a.r - b.r) + Math.Abs(a.g - b.g) + Math.Abs(a.b - b.b) >= Edge;
            }
            return mask;
        }

        static void Inside(Color32[] look, bool[] inside, Reading into) => Tally(look, null, inside, into);

        // The angle between where he faces and where the sun is - 0 straight at the sun.
        internal static float Facing(Player p)
        {
            if (p == null) return -1f;
            Vector3 ahead = Vector3.ProjectOnPlane(p.transform.forward, Vector3.up);
            return Vector3.Angle(ahead, SunWay());
        }

        // Renders the camera's view at full size and writes it to disk.
        internal static void Save(Camera cam, string path) => Grab(cam, null, Wide, High, path);

        static Color32[] Grab(Camera cam, List<Renderer> hide, int wide, int high, string path)
        {
            // Only renderers that were on and were switched off here go in this list, so the
            // finally block turns back on just those.
            List<Renderer> hidden = new List<Renderer>();
            if (hide != null)
            {
                foreach (Renderer r in hide)
                {
                    if (r != null && r.enabled) { r.enabled = false; hidden.Add(r); }
                }
            }
            // A temporary target with a 24-bit depth buffer, handed back in the finally block.
            RenderTexture target = RenderTexture.GetTemporary(wide, high, 24);
            RenderTexture was = cam.targetTexture;
            RenderTexture active = RenderTexture.active;
            Texture2D shot = null;
            try
            {
                cam.targetTexture = target;
                cam.Render();
                // Put back at once; the finally block sets it again in case Render throws.
                cam.targetTexture = was;
                RenderTexture.active = target;
                shot = new Texture2D(wide, high, TextureFormat.RGB24, false);
                // Reads from the active render texture, so RenderTexture.active must point at the
                // target first.
                shot.ReadPixels(new Rect(0f, 0f, wide, high), 0, 0);
                shot.Apply(false);
                if (path != null) File.WriteAllBytes(path, shot.EncodeToPNG());
                // Pixels come back in row order from the bottom of the picture, the same for every
                // grab, so index i is the same screen point in every frame of one size.
                return shot.GetPixels32();
            }
            finally
            {
                cam.targetTexture = was;
                RenderTexture.active = active;
                RenderTexture.ReleaseTemporary(target);
                if (shot != null) UnityEngine.Object.Destroy(shot);
                foreach (Renderer r in hidden)
                {
                    if (r != null) r.enabled = true;
                }
            }
        }

        // Only where the kit actually drew, compared with the frame that has none.
        static void Measure(Color32[] all, Color32[] without, Reading into) => Tally(all, without, null, into);

        // `inside` says which pixels to count; without it, `without` cuts them out
        static void Tally(Color32[] all, Color32[] without, bool[] inside, Reading into)
        {
            // Histograms with 256 bins, one per channel value, so medians come from counts instead
            // of sorting.
            int[] red = new int[256], green = new int[256], blue = new int[256], light = new int[256], tint = new int[256];
            int count = 0, near = 0, glare = 0;
            double mean = 0.0;
            // Exactly one of `inside` and `without` is used; the loop stops at the shorter of the
            // frame and that array.
            int n = inside != null ? Mathf.Min(all.Length, inside.Length) : Mathf.Min(all.Length, without.Length);
            for (int i = 0; i < n; i++)
            {
                Color32 a = all[i];
                if (inside != null ? !inside[i]
                    : Math.Abs(a.r - without[i].r) + Math.Abs(a.g - without[i].g) + Math.Abs(a.b - without[i].b) < Diff) continue;
                count++;
                red[a.r]++;
                green[a.g]++;
                blue[a.b]++;
                // Colourfulness as brightest minus darkest channel; (200,120,80) gives 120, any
                // grey gives 0.
                tint[Math.Max(a.r, Math.Max(a.g, a.b)) - Math.Min(a.r, Math.Min(a.g, a.b))] += 1;
                if (a.r >= Near && a.g >= Near && a.b >= Near) near++;
                // Rec. 709 luminance weights scaled to 0..1: white gives 1.0 and counts as glare,
                // while (200,200,200) gives about 0.78 and is near white but not glare.
                double b = (a.r * 0.2126 + a.g * 0.7152 + a.b * 0.0722) / 255.0;
                light[Math.Max(a.r, Math.Max(a.g, a.b))] += 1;
                if (b >= Bright) glare++;
                mean += b;
            }
            into.Count = count;
            into.R = Median(red, count);
            into.G = Median(green, count);
            into.B = Median(blue, count);
            into.Value = Median(light, count);
            into.Tint = Median(tint, count);
            // With no counted pixels every share and the mean are 0.
            into.NearWhite = count > 0 ? (float)near / count : 0f;
            into.Mean = count > 0 ? (float)(mean / count) : 0f;
            into.Glare = count > 0 ? (float)glare / count : 0f;
        }

        // How much of the light on the kit is missing once the sun is off, as a share 0..1.
        static float Share(Color32[] all, Color32[] without, Color32[] dark)
        {
            // Luminance sums over the kit's pixels, with the sun on and with it off.
            double lit = 0.0, shadow = 0.0;
            int n = Mathf.Min(all.Length, Mathf.Min(without.Length, dark.Length));
            for (int i = 0; i < n; i++)
            {
                Color32 a = all[i];
                if (Math.Abs(a.r - without[i].r) + Math.Abs(a.g - without[i].g) + Math.Abs(a.b - without[i].b) < Diff) continue;
                Color32 d = dark[i];
                lit += a.r * 0.2126 + a.g * 0.7152 + a.b * 0.0722;
                shadow += d.r * 0.2126 + d.g * 0.7152 + d.b * 0.0722;
            }
            // Sums of 1000 lit and 300 dark give 0.7, so 70% of the light was sunlight; a brighter
            // sun-off frame clamps to 0, and almost no lit pixels give 0.
            return lit > 1 ? Mathf.Clamp01((float)(1.0 - shadow / lit)) : 0f;
        }

        /// <summary>
        /// Returns the first value where the running count passes half. Values 10,10,20,30,40 give
        /// count 5 and need 2, and the count reaches 3 at 20, so 20. With count 0, nothing ever
        /// passes 0 and the result is 0.
        /// </summary>
        static int Median(int[] hist, int count)
        {
            int need = count / 2, seen = 0;
            for (int v = 0; v < hist.Length; v++)
            {
                seen += hist[v];
                if (seen > need) return v;
            }
            return 0;
        }
    }
}
