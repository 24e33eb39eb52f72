namespace CysaRa.Content;

using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// <para><b>CALM EFFECTS: keep the cast a glow, not a part of the picture.</b></para>
/// <para>
/// Smoke is thinned, flashes are faded, rings are widened and every particle is
/// held to a share of the screen. Lights keep a share of their author's intensity
/// and reach, dim near the camera and near a body, and only the nearest few of
/// them are lit at once.
/// </para>
/// </summary>
[HarmonyPatch]
internal static class FxCalm
{
    private const float BodyTall = 1.8f;   // the top of a body above its feet
    private static int _touching;          // lights that came within reach of a body this frame

    internal const float NearEye = 3f;              // from here on a light is seen at full strength
    private const float NearFloor = 0.15f;   // the least share a light keeps right at the eye
    private const float Inside = 0.6f;        // nearer than this a light keeps only that least share

    private const float RankEvery = 0.25f;    // lamps are ranked no more often than this
    private const int SmokeLeast = 4;          // the fewest particles a thinned smoke may keep
    private static bool _dirty;                // a lamp joined; re-rank at once, not at the next beat

    private static readonly int EmissionMap = Shader.PropertyToID("_EmissionMap");

    /// <summary>The effects level, as an index into the tables below.</summary>
    private static int Step => (int)LegendFx.Level;

    /// <summary>The most a cast's glow may be.</summary>
    internal static float GlowCap => GlowMost[Step];

    /// <summary>The most any one source may put out on its own.</summary>
    internal static float LampCap => LampMost[Step];

    /// <summary>The most any one source may reach with.</summary>
    internal static float ReachCap => ReachMost[Step];

    private static readonly float[] LampShare = { 0.35f, 0.45f, 0.65f };
    private static readonly float[] LampMost = { 0.8f, 1.1f, 1.6f };
    private static readonly float[] ReachShare = { 0.6f, 0.7f, 0.85f };
    private static readonly float[] ReachMost = { 5f, 7f, 10f };
    private static readonly float[] HeldMost = { 0.2f, 0.26f, 0.32f };   // left in a hand
    private static readonly float[] HeldReach = { 1.2f, 1.4f, 1.6f };
    private static readonly float[] EmitMost = { 0.9f, 1.1f, 1.3f };
    private static readonly float[] FlatMost = { 0.2f, 0.26f, 0.32f };

    // How many effect lights may be lit at once, per level.
    private static readonly int[] MostLit = { 2, 4, 7 };

    // How long, per level, before another hit may light a lamp of its own.
    private static readonly float[] HitEvery = { 1f, 0.5f, 0.3f };

    private static readonly float[] GlowMost = { 1.1f, 1.3f, 1.8f };
    private static readonly float[] GlowShare = { 0.25f, 0.35f, 0.5f };

    /// <summary>
    /// Whether the caller is a lantern or a ring, asked by the types on the
    /// call stack that made the light.
    /// </summary>
    internal static bool Ring()
    {
        try
        {
            // Two frames are skipped, this method and its direct caller. Only the next 10 frames
            // are looked at, and every enclosing declaring type is checked by name too.
            System.Diagnostics.StackTrace trace = new System.Diagnostics.StackTrace(2, false);
            for (int i = Mathf.Min(trace.FrameCount, 10) - 1; i >= 0; i--)
            {
                for (Type at = trace.GetFrame(i)?.GetMethod()?.DeclaringType;
                     at != null;
                     at = at.DeclaringType)
                {
                    string name = at.Name;
                    if (name.StartsWith("Lantern", StringComparison.Ordinal) ||
                        name.StartsWith("Ring", StringComparison.Ordinal))
                    {
                        return true;
                    }
                }
            }
        }
        catch (Exception)
        {
        }
        return false;
    }

    /// <summary>A cast's glow with the author's share of it, given as multiplier.</summary>
    internal static float Glow(float glow)
    {
        if (glow <= 1.0f)
        {
            return glow; // no brighter than the author's own; left as it is
        }
        int step = Step;
        // Above the author's own, only a share of the excess is kept, then capped. For example, at
        // step 0 a glow of 3 becomes 1 + 2 × 0.25 = 1.5, which the cap of 1.1 holds to 1.1.
        return Mathf.Min(1.0f + (glow - 1.0f) * GlowShare[step], GlowMost[step]);
    }

