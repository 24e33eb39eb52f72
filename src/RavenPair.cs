using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace CysaRa.Content
{
    // The two-bird knife legendary. The pair in the hands is read from the bundle: every skinned mesh of the bundle's skin model becomes
    // a copy of the knife renderer under the prefab's attach_skin, with the bundle's materials lit, so whichever bird the supporter
    // modelled is the one the player holds - without them the base knives stay on the grips (self-scoped materials; the shared meshes
    // are never touched).
    internal sealed class RavenPair
    {
        internal string Skin = "MP_LegendModel_OdinsRavensSkin";
        internal Color HuginHalo = new Color(1f, 0.30f, 0.16f);
        internal Color MuninHalo = new Color(1f, 0.78f, 0.34f);
        internal float Scale = 2f, Grip = 0.2f;

        internal string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend)
        {
            int worn = Wear(prefab, legend, out int shells);
            return ", Hugin in one hand and Munin in the other at " + Scale.ToString("0.##", CultureInfo.InvariantCulture) + " times the modelled size, " + (worn > 0
                ? worn + " blade(s) on the Skoll and Hati grips with " + shells + " halo shell(s)"
                : "no " + Skin + " in the bundle, so the base knives stay on the grips");
        }

        // Worn count, or 0 when the base knives stand in or the prefab already wears the pair. Each bundle mesh takes a copy of the
        // knife renderer, named after it, grown about its grip and lit, and gets its halo shell.
        private int Wear(GameObject prefab, Legend legend, out int shells)
        {
            shells = 0;
            var skin = prefab.transform.Find("attach_skin");
            // When headless with a vault bundle, no blades are worn and the base knives stay.
            if (skin == null || string.IsNullOrEmpty(Skin) || (VaultPack.Headless && VaultPack.IsVaultBundle(legend.ModelBundle))) return 0;
            // A cached prefab that already wears the pair keeps it.
            SkinnedMeshRenderer reference = null;
            // The first skinned renderer not named with MP_ is the knife whose bones and parent
            // every blade copies.
            foreach (var existing in skin.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (existing != null && !existing.gameObject.name.StartsWith("MP_", StringComparison.Ordinal))
                {
                    // Copies take the bundle mesh names. If that first renderer is already Hugin
                    // or Munin, this prefab was dressed before, and dressing it again would add
                    // more copies.
                    if (existing.gameObject.name == OdinsRavenPair.HuginPart || existing.gameObject.name == OdinsRavenPair.MuninPart) return 0;
                    reference = existing;
                    break;
                }
            var worn = SupporterLegendaries.ModelOf(legend.ModelBundle, Skin);
            var bundled = worn != null ? worn.GetComponentsInChildren<SkinnedMeshRenderer>(true) : new SkinnedMeshRenderer[0];
            if (reference == null || bundled.Length == 0)
            {
                Plugin.Log.LogWarning("Supporter legendaries: " + legend.Prefab + " could not find " + Skin + " or the Skoll and Hati grips, so the hands hold the base knives. Everything else is unaffected.");
                return 0;
            }
            // The bounds grow with the knives, so the grown blades are not culled.
            var shown = reference.localBounds;
            // For example, at Scale 2 the bounds grow by 1.25 times their diagonal, so the larger
            // blades are not culled while still on screen.
            shown.Expand(shown.size.magnitude * (0.25f + Mathf.Max(0f, Scale - 1f)));
            // A Lit with zero alpha counts as unset, so the halo colour lights the blades.
            var lit = legend.Lit.a > 0f ? legend.Lit : legend.HaloColour;
            var knives = new List<SkinnedMeshRenderer>();
            for (int i = 0; i < bundled.Length; i++)
            {
                // The first bundle mesh reuses the reference renderer itself. The others are
                // clones under the same parent, so every blade follows the same bones.
                var blade = i == 0 ? reference : UnityEngine.Object.Instantiate(reference.gameObject, reference.transform.parent, false).GetComponent<SkinnedMeshRenderer>();
                if (blade == null) continue;
                // The name decides the halo colour below and the already-worn check above.
                blade.gameObject.name = bundled[i].gameObject.name;
                blade.sharedMesh = Larger(bundled[i].sharedMesh, legend);
                blade.sharedMaterials = Glowing(bundled[i].sharedMaterials, lit);
                blade.localBounds = shown;
                blade.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                blade.receiveShadows = false;
                knives.Add(blade);
            }
            // The skin is switched on only while the shells are wrapped, then put back as it was.
            bool was = skin.gameObject.activeSelf;
            skin.gameObject.SetActive(true);
            var shells_ = new List<GameObject>();
            foreach (var knife in knives)
                RarityShell.Wrap(knife.gameObject, legend.Step, knife.gameObject.name == OdinsRavenPair.MuninPart ? MuninHalo : knife.gameObject.name == OdinsRavenPair.HuginPart ? HuginHalo : legend.HaloColour, shells_);
            skin.gameObject.SetActive(was);
            shells = shells_.Count;
            return knives.Count;
        }

        private static readonly Dictionary<Mesh, Mesh> Grown = new Dictionary<Mesh, Mesh>();

        // The model group's grow: the copy's vertices are scaled about its grip - the handle end of the longest axis at the bone that keeps the most
        // of this mesh's weights, and where the mesh carries no bind poses the low end of its own span - so the worn blade keeps its hilt
        // where it meets the hand. Other meshes come back as themselves; cached per source mesh.
        private Mesh Larger(Mesh from, Legend legend)
        {
            if (from == null || Mathf.Abs(Scale - 1f) < 0.01f) return from;
            var tag = from.name + "_x" + Scale.ToString("0.##", CultureInfo.InvariantCulture);
            // The cache key includes the scale, so a changed Scale grows the mesh again instead of
            // reusing the old size.
            if (Grown.TryGetValue(from, out var kept) && kept != null && kept.name == tag) return kept;
            // Vertices cannot be read from a mesh without read access.
            if (!from.isReadable) { Plugin.Log.LogWarning("Supporter legendaries: " + legend.Prefab + " cannot read " + from.name + ", so that knife keeps its modelled size."); return from; }
            var verts = from.vertices;
            var weights = from.boneWeights;
            var poses = from.bindposes;
            if (verts == null || verts.Length == 0) return from;
            var span = from.bounds;
            var size = span.size;
            int axis = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
            var pivot = span.center;
            if (weights != null && weights.Length == verts.Length && poses != null && poses.Length > 0)
            {
                var weighted = new int[poses.Length];
                // Only the strongest influence (boneIndex0) of each vertex is counted.
                for (int i = 0; i < weights.Length; i++) { int bone = weights[i].boneIndex0; if (bone >= 0 && bone < weighted.Length) weighted[bone]++; }
                int best = 0;
                for (int i = 1; i < weighted.Length; i++) if (weighted[i] > weighted[best]) best = i;
                // The inverse bind pose carries the bone's origin into mesh space, which is where
                // the hand holds the knife.
                pivot = poses[best].inverse.MultiplyPoint3x4(Vector3.zero);
            }
            float low = span.min[axis], high = span.max[axis];
            // The grip end is whichever end of the longest axis lies nearer that bone.
            bool atLow = Mathf.Abs(pivot[axis] - low) <= Mathf.Abs(pivot[axis] - high);
            var center = span.center;
            // For example, with a span of 0 to 0.5 on a low grip and Grip 0.2, the fixed point is
            // 0.1. At Scale 2 the tip at 0.5 moves to 0.1 + 0.4 * 2 = 0.9.
            center[axis] = atLow ? Mathf.Lerp(low, high, Grip) : Mathf.Lerp(high, low, Grip);
            var taller = new Vector3[verts.Length];
            for (int i = 0; i < verts.Length; i++) taller[i] = center + (verts[i] - center) * Scale;
            // The work happens on a copy, so the bundle's shared mesh keeps its size.
            var grown = UnityEngine.Object.Instantiate(from);
            grown.name = tag;
            grown.vertices = taller;
            grown.RecalculateBounds();
            Grown[from] = grown;
            Plugin.Detail("Supporter legendaries: " + from.name + " grows " + Scale.ToString("0.##", CultureInfo.InvariantCulture) + " times about its grip, from "
                + (size[axis] * 100f).ToString("0.00", CultureInfo.InvariantCulture) + " to " + (grown.bounds.size[axis] * 100f).ToString("0.00", CultureInfo.InvariantCulture) + " m long.");
            return grown;
        }

        // An emissive copy of each material, so the shared originals stay untouched.
        private static Material[] Glowing(Material[] from, Color lit)
        {
            var realized = new Material[from.Length];
            for (int i = 0; i < from.Length; i++)
            {
                // A null slot stays null in the copy.
                if (from[i] == null) continue;
                var copy = new Material(from[i]) { name = from[i].name + "_Worn" };
                if (copy.HasProperty("_EmissionColor"))
                {
                    copy.EnableKeyword("_EMISSION");
                    copy.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                    // Times 4 pushes the colour above 1, so the blade reads as glowing rather than
                    // just tinted.
                    copy.SetColor("_EmissionColor", lit * 4f);
                }
                realized[i] = copy;
            }
            return realized;
        }
    }
}
