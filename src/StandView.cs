using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>Item stands hold trophies, food and crafted items, but the game only draws some of
    /// them. Everything else comes out as nothing, which reads as the item disappearing. So for
    /// the rest we return a shrunken copy of the item's own model.</summary>
    [HarmonyPatch]
    internal static class StandView
    {
        /// <summary>
        /// Created lazily on first use and kept across scene loads, so every copy ever made stays
        /// parented here for the rest of the session.
        /// </summary>
        private static Transform _holder;
        /// <summary>
        /// Only the first failure is logged; later failures are remembered in Failed but stay
        /// quiet, so one bad item list cannot flood the log.
        /// </summary>
        private static bool _told;

        /// <summary>Most a copy is allowed to measure itself, loaf of bread included, so it sits
        /// small on whatever it is.</summary>
        private const float Most = 0.7f;

        /// <summary>Every item gets its own copy, so they live under one holder that never
        /// dies — deactivated, so nothing of them shows except on a stand, which asks for the
        /// copy when it wants to draw one.</summary>
        private static Transform Holder()
        {
            // Unity's overloaded null check also catches a holder that was destroyed, in which
            // case a fresh one is built.
            if (_holder == null)
            {
                GameObject holder = new GameObject("MP_StandViews");
                // Deactivated before anything is parented under it, so no copy ever runs Awake or
                // shows up in the world by itself.
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
                _holder = holder.transform;
            }
            return _holder;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemStand), nameof(ItemStand.GetAttachPrefab))]
        private static void ShowAnything(GameObject item, ref GameObject __result)
        {
            // A non-null result means the game already draws this item, so it is left alone. Items
            // that failed once are never tried again.
            if (__result != null || item == null || !Shelter.StandsOn || Failed.Contains(item.name))
            {
                return;
            }
            try
            {
                __result = ViewOf(item);
            }
            catch (Exception ex)
            {
                // The item is marked failed before logging, so the same broken item never throws
                // on every later stand refresh.
                Failed.Add(item.name);
                if (!_told)
                {
                    _told = true;
                    Plugin.Log.LogWarning("Item stands could not draw " + item.name
                        + ", so it stays out of sight like the game does. " + ex.Message);
                }
            }
        }

        /// <summary>The copy to show of an item, made the first time it is asked for. The copy
        /// keeps the look and drops what would make it a working item instead — light,
        /// particles, sound, networking, physics and colliders.</summary>
        internal static GameObject ViewOf(GameObject item)
        {
            // A cached copy that Unity has since destroyed counts as missing and is made again.
            if (Made.TryGetValue(item.name, out GameObject made) && made != null)
            {
                return made;
            }
            // Instantiated under the inactive holder, so the stripped components never get to wake
            // up while being removed.
            GameObject copy = UnityEngine.Object.Instantiate(item, Holder(), false);
            copy.name = "MP_StandView_" + item.name;
            foreach (Type type in Strip)
            {
                Component[] parts = copy.GetComponentsInChildren(type, true);
                foreach (Component part in parts)
                {
                    if (part != null)
                    {
                        // DestroyImmediate rather than Destroy, so components are gone before the
                        // renderer check and the measurement below, which run in this same call.
                        UnityEngine.Object.DestroyImmediate(part);
                    }
                }
            }
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;
            // An item with no renderer left would draw nothing anyway; it is dropped and marked
            // failed so it is never copied again.
            if (copy.GetComponentInChildren<Renderer>(true) == null)
            {
                UnityEngine.Object.DestroyImmediate(copy);
                Failed.Add(item.name);
                return null;
            }
            Fit(copy);
            // Cached only after a successful fit, so a copy that is returned always has its final
            // scale.
            Made[item.name] = copy;
            return copy;
        }

        /// <summary>Shrinks a copy until its widest measurement fits `Most`. Measured through
        /// the copy's own meshes, so each item shrinks to what it really is.</summary>
        private static void Fit(GameObject copy)
        {
            // Mesh bounds are gathered in the copy's own frame, which leaves out wherever the copy
            // happens to sit and how it is turned.
            Matrix4x4 toCopy = copy.transform.worldToLocalMatrix;
            Bounds all = default;
            bool any = false;
            foreach (MeshFilter filter in copy.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh != null)
                {
                    Grow(ref all, ref any, toCopy * filter.transform.localToWorldMatrix, filter.sharedMesh.bounds);
                }
            }
            foreach (SkinnedMeshRenderer skinned in copy.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (skinned.sharedMesh != null)
                {
                    Grow(ref all, ref any, toCopy * skinned.transform.localToWorldMatrix, skinned.sharedMesh.bounds);
                }
            }
            if (!any)
            {
                return;
            }
            // Only scale.x is used, which assumes the copy's scale is uniform. For example, a 2.0
            // widest side at scale 1 with Most 0.7 gives a factor of 0.35.
            float measured = Mathf.Max(all.size.x, Mathf.Max(all.size.y, all.size.z)) * copy.transform.localScale.x;
            // Items that are already small are never enlarged; the copy only ever shrinks.
            if (measured > Most)
            {
                copy.transform.localScale *= Most / measured;
            }
        }

        /// <summary>Fits a mesh's bounds in, moved into the copy's own frame. All eight corners
        /// are taken, since a rotated box's extremes can be any of them.</summary>
        private static void Grow(ref Bounds all, ref bool any, Matrix4x4 into, Bounds box)
        {
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 point = box.center + Vector3.Scale(box.extents,
                    new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                Vector3 p = into.MultiplyPoint3x4(point);
                // The first corner seeds the box. Starting from default bounds would pull the
                // origin in and make every item look bigger than it is.
                if (!any)
                {
                    all = new Bounds(p, Vector3.zero);
                    any = true;
                }
                else
                {
                    all.Encapsulate(p);
                }
            }
        }

        /// <summary>
        /// Keyed by prefab name with ordinal comparison, so two prefabs that share a name share one
        /// copy and one failed mark.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Made = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        private static readonly HashSet<string> Failed = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>What a prefab carries that would make it a working object rather than a
        /// picture of itself: light, particle effects, sound, networking, physics and colliders.</summary>
        private static readonly Type[] Strip = new Type[]
        {
            typeof(ParticleSystemRenderer), typeof(ParticleSystem), typeof(Light), typeof(ZSyncTransform),
            typeof(Floating), typeof(ItemDrop), typeof(ZNetView), typeof(Rigidbody), typeof(Collider),
            typeof(TimedDestruction), typeof(Aoe), typeof(AudioSource),
        };
    }
}
