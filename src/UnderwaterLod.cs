using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace CysaRa.Content
{
    /// <summary>
    /// The underwater-look pass over the reef's minable stone and its kelp, coral and mushrooms: wider LOD
    /// bands, merged meshes, no shadows.
    /// </summary>
    internal static class UnderwaterCull
    {
        /// <summary>How far minable stone stays drawn, in metres.</summary>
        internal const float StoneReach = 70f;

        /// <summary>How far kelp, coral and the mushrooms stay drawn, in metres.</summary>
        internal const float DecorReach = 45f;

        /// <summary>How far a glowing cluster stays lit, in metres.</summary>
        internal const float GlowReach = 60f;

        /// <summary>Half the player's vertical field of view, in degrees.</summary>
        internal const float HalfFov = 32.5f;

        /// <summary>The glowing clusters are re-checked at most every this many seconds.</summary>
        internal const float GlowCheckEvery = 0.5f;

        /// <summary>The ray pulses are repainted at most every this many seconds.</summary>
        internal const float PulseEvery = 0.1f;

        /// <summary>
        /// The relative height at which a renderer of this size subtends at most one pixel, this distance in
        /// front - the rule Unity uses for every screen-relative LOD band.
        /// </summary>
        internal static float Height(float size, float distance)
        {
            // Invalid size or distance falls back to a 1% band rather than dividing by zero.
            if (size <= 0f || distance <= 0f) return 0.01f;
            // Worked example: size 2 m, reach 45 m, bias 1 gives 2/(90*tan 32.5°) ≈ 0.035; the
            // clamp keeps results within 0.002 to 0.6.
            return Mathf.Clamp(size * Bias() / (2f * distance * Mathf.Tan(HalfFov * Mathf.Deg2Rad)), 0.002f, 0.6f);
        }

        /// <summary>A prefab's LOD bands, far-most mesh if any, never closer than the player can register.</summary>
        internal static float[] Heights(float[] had, float cull)
        {
            int tiers = had.Length;
            float[] set = new float[tiers];
            // Works on a copy so the caller's array is left untouched.
            for (int i = 0; i < tiers; i++) set[i] = had[i];
            if (tiers == 0) return set;
            // Only raises the last band: an object already culling later than the cull distance
            // keeps that later reach.
            set[tiers - 1] = Mathf.Min(set[tiers - 1], cull);
            for (int i = tiers - 2; i >= 0; i--)
            {
                // Each closer band must sit at least 5% above the next; otherwise it is pushed to
                // 1.5 times that, capped at 0.99.
                if (set[i] <= set[i + 1] * 1.05f) set[i] = Mathf.Min(0.99f, set[i + 1] * 1.5f);
            }
            return set;
        }

        /// <summary>The player's LOD bias, clamped to a sane range.</summary>
        internal static float Bias() => Mathf.Clamp(QualitySettings.lodBias, 0.5f, 8f);

        /// <summary>
        /// Folds the given mesh renderers into one renderer under the parent, one submesh per material. The part
        /// renderers and their mesh filters are removed. Returns null when a part cannot be taken, in which case
        /// nothing has been changed.
        /// </summary>
        internal static Renderer Combine(Transform parent, string name, List<Renderer> parts)
        {
            // Fewer than two parts gives nothing to fold.
            if (parts.Count < 2) return null;
            Matrix4x4 toParent = parent.worldToLocalMatrix;

            Dictionary<Material, List<CombineInstance>> byMaterial = new Dictionary<Material, List<CombineInstance>>();
            List<Material> order = new List<Material>();
            foreach (Renderer part in parts)
            {
                MeshFilter f = part.GetComponent<MeshFilter>();
                // Any part that is not a readable mesh renderer aborts the whole merge before
                // anything is built, which keeps the all-or-nothing promise.
                if (!(part is MeshRenderer) || f == null || f.sharedMesh == null || !f.sharedMesh.isReadable) return null;
                Mesh m = f.sharedMesh;
                Material[] mats = part.sharedMaterials;
                for (int sub = 0; sub < m.subMeshCount; sub++)
                {
                    // A mesh with more submeshes than materials reuses the last material, matching
                    // how the renderer itself draws extra submeshes.
                    Material mat = mats.Length > 0 ? mats[Mathf.Min(sub, mats.Length - 1)] : null;
                    if (mat == null) continue;
                    if (!byMaterial.TryGetValue(mat, out List<CombineInstance> list))
                    {
                        list = new List<CombineInstance>();
                        byMaterial[mat] = list;
                        order.Add(mat);
                    }
                    // Vertices are baked into the parent's local space so the merged renderer sits
                    // under the parent with an identity transform.
                    list.Add(new CombineInstance { mesh = m, subMeshIndex = sub, transform = toParent * part.transform.localToWorldMatrix });
                }
            }
            if (order.Count == 0) return null;

            CombineInstance[] byMat = new CombineInstance[order.Count];

            List<Mesh> pieces = new List<Mesh>();
            for (int i = 0; i < order.Count; i++)
            {
                // 32-bit indices let many small meshes combine beyond 65,535 vertices.
                Mesh sub = new Mesh { indexFormat = IndexFormat.UInt32 };
                sub.CombineMeshes(byMaterial[order[i]].ToArray(), true, true);
                pieces.Add(sub);
                byMat[i] = new CombineInstance { mesh = sub, subMeshIndex = 0, transform = Matrix4x4.identity };
            }
            Mesh mesh = new Mesh { name = name, indexFormat = IndexFormat.UInt32 };
            // mergeSubMeshes false keeps one submesh per material, in the same order as the
            // material array set below.
            mesh.CombineMeshes(byMat, false, false);
            mesh.RecalculateBounds();
            // The per-material pieces are only intermediates; their data is copied into the final
            // mesh.
            foreach (Mesh p in pieces) UnityEngine.Object.Destroy(p);

            GameObject host = new GameObject(name) { layer = parent.gameObject.layer };
            host.transform.SetParent(parent, false);
            host.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer merged = host.AddComponent<MeshRenderer>();
            merged.sharedMaterials = order.ToArray();
            // Shadow settings come from the first part only.
            merged.shadowCastingMode = parts[0].shadowCastingMode;
            merged.receiveShadows = parts[0].receiveShadows;

            foreach (Renderer part in parts)
            {
                MeshFilter f = part.GetComponent<MeshFilter>();
                // Immediate removal so the old renderers are gone before the LOD group is
                // rewritten in the same frame.
                UnityEngine.Object.DestroyImmediate(part);
                if (f != null) UnityEngine.Object.DestroyImmediate(f);
            }
            return merged;
        }

        /// <summary>
        /// Folds each LOD tier of the object's model into a single renderer; a model without a LOD group folds
        /// as one. Returns how many renderers went away.
        /// </summary>
        internal static int Merge(GameObject made)
        {
            if (made == null) return 0;
            Transform model = made.transform.Find("model");
            if (model == null) return 0;
            // Skinned meshes are left alone - their bone binding is what makes them move.
            if (made.GetComponentInChildren<SkinnedMeshRenderer>(true) != null) return 0;
            LODGroup group = model.GetComponentInChildren<LODGroup>(true);
            int folded = 0;
            if (group != null)
            {
                LOD[] lods = group.GetLODs();
                bool changed = false;
                for (int tier = 0; tier < lods.Length; tier++)
                {
                    List<Renderer> shown = new List<Renderer>();
                    foreach (Renderer r in lods[tier].renderers)
                    {
                        if (r == null) continue;
                        shown.Add(r);
                    }
                    int before = shown.Count;
                    Renderer one = Combine(group.transform, "merged_LOD" + tier, shown);
                    // A tier that cannot merge keeps its original renderers; other tiers still
                    // fold.
                    if (one == null) continue;
                    lods[tier].renderers = new Renderer[] { one };
                    // n renderers become one, so n - 1 go away.
                    folded += before - 1;
                    changed = true;
                }
                if (changed)
                {
                    group.SetLODs(lods);
                    // The merged renderers replace the members, so the group's bounds are recomputed.
                    group.RecalculateBounds();
                }
                return folded;
            }
            else
            {
                // No group: the whole hierarchy is the visible model, so its renderers fold as one tier.
                List<Renderer> shown = new List<Renderer>();
                foreach (Renderer r in model.GetComponentsInChildren<Renderer>(true))
                    if (r is MeshRenderer) shown.Add(r);
                int before = shown.Count;
                if (Combine(model, "merged", shown) != null) return before - 1;
            }
            return 0;
        }

        /// <summary>
        /// Switches off shadow casting on every renderer of one object, turns on GPU instancing for the materials
        /// of its mesh renderers, and makes its lights unimportant and shadowless. Returns how many renderers
        /// stopped casting shadows.
        /// </summary>
        internal static int Quiet(GameObject made, bool instancing = true)
        {
            if (made == null) return 0;
            int switched = 0;
            foreach (Renderer r in made.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                if (r.shadowCastingMode != ShadowCastingMode.Off)
                {
                    r.shadowCastingMode = ShadowCastingMode.Off;
                    switched++;
                }
                // Identical meshes can then share one instanced draw call.
                if (instancing && r is MeshRenderer)
                {
                    foreach (Material m in r.sharedMaterials)
                    {
                        // Only writes when off, avoiding needless changes to shared materials,
                        // which affect every object using them.
                        if (m != null && !m.enableInstancing) m.enableInstancing = true;
                    }
                }
            }
            foreach (Light l in made.GetComponentsInChildren<Light>(true))
            {
                // Vertex lighting keeps these lights out of the per-pixel light budget.
                l.renderMode = LightRenderMode.ForceVertex;
                l.shadows = LightShadows.None;
            }
            return switched;
        }

        /// <summary>Kelp, coral and the mushrooms - the reef's own planting, with its shells, chains and lanterns.</summary>
        internal static bool Soft(string shortName) =>
            shortName.StartsWith("Kelp", StringComparison.Ordinal) ||
            shortName.StartsWith("Coral", StringComparison.Ordinal) ||
            shortName == "Mushrooms" || shortName == "Shells" || shortName == "Chain" || shortName == "Lantern";

        /// <summary>
        /// Widens an object's LOD bands so it culls at the given reach. A model without a LOD group gets a single
        /// tier around all its renderers, particles excepted. Returns the number of tiers.
        /// </summary>
        internal static int Apply(GameObject made, float reach)
        {
            if (made == null) return 0;
            LODGroup group = made.GetComponentInChildren<LODGroup>(true);
            if (group == null)
            {
                List<Renderer> shown = new List<Renderer>();
                foreach (Renderer r in made.GetComponentsInChildren<Renderer>(true))
                    if (r != null && !(r is ParticleSystemRenderer)) shown.Add(r);
                if (shown.Count == 0) return 0;
                group = made.AddComponent<LODGroup>();
                // A placeholder height is needed before RecalculateBounds can size the group from
                // its renderers.
                group.SetLODs(new LOD[] { new LOD(0.5f, shown.ToArray()) });
                group.RecalculateBounds();
                // The group's size is only known once its bounds are computed, so the real height is set after.
                group.SetLODs(new LOD[] { new LOD(Height(group.size, reach), shown.ToArray()) });
                return 1;
            }
            // Bounds are refreshed first so group.size reflects the current renderers.
            group.RecalculateBounds();
            LOD[] lods = group.GetLODs();
            float[] had = new float[lods.Length];
            for (int t = 0; t < lods.Length; t++) had[t] = lods[t].screenRelativeTransitionHeight;
            float[] set = Heights(had, Height(group.size, reach));
            for (int t = 0; t < lods.Length; t++) lods[t].screenRelativeTransitionHeight = set[t];
            group.SetLODs(lods);
            return lods.Length;
        }
    }

    /// <summary>
    /// One shared clock for the reef's moving parts: sways every frame, ray pulses a few times a second and
    /// the glowing clusters' distance check twice a second.
    /// </summary>
    internal sealed class UnderwaterTicker : MonoBehaviour
    {
        private static UnderwaterTicker _one;
        private float _nextGlow;
        private float _nextPulse;

        /// <summary>How many sways moved on the last frame.</summary>
        internal static int SwaysMoved;

        /// <summary>How many clusters are lit at the player.</summary>
        internal static int HalosShown;

        internal static readonly List<UnderwaterSway> Sways = new List<UnderwaterSway>();
        internal static readonly List<UnderwaterRayPulse> Pulses = new List<UnderwaterRayPulse>();
        internal static readonly List<UnderwaterHalo> Halos = new List<UnderwaterHalo>();

        /// <summary>A cluster's own range squared, or the default glow reach when it has none.</summary>
        private static float Reach(UnderwaterHalo one)
        {
            // Reach is squared so the check compares against sqrMagnitude without a square root.
            float far = one.Reach > 0f ? one.Reach : UnderwaterCull.GlowReach;
            return far * far;
        }

        internal static void Ensure()
        {
            // One ticker per session; it stays away on headless runs like the other effects.
            if (_one != null || UnderwaterAmbience.Headless) return;
            GameObject go = new GameObject("MPUW_Ticker");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _one = go.AddComponent<UnderwaterTicker>();
        }

        private void Update()
        {
            float now = Time.time;

            int swayed = 0;
            // Walks backwards so null entries can be removed in place without skipping.
            for (int i = Sways.Count - 1; i >= 0; i--)
            {
                UnderwaterSway one = Sways[i];
                if (one == null) Sways.RemoveAt(i);
                else if (one.Tick(now)) swayed++;
            }
            SwaysMoved = swayed;

            if (now >= _nextPulse)
            {
                // The next time is set from now rather than the previous time, so a slow frame
                // does not cause catch-up bursts.
                _nextPulse = now + UnderwaterCull.PulseEvery;
                for (int i = Pulses.Count - 1; i >= 0; i--)
                {
                    UnderwaterRayPulse one = Pulses[i];
                    if (one == null) Pulses.RemoveAt(i);
                    else one.Tick(now);
                }
            }

            if (now < _nextGlow) return;
            _nextGlow = now + UnderwaterCull.GlowCheckEvery;

            Camera eye = Utils.GetMainCamera();
            // Without a camera the glow check is skipped until the next interval.
            if (eye == null) return;
            Vector3 at = eye.transform.position;
            int lit = 0;
            for (int i = Halos.Count - 1; i >= 0; i--)
            {
                UnderwaterHalo one = Halos[i];
                if (one == null) { Halos.RemoveAt(i); continue; }
                if (one.Show((one.transform.position - at).sqrMagnitude <= Reach(one))) lit++;
            }
            HalosShown = lit;
        }
    }

    /// <summary>
    /// A single soft glow on a cluster, shown only while the player is within its reach. Nothing is made above
    /// water.
    /// </summary>
    internal sealed class UnderwaterHalo : MonoBehaviour
    {
        internal Color Colour = new Color(0.35f, 0.95f, 0.85f, 0.22f);
        internal float Size = 1.2f;
        internal float Reach;
        private bool _on = true;
        private Renderer _shown;

        /// <summary>
        /// Registers on enable so the shared ticker drives it; disable removes it so pooled or
        /// hidden objects cost nothing.
        /// </summary>
        private void OnEnable() { UnderwaterTicker.Ensure(); UnderwaterTicker.Halos.Add(this); }
        private void OnDisable() { UnderwaterTicker.Halos.Remove(this); }

        private void Start()
        {
            // Exits before building any particle, so _shown stays null and Show always reports
            // unlit.
            if (UnderwaterAmbience.Headless || UnderwaterAmbience.Soft == null || UnderwaterDry.Above(transform.position)) return;
            // One long-lived particle, emitted by hand below with emission at zero, makes a static
            // glow.
            ParticleSystem one = UnderwaterAmbience.Glow(transform, Vector3.zero, Colour, Size, 1, 100000f, 0f, Vector3.zero, "halo");
            var main = one.main;
            // Local space keeps the glow on the cluster if it moves.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            var emission = one.emission;
            emission.rateOverTime = 0f;
            one.Emit(1);
            _shown = one.GetComponent<Renderer>();
            _on = true;
        }

        internal bool Show(bool on)
        {
            if (_shown == null) return false;
            // Only touches the renderer when the state flips.
            if (on != _on) { _on = on; _shown.enabled = on; }
            return on;
        }
    }

    /// <summary>
    /// Rocks the first child gently about its rest rotation while any of its renderers is visible, with a
    /// phase taken from where it stands so neighbours do not move in step.
    /// </summary>
    internal sealed class UnderwaterSway : MonoBehaviour
    {
        internal float Degrees = 4f;
        internal float Period = 7f;
        private Quaternion _rest;
        private float _phase;
        private Transform _shown;
        private Renderer[] _seen;

        private void OnEnable() { UnderwaterTicker.Ensure(); UnderwaterTicker.Sways.Add(this); }
        private void OnDisable() { UnderwaterTicker.Sways.Remove(this); }

        private void Start()
        {
            _shown = transform.childCount > 0 ? transform.GetChild(0) : null;
            if (_shown != null) { _rest = _shown.localRotation; _seen = _shown.GetComponentsInChildren<Renderer>(); }
            // The modulo keeps the phase below one sine period; for negative coordinates it is
            // negative, which sine accepts equally.
            _phase = (transform.position.x * 0.37f + transform.position.z * 0.61f) % 6.28f;
        }

        private bool Seen()
        {
            if (_seen == null) return false;
            for (int i = 0; i < _seen.Length; i++)
            {
                if (_seen[i] != null && _seen[i].isVisible) return true;
            }
            return false;
        }

        /// <summary>True on the frames the pivot actually moved.</summary>
        internal bool Tick(float time)
        {
            if (_shown == null || !Seen()) return false;
            // 6.2832 is 2π, so one full swing takes Period seconds.
            float a = time * 6.2832f / Period + _phase;
            // A second axis at 0.73 of the rate and 70% of the size keeps the motion from tracing
            // a flat arc.
            _shown.localRotation = _rest * Quaternion.Euler(Mathf.Sin(a) * Degrees, 0f, Mathf.Sin(a * 0.73f + 1.1f) * Degrees * 0.7f);
            return true;
        }
    }

    /// <summary>
    /// A slow brightness swell on a glowing ray, written into each visible renderer's tint through a property
    /// block.
    /// </summary>
    internal sealed class UnderwaterRayPulse : MonoBehaviour
    {
        private static readonly int Tint = Shader.PropertyToID("_TintColor");
        private Renderer[] _shown;
        private MaterialPropertyBlock _block;
        private float _phase;

        private void OnEnable() { UnderwaterTicker.Ensure(); UnderwaterTicker.Pulses.Add(this); }
        private void OnDisable() { UnderwaterTicker.Pulses.Remove(this); }

        private void Start()
        {
            _shown = GetComponentsInChildren<Renderer>();
            _block = new MaterialPropertyBlock();
            _phase = transform.position.x * 0.5f;
        }

        internal void Tick(float time)
        {
            if (_shown == null || _block == null) return;
            // Brightness swings between 0.5 and 1.0 with a period of about 14 s.
            float l = 0.75f + 0.25f * Mathf.Sin(time * 0.45f + _phase);
            Color c = new Color(0.32f * l, 0.42f * l, 0.42f * l, 0.5f);
            foreach (Renderer r in _shown)
            {
                if (r == null || !r.isVisible) continue;
                // Reads the renderer's block first so other properties already set on it are kept.
                r.GetPropertyBlock(_block);
                _block.SetColor(Tint, c);
                r.SetPropertyBlock(_block);
            }
        }
    }
}
