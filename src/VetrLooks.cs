/*
 * Supplies shared helpers for the decorative components. One check skips visual work on processes
 * with no graphics, and another tests the squared distance to the local player. Others build
 * unshadowed point lights and copy a prefab's top-detail meshes into bare renderer objects under a
 * new parent. Effects are resolved from ordered name lists and their particles tinted, and one
 * static timestamp lets a single whisper play per six seconds across all VetrWhisper instances.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class VetrLooks
    {
        internal static bool Headless()
        {
            try
            {
                // Any exception from these lookups counts as having graphics, so the effects still
                // run.
                return GUIManager.IsHeadless() || ZNet.instance != null && ZNet.instance.IsDedicated();
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal static bool Near(Vector3 at, float reach)
        {
            Player player = Player.m_localPlayer;
            // Squared distances are compared, so no square root is taken. Without a local player,
            // for example on a server or in the menu, every point counts as far.
            return player != null && (player.transform.position - at).sqrMagnitude <= reach * reach;
        }

        internal static Light AddLight(Transform parent, string name, Vector3 at, Color color, float range, float intensity)
        {
            GameObject source = new GameObject(name);
            source.transform.SetParent(parent, false);
            source.transform.localPosition = at;
            Light light = FxCalm.Calm(source.AddComponent<Light>());
            light.type = LightType.Point;
            light.color = color;
            light.range = range;
            light.intensity = intensity;
            light.shadows = LightShadows.None;
            return light;
        }

        /// <summary>
        /// Returns how many mesh copies were made, or 0 when source or parent is null.
        /// </summary>
        internal static int CopyLook(GameObject source, Transform parent, Vector3 at, float scale)
        {
            if (source == null || parent == null)
            {
                return 0;
            }
            List<Renderer> list = new List<Renderer>();
            LODGroup componentInChildren = source.GetComponentInChildren<LODGroup>(true);
            LOD[] lODs = componentInChildren != null ? componentInChildren.GetLODs() : null;
            // Only the highest-detail LOD is copied, so lower LODs are not duplicated on top of
            // it. Without an LODGroup, every MeshRenderer is taken, inactive ones included.
            if (lODs != null && lODs.Length != 0 && lODs[0].renderers != null)
            {
                list.AddRange(lODs[0].renderers);
            }
            else
            {
                list.AddRange(source.GetComponentsInChildren<MeshRenderer>(true));
            }
            int num = 0;
            Transform transform = source.transform;
            foreach (Renderer item in list)
            {
                MeshRenderer meshRenderer = item as MeshRenderer;
                MeshFilter meshFilter = meshRenderer != null ? meshRenderer.GetComponent<MeshFilter>() : null;
                // Non-mesh renderers, such as skinned ones, and renderers without a filter or mesh
                // are skipped and do not advance the name counter.
                if (!(meshFilter == null) && !(meshFilter.sharedMesh == null))
                {
                    GameObject gameObject = new GameObject("vetr_look_" + num);
                    gameObject.transform.SetParent(parent, false);
                    // The part's position is taken relative to the source root, scaled, then
                    // offset by at. For example, a part 1 unit above the root with scale 2 lands 2
                    // units above at.
                    gameObject.transform.localPosition = at + transform.InverseTransformPoint(meshRenderer.transform.position) * scale;
                    gameObject.transform.localRotation = Quaternion.Inverse(transform.rotation) * meshRenderer.transform.rotation;
                    Vector3 lossyScale = meshRenderer.transform.lossyScale;
                    Vector3 lossyScale2 = transform.lossyScale;
                    // Dividing world scales recovers the part's scale relative to the root, and
                    // the 0.0001 floor prevents division by zero. For example, a part scale of 2
                    // over a root scale of 0.5, with scale 1, gives 4.
                    gameObject.transform.localScale = new Vector3(lossyScale.x / Mathf.Max(0.0001f, lossyScale2.x), lossyScale.y / Mathf.Max(0.0001f, lossyScale2.y), lossyScale.z / Mathf.Max(0.0001f, lossyScale2.z)) * scale;
                    gameObject.AddComponent<MeshFilter>().sharedMesh = meshFilter.sharedMesh;
                    // The copy reuses the source's mesh and material arrays instead of creating
                    // new assets.
                    gameObject.AddComponent<MeshRenderer>().sharedMaterials = meshRenderer.sharedMaterials;
                    gameObject.layer = parent.gameObject.layer;
                    num++;
                }
            }
            return num;
        }

        /// <summary>
        /// Searches depth-first, testing root itself before its children, and returns the first
        /// match in child order or null.
        /// </summary>
        internal static Transform FindDeep(Transform root, string name)
        {
            if (root == null)
            {
                return null;
            }
            if (root.name == name)
            {
                return root;
            }
            for (int i = 0; i < root.childCount; i++)
            {
                Transform transform = FindDeep(root.GetChild(i), name);
                if (transform != null)
                {
                    return transform;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first name, in array order, that BossFx.Find resolves, or null if none
        /// resolves.
        /// </summary>
        internal static GameObject FirstFx(string[] names)
        {
            foreach (string name in names)
            {
                GameObject gameObject = BossFx.Find(name);
                if (gameObject != null)
                {
                    return gameObject;
                }
            }
            return null;
        }

        internal static void Tint(GameObject made, Color color)
        {
            if (made == null)
            {
                return;
            }
            foreach (ParticleSystem componentsInChild in made.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = componentsInChild.main;
                Color color2 = main.startColor.color;
                // Only RGB is replaced, and each particle system keeps its own start alpha.
                main.startColor = new Color(color.r, color.g, color.b, color2.a);
            }
        }

        private static float _nextWhisper;

        internal static bool WhisperFree()
        {
            if (Time.time < _nextWhisper)
            {
                return false;
            }
            // A caller that gets true claims the slot, which blocks every other caller for six
            // seconds.
            _nextWhisper = Time.time + 6f;
            return true;
        }

        internal static readonly string[] Whispers = new string[3] { "sfx_ghost_idle", "sfx_wraith_idle", "sfx_ghost_alert" };

        internal static readonly string[] Bubbles = new string[2] { "fx_tar_bubbles", "vfx_blob_hit" };

        internal static readonly string[] Gurgles = new string[2] { "sfx_blobtar_idle", "sfx_blob_idle" };

        internal static readonly Color Green = new Color(0.45f, 1f, 0.4f, 1f);
    }
}