    /// <summary>A light's range after its share, held to the level's most (less when in a hand).</summary>
    internal static float Reach(float raw, bool held = false)
    {
        if (raw <= 0.0f)
        {
            return raw;
        }
        int step = Step;
        // The share applies first and the cap after it. For example, at step 1 a range of 20
        // becomes 14 and is held to 7, or to 1.4 when held in a hand.
        return Mathf.Min(raw * ReachShare[step], held ? HeldReach[step] : ReachMost[step]);
    }

    /// <summary>
    /// How much of a light is let through by how close it is to the camera: full
    /// from <see cref="NearEye"/> on, down to <see cref="NearFloor"/> at <see cref="Inside"/>.
    /// </summary>
    internal static float Eye(Vector3 at)
    {
        Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
        // With no camera there is no distance to judge by, so the light passes at full strength.
        if (cam == null)
        {
            return 1.0f;
        }
        float gap = Vector3.Distance(cam.position, at);
        // At 0.6 or nearer the gap gives 0.15, and at 3 or more it gives 1. Halfway, at 1.8, it
        // gives about 0.575.
        return Mathf.Lerp(NearFloor, 1.0f, Mathf.Clamp01((gap - Inside) / (NearEye - Inside)));
    }

    /// <summary>A light's intensity after its share, its cap and its nearness to the eye.</summary>
    internal static float Intensity(float raw, Vector3 at, bool held = false)
    {
        if (raw <= 0.0f)
        {
            return 0.0f;
        }
        int step = Step;
        float share = LampShare[step];
        float cap = held ? HeldMost[step] : LampMost[step];
        // The cap bounds the shared value before the eye factor, so a light near the camera can
        // fall below the cap but never rise above it.
        return Mathf.Min(raw * share, cap) * Eye(at);
    }

    /// <summary>What a light may put out when a body is within its reach.</summary>
    internal static float Skin(float intensity, float range, Vector3 at)
    {
        if (intensity <= 0.0f || range <= 0.01f)
        {
            return intensity;
        }
        // The body list and the touch count are rebuilt once per frame, on the first call in a new
        // frame. Later calls in that frame reuse them.
        int frame = Time.frameCount;
        if (frame != _bodiesFrame)
        {
            _bodiesFrame = frame;
            // Last frame's count of touching lights becomes the divisor. It is at least 1, so the
            // division below never divides by zero.
            _touched = Mathf.Max(1, _touching);
            _touching = 0;
            Bodies.Clear();
            List<Player> players = Player.GetAllPlayers();
            for (int i = 0; i < players.Count; i++)
            {
                if (players[i] != null)
                {
                    Bodies.Add(players[i].transform.position);
                }
            }
        }
        float nearest = float.MaxValue;
        for (int i = 0; i < Bodies.Count; i++)
        {
            Vector3 feet = Bodies[i];
            // A body is taken as a vertical segment from the feet up to BodyTall. The light's
            // height is clamped onto that segment, so the distance is to the nearest point of the
            // body.
            Vector3 near = new Vector3(feet.x, Mathf.Clamp(at.y, feet.y, feet.y + BodyTall), feet.z);
            nearest = Mathf.Min(nearest, (near - at).sqrMagnitude);
        }
        // Distances stay squared on both sides, so no square root is taken.
        if (nearest >= range * range)
        {
            return intensity;
        }
        _touching++;
        // Near a body a light keeps a small share, split among the lights that touched
        // a body last frame, and growing with the distance.
        return Mathf.Min(intensity, SkinMost[Step] / _touched * (1.0f + 25.0f * nearest / (range * range)));
    }

    private static readonly float[] SkinMost = { 0.09f, 0.11f, 0.14f };

    private static readonly List<Vector3> Bodies = new List<Vector3>(8);
    private static int _bodiesFrame = -1;
    private static int _touched = 1;

