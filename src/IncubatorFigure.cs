using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    // The little dragon the pillar's egg becomes: a copy of the grown kind's mesh -
    // the grown prefab's own mesh first, the trophy's as a fallback - scaled down to
    // sit on the pillar. Particle systems, disabled renderers and inactive parts are
    // skipped.
    internal static class IncubatorFigure
    {
        // kind key -> the dragon's own pieces. Memoised for the session, so building a
        // second nest of the same kind doesn't walk the prefab a second time.
        private static readonly Dictionary<string, List<Part>> Made = new Dictionary<string, List<Part>>(StringComparer.Ordinal);

        private sealed class Part
        {
            internal Mesh Mesh;
            internal Material[] Materials;
            internal Matrix4x4 Local;
        }

        // Parents a copy of the grown dragon under `anchor` and sizes it to `wide`, with its
        // feet at the anchor's own level. Returns the root to destroy with whoever owns
        // `anchor`, or null.
        internal static GameObject Build(Transform anchor, WildDragonKind kind, float wide)
        {
            List<Part> parts = PartsOf(kind);
            if (parts == null || parts.Count == 0) return null;

            GameObject root = new GameObject("MP_IncubatorDragon");
            root.transform.SetParent(anchor, false);
            GameObject shape = new GameObject("shape");
            shape.transform.SetParent(root.transform, false);

            List<Renderer> seen = new List<Renderer>();
            Bounds hull = new Bounds();
            bool first = false;
            foreach (Part part in parts)
            {
                GameObject go = new GameObject("part");
                go.transform.SetParent(shape.transform, false);
                go.transform.localPosition = part.Local.GetColumn(3);
                go.transform.localRotation = part.Local.rotation;
                go.transform.localScale = part.Local.lossyScale;
                go.AddComponent<MeshFilter>().sharedMesh = part.Mesh;
                MeshRenderer sketch = go.AddComponent<MeshRenderer>();
                sketch.sharedMaterials = part.Materials;
                seen.Add(sketch);

                // Every corner of the mesh, carried into the dragon's own frame.
                Bounds gear = part.Mesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = new Vector3((i & 1) == 0 ? gear.min.x : gear.max.x, (i & 2) == 0 ? gear.min.y : gear.max.y, (i & 4) == 0 ? gear.min.z : gear.max.z);
                    Vector3 at = part.Local.MultiplyPoint3x4(corner);
                    if (first) hull.Encapsulate(at);
                    else { hull = new Bounds(at, Vector3.zero); first = true; }
                }
            }

            // The wider of its length and breadth is the span sized to fit.
            float span = Mathf.Max(hull.size.x, hull.size.z);
            if (!first || span < 0.001f) { UnityEngine.Object.Destroy(root); return null; }
            float scale = Mathf.Clamp(wide / span, 0.001f, 20f);
            shape.transform.localScale = Vector3.one * scale;
            shape.transform.localPosition = -new Vector3(hull.center.x, hull.min.y, hull.center.z) * scale;

            LODGroup loop = root.AddComponent<LODGroup>();
            loop.SetLODs(new[] { new LOD(0.04f, seen.ToArray()) });
            loop.RecalculateBounds();
            return root;
        }

        // The grown prefab's mesh wins; the trophy's is used only when that yields nothing.
        // Empty when neither gives a mesh.
        private static List<Part> PartsOf(WildDragonKind kind)
        {
            if (Made.TryGetValue(kind.Key, out List<Part> known)) return known;
            List<Part> parts = new List<Part>();
            try
            {
                Collect(PrefabManager.Instance.GetPrefab(kind.Prefab), parts);
                if (parts.Count == 0) Collect(PrefabManager.Instance.GetPrefab(kind.Trophy), parts);
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning("The incubator could not shape a small " + kind.Key + " dragon, so its pillar stays bare. " + error.Message);
                parts.Clear();
            }
            Made[kind.Key] = parts;
            return parts;
        }

        // Every visible piece of the prefab's hierarchy, baked against the prefab's own
        // transform so the copy keeps exactly the dragon's frame.
        private static void Collect(GameObject source, List<Part> parts)
        {
            if (source == null) return;
            HashSet<Renderer> foreignFormations = new HashSet<Renderer>();
            foreach (LODGroup group in source.GetComponentsInChildren<LODGroup>(true))
            {
                LOD[] formations = group.GetLODs();
                // Index 0 is the full-detail mesh; the lower levels are left out.
                for (int i = 1; i < formations.Length; i++)
                    foreach (Renderer sketch in formations[i].renderers)
                        if (sketch != null && Array.IndexOf(formations[0].renderers, sketch) < 0) foreignFormations.Add(sketch);
            }

            Matrix4x4 into = source.transform.worldToLocalMatrix;
            foreach (Renderer sketch in source.GetComponentsInChildren<Renderer>(true))
            {
                if (sketch == null || foreignFormations.Contains(sketch) || !sketch.enabled || sketch.forceRenderingOff) continue;
                if (sketch is ParticleSystemRenderer) continue;
                if (!LitFrom(sketch.transform, source.transform)) continue;
                SkinnedMeshRenderer posed = sketch as SkinnedMeshRenderer;
                if (posed != null)
                {
                    if (posed.sharedMesh == null) continue;
                    Mesh baked = new Mesh();
                    baked.name = "MP_IncubatorDragon_" + posed.sharedMesh.name;
                    posed.BakeMesh(baked);
                    if (baked.vertexCount == 0) { UnityEngine.Object.Destroy(baked); continue; }
                    baked.RecalculateBounds();
                    parts.Add(new Part { Mesh = baked, Materials = posed.sharedMaterials, Local = into * Matrix4x4.TRS(posed.transform.position, posed.transform.rotation, Vector3.one) });
                }
                else if (sketch is MeshRenderer)
                {
                    MeshFilter filter = sketch.GetComponent<MeshFilter>();
                    if (filter == null || filter.sharedMesh == null) continue;
                    parts.Add(new Part { Mesh = filter.sharedMesh, Materials = sketch.sharedMaterials, Local = into * sketch.transform.localToWorldMatrix });
                }
            }
        }

        private static bool LitFrom(Transform at, Transform root)
        {
            while (at != null)
            {
                if (!at.gameObject.activeSelf) return false;
                if (at == root) return true;
                at = at.parent;
            }
            return true;
        }
    }
}
