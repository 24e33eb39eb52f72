using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace CysaRa.Content
{
    // A coloured glow wrapped round a marked weapon. The glow is a copy of each of the weapon's
    // renderers, drawn with the game's own weapon glow shader (Unlit/WeaponGlow) in the tier
    // colour:
    //   - a skinned renderer is copied as a skinned renderer on the same bones, so it deforms
    //     with the weapon;
    //   - the copies are children of the renderers they copy, so they follow them;
    //   - materials are built once per tint, tier and push and shared, so switching hue points a
    //     renderer at another cached material instead of making a new one.
    internal static class RarityShell
    {
        internal const string Name = "MP_RarityShell";

        // The game's own weapon glow shader.
        private const string GlowShader = "Unlit/WeaponGlow";

        // The most copies one object is wrapped in.
        private const int MaxShells = 6;

        // The most materials one copy is given.
        private const int MaxSubmeshes = 8;

        // How far the shader pushes a copy out along its normals, and the relative scale below
        // which a plain renderer's copy is pushed.
        private const float Push = 0.003f;
        private const float PushLimit = 2.5f;

        // The glow material every copy's material is made from.
        private static Material _source;
        private static bool _looked;
        private static bool _warned;

        // The weapons whose glow material is tried first.
        private static readonly string[] Sources =
        {
            "CrossbowRipperNature", "CrossbowRipperBlood", "BowAshlandsRoot", "BowAshlandsBlood",
            "BowAshlandsStorm", "SwordNiedhoggNature", "SwordNiedhoggLightning", "SpearSplitner_Lightning"
        };

        // Per tier: the glow's alpha and how far its colour is scaled up.
        private static readonly float[] Alphas = { 0f, 0.30f, 0.42f, 0.58f, 0.78f };
        private static readonly float[] Boosts = { 0f, 0.9f, 1f, 1.2f, 1.45f };

        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int PushId = Shader.PropertyToID("_VertPush");
        private static readonly int FadeId = Shader.PropertyToID("_EdgeFading");

        private static readonly List<Renderer> Found = new List<Renderer>(16);
        private static readonly List<LODGroup> Groups = new List<LODGroup>(2);

        // One material array per material and submesh count, shared by every copy that needs it.
        // Never emptied while the plugin is loaded.
        private static readonly Dictionary<long, Material[]> Sets = new Dictionary<long, Material[]>();

        // One material per tier, shade and push.
        private static readonly Dictionary<long, Material> Made = new Dictionary<long, Material>();

        // Whether a glow material has been found.
        internal static bool Ready
        {
            get { Look(); return _source != null; }
        }

        // Glowing copies of an object's renderers, each a child of the renderer it copies, added
        // to the list.
        internal static void Wrap(GameObject what, int tier, Color? tint, List<GameObject> into)
        {
            Wrap(what, tier, tint, into, -1f);
        }

        // A non-negative alpha forces every copy to that alpha instead of the tier's.
        internal static void Wrap(GameObject what, int tier, Color? tint, List<GameObject> into, float alpha)
        {
            // Tier 0 is unmarked and gets no glow; nothing is done until a glow material has been
            // found.
            if (what == null || tier <= 0 || into == null || !Ready) return;

            try
            {
                Found.Clear();
                what.GetComponentsInChildren(false, Found);
                Groups.Clear();
                what.GetComponentsInChildren(false, Groups);

                // The object's own x scale, floored so a zero scale cannot divide by zero when
                // each renderer's size is measured against it; a negative scale counts by its
                // size.
                float scale = Mathf.Max(0.0001f, Mathf.Abs(what.transform.lossyScale.x));
                // MaxShells counts everything already in the list, so copies from an earlier Wrap
                // into the same list use up the same six places.
                for (int i = 0; i < Found.Count && into.Count < MaxShells; i++)
                {
                    Renderer renderer = Found[i];
                    if (!Wanted(renderer)) continue;

                    GameObject copy = Around(renderer, tier, tint, scale, alpha);
                    if (copy != null) into.Add(copy);
                }
            }
            catch (Exception ex) { Complain(ex); }
            finally
            {
                // Both lists are static and shared by every call, so they are emptied even when a
                // copy throws, leaving no renderer from one weapon in the next one's search.
                Found.Clear();
                Groups.Clear();
            }
        }

        // Destroys the copies still alive and empties the list.
        internal static void Unwrap(List<GameObject> shells)
        {
            if (shells == null) return;
            for (int i = 0; i < shells.Count; i++)
                if (shells[i] != null) UnityEngine.Object.Destroy(shells[i]);
            shells.Clear();
        }

        // False once any copy in the list has been destroyed.
        internal static bool Intact(List<GameObject> shells)
        {
            if (shells == null) return false;
            for (int i = 0; i < shells.Count; i++)
                if (shells[i] == null) return false;

            return true;
        }

        // A visible mesh renderer that is not a particle system, not one of this mod's own
        // objects and not drawn only with the glow shader.
        internal static bool Candidate(Renderer renderer)
        {
            if (renderer == null || !renderer.enabled) return false;
            if (renderer is ParticleSystemRenderer) return false;
            // The copies are all named with this prefix, so a second Wrap never copies a glow that
            // is already there.
            if (renderer.gameObject.name.StartsWith("MP_", StringComparison.Ordinal)) return false;

            if (renderer is SkinnedMeshRenderer skinned)
                return skinned.sharedMesh != null && !OnlyGlow(renderer);

            if (!(renderer is MeshRenderer)) return false;
            MeshFilter filter = renderer.GetComponent<MeshFilter>();
            return filter != null && filter.sharedMesh != null && !OnlyGlow(renderer);
        }

        // A candidate that is not one of the farther levels of an LOD group, so each LOD group is
        // copied only at its first level.
        private static bool Wanted(Renderer renderer)
        {
            if (!Candidate(renderer)) return false;
            for (int i = 0; i < Groups.Count; i++)
            {
                LODGroup group = Groups[i];
                // Only the groups inside the wrapped object are searched, and a renderer at level
                // 0 or in no level is kept.
                if (group == null || !renderer.transform.IsChildOf(group.transform)) continue;
                LOD[] levels = group.GetLODs();
                for (int level = 1; level < levels.Length; level++)
                    if (levels[level].renderers != null &&
                        Array.IndexOf(levels[level].renderers, renderer) >= 0)
                        return false;
            }

            return true;
        }

        // True when a renderer has no materials or only glow ones, so a weapon's own glow layers
        // are not copied and glowed again.
        private static bool OnlyGlow(Renderer renderer)
        {
            Material[] materials = renderer.sharedMaterials;
            if (materials == null || materials.Length == 0) return true;
            for (int i = 0; i < materials.Length; i++)
            {
                Material material = materials[i];
                // A missing material or shader neither counts as glow nor as a real material; a
                // renderer whose slots are all missing is treated as glow only.
                if (material == null || material.shader == null) continue;
                if (material.shader.name != GlowShader) return false;
            }

            return true;
        }

        // A child of the renderer's own transform that sits exactly where it is. A skinned
        // renderer's copy is bound to the original's bones and takes its bounds as well.
        private static GameObject Around(Renderer renderer, int tier, Color? tint, float scale, float alpha)
        {
            Transform under = renderer.transform;
            // Only plain renderers of a sensible size relative to the whole object are pushed out.
            float width = Mathf.Abs(under.lossyScale.x) / scale;
            // Skinned copies are never pushed, so they stay on the deforming mesh.
            bool push = width > 0.01f && width < PushLimit && !(renderer is SkinnedMeshRenderer);

            GameObject shell = new GameObject(Name);
            shell.layer = renderer.gameObject.layer;
            // Keeping local position, rotation and scale at zero, identity and one puts the copy
            // exactly on the original while it follows it.
            shell.transform.SetParent(under, false);
            shell.transform.localPosition = Vector3.zero;
            shell.transform.localRotation = Quaternion.identity;
            shell.transform.localScale = Vector3.one;

            if (renderer is SkinnedMeshRenderer skinned)
            {
                SkinnedMeshRenderer made = shell.AddComponent<SkinnedMeshRenderer>();
                made.sharedMesh = skinned.sharedMesh;
                made.bones = skinned.bones;
                made.rootBone = skinned.rootBone;
                // A skinned copy keeps the original's bounds and offscreen setting, so it is
                // culled together with it.
                made.localBounds = skinned.localBounds;
                made.updateWhenOffscreen = skinned.updateWhenOffscreen;
                made.quality = skinned.quality;
                Dress(made, skinned.sharedMesh.subMeshCount, tier, tint, false, alpha);
            }
            else
            {
                Mesh mesh = renderer.GetComponent<MeshFilter>().sharedMesh;
                shell.AddComponent<MeshFilter>().sharedMesh = mesh;
                Dress(shell.AddComponent<MeshRenderer>(), mesh.subMeshCount, tier, tint, push, alpha);
            }

            return shell;
        }

        // No shadows, light probes or reflection probes on a copy, and the glow material on every
        // one of its submeshes.
        private static void Dress(Renderer copy, int submeshes, int tier, Color? tint, bool pushed,
            float alpha)
        {
            copy.shadowCastingMode = ShadowCastingMode.Off;
            copy.receiveShadows = false;
            copy.lightProbeUsage = LightProbeUsage.Off;
            copy.reflectionProbeUsage = ReflectionProbeUsage.Off;
            // Every submesh gets the glow; the count is clamped to 1..8 so a mesh reporting zero
            // still gets one slot and the count fits the four bits of the cache key.
            copy.sharedMaterials = Set(tier, tint, pushed, Mathf.Clamp(submeshes, 1, MaxSubmeshes), alpha);
        }

        // One cached array per material combination and count, so a repaint does not build a new
        // one each time.
        private static Material[] Set(int tier, Color? tint, bool pushed, int count, float alpha)
        {
            // Each channel is cut to five bits, so tints closer than about 1/31 share one
            // material; the +1 keeps any tint, even black, apart from "no tint" at 0.
            int hue = tint.HasValue
                ? (int)(tint.Value.r * 31) * 1024 + (int)(tint.Value.g * 31) * 32
                    + (int)(tint.Value.b * 31) + 1
                : 0;
            // A forced alpha is stored as 1..201 in 1/200 steps, with 0 meaning the tier's alpha;
            // it fits under the 256 it is multiplied by next.
            int strength = alpha >= 0f
                ? Mathf.RoundToInt(Mathf.Clamp01(alpha) * 200) + 1
                : 0;
            long shade = (long)hue * 256 + strength;
            // Tier takes three bits and push one; an unclamped tier above 7 would collide with a
            // neighbouring shade.
            long key = (shade * 8 + tier) * 2 + (pushed ? 1 : 0);
            // For example hue 0, no forced alpha, tier 2, pushed, count 3: ((0*8+2)*2+1)*16+3 =
            // 83.
            key = key * 16 + count;
            if (Sets.TryGetValue(key, out Material[] array)) return array;

            Material material = For(tier, tint, pushed, shade, alpha);
            array = new Material[count];
            for (int i = 0; i < count; i++) array[i] = material;
            Sets[key] = array;
            return array;
        }

        private static Material For(int tier, Color? tint, bool pushed, long shade, float alpha)
        {
            // A tier above 4 reuses tier 4's alpha and boost; this clamp keeps the arrays in
            // range.
            tier = Mathf.Clamp(tier, 1, 4);
            // Pushed and unpushed copies use different materials.
            long key = (shade * 8 + tier) * 2 + (pushed ? 1 : 0);
            if (Made.TryGetValue(key, out Material made)) return made;

            made = new Material(_source);
            made.name = "MP_RarityShell_" + tier + (pushed ? "_pushed" : string.Empty);
            // Without a tint the tier's own colour is used.
            Color tone = tint ?? LootRarity.Tint(tier);
            Color multiplied = tone * Boosts[tier];
            multiplied.a = alpha >= 0f
                ? Mathf.Clamp01(alpha)
                : Alphas[tier];
            // Only the properties the shader has are set.
            if (made.HasProperty(ColorId)) made.SetColor(ColorId, multiplied);
            if (made.HasProperty(PushId)) made.SetFloat(PushId, pushed ? Push : 0f);
            // Changing these values alters every copy that shares the cached material.
            if (made.HasProperty(FadeId)) made.SetVector(FadeId, new Vector4(0, 0, 0, 1));
            Made[key] = made;
            return made;
        }

        // Once the object database exists: the glow material of the first listed weapon that has
        // one, else of the first item of the game that has one.
        private static void Look()
        {
            // The search runs once only after the object database exists; calls before that try
            // again next time.
            if (_looked || ObjectDB.instance == null) return;
            // Set before searching, so a failed search is not repeated and copies stay off for the
            // rest of the session.
            _looked = true;

            try
            {
                foreach (string prefab in Sources)
                {
                    GameObject _prefab = ObjectDB.instance.GetItemPrefab(prefab);
                    if (_prefab != null && Take(_prefab))
                    {
                        Plugin.Log.LogInfo(
                            "Marked gear takes its glow from the game's own weapon glow on " + prefab +
                            ", so it shows on every weapon whatever its material.");
                        return;
                    }
                }

                foreach (GameObject candidate in ObjectDB.instance.m_items)
                {
                    if (candidate != null && Take(candidate))
                    {
                        Plugin.Log.LogInfo(
                            "Marked gear takes its glow from the game's own weapon glow on " +
                            candidate.name + ", so it shows on every weapon whatever its material.");
                        return;
                    }
                }

                Plugin.Log.LogInfo(
                    "No weapon glow material was found in this game, so marked gear falls back to " +
                    "lighting its own material, which some weapons do not show.");
            }
            catch (Exception ex) { Complain(ex); }
        }

        private static bool Take(GameObject prefab)
        {
            // Inactive children are searched too, since a weapon's glow layer may be switched off
            // in its prefab.
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || renderer is ParticleSystemRenderer) continue;
                foreach (Material material in renderer.sharedMaterials)
                    if (material != null && material.shader != null &&
                        material.shader.name == GlowShader && material.HasProperty(ColorId))
                    {
                        // The prefab's own material is only read here; For always builds a new
                        // material from it.
                        _source = material;
                        return true;
                    }
            }

            return false;
        }

        private static void Complain(Exception ex)
        {
            // Only the first failure is logged, so a fault that repeats on every wrap does not
            // flood the log.
            if (_warned) return;
            _warned = true;
            Plugin.Log?.LogWarning("The glow on marked gear could not be put on, so marked gear " +
                                   "looks plain: " + ex.Message +
                                   ". The marks still work and nothing else in the mod is affected.");
        }
    }
}