    /// <summary>Whether the lamp sits on a player.</summary>
    internal static bool Carried(Transform lamp) =>
        lamp != null && lamp.GetComponentInParent<Player>() != null;

    /// <summary>Whether the material has an emission map.</summary>
    internal static bool Mapped(Material mat) =>
        mat != null && mat.HasProperty(EmissionMap) && mat.GetTexture(EmissionMap) != null;

    /// <summary>An emission colour held to the most its material may carry.</summary>
    internal static Color Emit(Color glow, Material mat, int step = -1)
    {
        if (step < 0)
        {
            step = Step;
        }
        float top = glow.maxColorComponent;
        float limit = Mapped(mat) ? EmitMost[step] : FlatMost[step];
        if (top <= limit)
        {
            return glow;
        }
        float by = limit / top;
        return new Color(glow.r * by, glow.g * by, glow.b * by, glow.a);
    }

    /// <summary>How many effect lights may be lit at once.</summary>
    internal static int Lit => MostLit[Step];

    /// <summary>The share of a smoke's rate that is let out.</summary>
    internal static float SmokeShare => SmokeRate[Step];

    /// <summary>Puts a light under the calm.</summary>
    internal static Light Calm(this Light lamp)
    {
        Hold(lamp);
        return lamp;
    }

    /// <summary>Puts a particle system under the calm; it settles at its own Start.</summary>
    internal static ParticleSystem Calm(this ParticleSystem puff)
    {
        if (puff != null && puff.GetComponent<FxPuff>() == null)
        {
            puff.gameObject.AddComponent<FxPuff>();
        }
        return puff;
    }

    /// <summary>The light's calm, added when it has none yet.</summary>
    internal static FxLamp Hold(Light lamp)
    {
        if (lamp == null)
        {
            return null;
        }
        FxLamp calm = lamp.GetComponent<FxLamp>();
        if (calm == null)
        {
            calm = lamp.gameObject.AddComponent<FxLamp>();
        }
        return calm;
    }

    /// <summary>A light's intensity as its author set it.</summary>
    internal static float RawIntensity(Light lamp)
    {
        FxLamp calm = lamp != null ? lamp.GetComponent<FxLamp>() : null;
        return calm != null ? calm.RawIntensity : (lamp != null ? lamp.intensity : 0.0f);
    }

    /// <summary>A light's range as its author set it.</summary>
    internal static float RawRange(Light lamp)
    {
        FxLamp calm = lamp != null ? lamp.GetComponent<FxLamp>() : null;
        return calm != null ? calm.RawRange : (lamp != null ? lamp.range : 0.0f);
    }

    // How much of a smoke is let out, per level: its rate and count, its alpha and its life.
    private static readonly float[] SmokeRate = { 0.2f, 0.3f, 0.5f };

    private static readonly float[] SmokeAlpha = { 0.4f, 0.5f, 0.65f };
    private static readonly float[] SmokeLife = { 0.55f, 0.6f, 0.75f };
    private static readonly float[] HotAlpha = { 0.5f, 0.6f, 0.75f };
    private static readonly float[] WideSize = { 1.15f, 1.3f, 1.15f };
    private static readonly float[] WideAlpha = { 0.55f, 0.6f, 0.7f };

    // The largest a particle may be on screen: for smoke and flashes, and for the rest.
    private static readonly float[] ScreenMost = { 0.10f, 0.12f, 0.16f };
    private static readonly float[] ScreenPlain = { 0.25f, 0.30f, 0.40f };
    private static readonly string[] Smoky = { "smoke", "fog", "mist", "dust", "steam", "cloud", "vapor", "vapour", "haze", "smog", "poff", "poof" };
    private static readonly string[] Hot = { "flash", "glow", "flare", "core", "shine", "light", "blinding", "bright", "flame", "fire", "additive" };
    private static readonly string[] Wide = { "ring", "wave", "shock", "nova", "circle", "arc", "beam", "slash", "swirl", "pulse" };

    private static readonly List<ParticleSystem> Puffs = new List<ParticleSystem>(16);
    private static readonly List<Light> Lamps = new List<Light>(8);
    private static float _hitAt = -10.0f;

