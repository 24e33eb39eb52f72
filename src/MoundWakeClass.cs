/*
 * Five BarrowClass subclasses tie a spec key to a legend state object. Attach fills a fresh state
 * from the parameter dictionary, passing each field's own default as the fallback along with two
 * bounds. Forget, Forge and Describe are then forwarded to that state. The rest draws the Stone's
 * effects. SkofnungLooks builds a hidden ghost-blade template and a hidden coin template once,
 * then spawns active copies of them. SkofnungShade drives each ghost copy through rise, lunge and
 * fade, or through an arc swipe, and then destroys it; SkofnungSpin turns and bobs carried blades
 * and coins. Runes lights the player's right-hand item and caches which renderers glow until
 * Forget clears that cache. Ghost must succeed once before Carry, Rise or Swipe return anything.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace CysaRa.Content
{
    /// <summary>A barrow's wake (spec key "mound_wake").</summary>
    internal sealed class MoundWakeClass : BarrowClass
    {
        internal const string Key = "mound_wake";
        internal override string Name => Key;

        /// <summary>
        /// Builds a new MoundWake and overwrites each tunable from the spec. A key that is missing
        /// or unusable leaves the constructor's default in place, because that default is passed as
        /// the fallback. The problems list is not written here.
        /// </summary>
        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            MoundWake w = new MoundWake();
            w.Crowd = Int(p, "crowd", w.Crowd, 1, 12);
            w.Close = Num(p, "close", w.Close, 1, 20);
            w.Radius = Num(p, "radius", w.Radius, 2, 30);
            w.Share = Num(p, "share", w.Share, 0, 4);
            w.Push = Num(p, "push", w.Push, 0, 400);
            w.Stagger = Num(p, "stagger", w.Stagger, 0, 20);
            w.Cooldown = Num(p, "cooldown", w.Cooldown, 1, 120);
            w.Night = Num(p, "night", w.Night, 0.1f, 1f);
            w.Shades = Int(p, "shades", w.Shades, 1, 24);
            w.Rise = LegendDefinitions.Str(p, "rise", w.Rise);
            w.Strike = LegendDefinitions.Str(p, "strike", w.Strike);
            w.Look = LegendDefinitions.Str(p, "look", w.Look);
            w.Sound = LegendDefinitions.Str(p, "sound", w.Sound);
            w.Bolt = LegendDefinitions.Str(p, "bolt", w.Bolt);
            return w;
        }
        /// <summary>
        /// The `as` cast with `?.` turns a null or wrong-typed state into a no-op instead of an
        /// exception.
        /// </summary>
        internal override void Forget(Legend legend, object state) => (state as MoundWake)?.Forget();

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            MoundWake w = state as MoundWake;
            // A missing or mismatched state yields an empty string rather than null, so callers
            // can append the result unchecked.
            return w == null ? "" : w.Forge(legend);
        }
        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            MoundWake w = state as MoundWake;
            return w == null ? "" : w.Describe(item);
        }
    }

    /// <summary>Skofnung's Stone (spec key "skofnungs_stone").</summary>
    internal sealed class SkofnungsStoneClass : BarrowClass
    {
        internal const string Key = "skofnungs_stone";
        internal override string Name => Key;

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            SkofnungsStone z = new SkofnungsStone();
            // Window and NightWindow share the same 0.1 to 3 bounds; they are read as separate
            // values so each can be tuned on its own.
            z.Window = Num(p, "window", z.Window, 0.1f, 3f);
            z.NightWindow = Num(p, "night_window", z.NightWindow, 0.1f, 3f);
            z.Share = Num(p, "share", z.Share, 0, 8);
            z.Stamina = Num(p, "stamina", z.Stamina, 0, 100);
            z.Cooldown = Num(p, "cooldown", z.Cooldown, 0, 60);
            z.Heal = Num(p, "heal", z.Heal, 0, 0.5f);
            z.Reach = Num(p, "reach", z.Reach, 1, 12);
            z.Push = Num(p, "push", z.Push, 0, 400);
            z.Stagger = Num(p, "stagger", z.Stagger, 0, 20);
            z.Open = Num(p, "open", z.Open, 0, 30);
            z.Wound = Num(p, "wound", z.Wound, 0, 1);
            z.Arcs = Int(p, "arcs", z.Arcs, 0, 6);
            z.Look = LegendDefinitions.Str(p, "look", z.Look);
            z.Answer = LegendDefinitions.Str(p, "answer", z.Answer);
            z.Sound = LegendDefinitions.Str(p, "sound", z.Sound);
            z.Mend = LegendDefinitions.Str(p, "mend", z.Mend);
            z.Bolt = LegendDefinitions.Str(p, "bolt", z.Bolt);
            return z;
        }
        internal override void Forget(Legend legend, object state) => (state as SkofnungsStone)?.Forget();

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            SkofnungsStone z = state as SkofnungsStone;
            return z == null ? "" : z.Forge(legend);
        }
        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            SkofnungsStone z = state as SkofnungsStone;
            return z == null ? "" : z.Describe(item);
        }
    }

    /// <summary>Twelve Names' Stone (spec key "twelve_names").</summary>
    internal sealed class TwelveNamesClass : BarrowClass
    {
        internal const string Key = "twelve_names";
        internal override string Name => Key;

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            TwelveNames t = new TwelveNames();
            // Every and Most are read as integers, while the timing values (Calm, Decay, Gap) are
            // floats; Gap has a small non-zero floor.
            t.Every = Int(p, "every", t.Every, 1, 12);
            t.Most = Int(p, "most", t.Most, 1, 24);
            t.Calm = Num(p, "calm", t.Calm, 1, 600);
            t.Decay = Num(p, "decay", t.Decay, 1, 600);
            t.Gap = Num(p, "gap", t.Gap, 0.02f, 1);
            t.Share = Num(p, "share", t.Share, 0, 4);
            t.Reach = Num(p, "reach", t.Reach, 0.5f, 10);
            t.Radius = Num(p, "radius", t.Radius, 0.5f, 10);
            t.Push = Num(p, "push", t.Push, 0, 400);
            t.Stagger = Num(p, "stagger", t.Stagger, 0, 20);
            t.Spend = Int(p, "spend", t.Spend, 1, 24);
            t.Look = LegendDefinitions.Str(p, "look", t.Look);
            t.Sound = LegendDefinitions.Str(p, "sound", t.Sound);
            t.Full = LegendDefinitions.Str(p, "full", t.Full);
            t.Breaker = LegendDefinitions.Str(p, "breaker", t.Breaker);
            t.Crack = LegendDefinitions.Str(p, "crack", t.Crack);
            return t;
        }
        internal override void Forget(Legend legend, object state) => (state as TwelveNames)?.Forget();

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            TwelveNames t = state as TwelveNames;
            return t == null ? "" : t.Forge(legend);
        }
        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            TwelveNames t = state as TwelveNames;
            return t == null ? "" : t.Describe(item);
        }
    }

    /// <summary>The Kraki's Hoard (spec key "kraki_hoard").</summary>
    internal sealed class KrakiHoardClass : BarrowClass
    {
        internal const string Key = "kraki_hoard";
        internal override string Name => Key;

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            KrakiHoard h = new KrakiHoard();
            // Hold has a 0.2 lower bound, and Haste is kept small (at most 0.2) compared with
            // MostHaste (at most 1).
            h.Hold = Num(p, "hold", h.Hold, 0.2f, 4f);
            h.Coins = Int(p, "coins", h.Coins, 1, 40);
            h.Radius = Num(p, "radius", h.Radius, 2, 30);
            h.Lasts = Num(p, "lasts", h.Lasts, 1, 40);
            h.Share = Num(p, "share", h.Share, 0, 4);
            h.Touch = Num(p, "touch", h.Touch, 0.3f, 4f);
            h.Haste = Num(p, "haste", h.Haste, 0, 0.2f);
            h.MostHaste = Num(p, "most_haste", h.MostHaste, 0, 1);
            h.Linger = Num(p, "linger", h.Linger, 0, 60);
            h.Stamina = Num(p, "stamina", h.Stamina, 0, 100);
            h.Cooldown = Num(p, "cooldown", h.Cooldown, 1, 180);
            h.Charge = LegendDefinitions.Str(p, "charge", h.Charge);
            h.Scatter = LegendDefinitions.Str(p, "scatter", h.Scatter);
            h.Take = LegendDefinitions.Str(p, "take", h.Take);
            h.Sound = LegendDefinitions.Str(p, "sound", h.Sound);
            h.Pick = LegendDefinitions.Str(p, "pick", h.Pick);
            h.Spark = LegendDefinitions.Str(p, "spark", h.Spark);
            return h;
        }
        internal override void Forget(Legend legend, object state) => (state as KrakiHoard)?.Forget();

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            KrakiHoard h = state as KrakiHoard;
            return h == null ? "" : h.Forge(legend);
        }
        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            KrakiHoard h = state as KrakiHoard;
            return h == null ? "" : h.Describe(item);
        }
    }

    /// <summary>Sun on the Hilt (spec key "sun_on_the_hilt").</summary>
    internal sealed class SunOnTheHiltClass : BarrowClass
    {
        internal const string Key = "sun_on_the_hilt";
        internal override string Name => Key;

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            SunOnTheHilt s = new SunOnTheHilt();
            // The four switches are plain booleans with no range; only Settle, Spark and Glow
            // carry numeric bounds.
            s.Roof = LegendDefinitions.Bool(p, "roof", s.Roof);
            s.Rain = LegendDefinitions.Bool(p, "rain", s.Rain);
            s.Fog = LegendDefinitions.Bool(p, "fog", s.Fog);
            s.Cave = LegendDefinitions.Bool(p, "cave", s.Cave);
            s.Settle = Num(p, "settle", s.Settle, 0, 10);
            s.Spark = Num(p, "spark", s.Spark, 0, 2);
            s.Glow = Num(p, "glow", s.Glow, 0, 3);
            s.Dusk = LegendDefinitions.Str(p, "dusk", s.Dusk);
            s.Dawn = LegendDefinitions.Str(p, "dawn", s.Dawn);
            s.DuskSound = LegendDefinitions.Str(p, "dusk_sound", s.DuskSound);
            s.DawnSound = LegendDefinitions.Str(p, "dawn_sound", s.DawnSound);
            return s;
        }
        internal override void Forget(Legend legend, object state) => (state as SunOnTheHilt)?.Forget();

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            SunOnTheHilt s = state as SunOnTheHilt;
            return s == null ? "" : s.Forge(legend);
        }
        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            SunOnTheHilt s = state as SunOnTheHilt;
            return s == null ? "" : s.Describe(item);
        }
    }

    /// <summary>A ghost blade that rises and lunges, or swipes an arc, then fades.</summary>
    internal sealed class SkofnungShade : MonoBehaviour
    {
        /// <summary>
        /// From and To are world positions. Swipe selects the arc mode in Place; otherwise the
        /// blade rises at From and then lunges toward To.
        /// </summary>
        internal Vector3 From;
        internal Vector3 To;
        internal bool Swipe;
        /// <summary>
        /// Phase lengths are in seconds, and the lifetime is Rise + Lunge + Linger: with the
        /// defaults, 0.35 + 0.2 + 0.35 = 0.9 s. Sink is how far below From the blade starts, and
        /// Length scales how far short of To it stops.
        /// </summary>
        internal float Rise = 0.35f;
        internal float Lunge = 0.2f;
        internal float Linger = 0.35f;
        internal float Sink = 1.1f;
        internal float Length = 1.2f;
        internal Color Tone = Color.white;

        private float _born;
        /// <summary>
        /// Renderer.materials hands back per-renderer copies, so this list owns those copies;
        /// OnDestroy frees them.
        /// </summary>
        private readonly List<Material> _mats = new List<Material>(4);

        private void Start()
        {
            _born = Time.time;
            // Children that are inactive are searched, but renderers that are disabled are left
            // out, so hidden template parts never get tinted.
            foreach (MeshRenderer r in GetComponentsInChildren<MeshRenderer>(true))
            {
                if (r != null && r.enabled)
                    _mats.AddRange(r.materials);
            }
            // Placing at age zero here sets the first pose and fade before the first Update, so
            // the blade never shows one frame at full brightness in the wrong spot.
            Place(0f);
        }

        private void Update()
        {
            float age = Time.time - _born;
            // Once the whole lifetime has passed, the object removes itself; nothing else has to
            // clean it up.
            if (age >= Rise + Lunge + Linger)
            {
                Destroy(gameObject);
                return;
            }
            Place(age);
        }

        private void Place(float t)
        {
            float strength;
            if (Swipe)
            {
                // In swipe mode, k runs from 0 to 1 over Rise + Lunge. The Max keeps the division
                // finite when both durations are zero.
                float k = Mathf.Clamp01(t / Mathf.Max(0.01f, Rise + Lunge));
                Vector3 dir = To - From;
                dir.y = 0f;
                // The horizontal direction falls back to world forward when From and To are within
                // 0.1 m of each other in the ground plane.
                if (dir.sqrMagnitude < 0.01f)
                    dir = Vector3.forward;
                Quaternion face = Quaternion.LookRotation(dir.normalized, Vector3.up);
                // A smoothstep eases the sweep from -75 to +75 degrees of yaw. For example, k =
                // 0.5 gives 0.5 × 0.5 × 2 = 0.5, which is yaw 0, straight at the target.
                float yaw = Mathf.Lerp(-75f, 75f, k * k * (3f - 2f * k));
                // The blade's pivot sits 0.6 × Length back from To along the facing, so its length
                // sweeps across the target. It is also pitched 12 degrees.
                transform.position = To - face * Vector3.forward * (Length * 0.6f);
                transform.rotation = face * Quaternion.Euler(0f, yaw, 0f) * Quaternion.Euler(-12f, 0f, 0f);
                // The swipe fades in over the first 15% of k; for example, k = 0.075 gives
                // strength 0.5.
                strength = k < 0.15f ? k / 0.15f : 1f;
            }
            else if (t < Rise)
            {
                // An ease-out rise: at k = 0.5, eased = 0.75, so the blade is 0.25 × Sink below
                // From. Its forward axis points up, and its up axis points toward the target.
                float k = t / Mathf.Max(0.01f, Rise);
                float eased = 1f - (1f - k) * (1f - k);
                transform.position = From + Vector3.up * (-Sink + Sink * eased);
                transform.rotation = Quaternion.LookRotation(Vector3.up, (To - From).sqrMagnitude > 0.01f ? (To - From).normalized : Vector3.forward);
                strength = k;
            }
            else if (t < Rise + Lunge)
            {
                // The lunge eases in quadratically from From to a stop point 0.8 × Length short of
                // To. The rotation turns toward the target and reaches it fully by a third of the
                // phase (k × 3).
                float k = (t - Rise) / Mathf.Max(0.01f, Lunge);
                Vector3 way = To - From;
                Vector3 stop = To - (way.sqrMagnitude > 0.01f ? way.normalized : Vector3.forward) * (Length * 0.8f);
                transform.position = Vector3.Lerp(From, stop, k * k);
                if (way.sqrMagnitude > 0.01f)
                    transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(way.normalized, Vector3.up), Mathf.Clamp01(k * 3f));
                strength = 1f;
            }
            else
            {
                // During the linger the pose is left as the lunge ended; only the fade below
                // changes it.
                strength = 1f;
            }
            float end = Rise + Lunge;
            // In both modes, after Rise + Lunge the strength falls linearly to zero across Linger.
            // For example, halfway through Linger it is half the phase's strength.
            if (t > end)
                strength *= Mathf.Clamp01(1f - (t - end) / Mathf.Max(0.01f, Linger));
            Fade(strength);
        }

        private void Fade(float strength)
        {
            // Brightness runs from 0.25 × Tone at strength 0 to 2.45 × Tone at strength 1, and
            // alpha follows the strength. Both common colour properties are set, so either shader
            // kind fades.
            Color tint = Tone * (0.25f + 2.2f * strength);
            tint.a = Mathf.Clamp01(strength);
            foreach (Material m in _mats)
            {
                if (m == null)
                    continue;
                if (m.HasProperty("_TintColor"))
                    m.SetColor("_TintColor", tint);
                if (m.HasProperty("_Color"))
                    m.SetColor("_Color", tint);
            }
        }

        private void OnDestroy()
        {
            // Destroying the per-renderer copies made in Start keeps each spawned shade from
            // leaving its materials behind.
            foreach (Material m in _mats)
            {
                if (m != null)
                    Destroy(m);
            }
            _mats.Clear();
        }
    }

    /// <summary>Spins a shape about an axis, with an optional bob.</summary>
    internal sealed class SkofnungSpin : MonoBehaviour
    {
        /// <summary>
        /// Bob is the vertical amplitude in local units; zero leaves the local position untouched.
        /// </summary>
        internal float Bob;
        internal Vector3 Axis = Vector3.forward;
        /// <summary>
        /// Speed is in degrees per second about Axis, in the object's own space.
        /// </summary>
        internal float Speed = 540f;

        private Vector3 _home;
        private float _born;

        private void Start()
        {
            _home = transform.localPosition;
            // Shifting the start time by up to 3 s puts copies out of phase. At 3.1 rad/s, one bob
            // cycle takes about 2 s.
            _born = Time.time + Random.value * 3f;
        }

        private void Update()
        {
            transform.Rotate(Axis, Speed * Time.deltaTime, Space.Self);
            // The bob is measured from the local position captured in Start, so a parent moving
            // the object still carries it along.
            if (Bob > 0f)
                transform.localPosition = _home + Vector3.up * (Mathf.Sin((Time.time - _born) * 3.1f) * Bob);
        }
    }

    /// <summary>The Stone's looks: ghost blades, gold coins and lit runes.</summary>
    internal static class SkofnungLooks
    {
        private const string GhostName = "MP_SkofnungGhost";
        private const string CoinName = "MP_SkofnungCoin";

        /// <summary>
        /// A field accessor for the equipped right-hand item's instance. Runes does nothing if this
        /// accessor is null.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightInstance = SafeAccess.FieldRef<VisEquipment, GameObject>("m_rightItemInstance");
        private static readonly int Emission = Shader.PropertyToID("_EmissionColor");
        /// <summary>
        /// Glowing caches the emissive renderers of the item held in _litOn; it is rebuilt only
        /// when that item changes.
        /// </summary>
        private static readonly List<Renderer> Glowing = new List<Renderer>(8);

        /// <summary>
        /// Both templates are built once, kept inactive, and marked to survive scene loads; every
        /// effect is a copy of one of them.
        /// </summary>
        private static GameObject _ghost;
        private static GameObject _coin;
        private static GameObject _litOn;
        /// <summary>
        /// A value of -1 means no strength has been applied yet, so the first Runes call always
        /// writes.
        /// </summary>
        private static float _litAt = -1f;
        private static MaterialPropertyBlock _block;

        /// <summary>
        /// Returns the cached template if one exists. Otherwise it needs a prefab with an "attach"
        /// child, and returns null (letting a later call retry) when there is none. Tone only
        /// matters on the first successful build.
        /// </summary>
        internal static GameObject Ghost(GameObject prefab, Color tone)
        {
            if (_ghost != null)
                return _ghost;
            Transform attach = prefab != null ? prefab.transform.Find("attach") : null;
            if (attach == null)
                return null;

            GameObject ghost = Object.Instantiate(attach.gameObject);
            ghost.name = GhostName;
            // The template is made inactive before it is kept alive across scenes, so it never
            // renders itself; each spawner activates its own copy.
            ghost.SetActive(false);
            Object.DontDestroyOnLoad(ghost);

            // Named decorative children are hidden, so the ghost shows only the bare blade mesh.
            foreach (Transform child in ghost.GetComponentsInChildren<Transform>(true))
            {
                if (child == ghost.transform)
                    continue;
                string name = child.gameObject.name;
                if (name == "sash" || name == "equiped" || name == "UpgraderGlow" || name == "MP_LegendLamp" || name.StartsWith("MP_RarityShell", System.StringComparison.Ordinal))
                    child.gameObject.SetActive(false);
            }

            foreach (Component part in ghost.GetComponentsInChildren<Component>(true))
            {
                // MeshRenderer is skipped before the Renderer test, so only other renderer kinds
                // are switched off. Colliders, scripts and particles are disabled or cleared, so
                // copies neither collide nor emit.
                if (part == null || part is Transform || part is MeshFilter || part is MeshRenderer)
                    continue;
                if (part is Renderer renderer)
                    renderer.enabled = false;
                else if (part is Collider collider)
                    collider.enabled = false;
                else if (part is Behaviour behaviour)
                    behaviour.enabled = false;
                else if (part is ParticleSystem particles)
                    particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }

            // One shared energy material fills every slot. The Max keeps at least one slot even if
            // the mesh listed none.
            Material skin = LegendKit.Energy(tone);
            skin.name = "MP_SkofnungGhostSkin";
            foreach (MeshRenderer mesh in ghost.GetComponentsInChildren<MeshRenderer>(true))
            {
                Material[] mats = new Material[Mathf.Max(1, mesh.sharedMaterials.Length)];
                for (int i = 0; i < mats.Length; i++)
                    mats[i] = skin;
                mesh.sharedMaterials = mats;
                mesh.shadowCastingMode = ShadowCastingMode.Off;
                mesh.receiveShadows = false;
            }

            // The template's transform is reset so that Instantiate with a position and rotation
            // places copies exactly where asked.
            ghost.transform.position = Vector3.zero;
            ghost.transform.rotation = Quaternion.identity;
            ghost.transform.localScale = Vector3.one;
            _ghost = ghost;
            return ghost;
        }

        /// <summary>
        /// Parents a spinning copy to under, 0.45 × scale behind along its local back axis. It
        /// returns null when there is no template, no parent, or LegendFx.Allow refuses; the caller
        /// owns the returned object.
        /// </summary>
        internal static GameObject Carry(Transform under, float scale)
        {
            if (_ghost == null || under == null || !LegendFx.Allow())
                return null;
            GameObject thrown = Object.Instantiate(_ghost, under, false);
            thrown.name = "MP_SkofnungGhost_Thrown";
            thrown.transform.localPosition = Vector3.back * 0.45f * scale;
            thrown.transform.localRotation = Quaternion.identity;
            thrown.transform.localScale = Vector3.one * scale;
            thrown.SetActive(true);
            SkofnungSpin spin = thrown.AddComponent<SkofnungSpin>();
            spin.Axis = Vector3.forward;
            spin.Speed = 620f;
            return thrown;
        }

        /// <summary>
        /// Spawns a world-space shade. Sink and Length scale with the copy: for example, scale 2
        /// gives a 2.2 m sink and a 2.4 m length.
        /// </summary>
        internal static SkofnungShade Rise(Vector3 from, Vector3 to, Color tone, float scale, float rise, float lunge, float linger)
        {
            if (_ghost == null || !LegendFx.Allow())
                return null;
            GameObject risen = Object.Instantiate(_ghost, from, Quaternion.identity);
            risen.name = "MP_SkofnungGhost_Risen";
            risen.transform.localScale = Vector3.one * scale;
            SkofnungShade shade = risen.AddComponent<SkofnungShade>();
            shade.From = from;
            shade.To = to;
            shade.Tone = tone;
            shade.Rise = rise;
            shade.Lunge = lunge;
            shade.Linger = linger;
            shade.Sink = 1.1f * scale;
            shade.Length = 1.2f * scale;
            risen.SetActive(true);
            return shade;
        }

        /// <summary>
        /// Splits time equally between the two phases and fixes Linger at 0.18. For example, time
        /// 0.4 gives 0.2 + 0.2 + 0.18, a 0.58 s lifetime.
        /// </summary>
        internal static SkofnungShade Swipe(Vector3 from, Vector3 at, Color tone, float scale, float time)
        {
            if (_ghost == null || !LegendFx.Allow())
                return null;
            GameObject named = Object.Instantiate(_ghost, at, Quaternion.identity);
            named.name = "MP_SkofnungGhost_Named";
            named.transform.localScale = Vector3.one * scale;
            SkofnungShade shade = named.AddComponent<SkofnungShade>();
            shade.From = from;
            shade.To = at;
            shade.Tone = tone;
            shade.Swipe = true;
            shade.Length = 1.2f * scale;
            shade.Rise = time * 0.5f;
            shade.Lunge = time * 0.5f;
            shade.Linger = 0.18f;
            named.SetActive(true);
            return shade;
        }

        /// <summary>
        /// Built once from the first mesh found in the "Coins" prefab. The filter's world scale
        /// becomes the child's local scale, so the coin keeps that prefab's on-screen size.
        /// </summary>
        private static GameObject CoinShape(Color gold)
        {
            if (_coin != null)
                return _coin;

            GameObject shape;
            GameObject coins = LegendKit.Prefab("Coins");
            MeshFilter filter = coins != null ? coins.GetComponentInChildren<MeshFilter>(true) : null;
            MeshRenderer source = filter != null ? filter.GetComponent<MeshRenderer>() : null;
            if (filter != null && filter.sharedMesh != null && source != null)
            {
                shape = new GameObject(CoinName);
                GameObject coin = new GameObject("coin");
                coin.transform.SetParent(shape.transform, false);
                coin.transform.localRotation = filter.transform.localRotation;
                coin.transform.localScale = filter.transform.lossyScale;
                coin.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                MeshRenderer mesh = coin.AddComponent<MeshRenderer>();
                Material[] mats = new Material[source.sharedMaterials.Length];
                for (int i = 0; i < mats.Length; i++)
                {
                    // An empty material slot stays empty in the copy rather than being filled.
                    if (source.sharedMaterials[i] == null)
                        continue;
                    mats[i] = new Material(source.sharedMaterials[i]);
                    mats[i].name = "MP_SkofnungGold";
                    // Each cloned material gets a gold emission only when its shader exposes an
                    // emission colour. Because these are copies, the source prefab is not
                    // recoloured.
                    if (mats[i].HasProperty("_EmissionColor"))
                    {
                        mats[i].EnableKeyword("_EMISSION");
                        mats[i].SetColor("_EmissionColor", gold * 0.9f);
                    }
                }
                mesh.sharedMaterials = mats;
                mesh.shadowCastingMode = ShadowCastingMode.Off;
            }
            else
            {
                shape = new GameObject(CoinName);
                // Fallback when no coin mesh is found: a thin 0.16 × 0.012 cylinder with its
                // collider removed and a gold energy material.
                GameObject disc = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                Collider collider = disc.GetComponent<Collider>();
                if (collider != null)
                    Object.Destroy(collider);
                disc.name = "coin";
                disc.transform.SetParent(shape.transform, false);
                disc.transform.localScale = new Vector3(0.16f, 0.012f, 0.16f);
                MeshRenderer mesh = disc.GetComponent<MeshRenderer>();
                mesh.sharedMaterial = LegendKit.Energy(gold);
                mesh.shadowCastingMode = ShadowCastingMode.Off;
            }

            shape.SetActive(false);
            Object.DontDestroyOnLoad(shape);
            _coin = shape;
            return shape;
        }

        internal static GameObject Coin(Vector3 at, Color gold, float scale)
        {
            GameObject shape = CoinShape(gold);
            if (shape == null)
                return null;
            // Coins spawn 0.06 above the given point with a random yaw, so that a group of them
            // does not line up.
            GameObject coin = Object.Instantiate(shape, at + Vector3.up * 0.06f, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            coin.name = "MP_SkofnungCoin_Dropped";
            coin.transform.localScale = Vector3.one * (scale * LegendFx.Big(0.9f, 1.1f));
            coin.SetActive(true);
            // A slow spin about the vertical (40 to 90 degrees per second) with a small 0.04 bob.
            SkofnungSpin spin = coin.AddComponent<SkofnungSpin>();
            spin.Axis = Vector3.up;
            spin.Speed = Random.Range(40f, 90f);
            spin.Bob = 0.04f;
            return coin;
        }

        /// <summary>
        /// Adds a shadowless point light tinted gold, with a 3.5 m range, to a coin copy; a null
        /// coin is ignored.
        /// </summary>
        internal static void Glint(GameObject coin, Color gold)
        {
            if (coin == null)
                return;
            Light light = FxCalm.Calm(coin.AddComponent<Light>());
            light.type = LightType.Point;
            light.color = gold;
            light.range = 3.5f;
            light.intensity = 1.4f;
            light.shadows = LightShadows.None;
        }

        /// <summary>
        /// Sets the emission of the held item's glowing renderers. Repeat calls on the same item
        /// are skipped unless the strength has moved by at least 0.02.
        /// </summary>
        internal static void Runes(Player player, Color lit, float strength)
        {
            if (player == null || RightInstance == null)
                return;
            VisEquipment vis = player.GetVisEquipment();
            GameObject right = vis != null ? RightInstance(vis) : null;
            // With nothing in the right hand, the item is forgotten, so the next item held is
            // always rescanned.
            if (right == null)
            {
                _litOn = null;
                return;
            }
            if (right == _litOn && Mathf.Abs(strength - _litAt) < 0.02f)
                return;

            if (right != _litOn)
            {
                Glowing.Clear();
                // Rescans only when the item changes. Particle, trail and line renderers are
                // skipped, as are sash and shell parts, and a renderer is kept only if its
                // material has an emission colour.
                foreach (Renderer r in right.GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null || r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer)
                        continue;
                    string name = r.gameObject.name;
                    if (name == "sash" || name.StartsWith("MP_RarityShell", System.StringComparison.Ordinal))
                        continue;
                    Material m = r.sharedMaterial;
                    if (m != null && m.HasProperty(Emission))
                        Glowing.Add(r);
                }
            }

            _litOn = right;
            _litAt = strength;
            if (_block == null)
                _block = new MaterialPropertyBlock();
            // The glow is 4 × lit × strength, with negative strength treated as zero; for example,
            // strength 0.5 gives twice lit.
            Color glow = lit * (4f * Mathf.Max(0f, strength));
            foreach (Renderer r in Glowing)
            {
                if (r == null)
                    continue;
                // Reading the existing block first keeps other per-renderer overrides. The block
                // leaves the shared materials unchanged.
                r.GetPropertyBlock(_block);
                _block.SetColor(Emission, glow);
                r.SetPropertyBlock(_block);
            }
        }

        /// <summary>
        /// Clears only the rune cache. The ghost and coin templates stay cached for later use.
        /// </summary>
        internal static void Forget()
        {
            _litOn = null;
            _litAt = -1f;
            Glowing.Clear();
        }
    }
}
