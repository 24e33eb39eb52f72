/*
 * Plays a storm seen by this client only, from one component that Open creates and keeps in Live;
 * any storm already there is ended quickly first. Callers then drive it through Sky, Strike, Clap,
 * Ravens, Wind and the beam methods. These calls queue bolts, delayed sounds and light peaks in
 * lists and fields. Each frame Update plays sounds that are due, fades bolts and lights, eases the
 * beam level and gives the wind back when its time runs out. After End, Update destroys the object
 * once the end time has passed and the beam has faded, and OnDestroy restores the sky and wind a
 * last time.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // A thunderstorm over the spawn stones, drawn only on this player's screen.
    // Three layers make it: a darker sky forced for the while, with the wind
    // turned the way the storm comes; bolts that tear the clouds ahead of the
    // camera, each with its own flash and thunder; and the Bifrost, three
    // rainbow tubes turning one within the other over the stones. When the
    // storm ends the sky and the wind are given back.
    internal sealed class OdinStorm : MonoBehaviour
    {
        /// <summary>
        /// The storm now running. Open ends the previous one before replacing it, and OnDestroy
        /// clears this only while it still points at the same instance, so a replaced storm cannot
        /// null out its successor.
        /// </summary>
        internal static OdinStorm Live;

        /// <summary>
        /// Set by End and never cleared. Sky, Strike and BeamOpen all refuse new work once it is
        /// set.
        /// </summary>
        internal bool Ending;
        /// <summary>
        /// Counts every bolt MakeBolt builds, distant ones and claps included.
        /// </summary>
        internal int Bolts;
        /// <summary>
        /// _darkened and _windSet record whether this storm has changed the sky or the wind, so
        /// Brighten and Calm undo each change only once.
        /// </summary>
        internal float BeamLevel; private bool _darkened; private bool _windSet;
        /// <summary>
        /// The debug wind as it stood before the first Wind call of a spell; _windUntil is when
        /// Update calls Calm.
        /// </summary>
        private bool _hadWind; private float _hadAngle, _hadStrength = 1f; private float _windUntil;
        /// <summary>
        /// Env is the environment name Darken picked, or empty if none matched; _before is whatever
        /// was forced before it, and Brighten puts that back.
        /// </summary>
        internal string Env = ""; private string _before = "";
        /// <summary>
        /// Only the height of _land is used, by distant bolts that reach the ground; _born is the
        /// time Open ran, checked against MostLife.
        /// </summary>
        private Vector3 _land, _towards; private float _born;
        /// <summary>
        /// Stays at -1 until End sets it, so the destroy test in Update cannot pass before then.
        /// </summary>
        private float _endAt = -1f;

        /// <summary>
        /// Measured from _born; once passed, Update calls End(true).
        /// </summary>
        private const float MostLife = 120f;     // the sky never stays that long

        /// <summary>
        /// Updated by Flash, which every kind of bolt calls. Starting at -10 makes it read as long
        /// past.
        /// </summary>
        internal float LastBoltAt = -10f;
        /// <summary>
        /// Counts Strike calls only.
        /// </summary>
        internal int Strikes;
        /// <summary>
        /// Serves as the beam's height, as a strike's height above its target, and as the nearest
        /// distance for a distant bolt.
        /// </summary>
        private const float BeamHeight = 150f;   // close enough to be came down from

        // The darkest weather first, plain rain if nothing else is there.
        private static readonly string[] Wanted = { "ThunderStorm", "Mistlands_thunder", "Rain" };
        /// <summary>
        /// Names of the sounds and effects the storm uses; Open passes each one to BossFx.Find
        /// once.
        /// </summary>
        private static readonly string[] Preload =
        {
            "sfx_distant thunder", "sfx_staffthunderblood_thunder", "sfx_weapons_lightning_impact",
            "vfx_troll_groundslam", "fx_eikthyr_stomp", "sfx_raven_kaw", "sfx_raven_flap",
            "fx_raven_despawn", "vfx_raven_feathers"
        };

        // ==== the light ==================================================

        static bool _learned; static HarmonyLib.AccessTools.FieldRef<EnvMan, string> _forced;
        /// <summary>
        /// Resolves the private m_forceEnv field one time; _learned stops the lookup from being
        /// retried even when it fails.
        /// </summary>
        internal static string Forced()
        {
            if (!_learned) { _learned = true; _forced = SafeAccess.FieldRef<EnvMan, string>("m_forceEnv"); }
            // A missing field or a missing EnvMan gives an empty string, so the comparison in
            // Brighten still works.
            if (_forced == null || EnvMan.instance == null) return "";
            return _forced(EnvMan.instance) ?? "";
        }

        private void Darken()
        {
            EnvMan em = EnvMan.instance; if (em == null) return;
            // Each name in Wanted is tried in order and the first one the environment list holds
            // wins, so with no thunder setups but a "Rain" one, Env becomes "Rain".
            foreach (string want in Wanted)
            {
                foreach (EnvSetup e in em.m_environments)
                    if (e != null && e.m_name == want) { Env = want; break; }
                // The break inside only leaves the scan of environments; this check stops the
                // outer loop once a name has been found.
                if (Env.Length > 0) break;
            }
            // Nothing matched, so the sky is left alone and _darkened stays false.
            if (Env.Length == 0) return;
            // The earlier forced name is saved before forcing, so Brighten can restore it.
            _before = Forced(); em.SetForceEnvironment(Env); _darkened = true;
        }
        private void Brighten()
        {
            // Cleared first, so a second call (End, then OnDestroy) does nothing.
            if (!_darkened) return; _darkened = false;
            // Restores only while the storm's own environment is still forced; if something else
            // forced another one since, that choice is left standing.
            if (EnvMan.instance != null && Forced() == Env) EnvMan.instance.SetForceEnvironment(_before);
        }

        // The wind takes the way the storm comes for a while, and gives it back:
        // what it held when the storm got here, or its own business when it did
        // not hold one.
        internal void Wind(Vector3 way, float strength, float seconds)
        {
            if (EnvMan.instance == null) return;
            // Saved only on the first call of a spell; a later call while the storm's wind still
            // blows would otherwise save the storm's own wind as the one to give back.
            if (!_windSet)
            {
                _hadWind = EnvMan.instance.m_debugWind;
                _hadAngle = EnvMan.instance.m_debugWindAngle;
                _hadStrength = EnvMan.instance.m_debugWindIntensity;
            }
            way.y = 0;
            // Degrees measured from +z toward +x, so a way of (1,0,0) gives 90 and (0,0,1) gives
            // 0; a way that is vertical or zero gives 0.
            float angle = way.sqrMagnitude > 0.001f ? Mathf.Atan2(way.x, way.z) * Mathf.Rad2Deg : 0f;
            EnvMan.instance.SetDebugWind(angle, Mathf.Clamp01(strength));
            // Each call replaces the end time; Update calls Calm once it passes.
            _windSet = true; _windUntil = Time.time + seconds;
        }
        private void Calm()
        {
            // Cleared first, so the calls from Update, End and OnDestroy give the wind back only
            // once.
            if (!_windSet) return; _windSet = false;
            if (EnvMan.instance == null) return;
            // If a debug wind was already on, its angle and strength are put back; otherwise the
            // debug wind is reset.
            if (_hadWind) EnvMan.instance.SetDebugWind(_hadAngle, _hadStrength);
            else EnvMan.instance.ResetDebugWind();
        }

        // ==== the sky ====================================================

        // While on, a distant bolt falls every gapMin to gapMax seconds.
        internal void Sky(bool on, float gapMin = 1f, float gapMax = 3f)
        {
            // The sky cannot be switched on after End.
            _sky = on && !Ending; _gapMin = gapMin; _gapMax = gapMax;
            // A new time is drawn only when the pending one has already passed, so calling this
            // again does not delay a bolt that is already waiting, such as the one Open schedules
            // 0.9 s ahead.
            if (_sky && _nextBolt < Time.time) _nextBolt = Time.time + UnityEngine.Random.Range(gapMin, gapMax);
        }
        /// <summary>
        /// _nextBolt is when the next distant bolt falls; after each one, Update draws a new gap
        /// between _gapMin and _gapMax.
        /// </summary>
        private float _nextBolt, _gapMin = 1f, _gapMax = 3f; private bool _sky;

        // Where the eye of that player is, and where a bolt can be seen against
        // the sky to the front of it.
        private static Vector3 Eye() => GameCamera.instance != null
            ? GameCamera.instance.transform.position
            : (Player.m_localPlayer ? Player.m_localPlayer.transform.position : Vector3.zero);
        /// <summary>
        /// The camera's forward direction, flattened onto the ground. With no camera, or a camera
        /// looking straight up or down, it falls back to world forward.
        /// </summary>
        private static Vector3 Ahead()
        {
            Vector3 f = GameCamera.instance != null ? GameCamera.instance.transform.forward : Vector3.forward;
            f.y = 0; return f.sqrMagnitude > 0.001f ? f.normalized : Vector3.forward;
        }
        private void Distant()
        {
            Vector3 eye = Eye();
            // A bolt out ahead of the eye, a little to either side, high up in
            // the clouds; most of them reach down to the height of the stones,
            // the rest break off in the air.
            Vector3 way = Quaternion.Euler(0f, UnityEngine.Random.Range(-32f, 32f), 0f) * Ahead();
            // At 150 to 240 units ahead, so a distant bolt is never nearer than the beam height.
            float at = UnityEngine.Random.Range(BeamHeight, 240f);
            Vector3 top = eye + way * at + Vector3.up * UnityEngine.Random.Range(70f, 110f);
            // About 60% of bolts reach the ground.
            bool reach = UnityEngine.Random.value < 0.6f;
            // The quarter turn makes the offset sideways across the view. A reaching bolt drops to
            // 5 units below the stones: with top.y 300 and land.y 200 it drops 105, ending at 195.
            Vector3 bottom = top + Quaternion.Euler(0f, 90f, 0f) * way * UnityEngine.Random.Range(-30f, 30f)
                + Vector3.down * (reach ? (top.y - _land.y) + 5f : UnityEngine.Random.Range(40f, 70f));
            // Wide and short-lived: 3.6 wide, 0.45 s, three forks.
            MakeBolt(top, bottom, 3.6f, 0.45f, 3);
            Flash(way, 0.18f);
            // The rumble is queued 0.7 to 1.5 s later and placed 25 units out along the bolt's
            // direction, not at the bolt itself.
            _thunder.Add(new Thunder { Sound = "sfx_distant thunder", At = eye + way * 25f, When = Time.time + UnityEngine.Random.Range(0.7f, 1.5f) });
        }

        // One strike on `at`, with its own flash, lamp and thunder.
        internal void Strike(Vector3 at, bool big)
        {
            if (Ending) return;
            Strikes++;
            // The top sits BeamHeight above the target, moved 12 units against _towards, so the
            // bolt slants in.
            Vector3 top = at + Vector3.up * BeamHeight + _towards * -12f;
            MakeBolt(top, at, big ? 1.4f : 1f, big ? 0.5f : 0.35f, big ? 4 : 2);
            Flash(at - Eye(), big ? 0.45f : 0.3f);
            // There is one lamp, made on the first strike. Each later strike moves it and restarts
            // its fade.
            if (_strikeLamp == null)
            {
                var go = new GameObject("MP_OdinStrikeLamp"); go.transform.SetParent(transform, false);
                _strikeLamp = go.AddComponent<Light>(); _strikeLamp.type = LightType.Point;
                _strikeLamp.shadows = LightShadows.None;
                _strikeLamp.color = new Color(0.78f, 0.82f, 1f, 1f);
                _strikeLamp.enabled = false;
            }
            _strikeLamp.transform.position = at + Vector3.up * 2.5f;
            _strikeLamp.range = big ? 30f : 20f;
            // The peak comes from FxCalm.Intensity for a base of 2 or 1.3; Update fades it
            // linearly to zero over 0.7 s.
            _strikePeak = FxCalm.Intensity(big ? 2f : 1.3f, at, false);
            _strikeAt = Time.time;
            // The impact sound follows 0.05 s after the strike, and a rumble halfway between the
            // eye and the strike follows at 0.35 s.
            _thunder.Add(new Thunder { Sound = big ? "sfx_staffthunderblood_thunder" : "sfx_weapons_lightning_impact", At = at, When = Time.time + 0.05f });
            _thunder.Add(new Thunder { Sound = "sfx_distant thunder", At = Vector3.Lerp(Eye(), at, 0.5f), When = Time.time + 0.35f });
            if (big)
            {
                // A great bolt also slams the ground and shakes the camera.
                BossFx.Local("vfx_troll_groundslam", at, Quaternion.identity, 4f, 1f);
                BossFx.Local("fx_eikthyr_stomp", at, Quaternion.identity, 4f, 1f);
                if (GameCamera.instance != null) GameCamera.instance.AddShake(at, 40f, 0.9f, false);
            }
            Plugin.Log.LogInfo("Odin the Red: " + (big ? "a great bolt" : "a bolt") + " strikes the spawn stones.");
        }

        // A clap with its flash, a bolt and a distant rumble, and the ravens
        // bursting apart; and the ravens alone, a kaw and a wing beat.
        internal void Clap(Vector3 at)
        {
            // Unlike Strike, this ignores Ending, does not count toward Strikes, and plays its
            // sounds at once instead of queuing them.
            Flash(at - Eye(), 0.35f);
            MakeBolt(at + Vector3.up * 60f, at, 1.2f, 0.4f, 3);
            LanternLooks.Sound("sfx_staffthunderblood_thunder", Vector3.Lerp(Eye(), at, 0.5f), false);
            BossFx.Local("fx_raven_despawn", at, Quaternion.identity, 4f, 1f);
            BossFx.Local("vfx_raven_feathers", at, Quaternion.identity, 4f, 1f);
            LanternLooks.Sound("sfx_raven_kaw", at, false);
        }
        internal void Ravens(Vector3 at)
        {
            LanternLooks.Sound("sfx_raven_kaw", at, false);
            // The wing beat is queued 0.6 s after the kaw.
            _thunder.Add(new Thunder { Sound = "sfx_raven_flap", At = at, When = Time.time + 0.6f });
        }

        // One flash from the side the bolt came from.
        private float _flashAt = -10f;
        /// <summary>
        /// One directional light, made on first use and shared by every bolt; each call restarts
        /// its fade.
        /// </summary>
        private void Flash(Vector3 way, float peak)
        {
            if (_flash == null)
            {
                var go = new GameObject("MP_OdinSkyFlash");
                go.transform.SetParent(transform, false);
                var l = go.AddComponent<Light>();
                l.type = LightType.Directional; l.shadows = LightShadows.None;
                l.color = new Color(0.72f, 0.78f, 1f, 1f); l.enabled = false;
                _flash = l;
            }
            way.y = 0;
            if (way.sqrMagnitude < 0.001f) way = Vector3.forward;
            // The light shines away from the bolt and downward: a bolt due +z gives a direction of
            // (0,-1.4,-1) normalised, so the light comes from the bolt's side.
            _flash.transform.rotation = Quaternion.LookRotation((-way.normalized + Vector3.down * 1.4f).normalized);
            // Capped at 0.5; the peaks passed in now run from 0.18 to 0.45.
            _flashPeak = Mathf.Min(peak, 0.5f);
            _flashAt = Time.time;
            LastBoltAt = Time.time;
        }
        private Light _flash, _strikeLamp; private float _flashPeak, _strikePeak, _strikeAt = -10f;

        // ==== the bolts ==================================================

        private readonly List<Bolt> _bolts = new List<Bolt>();
        private readonly List<Thunder> _thunder = new List<Thunder>();
        /// <summary>
        /// Root parents all the lines of a bolt; Life is in seconds, and Born is the time the bolt
        /// was made.
        /// </summary>
        private sealed class Bolt { public GameObject Root; public LineRenderer[] Lines; public float Born, Life; }
        /// <summary>
        /// A sound to play at At once Time.time reaches When.
        /// </summary>
        private sealed class Thunder { public string Sound; public Vector3 At; public float When; }

        private void MakeBolt(Vector3 top, Vector3 bottom, float width, float life, int forks)
        {
            Bolts++;
            var go = new GameObject("MP_OdinBolt"); go.transform.SetParent(transform, false);
            var lines = new List<LineRenderer>(forks + 1);
            // The wobble is 4.5% of the length, so a 200-unit bolt has inner points that stray up
            // to 9 units.
            var pts = Jag(top, bottom, 14, Vector3.Distance(top, bottom) * 0.045f);
            lines.Add(Line(go.transform, pts, width));
            for (int i = 0; i < forks; i++)
            {
                // The integer Range leaves out its upper bound, so with 14 points a fork starts at
                // points 2 to 9, never at either end.
                int from = UnityEngine.Random.Range(2, pts.Length - 4);
                Vector3 at = pts[from];
                Vector3 dir = (bottom - top).normalized;
                // A vertical bolt has a near-zero cross product with up, so world right stands in
                // as the side.
                Vector3 side = Vector3.Cross(dir, Vector3.up); if (side.sqrMagnitude < 0.001f) side = Vector3.right;
                // Turning the side by a random angle about the bolt spreads forks all around it.
                side = Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), dir) * side.normalized;
                float len = Vector3.Distance(top, bottom) * UnityEngine.Random.Range(0.15f, 0.3f);
                // A fork runs mostly along the bolt and partly outward, for 15 to 30% of the
                // bolt's length.
                Vector3 end = at + (dir * 0.7f + side * 0.6f).normalized * len;
                lines.Add(Line(go.transform, Jag(at, end, 6, len * 0.06f), width * 0.45f));
            }
            _bolts.Add(new Bolt { Root = go, Lines = lines.ToArray(), Born = Time.time, Life = life });
        }

        /// <summary>
        /// Spaces count points evenly from a to b. The first and last points stay exact so pieces
        /// join, and inner points move randomly within wobble. Callers pass 14 or 6.
        /// </summary>
        private static Vector3[] Jag(Vector3 a, Vector3 b, int count, float wobble)
        {
            var p = new Vector3[count];
            for (int i = 0; i < count; i++)
            {
                float t = i / (float)(count - 1);
                Vector3 q = Vector3.Lerp(a, b, t);
                if (i > 0 && i < count - 1) q += UnityEngine.Random.insideUnitSphere * wobble;
                p[i] = q;
            }
            return p;
        }

        /// <summary>
        /// A world-space line tapering to half width. Update resets its colour each frame as it
        /// fades.
        /// </summary>
        private LineRenderer Line(Transform parent, Vector3[] points, float width)
        {
            var go = new GameObject("line"); go.transform.SetParent(parent, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = BoltMaterial();
            lr.useWorldSpace = true; lr.positionCount = points.Length; lr.SetPositions(points);
            lr.startWidth = width; lr.endWidth = width * 0.5f;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; lr.receiveShadows = false;
            Color c = new Color(0.82f, 0.86f, 1f, 0.9f); lr.startColor = c; lr.endColor = c;
            return lr;
        }

        private static Material _boltMat;
        /// <summary>
        /// Returns the first shader name that resolves, or null.
        /// </summary>
        private static Shader Find(params string[] names)
        { foreach (string n in names) { var s = Shader.Find(n); if (s != null) return s; } return null; }
        /// <summary>
        /// One static material shared by every bolt line and built once; if no shader resolves,
        /// LanternLooks.Glow stands in.
        /// </summary>
        private static Material BoltMaterial()
        {
            if (_boltMat != null) return _boltMat;
            // Additive, so the cloud it burns its way out of does not eat it.
            Shader add = Find("Legacy Shaders/Particles/Additive", "Particles/Standard Unlit", "Sprites/Default");
            if (add == null) return _boltMat = LanternLooks.Glow(new Color(0.8f, 0.85f, 1f, 1f), 0.9f);
            _boltMat = new Material(add) { name = "MP_OdinBolt" };
            _boltMat.mainTexture = Texture2D.whiteTexture;
            if (_boltMat.HasProperty("_TintColor")) _boltMat.SetColor("_TintColor", new Color(0.62f, 0.64f, 0.75f, 0.8f));
            // Queue 3100 comes after the beam's 3050, so bolts draw over the beam.
            _boltMat.renderQueue = 3100; return _boltMat;
        }

        // ==== the Bifrost ================================================

        private GameObject _beam;
        private Transform _outer, _inner, _core;
        private Material _outerMat, _innerMat, _coreMat;
        /// <summary>
        /// _beamWant is 0 or 1; _beamSpeed is how much BeamLevel moves per second.
        /// </summary>
        private Light _beamLamp; private float _beamWant, _beamSpeed = 1f;

        // Soft bands of colour that wander across the width, streaked, fading
        // in at the foot and thinning toward the top.
        private static Texture2D _rainbow;
        /// <summary>
        /// Built once and shared by every beam material.
        /// </summary>
        private static Texture2D Rainbow()
        {
            if (_rainbow != null) return _rainbow;
            const int W = 256, H = 64;
            _rainbow = new Texture2D(W, H, TextureFormat.RGBA32, true) { name = "MP_OdinBifrost", wrapMode = TextureWrapMode.Repeat };
            Color[] bands =
            {
                new Color(0.42f, 0.86f, 0.62f, 1f), new Color(0.36f, 0.72f, 0.8f, 1f), new Color(0.55f, 0.5f, 0.86f, 1f),
                new Color(0.8f, 0.6f, 0.82f, 1f), new Color(0.86f, 0.8f, 0.55f, 1f)
            };
            var px = new Color32[W * H];
            for (int y = 0; y < H; y++)
            {
                float v = (y + 0.5f) / H;
                // Ramps up over the bottom 4% of the height, then thins: at v 0.5 the factor is
                // about 0.69, and it nears 0.45 at the top.
                float fade = Mathf.Clamp01(v / 0.04f) * (0.45f + 0.55f * Mathf.Pow(1f - v, 1.2f));
                for (int x = 0; x < W; x++)
                {
                    float u = (x + 0.5f) / W;
                    // u times 2 repeats the five bands twice across the width, and the small sine
                    // bends them. Multiplying by the band count gives an index, and its fraction
                    // blends into the next band.
                    float h = Mathf.Repeat(u * 2f + 0.08f * Mathf.Sin(v * 9f + u * 6.283f), 1f) * bands.Length;
                    int i = Mathf.FloorToInt(h) % bands.Length;
                    Color c = Color.Lerp(bands[i], bands[(i + 1) % bands.Length], h - Mathf.Floor(h));
                    // Streaks vary the alpha between 0.35 and 1 of the fade.
                    float streak = 0.35f + 0.65f * Mathf.Pow(0.5f + 0.5f * Mathf.Sin(u * 6.283f * 7f + v * 14f + Mathf.Sin(u * 6.283f * 3f) * 2f), 2f);
                    c.a = fade * streak;
                    px[y * W + x] = c;
                }
            }
            // Builds mipmaps and makes the pixels unreadable from then on, so the texture is made
            // only once.
            _rainbow.SetPixels32(px); _rainbow.Apply(true, true);
            return _rainbow;
        }

        private static Material _beamMat;
        /// <summary>
        /// A static template; BeamOpen copies it for each tube so each can hold its own alpha and
        /// offset.
        /// </summary>
        private static Material BeamMaterial()
        {
            if (_beamMat != null) return _beamMat;
            Shader blend = Find("Legacy Shaders/Particles/Alpha Blended", "Particles/Standard Unlit", "Sprites/Default");
            _beamMat = blend != null ? new Material(blend) : new Material(LanternLooks.Glow(Color.white, 0.5f));
            _beamMat.name = "MP_OdinBifrost";
            _beamMat.mainTexture = Rainbow();
            _beamMat.renderQueue = 3050; return _beamMat;
        }

        /// <summary>
        /// The property the shader offers decides the form: _TintColor takes grey with half the
        /// alpha, and _Color takes white with the alpha as given.
        /// </summary>
        private static void Alpha(Material mat, float alpha)
        {
            if (mat == null) return;
            if (mat.HasProperty("_TintColor")) mat.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f * alpha));
            else if (mat.HasProperty("_Color")) mat.SetColor("_Color", new Color(1f, 1f, 1f, alpha));
        }

        /// <summary>
        /// Returns null, and makes nothing, when BossFx.NoScreen is true.
        /// </summary>
        internal static OdinStorm Open(Vector3 land, Vector3 towards)
        {
            if (BossFx.NoScreen()) return null;
            // End returns early on a storm that is already ending, so Calm is also called here.
            // This hands the old wind back before the new storm saves it.
            if (Live != null) { Live.End(true); Live.Calm(); }
            var go = new GameObject("MP_OdinStorm");
            var storm = go.AddComponent<OdinStorm>();
            storm._land = land; storm._towards = towards; storm._born = Time.time;
            // This only takes effect once Sky switches the distant bolts on.
            storm._nextBolt = Time.time + 0.9f;
            Live = storm;
            // Before the darkening, so the first bolts do not wait on loading.
            foreach (string name in Preload) BossFx.Find(name);
            Rainbow();
            storm.Darken();
            // The wind blows toward _towards at 0.9 for 4 s.
            storm.Wind(storm._towards, 0.9f, 4f);
            Plugin.Log.LogInfo("Odin the Red: a storm rolls in over the spawn stones for this player only, sky " + (storm._darkened ? storm.Env : "unchanged") + ".");
            return storm;
        }

        internal void BeamOpen(Vector3 at, bool scorch, float seconds)
        {
            if (Ending) return;
            // Built on the first call; later calls only move the beam and open it again.
            if (_beam == null)
            {
                _beam = new GameObject("MP_OdinBifrost"); _beam.transform.SetParent(transform, false);
                Mesh tube = LanternLooks.Primitive(PrimitiveType.Cylinder);
                _outerMat = new Material(BeamMaterial());
                _innerMat = new Material(BeamMaterial());
                _coreMat = new Material(BeamMaterial());
                _outer = Tube(tube, _outerMat, 0f);
                _inner = Tube(tube, _innerMat, 90f);
                _core = Tube(tube, _coreMat, 45f);
                var lamp = new GameObject("MP_OdinBifrostLamp"); lamp.transform.SetParent(_beam.transform, false);
                lamp.transform.localPosition = Vector3.up * 2.5f;
                _beamLamp = lamp.AddComponent<Light>(); _beamLamp.type = LightType.Point;
                _beamLamp.shadows = LightShadows.None; _beamLamp.range = 16; _beamLamp.intensity = 0f;
            }
            _beam.transform.position = at; _beam.SetActive(true);
            // Speed is 1/seconds, so 2 s raises the level by 0.5 a second. The 0.05 s floor caps
            // it at 20 a second.
            _clear = 0f; _beamWant = 1; _beamSpeed = 1f / Mathf.Max(0.05f, seconds);
            if (scorch) OdinScorch.Lay(at);
            Plugin.Log.LogInfo("Odin the Red: the Bifrost opens over the stones.");
        }

        private Transform Tube(Mesh tube, Material mat, float turn)
        {
            // The cylinder is two units tall and centred, so lifting it by half
            // the beam's height puts its foot on the stones.
            GameObject go = LanternLooks.Part(_beam.transform, tube, mat, Vector3.up * (BeamHeight / 2f), Quaternion.Euler(0, turn, 0), Vector3.one);
            // Shadows are turned off only when the part has a Renderer.
            Renderer r = go.GetComponent<Renderer>();
            if (r != null) { r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false; }
            return go.transform;
        }

        // How far the beam has faded into the clear sky, from 0 to 1.
        private float _clear;
        /// <summary>
        /// Update dims the beam by this: at 1, the outer and inner tubes keep 25% and the core
        /// keeps 10%.
        /// </summary>
        internal void Clear(float share) { _clear = Mathf.Clamp01(share); }

        /// <summary>
        /// Unlike BeamOpen, this works even while Ending is set, which End relies on.
        /// </summary>
        internal void BeamClose(float seconds)
        {
            _beamWant = 0; _beamSpeed = 1f / Mathf.Max(0.05f, seconds);
        }

        // ==== the end ====================================================

        internal void End(bool quick)
        {
            // Repeated calls do nothing, since the first one sets Ending.
            if (Ending) return;
            Ending = true; _sky = false;
            // The beam closes over 0.4 s on a quick end and 0.9 s on a slow one.
            BeamClose(quick ? 0.4f : 0.9f);
            Brighten();
            // On a slow end the wind turns back the other way for a moment; on a
            // quick one it is given back at once.
            if (!quick) Wind(-_towards, 1f, 2.5f); else Calm();
            // The object stays until this time has passed and BeamLevel has reached zero.
            _endAt = Time.time + (quick ? 0.6f : 3f);
            Plugin.Log.LogInfo("Odin the Red: the storm rolls off and the sky clears" + (quick ? " at once." : "."));
        }

        // ==== the weather ================================================

        private void Update()
        {
            float t = Time.time;
            // The lifetime cap applies only while the storm is not already ending.
            if (t - _born > MostLife && !Ending) End(true);
            if (_sky && t >= _nextBolt)
            { _nextBolt = t + UnityEngine.Random.Range(_gapMin, _gapMax); Distant(); }

            // Walking backwards lets RemoveAt drop played entries without skipping the next one.
            for (int i = _thunder.Count - 1; i >= 0; i--)
                if (t >= _thunder[i].When) { LanternLooks.Sound(_thunder[i].Sound, _thunder[i].At, false); _thunder.RemoveAt(i); }

            for (int i = _bolts.Count - 1; i >= 0; i--)
            {
                Bolt b = _bolts[i]; float age = (t - b.Born) / b.Life;
                // A root destroyed elsewhere is dropped as well.
                if (age >= 1f || b.Root == null)
                {
                    if (b.Root != null) UnityEngine.Object.Destroy(b.Root);
                    _bolts.RemoveAt(i); continue;
                }
                // Full strength for the first 15% of life, then linear to zero: a 0.45 s bolt at
                // 0.3 s has an age of 0.667 and an alpha factor of about 0.39.
                float a = age < 0.15f ? 1f : Mathf.Clamp01(1f - (age - 0.15f) / 0.85f);
                Color c = new Color(0.82f, 0.86f, 1f, 0.9f * a);
                foreach (LineRenderer lr in b.Lines) { lr.startColor = c; lr.endColor = c; }
            }

            if (_flash != null)
            {
                // The flash fades on a square curve over 0.4 s, so at 0.2 s it gives a quarter of
                // its peak.
                float f = (t - _flashAt) / 0.4f;
                _flash.enabled = f < 1f;
                _flash.intensity = f < 1f ? _flashPeak * (1f - f) * (1f - f) : 0f;
            }
            if (_strikeLamp != null)
            {
                float f = (t - _strikeAt) / 0.7f;
                _strikeLamp.enabled = f < 1f;
                _strikeLamp.intensity = f < 1f ? _strikePeak * (1f - f) : 0f;
            }
            if (_windSet && t >= _windUntil) Calm();

            if (_beam != null)
            {
                BeamLevel = Mathf.MoveTowards(BeamLevel, _beamWant, Time.deltaTime * _beamSpeed);
                // Smoothstep of the level: 0.5 stays 0.5, while 0.25 gives about 0.16.
                float b = BeamLevel * BeamLevel * (3f - 2f * BeamLevel);
                // The beam is hidden only when it has faded and is closing; while opening, it
                // stays active even near zero.
                if (b <= 0.001f && _beamWant <= 0f) _beam.SetActive(false);
                else
                {
                    // Out from nothing, and back to it at the end.
                    float grow = Mathf.Lerp(0.15f, 1f, b);
                    float burn = 1f - 0.75f * _clear;

                    _outer.localScale = new Vector3(6.4f * grow, BeamHeight / 2f, 6.4f * grow);
                    _inner.localScale = new Vector3(3.6f * grow, BeamHeight / 2f, 3.6f * grow);
                    _core.localScale = new Vector3(1.5f * grow, BeamHeight / 2f, 1.5f * grow);
                    // Flicker runs from 0.6 to 1, and the inner tube uses 1.8 minus it, so inner
                    // brightens as outer dims.
                    float flicker = 0.8f + 0.2f * Mathf.Sin(t * 3.1f) * Mathf.Sin(t * 1.7f + 1f);
                    Alpha(_outerMat, b * 0.15f * flicker * burn);
                    Alpha(_innerMat, b * 0.26f * (1.8f - flicker) * burn);
                    Alpha(_coreMat, b * 0.55f * burn * (1f - 0.6f * _clear));
                    // Each tube scrolls its bands at its own speed and direction.
                    _outerMat.mainTextureOffset = new Vector2(t * 0.035f, -t * 0.02f);
                    _innerMat.mainTextureOffset = new Vector2(-t * 0.06f, -t * 0.035f);
                    _coreMat.mainTextureOffset = new Vector2(t * 0.11f, -t * 0.05f);
                    // The lamp's hue goes round once every 1/0.12, about 8.3 s.
                    _beamLamp.color = Color.HSVToRGB(Mathf.Repeat(t * 0.12f, 1f), 0.55f, 1f);
                    _beamLamp.intensity = FxCalm.Intensity(1.2f, _beam.transform.position, false) * b;
                }
            }

            // With no beam ever opened, BeamLevel stays 0 and only the end time matters.
            if (_endAt > 0 && t >= _endAt && BeamLevel <= 0.001f) UnityEngine.Object.Destroy(gameObject);
        }

        /// <summary>
        /// Also restores the sky and wind when the object is destroyed without End. Only the
        /// per-tube material copies are destroyed; the shared static ones are kept for later
        /// storms.
        /// </summary>
        private void OnDestroy()
        {
            Brighten(); Calm();
            if (_outerMat != null) UnityEngine.Object.Destroy(_outerMat);
            if (_innerMat != null) UnityEngine.Object.Destroy(_innerMat);
            if (_coreMat != null) UnityEngine.Object.Destroy(_coreMat);
            if (Live == this) Live = null;
        }
    }
}
