/*
 * Links the "lot_is_cast" class key to a LotIsCast state object and defines the self-timed visual
 * effects (fades, blades, swings, ground cracks, rings and circling orbs). LotIsCastClass builds
 * the state in Attach from the parameter dictionary; Forget, Forge and Describe receive that same
 * object back and cast it before use. Each effect reads its age from Time.time minus Born, which
 * its creator must set, because Born otherwise stays 0. Each effect destroys its own GameObject
 * when its time is up, and its OnDestroy frees the materials, mesh or child objects it holds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    // ================================================================== Legendary cast (lot_is_cast) ==========
    internal sealed class LotIsCastClass : HlautClass
    {
        internal const string Key = "lot_is_cast"; internal override string Name { get { return Key; } }
        /// <summary>
        /// Builds a fresh LotIsCast and passes each field's current value into Num, Int or Str
        /// along with the key and two bounds. The returned object is the state that later calls
        /// cast back to LotIsCast.
        /// </summary>
        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            var state = new LotIsCast();
            state.Hold = Num(p, "hold", state.Hold, 0.2f, 4f);
            state.Radius = Num(p, "radius", state.Radius, 3f, 30f);
            state.StoneShare = Num(p, "stone_share", state.StoneShare, 0f, 6f);
            state.Blades = Int(p, "blades", state.Blades, 1, 16);
            state.BladeReach = Num(p, "blade_reach", state.BladeReach, 2f, 20f);
            state.BladeShare = Num(p, "blade_share", state.BladeShare, 0f, 6f);
            state.Embers = Int(p, "embers", state.Embers, 1, 9);
            state.Fan = Num(p, "fan", state.Fan, 0f, 90f);
            state.EmberShare = Num(p, "ember_share", state.EmberShare, 0f, 6f);
            state.Push = Num(p, "push", state.Push, 0f, 400f);
            state.Stagger = Num(p, "stagger", state.Stagger, 0f, 20f);
            state.Stamina = Num(p, "stamina", state.Stamina, 0f, 100f);
            state.Cooldown = Num(p, "cooldown", state.Cooldown, 0f, 120f);
            state.Build = Str(p, "build", state.Build);
            state.Boom = Str(p, "boom", state.Boom);
            state.Slam = Str(p, "slam", state.Slam);
            return state;
        }
        internal override void Forget(Legend legend, object state)
        {
            // The as-cast turns a null or foreign state into a no-op instead of an exception.
            var v = state as LotIsCast; if (v != null) v.Quench();
        }
        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            // A state that is not a LotIsCast yields an empty string rather than a failure.
            var v = state as LotIsCast; if (v == null) return "";
            return v.Forge(legend);
        }
        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            var v = state as LotIsCast; if (v == null) return "";
            return v.Describe(item, legend);
        }
    }

    // ================================================================== Visual primitives ==========
    // Materials that fade out over their life; the object is destroyed once the life is over.
    internal sealed class HlautFade : MonoBehaviour
    {
        /// <summary>
        /// Owned and Tones are parallel lists, so add to them only through Own to keep each index
        /// paired for Update.
        /// </summary>
        internal readonly List<Material> Owned = new List<Material>();
        internal readonly List<Color> Tones = new List<Color>();
        internal float Born;
        internal float Life = 1f, Out = 0.4f;
        internal void Own(Material mat, Color tone) { Owned.Add(mat); Tones.Add(tone); }
        /// <summary>
        /// Fraction of the fade window left, from 1 down to 0. Example: Born 10, Life 1, Out 0.4 at
        /// time 10.8 gives (11 - 10.8) / 0.4 = 0.5, and before 10.6 it clamps to 1. The 0.05 floor
        /// keeps a zero Out from dividing by zero.
        /// </summary>
        internal float Left { get { return Mathf.Clamp01((Born + Life - Time.time) / Mathf.Max(0.05f, Out)); } }
        private void Update()
        {
            float a = Left;
            for (int i = 0; i < Owned.Count; i++) HlautvidLooks.Glow(Owned[i], Tones[i], a);
            if (Time.time > Born + Life) UnityEngine.Object.Destroy(gameObject);
        }
        private void OnDestroy()
        {
            // The component owns these material instances, so they are destroyed along with it.
            foreach (Material m in Owned) if (m != null) UnityEngine.Object.Destroy(m);
        }
    }

    // A slash of cast light: a hot core laid end-to-end with a soft glow, plus a lamp and a trail
    // that travel with it.
    internal sealed class HlautBlade : MonoBehaviour
    {
        internal Transform Glow, Core;
        internal Light Lamp;
        internal TrailRenderer Wake;
        internal Material GlowMat, CoreMat;
        internal Color Tone;

        internal void Set(Vector3 at, Quaternion turn, float length, float width, float bright)
        {
            transform.SetPositionAndRotation(at, turn);
            // The 0.05 floor keeps the scale away from zero when a caller passes a zero or
            // negative length.
            length = Mathf.Max(0.05f, length);
            // The glow is the wide, flattened shell and the core is a narrower bar inside it. For
            // width 0.34 and length 1.8, the glow is (0.34, 0.187, 1.8) and the core is about
            // (0.129, 0.075, 1.746).
            if (Glow != null) Glow.localScale = new Vector3(width, width * 0.55f, length);
            if (Core != null) Core.localScale = new Vector3(width * 0.38f, width * 0.22f, length * 0.97f);
            if (Wake != null)
            {
                // The trail sits near the tip at 92% of the length, so it streaks from the leading
                // end.
                Wake.transform.localPosition = new Vector3(0f, 0f, length * 0.92f);
                Wake.widthMultiplier = width * 0.7f;
            }
            if (Lamp != null)
            {
                Lamp.transform.localPosition = new Vector3(0f, 0f, length * 0.5f);
                // The light is centred on the blade and reaches further on longer blades: a length
                // of 2 gives range 5. Intensity runs from 0.6 to 2.2 as bright goes from 0 to 1.
                Lamp.range = 2f + length * 1.5f;
                Lamp.intensity = 0.6f + 1.6f * bright;
            }
            HlautvidLooks.Glow(GlowMat, Tone, 0.55f + 0.45f * bright);
            // The core is the tone blended 70% toward white, so it reads hotter than the glow.
            HlautvidLooks.Glow(CoreMat, Color.Lerp(Tone, Color.white, 0.7f), 0.7f + 0.3f * bright);
        }

        private void OnDestroy()
        {
            if (GlowMat != null) UnityEngine.Object.Destroy(GlowMat);
            if (CoreMat != null) UnityEngine.Object.Destroy(CoreMat);
        }
    }

    // One swing: the blade draws its arc (or thrusts forward), then fades out.
    internal sealed class HlautSwing : MonoBehaviour
    {
        internal HlautBlade Blade;
        internal Vector3 Centre, Forward;
        internal float Reach, Arc, Width;
        internal bool Thrust;
        internal float Sweep = 0.16f, Out = 0.22f;
        internal float Born;

        private void Update()
        {
            float age = Time.time - Born;
            // The swing lasts Sweep + Out (0.38 s by default) and takes its blade down with it.
            if (Blade == null || age > Sweep + Out)
            {
                if (Blade != null) UnityEngine.Object.Destroy(Blade.gameObject);
                UnityEngine.Object.Destroy(gameObject);
                return;
            }
            float p = Mathf.Clamp01(age / Sweep);
            // Quadratic ease-out: p = 0.5 gives 0.75.
            float eased = 1f - (1f - p) * (1f - p);        // drawn fast, lingers at the end
            // Full brightness through the sweep, then a linear fade. With the defaults, age 0.27
            // gives 1 - 0.11 / 0.22 = 0.5.
            float show = age <= Sweep ? 1f : Mathf.Clamp01(1f - (age - Sweep) / Out);
            if (Thrust)
            {
                // A thrust grows from a quarter of the reach to the full reach while its base
                // slides 0.3 forward.
                float len = Mathf.Lerp(Reach * 0.25f, Reach, eased);
                Blade.Set(Centre + Forward * (0.3f * eased),
                    Quaternion.LookRotation(Forward, Vector3.up), len, Width, show);
                return;
            }
            // The arc swings from +Arc/2 to -Arc/2 about the vertical axis. With Arc 120 and eased
            // 0.75, the angle is -30 degrees.
            float a = Mathf.Lerp(Arc * 0.5f, -Arc * 0.5f, eased);
            Vector3 dir = Quaternion.AngleAxis(a, Vector3.up) * Forward;
            Blade.Set(Centre + dir * 0.35f, Quaternion.LookRotation(dir, Vector3.up),
                Reach, Width, show);
        }
    }

    // A web of fire through the ground: a mesh that burns in from the struck point outward,
    // flares briefly, then fades and goes out.
    internal sealed class HlautCracks : MonoBehaviour
    {
        internal Mesh Shape;
        /// <summary>
        /// Per-vertex arrays. Update walks Colours.Length, so Far must be at least that long. Each
        /// Far value is that vertex's distance from the struck point.
        /// </summary>
        internal Color[] Colours;
        internal float[] Far;
        internal float Radius, Grow = 0.3f, Life = 3.6f, Out = 1.4f;
        internal float Born;
        internal Material Mat;
        internal Light Lamp;
        internal Color Tone;

        private void Update()
        {
            float age = Time.time - Born;
            if (age > Life || Shape == null) { UnityEngine.Object.Destroy(gameObject); return; }
            // The burn front grows from 0 to Radius over Grow seconds.
            float reach = Mathf.Clamp01(age / Grow) * Radius;
            float show = Mathf.Clamp01((Life - age) / Out);
            // Starts at 2.5 and falls to 1 by age 0.5. The material factor is capped at 1.4, but
            // the light uses the full value, so at age 0 its intensity is 3 × 1 × 2.5 = 7.5.
            float hot = 1f + 1.5f * Mathf.Clamp01(1f - age / 0.5f);   // an instant of flare

            for (int i = 0; i < Colours.Length; i++)
            {
                // Vertices light once the front reaches them, with a 0.6 soft edge ahead of it.
                // Example: reach 2 and Far 2.3 give -0.3 / 0.6 + 1 = 0.5.
                float reached = Mathf.Clamp01((reach - Far[i]) / 0.6f + 1f);
                Colours[i] = new Color(1f, 1f, 1f, reached * show);
            }
            // Assigning the array back is what pushes the new alphas into the mesh.
            Shape.colors = Colours;
            HlautvidLooks.Glow(Mat, Tone, show * Mathf.Min(1.4f, hot));
            if (Lamp != null) { Lamp.intensity = 3f * show * hot; Lamp.range = Mathf.Max(2f, reach * 1.2f); }
        }

        private void OnDestroy()
        {
            if (Shape != null) UnityEngine.Object.Destroy(Shape);
            if (Mat != null) UnityEngine.Object.Destroy(Mat);
        }
    }

    // A spinning ring: every blade spins out along its own ray, then fades and goes out.
    internal sealed class HlautRing : MonoBehaviour
    {
        internal readonly List<HlautBlade> Blades = new List<HlautBlade>();
        internal Vector3 Centre;
        internal float Reach;
        internal float Spin = 260f, Go = 0.4f, Out = 0.3f;
        internal float Born;

        private void Update()
        {
            float age = Time.time - Born;
            // The ring ends at Go + Out, which is 0.7 s by default.
            if (age > Go + Out)
            {
                foreach (HlautBlade b in Blades) if (b != null) UnityEngine.Object.Destroy(b.gameObject);
                UnityEngine.Object.Destroy(gameObject);
                return;
            }
            float p = Mathf.Clamp01(age / Go);
            float eased = 1f - (1f - p) * (1f - p);      // flung fast, drifting as they cool
            float show = age <= Go ? 1f : Mathf.Clamp01(1f - (age - Go) / Out);
            float range = Mathf.Lerp(0.8f, Reach, eased);
            for (int i = 0; i < Blades.Count; i++)
            {
                if (Blades[i] == null) continue;
                // Blades are spaced evenly by index, so 4 blades sit at 0, 90, 180 and 270 degrees
                // plus 260 degrees per second of spin. Null entries still take their slot.
                float a = 360f * i / Blades.Count + Spin * age;
                Vector3 dir = Quaternion.AngleAxis(a, Vector3.up) * Vector3.forward;
                Vector3 side = Quaternion.AngleAxis(a + 90f, Vector3.up) * Vector3.forward;
                // Each blade lies along the tangent and starts 0.8 behind the ray point, so its
                // 1.8 length spans from -0.8 to +1.0 around the point.
                Blades[i].Set(Centre + dir * range - side * 0.8f,
                    Quaternion.LookRotation(side, Vector3.up), 1.8f, 0.34f, show);
            }
        }
    }

    // Orbs circling the holder, spinning faster, drawing in and growing as T rises toward 1.
    internal sealed class HlautTriad : MonoBehaviour
    {
        internal Player Holder;
        internal readonly List<GameObject> Orbs = new List<GameObject>();
        internal readonly List<Light> Lamps = new List<Light>();
        internal float T;
        private float _spin;

        private void Update()
        {
            if (Holder == null || Holder.IsDead()) { UnityEngine.Object.Destroy(gameObject); return; }
            // Spin is accumulated rather than computed from T, so changes to T alter the speed
            // (120 to 720 degrees per second) without jumping the orbs.
            _spin += Time.deltaTime * Mathf.Lerp(120f, 720f, T);
            Vector3 centre = Holder.GetCenterPoint() + Vector3.up * 0.2f;
            float radius = Mathf.Lerp(1.4f, 0.7f, T);
            for (int i = 0; i < Orbs.Count; i++)
            {
                if (Orbs[i] == null) continue;
                // Orbs are a fixed 120 degrees apart, and each bobs ±0.25 vertically in step with
                // its angle.
                float ang = _spin + 120f * i;
                Vector3 dir = Quaternion.AngleAxis(ang, Vector3.up) * Vector3.forward;
                Orbs[i].transform.position = centre + dir * radius +
                    Vector3.up * (0.25f * Mathf.Sin((ang + 90f) * Mathf.Deg2Rad));
                // Mathf.Lerp clamps T, so the radius (1.4 to 0.7) and the scale (0.25 to 0.7) stay
                // in range. The lamp values below are not clamped.
                Orbs[i].transform.localScale = Vector3.one * Mathf.Lerp(0.25f, 0.7f, T);
                if (i < Lamps.Count && Lamps[i] != null)
                {
                    Lamps[i].intensity = 1f + 3f * T;
                    Lamps[i].range = 3f + 5f * T;
                }
            }
        }

        private void OnDestroy()
        {
            // The orbs are separate objects, so they are destroyed here along with the triad.
            foreach (GameObject o in Orbs) if (o != null) UnityEngine.Object.Destroy(o);
        }
    }
}
