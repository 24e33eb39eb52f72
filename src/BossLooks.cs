/*
 * Draws the boss fights' world dressing: arena rings with glowing pillars, strike marks with a
 * light, particle-only copies of prefabs that fall from the sky, and a circling ambient particle
 * column on each boss. Each kind of object is pooled; Arena, TakeMark and TakeBody hand one out,
 * and Drop, PutMark and PutBody take it back, deactivated, for reuse. Tick must run every frame to
 * fade live arenas in and out, re-lay rings set on unsettled ground, and animate their colours.
 * Prefab lookups, built bodies and particle sources are cached by name, misses included, and
 * Forget drops every pool and cache along with the root object.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class BossLooks
    {
        /// <summary>
        /// Ring points at an arena scale of one, and also the fewest PointsFor ever returns.
        /// </summary>
        const int RingPoints = 72;
        /// <summary>
        /// Fixed count of pillars built into every arena; Lay spaces them evenly around the ring.
        /// </summary>
        const int PillarCount = 12;
        const float PillarHeight = 7f;
        /// <summary>
        /// Sinks each pillar's foot this far below the ground so no gap shows on a slope; Paint
        /// also uses it as the ring's pulse amplitude.
        /// </summary>
        const float PillarSink = 0.2f;

        /// <summary>
        /// Upper bound for PointsFor, three times RingPoints.
        /// </summary>
        const int MostRingPoints = 216;
        /// How often a ring that had to be laid on rough ground waits before it looks again.
        const float LayAgain = 4f;

        /// <summary>
        /// Points in a strike mark's ground ring.
        /// </summary>
        const int MarkPoints = 40;
        /// <summary>
        /// No more than this many marks have their point light switched on at once; the rest show
        /// only their ring.
        /// </summary>
        const int MostLitMarks = 10;
        /// Most objects Once may lay in one second.
        const int MostOncePerSecond = 28;
        /// Most particles a boss's ambient figure may have at one time.
        const int MostAmbientParticles = 60;

        /// <summary>
        /// Arenas Tick fades, re-lays and paints each frame; an arena leaves this list only through
        /// Retire or because its root was destroyed.
        /// </summary>
        static readonly List<ArenaLook> Live = new List<ArenaLook>();
        /// <summary>
        /// Retired arenas kept inactive for Arena to reuse.
        /// </summary>
        static readonly Stack<ArenaLook> SpareArenas = new Stack<ArenaLook>();

        /// <summary>
        /// Put-away marks kept inactive for TakeMark to reuse.
        /// </summary>
        static readonly Stack<MarkLook> SpareMarks = new Stack<MarkLook>();
        /// Each of the builds it has kept, keyed by name and the tint painted on it.
        static readonly Dictionary<string, BodyLook> Bodies = new Dictionary<string, BodyLook>();
        /// <summary>
        /// Inactive spare instances of each body, keyed the same way as Bodies; a key's stack
        /// exists only after TakeBody has been called for it.
        /// </summary>
        static readonly Dictionary<string, Stack<GameObject>> SpareBodies = new Dictionary<string, Stack<GameObject>>();

        /// <summary>
        /// Prefab lookups by their name string, where a stored null means the prefab is known to be
        /// absent.
        /// </summary>
        static readonly Dictionary<string, GameObject> Resolved = new Dictionary<string, GameObject>();

        /// <summary>
        /// The borrowed particle system for each AmbientFrom string, where a stored null means none
        /// was found.
        /// </summary>
        static readonly Dictionary<string, ParticleSystem> AmbientSources = new Dictionary<string, ParticleSystem>();
        /// <summary>
        /// Names already warned about as lacking particles; Forget does not clear it, so each name
        /// warns once per session.
        /// </summary>
        static readonly HashSet<string> Said = new HashSet<string>();
        /// <summary>
        /// Separator for name strings that list alternatives.
        /// </summary>
        static readonly char[] Or = "|".ToCharArray();

        static GameObject _root;
        /// <summary>
        /// Parent for every arena, mark and body built here, made on first use under BossCinema
        /// when one exists; Unity's null check also recreates it after it has been destroyed.
        /// </summary>
        internal static Transform Root
        {
            get
            {
                if (_root == null)
                {
                    var p = BossCinema.Instance;
                    _root = new GameObject("MP_BossLooks");
                    if (p != null) _root.transform.SetParent(p.transform, false);
                }
                return _root.transform;
            }
        }

        /// <summary>
        /// Drops every reference held by the pools and caches and resets the lit-mark count; it
        /// destroys nothing itself, and the next Root or Build makes fresh parents.
        /// </summary>
        internal static void Forget()
        {
            Live.Clear();
            SpareArenas.Clear();
            SpareMarks.Clear();
            Bodies.Clear();
            SpareBodies.Clear();
            Resolved.Clear();
            AmbientSources.Clear();
            _litMarks = 0;
            _root = null;
            _holder = null;
        }

        /// <summary>
        /// Returns null when there is no line material or no profile; otherwise it reuses or builds
        /// an arena, lays it around the centre at the profile's ring radius, and starts it
        /// invisible so Tick can fade it in over 1.5 s.
        /// </summary>
        internal static ArenaLook Arena(BossProfile profile, Vector3 center)
        {
            var mat = Line();
            if (mat == null || profile == null) return null;

            var look = SpareArenas.Count > 0 ? SpareArenas.Pop() : NewArena(mat);
            // A pooled arena whose root was destroyed is abandoned for a new one.
            if (look == null || look.Root == null) look = NewArena(mat);

            look.Center = center;
            look.Tint = profile.Tint;
            look.Fade = 0f;
            look.Leaving = false;
            look.Radius = profile.Ring;
            Lay(look);
            Paint(look, 0f);
            look.Root.SetActive(true);
            Live.Add(look);
            return look;
        }

        /// How many points the ring is drawn with at the given scale.
        internal static int PointsFor(float scale)
        {
            // Example: scale 1 gives 72 points, 2 gives 144, 5 would give 360 and is held at 216,
            // and 0.5 would give 36 and is raised to 72.
            return Mathf.Clamp(Mathf.RoundToInt(RingPoints * scale), RingPoints, MostRingPoints);
        }

        /// A point set on the ground the game has settled, or on the world generator's height where it has
        /// not (which marks the ring rough), and never below the water's surface.
        internal static Vector3 Footing(Vector3 at, ref bool rough)
        {
            // The rough flag is only ever set here, never cleared, so callers start it false and
            // one unsettled point marks the whole ring.
            var zone = ZoneSystem.instance;
            var ground = at.y;
            float height;
            if (zone != null && zone.GetGroundHeight(at, out height)) ground = height;
            else
            {
                rough = true;
                if (WorldGenerator.instance != null) ground = WorldGenerator.instance.GetHeight(at.x, at.z);
            }
            // Any point whose ground lies below the water level is lifted onto the water.
            if (zone != null) ground = Mathf.Max(ground, zone.m_waterLevel);
            at.y = ground;
            return at;
        }

        /// <summary>
        /// Lays an arena ring and its pillars on the ground.
        /// </summary>
        static void Lay(ArenaLook arena)
        {
            var center = arena.Center;
            var radius = arena.Radius;
            // The point count follows BossDirector.ArenaScale at each lay, so a re-lay can change
            // it.
            var points = PointsFor(BossDirector.ArenaScale);
            if (arena.Ring.positionCount != points) arena.Ring.positionCount = points;

            var rough = false;
            for (var i = 0; i < points; i++)
            {
                var a = (float)i * Mathf.PI * 2f / points;
                var at = Footing(center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius, ref rough);
                // The ring floats 0.15 above the footing so the ground does not hide it.
                arena.Ring.SetPosition(i, at + Vector3.up * 0.15f);
            }
            for (var i = 0; i < arena.Pillars.Length; i++)
            {
                // Pillars sit half a step between even angles; with 12 of them they stand at 15,
                // 45, 75 degrees and so on.
                var a = ((float)i + 0.5f) * Mathf.PI * 2f / arena.Pillars.Length;
                var at = Footing(center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius, ref rough);
                arena.PillarAt[i] = at;
                arena.Pillars[i].SetPosition(0, at - Vector3.up * PillarSink);
                arena.Pillars[i].SetPosition(1, at + Vector3.up * PillarHeight);
            }

            // Rough is reset to whatever this lay found, so once every point lands on settled
            // ground Tick stops re-laying.
            arena.Rough = rough;
            arena.NextLay = Time.time + LayAgain;
        }

        /// Whether the player stands within reach of an arena's own centre.
        static bool Close(ArenaLook arena)
        {
            // Only horizontal distance counts; with a radius of 30 the reach is 70, so the player
            // is close when dx squared plus dz squared is at most 4900.
            var player = Player.m_localPlayer;
            if (player == null) return false;
            var p = player.transform.position;
            var dx = p.x - arena.Center.x;
            var dz = p.z - arena.Center.z;
            var reach = arena.Radius + 40f;
            return dx * dx + dz * dz <= reach * reach;
        }

        /// Laid once, re-christened and lit for each boss it serves.
        static ArenaLook NewArena(Material mat)
        {
            // The arena starts inactive and with no centre; Arena activates it only after Lay and
            // Paint have placed and coloured it.
            var arena = new ArenaLook();
            arena.Root = new GameObject("MP_BossArena");
            arena.Root.transform.SetParent(Root, false);

            // The ring loops so its last point joins its first.
            arena.Ring = NewLine(arena.Root, mat, RingPoints, true);
            arena.Ring.startWidth = 0.35f;
            arena.Ring.endWidth = 0.35f;

            arena.Pillars = new LineRenderer[PillarCount];
            arena.PillarAt = new Vector3[PillarCount];
            for (var i = 0; i < PillarCount; i++)
            {
                var pillar = new GameObject("MP_BossPillar");
                pillar.transform.SetParent(arena.Root.transform, false);
                var line = NewLine(pillar, mat, 2, false);
                // Each pillar tapers from 0.55 at its sunk foot to 0.05 at its top.
                line.startWidth = 0.55f;
                line.endWidth = 0.05f;
                arena.Pillars[i] = line;
            }
            arena.Root.SetActive(false);
            return arena;
        }

        /// An active arena asked to fade goes out slowly; anything else is put away at once.
        internal static void Drop(ArenaLook arena, bool fade)
        {
            if (arena == null) return;
            // Fading needs an active root; an inactive or destroyed arena goes straight to Retire.
            // The leaving arena stays in Live until Tick brings its fade to zero.
            if (fade && arena.Root != null && arena.Root.activeSelf)
            {
                arena.Leaving = true;
                return;
            }
            Retire(arena);
        }

        /// <summary>
        /// Removes the arena from Live and pools it unless its root was destroyed, in which case it
        /// is simply let go.
        /// </summary>
        static void Retire(ArenaLook arena)
        {
            Live.Remove(arena);
            if (arena.Root == null) return;
            arena.Root.SetActive(false);
            arena.Leaving = false;
            SpareArenas.Push(arena);
        }

        static void Paint(ArenaLook arena, float time)
        {
            var tint = arena.Tint;
            // The ring's alpha is the fade times a pulse between 0.35 and 0.75, so a fully
            // faded-in ring never goes fully opaque.
            var pulse = 0.55f + PillarSink * Mathf.Sin(time * 2f);
            var alpha = arena.Fade * pulse;
            var col = new Color(tint.r, tint.g, tint.b, alpha);
            arena.Ring.startColor = col;
            arena.Ring.endColor = col;

            for (var i = 0; i < arena.Pillars.Length; i++)
            {
                // Each pillar flickers between 0.15 and 0.75 with its own phase from its index, so
                // neighbours do not flicker together.
                var flicker = 0.45f + 0.3f * Mathf.Sin(time * 3f + i * 1.7f);
                var top = arena.Fade * flicker;
                // The start colour sits at the sunk foot and the end colour at the top, so each
                // pillar is brightest at the ground and fades to clear upward.
                arena.Pillars[i].startColor = new Color(tint.r, tint.g, tint.b, top);
                arena.Pillars[i].endColor = new Color(tint.r, tint.g, tint.b, 0f);
            }
        }

        internal static void Tick(float dt, float time)
        {
            // Walks backwards because an arena can be removed from Live during the walk.
            for (var i = Live.Count - 1; i >= 0; i--)
            {
                var arena = Live[i];
                if (arena == null || arena.Root == null)
                {
                    Live.RemoveAt(i);
                    continue;
                }
                if (arena.Leaving)
                {
                    // Fading out takes 2.5 s from full; a dropped arena is retired on the frame
                    // its fade reaches zero and is not painted again.
                    arena.Fade -= dt / 2.5f;
                    if (arena.Fade <= 0f)
                    {
                        Retire(arena);
                        continue;
                    }
                }
                else if (arena.Fade < 1f) arena.Fade = Mathf.Min(1f, arena.Fade + dt / 1.5f);

                if (arena.Rough && !arena.Leaving && time >= arena.NextLay)
                {
                    // The next check is scheduled whether or not the player is close, so a distant
                    // rough arena is looked at every 4 s without being re-laid.
                    arena.NextLay = time + LayAgain;
                    if (Close(arena)) Lay(arena);
                }

                Paint(arena, time);
            }
        }

        /// <summary>
        /// How many marks currently hold one of the MostLitMarks light slots.
        /// </summary>
        static int _litMarks;

        /// <summary>
        /// Inactive parent for body templates, so the copies built under it stay inactive and none
        /// of their scripts start.
        /// </summary>
        static GameObject _holder;

        /// <summary>
        /// One pooled arena: its ring, pillars and the ground points they stand on, with fade state
        /// and the time of the next re-lay.
        /// </summary>
        internal sealed class ArenaLook
        {
            internal GameObject Root;
            internal LineRenderer Ring;
            internal LineRenderer[] Pillars;
            internal Vector3[] PillarAt;
            internal Vector3 Center;
            internal Color Tint;
            internal float Fade;
            internal bool Leaving;
            internal float Radius;
            internal bool Rough;
            internal float NextLay;

            internal int Count { get { return PillarAt.Length; } }
            /// <summary>
            /// Out-of-range indices are clamped, so -1 gives the first pillar and 20 gives the
            /// last.
            /// </summary>
            internal Vector3 Pillar(int i) { return PillarAt[Mathf.Clamp(i, 0, PillarAt.Length - 1)]; }
        }
        /// <summary>
        /// One pooled strike mark; Lit records whether it holds a light slot that PutMark must give
        /// back.
        /// </summary>
        internal sealed class MarkLook
        {
            internal GameObject Go;
            internal Light Glow;
            internal LineRenderer Ring;
            internal bool Lit;
        }

        /// <summary>
        /// A stripped, optionally tinted copy of a prefab used as a template, with the centre,
        /// longest axis and half-length of its meshes in the copy's own space.
        /// </summary>
        internal sealed class BodyLook
        {
            internal string Key;
            internal GameObject Template;
            internal Vector3 Middle;
            internal Vector3 Long = Vector3.up;
            internal float Half = 0.5f;
        }

        /// <summary>
        /// Results are cached; a miss is cached only once ZNetScene and ObjectDB both exist, so
        /// lookups made before they load are tried again later.
        /// </summary>
        internal static GameObject Find(string names)
        {
            if (string.IsNullOrEmpty(names)) return null;

            GameObject hit;
            if (Resolved.TryGetValue(names, out hit)) return hit;

            // A name string containing '|' is split and handed to BossFx.First; otherwise
            // BossFx.Find gets it whole.
            var got = names.IndexOf('|') >= 0 ? BossFx.First(names.Split(Or)) : BossFx.Find(names);
            if (got != null || (ZNetScene.instance != null && ObjectDB.instance != null)) Resolved[names] = got;
            return got;
        }
        /// <summary>
        /// End of the current one-second window that Once counts against.
        /// </summary>
        static float _onceWindow;
        static int _onceCount;
        /// <summary>
        /// Spawns a one-off local effect, at most 28 per one-second window: if the window starts at
        /// 10 s, the 29th call before 11 s is dropped. Only calls that find a prefab use up the
        /// allowance.
        /// </summary>
        internal static void Once(string names, Vector3 at)
        {
            if (BossFx.NoScreen() || string.IsNullOrEmpty(names)) return;
            if (Time.time >= _onceWindow) { _onceWindow = Time.time + 1f; _onceCount = 0; }
            if (_onceCount >= MostOncePerSecond) return;
            var prefab = Find(names);
            if (prefab == null) return;
            _onceCount++;
            BossFx.Local(prefab, at, Quaternion.identity, 8f, 1f);
        }
        static bool _saidNoLine;
        static Material _line;
        /// <summary>
        /// Caches the line material; when no shader is found it warns once, returns null, and
        /// searches again on each later call.
        /// </summary>
        static Material Line()
        {
            if (_line != null) return _line;
            var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Hidden/Internal-Colored");
            if (shader == null)
            {
                if (!_saidNoLine)
                {
                    _saidNoLine = true;
                    Plugin.Log.LogWarning(
                        "Boss fights: there is no shader to draw arena rings and strike marks with, so " +
                            "they are left out. The lightning and the rest still show.");
                }
                return null;
            }
            _line = new Material(shader) { name = "MP_BossLine" };
            return _line;
        }
        /// <summary>
        /// Unlike Footing, this ignores water and leaves the height alone when there is no
        /// ZoneSystem.
        /// </summary>
        internal static Vector3 Ground(Vector3 at)
        {
            if (ZoneSystem.instance != null) at.y = ZoneSystem.instance.GetGroundHeight(at);
            return at;
        }

        static LineRenderer NewLine(GameObject go, Material mat, int points, bool loop)
        {
            var line = go.AddComponent<LineRenderer>();
            // World-space points let the ring be written in world coordinates while its object
            // keeps its own transform.
            line.useWorldSpace = true;
            line.loop = loop;
            line.sharedMaterial = mat;
            line.positionCount = points;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }
        /// <summary>
        /// Gives a mark at a point: a pooled or new object with a point light and, when a line
        /// material exists, a ground ring of the given radius. The light is switched on only while
        /// fewer than ten marks are lit.
        /// </summary>
        internal static MarkLook TakeMark(Vector3 at, float radius, Color tint)
        {
            var mat = Line();
            var look = SpareMarks.Count > 0 ? SpareMarks.Pop() : null;
            // A pooled mark whose object was destroyed is replaced by a new one.
            if (look == null || look.Go == null)
            {
                look = new MarkLook();
                look.Go = new GameObject("MP_BossMark");
                look.Go.transform.SetParent(Root, false);
                look.Glow = FxCalm.Calm(look.Go.AddComponent<Light>());
                look.Glow.type = LightType.Point;
                look.Glow.shadows = LightShadows.None;
                if (mat != null) look.Ring = NewLine(look.Go, mat, MarkPoints, true);
            }

            look.Go.transform.position = at + Vector3.up * 0.4f;
            look.Lit = _litMarks < MostLitMarks;
            if (look.Lit) _litMarks++;
            look.Glow.enabled = look.Lit;
            look.Glow.color = tint;
            // The light reaches two and a half times the radius, so a radius of 4 lights out to
            // 10.
            look.Glow.range = radius * 2.5f;
            look.Glow.intensity = 0.6f;
            if (look.Ring != null)
            {
                look.Ring.enabled = true;
                var col = new Color(tint.r, tint.g, tint.b, 0.9f);
                look.Ring.startColor = col;
                look.Ring.endColor = col;
                look.Ring.startWidth = 0.12f;
                look.Ring.endWidth = 0.12f;
                for (var i = 0; i < MarkPoints; i++)
                {
                    var a = (float)i * Mathf.PI * 2f / MarkPoints;
                    // Each ring point follows the ground separately, so the ring hugs uneven
                    // terrain.
                    var p = Ground(at + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius);
                    look.Ring.SetPosition(i, p + Vector3.up * 0.12f);
                }
            }
            look.Go.SetActive(true);
            return look;
        }
        /// <summary>
        /// The light climbs from 0.6 to 5 as k goes from 0 to 1, with a fast 15 percent flicker;
        /// Lerp clamps k. The ring width beats between 0.1 and 0.18 and widens by up to 0.1 more
        /// with k.
        /// </summary>
        internal static void Pulse(MarkLook mark, float k, float t)
        {
            if (mark == null) return;
            if (mark.Lit) mark.Glow.intensity = Mathf.Lerp(0.6f, 5f, k) * (0.85f + 0.15f * Mathf.Sin(t * 30f));
            if (mark.Ring != null)
            {
                var w = 0.1f + 0.08f * Mathf.Abs(Mathf.Sin(t * 8f)) + 0.1f * k;
                mark.Ring.startWidth = w;
                mark.Ring.endWidth = w;
            }
        }
        /// <summary>
        /// Hides the ring and leaves a light of 9 times the remaining share, clamped to 0 to 1; a
        /// left of 0.5 gives 4.5.
        /// </summary>
        internal static void Afterglow(MarkLook mark, float left)
        {
            if (mark == null) return;
            if (mark.Ring != null) mark.Ring.enabled = false;
            if (mark.Lit) mark.Glow.intensity = 9f * Mathf.Clamp01(left);
        }
        /// <summary>
        /// Gives back the mark's light slot, never letting the count go below zero, and pools the
        /// mark inactive.
        /// </summary>
        internal static void PutMark(MarkLook mark)
        {
            if (mark == null || mark.Go == null) return;
            if (mark.Lit) { _litMarks = Mathf.Max(0, _litMarks - 1); mark.Lit = false; }
            mark.Go.SetActive(false);
            SpareMarks.Push(mark);
        }
        /// <summary>
        /// Returns the cached or newly built template for a prefab name, a separate one for each
        /// tinting profile. A cached null, a failed build included, stays null, and a template
        /// destroyed later also yields null.
        /// </summary>
        internal static BodyLook Body(string names, BossProfile tinted)
        {
            if (string.IsNullOrEmpty(names)) return null;
            var key = tinted == null ? names : names + "#" + tinted.Id;
            BodyLook done;
            if (Bodies.TryGetValue(key, out done)) return done == null || done.Template == null ? null : done;

            var prefab = Find(names);
            if (prefab == null)
            {
                // A missing prefab is remembered only once ZNetScene exists, so an early miss is
                // looked up again.
                if (ZNetScene.instance != null) Bodies[key] = null;
                return null;
            }

            var look = Build(key, prefab, tinted);
            Bodies[key] = look;
            return look;
        }

        static BodyLook Build(string key, GameObject prefab, BossProfile tinted)
        {
            if (_holder == null)
            {
                _holder = new GameObject("MP_BossBodies");
                _holder.SetActive(false);
                _holder.transform.SetParent(Root, false);
            }

            GameObject copy;
            // The flag is set only for the Instantiate and restored in finally, even when the copy
            // throws.
            var was = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            try { copy = UnityEngine.Object.Instantiate(prefab, _holder.transform, false); }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Boss fights: " + prefab.name + " could not be copied to fall from the " +
                    "sky, so only its mark and its landing show. " + ex.Message);
                return null;
            }
            finally { ZNetView.m_forceDisableInit = was; }

            // The copy takes the cache key as its name, and TakeBody names every instance the same
            // way.
            copy.name = key;
            // Stripping comes before tinting and measuring, so only meshes, particles and lights
            // remain to work on.
            Strip(copy);
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;
            copy.transform.localScale = Vector3.one;
            if (tinted != null) Tint(copy, tinted.Tint);

            var look = new BodyLook { Key = key, Template = copy };
            Measure(copy, look);
            Plugin.Detail("Boss fights: " + prefab.name + " is ready to fall from the sky, " +
                (look.Half * 2f).ToString("0.0") + " m long.");
            return look;
        }

        static void Strip(GameObject copy)
        {
            // The network views are left for the second pass, after every other script on the copy is gone.
            var mb = copy.GetComponentsInChildren<MonoBehaviour>(true);
            // The component list is gathered once; Unity's null check makes entries destroyed in
            // the first pass read as null in the second, so each is destroyed once. A failing
            // destroy is skipped so the rest still go.
            for (var pass = 0; pass < 2; pass++)
            {
                for (var i = 0; i < mb.Length; i++)
                {
                    var c = mb[i];
                    if (c == null) continue;
                    if (pass == 0 && c is ZNetView) continue;
                    try { UnityEngine.Object.DestroyImmediate(c); }
                    catch (Exception) { }
                }
            }
            // Joints go first because a joint needs its rigidbody, which cannot be removed while a
            // joint still depends on it.
            Gone<Joint>(copy);
            Gone<Collider>(copy);
            Gone<Rigidbody>(copy);
            Gone<AudioSource>(copy);
        }

        static void Gone<T>(GameObject copy) where T : Component
        {
            var all = copy.GetComponentsInChildren<T>(true);
            for (var i = 0; i < all.Length; i++)
            {
                if (all[i] == null) continue;
                try { UnityEngine.Object.DestroyImmediate(all[i]); } catch (Exception) { }
            }
        }

        /// <summary>
        /// Fits a box around the corners of every MeshFilter's mesh bounds, moved into the copy's
        /// space, then picks the longest half-extent as the axis to report.
        /// </summary>
        static void Measure(GameObject copy, BodyLook look)
        {
            var toLocal = copy.transform.worldToLocalMatrix;
            var seen = false;
            var box = new Bounds();
            var meshes = copy.GetComponentsInChildren<MeshFilter>(true);
            for (var i = 0; i < meshes.Length; i++)
            {
                var filter = meshes[i];
                var shared = filter == null ? null : filter.sharedMesh;
                if (shared == null) continue;

                // Carries a mesh's local corners through world space into the copy's local space.
                var space = toLocal * filter.transform.localToWorldMatrix;
                var bounds = shared.bounds;
                for (var c = 0; c < 8; c++)
                {
                    // The three low bits of c choose each sign; c = 5 (binary 101) gives the +x,
                    // -y, +z corner.
                    var corner = bounds.center + Vector3.Scale(bounds.extents,
                        new Vector3((c & 1) == 0 ? -1f : 1f, (c & 2) == 0 ? -1f : 1f, (c & 4) == 0 ? -1f : 1f));
                    var point = space.MultiplyPoint3x4(corner);
                    if (!seen) { box = new Bounds(point, Vector3.zero); seen = true; }
                    else box.Encapsulate(point);
                }
            }

            // A copy with no meshes falls back to a unit length standing upright at its origin.
            if (!seen)
            {
                look.Middle = Vector3.zero;
                look.Long = Vector3.up;
                look.Half = 0.5f;
                return;
            }

            look.Middle = box.center;
            var e = box.extents;
            // Ties go to x, then y; extents of (0.5, 2, 0.3) give the up axis with a half-length
            // of 2.
            if (e.x >= e.y && e.x >= e.z) { look.Long = Vector3.right; look.Half = e.x; }
            else if (e.y >= e.z) { look.Long = Vector3.up; look.Half = e.y; }
            else { look.Long = Vector3.forward; look.Half = e.z; }
        }

        /// <summary>
        /// Recolours every particle start colour and every enabled colour-over-lifetime, and sets
        /// every light to the tint outright.
        /// </summary>
        static void Tint(GameObject copy, Color tint)
        {
            var systems = copy.GetComponentsInChildren<ParticleSystem>(true);
            for (var i = 0; i < systems.Length; i++)
            {
                var ps = systems[i];
                var main = ps.main;
                main.startColor = Tint(main.startColor, tint);
                var over = ps.colorOverLifetime;
                if (over.enabled) over.color = Tint(over.color, tint);
            }
            var lights = copy.GetComponentsInChildren<Light>(true);
            for (var i = 0; i < lights.Length; i++) lights[i].color = tint;
        }

        /// <summary>A particle colour keeps its own brightness and is pulled to the tint.</summary>
        static Color Tint(Color c, Color tint)
        {
            // Example: (0.2, 0.8, 0.4, 0.5) tinted with (1, 0.5, 0) has brightness 0.8 and becomes
            // (0.8, 0.4, 0, 0.5).
            var v = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            return new Color(v * tint.r, v * tint.g, v * tint.b, c.a);
        }

        static Gradient Tint(Gradient g, Color tint)
        {
            if (g == null) return null;
            // colorKeys returns a copy of the keys, so a new gradient is built from the recoloured
            // keys and the original alpha keys and mode.
            var keys = g.colorKeys;
            for (var i = 0; i < keys.Length; i++) keys[i].color = Tint(keys[i].color, tint);
            var copy = new Gradient { mode = g.mode };
            copy.SetKeys(keys, g.alphaKeys);
            return copy;
        }

        static ParticleSystem.MinMaxGradient Tint(ParticleSystem.MinMaxGradient g, Color tint)
        {
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Color: return new ParticleSystem.MinMaxGradient(Tint(g.color, tint));
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(Tint(g.colorMin, tint), Tint(g.colorMax, tint));
                case ParticleSystemGradientMode.Gradient: return new ParticleSystem.MinMaxGradient(Tint(g.gradient, tint));
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(Tint(g.gradientMin, tint), Tint(g.gradientMax, tint));
                case ParticleSystemGradientMode.RandomColor:
                    // The gradient constructor sets the Gradient mode, so RandomColor is restored
                    // afterwards.
                    return new ParticleSystem.MinMaxGradient(Tint(g.gradient, tint)) { mode = ParticleSystemGradientMode.RandomColor };
                default: return g;
            }
        }

        /// <summary>
        /// Pops the first spare instance that still exists, restarting its active particle systems
        /// from empty so nothing left from its last use shows; otherwise it makes a fresh copy of
        /// the template under Root.
        /// </summary>
        internal static GameObject TakeBody(BodyLook look)
        {
            if (look == null || look.Template == null) return null;
            Stack<GameObject> spare;
            // Creating the key's stack here is what lets PutBody keep instances of this body.
            if (!SpareBodies.TryGetValue(look.Key, out spare)) { spare = new Stack<GameObject>(); SpareBodies[look.Key] = spare; }
            while (spare.Count > 0)
            {
                var kept = spare.Pop();
                if (kept == null) continue;
                kept.SetActive(true);
                var live = kept.GetComponentsInChildren<ParticleSystem>(false);
                for (var i = 0; i < live.Length; i++) { live[i].Clear(true); live[i].Play(true); }
                return kept;
            }
            var look2 = UnityEngine.Object.Instantiate(look.Template, Root, false);
            look2.name = look.Key;
            look2.SetActive(true);
            return look2;
        }

        internal static void PutBody(BodyLook look, GameObject body)
        {
            if (body == null) return;
            Stack<GameObject> spare;
            // A body is destroyed instead of pooled when it has no look, its key was never taken,
            // or 24 are already kept.
            if (look == null || !SpareBodies.TryGetValue(look.Key, out spare) || spare.Count >= 24)
            {
                UnityEngine.Object.Destroy(body);
                return;
            }
            body.SetActive(false);
            spare.Push(body);
        }

        /// <summary>
        /// Picks the first particle system in the prefab whose renderer has a material, caching
        /// hits always and misses only once ZNetScene exists.
        /// </summary>
        static ParticleSystem AmbientSource(string names)
        {
            if (string.IsNullOrEmpty(names)) return null;
            ParticleSystem hit;
            if (AmbientSources.TryGetValue(names, out hit)) return hit;

            var prefab = Find(names);
            ParticleSystem found = null;
            if (prefab != null)
            {
                var systems = prefab.GetComponentsInChildren<ParticleSystem>(true);
                for (var i = 0; i < systems.Length; i++)
                {
                    var c = systems[i];
                    var r = c == null ? null : c.GetComponent<ParticleSystemRenderer>();
                    if (r != null && r.sharedMaterial != null) { found = c; break; }
                }
            }
            if (found != null || ZNetScene.instance != null) AmbientSources[names] = found;
            if (found == null && Said.Add(names))
                Plugin.Log.LogWarning("Boss fights: " + names + " has no particles to borrow, so that boss " +
                    "goes without the magic around him. Everything else is unaffected.");
            return found;
        }

        /// <summary>
        /// Builds a looping particle column parented to the boss at the profile's height, coloured
        /// between its two ambient colours and drawn with the borrowed material. Returns null for a
        /// missing profile or boss, when BossFx.NoScreen holds, or when no source is found.
        /// </summary>
        internal static GameObject Ambient(BossProfile profile, Transform boss)
        {
            if (profile == null || boss == null || BossFx.NoScreen()) return null;

            var source = AmbientSource(profile.AmbientFrom);
            if (source == null) return null;
            var engine = source.GetComponent<ParticleSystemRenderer>();

            var go = new GameObject("MP_BossAmbient");
            go.transform.SetParent(boss, false);
            go.transform.localPosition = Vector3.up * profile.AmbientHeight;

            var ps = FxCalm.Calm(go.AddComponent<ParticleSystem>());
            // Stopped and cleared right after creation, since a particle system's duration can
            // only be changed while it is stopped.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.duration = 5f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(2.5f, 4f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.2f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.2f);
            main.startColor = new ParticleSystem.MinMaxGradient(profile.AmbientA, profile.AmbientB);
            main.maxParticles = MostAmbientParticles;
            // Local simulation keeps the column with the boss as he moves.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.gravityModifier = 0f;

            var emission = ps.emission;
            emission.enabled = true;
            emission.rateOverTime = 14f;

            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = profile.AmbientRadius;
            // The circle shape lies in its own XY plane; turning it 90 degrees about x lays it
            // flat around the boss.
            shape.rotation = new Vector3(90f, 0f, 0f);

            // A slow rise, and the same column circling on its own.
            var motion = ps.velocityOverLifetime;
            motion.enabled = true;
            motion.space = ParticleSystemSimulationSpace.Local;
            motion.x = new ParticleSystem.MinMaxCurve(0f);
            motion.y = new ParticleSystem.MinMaxCurve(0.35f);
            motion.z = new ParticleSystem.MinMaxCurve(0f);
            motion.orbitalX = new ParticleSystem.MinMaxCurve(0f);
            motion.orbitalY = new ParticleSystem.MinMaxCurve(0.9f);
            motion.orbitalZ = new ParticleSystem.MinMaxCurve(0f);
            // A rise of 0.35 per second, a turn of 0.9 around the vertical axis, and a slight
            // inward pull keep the column tight as it climbs.
            motion.radial = new ParticleSystem.MinMaxCurve(-0.05f);

            var fade = ps.colorOverLifetime;
            fade.enabled = true;
            var gradient = new Gradient();
            // The alpha keys fade each particle in over its first fifth, hold it until 70 percent
            // of its life, then fade it out.
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[]
                {
                    new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f),
                    new GradientAlphaKey(1f, 0.7f), new GradientAlphaKey(0f, 1f)
                });
            fade.color = new ParticleSystem.MinMaxGradient(gradient);

            var sheet = source.textureSheetAnimation;
            // Only a grid sheet layout is copied; each particle starts on a frame between 0 and
            // 0.999 and, with frameOverTime at zero, keeps it.
            if (sheet.enabled && sheet.mode == ParticleSystemAnimationMode.Grid)
            {
                var borrowed = ps.textureSheetAnimation;
                borrowed.enabled = true;
                borrowed.mode = ParticleSystemAnimationMode.Grid;
                borrowed.numTilesX = sheet.numTilesX;
                borrowed.numTilesY = sheet.numTilesY;
                borrowed.animation = sheet.animation;
                borrowed.frameOverTime = new ParticleSystem.MinMaxCurve(0f);
                borrowed.startFrame = new ParticleSystem.MinMaxCurve(0f, 0.999f);
            }

            // Adding a ParticleSystem also adds its renderer, so it is found rather than added.
            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = engine.sharedMaterial;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // This is a fraction of the screen, which keeps particles small even close to the
            // camera.
            renderer.maxParticleSize = 0.2f;
            ps.Play(true);
            return go;
        }

        /// Stops emitting and is destroyed once what it already shed has had time to die out.
        internal static void Fade(GameObject ambient)
        {
            if (ambient == null) return;
            var ps = ambient.GetComponent<ParticleSystem>();
            if (ps != null) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            // The 4.5 s delay outlasts the longest particle life of 4 s.
            UnityEngine.Object.Destroy(ambient, 4.5f);
        }
    }
}
