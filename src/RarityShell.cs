using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace CysaRa.Content
{
    // Marked gear is lit with the game's own weapon glow, read off the game's own
    // weapons, never authored as its own shader.
    //
    // Copies of the carrying gear's meshes ride its own transform, so they follow
    // the held pose, and are drawn with a copy of the glow material in the tier
    // colour.
    //
    // Changes nothing about the material, nothing is changed about the gear it
    // marks and nothing about one that is not marked.
    internal static class RarityShell
    {
        /// <summary>
        /// Copies are named with this prefix, and Candidate skips any renderer whose object name
        /// starts with "MP_", so a shell is never wrapped again as gear.
        /// </summary>
        internal const string Name = "MP_RarityShell";
        private const string GlowShader = "Unlit/WeaponGlow";
        /// <summary>
        /// Wrap stops adding once the target list holds this many entries, counting ones the caller
        /// already put there.
        /// </summary>
        private const int MaxShells = 6;
        /// <summary>
        /// Submesh counts are clamped to 1..8, and the same 8 is the multiplier that keeps tiers
        /// apart in the cache keys.
        /// </summary>
        private const int MaxSubmeshes = 8;
        /// <summary>
        /// The push value written to the glow material for pieces that qualify, and 0 for every
        /// other piece.
        /// </summary>
        private const float Push = 0.003f;
        // A piece is pushed along its normals only while its scale, relative to the
        // gear, stays below this.
        private const float PushLimit = 2.5f;
        // Per-tier opacity of the glow.
        private static readonly float[] Alphas = { 0f, 0.30f, 0.42f, 0.58f, 0.78f };
        // Per-tier brightness applied to the glow colour.
        private static readonly float[] Boosts = { 0f, 0.9f, 1f, 1.2f, 1.45f };
        // Candidate carriers, the items searched first for a material on the game's
        // glow shader.
        private static readonly string[] Sources =
        {
            "CrossbowRipperNature",
            "CrossbowRipperBlood",
            "BowAshlandsRoot",
            "BowAshlandsBlood",
            "BowAshlandsStorm",
            "SwordNiedhoggNature",
            "SwordNiedhoggLightning",
            "SpearSplitner_Lightning",
        };

        /// <summary>
        /// The IDs are looked up once. A property the material lacks is skipped through HasProperty
        /// and not treated as an error.
        /// </summary>
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int PushId = Shader.PropertyToID("_VertPush");
        private static readonly int FadeId = Shader.PropertyToID("_EdgeFading");
        private static readonly List<Renderer> Found = new List<Renderer>(16);
        private static readonly List<LODGroup> Groups = new List<LODGroup>(2);
        /// <summary>
        /// The key is grade, tier, push flag and slot count, so renderers that agree on all four
        /// share one array.
        /// </summary>
        private static readonly Dictionary<long, Material[]> Sets = new Dictionary<long, Material[]>();
        /// <summary>
        /// The key is grade, tier and push flag, so every slot count reuses one material.
        /// </summary>
        private static readonly Dictionary<long, Material> Made = new Dictionary<long, Material>();
        private static Material _source;
        /// <summary>
        /// Set on the first search after ObjectDB exists, even when nothing is found, so a game
        /// without the glow is searched only once.
        /// </summary>
        private static bool _looked;
        /// <summary>
        /// Logging happens only once per session, so a failure that repeats every frame does not
        /// flood the log.
        /// </summary>
        private static bool _warned;

        // Whether the game carries the glow this is made out of. Read at the moment a
        // shell is made rather than taken as given.
        internal static bool Ready
        {
            get
            {
                Look();
                return _source != null;
            }
        }

        internal static float AlphaOf(int tier)
        {
            // Out-of-range tiers are clamped. For example, tier 9 reads 0.78 and tier -1 reads 0.
            return Alphas[Mathf.Clamp(tier, 0, Alphas.Length - 1)];
        }

        // Copies of the gear's renderers above `tier`, dressed and riding its
        // transform, added to `into` so whatever already listed its own piece keeps
        // a live list. Silent beyond the one log.
        internal static void Wrap(GameObject what, int tier, Color? tint, List<GameObject> into)
        {
            Wrap(what, tier, tint, into, -1f);
        }

        // `alpha` overrides the tier's own grade where it is not negative.
        internal static void Wrap(GameObject what, int tier, Color? tint, List<GameObject> into, float alpha)
        {
            // Tier 0 or lower means unmarked. Without a glow source, nothing is made at all.
            if (what == null || tier <= 0 || into == null || !Ready)
            {
                return;
            }
            try
            {
                // Found and Groups are shared static buffers. They are cleared before and after
                // use, so this must never run reentrantly.
                Found.Clear();
                what.GetComponentsInChildren(false, Found);
                Groups.Clear();
                what.GetComponentsInChildren(false, Groups);
                // shells ride the gear, so a scaled item comes out right without
                // looking at it
                float gear = Mathf.Max(0.0001f, Mathf.Abs(what.transform.lossyScale.x));
                // Counts the whole list against MaxShells, so shells already present reduce how
                // many more are made.
                for (int i = 0; i < Found.Count && into.Count < MaxShells; i++)
                {
                    Renderer one = Found[i];
                    if (!Wanted(one))
                    {
                        continue;
                    }
                    GameObject shell = Around(one, tier, tint, gear, alpha);
                    if (shell != null)
                    {
                        into.Add(shell);
                    }
                }
            }
            catch (Exception ex)
            {
                // Shells added before the fault stay in `into`. Unwrap can still remove them.
                Complain(ex);
            }
            finally
            {
                Found.Clear();
                Groups.Clear();
            }
        }

        internal static void Unwrap(List<GameObject> shells)
        {
            if (shells == null)
            {
                return;
            }
            for (int i = 0; i < shells.Count; i++)
            {
                if (shells[i] != null)
                {
                    // Destroy is deferred to the end of the frame. The list is cleared now, so
                    // Intact reports false immediately.
                    UnityEngine.Object.Destroy(shells[i]);
                }
            }
            shells.Clear();
        }

        // Whether the gear still has every one of the copies this put on it. A copy
        // can be destroyed along with gear taken down elsewhere, so a reference that
        // has gone missing is how marked gear is left bare again.
        internal static bool Intact(List<GameObject> shells)
        {
            if (shells == null)
            {
                // A missing list counts as not intact, so the caller wraps again.
                return false;
            }
            for (int i = 0; i < shells.Count; i++)
            {
                if (shells[i] == null)
                {
                    return false;
                }
            }
            return true;
        }

        internal static bool Candidate(Renderer renderer)
        {
            if (renderer == null
                || !renderer.enabled
                || renderer is ParticleSystemRenderer
                || renderer.gameObject.name.StartsWith("MP_", StringComparison.Ordinal))
            {
                return false;
            }
            SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
            if (skinned != null)
            {
                // A piece made only of glow already shines, so it gets no second layer.
                return skinned.sharedMesh != null && !OnlyGlow(renderer);
            }
            if (!(renderer is MeshRenderer))
            {
                return false;
            }
            MeshFilter filter = renderer.GetComponent<MeshFilter>();
            return filter != null && filter.sharedMesh != null && !OnlyGlow(renderer);
        }

        private static bool Wanted(Renderer renderer)
        {
            if (!Candidate(renderer))
            {
                return false;
            }
            // In a LOD chain only its first level gets a shell.
            for (int i = 0; i < Groups.Count; i++)
            {
                LODGroup group = Groups[i];
                if (group == null || !renderer.transform.IsChildOf(group.transform))
                {
                    continue;
                }
                LOD[] lods = group.GetLODs();
                // Level 0 is left out on purpose. A renderer listed there and also further down is
                // still dropped.
                for (int level = 1; level < lods.Length; level++)
                {
                    if (lods[level].renderers != null
                        && Array.IndexOf(lods[level].renderers, renderer) >= 0)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        // Whether the renderer carries nothing but the game's glow materials, or no
        // materials at all. Said by shader name.
        private static bool OnlyGlow(Renderer renderer)
        {
            Material[] materials = renderer.sharedMaterials;
            if (materials == null || materials.Length == 0)
            {
                // With no materials there is nothing to show through, so the renderer is treated
                // as glow only and skipped.
                return true;
            }
            for (int i = 0; i < materials.Length; i++)
            {
                Material one = materials[i];
                // Null slots and slots with no shader are ignored. A renderer whose slots are all
                // null counts as glow only.
                if (one != null && one.shader != null && one.shader.name != GlowShader)
                {
                    return false;
                }
            }
            return true;
        }

        private static GameObject Around(Renderer renderer, int tier, Color? tint, float scale, float alpha)
        {
            Transform source = renderer.transform;
            // Uses the x axis only, the same as the gear scale, so non-uniform scaling is judged
            // by x.
            float relative = Mathf.Abs(source.lossyScale.x) / scale;
            // Pushed only for a mesh renderer whose scale, compared against the gear,
            // lies within bounds.
            bool pushed = relative > 0.01f && relative < PushLimit && !(renderer is SkinnedMeshRenderer);
            GameObject shell = new GameObject(Name);
            shell.layer = renderer.gameObject.layer;
            // Parenting with worldPositionStays false, so the local values set below are relative
            // to the piece.
            shell.transform.SetParent(source, false);
            shell.transform.localPosition = Vector3.zero;
            shell.transform.localRotation = Quaternion.identity;
            // identity against the piece itself, so the shell is the same size as the
            // piece and does not carry its scale twice.
            shell.transform.localScale = Vector3.one;
            SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
            if (skinned != null)
            {
                SkinnedMeshRenderer copy = shell.AddComponent<SkinnedMeshRenderer>();
                copy.sharedMesh = skinned.sharedMesh;
                // the same bones, so the copy is a second renderer of the same rig
                // rather than a second rig
                copy.bones = skinned.bones;
                copy.rootBone = skinned.rootBone;
                copy.localBounds = skinned.localBounds;
                copy.updateWhenOffscreen = skinned.updateWhenOffscreen;
                copy.quality = skinned.quality;
                // Skinned copies always get pushed false, whatever the scale test gave.
                Dress(copy, skinned.sharedMesh.subMeshCount, tier, tint, false, alpha);
            }
            else
            {
                Mesh mesh = renderer.GetComponent<MeshFilter>().sharedMesh;
                MeshFilter filter = shell.AddComponent<MeshFilter>();
                filter.sharedMesh = mesh;
                Dress(shell.AddComponent<MeshRenderer>(), mesh.subMeshCount, tier, tint, pushed, alpha);
            }
            return shell;
        }

        private static void Dress(Renderer copy, int submeshes, int tier, Color? tint, bool pushed, float alpha)
        {
            // The overlay must not add shadows or probe lighting on top of what the original piece
            // already gets.
            copy.shadowCastingMode = ShadowCastingMode.Off;
            copy.receiveShadows = false;
            copy.lightProbeUsage = LightProbeUsage.Off;
            copy.reflectionProbeUsage = ReflectionProbeUsage.Off;
            // Every submesh slot gets the same glow material. Beyond 8 submeshes the rest are
            // drawn without a shell.
            copy.sharedMaterials = Set(tier, tint, pushed, Mathf.Clamp(submeshes, 1, MaxSubmeshes), alpha);
        }

        private static Material[] Set(int tier, Color? tint, bool pushed, int count, float alpha)
        {
            int shade = tint.HasValue
                ? (((int)(tint.Value.r * 31f) * 1024) + ((int)(tint.Value.g * 31f) * 32) + (int)(tint.Value.b * 31f)) + 1
                : 0;
            // The alpha override becomes 1..201, and 0 means no override. Overrides closer than
            // 0.005 share a material.
            int cut = alpha >= 0f ? Mathf.RoundToInt(Mathf.Clamp01(alpha) * 200f) + 1 : 0;
            long grade = (shade * 256L) + cut;
            // Count must stay under 16 for keys not to collide. The submesh clamp to 8 keeps it
            // there.
            long key = ((((grade * MaxSubmeshes) + tier) * 2L + (pushed ? 1 : 0)) * 16L) + count;
            Material[] shared;
            if (Sets.TryGetValue(key, out shared))
            {
                return shared;
            }
            Material one = For(tier, tint, pushed, grade, alpha);
            shared = new Material[count];
            for (int i = 0; i < count; i++)
            {
                shared[i] = one;
            }
            Sets[key] = shared;
            return shared;
        }

        private static Material For(int tier, Color? tint, bool pushed, long shade, float alpha)
        {
            // Tier is clamped to 1..4 so Boosts and Alphas can be indexed directly.
            tier = Mathf.Clamp(tier, 1, 4);
            // Without the slot count. Arrays of different lengths point at the same material.
            long key = ((shade * MaxSubmeshes) + tier) * 2L + (pushed ? 1 : 0);
            Material shared;
            if (Made.TryGetValue(key, out shared))
            {
                return shared;
            }
            // A copy, so the game's own weapon material is never changed.
            shared = new Material(_source);
            shared.name = "MP_RarityShell_" + tier + (pushed ? "_pushed" : string.Empty);
            // the tint, when given, replaces the tier's own colour, and the tier's
            // boost scales its brightness.
            Color colour = (tint ?? LootRarity.Tint(tier)) * Boosts[tier];
            colour.a = alpha >= 0f ? Mathf.Clamp01(alpha) : Alphas[tier];
            if (shared.HasProperty(ColorId))
            {
                shared.SetColor(ColorId, colour);
            }
            if (shared.HasProperty(PushId))
            {
                shared.SetFloat(PushId, pushed ? Push : 0f);
            }
            // Edge fading set so the glow covers the whole surface.
            if (shared.HasProperty(FadeId))
            {
                // The last component is 1 and the others 0. The glow is set to cover the surface
                // edge to edge.
                shared.SetVector(FadeId, new Vector4(0f, 0f, 0f, 1f));
            }
            Made[key] = shared;
            return shared;
        }

        // Finds a material on the game's glow shader, first on the listed carriers
        // and then on any item. Called lazily because the mod loads before the game
        // has anything in it.
        private static void Look()
        {
            // Before the item database exists, this returns without setting _looked, so a later
            // call searches again.
            if (_looked || ObjectDB.instance == null)
            {
                return;
            }
            _looked = true;
            try
            {
                foreach (string name in Sources)
                {
                    GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
                    if (prefab != null && Take(prefab))
                    {
                        Plugin.Log.LogInfo("Marked gear takes its glow from the game's own weapon glow on " + name
                            + ", so it shows on every weapon whatever its material.");
                        return;
                    }
                }
                // A fallback that walks every item in order. The first glow material found wins.
                foreach (GameObject one in ObjectDB.instance.m_items)
                {
                    if (one != null && Take(one))
                    {
                        Plugin.Log.LogInfo("Marked gear takes its glow from the game's own weapon glow on " + one.name
                            + ", so it shows on every weapon whatever its material.");
                        return;
                    }
                }
                Plugin.Log.LogInfo("No weapon glow material was found in this game, so marked gear falls back to lighting its own material, which some weapons do not show.");
            }
            catch (Exception ex)
            {
                Complain(ex);
            }
        }

        private static bool Take(GameObject prefab)
        {
            Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer one = renderers[i];
                if (one == null || one is ParticleSystemRenderer)
                {
                    continue;
                }
                Material[] materials = one.sharedMaterials;
                for (int m = 0; materials != null && m < materials.Length; m++)
                {
                    Material material = materials[m];
                    if (material != null && material.shader != null && material.shader.name == GlowShader
                        && material.HasProperty(ColorId))
                    {
                        _source = material;
                        return true;
                    }
                }
            }
            return false;
        }

        private static void Complain(Exception ex)
        {
            if (_warned)
            {
                return;
            }
            _warned = true;
            // The null check is needed because this can run before the plugin log is assigned.
            Plugin.Log?.LogWarning("The glow on marked gear could not be put on, so marked gear looks plain: " + ex.Message + ". The marks still work and nothing else in the mod is affected.");
        }
    }
}