    private static readonly List<FxLamp> Shining = new List<FxLamp>(64);
    private static readonly List<FxLamp> Order = new List<FxLamp>(64);
    private static readonly Comparison<FxLamp> Nearer = (first, second) => first.Far.CompareTo(second.Far);
    private static int _rankFrame = -1;
    private static float _rankAt = -10.0f;

    /// <summary>Brings a prefab's particle systems and lights under the calm.</summary>
    internal static void Calm(GameObject made)
    {
        if (made == null || LegendFx.Blind)
        {
            return;
        }
        // Inactive children are included, so that parts which turn on later are also calmed.
        made.GetComponentsInChildren<ParticleSystem>(true, Puffs);
        for (int i = 0; i < Puffs.Count; i++)
        {
            ParticleSystem puff = Puffs[i];
            if (puff == null)
            {
                continue;
            }
            FxPuff calm = puff.GetComponent<FxPuff>();
            if (calm == null)
            {
                calm = puff.gameObject.AddComponent<FxPuff>();
            }
            calm.Settle();
        }
        Puffs.Clear();
        made.GetComponentsInChildren<Light>(true, Lamps);
        for (int i = 0; i < Lamps.Count; i++)
        {
            Hold(Lamps[i]);
        }
        Lamps.Clear();
    }

    /// <summary>
    /// Whether a prefab is one of the pack's attack effects: named "MP_", neither a
    /// lantern nor a ring, not a creature, item or piece, and a legend effect or
    /// carrying a projectile or an area of effect.
    /// </summary>
    private static bool Shot(GameObject prefab)
    {
        string name = prefab.name;
        if (name == null ||
            !name.StartsWith("MP_", StringComparison.Ordinal) ||
            name.IndexOf("Lantern", StringComparison.Ordinal) >= 0 ||
            name.IndexOf("Ring", StringComparison.Ordinal) >= 0)
        {
            return false;
        }
        if (prefab.GetComponent<Character>() != null ||
            prefab.GetComponent<ItemDrop>() != null ||
            prefab.GetComponent<Piece>() != null)
        {
            return false;
        }
        return name.StartsWith("MP_Legend_", StringComparison.Ordinal) ||
               prefab.GetComponentInChildren<Projectile>(true) != null ||
               prefab.GetComponentInChildren<Aoe>(true) != null;
    }

