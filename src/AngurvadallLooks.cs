/*
 * Shared visuals for the Angurvadall sword. These include a four-stop colour ramp, a depth-first
 * child search, and particle materials copied from game prefabs and cached by key. There are
 * emitters that start silent until Rate drives them, a throttled spark burst, and per-model rune
 * meshes. The file also builds spinning glyph shots whose materials are cached in a FIFO capped at
 * 64 entries. Finally it builds a timed lane of flame columns and lamps. All caches are static, so
 * they are shared across every sword and shot for the whole session.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    // The dawnbrand's double.
    internal static class AngurvadallLooks
    {
        /// <summary>
        /// Cap on cached glyph materials. Once the queue holds this many keys, the oldest key is
        /// dropped before a new one is added.
        /// </summary>
        private const int MostGlyphSkins = 64;
        // when sparks were last thrown, so a burst of kindled runes throws them once
        private static float _kindled;

        /// <summary>
        /// Each colour pairs with the entry of Stops at the same index, so the two arrays must stay
        /// four long and aligned.
        /// </summary>
        internal static readonly Color[] DefaultRamp = new Color[]
        {
            new Color(0.55f, 0.07f, 0.02f),     // 0.00 hope      - a coal
            new Color(1.0f, 0.30f, 0.05f),      // 0.35 the hero  - flame
            new Color(1.0f, 0.60f, 0.20f),      // 0.65 legend    - blazing
            new Color(1.0f, 0.92f, 0.76f)       // 1.00 absolute  - white heat
        };
        private static readonly float[] Stops = new float[] { 0f, 0.35f, 0.65f, 1f };

        /// <summary>
        /// Maps a heat value onto the ramp piecewise. For a = 0.5, the loop skips the 0 to 0.35
        /// band and stops at 0.35 to 0.65, giving t = 0.5, which is halfway from flame to blazing.
        /// A negative value clamps to the first colour through InverseLerp, and anything above 1
        /// returns ramp[3].
        /// </summary>
        internal static Color Tone(Color[] ramp, float a)
        {
            // A missing or short ramp falls back to the default; entries past the fourth are never
            // read.
            if (ramp == null || ramp.Length < 4)
            {
                ramp = DefaultRamp;
            }
            for (int i = 0; i < 3; i++)
            {
                if (a <= Stops[i + 1])
                {
                    return Color.Lerp(ramp[i], ramp[i + 1], Mathf.InverseLerp(Stops[i], Stops[i + 1], a));
                }
            }
            return ramp[3];
        }

        /// <summary>
        /// Pre-order depth-first search that checks the starting transform itself first. It returns
        /// the first exact, case-sensitive name match, or null.
        /// </summary>
        internal static Transform Find(Transform under, string name)
        {
            if (under == null)
            {
                return null;
            }
            if (under.name == name)
            {
                return under;
            }
            for (int i = 0; i < under.childCount; i++)
            {
                Transform found = Find(under.GetChild(i), name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        // A creature's own sacred fire, lent to another glow
        private static readonly Dictionary<string, Material> Borrowed = new Dictionary<string, Material>(StringComparer.Ordinal);

        /// <summary>
        /// Tries the keys in order and returns the first material found. This is either an earlier
        /// copy, or a new copy of the first particle renderer material under that prefab, inactive
        /// children included. It returns null if no key yields one.
        /// </summary>
        private static Material Borrow(params string[] from)
        {
            foreach (string key in from)
            {
                Material kept;
                // Unity's null check also catches a cached material that has since been destroyed;
                // that key is then loaded again and its entry overwritten.
                if (Borrowed.TryGetValue(key, out kept) && kept != null)
                {
                    return kept;
                }
                GameObject prefab = LegendKit.Prefab(key);
                if (prefab == null)
                {
                    continue;
                }
                foreach (ParticleSystemRenderer r in prefab.GetComponentsInChildren<ParticleSystemRenderer>(true))
                {
                    if (r == null || r.sharedMaterial == null)
                    {
                        continue;
                    }
                    // A copy, so renaming or recolouring it leaves the prefab's own particles
                    // untouched.
                    Material own = new Material(r.sharedMaterial);
                    own.name = "MP_Angurvadall_" + key;
                    Borrowed[key] = own;
                    return own;
                }
            }
            return null;
        }

        /// <summary>
        /// Builds a looping box-shaped emitter under the given parent. Lifetime, speed and size are
        /// randomised between a fraction of the given maximum and the maximum itself: 60%, 40% and
        /// 50% respectively.
        /// </summary>
        private static ParticleSystem Puffs(Transform under, Vector3 at, int layer, string name,
            Material mat, float life, float size, float speed, float rise, Vector3 box, int most)
        {
            GameObject make = new GameObject(name);
            make.transform.SetParent(under, false);
            make.transform.localPosition = at;
            make.layer = layer;
            ParticleSystem ps = FxCalm.Calm(make.AddComponent<ParticleSystem>());
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.playOnAwake = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.6f, life);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.4f, speed);
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.5f, size);
            main.gravityModifier = -rise;                  // it rises
            // World space lets particles already emitted stay where they were born when the sword
            // moves, instead of dragging along with it.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = most;

            ParticleSystem.EmissionModule em = ps.emission;
            // Starts silent; nothing appears until Rate sets a real emission rate.
            em.rateOverTime = 0f;

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = box;

            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient fade = new Gradient();
            // Alpha fades in over the first fifth of each particle's life, then fades out to zero
            // at its end.
            fade.SetKeys(
                new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(fade);

            ParticleSystemRenderer renderer = make.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = mat;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            ps.Play();
            return ps;
        }

        // embers drifting up off the held sword
        internal static ParticleSystem Embers(Transform under, Vector3 at, int layer)
        {
            // Tried in this order; if none of the three prefabs has a particle material, no embers
            // are made and null is returned.
            Material mat = Borrow("fx_ember_rain", "fx_CinderFire_Burn", "vfx_HitSparks");
            if (mat == null)
            {
                return null;
            }
            return Puffs(under, at, layer, "MP_AngurvadallEmbers", mat, 1.4f, 0.035f, 0.25f, 0.18f,
                new Vector3(0.34f, 0.46f, 0.03f), 90);
        }

        // and a soft haze right in front of the blade
        internal static ParticleSystem Haze(Transform under, Vector3 at, int layer)
        {
            Material mat = Borrow("vfx_Ashlands_HeatDistortion");
            if (mat == null)
            {
                return null;
            }
            return Puffs(under, at, layer, "MP_AngurvadallHaze", mat, 1.1f, 0.3f, 0.12f, 0.1f,
                new Vector3(0.3f, 0.4f, 0.04f), 24);
        }

        /// <summary>
        /// Null-safe, so callers can pass an emitter whose material could not be borrowed. Alpha is
        /// forced to 1 so only the fade gradient controls transparency.
        /// </summary>
        internal static void Rate(ParticleSystem puff, Color tone, float rate)
        {
            if (puff == null)
            {
                return;
            }
            ParticleSystem.EmissionModule em = puff.emission;
            em.rateOverTime = rate;
            // the renderer fades this colour by alpha, and flame looks wrong faded to black
            ParticleSystem.MainModule main = puff.main;
            main.startColor = new Color(tone.r, tone.g, tone.b, 1f);
        }

        internal static void Kindle(Vector3 at)
        {
            // The timestamp is static, so calls from every sword within 0.15 s of the last shown
            // burst are dropped. The time only moves when a burst actually passes LegendFx.Allow.
            if (Time.time - _kindled < 0.15f || !LegendFx.Allow())
            {
                return;
            }
            _kindled = Time.time;
            LegendFx.Show("vfx_HitSparks", at, Quaternion.identity, 0.5f, 1.5f, FxNear.Hand);
        }

        // The sword model's eight runes, Rune_A0 to Rune_A7, kept by model.
        internal static Mesh[] RunesOf(Legend legend)
        {
            // Returns null when there is no model name to key the cache on.
            if (legend == null || string.IsNullOrEmpty(legend.Model))
            {
                return null;
            }
            Mesh[] kept;
            // Callers share the cached array itself, not a copy.
            if (Glyphs.TryGetValue(legend.Model, out kept))
            {
                return kept;
            }
            // Slots stay null for any Rune_A<n> child that is missing or has no mesh.
            Mesh[] fresh = new Mesh[8];
            GameObject model = SupporterLegendaries.ModelOf(legend.ModelBundle, legend.Model);
            Transform runes = model != null ? Find(model.transform, "runes") : null;
            for (int n = 0; n < 8 && runes != null; n++)
            {
                Transform rune = runes.Find("Rune_A" + n);
                MeshFilter f = rune != null ? rune.GetComponent<MeshFilter>() : null;
                fresh[n] = f != null ? f.sharedMesh : null;
            }
            // Cached even when the model or its runes were not found. An all-null array is then
            // returned on later calls without looking again.
            Glyphs[legend.Model] = fresh;
            return fresh;
        }

        private static readonly Dictionary<string, Mesh[]> Glyphs = new Dictionary<string, Mesh[]>(StringComparer.Ordinal);

        // one forged rune of Angurvadall, held back whole
        internal static void Glyph(GameObject shot, Mesh rune, Color tone, float scale, float spin)
        {
            // Returns without changes if the shot or mesh is missing, or a glyph child is already
            // present, so repeat calls add nothing.
            if (shot == null || rune == null || shot.transform.Find("MP_AngurvadallGlyph") != null)
            {
                return;
            }
            // the shot's own polished blade, or an outline of it, would wear
            // the top material over the tongues and paint it dark again
            foreach (MeshRenderer mr in shot.GetComponentsInChildren<MeshRenderer>(true))
            {
                mr.enabled = false;
            }

            GameObject made = new GameObject("MP_AngurvadallGlyph");
            made.transform.SetParent(shot.transform, false);
            made.layer = shot.layer;
            AngurvadallSpin turn = made.AddComponent<AngurvadallSpin>();
            turn.Axis = Vector3.forward;
            turn.Speed = spin;

            GameObject part = new GameObject("glyph");
            part.transform.SetParent(made.transform, false);
            part.layer = shot.layer;
            // the whole rune scaled by one number and centred on the spin,
            // so it turns about its own middle
            float diameter = Mathf.Max(0.01f, rune.bounds.size.magnitude);
            // Scales the mesh so its bounds diagonal equals the requested size. For bounds of 0.2
            // × 0.4 × 0, the diagonal is about 0.447; a scale of 0.5 gives mult ≈ 1.12. The 0.01
            // floor keeps a flat or empty mesh from dividing by zero.
            float mult = scale / diameter;
            part.transform.localScale = Vector3.one * mult;
            // Offsetting by the scaled centre puts the mesh's middle on the spinning parent's
            // pivot.
            part.transform.localPosition = -rune.bounds.center * mult;
            part.AddComponent<MeshFilter>().sharedMesh = rune;
            // a material shared by glyphs of the same colour
            MeshRenderer mat = part.AddComponent<MeshRenderer>();
            mat.sharedMaterial = GlyphSkin(tone);
            mat.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            Light glow = FxCalm.Calm(made.AddComponent<Light>());
            glow.type = LightType.Point;
            glow.color = tone;
            glow.range = 2.5f;
            glow.intensity = 1.6f;
            glow.shadows = LightShadows.None;
        }

        /// <summary>
        /// Quantises a channel to steps of 1/1024. For example, 1.0 becomes 1024, so HDR values up
        /// to just under 4 still fit the 12-bit range the key allows.
        /// </summary>
        private static int GlyphStep(float channel)
        {
            return Mathf.RoundToInt(channel * 1024f);
        }

        // Same-colour glyph bullets share a material; out-of-range input gets
        // a material of its own, and the cap keeps the cache from leaking.
        internal static Material GlyphSkin(Color tone)
        {
            int r = GlyphStep(tone.r);
            int g = GlyphStep(tone.g);
            int b = GlyphStep(tone.b);
            int a = GlyphStep(tone.a);
            int glow = Mathf.RoundToInt(FxCalm.GlowCap * 100f);
            // Any field outside 0..4095 would spill into its neighbour's bits in the key. Such a
            // colour gets a new uncached material on every call.
            if (r < 0 || r > 4095 || g < 0 || g > 4095 || b < 0 || b > 4095
                || a < 0 || a > 4095 || glow < 0 || glow > 4095)
            {
                Material transient = LegendKit.Energy(tone);
                transient.name = "MP_AngurvadallGlyphSkin";
                return transient;
            }
            // Packs five 12-bit fields into one key. The glow cap sits in the top field, so a
            // change of cap yields new materials. For example, tone (1, 0.5, 0, 1) packs r = 1024,
            // g = 512, b = 0, a = 1024.
            long key = ((long)glow << 48) | ((long)r << 36) | ((long)g << 24)
                | ((long)b << 12) | (long)a;
            Material kept;
            if (GlyphSkins.TryGetValue(key, out kept) && kept != null)
            {
                return kept;
            }
            // A key whose material was destroyed is still in the queue, so it is refilled in place
            // without being queued twice.
            if (!GlyphSkins.ContainsKey(key))
            {
                // FIFO eviction drops the entries from the dictionary without destroying their
                // materials here.
                while (GlyphOrder.Count >= MostGlyphSkins)
                {
                    GlyphSkins.Remove(GlyphOrder.Dequeue());
                }
                GlyphOrder.Enqueue(key);
            }
            Material fresh = LegendKit.Energy(tone);
            fresh.name = "MP_AngurvadallGlyphSkin";
            GlyphSkins[key] = fresh;
            return fresh;
        }

        private static readonly Dictionary<long, Material> GlyphSkins =
            new Dictionary<long, Material>();
        private static readonly Queue<long> GlyphOrder = new Queue<long>();

        // A lane of burning ground: flame pillars marching up a stretch of
        // it at the enemies, from the caster's side while life is left in it.
        internal static GameObject Lane(Vector3 from, Vector3 way, float length, float near, float far,
            Color tone, float lasts)
        {
            // Returns null when LegendFx.Allow refuses. When no burn material can be borrowed, the
            // lane still gets its lamps but no flame columns.
            if (!LegendFx.Allow())
            {
                return null;
            }
            Material burn = Borrow("fx_CinderFire_Burn", "fx_fenring_flames", "fx_ember_rain");
            GameObject made = new GameObject("MP_AngurvadallLane");
            made.transform.position = from;
            made.transform.rotation = Quaternion.LookRotation(way, Vector3.up);

            // One column per roughly 3 m, held between 3 and 12. For a 20 m lane, round(6.67)
            // gives 7 columns.
            int columns = Mathf.Clamp(Mathf.RoundToInt(length / 3f), 3, 12);
            for (int i = 0; i < columns && burn != null; i++)
            {
                // Column centres sit at half-step offsets. With 7 columns the first is at 0.5/7 ≈
                // 7% of the length, and its width is lerped that far from near toward far.
                float along = (i + 0.5f) / columns;
                float width = Mathf.Lerp(near, far, along);
                // planted on the ground about it, not the grade between columns
                Vector3 foot = LegendKit.Ground(from + way * (length * along)) + Vector3.up * 0.15f;
                // The grounded world point is turned into the lane's local space because Puffs
                // sets a local position. Each box spans the column width and one column's share of
                // the length.
                ParticleSystem puff = Puffs(made.transform, made.transform.InverseTransformPoint(foot), 0,
                    "flame", burn, 1.1f, 0.9f, 0.6f, 0.25f, new Vector3(width, 0.2f, length / columns), 60);
                puff.transform.localRotation = Quaternion.identity;
                // Wider columns emit proportionally more, at 26 particles per second per metre of
                // width.
                Rate(puff, tone, 26f * width);
            }

            // three lights through the length of it, so what stands in it is
            // lit and not only what is about to step from it
            for (int i = 0; i < 3; i++)
            {
                // The three lamps stand at 20%, 50% and 80% of the length, 1.2 m above the ground
                // found there.
                GameObject bulb = new GameObject("lamp");
                bulb.transform.SetParent(made.transform, false);
                // the lamps follow the ground too, or the one in a dip is buried
                bulb.transform.position = LegendKit.Ground(from + way * (length * (0.2f + 0.3f * i)))
                    + Vector3.up * 1.2f;
                Light glow = FxCalm.Calm(bulb.AddComponent<Light>());
                glow.type = LightType.Point;
                glow.color = tone;
                glow.range = 7f;
                glow.intensity = 1.8f;
                glow.shadows = LightShadows.None;
            }

            // The extra 1.5 s outlasts the longest particle life of 1.1 s. Flames stopped at lasts
            // therefore finish fading before the object is removed.
            UnityEngine.Object.Destroy(made, lasts + 1.5f);
            // and the puffs go with it, quietly, when it is done
            Supporters.Run(Dying(made, lasts));
            return made;
        }

        /// <summary>
        /// Coroutine handed to Supporters.Run. After lasts seconds, with a floor of 0.1, it stops
        /// emission and switches off the lamps, but leaves destruction to the timed Destroy.
        /// </summary>
        private static IEnumerator Dying(GameObject made, float lasts)
        {
            yield return new WaitForSeconds(Mathf.Max(0.1f, lasts));
            // The lane may already be gone by then, in which case there is nothing to stop.
            if (made == null)
            {
                yield break;
            }
            foreach (ParticleSystem puff in made.GetComponentsInChildren<ParticleSystem>())
            {
                // StopEmitting, unlike StopEmittingAndClear, lets live particles run out their
                // fade.
                puff.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
            foreach (Light glow in made.GetComponentsInChildren<Light>())
            {
                glow.enabled = false;
            }
        }
    }
}
