/*
 * Spawns, places, sizes, rate-limits and expires cosmetic effect objects for the local player's
 * legendary items, and trims the hit effects those items trigger. The effect level comes from a
 * server value, a server cap and a local setting, resolved at most once per frame in Level; Big,
 * Many and Slow scale numbers by it. Show is the main path: it checks the Allow budget, moves the
 * spawn away from the player's body and the camera, lifts it off the ground, instantiates it,
 * scales it with Swell, caps its lights through Dim and registers a timer that Tick must be called
 * to expire. The OnHit prefixes set _dressing so the EffectList.Create postfix reshapes that
 * list's spawned objects, and the finalizers clear it again; hits over budget get a copy of their
 * list that keeps only the sound entries. The counters _kit, _steady, _ring and _foreign are
 * raised around nested calls to change which limits and scaling apply.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    [HarmonyPatch] internal static class LegendFx
    {
        /// <summary>
        /// Used as the radius around the body centre and the camera, as the highest point above the
        /// feet Underfoot accepts, and as the distance a too-close spawn is pushed out.
        /// </summary>
        internal const float Clear = 2.5f;
        /// <summary>
        /// SelfWide is a horizontal radius around the feet. The Shrink values multiply spawn scale.
        /// HandLife caps hand effects' life, and Longest is the life used when none is given.
        /// LightLook and LightMany scale sizes and counts at the Light level, and TameGrow is the
        /// lerp point Tame uses between the tame and full values.
        /// </summary>
        private const float SelfWide = 1f, SelfShrink = .35f, NearShrink = .65f, HandShrink = .55f,
            HandLife = 1.2f, Longest = 8f, HitShrink = .6f, LightLook = .85f, LightMany = .6f, TameGrow = .5f;
        /// <summary>
        /// Tame budget: effect starts per frame, starts per rolling second, and lights lit at once.
        /// </summary>
        private const int PerFrame = 6, PerSecond = 40, MostLights = 3;
        /// <summary>
        /// The same three limits for the Full level.
        /// </summary>
        private const int FullPerFrame = 12, FullPerSecond = 90, FullLights = 6;
        /// <summary>
        /// The same three limits for the Light level.
        /// </summary>
        private const int LightPerFrame = 3, LightPerSecond = 20, LightLights = 1;
        /// <summary>
        /// Multiplies the per-frame start limit when the budget is taken through Kept.
        /// </summary>
        private const int KitTimes = 3;
        /// <summary>
        /// Raise only acts on points at most NearGround above the ground, and lifts them until the
        /// lowest particle system is GrassClear above it.
        /// </summary>
        private const float GrassClear = .3f, NearGround = .6f;
        private const float WornWide = 1.3f;
        /// <summary>
        /// An Aoe's object name must start with this for Touching to alter its hit effects.
        /// </summary>
        private const string Ours = "MP_Legend_";
        /// <summary>
        /// When the Names cache reaches this size it is cleared all at once rather than trimmed.
        /// </summary>
        private const int MostNames = 4096;
        /// <summary>
        /// Each of these three holds a level name that Read matches case-insensitively against
        /// Levels.
        /// </summary>
        internal static Synced<string> ServerLevel;
        internal static Synced<string> MostLevel;
        internal static BepInEx.Configuration.ConfigEntry<string> MyLevel;
        /// <summary>
        /// Counts every object Show instantiates.
        /// </summary>
        internal static int Shown;
        /// <summary>
        /// Read casts the matching index to FxLevel, and Work compares levels with &lt;=, so this
        /// order must follow the enum's order from lowest to highest.
        /// </summary>
        internal static readonly string[] Levels = { "Light", "Tame", "Full" };
        internal static readonly string[] Picks = { "Server", "Light", "Tame", "Full" };
        /// <summary>
        /// Cache for Level, keyed by Time.frameCount.
        /// </summary>
        private static int _levelFrame = -1; private static FxLevel _level = FxLevel.Tame;
        internal static FxLevel Level
        {
            get
            {
                int now = Time.frameCount;
                // Work runs at most once per frame; later reads in the same frame reuse its
                // result.
                if (now != _levelFrame) { _levelFrame = now; _level = Work(); }
                return _level;
            }
        }
        internal static bool Loud { get { return Level == FxLevel.Full; } }
        internal static bool Soft { get { return Level == FxLevel.Light; } }
        /// <summary>
        /// Returns the level whose name matches exactly apart from case. A null or unknown value
        /// gives the fallback.
        /// </summary>
        private static FxLevel Read(string value, FxLevel fallback)
        {
            for (int i = 0; i < Levels.Length; i++)
                if (string.Equals(value, Levels[i], System.StringComparison.OrdinalIgnoreCase)) return (FxLevel)i;
            return fallback;
        }
        /// <summary>
        /// The local choice defaults to the server level, and then the cap wins when it is lower.
        /// For example, server "Tame", cap "Light" and local "Full" give Full &gt; Light, so the
        /// result is Light. A missing cap reads as Full, which limits nothing.
        /// </summary>
        private static FxLevel Work()
        {
            FxLevel world = ServerLevel != null ? Read(ServerLevel.Value, FxLevel.Tame) : FxLevel.Tame;
            FxLevel most = MostLevel != null ? Read(MostLevel.Value, FxLevel.Full) : FxLevel.Full;
            FxLevel mine = MyLevel != null ? Read(MyLevel.Value, world) : world;
            return mine <= most ? mine : most;
        }
        internal static float Big() => Big(1f, 1f);
        internal static float Big(float size) => Big(size, size);
        /// <summary>
        /// Light shrinks the tame value, Full uses the full value, and Tame takes the midpoint. For
        /// Big(.6, 1), Light gives .6*.85 = .51, Tame gives .8 and Full gives 1.
        /// </summary>
        internal static float Big(float tame, float full)
        {
            switch (Level)
            {
                case FxLevel.Light: return tame * LightLook;
                case FxLevel.Full: return full;
                default: return Mathf.Lerp(tame, full, TameGrow);
            }
        }
        internal static int Many(int count) => Many(count, count);
        /// <summary>
        /// Light keeps 60% of the tame count, rounded, and never less than 1. Tame 5 gives 3, and
        /// tame 0 still gives 1.
        /// </summary>
        internal static int Many(int tame, int full)
        {
            switch (Level)
            {
                case FxLevel.Light: return Mathf.Max(1, Mathf.RoundToInt(tame * LightMany));
                case FxLevel.Full: return full;
                default: return tame;
            }
        }
        /// <summary>
        /// Used for intervals. Light stretches the tame value by 1/.6, so 1 second becomes about
        /// 1.67 seconds.
        /// </summary>
        internal static float Slow(float tame, float full)
        {
            switch (Level)
            {
                case FxLevel.Light: return tame / LightMany;
                case FxLevel.Full: return full;
                default: return tame;
            }
        }
        /// <summary>
        /// The number of lights Dim leaves enabled across all effects at the current level.
        /// </summary>
        private static int MostLit()
        {
            switch (Level)
            {
                case FxLevel.Light: return LightLights;
                case FxLevel.Full: return FullLights;
                default: return MostLights;
            }
        }
        /// <summary>
        /// Start times within the last second for the ordinary budget, oldest first.
        /// </summary>
        private static readonly Queue<float> Recent = new Queue<float>(FullPerSecond + 1);
        /// <summary>
        /// Lights currently counted against MostLit. Dim drops entries that were destroyed or
        /// disabled.
        /// </summary>
        private static readonly List<Light> Lit = new List<Light>(FullLights + 1);
        /// <summary>
        /// Reused buffer for Dim, cleared after each use.
        /// </summary>
        private static readonly List<Light> Found = new List<Light>(8);
        /// <summary>
        /// Maps each hit EffectList to its sound-only copy made by Hush.
        /// </summary>
        private static readonly Dictionary<EffectList, EffectList> Quiet = new Dictionary<EffectList, EffectList>();
        /// <summary>
        /// Caches OnlyLooks per prefab.
        /// </summary>
        private static readonly Dictionary<GameObject, bool> Plain = new Dictionary<GameObject, bool>();
        /// <summary>
        /// Names cached by instance id. A cached entry is not refreshed if the object is renamed
        /// later.
        /// </summary>
        private static readonly Dictionary<int, string> Names = new Dictionary<int, string>(256);
        private static int _frame = -1;
        /// <summary>
        /// Returns the cached name when the id is known, and otherwise reads it once and stores it.
        /// </summary>
        internal static string NameOf(GameObject thing)
        {
            if (thing == null) return "";
            int id = thing.GetInstanceID();
            string name;
            if (Names.TryGetValue(id, out name)) return name;
            name = thing.name;
            if (Names.Count >= MostNames) Names.Clear();
            Names[id] = name;
            return name;
        }
        /// <summary>
        /// A sliding-window budget. The per-frame counter resets on each new frame. LowSpec.Lighter
        /// is re-read at most every 2 seconds, or at once if the clock went backwards. Timestamps a
        /// second old or from the future are dropped.
        /// </summary>
        internal static bool Allow()
        {
            int now = Time.frameCount;
            if (now != _frame) { _frame = now; _started = 0; }
            float second = Time.time;
            if (second - _lookedAt > 2f || second < _lookedAt) { _lookedAt = second; _lighter = LowSpec.Lighter; }
            while (Recent.Count > 0 && (second - Recent.Peek() >= 1f || second < Recent.Peek())) Recent.Dequeue();
            FxLevel level = Level;
            int perSecond = level == FxLevel.Full ? FullPerSecond : level == FxLevel.Light ? LightPerSecond : PerSecond;
            int perFrame = level == FxLevel.Full ? FullPerFrame : level == FxLevel.Light ? LightPerFrame : PerFrame;
            // Halving keeps at least 1. Tame 40/s and 6/frame become 20 and 3, and Light 20 and 3
            // become 10 and 1.
            if (_lighter) { perSecond = Mathf.Max(1, perSecond / 2); perFrame = Mathf.Max(1, perFrame / 2); }
            // A worn legendary outranks the rest. Its burst takes the widest limits, and
            // an ordinary hit swinging at the same time can't eat the whole allowance.
            if (Wearing != null || _kit > 0) return Kept(second, perFrame * KitTimes, perSecond);
            // Ordinary starts take a slot only when both the frame limit and the window allow it.
            if (_started >= perFrame || Recent.Count >= perSecond) return false;
            _started++; Recent.Enqueue(second); return true;
        }
        /// <summary>
        /// Depth of Worn and WornAllow calls in progress. While it is above zero, Allow charges
        /// Kept instead of the ordinary budget.
        /// </summary>
        private static int _kit;
        /// <summary>
        /// Starts far in the past so the first Allow reads LowSpec.Lighter at once.
        /// </summary>
        private static float _lookedAt = -10f;
        private static bool _lighter;
        private static readonly Queue<float> KitRecent = new Queue<float>(FullPerSecond + 1);
        private static int _kitFrame = -1;
        private static int _kitStarted;
        /// <summary>
        /// Works like the ordinary window, but on its own queue and frame counter, so worn bursts
        /// and ordinary effects never use up each other's budget. At Tame this allows 6*3 = 18 per
        /// frame and 40 per second.
        /// </summary>
        private static bool Kept(float now, int each, int second)
        {
            int frame = Time.frameCount;
            if (frame != _kitFrame) { _kitFrame = frame; _kitStarted = 0; }
            while (KitRecent.Count > 0 && (now - KitRecent.Peek() >= 1f || now < KitRecent.Peek()))
                KitRecent.Dequeue();
            if (_kitStarted >= each || KitRecent.Count >= second) return false;
            _kitStarted++; KitRecent.Enqueue(now); return true;
        }
        /// <summary>
        /// The hit EffectList whose Create output Made should reshape. It is set by the OnHit
        /// prefixes only within budget and cleared by their finalizers.
        /// </summary>
        private static EffectList _dressing;
        /// <summary>
        /// Caches Bottom per prefab, cleared wholesale past 512 entries.
        /// </summary>
        private static readonly Dictionary<GameObject, float> Lowest = new Dictionary<GameObject, float>();
        /// <summary>
        /// Ordinary starts counted in the current frame.
        /// </summary>
        private static int _started;
        /// <summary>
        /// Depth of Steady calls. While it is above zero, the glow size and richness of the worn or
        /// held legendary are not applied.
        /// </summary>
        private static int _steady;
        /// <summary>
        /// Depth of Show calls in progress for which FxCalm.Ring returned true. While it is above
        /// zero, Dim skips FxCalm.Calm.
        /// </summary>
        private static int _ring;

        /// <summary>
        /// Spawns through Steady with _kit raised, so the worn budget applies. The finally block
        /// restores the counter even if spawning throws.
        /// </summary>
        internal static GameObject Worn(string name, Vector3 at, Quaternion turn,
            float scale, float life, FxNear near)
        {
            _kit++;
            try { return Steady(name, at, turn, scale, life, near); }
            finally { _kit--; }
        }
        internal static bool WornAllow()
        {
            _kit++;
            try { return Allow(); }
            finally { _kit--; }
        }
        /// <summary>
        /// Finds the lowest vertical offset of any particle system, including inactive ones,
        /// relative to the root, and gives 0 when there are none. It is measured on the object as
        /// passed, usually the prefab.
        /// </summary>
        private static float Bottom(GameObject from)
        {
            float low;
            if (Lowest.TryGetValue(from, out low)) return low;
            low = 0f;
            bool any = false;
            float at = from.transform.position.y;
            foreach (ParticleSystem system in from.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (system == null) continue;
                float gap = system.transform.position.y - at;
                low = any ? Mathf.Min(low, gap) : gap;
                any = true;
            }
            if (Lowest.Count > 512) Lowest.Clear();
            Lowest[from] = low;
            return low;
        }
        /// <summary>
        /// Leaves points more than .6 above or 1 below the ground untouched. For example, at.y 10,
        /// ground 9.8, bottom offset -.5 and scale 2 give a floor of 9 and a need of 10.1, so the
        /// point rises by 1.1 to 11.1.
        /// </summary>
        internal static Vector3 Raise(GameObject from, Vector3 at, float scale)
        {
            if (from == null || ZoneSystem.instance == null) return at;
            float ground = ZoneSystem.instance.GetGroundHeight(at);
            float above = at.y - ground;
            if (above > NearGround || above < -1f) return at;
            float floor = at.y + Bottom(from) * Mathf.Max(0f, scale);
            float need = ground + GrassClear;
            if (floor < need) at.y += need - floor;
            return at;
        }
        /// <summary>
        /// True when no ZNetView, Aoe or IProjectile exists anywhere under the prefab. Only such
        /// objects are resized by the worn glow or skipped when Blind.
        /// </summary>
        private static bool OnlyLooks(GameObject from)
        {
            bool plain;
            if (Plain.TryGetValue(from, out plain)) return plain;
            plain = from.GetComponentInChildren<ZNetView>(true) == null
                && from.GetComponentInChildren<Aoe>(true) == null
                && from.GetComponentInChildren<IProjectile>(true) == null;
            if (Plain.Count > 512) Plain.Clear();
            Plain[from] = plain;
            return plain;
        }
        private static int _headless = -1;
        /// <summary>
        /// Headless detection is done once. The dedicated-server check runs on every read because
        /// ZNet.instance may appear later.
        /// </summary>
        internal static bool Blind
        {
            get
            {
                if (_headless < 0)
                    _headless = GUIManager.IsHeadless()
                        || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null
                        ? 1 : 0;
                return _headless == 1 || (ZNet.instance != null && ZNet.instance.IsDedicated());
            }
        }
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Projectile), "Setup")]
        private static void Flying(Projectile __instance, Character owner, ItemDrop.ItemData item)
        {
            if (__instance != null && Mine(owner, item)) Dim(__instance.gameObject);
        }
        /// <summary>
        /// The four buffers below are reused and cleared after each pass so they hold no objects
        /// between calls.
        /// </summary>
        private static readonly List<ParticleSystem> Puffs = new List<ParticleSystem>(16);
        private static readonly List<TrailRenderer> Trails = new List<TrailRenderer>(4);
        private static readonly List<LineRenderer> Lines = new List<LineRenderer>(4);
        private static readonly List<Light> Glows = new List<Light>(4);
        /// <summary>
        /// Frame stamp and cached results for Weigh. The frame is set to -1 to force a recompute.
        /// </summary>
        private static int _grownFrame = -1;
        private static float _grownSize = 1f, _grownRich = 1f;
        private static ItemDrop.ItemData _wearing;
        internal static ItemDrop.ItemData Wearing
        {
            get { return _wearing; }
            // Changing the worn item invalidates the cached sizes.
            set { _wearing = value; _grownFrame = -1; }
        }
        /// <summary>
        /// Accepts points within 1 m of the feet horizontally and from .5 below to 2.5 above them.
        /// It snaps them to just above the feet and grows the scale by Big(1, 1.3): .85 at Light,
        /// 1.15 at Tame and 1.3 at Full.
        /// </summary>
        private static bool Underfoot(ref Vector3 at, ref float scale)
        {
            Player me = Player.m_localPlayer;
            if (_wearing == null || me == null) return false;
            Vector3 feet = me.transform.position;
            Vector3 gap = at - feet;
            if (gap.y < -.5f || gap.y > Clear) return false;
            gap.y = 0f;
            if (gap.sqrMagnitude >= SelfWide * SelfWide) return false;
            at = feet + Vector3.up * .1f;
            scale *= Big(1f, WornWide);
            return true;
        }
        /// <summary>
        /// Ground and Hand points pass unchanged. For Push, a point Underfoot accepts is returned
        /// at once, skipping the camera step. Otherwise, within 2.5 of the body centre, a point
        /// inside 1 m of the feet moves to the feet at .35 scale, and one further out is pushed to
        /// 2.5 m from the feet in the same direction, keeping its height, at .65 scale.
        /// </summary>
        internal static Vector3 Away(Vector3 at, FxNear near, ref float scale)
        {
            if (near == FxNear.Ground || near == FxNear.Hand) return at;
            if (near == FxNear.Push && Underfoot(ref at, ref scale)) return at;
            Player me = Player.m_localPlayer;
            if (near == FxNear.Push && me != null)
            {
                Vector3 feet = me.transform.position;
                if ((at - me.GetCenterPoint()).sqrMagnitude < Clear * Clear)
                {
                    Vector3 flat = at - feet;
                    flat.y = 0f;
                    if (flat.magnitude < SelfWide) { at = feet + Vector3.up * .1f; scale *= SelfShrink; }
                    else { at = new Vector3(feet.x, at.y, feet.z) + flat.normalized * Clear; scale *= NearShrink; }
                }
            }
            Transform eye = GameCamera.instance != null ? GameCamera.instance.transform : null;
            // Any point within 2.5 of the camera shrinks to .35. It is also moved 2.5 along the
            // flattened view direction, except for Camera points or when looking nearly straight
            // up or down.
            if (eye != null && (at - eye.position).sqrMagnitude < Clear * Clear)
            {
                Vector3 ahead = eye.forward;
                ahead.y = 0f;
                if (near != FxNear.Camera && ahead.sqrMagnitude > .01f) at += ahead.normalized * Clear;
                scale *= SelfShrink;
            }
            return at;
        }
        /// <summary>
        /// Recomputes at most once per frame. With a worn item set, the frame is reset so Scales
        /// runs on every call. Otherwise it tries the current weapon, then the left-hand item, then
        /// the thrown item in flight, stopping at the first for which Scales returns true.
        /// </summary>
        private static void Weigh()
        {
            int frame = Time.frameCount;
            if (frame == _grownFrame) return;
            _grownFrame = frame;
            _grownSize = 1f; _grownRich = 1f;
            if (_wearing != null)
            {
                _grownFrame = -1;
                LegendGlow.Scales(_wearing, out _grownSize, out _grownRich);
                return;
            }
            Player me = Player.m_localPlayer;
            if (me == null) return;
            if (!LegendGlow.Scales(me.GetCurrentWeapon(), out _grownSize, out _grownRich)
                && !LegendGlow.Scales(me.LeftItem, out _grownSize, out _grownRich))
                LegendGlow.Scales(ReturningThrow.Flying(me), out _grownSize, out _grownRich);
        }
        /// <summary>
        /// Gives size and richness 1 and returns false inside Steady, while handling another peer's
        /// RPC, or for prefabs with network or gameplay parts.
        /// </summary>
        private static bool Grown(GameObject from, out float size, out float rich)
        {
            size = 1f; rich = 1f;
            if (_steady > 0 || _foreign > 0 || !OnlyLooks(from)) return false;
            Weigh();
            size = _grownSize; rich = _grownRich;
            return true;
        }
        /// <summary>
        /// Multiplies a curve. A constant at or above least is kept from dropping below it, while
        /// one already under it scales freely. For example, a burst of 3 times .2 with least 1
        /// gives 1, and .5 gives .1. With TwoConstants only the maximum is floored, and other modes
        /// scale the curve multiplier.
        /// </summary>
        private static void Times(ref ParticleSystem.MinMaxCurve curve, float by, float least)
        {
            switch (curve.mode)
            {
                case ParticleSystemCurveMode.Constant:
                    curve.constant = curve.constant < least ? curve.constant * by
                        : Mathf.Max(least, curve.constant * by); break;
                case ParticleSystemCurveMode.TwoConstants:
                    curve.constantMin *= by;
                    curve.constantMax = curve.constantMax < least ? curve.constantMax * by
                        : Mathf.Max(least, curve.constantMax * by); break;
                default: curve.curveMultiplier *= by; break;
            }
        }

        /// <summary>
        /// Multiplies particle start size, emission rates, burst counts, trail and line widths, and
        /// light intensity by rich. It does nothing at 1.
        /// </summary>
        internal static void Swell(GameObject made, float rich)
        {
            if (made == null || Mathf.Approximately(rich, 1f)) return;
            made.GetComponentsInChildren<ParticleSystem>(true, Puffs);
            for (int i = 0; i < Puffs.Count; i++)
            {
                ParticleSystem ring = Puffs[i];
                if (ring == null) continue;
                ParticleSystem.MainModule main = ring.main;
                // Hierarchy-mode systems already follow the transform scale, so their start size
                // is left alone.
                if (main.scalingMode != ParticleSystemScalingMode.Hierarchy)
                {
                    if (main.startSize3D)
                    {
                        ParticleSystem.MinMaxCurve x = main.startSizeX,
                            y = main.startSizeY, z = main.startSizeZ;
                        Times(ref x, rich, 0f); Times(ref y, rich, 0f); Times(ref z, rich, 0f);
                        main.startSizeX = x; main.startSizeY = y; main.startSizeZ = z;
                    }
                    else
                    {
                        var size = main.startSize;
                        Times(ref size, rich, 0f);
                        main.startSize = size;
                    }
                }
                var emission = ring.emission;
                var rate = emission.rateOverTime;
                Times(ref rate, rich, 0f);
                emission.rateOverTime = rate;
                var distance = emission.rateOverDistance; // scales with travel, not elapsed time
                Times(ref distance, rich, 0f);
                emission.rateOverDistance = distance;
                {
                    int bursts = emission.burstCount;
                    for (int b = 0; b < bursts; b++)
                    {
                        ParticleSystem.Burst burst = emission.GetBurst(b);
                        var count = burst.count;
                        // Counts at least 1 stay at least 1, so a burst never drops to zero
                        // particles.
                        Times(ref count, rich, 1f);
                        burst.count = count;
                        emission.SetBurst(b, burst);
                    }
                }
            }
            Puffs.Clear();
            made.GetComponentsInChildren<TrailRenderer>(true, Trails);
            for (int t = 0; t < Trails.Count; t++)
                if (Trails[t] != null) Trails[t].widthMultiplier *= rich;
            Trails.Clear();
            made.GetComponentsInChildren<LineRenderer>(true, Lines);
            for (int l = 0; l < Lines.Count; l++)
                if (Lines[l] != null) Lines[l].widthMultiplier *= rich;
            Lines.Clear();
            made.GetComponentsInChildren<Light>(true, Glows);
            for (int l = 0; l < Glows.Count; l++)
                if (Glows[l] != null) Glows[l].intensity *= rich;
            Glows.Clear();
        }
        /// <summary>
        /// Looks the prefab up by name through PrefabManager. An empty name or a missing prefab
        /// gives null.
        /// </summary>
        internal static GameObject Show(string name, Vector3 at, Quaternion turn,
            float scale, float life, FxNear near)
        {
            if (string.IsNullOrEmpty(name)) return null;
            return Show(PrefabManager.Instance.GetPrefab(name), at, turn, scale, life, near);
        }
        /// <summary>
        /// Raising _steady keeps the worn or held glow size out of this spawn.
        /// </summary>
        internal static GameObject Steady(string name, Vector3 at, Quaternion turn,
            float scale, float life, FxNear near)
        {
            _steady++;
            try { return Show(name, at, turn, scale, life, near); }
            finally { _steady--; }
        }
        internal static GameObject Steady(GameObject from, Vector3 at, Quaternion turn,
            float scale, float life, FxNear near)
        {
            _steady++;
            try { return Show(from, at, turn, scale, life, near); }
            finally { _steady--; }
        }
        /// <summary>
        /// Prefabs whose name starts with sfx_ skip the glow, the budget, placement and Swell, and
        /// still spawn. Grown runs before Allow so placement uses the final scale. Hand effects
        /// shrink to .55 and live at most 1.2 seconds, or exactly that long when no life is given.
        /// </summary>
        internal static GameObject Show(GameObject from, Vector3 at, Quaternion turn,
            float scale, float life, FxNear near)
        {
            if (from == null) return null;
            if (Blind && OnlyLooks(from)) return null;
            bool heard = Heard(from.name);
            float rich = 1f;
            float resized;
            if (!heard && Grown(from, out resized, out rich)) scale *= resized;
            if (!heard)
            {
                if (!Allow()) return null;
                if (near == FxNear.Hand) { scale *= HandShrink; life = life > 0 ? Mathf.Min(life, HandLife) : HandLife; }
                else { at = Away(at, near, ref scale); at = Raise(from, at, scale); }
            }
            GameObject made = Object.Instantiate(from, at, turn);
            if (made == null) return null;
            Shown++;
            // A scale of zero or below, or one near 1, leaves the copy's scale unchanged.
            if (scale > 0f && !Mathf.Approximately(scale, 1f)) made.transform.localScale = made.transform.localScale * scale;
            if (!made.activeSelf) made.SetActive(true);
            // While this ring is counted, the Dim call inside Keep skips FxCalm.Calm. The finally
            // block restores the counter even if setup throws.
            bool calm = !heard && FxCalm.Ring();
            if (calm) _ring++;
            try
            {
                if (!heard) Swell(made, rich);
                LegendSound.Tune(made);
                Keep(made, life > 0 ? life : Longest);
            }
            finally { if (calm) _ring--; }
            return made;
        }
        /// <summary>
        /// An unordered list. Removal swaps the last entry into the gap.
        /// </summary>
        private static readonly List<Timed> Timers = new List<Timed>(64);
        /// <summary>
        /// Networked copies are destroyed through ZNetScene, and only by their owner. Without a
        /// valid view or a scene, the object is destroyed directly.
        /// </summary>
        private static void Expire(GameObject made)
        {
            ZNetView view = made.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && ZNetScene.instance != null)
            {
                if (view.IsOwner()) ZNetScene.instance.Destroy(made);
            }
            else Object.Destroy(made);
        }
        /// <summary>
        /// Must be called once per frame. Walking backwards makes the swap-remove safe, because the
        /// entry swapped in has already been checked. Objects already destroyed are dropped without
        /// Expire.
        /// </summary>
        internal static void Tick()
        {
            Reach();
            int count = Timers.Count;
            if (count == 0) return;
            float now = Time.time;
            for (int i = count - 1; i >= 0; i--)
            {
                Timed timed = Timers[i];
                if (timed.Made != null && now < timed.Until) continue;
                int last = Timers.Count - 1;
                Timers[i] = Timers[last];
                Timers.RemoveAt(last);
                if (timed.Made != null) Expire(timed.Made);
            }
        }
        private struct Timed { internal GameObject Made; internal float Until; }
        internal static bool Looks(GameObject from) { return from != null && OnlyLooks(from); }
        /// <summary>
        /// Dims the lights before registering the timer. A life of zero or less means 8 seconds.
        /// </summary>
        internal static void Keep(GameObject made, float life)
        {
            if (made == null) return;
            Dim(made);
            Timers.Add(new Timed { Made = made, Until = Time.time + (life > 0 ? life : Longest) });
        }
        /// <summary>
        /// Lamps farther than 40 m are switched off, checked every half second.
        /// </summary>
        private const float LampReach = 40f, LampEvery = .5f;
        private static float _lampsAt;
        private static readonly List<Light> Lamps = new List<Light>(16);
        /// <summary>
        /// Only lights this code switched off are switched back on. Lights disabled elsewhere stay
        /// off.
        /// </summary>
        private static readonly HashSet<Light> LampsOff = new HashSet<Light>();
        private static void Reach()
        {
            float now = Time.time;
            // Skips while the next check is still due within half a second. A backwards clock
            // jump, which leaves it further away, forces a check.
            if (Lamps.Count == 0 || now < _lampsAt && _lampsAt - now <= LampEvery) return;
            _lampsAt = now + LampEvery;
            Player me = Player.m_localPlayer;
            Camera eye = me == null ? Utils.GetMainCamera() : null;
            if (me == null && eye == null) return;
            // Measures from the player, or from the main camera when there is no player.
            Vector3 eyes = me != null ? me.transform.position : eye.transform.position;
            for (int i = Lamps.Count - 1; i >= 0; i--)
            {
                Light lamp = Lamps[i];
                if (lamp == null) { Lamps.RemoveAt(i); LampsOff.Remove(lamp); continue; }
                if ((lamp.transform.position - eyes).sqrMagnitude > LampReach * LampReach)
                {
                    if (lamp.enabled) { lamp.enabled = false; LampsOff.Add(lamp); }
                }
                else if (LampsOff.Remove(lamp)) lamp.enabled = true;
            }
        }
        /// <summary>
        /// Registers a light for distance culling. Duplicates are ignored, and nothing is tracked
        /// when Blind.
        /// </summary>
        internal static void Far(Light lamp)
        {
            if (lamp == null || Blind || Lamps.Contains(lamp)) return;
            Lamps.Add(lamp);
        }
        /// <summary>
        /// Gives a projectile the sound-only hit list and disables every light. When looks is true
        /// it also stops and clears all particle systems.
        /// </summary>
        internal static void Muffle(GameObject made, bool looks)
        {
            if (made == null) return;
            Projectile shot = made.GetComponent<Projectile>();
            if (shot != null && shot.m_hitEffects != null && shot.m_hitEffects.HasEffects())
                shot.m_hitEffects = Hush(shot.m_hitEffects);
            made.GetComponentsInChildren<Light>(true, Glows);
            for (int i = 0; i < Glows.Count; i++) if (Glows[i] != null) Glows[i].enabled = false;
            Glows.Clear();
            if (!looks) return;
            made.GetComponentsInChildren<ParticleSystem>(true, Puffs);
            for (int p = 0; p < Puffs.Count; p++)
            {
                ParticleSystem system = Puffs[p];
                if (system == null) continue;
                ParticleSystem.EmissionModule emission = system.emission;
                emission.enabled = false;
                system.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
            Puffs.Clear();
        }
        /// <summary>
        /// Unless a ring spawn is in progress, applies FxCalm.Calm. Every light loses its shadows,
        /// and lights past the MostLit cap are disabled in arrival order. At Tame, with 2 lights
        /// already lit, a new effect keeps its first light and loses its second.
        /// </summary>
        internal static void Dim(GameObject made)
        {
            if (made == null || Blind) return;
            if (_ring == 0) FxCalm.Calm(made);
            made.GetComponentsInChildren<Light>(true, Found);
            if (Found.Count == 0) return;
            for (int r = Lit.Count - 1; r >= 0; r--)
                if (Lit[r] == null || !Lit[r].isActiveAndEnabled) Lit.RemoveAt(r);
            int most = MostLit();
            foreach (Light light in Found)
            {
                if (light == null) continue;
                light.shadows = LightShadows.None;
                if (Lit.Count < most) Lit.Add(light);
                else light.enabled = false;
            }
            Found.Clear();
        }
        /// <summary>
        /// Ordinal and case-sensitive. Only this prefix marks a prefab as sound-only.
        /// </summary>
        internal static bool Heard(string name)
        {
            return name != null && name.StartsWith("sfx_", System.StringComparison.Ordinal);
        }
        /// <summary>
        /// Above zero while an RPC from another peer is being handled. Effects then skip the local
        /// glow scaling.
        /// </summary>
        private static int _foreign;
        /// <summary>
        /// True only for the local player holding an item that SupporterLegendaries knows.
        /// </summary>
        internal static bool Mine(Character owner, ItemDrop.ItemData weapon)
        {
            return owner != null && owner == Player.m_localPlayer && weapon != null
                && SupporterLegendaries.Of(weapon) != null;
        }
        /// <summary>
        /// Scale and richness that Made applies to the current dressed hit's spawns.
        /// </summary>
        private static float _shrink = HitShrink;
        private static float _swell = 1f;
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Projectile), "OnHit")]
        private static void Hitting(Projectile __instance, Character ___m_owner,
            ItemDrop.ItemData ___m_weapon, out EffectList __state)
        {
            __state = null;
            _dressing = null;
            if (__instance == null || __instance.m_hitEffects == null
                || !__instance.m_hitEffects.HasEffects()
                || !Mine(___m_owner, ___m_weapon)) return;
            if (Sounds(__instance.m_hitEffects)) return;
            // Within budget, the list is marked for Made. The Sweaty's Talon item keeps full size,
            // and other items get HitLook. Outside Steady and remote RPCs, the weapon's glow size
            // multiplies the shrink and its richness becomes the swell.
            if (Allow()) { _dressing = __instance.m_hitEffects; _shrink = Shrink(___m_weapon); _swell = 1f; float size; float richness; if (_steady == 0 && _foreign == 0 && LegendGlow.Scales(___m_weapon, out size, out richness)) { _shrink *= size; _swell = richness; } }
            else { __state = __instance.m_hitEffects; __instance.m_hitEffects = Hush(__state); }
        }
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Projectile), "OnHit")]
        private static System.Exception Hit(Projectile __instance, EffectList __state,
            System.Exception __exception)
        {
            // OnHit can leave through an exception, and the FX set has to be put back either way
            _dressing = null;
            if (__instance != null && __state != null) __instance.m_hitEffects = __state;
            // Returning the received exception passes it on unchanged. Null means OnHit finished
            // normally.
            return __exception;
        }
        private static float Shrink(ItemDrop.ItemData weapon)
        {
            Legend legend = SupporterLegendaries.Of(weapon);
            return legend != null && legend.Prefab == SupporterLegendaries.SweatysTalon
                ? 1f : HitLook();
        }
        /// <summary>
        /// .51 at Light, .8 at Tame and 1 at Full.
        /// </summary>
        private static float HitLook()
        {
            return Big(HitShrink, 1f);
        }
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Aoe), "OnHit")]
        private static void Touching(Aoe __instance, Character ___m_owner, out EffectList __state)
        {
            __state = null;
            _dressing = null;
            if (__instance == null || __instance.m_hitEffects == null
                || ___m_owner == null || ___m_owner != Player.m_localPlayer
                || !__instance.gameObject.name.StartsWith(Ours, System.StringComparison.Ordinal)
                || !__instance.m_hitEffects.HasEffects()) return;
            if (Sounds(__instance.m_hitEffects)) return;
            if (Allow()) { _dressing = __instance.m_hitEffects; _shrink = HitLook(); _swell = 1f; if (_steady == 0 && _foreign == 0) { Weigh(); _shrink *= _grownSize; _swell = _grownRich; } }
            else { __state = __instance.m_hitEffects; __instance.m_hitEffects = Hush(__state); }
        }
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Aoe), "OnHit")]
        private static System.Exception Touched(Aoe __instance, EffectList __state,
            System.Exception __exception)
        {
            // Clears the mark and restores the original list whether or not OnHit threw.
            _dressing = null;
            if (__instance != null && __state != null) __instance.m_hitEffects = __state;
            return __exception;
        }
        /// <summary>
        /// True when there is no enabled entry with a prefab outside sfx_, including a null or
        /// empty array.
        /// </summary>
        private static bool Sounds(EffectList list)
        {
            EffectList.EffectData[] effects = list.m_effectPrefabs;
            if (effects == null) return true;
            foreach (EffectList.EffectData data in effects)
                if (data != null && data.m_enabled && data.m_prefab != null && !Heard(data.m_prefab.name))
                    return false;
            return true;
        }
        // The same EffectList every hit of the swing, so this runs once instead of per hit.
        private static EffectList Hush(EffectList list)
        {
            EffectList quieter;
            if (Quiet.TryGetValue(list, out quieter)) return quieter;
            // Only sfx_ entries survive, so a hit over budget still plays its sound. The cache is
            // cleared wholesale past 256 lists.
            List<EffectList.EffectData> kept = new List<EffectList.EffectData>();
            foreach (EffectList.EffectData data in list.m_effectPrefabs ?? new EffectList.EffectData[0])
                if (data != null && data.m_prefab != null && Heard(data.m_prefab.name)) kept.Add(data);
            quieter = new EffectList { m_effectPrefabs = kept.ToArray() };
            if (Quiet.Count > 256) Quiet.Clear();
            Quiet[list] = quieter;
            return quieter;
        }
        [HarmonyPostfix]
        [HarmonyPatch(typeof(EffectList), "Create")]
        private static void Made(EffectList __instance, GameObject[] __result)
        {
            if (_dressing == null || __instance != _dressing || __result == null) return;
            for (int i = 0; i < __result.Length; i++)
            {
                GameObject made = __result[i];
                if (made == null || Heard(made.name)) continue;
                float resize = _shrink;
                Vector3 at = Away(made.transform.position, FxNear.Push, ref resize);
                made.transform.position = at;
                if (!Mathf.Approximately(resize, 1f)) made.transform.localScale = made.transform.localScale * resize;
                Swell(made, _swell);
                Dim(made);
                FxCalm.Hit(made);
            }
        }
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZRoutedRpc), "HandleRoutedRPC")]
        private static void Hearing(ZRoutedRpc.RoutedRPCData data, long ___m_id,
            out bool __state)
        {
            __state = data != null && data.m_senderPeerID != ___m_id;
            if (__state) _foreign++;
        }
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(ZRoutedRpc), "HandleRoutedRPC")]
        private static System.Exception Answered(bool __state, System.Exception __exception)
        {
            if (__state) _foreign = Mathf.Max(0, _foreign - 1);
            return __exception;
        }
    }
}