    /// <summary>Once the local player spawns, softens every attack effect prefab the scene knows.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    private static void Ready(Player __instance)
    {
        // This runs only for the local player's spawn. The prefabs are shared, so calming them
        // once per local spawn is enough.
        if (__instance == null || __instance != Player.m_localPlayer || LegendFx.Blind || ZNetScene.instance == null)
        {
            return;
        }
        try
        {
            int count = 0;
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab != null && Shot(prefab))
                {
                    Calm(prefab);
                    count++;
                }
            }
            Plugin.Detail("Calm effects: " + count + " attack look(s) made softer.");
        }
        catch (Exception ex)
        {
            Plugin.Detail("Calm effects could not soften the attack looks: " + ex.Message);
        }
    }

    /// <summary>Softens the spawned parts of a hit that the legend effects have not taken already.</summary>
    internal static void Hits(GameObject[] made)
    {
        if (made == null)
        {
            return;
        }
        for (int i = 0; i < made.Length; i++)
        {
            // Effects the legend effects have already heard of are skipped, so nothing gets a
            // second treatment from here.
            if (made[i] != null && !LegendFx.Heard(made[i].name))
            {
                Calm(made[i]);
                Hit(made[i]);
            }
        }
    }

    /// <summary>Lets one light of a hit be lit within the level's interval; the rest are muted.</summary>
    internal static void Hit(GameObject made)
    {
        if (made == null || LegendFx.Blind)
        {
            return;
        }
        made.GetComponentsInChildren<Light>(true, Lamps);
        float now = Time.time;
        // The test is also free when the clock reads earlier than the last hit, so a time that
        // went backwards can never block lights for good.
        bool free = now - _hitAt >= HitEvery[Step] || now < _hitAt;
        for (int i = 0; i < Lamps.Count; i++)
        {
            FxLamp lamp = Hold(Lamps[i]);
            if (lamp == null)
            {
                continue;
            }
            // Only the first light found in a free hit stays unmuted and restarts the interval.
            // Every later light, in this hit or in the next ones within the interval, is muted.
            if (free)
            {
                free = false;
                _hitAt = now;
            }
            else
            {
                lamp.Mute = true;
            }
        }
        Lamps.Clear();
    }

    /// <summary>
    /// Sorts a particle system by its name and its material's name into smoke, hot
    /// and wide; returns the words it was judged by.
    /// </summary>
    internal static string Kind(ParticleSystem puff, out bool smoke, out bool hot, out bool wide)
    {
        string name = puff.gameObject.name.ToLowerInvariant();
        ParticleSystemRenderer look = puff.GetComponent<ParticleSystemRenderer>();
        Material mat = look != null ? look.sharedMaterial : null;
        if (mat != null)
        {
            name = name + " " + mat.name.ToLowerInvariant();
        }
        // Names that contain "mistil" are not counted as smoke, even though they contain "mist".
        smoke = Any(name, Smoky) && name.IndexOf("mistil", StringComparison.Ordinal) < 0;
        // Smoke takes precedence, so a smoky system is never hot or wide.
        hot = !smoke && Any(name, Hot);
        wide = !smoke && Any(name, Wide);
        return name;
    }

    private static bool Any(string name, string[] words)
    {
        for (int i = 0; i < words.Length; i++)
        {
            if (name.IndexOf(words[i], StringComparison.Ordinal) >= 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Thins smoke, fades flashes, widens rings and caps a particle's size on screen.</summary>
    internal static void Settle(ParticleSystem puff, bool smoke, bool hot, bool wide)
    {
        int step = Step;
        ParticleSystem.MainModule main = puff.main;
        ParticleSystem.EmissionModule emission = puff.emission;
        if (smoke)
        {
            float rate = SmokeRate[step];
            emission.rateOverTimeMultiplier *= rate;
            emission.rateOverDistanceMultiplier *= rate;
            int bursts = emission.burstCount;
            for (int i = 0; i < bursts; i++)
            {
                ParticleSystem.Burst burst = emission.GetBurst(i);
                ParticleSystem.MinMaxCurve count = burst.count;
                Times(ref count, rate, 1.0f);
                burst.count = count;
                emission.SetBurst(i, burst);
            }
            // The particle limit is rounded up but never goes below SmokeLeast. For example, 30 ×
            // 0.2 gives 6, and 10 × 0.2 = 2 is raised to 4.
            main.maxParticles = Mathf.Max(SmokeLeast, Mathf.CeilToInt(main.maxParticles * rate));
            main.startLifetimeMultiplier *= SmokeLife[step];
            main.startColor = Fade(main.startColor, SmokeAlpha[step]);
        }
        else if (hot)
        {
            main.startColor = Fade(main.startColor, HotAlpha[step]);
        }
        if (wide)
        {
            if (main.startSize3D)
            {
                main.startSizeXMultiplier *= WideSize[step];
                main.startSizeYMultiplier *= WideSize[step];
                main.startSizeZMultiplier *= WideSize[step];
            }
            else
            {
                main.startSizeMultiplier *= WideSize[step];
            }
            // A wide system that is also hot has already been faded once as hot, so it is not
            // faded a second time.
            if (!hot)
            {
                main.startColor = Fade(main.startColor, WideAlpha[step]);
            }
        }
        ParticleSystemRenderer look = puff.GetComponent<ParticleSystemRenderer>();
        // Wide systems that are neither smoke nor hot keep their screen size, so a widened ring is
        // not clipped back down.
        if (look != null && (smoke || hot || !wide))
        {
            look.maxParticleSize = Mathf.Min(look.maxParticleSize, smoke || hot ? ScreenMost[step] : ScreenPlain[step]);
        }
    }

    private static void Times(ref ParticleSystem.MinMaxCurve curve, float by, float least)
    {
        switch (curve.mode)
        {
            case ParticleSystemCurveMode.Constant:
                // Counts below the least are left as they are. Counts at or above it shrink, but
                // never below the least; for example, 10 × 0.2 gives 2 and 3 × 0.2 is held to 1.
                curve.constant = curve.constant >= least ? Mathf.Max(least, curve.constant * by) : curve.constant;
                return;
            case ParticleSystemCurveMode.TwoConstants:
                curve.constantMin *= by;
                curve.constantMax = curve.constantMax >= least ? Mathf.Max(least, curve.constantMax * by) : curve.constantMax;
                return;
            default:
                // Curve modes are scaled through their multiplier, with no least applied.
                curve.curveMultiplier *= by;
                return;
        }
    }

    private static ParticleSystem.MinMaxGradient Fade(ParticleSystem.MinMaxGradient from, float by)
    {
        switch (from.mode)
        {
            case ParticleSystemGradientMode.Color:
            {
                Color color = from.color;
                color.a *= by;
                return new ParticleSystem.MinMaxGradient(color);
            }
            case ParticleSystemGradientMode.TwoColors:
            {
                Color low = from.colorMin;
                Color high = from.colorMax;
                low.a *= by;
                high.a *= by;
                return new ParticleSystem.MinMaxGradient(low, high);
            }
            case ParticleSystemGradientMode.Gradient:
            case ParticleSystemGradientMode.RandomColor:
                // The constructor sets Gradient mode, so the original mode is put back to keep
                // RandomColor.
                return new ParticleSystem.MinMaxGradient(Fade(from.gradient, by)) { mode = from.mode };
            case ParticleSystemGradientMode.TwoGradients:
                return new ParticleSystem.MinMaxGradient(Fade(from.gradientMin, by), Fade(from.gradientMax, by));
            default:
                return from;
        }
    }

    private static Gradient Fade(Gradient from, float by)
    {
        if (from == null)
        {
            return null;
        }
        GradientAlphaKey[] alphas = from.alphaKeys;
        for (int i = 0; i < alphas.Length; i++)
        {
            alphas[i].alpha *= by;
        }
        Gradient faded = new Gradient { mode = from.mode };
        // A fresh Gradient is built from the faded keys, which leaves the source gradient as it
        // was.
        faded.SetKeys(from.colorKeys, alphas);
        return faded;
    }

    internal static void Join(FxLamp lamp)
    {
        if (!Shining.Contains(lamp))
        {
            Shining.Add(lamp);
        }
        _dirty = true;
    }

    internal static void Leave(FxLamp lamp)
    {
        Shining.Remove(lamp);
    }

    /// <summary>
    /// Lights only the lamps nearest the camera, up to <see cref="Lit"/>; ranked at
    /// most every <see cref="RankEvery"/> seconds, or at once when a lamp joined.
    /// </summary>
    internal static void Rank()
    {
        int frame = Time.frameCount;
        if (frame == _rankFrame)
        {
            return;
        }
        float now = Time.time;
        // A rank that is only due by time waits RankEvery seconds. A time earlier than the last
        // rank counts as due. A joined lamp forces a rank at once.
        if (!_dirty && now >= _rankAt && now - _rankAt < RankEvery)
        {
            return;
        }
        _rankFrame = frame;
        _rankAt = now;
        _dirty = false;
        Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
        Vector3 eye = cam != null ? cam.position : Vector3.zero;
        Order.Clear();
        // The loop runs backwards so that destroyed lamps can be removed from Shining while
        // walking it.
        for (int i = Shining.Count - 1; i >= 0; i--)
        {
            FxLamp lamp = Shining[i];
            if (lamp == null)
            {
                Shining.RemoveAt(i);
            }
            else if (!lamp.Wants)
            {
                // A lamp that does not want light is turned off without taking one of the lit
                // places.
                lamp.Lit = false;
            }
            else
            {
                lamp.Far = (lamp.transform.position - eye).sqrMagnitude;
                Order.Add(lamp);
            }
        }
        Order.Sort(Nearer);
        int lit = Lit;
        for (int i = 0; i < Order.Count; i++)
        {
            // Only the first Lit lamps by squared distance to the eye stay lit. With no camera,
            // the distance is measured from the world origin.
            Order[i].Lit = i < lit;
        }
        Order.Clear();
    }
}
