using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    // Trims the look of a built effect. Its round clouds of plain alpha-blended smoke are
    // capped from a half-metre minimum radius up to a per-level largest size. Horizontal
    // billboard quads keep the larger flat-disc share. Only big systems shrink. A lingering
    // fog is thinned as a whole rather than shrunk, and lightning is dimmed. Every brightness
    // is at least a fifth, and every dialled-down stock effect is cloned under its own name.
    internal static class FxBurst
    {
        internal const float RoundShare = 0.6f;
        internal const float RoundMost = 7f;
        internal const float FlatShare = 1.1f;
        internal const float FlatMost = 26f;
        internal const float BigLeast = 2.5f;
        // The smoke's plain alpha texture reads too dense at these strengths, so it keeps a
        // lower cap than the flat quads.
        internal const float RoundAlpha = 0.14f;
        internal const float FlatAlpha = 0.45f;
        internal const float BigShade = 0.55f;
        internal const float ColourMost = 1.6f;
        internal const float GlowMost = 1.6f;
        internal const float DebrisGlow = 0.3f;
        internal const float FogAlpha = 0.22f;
        internal const float FogGlow = 0.3f;
        internal const float ArcAlpha = 0.7f;
        internal const float ArcColour = 1f;
        internal const float ArcGlow = 1f;
        internal const float SparkReach = 1.5f;
        internal const float ArcWidth = 0.6f;
        internal const float LampMost = 1.5f;
        internal const float LampShare = 1.2f;
        internal const float LampReach = 8f;
        private const int MostKept = 512;
        internal const float FogShare = 0.4f;
        private const int FogLeast = 4;

        // The effect level picks the entry used from each of the tables below.
        private static int Step
        {
            // The level must be 0, 1 or 2, since each table has three entries.
            get { return (int)LegendFx.Level; }
        }

        private static readonly float[] RoundAlphas = { 0.12f, 0.14f, 0.22f };
        private static readonly float[] FlatAlphas = { 0.40f, 0.45f, 0.56f };
        private static readonly float[] BigShades = { 0.50f, 0.55f, 0.75f };
        private static readonly float[] RoundMosts = { 6f, 7f, 8f };
        private static readonly string[] Strengths = { "_Intensity", "_Brightness", "_EmissionStrength", "_Glow" };

        // Most particle materials carry their light in the base colour or an emission colour.
        private static readonly string[] Colours = { "_Color", "_TintColor" };
        private static readonly string[] Glows = { "_EmissionColor", "_EmisColor" };

        // Calmed materials, keyed by their source and settings, so each is built only once.
        private static readonly Dictionary<long, Material> Kept = new Dictionary<long, Material>();

        // Reused each pass rather than allocated anew.
        private static readonly List<ParticleSystem> Puffs = new List<ParticleSystem>(16);
        private static readonly List<Light> Lamps = new List<Light>(4);

        // Name parts that mark a system as lightning or sparks.
        private static readonly string[] Arcs = { "lightning", "lighting", "spark", "arc", "bolt", "zap" };

        /// The brightness, settled so it never falls below a fifth.
        internal static float Brightness(float wanted)
        {
            // For example, 0 becomes 0.2 and 1.5 becomes 1.
            return Mathf.Clamp(wanted, 0.2f, 1f);
        }

        /// The size, settled to at least three tenths.
        internal static float Scale(float wanted)
        {
            // For example, 0.1 becomes 0.3.
            return Mathf.Clamp(wanted, 0.3f, 1f);
        }

        /// Trims a built effect in place to the given radius.
        internal static void Calm(GameObject made, float radius, float brightness = 1f, float scale = 1f)
        {
            if (made == null) { return; }
            brightness = Brightness(brightness);
            scale = Scale(scale);
            // Any radius, even zero or negative, is treated as at least half a metre.
            float most = Mathf.Max(0.5f, radius);
            // Both caps are twice the radius times a share, then scaled. For a 1.5 m radius at
            // level 1: round = min(1.8, 7) = 1.8 and flat = min(3.3, 26) = 3.3.
            float round = Mathf.Min(2f * most * RoundShare, RoundMosts[Step]) * scale;
            float flat = Mathf.Min(2f * most * FlatShare, FlatMost) * scale;
            // The shared lists are filled with inactive children too. Because they are shared,
            // these methods must not run on two threads or call into one another mid-pass.
            made.GetComponentsInChildren<ParticleSystem>(true, Puffs);
            for (int i = 0; i < Puffs.Count; i++)
            {
                ParticleSystem puff = Puffs[i];
                if (puff != null) { Settle(puff, round, flat, brightness); }
            }
            // Cleared so the static list holds no references to the effect between passes.
            Puffs.Clear();

            // Lights keep their falloff; only their intensity and range are capped.
            made.GetComponentsInChildren<Light>(true, Lamps);
            // For example, brightness 0.5 caps intensity at 0.75.
            float most2 = LampMost * brightness;
            // For example, a 1.5 m radius gives min(1.8, 8) = 1.8 m. Lights only shrink, never
            // grow.
            float reach = Mathf.Min(most * LampShare, LampReach) * scale;
            for (int i = 0; i < Lamps.Count; i++)
            {
                Light lamp = Lamps[i];
                if (lamp == null) { continue; }
                lamp.intensity = Mathf.Min(lamp.intensity, most2);
                lamp.range = Mathf.Min(lamp.range, reach);
            }
            Lamps.Clear();
        }

        /// Caps the alpha and dims the start colour of every system under something built.
        internal static void Breath(GameObject made, float alpha, float brightness)
        {
            if (made == null) { return; }
            made.GetComponentsInChildren<ParticleSystem>(true, Puffs);
            for (int i = 0; i < Puffs.Count; i++)
            {
                ParticleSystem puff = Puffs[i];
                if (puff == null) { continue; }
                ParticleSystem.MainModule main = puff.main;
                main.startColor = Dim(Cap(main.startColor, alpha), brightness);
            }
            Puffs.Clear();
        }

        private static void Settle(ParticleSystem puff, float round, float flat, float brightness)
        {
            ParticleSystem.MainModule main = puff.main;
            ParticleSystemRenderer skin = puff.GetComponent<ParticleSystemRenderer>();
            bool hard = skin != null && skin.renderMode == ParticleSystemRenderMode.HorizontalBillboard;
            float widest = Widest(puff, main, skin);
            // Size is measured before any shrink, so a system's class does not change within this
            // pass.
            bool big = widest >= BigLeast;
            bool debris = !big && skin != null && skin.renderMode == ParticleSystemRenderMode.Mesh;
            string name = FxCalm.Kind(puff, out bool fog, out bool ribbon, out bool noisy);
            // Arcs exclude fog, big and mesh systems, so only small billboard sparks are treated
            // as lightning.
            bool arc = !fog && !big && !debris && Any(name, Arcs);

            if (fog)
            {
                // The lingering fog: fewer puffs and a fainter alpha, not smaller ones, so the
                // breath keeps its spread while there is simply less of it.
                main.startColor = Cap(main.startColor, FogAlpha * brightness);
                // The alpha is capped before thinning, so fewer puffs also each read fainter.
                Thin(puff, main);
            }
            else if (arc)
            {
                // The alpha cap scales with brightness, and the colour is dimmed as well. At
                // brightness 0.5 alpha tops out at 0.35.
                main.startColor = Dim(Cap(main.startColor, ArcAlpha * brightness), brightness);
                ParticleSystem.TrailModule trail = puff.trails;
                if (trail.enabled)
                {
                    trail.colorOverLifetime = Dim(Cap(trail.colorOverLifetime, ArcAlpha * brightness), brightness);
                    trail.colorOverTrail = Dim(Cap(trail.colorOverTrail, ArcAlpha * brightness), brightness);
                    // The trail width keeps 0.6 at minimum plus 0.4 × brightness. At brightness 1
                    // it is unchanged, and at 0.2 it becomes 0.68 of its width.
                    trail.widthOverTrailMultiplier *= 0.6f + (1f - 0.6f) * brightness;
                }
            }

            if (big && !fog)
            {
                float most = hard ? flat : round;
                if (widest > most)
                {
                    // For example, a widest size of 6 against a cap of 1.8 multiplies every size
                    // axis by 0.3.
                    float shrink = most / widest;
                    if (main.startSize3D)
                    {
                        main.startSizeXMultiplier *= shrink;
                        main.startSizeYMultiplier *= shrink;
                        main.startSizeZMultiplier *= shrink;
                    }
                    else { main.startSizeMultiplier *= shrink; }
                }
                // The alpha cap applies to every big system, even one already under the size cap.
                main.startColor = Cap(main.startColor, (hard ? FlatAlphas[Step] : RoundAlphas[Step]) * brightness);
            }

            if (skin == null) { return; }
            Material[] mats = skin.sharedMaterials;
            bool changed = false;
            for (int i = 0; i < mats.Length; i++)
            {
                // Only big round smoke is passed as big here, so the level's darker shade never
                // reaches horizontal billboards or small systems.
                Material next = Calmed(mats[i], big && !hard && !fog, debris, arc, brightness, fog);
                if (next != mats[i])
                {
                    mats[i] = next;
                    changed = true;
                }
            }
            // sharedMaterials hands back a copy of the array, so edits only take effect when it is
            // assigned back.
            if (changed) { skin.sharedMaterials = mats; }

            // A trail draws with its own material rather than one in the particle list, so an
            // arc keeps its sparks too dense unless that is dimmed on its own.
            if (arc && skin.trailMaterial != null && Array.IndexOf(mats, skin.trailMaterial) < 0)
            {
                skin.trailMaterial = Calmed(skin.trailMaterial, false, false, true, brightness, false);
            }
        }

        // A lingering fog carries its hover in a handful of big puffs. Thinning keeps each puff
        // where it is and the same fade, so what remains is a wisp rather than a faint cloud;
        // the particle cap keeps at least four puffs and every burst at least one.
        private static void Thin(ParticleSystem puff, ParticleSystem.MainModule main)
        {
            // For example, 20 particles become ceil(8) = 8, while 5 would become 2 and is raised
            // to 4.
            main.maxParticles = Mathf.Max(FogLeast, Mathf.CeilToInt(main.maxParticles * FogShare));
            ParticleSystem.EmissionModule emission = puff.emission;
            int bursts = emission.burstCount;
            for (int i = 0; i < bursts; i++)
            {
                ParticleSystem.Burst burst = emission.GetBurst(i);
                ParticleSystem.MinMaxCurve count = burst.count;
                switch (count.mode)
                {
                    case ParticleSystemCurveMode.TwoConstants:
                        // For example, a burst of 3 becomes ceil(1.2) = 2. No constant burst drops
                        // below one.
                        count.constantMin = Mathf.Max(1f, Mathf.Ceil(count.constantMin * FogShare));
                        count.constantMax = Mathf.Max(1f, Mathf.Ceil(count.constantMax * FogShare));
                        break;
                    case ParticleSystemCurveMode.Constant:
                        count.constant = Mathf.Max(1f, Mathf.Ceil(count.constant * FogShare));
                        break;
                    default:
                        // A curved count is only scaled by its multiplier, so it has no floor of
                        // one.
                        count.curveMultiplier *= FogShare;
                        break;
                }
                burst.count = count;
                emission.SetBurst(i, burst);
            }
        }

        /// The largest size a system's particles reach, whichever way its size is written.
        private static float Widest(ParticleSystem puff, ParticleSystem.MainModule main, ParticleSystemRenderer skin)
        {
            // For a curve, the multiplier is taken as its largest size.
            float best = main.startSize3D
                ? Mathf.Max(Most(main.startSizeX), Mathf.Max(Most(main.startSizeY), Most(main.startSizeZ)))
                : Most(main.startSize);

            // A system scaled by its transform draws its particles that much larger.
            switch (main.scalingMode)
            {
                case ParticleSystemScalingMode.Hierarchy:
                    // Only the x scale is read, so non-uniform scaling is judged by x alone.
                    best *= Mathf.Abs(puff.transform.lossyScale.x);
                    break;
                case ParticleSystemScalingMode.Local:
                    best *= Mathf.Abs(puff.transform.localScale.x);
                    break;
            }

            // A mesh system's particles are drawn at the mesh's size, not a unit quad.
            if (skin != null && skin.renderMode == ParticleSystemRenderMode.Mesh && skin.mesh != null)
            {
                Vector3 box = skin.mesh.bounds.size;
                float drawn = Mathf.Max(box.x, Mathf.Max(box.y, box.z));
                // Meshes with near-zero bounds leave the size as it is, rather than making it
                // almost nothing.
                if (drawn > 0.01f) { best *= drawn; }
            }
            return best;
        }

        /// Lists every particle system and material under something built, for reading it by.
        internal static void Dump(GameObject made, string label)
        {
            // Only runs when detailed logging is switched on.
            if (made == null || Plugin.DetailedLog == null || !Plugin.DetailedLog.Value) { return; }
            StringBuilder text = new StringBuilder();
            text.Append("Burst look ").Append(label).Append(" ").Append(made.name);
            ParticleSystem[] systems = made.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < systems.Length; i++)
            {
                ParticleSystem puff = systems[i];
                ParticleSystem.MainModule main = puff.main;
                ParticleSystemRenderer skin = puff.GetComponent<ParticleSystemRenderer>();
                text.Append(" | ps ").Append(puff.gameObject.name)
                    .Append(" size ").Append(Widest(puff, main, skin).ToString("0.##"))
                    .Append(" start ").Append(Gradient(main.startColor));
                ParticleSystem.ColorOverLifetimeModule life = puff.colorOverLifetime;
                if (life.enabled) { text.Append(" life ").Append(Gradient(life.color)); }
                if (puff.trails.enabled) { text.Append(" trails"); }
                if (skin != null)
                {
                    text.Append(" mode ").Append(skin.renderMode);
                    Mats(text, skin.sharedMaterials);
                    if (puff.trails.enabled && skin.trailMaterial != null)
                    {
                        text.Append(" trailmat"); Mats(text, new Material[] { skin.trailMaterial });
                    }
                }
            }
            Renderer[] renderers = made.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] is ParticleSystemRenderer) { continue; }
                text.Append(" | r ").Append(renderers[i].GetType().Name).Append(" ").Append(renderers[i].gameObject.name);
                Mats(text, renderers[i].sharedMaterials);
            }
            Light[] lamps = made.GetComponentsInChildren<Light>(true);
            for (int i = 0; i < lamps.Length; i++)
            {
                text.Append(" | light ").Append(lamps[i].intensity.ToString("0.##")).Append(" ").Append(lamps[i].range.ToString("0.#"));
            }
            Plugin.Detail(text.ToString());
        }

        private static void Mats(StringBuilder text, Material[] mats)
        {
            for (int i = 0; i < mats.Length; i++)
            {
                if (mats[i] == null) { continue; }
                // A material without a shader is logged with a question mark.
                text.Append(" [").Append(mats[i].name).Append(" ").Append(mats[i].shader != null ? mats[i].shader.name : "?");
                string[] probe = { "_Color", "_TintColor", "_EmissionColor", "_EmisColor", "_RendererColor" };
                for (int p = 0; p < probe.Length; p++)
                {
                    if (!mats[i].HasProperty(probe[p])) { continue; }
                    Color c = mats[i].GetColor(probe[p]);
                    text.Append(" ").Append(probe[p]).Append("=").Append(c.r.ToString("0.##")).Append(",").Append(c.g.ToString("0.##"))
                        .Append(",").Append(c.b.ToString("0.##")).Append(",").Append(c.a.ToString("0.##"));
                }
                for (int p = 0; p < Strengths.Length; p++)
                {
                    if (!mats[i].HasProperty(Strengths[p])) { continue; }
                    text.Append(" ").Append(Strengths[p]).Append("=").Append(mats[i].GetFloat(Strengths[p]).ToString("0.##"));
                }
                text.Append("]");
            }
        }

        private static string Gradient(ParticleSystem.MinMaxGradient g)
        {
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Color: return g.mode + " " + g.color.ToString("0.##");
                case ParticleSystemGradientMode.TwoColors: return g.mode + " " + g.colorMax.ToString("0.##");
                case ParticleSystemGradientMode.Gradient:
                case ParticleSystemGradientMode.RandomColor: return g.mode + " " + Keys(g.gradient);
                case ParticleSystemGradientMode.TwoGradients: return g.mode + " " + Keys(g.gradientMax);
                default: return g.mode.ToString();
            }
        }

        private static string Keys(Gradient g)
        {
            // A missing gradient is logged as "none".
            if (g == null) { return "none"; }
            StringBuilder text = new StringBuilder();
            foreach (GradientColorKey key in g.colorKeys)
            {
                text.Append(key.color.ToString("0.##")).Append("@").Append(key.time.ToString("0.##")).Append(" ");
            }
            foreach (GradientAlphaKey key in g.alphaKeys)
            {
                text.Append("a").Append(key.alpha.ToString("0.##")).Append("@").Append(key.time.ToString("0.##")).Append(" ");
            }
            return text.ToString();
        }

        private static bool Any(string name, string[] words)
        {
            for (int i = 0; i < words.Length; i++)
            {
                // The match is ordinal and case-sensitive, so it only finds names in the exact
                // case of the listed parts.
                if (name.IndexOf(words[i], StringComparison.Ordinal) >= 0) { return true; }
            }
            return false;
        }

        /// Clones of a list of stock effects dialled down, leaving out any that are not found.
        internal static EffectList Quiet(string[] names, float brightness)
        {
            List<EffectList.EffectData> kept = new List<EffectList.EffectData>();
            if (names != null)
            {
                foreach (string name in names)
                {
                    GameObject made = Quiet(name, brightness);
                    // A variant of -1 leaves each clone unrestricted to any variant.
                    if (made != null) { kept.Add(new EffectList.EffectData { m_prefab = made, m_enabled = true, m_variant = -1 }); }
                }
            }
            // Names that are null or all missing give an empty list, never null.
            return new EffectList { m_effectPrefabs = kept.ToArray() };
        }

        private static readonly Dictionary<string, GameObject> Quieted = new Dictionary<string, GameObject>();

        /// One stock effect dialled down to a brightness, cloned under its own name the first
        /// time, or null when it is not there to be found.
        internal static GameObject Quiet(string name, float brightness)
        {
            if (string.IsNullOrEmpty(name) || PrefabManager.Instance == null) { return null; }
            brightness = Brightness(brightness);
            // For brightness 0.5 at level 1 the key is the name plus "_MPCalm50", and at level 2
            // it ends in "_MPCalm50_2". Level 1 carries no suffix, and each brightness and level
            // gets its own clone.
            string key = name + "_MPCalm" + Mathf.RoundToInt(brightness * 100f).ToString(CultureInfo.InvariantCulture)
                + (Step == 1 ? "" : "_" + Step.ToString(CultureInfo.InvariantCulture));
            GameObject made;
            // The null check treats a destroyed clone as a miss, so it is looked up or rebuilt
            // again.
            if (Quieted.TryGetValue(key, out made) && made != null) { return made; }
            GameObject prefab = PrefabManager.Instance.GetPrefab(key);
            if (prefab == null)
            {
                GameObject source = PrefabManager.Instance.GetPrefab(name);
                if (source == null) { return null; }
                prefab = PrefabManager.Instance.CreateClonedPrefab(key, source);
                // When cloning fails the stock effect is handed back as it is, undimmed and not
                // cached, so the clone is tried again next call.
                if (prefab == null) { return source; }
                // Stock clones are calmed as if for a 1.5 m radius. At level 1 that caps round
                // smoke at 1.8 m, flat quads at 3.3 m and light range at 1.8 m.
                Calm(prefab, 1.5f, brightness);
                PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
            }
            Quieted[key] = prefab;
            return prefab;
        }

        private static float Most(ParticleSystem.MinMaxCurve curve)
        {
            switch (curve.mode)
            {
                case ParticleSystemCurveMode.TwoConstants: return Mathf.Max(curve.constantMin, curve.constantMax);
                case ParticleSystemCurveMode.Constant: return curve.constant;
                // Random-between-curves and curve modes both report their multiplier.
                default: return curve.curveMultiplier;
            }
        }

        private static ParticleSystem.MinMaxGradient Cap(ParticleSystem.MinMaxGradient from, float most)
        {
            switch (from.mode)
            {
                case ParticleSystemGradientMode.Color:
                    Color a = from.color; a.a = Mathf.Min(a.a, most);
                    return new ParticleSystem.MinMaxGradient(a);
                case ParticleSystemGradientMode.TwoColors:
                    Color lo = from.colorMin, hi = from.colorMax;
                    lo.a = Mathf.Min(lo.a, most); hi.a = Mathf.Min(hi.a, most);
                    return new ParticleSystem.MinMaxGradient(lo, hi);
                case ParticleSystemGradientMode.Gradient:
                case ParticleSystemGradientMode.RandomColor:
                    // Building from a gradient sets Gradient mode, so random-colour mode is put
                    // back.
                    return new ParticleSystem.MinMaxGradient(Cap(from.gradient, most)) { mode = from.mode };
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(Cap(from.gradientMin, most), Cap(from.gradientMax, most));
                default:
                    return from;
            }
        }

        private static ParticleSystem.MinMaxGradient Dim(ParticleSystem.MinMaxGradient from, float by)
        {
            // A brightness of about one dims nothing and returns the gradient as it was.
            if (by >= 0.999f) { return from; }
            switch (from.mode)
            {
                case ParticleSystemGradientMode.Color:
                    return new ParticleSystem.MinMaxGradient(Dim(from.color, by));
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(Dim(from.colorMin, by), Dim(from.colorMax, by));
                case ParticleSystemGradientMode.Gradient:
                case ParticleSystemGradientMode.RandomColor:
                    return new ParticleSystem.MinMaxGradient(Dim(from.gradient, by)) { mode = from.mode };
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(Dim(from.gradientMin, by), Dim(from.gradientMax, by));
                default:
                    return from;
            }
        }

        /// <summary>
        /// Alpha is left alone; only the colour channels are scaled.
        /// </summary>
        private static Color Dim(Color c, float by) { return new Color(c.r * by, c.g * by, c.b * by, c.a); }

        private static Gradient Dim(Gradient from, float by)
        {
            if (from == null) { return null; }
            GradientColorKey[] colors = from.colorKeys;
            for (int i = 0; i < colors.Length; i++) { colors[i].color = Dim(colors[i].color, by); }
            Gradient made = new Gradient { mode = from.mode };
            // The keys are applied to a new gradient, so the source asset's gradient is not
            // changed.
            made.SetKeys(colors, from.alphaKeys);
            return made;
        }

        private static Gradient Cap(Gradient from, float most)
        {
            if (from == null) { return null; }
            GradientAlphaKey[] alphas = from.alphaKeys;
            for (int i = 0; i < alphas.Length; i++) { alphas[i].alpha = Mathf.Min(alphas[i].alpha, most); }
            Gradient made = new Gradient { mode = from.mode };
            made.SetKeys(from.colorKeys, alphas);
            return made;
        }

        private static Material Calmed(Material from, bool big, bool debris, bool arc, float brightness, bool fog)
        {
            if (from == null) { return null; }
            // The shade folds the per-level big-smoke darkening into the brightness. For example,
            // a big round system at level 1 with brightness 0.5 gets 0.55 × 0.5 = 0.275. Its
            // colour cap is then 1.6 × 0.275 = 0.44, and its glow cap is the same.
            float shade = (big ? BigShades[Step] : 1f) * brightness;
            float colour = (arc ? ArcColour : ColourMost) * shade;
            float glow = (debris ? DebrisGlow : fog ? FogGlow : arc ? ArcGlow : GlowMost) * shade;
            if (!Needs(from, colour, glow, shade)) { return from; }

            // The shade is rounded into the key so that near-equal brightnesses share one material.
            long key = ((long)from.GetInstanceID() << 20) ^ ((long)Mathf.RoundToInt(shade * 1000f) << 3)
                       ^ (debris ? 1 : 0) ^ (arc ? 2 : 0) ^ (fog ? 4 : 0);
            Material made;
            if (Kept.TryGetValue(key, out made) && made != null) { return made; }

            // Past the cap a cast can fill the screen with new clones, so another dims nothing;
            // every effect of that kind already in view keeps the material it was given.
            if (Kept.Count >= MostKept) { return from; }

            // Each clone is a new material, so the source asset is left untouched.
            made = new Material(from) { name = from.name + "_Calm" };
            for (int i = 0; i < Colours.Length; i++) { Lower(made, Colours[i], shade, colour); }
            for (int i = 0; i < Glows.Length; i++) { Lower(made, Glows[i], shade, glow); }
            if (arc)
            {
                // A lightning shader's own strength multiplies through as well, so a body that
                // stayed bright through its colour cap still burns hard enough to wash a screen.
                for (int i = 0; i < Strengths.Length; i++)
                {
                    if (made.HasProperty(Strengths[i])) { made.SetFloat(Strengths[i], made.GetFloat(Strengths[i]) * shade); }
                }
            }
            Kept[key] = made;
            return made;
        }

        private static bool Needs(Material mat, float colour, float glow, float shade)
        {
            // Any shade below one always clones, because the colours must be scaled even when they
            // are already under the caps.
            if (shade < 0.999f) { return true; }
            for (int i = 0; i < Colours.Length; i++)
            {
                if (mat.HasProperty(Colours[i]) && Peak(mat.GetColor(Colours[i])) > colour) { return true; }
            }
            for (int i = 0; i < Glows.Length; i++)
            {
                if (mat.HasProperty(Glows[i]) && Peak(mat.GetColor(Glows[i])) > glow) { return true; }
            }
            return false;
        }

        // Brightness is the channel maximum, which reads a bright saturated colour as what the
        // eye takes it for rather than as the average of its three channels.
        private static void Lower(Material mat, string name, float shade, float most)
        {
            if (!mat.HasProperty(name)) { return; }
            Color c = mat.GetColor(name);
            Color shaded = new Color(c.r * shade, c.g * shade, c.b * shade, c.a);
            float peak = Peak(shaded);
            // The peak > 0 check avoids dividing by zero for black.
            if (peak > most && peak > 0f)
            {
                // For example, a shaded colour of (2, 1, 0.5) against a 1.6 cap gives keep = 0.8,
                // which makes (1.6, 0.8, 0.4) and keeps the hue.
                float keep = most / peak;
                shaded.r *= keep;
                shaded.g *= keep;
                shaded.b *= keep;
            }
            mat.SetColor(name, shaded);
        }

        private static float Peak(Color c) { return Mathf.Max(c.r, Mathf.Max(c.g, c.b)); }
    }
}
