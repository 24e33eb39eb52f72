/*
 * Builds lightweight copies of vanilla prefab visuals under our own objects. Copy walks the mesh
 * renderers under a prefab or one of its children and recreates each as a bare MeshFilter and
 * MeshRenderer under a new holder, keeping its pose relative to the source root. Measure computes
 * the bounds of every mesh's corners in a chosen space. Place and Ground use Measure to scale,
 * centre or rest a copy. Hide turns renderers off, and Solid adds a child that carries a box
 * collider.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    // Vanilla models, in our own objects: only the meshes and materials are copied, never the
    // prefab's components.
    internal static class VanillaParts
    {
        internal static GameObject Copy(string prefab, string part, Transform parent, Vector3 at, Quaternion turn, Vector3 scale)
        {
            GameObject source = PrefabManager.Instance.GetPrefab(prefab);
            // An empty part copies the whole prefab; otherwise Find looks up the child by name or
            // path.
            Transform root = source == null ? null : string.IsNullOrEmpty(part) ? source.transform : source.transform.Find(part);
            if (root == null || parent == null) return null;
            GameObject holder = new GameObject("MP_Part_" + prefab);
            holder.layer = parent.gameObject.layer;
            holder.transform.SetParent(parent, false);
            holder.transform.localPosition = at;
            holder.transform.localRotation = turn;
            holder.transform.localScale = scale;
            int count = 0;
            foreach (MeshRenderer r in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                MeshFilter f = r.GetComponent<MeshFilter>();
                // Skips renderers with no mesh, renderers that are disabled, and renderers in a
                // branch that is inactive anywhere between them and the root.
                if (f == null || f.sharedMesh == null || !r.enabled || !Active(r.transform, root)) continue;
                // Maps the renderer's space into the root's, so the holder takes the root's place;
                // for example, a child one unit above the root ends up at localPosition (0, 1, 0)
                // under the holder.
                Matrix4x4 to = root.worldToLocalMatrix * r.transform.localToWorldMatrix;
                GameObject piece = new GameObject(r.name) { layer = holder.layer };
                piece.transform.SetParent(holder.transform, false);
                piece.transform.localPosition = to.GetColumn(3);
                piece.transform.localRotation = to.rotation;
                // lossyScale keeps only axis scale, so any shear in the source hierarchy is lost.
                piece.transform.localScale = to.lossyScale;
                piece.AddComponent<MeshFilter>().sharedMesh = f.sharedMesh;
                MeshRenderer out2 = piece.AddComponent<MeshRenderer>();
                out2.sharedMaterials = r.sharedMaterials;
                out2.shadowCastingMode = r.shadowCastingMode;
                count++;
            }
            if (count == 0)
            {
                // A holder with nothing visible is removed at once, and callers get null.
                Object.DestroyImmediate(holder);
                return null;
            }
            return holder;
        }

        // Measures the copy, scales it to the size asked for, and puts the middle where asked.
        internal static GameObject Place(string prefab, string part, Transform parent, Vector3 centre, Vector3 size)
        {
            // Copied at identity, so the first measurement gives the raw size.
            GameObject piece = Copy(prefab, part, parent, Vector3.zero, Quaternion.identity, Vector3.one);
            if (piece == null || !Measure(piece, parent, out Bounds first)) return piece;
            // Scales each axis on its own: raw bounds of 2×1×0.5 with a target of 1×1×1 give a
            // scale of (0.5, 1, 2), and the 0.001 floor avoids dividing by zero on a flat axis.
            piece.transform.localScale = new Vector3(size.x / Mathf.Max(0.001f, first.size.x), size.y / Mathf.Max(0.001f, first.size.y), size.z / Mathf.Max(0.001f, first.size.z));
            // Measures again after scaling, then shifts the copy so the centre of its bounds lands
            // on the requested centre.
            if (Measure(piece, parent, out Bounds then)) piece.transform.localPosition += centre - then.center;
            return piece;
        }

        internal static void Ground(GameObject holder, Transform space, float floor)
        {
            if (holder == null) return;
            // Moves the holder so its lowest corner meets the floor: with min.y at -0.3 and a
            // floor of 0, it moves up by 0.3.
            if (Measure(holder, space, out Bounds box)) holder.transform.localPosition += new Vector3(0, floor - box.min.y, 0);
        }

        internal static bool Measure(GameObject holder, Transform space, out Bounds box)
        {
            // With no meshes the box stays zero and the method returns false.
            box = new Bounds(Vector3.zero, Vector3.zero);
            bool first = false;
            foreach (MeshFilter f in holder.GetComponentsInChildren<MeshFilter>(true))
            {
                if (f.sharedMesh == null) continue;
                Bounds b = f.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i pick minus or plus on x, y and z; for example, i = 5
                    // (101) gives the corner at +x, -y, +z.
                    Vector3 corner = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    // The box is axis-aligned in the chosen space, so a rotated mesh gives a box
                    // larger than the mesh itself.
                    Vector3 local = space.InverseTransformPoint(f.transform.TransformPoint(corner));
                    if (!first)
                    {
                        // The first corner starts the box, so the origin of the space is not
                        // pulled into it.
                        box = new Bounds(local, Vector3.zero);
                        first = true;
                    }
                    else box.Encapsulate(local);
                }
            }
            return first;
        }

        // Hides every renderer under the named child.
        internal static void Hide(Transform root, string child)
        {
            Transform target = root != null ? root.Find(child) : null;
            if (target == null) return;
            // Renderers are collected into a list first and then switched off one by one.
            foreach (Renderer r in new List<Renderer>(target.GetComponentsInChildren<Renderer>(true))) r.enabled = false;
        }

        internal static BoxCollider Solid(Transform parent, string name, Vector3 centre, Vector3 size, int layer)
        {
            GameObject box = new GameObject(name) { layer = layer };
            box.transform.SetParent(parent, false);
            BoxCollider collider = box.AddComponent<BoxCollider>();
            collider.center = centre;
            collider.size = size;
            return collider;
        }

        private static bool Active(Transform part, Transform root)
        {
            for (Transform t = part; t != null; t = t.parent)
            {
                // activeSelf is checked before the root test, so an inactive root also returns
                // false; a part that never reaches the root counts as active.
                if (!t.gameObject.activeSelf) return false;
                if (t == root) return true;
            }
            return true;
        }
    }
}
