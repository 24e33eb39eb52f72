/*
 * Copies a prefab's visible meshes under a holder, then measures that copy and shrinks it to fit a
 * box. CopyLooks gathers LOD data first, then recreates each kept mesh renderer as a new child of
 * the holder, with its pose and scale taken relative to the prefab root. Measure returns the
 * combined mesh bounds in a transform's own space, and Fit uses those bounds to scale a look down
 * and move it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace CysaRa.Content
{
    // Copies only the visible meshes of a prefab onto a holder, placed relative to the prefab,
    // skipping lower LOD levels, filtered parts and anything past the reach.
    internal static class VehicleLooks
    {
        // Meshes farther out horizontally than reach are dropped.
        internal static int CopyLooks(GameObject prefab, Transform holder, float reach, Func<Transform, bool> skipPart = null)
        {
            if (prefab == null || holder == null) return 0;
            var hidden = new HashSet<Renderer>();
            var first = new HashSet<Renderer>();
            foreach (LODGroup lod in prefab.GetComponentsInChildren<LODGroup>())
            {
                LOD[] lods = lod.GetLODs();
                if (lods.Length > 0)
                    foreach (Renderer r in lods[0].renderers)
                        if (r != null) first.Add(r);
                for (int k = 1; k < lods.Length; k++)
                    foreach (Renderer r in lods[k].renderers)
                        if (r != null) hidden.Add(r);
            }
            Transform space = prefab.transform;
            int n = 0;
            foreach (MeshRenderer mr in prefab.GetComponentsInChildren<MeshRenderer>())
            {
                // A renderer in both LOD 0 and a lower level is kept, as is any renderer outside
                // every LODGroup.
                if (mr == null || (hidden.Contains(mr) && !first.Contains(mr))) continue;
                if (skipPart != null && skipPart(mr.transform)) continue;
                MeshFilter mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                Vector3 where = space.InverseTransformPoint(mr.transform.position);
                // Only x and z count, so height never drops a part; a local point (3, 10, 4) lies
                // 5 out.
                if (new Vector2(where.x, where.z).magnitude > reach) continue;
                GameObject look = new GameObject("look") { layer = holder.gameObject.layer };
                look.transform.SetParent(holder, false);
                look.transform.localPosition = where;
                // Rotation and position are taken relative to the prefab root, so the holder's own
                // pose replaces the root's.
                look.transform.localRotation = Quaternion.Inverse(space.rotation) * mr.transform.rotation;
                Vector3 lossy = mr.transform.lossyScale, baseLossy = space.lossyScale;
                // Each axis divides by the root's lossy scale, which leaves the part's size
                // relative to the root.
                look.transform.localScale = new Vector3(Divide(lossy.x, baseLossy.x), Divide(lossy.y, baseLossy.y), Divide(lossy.z, baseLossy.z));
                look.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                look.AddComponent<MeshRenderer>().sharedMaterials = mr.sharedMaterials;
                n++;
            }
            return n;
        }

        // Bounds of every mesh under the holder, measured in the holder's own space.
        internal static Bounds Measure(Transform holder)
        {
            bool any = false;
            // With no meshes under the holder, this zero box at the origin is returned.
            Bounds box = new Bounds(Vector3.zero, Vector3.zero);
            Matrix4x4 inv = holder.worldToLocalMatrix;
            foreach (MeshFilter f in holder.GetComponentsInChildren<MeshFilter>(true))
            {
                if (f.sharedMesh == null) continue;
                Bounds b = f.sharedMesh.bounds;
                // This maps mesh-local points into holder space. All eight corners are transformed
                // because rotation can make any of them the extreme.
                Matrix4x4 viaWorld = inv * f.transform.localToWorldMatrix;
                Vector3 lo = b.min, hi = b.max;
                for (int c = 0; c < 8; c++)
                {
                    Vector3 corner = new Vector3((c & 1) == 0 ? lo.x : hi.x, (c & 2) == 0 ? lo.y : hi.y, (c & 4) == 0 ? lo.z : hi.z);
                    Vector3 p = viaWorld.MultiplyPoint3x4(corner);
                    if (!any) { box = new Bounds(p, Vector3.zero); any = true; }
                    else box.Encapsulate(p);
                }
            }
            return box;
        }

        // Shrinks a look so it fits inside the room, without ever growing, and centres it on its base.
        internal static float Fit(Transform look, Vector3 room)
        {
            Bounds b = Measure(look);
            Vector3 size = b.size;
            float fit = 1f;
            // Axes under 0.01 are ignored, and starting at 1 means the look never grows; a size of
            // (4, 1, 2) in a room of (2, 2, 2) gives 0.5.
            if (size.x > 0.01f) fit = Mathf.Min(fit, room.x / size.x);
            if (size.y > 0.01f) fit = Mathf.Min(fit, room.y / size.y);
            if (size.z > 0.01f) fit = Mathf.Min(fit, room.z / size.z);
            look.localScale = look.localScale * fit;
            Vector3 middle = b.center * fit;
            // The offsets apply only the fit factor to the bounds, with no rotation, so x and z
            // centre on the old position and the bottom sits at its height.
            look.localPosition = new Vector3(look.localPosition.x - middle.x, look.localPosition.y - b.min.y * fit, look.localPosition.z - middle.z);
            return fit;
        }

        /// <summary>
        /// A near-zero divisor returns the numerator unchanged.
        /// </summary>
        private static float Divide(float a, float b) { return Mathf.Abs(b) < 0.0001f ? a : a / b; }
    }
}
