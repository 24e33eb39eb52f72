/*
 * Shared helpers for the Angurvadall effects: a four-stop colour ramp lookup, a depth-first child
 * search, and builders for particle puffs, spinning rune glyphs and a burning lane. Puffs are
 * built silent and start emitting only once Rate gives them a rate and colour. Embers, Haze and
 * Lane all build through Puffs, using a material that Borrow copies once per prefab name. The
 * static caches and the Kindle timer are shared by every caller. Lane hands its teardown to a
 * coroutine that stops emission and lights, and a delayed Destroy then removes the object.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    // The sword's parts, shared between the wielder's blade and what it makes.
    internal static class AngurvadallLooks
    {
        // The colour ramp: four colours at fixed stops.
        internal static readonly Color[] DefaultRamp = new Color[]
        {
            new Color(0.55f, 0.07f, 0.02f, 1f),
            new Color(1f, 0.30f, 0.05f, 1f),
            new Color(1f, 0.60f, 0.20f, 1f),
            new Color(1f, 0.92f, 0.76f, 1f)
        };
        /// <summary>
        /// Positions of the four ramp colours along 0..1; Tone reads exactly four of them, in
        /// ascending order.
        /// </summary>
        private static readonly float[] Stops = new float[] { 0f, 0.35f, 0.65f, 1f };

        /// <summary>
        /// Finds the first segment whose upper stop is at or above a, then blends that segment's
        /// two colours by a's place inside it. For a = 0.5: 0.5 is above 0.35 but not above 0.65,
        /// so it returns halfway between ramp[1] and ramp[2]. Values below 0 land in the first
        /// segment and clamp to ramp[0]; values above 1 fall through to ramp[3].
        /// </summary>
        internal static Color Tone(Color[] ramp, float a)
        {
            // A missing or short ramp falls back to DefaultRamp, because indices 0 to 3 are read
            // below.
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
        /// Depth-first, pre-order search by exact name. It checks under itself first and returns
        /// the first match, so the same name deeper down or in a later sibling is never reached.
        /// Returns null for a null root or when nothing matches.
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
                Transform hit = Find(under.GetChild(i), name);
                if (hit != null)
                {
                    return hit;
                }
            }
            return null;
        }

        /// <summary>
        /// Material copies keyed by prefab name with ordinal comparison; entries stay for every
        /// later call.
        /// </summary>
        private static readonly Dictionary<string, Material> Borrowed = new Dictionary<string, Material>(System.StringComparer.Ordinal);

        // One copy of a particle effect's own material, made once per
        // prefab name; the first prefab that has one wins.
        private static Material Borrow(params string[] from)
        {
            foreach (string name in from)
            {
                Material held;
                // The held != null test also catches a cached material that Unity has since
                // destroyed, which is then copied again.
                if (Borrowed.TryGetValue(name, out held) && held != null)
                {
                    return held;
                }
                // A prefab that cannot be found is skipped so the next name in from is tried.
                GameObject prefab = LegendKit.Prefab(name);
                if (prefab == null)
                {
                    continue;
                }
                ParticleSystemRenderer[] renders = prefab.GetComponentsInChildren<ParticleSystemRenderer>(true);
                foreach (ParticleSystemRenderer render in renders)
                {
                    if (render != null && render.sharedMaterial != null)
                    {
                        // A new Material is a copy, so later changes on the puffs leave the
                        // prefab's own material untouched; the name marks it as one of these
                        // copies.
                        Material made = new Material(render.sharedMaterial);
                        made.name = "MP_Angurvadall_" + name;
                        Borrowed[name] = made;
                        return made;
                    }
                }
            }
            // No listed name gave a material; callers treat null as no effect.
            return null;
        }

        // A looping puff of world-space particles with no emission until
        // Rate sets one.
        private static ParticleSystem Puffs(Transform under, Vector3 at, int layer, string name, Material mat,
            float life, float size, float speed, float rise, Vector3 box, int most)
        {
            GameObject made = new GameObject(name);
            made.transform.SetParent(under, false);
            made.transform.localPosition = at;
            made.layer = layer;
            ParticleSystem ps = FxCalm.Calm(made.AddComponent<ParticleSystem>());
            // The system is stopped and cleared before its modules are set, and the Play at the
            // end starts it again.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.playOnAwake = true;
            // Each range runs from a fraction of the given value up to the value itself; for
            // Embers, life 1.4 gives 0.84 to 1.4 s.
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.6f, life);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.4f, speed);
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.5f, size);
            // Negative gravity makes particles drift upward by rise.
            main.gravityModifier = -rise;
            // World space leaves emitted particles behind when the parent moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = most;
            ParticleSystem.EmissionModule emission = ps.emission;
            // Starts silent; Rate is what makes these puffs emit.
            emission.rateOverTime = 0f;
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = box;
            ParticleSystem.ColorOverLifetimeModule fade = ps.colorOverLifetime;
            fade.enabled = true;
            Gradient gradient = new Gradient();
            // Alpha fades in to full by a fifth of each particle's life and back to zero at its
            // end. Colour stays white, so the startColor set by Rate decides the hue.
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0f, 1f) });
            fade.color = new ParticleSystem.MinMaxGradient(gradient);
            ParticleSystemRenderer render = made.GetComponent<ParticleSystemRenderer>();
            render.sharedMaterial = mat;
            render.renderMode = ParticleSystemRenderMode.Billboard;
            render.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            render.receiveShadows = false;
            ps.Play();
            return ps;
        }

        internal static ParticleSystem Embers(Transform under, Vector3 at, int layer)
        {
            Material mat = Borrow("fx_ember_rain", "fx_CinderFire_Burn", "vfx_HitSparks");
            // Returns null instead of a puff when no ember material could be borrowed; Rate
            // accepts that null.
            return mat == null ? null : Puffs(under, at, layer, "MP_AngurvadallEmbers", mat, 1.4f, 0.035f, 0.25f, 0.18f, new Vector3(0.34f, 0.46f, 0.03f), 90);
        }

        internal static ParticleSystem Haze(Transform under, Vector3 at, int layer)
        {
            Material mat = Borrow("vfx_Ashlands_HeatDistortion");
            return mat == null ? null : Puffs(under, at, layer, "MP_AngurvadallHaze", mat, 1.1f, 0.30f, 0.12f, 0.1f, new Vector3(0.3f, 0.4f, 0.04f), 24);
        }

        /// <summary>
        /// Sets particles per second and the start colour. The tone's alpha is replaced by 1, so
        /// fading comes only from the lifetime gradient.
        /// </summary>
        internal static void Rate(ParticleSystem puff, Color tone, float rate)
        {
            if (puff == null)
            {
                return;
            }
            ParticleSystem.EmissionModule emission = puff.emission;
            emission.rateOverTime = rate;
            ParticleSystem.MainModule main = puff.main;
            main.startColor = new Color(tone.r, tone.g, tone.b, 1f);
        }

        // A burst of sparks where a rune lights, at most one every 0.15 s.
        internal static void Kindle(Vector3 at)
        {
            // _kindled starts at 0, so nothing fires in the first 0.15 s of game time; a skipped
            // call leaves the timer unchanged.
            if (Time.time - _kindled < 0.15f || !LegendFx.Allow())
            {
                return;
            }
            _kindled = Time.time;
            LegendFx.Show("vfx_HitSparks", at, Quaternion.identity, 0.5f, 1.5f, FxNear.Hand);
        }

        private static float _kindled;
        private static readonly Dictionary<string, Mesh[]> Glyphs = new Dictionary<string, Mesh[]>(System.StringComparer.Ordinal);

        // The model's eight rune meshes, Rune_A0 to Rune_A7, cached per model.
        internal static Mesh[] RunesOf(Legend legend)
        {
            if (legend == null || string.IsNullOrEmpty(legend.Model))
            {
                return null;
            }
            Mesh[] cached;
            // The cache key is the model name alone. A result whose model or runes group was
            // missing is stored too, so it is never looked up again.
            if (Glyphs.TryGetValue(legend.Model, out cached))
            {
                return cached;
            }
            // Always eight slots; a rune that is not found stays null, so callers check each
            // entry.
            Mesh[] found = new Mesh[8];
            GameObject model = SupporterLegendaries.ModelOf(legend.ModelBundle, legend.Model);
            Transform group = model != null ? Find(model.transform, "runes") : null;
            // The group test in the loop condition leaves all eight null when the model or its
            // runes group is missing.
            for (int i = 0; i < 8 && group != null; i++)
            {
                Transform rune = group.Find("Rune_A" + i);
                MeshFilter filter = rune != null ? rune.GetComponent<MeshFilter>() : null;
                found[i] = filter != null ? filter.sharedMesh : null;
            }
            Glyphs[legend.Model] = found;
            return found;
        }

        // One spinning rune with a warm light in place of the shot's own
        // meshes, which are hidden.
        internal static void Glyph(GameObject shot, Mesh rune, Color tone, float scale, float spin)
        {
            // A shot that already carries a glyph is left alone, so calling again changes nothing.
            if (shot == null || rune == null || shot.transform.Find("MP_AngurvadallGlyph") != null)
            {
                return;
            }
            // Hides every mesh the shot had; the glyph's own renderer is added afterwards and
            // stays visible.
            foreach (MeshRenderer mesh in shot.GetComponentsInChildren<MeshRenderer>(true))
            {
                mesh.enabled = false;
            }
            GameObject holder = new GameObject("MP_AngurvadallGlyph");
            holder.transform.SetParent(shot.transform, false);
            holder.layer = shot.layer;
            AngurvadallSpin turn = holder.AddComponent<AngurvadallSpin>();
            turn.Axis = Vector3.forward;
            turn.Speed = spin;
            GameObject shape = new GameObject("glyph");
            shape.transform.SetParent(holder.transform, false);
            shape.layer = shot.layer;
            // Scales the rune so the diagonal of its bounds equals scale: a diagonal of 0.5 with
            // scale 0.3 gives fit 0.6. The 0.01 floor keeps a degenerate mesh from causing a
            // division by zero.
            float size = Mathf.Max(0.01f, rune.bounds.size.magnitude);
            float fit = scale / size;
            shape.transform.localScale = Vector3.one * fit;
            // Shifting by the scaled bounds centre puts the mesh's middle on the holder, so the
            // spin turns it in place.
            shape.transform.localPosition = -rune.bounds.center * fit;
            shape.AddComponent<MeshFilter>().sharedMesh = rune;
            MeshRenderer render = shape.AddComponent<MeshRenderer>();
            Material mat = LegendKit.Energy(tone);
            mat.name = "MP_AngurvadallGlyphSkin";
            render.sharedMaterial = mat;
            render.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            Light glow = FxCalm.Calm(holder.AddComponent<Light>());
            glow.type = LightType.Point;
            glow.color = tone;
            glow.range = 2.5f;
            glow.intensity = 1.6f;
            glow.shadows = LightShadows.None;
        }

        // The drawn road: flames along it widening from near to far, three
        // warm lights, gone when it dies out.
        internal static GameObject Lane(Vector3 from, Vector3 way, float length, float near, float far, Color tone, float lasts)
        {
            if (!LegendFx.Allow())
            {
                return null;
            }
            Material flame = Borrow("fx_CinderFire_Burn", "fx_fenring_flames", "fx_ember_rain");
            GameObject lane = new GameObject("MP_AngurvadallLane");
            lane.transform.position = from;
            lane.transform.rotation = Quaternion.LookRotation(way, Vector3.up);
            // One flame patch for about every 3 m, between 3 and 12 patches: length 20 gives
            // round(6.67) = 7, length 4 gives 3, length 60 gives 12.
            int knots = Mathf.Clamp(Mathf.RoundToInt(length / 3f), 3, 12);
            // Without a flame material the loop is skipped and the lane keeps only its lights.
            for (int i = 0; i < knots && flame != null; i++)
            {
                // Patches sit at segment midpoints; with 7 patches the first is at 1/14 of the
                // length.
                float along = (i + 0.5f) / knots;
                float width = Mathf.Lerp(near, far, along);
                Vector3 spot = LegendKit.Ground(from + way * (length * along)) + Vector3.up * 0.15f;
                // Puffs takes a local position, so the grounded world spot is converted into the
                // lane's space. Each box is length / knots deep, so the patches tile the road.
                ParticleSystem puff = Puffs(lane.transform, lane.transform.InverseTransformPoint(spot), 0,
                    "flame", flame, 1.1f, 0.9f, 0.6f, 0.25f, new Vector3(width, 0.2f, length / knots), 60);
                puff.transform.localRotation = Quaternion.identity;
                // Wider patches emit more: width 2 gives 52 particles per second.
                Rate(puff, tone, 26f * width);
            }
            for (int i = 0; i < 3; i++)
            {
                GameObject lamp = new GameObject("lamp");
                lamp.transform.SetParent(lane.transform, false);
                // Lights at 20%, 50% and 80% of the length, each 1.2 above the ground at that
                // point.
                lamp.transform.position = LegendKit.Ground(from + way * (length * (0.2f + 0.3f * i))) + Vector3.up * 1.2f;
                Light glow = FxCalm.Calm(lamp.AddComponent<Light>());
                glow.type = LightType.Point;
                glow.color = tone;
                glow.range = 7f;
                glow.intensity = 1.8f;
                glow.shadows = LightShadows.None;
            }
            // Destruction comes 1.5 s after lasts, so flames stopped by Dying can fade out before
            // the object is removed.
            Object.Destroy(lane, lasts + 1.5f);
            Supporters.Run(Dying(lane, lasts));
            return lane;
        }

        private static IEnumerator Dying(GameObject made, float lasts)
        {
            // Waits at least 0.1 s, even when lasts is zero or negative.
            yield return new WaitForSeconds(Mathf.Max(0.1f, lasts));
            // The lane may already have been destroyed, which ends the routine.
            if (made == null)
            {
                yield break;
            }
            foreach (ParticleSystem ps in made.GetComponentsInChildren<ParticleSystem>())
            {
                // StopEmitting lets live particles finish their lifetime instead of vanishing.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
            foreach (Light light in made.GetComponentsInChildren<Light>())
            {
                light.enabled = false;
            }
        }
    }
}
