/*
 * Replaces the fist mesh under a prefab's attach_skin with the meshes of a skin model. The first
 * suitable skinned renderer is reused for the first skin mesh and cloned for each further one, and
 * each copy gets glowing material copies, widened bounds and no shadows. The skin object is made
 * active while halo shells are wrapped and levels of detail are built, then returned to its former
 * state. Levels adds a LODGroup only when a second model supplies _LOD1 renderers, cloning the
 * same host renderer for each. Every exit returns a text fragment describing what was done.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace CysaRa.Content
{
    // Dresses a legendary's hands in glowing gauntlets: one copy of the hand renderer per
    // renderer of the skin model, each with its own glowing materials and a halo shell,
    // and optionally levels of detail taken from a second model.
    internal sealed class GaldrHands
    {
        // The models that fill the hands; without levels of detail the gauntlets keep one level.
        internal string Skin = "MP_LegendModel_MagicGlovesSkin";
        internal string Lods = "";

        internal string Forge(GameObject prefab, Legend legend)
        {
            Transform skin = prefab.transform.Find("attach_skin");
            if (skin == null || string.IsNullOrEmpty(Skin))
                return ", the base fists kept (no skin to dress)";
            SkinnedMeshRenderer sample = null;
            foreach (SkinnedMeshRenderer r in skin.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Renderers whose names start with MP_ are passed over, and only the first other
                // one becomes the sample.
                if (r == null || r.gameObject.name.StartsWith("MP_", StringComparison.Ordinal))
                    continue;
                // A renderer already named Left or Right is taken to mean the gauntlets are worn,
                // so the prefab is left unchanged.
                if (r.gameObject.name == "Left" || r.gameObject.name == "Right")
                    return ", the gauntlets already worn";
                sample = r;
                break;
            }
            GameObject skinSource = SupporterLegendaries.ModelOf(legend.ModelBundle, Skin);
            SkinnedMeshRenderer[] fist = skinSource != null
                ? skinSource.GetComponentsInChildren<SkinnedMeshRenderer>(true) : new SkinnedMeshRenderer[0];
            if (sample == null || fist.Length == 0)
            {
                Plugin.Log.LogWarning("Supporter legendaries: " + legend.Prefab + " could not find "
                    + Skin + " or the fist skin, so the hands wear the base fists. "
                    + "Everything else is unaffected.");
                return ", the base fists kept";
            }
            // One bounds is shared by every copy. Expand grows each axis of the size by 30% of the
            // diagonal, so a size of (1, 2, 2) with diagonal 3 becomes (1.9, 2.9, 2.9).
            Bounds wide = sample.localBounds;
            wide.Expand(wide.size.magnitude * 0.3f);
            // A Lit colour with zero alpha counts as unset, and the halo colour is used instead.
            Color lit = legend.Lit.a > 0.0f ? legend.Lit : legend.HaloColour;
            List<SkinnedMeshRenderer> made = new List<SkinnedMeshRenderer>();
            for (int i = 0; i < fist.Length; i++)
            {
                // Index 0 takes over the sample itself, so the original fist renderer is replaced
                // rather than kept. Later indexes clone it under the same parent.
                SkinnedMeshRenderer r = i == 0
                    ? sample
                    : UnityEngine.Object.Instantiate(sample.gameObject, sample.transform.parent, false)
                        .GetComponent<SkinnedMeshRenderer>();
                if (r == null)
                    continue;
                r.gameObject.name = fist[i].gameObject.name;
                r.sharedMesh = fist[i].sharedMesh;
                // Materials go through Glowing, so the skin model's own materials are not changed.
                r.sharedMaterials = Glowing(fist[i].sharedMaterials, lit);
                r.localBounds = wide;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                made.Add(r);
            }
            // The skin's active state is remembered here and restored once the shells and levels
            // are made.
            bool shown = skin.gameObject.activeSelf;
            skin.gameObject.SetActive(true);
            List<GameObject> shells = new List<GameObject>();
            foreach (SkinnedMeshRenderer m in made)
                RarityShell.Wrap(m.gameObject, legend.Step, legend.HaloColour, shells);
            int levels = Levels(skin, sample, made, legend, wide, lit);
            skin.gameObject.SetActive(shown);
            // Counts only the copies actually made, so a clone without a renderer lowers the
            // number. Levels are mentioned only when there are more than one.
            return ", " + made.Count + " gauntlet(s) on the hands with "
                + shells.Count + " halo shell(s)"
                + (levels > 1 ? " and " + levels + " levels of detail" : "");
        }

        /// <summary>
        /// Screen-relative heights at which Unity switches from each level to the next; below the
        /// last one the gauntlets are culled.
        /// </summary>
        private static readonly float[] LodHeights = { 0.03f, 0.012f, 0.003f };

        // Adds a LOD group when the Lods model holds renderers named _LOD1 (and _LOD2).
        private int Levels(Transform skin, SkinnedMeshRenderer host,
            List<SkinnedMeshRenderer> made, Legend legend, Bounds wide,
            Color lit)
        {
            // An existing LODGroup on the skin means none is added, and the count 1 is reported.
            if (string.IsNullOrEmpty(Lods) || made.Count == 0
                || skin.GetComponent<LODGroup>() != null)
                return 1;
            GameObject source = SupporterLegendaries.ModelOf(legend.ModelBundle, Lods);
            // Level 0 holds the gauntlets made in Forge; levels 1 and 2 are filled from the Lods
            // model.
            List<Renderer>[] groups = { new List<Renderer>(made.ToArray()), new List<Renderer>(), new List<Renderer>() };
            foreach (SkinnedMeshRenderer r in source != null
                ? source.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                : new SkinnedMeshRenderer[0])
            {
                // The level comes from the name suffix, and renderers with neither suffix are
                // ignored.
                int level = r.gameObject.name.EndsWith("_LOD1", StringComparison.Ordinal) ? 1
                    : r.gameObject.name.EndsWith("_LOD2", StringComparison.Ordinal) ? 2
                    : 0;
                if (level == 0) continue;
                // Each level renderer starts as a copy of the host under the same parent, and then
                // its name, mesh and materials are swapped.
                SkinnedMeshRenderer middle = UnityEngine.Object.Instantiate(host.gameObject,
                    host.transform.parent, false).GetComponent<SkinnedMeshRenderer>();
                if (middle == null) continue;
                middle.gameObject.name = r.gameObject.name;
                middle.sharedMesh = r.sharedMesh;
                middle.sharedMaterials = Glowing(r.sharedMaterials, lit);
                middle.localBounds = wide;
                middle.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                middle.receiveShadows = false;
                groups[level].Add(middle);
            }
            if (groups[1].Count == 0)
            {
                Plugin.Log.LogWarning("Supporter legendaries: " + legend.Prefab + " names "
                    + Lods + " for its levels of detail but it holds none, so the gauntlets "
                    + "keep one level.");
                return 1;
            }
            // A third level is added only when a _LOD1 renderer also exists. With _LOD2 renderers
            // alone the warning above fires and one level is kept.
            int count = groups[2].Count > 0 ? 3 : 2;
            LOD[] levels = new LOD[count];
            for (int i = 0; i < count; i++)
                levels[i] = new LOD(LodHeights[i], groups[i].ToArray());
            LODGroup group = skin.gameObject.AddComponent<LODGroup>();
            group.SetLODs(levels);
            group.RecalculateBounds();
            return count;
        }

        // One copy of each material, glowing in the given colour where it has an emission.
        private static Material[] Glowing(Material[] from, Color lit)
        {
            Material[] made = new Material[from.Length];
            for (int i = 0; i < from.Length; i++)
            {
                // Null slots stay null in the result, so the array keeps its length and material
                // order.
                if (from[i] == null) continue;
                Material sub = new Material(from[i]);
                sub.name = from[i].name + "_Worn";
                if (sub.HasProperty("_EmissionColor"))
                {
                    sub.EnableKeyword("_EMISSION");
                    sub.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                    // The colour is scaled by 3, so (0.2, 0.4, 1) becomes an emission of (0.6,
                    // 1.2, 3).
                    sub.SetColor("_EmissionColor", lit * 3.0f);
                }
                made[i] = sub;
            }
            return made;
        }
    }
}
