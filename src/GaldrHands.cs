using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CysaRa.Content
{
    /// <summary>
    /// The gauntlets worn on the punch's hands. The hand's skinned mesh is
    /// swapped for the gauntlet skin's parts, each on the hand's own bones,
    /// widened round the arm when Fit asks, given the worn glow and halo
    /// shells, and given the gauntlet's own levels of detail where the legend
    /// names them.
    /// </summary>
    internal sealed class GaldrHands
    {
        /// <summary>The gauntlet skin worn in place of the hand.</summary>
        internal string Skin = "MP_LegendModel_MagicGlovesSkin";

        /// <summary>The model holding the gauntlet's own levels of detail, from the legend's own bundle.</summary>
        internal string Lods = "";

        /// <summary>How far the gauntlet overhangs the hand (1 = the hand's own size).</summary>
        internal float Fit = 1f;

        /// <summary>The screen heights at which each hand level gives way.</summary>
        private static readonly float[] LodHeights = { 0.03f, 0.012f, 0.003f };

        /// <summary>
        /// Fitted meshes, built once per (mesh, fit). A fitted mesh spreads
        /// only perpendicular to its grain: the principal direction of its
        /// vertices through their centre.
        /// </summary>
        private static readonly Dictionary<long, Mesh> Fits = new Dictionary<long, Mesh>();

        /// <summary>The gauntlet's make, for the report line.</summary>
        internal string Forge(GameObject prefab, Legend legend)
        {
            // The hand must be named attach_skin under the prefab root; any other layout leaves
            // the base fists.
            var hand = prefab.transform.Find("attach_skin");
            if (hand == null || string.IsNullOrEmpty(Skin))
                return ", the base fists kept (no skin to dress)";

            // The punch's own hand: the skinned mesh the punch's skin carries.
            // It may already be the dressed pair (the same prefab, a repeat).
            SkinnedMeshRenderer baseHand = null;
            foreach (var smr in hand.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Parts named MP_ are this mod's own shells and levels, so they are passed over
                // when seeking the hand.
                if (smr == null || smr.gameObject.name.StartsWith("MP_", StringComparison.Ordinal))
                    continue;
                // Left and Right are names the gauntlet parts take when dressed, so finding one
                // means this prefab was already dressed and a second pass would stack copies.
                if (smr.gameObject.name == "Left" || smr.gameObject.name == "Right")
                    return ", the gauntlets already worn";
                baseHand = smr;
                break;
            }

            // The gauntlet's parts: every skinned part of the skin model.
            var gauntlets = SupporterLegendaries.ModelOf(legend.ModelBundle, Skin);
            var parts = gauntlets != null
                ? gauntlets.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                : new SkinnedMeshRenderer[0];
            // With no hand or no gauntlet parts nothing is swapped, and the prefab stays as the
            // game made it.
            if (baseHand == null || parts.Length == 0)
            {
                Plugin.Log.LogWarning(
                    "Supporter legendaries: " + legend.Prefab + " could not find " + Skin +
                    " or the fist skin, so the hands wear the base fists. Everything else is unaffected.");
                return ", the base fists kept";
            }

            // The hand's own bounds with a margin, so an animated pose is not culled.
            var worldBounds = baseHand.localBounds;
            // The margin is 30% of the bounds' diagonal; a 0.2 by 0.2 by 0.1 box (diagonal 0.3)
            // grows by 0.09 on every side.
            worldBounds.Expand(worldBounds.size.magnitude * 0.3f);

            // The worn glow: the legend's own light colour where it has one,
            // else its halo colour.
            var ember = legend.Lit.a > 0f ? legend.Lit : legend.HaloColour;

            // One skinned part per gauntlet part, on the hand's own bones; the
            // first reuses the hand itself.
            var parented = new List<SkinnedMeshRenderer>();
            var rooted = 0;
            // Part zero takes over the hand itself, so the base fist mesh never shows beside the
            // gauntlets; every later part is a copy sharing the same bones.
            for (var i = 0; i < parts.Length; i++)
            {
                var smr = i == 0 ? baseHand : Object.Instantiate(baseHand.gameObject, baseHand.transform.parent, false)
                    .GetComponent<SkinnedMeshRenderer>();
                if (smr == null)
                    continue;
                smr.gameObject.name = parts[i].gameObject.name;
                smr.sharedMesh = Fitted(parts[i].sharedMesh, Fit);
                // Counts only parts Fitted really widened; an unreadable mesh or a fit near 1
                // comes back unchanged and is not counted.
                if (smr.sharedMesh != parts[i].sharedMesh)
                    rooted++;
                smr.sharedMaterials = Glowing(parts[i].sharedMaterials, ember);
                // Every part shares one bounds, so culling treats the gauntlets as a single whole.
                smr.localBounds = worldBounds;
                smr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                smr.receiveShadows = false;
                parented.Add(smr);
            }

            // The skin is active while the halo shells and levels are built,
            // then set back as it was.
            var wasActive = hand.gameObject.activeSelf;
            // Shells and levels are built with the skin active whatever its state, and the earlier
            // state is put back after.
            hand.gameObject.SetActive(true);
            var shells = new List<GameObject>();
            foreach (var part in parented)
                RarityShell.Wrap(part.gameObject, legend.Step, legend.HaloColour, shells);

            // The gauntlet's own levels of detail, where the legend names them.
            var lodded = Levels(hand, baseHand, parented, legend, worldBounds, ember);

            hand.gameObject.SetActive(wasActive);
            var wide = rooted > 0
                ? ", " + rooted + " of them " + Fit.ToString("F2", CultureInfo.InvariantCulture) +
                  " times as wide round the arm so they sit over the skin"
                : "";
            return ", " + parented.Count + " gauntlet(s) on the hands" + wide + " with " + shells.Count +
                   " halo shell(s)" + (lodded > 1 ? " and " + lodded + " levels of detail" : "");
        }

        /// <summary>
        /// The mesh widened by fit round its grain; the mesh itself when fit
        /// is 1 or the mesh cannot be read.
        /// </summary>
        internal static Mesh Fitted(Mesh from, float fit)
        {
            // A fit at or below 1.001 is treated as 1, and an unreadable mesh cannot give up its
            // vertices, so either way the mesh is used as it is.
            if (from == null || fit <= 1.001f || !from.isReadable)
                return from;
            // Key is instance id times 1000 plus fit in hundredths: id 7 at fit 1.25 gives 7125.
            // Fits of 10 or more run into the next id's range.
            var key = ((long)from.GetInstanceID() * 1000L) + Mathf.RoundToInt(fit * 100f);
            // The cached mesh is checked for null too, since a destroyed Unity object compares
            // equal to null.
            if (Fits.TryGetValue(key, out var made) && made != null)
                return made;
            var points = new List<Vector3>(from.vertexCount);
            from.GetVertices(points);
            // Fewer than three points give no useful grain, so the mesh is kept.
            if (points.Count < 3)
                return from;
            // The mass's principal direction: the grain the mesh reaches along.
            var centre = Vector3.zero;
            foreach (var p in points)
                centre += p;
            centre /= points.Count;
            var grain = Along(points, centre);
            var stretched = Object.Instantiate(from);
            stretched.name = from.name + "_Fitted";
            for (var v = 0; v < points.Count; v++)
            {
                var offset = points[v] - centre;
                var along = Vector3.Dot(offset, grain);
                // Only the part across the grain is scaled: an offset of (0,2,1) with grain
                // (0,1,0) at fit 1.2 becomes (0,2,1.2), its length along the grain kept.
                points[v] = centre + (grain * along) + ((offset - (grain * along)) * fit);
            }
            // Normals shrink across the grain by the factor the surface widened.
            stretched.SetVertices(points);
            var normals = new List<Vector3>(points.Count);
            from.GetNormals(normals);
            if (normals.Count == points.Count)
            {
                for (var v = 0; v < normals.Count; v++)
                {
                    var grained = Vector3.Dot(normals[v], grain);
                    // Normals are divided, not multiplied, across the grain, so they stay at right
                    // angles to a surface that was stretched by fit.
                    normals[v] = (grain * grained + (normals[v] - (grain * grained)) / fit).normalized;
                }
                stretched.SetNormals(normals);
            }

            // Tangents lie in the surface, so they widen across the grain like the vertices.
            var tangents = new List<Vector4>(points.Count);
            from.GetTangents(tangents);
            if (tangents.Count == points.Count)
            {
                for (var v = 0; v < tangents.Count; v++)
                {
                    // w is the tangent's handedness sign and is carried over as it is.
                    var xyz = (Vector3)tangents[v];
                    var grained = Vector3.Dot(xyz, grain);
                    var spread = (grain * grained + (xyz - (grain * grained)) * fit).normalized;
                    tangents[v] = new Vector4(spread.x, spread.y, spread.z, tangents[v].w);
                }
                stretched.SetTangents(tangents);
            }

            // Bounds follow the widened vertices, not the source mesh's.
            stretched.RecalculateBounds();
            Fits[key] = stretched;
            return stretched;
        }

        /// <summary>The mass's principal direction through its centre (scatter-matrix power iteration).</summary>
        private static Vector3 Along(List<Vector3> points, Vector3 centre)
        {
            float sxx = 0f, sxy = 0f, sxz = 0f, syy = 0f, syz = 0f, szz = 0f;
            for (var i = 0; i < points.Count; i++)
            {
                var p = points[i] - centre;
                sxx += p.x * p.x;
                sxy += p.x * p.y;
                sxz += p.x * p.z;
                syy += p.y * p.y;
                syz += p.y * p.z;
                szz += p.z * p.z;
            }
            // Begins on the diagonal so the iteration does not start at zero; a start square to
            // the main axis would settle on a lesser one.
            var along = new Vector3(1f, 1f, 1f).normalized;
            // 48 rounds of power iteration; each multiplies by the scatter matrix and
            // renormalises, leaning toward the axis of widest spread.
            for (var i = 0; i < 48; i++)
            {
                var next = new Vector3(
                    (sxx * along.x) + (sxy * along.y) + (sxz * along.z),
                    (sxy * along.x) + (syy * along.y) + (syz * along.z),
                    (sxz * along.x) + (syz * along.y) + (szz * along.z));
                // All points on the centre give a zero matrix; the last direction is kept rather
                // than normalising zero.
                if (next.sqrMagnitude < 1e-30f)
                    break;
                along = next.normalized;
            }
            return along;
        }

        /// <summary>
        /// The gauntlet's parts ending "_LOD1"/"_LOD2" in the model Lods
        /// names, each dressed on a copy of the hand and set with the worn
        /// parts as a LODGroup on the skin. Returns the level count.
        /// </summary>
        private int Levels(Transform skin, SkinnedMeshRenderer host, List<SkinnedMeshRenderer> made, Legend legend,
            Bounds wide, Color ember)
        {
            // A LODGroup already on the skin means levels were built before, so one is not added
            // twice.
            if (string.IsNullOrEmpty(Lods) || made.Count == 0 || skin.GetComponent<LODGroup>() != null)
                return 1;
            var model = SupporterLegendaries.ModelOf(legend.ModelBundle, Lods);
            var parts = model != null
                ? model.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                : new SkinnedMeshRenderer[0];
            // Level 0 holds the worn parts just made; levels 1 and 2 fill from the parts' name
            // suffixes.
            var cuts = new List<Renderer>[] { new List<Renderer>(made.ToArray()), new List<Renderer>(), new List<Renderer>() };
            foreach (var part in parts)
            {
                int cut = part.gameObject.name.EndsWith("_LOD1", StringComparison.Ordinal) ? 1
                    : part.gameObject.name.EndsWith("_LOD2", StringComparison.Ordinal) ? 2 : 0;
                if (cut == 0)
                    continue;
                var copy = Object.Instantiate(host.gameObject, host.transform.parent, false)
                    .GetComponent<SkinnedMeshRenderer>();
                if (copy == null)
                    continue;
                copy.gameObject.name = part.gameObject.name;
                copy.sharedMesh = Fitted(part.sharedMesh, Fit);
                copy.sharedMaterials = Glowing(part.sharedMaterials, ember);
                copy.localBounds = wide;
                copy.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                copy.receiveShadows = false;
                cuts[cut].Add(copy);
            }

            // No LOD1 part: the gauntlets keep one level.
            if (cuts[1].Count == 0)
            {
                Plugin.Log.LogWarning(
                    "Supporter legendaries: " + legend.Prefab + " names " + Lods +
                    " for its levels of detail but it holds none, so the gauntlets keep one level.");
                return 1;
            }

            // A LOD2 part with no LOD1 part never gets here, since an empty level 1 returns above.
            var count = cuts[2].Count > 0 ? 3 : 2;
            var lods = new LOD[count];
            for (var l = 0; l < count; l++)
                lods[l] = new LOD(LodHeights[l], cuts[l].ToArray());
            var group = skin.gameObject.AddComponent<LODGroup>();
            group.SetLODs(lods);
            group.RecalculateBounds();
            return count;
        }

        /// <summary>
        /// The skin's materials cloned for the worn hands, with emission
        /// switched on in the given colour where the material takes one.
        /// </summary>
        private static Material[] Glowing(Material[] from, Color ember)
        {
            var palm = new Material[from.Length];
            for (var m = 0; m < from.Length; m++)
            {
                // An empty slot stays null in the copy, so slot positions line up with the mesh's
                // submeshes.
                if (from[m] == null) continue;
                var make = new Material(from[m]);
                make.name = from[m].name + "_Worn";
                if (make.HasProperty("_EmissionColor"))
                {
                    make.EnableKeyword("_EMISSION");
                    make.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                    // Emission runs at three times the glow colour so it shows as a bright glow.
                    make.SetColor("_EmissionColor", ember * 3f);
                }
                palm[m] = make;
            }
            return palm;
        }
    }
}
