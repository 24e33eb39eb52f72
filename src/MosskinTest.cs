/*
 * Test commands that put the Mosskin prefab in front of the local player and remove it again. When
 * Mosskin is on, Spawn hands off to the real summon. Otherwise it opens the bundle, loads the
 * prefab, raises it 9 units ahead of the player, and reports what it found: bundle contents, size,
 * skinned parts, triangles, bones, the animator and any broken shaders. A single copy is tracked
 * in _shown, which is replaced by each new Spawn and removed by Clear.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    // Put him in front of you, then get rid of him.
    internal static class MosskinTest
    {
        /// <summary>
        /// The same bundle MosskinMusic loads its clips from.
        /// </summary>
        const string BundleName = "cysara_mosskin.bundle";
        const string PrefabName = "MP_Mosskin";

        /// <summary>
        /// The test copy Spawn made, if any. A Mosskin made through Summon is never kept here.
        /// </summary>
        static GameObject _shown;

        internal static List<string> Spawn()
        {
            var output = new List<string>();

            // With Mosskin on, the real summon is used instead.
            if (Mosskin.On)
            {
                // Summon's lines are returned as they are, and _shown is left alone.
                return Mosskin.Summon();
            }

            AssetBundle bundle = Bundles.Open(BundleName);
            if (bundle == null)
            {
                output.Add("The Mosskin bundle did not open. The log says which way it failed.");
                return output;
            }

            string[] names = bundle.GetAllAssetNames();
            // Every asset name is listed, so a missing prefab can be checked against what the
            // bundle really holds.
            output.Add("Bundle opened, " + names.Length + " assets: " + string.Join(", ", names));

            GameObject prefab = Bundles.Prefab(BundleName, PrefabName);
            if (prefab == null)
            {
                output.Add("The bundle opened but " + PrefabName + " was not in it.");
                return output;
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                output.Add("Loaded the prefab, but there is no player to put it beside.");
                return output;
            }

            if (_shown != null)
            {
                UnityEngine.Object.Destroy(_shown);
                _shown = null;
                output.Add("Cleared the one that was already standing there.");
            }

            // Nine units along the player's facing, turned by LookRotation(-forward) to face back
            // toward the player.
            Vector3 at = player.transform.position + player.transform.forward * 9f;
            try
            {
                // Through the one place he is placed.
                _shown = BossOrigin.Raise(prefab, at, Quaternion.LookRotation(-player.transform.forward));
            }
            catch (Exception e)
            {
                output.Add("Instantiating it threw: " + e.Message);
                return output;
            }

            if (_shown == null)
            {
                output.Add("Instantiating it gave nothing back.");
                return output;
            }

            int renderers = 0;
            int triangles = 0;
            int boneMost = 0;
            foreach (SkinnedMeshRenderer r in _shown.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                renderers++;
                if (r.sharedMesh != null)
                {
                    // The triangle array holds three indices per triangle: 3000 entries count as
                    // 1000 triangles.
                    triangles += r.sharedMesh.triangles.Length / 3;
                }
                // The largest bone count on any single renderer, not a total.
                if (r.bones != null && r.bones.Length > boneMost)
                {
                    boneMost = r.bones.Length;
                }
                // Unity draws with this error shader when a material's shader cannot be used.
                if (r.sharedMaterial != null && r.sharedMaterial.shader != null && r.sharedMaterial.shader.name == "Hidden/InternalErrorShader")
                {
                    output.Add("Warning: " + r.gameObject.name + " has a broken shader, so it will draw magenta.");
                }
            }

            Animator animator = _shown.GetComponentInChildren<Animator>(true);

            output.Add("It stands " + Mathf.RoundToInt(Height(_shown)) + " m tall, " + renderers + " skinned parts, " + triangles + " triangles, " + boneMost + " bones, animator " + (animator != null ? "present" : "missing") + ".");
            output.Add("It is scenery only: no health, no mind of its own, nothing to fight yet.");
            return output;
        }

        static float Height(GameObject go)
        {
            // The starting bounds are replaced by the first renderer's bounds, so the object's
            // pivot does not stretch the height. Renderers spanning y 0 to 4.6 give 4.6, reported
            // as 5.
            Bounds bounds = new Bounds(go.transform.position, Vector3.zero);
            bool any = false;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (!any)
                {
                    bounds = r.bounds;
                    any = true;
                }
                else
                {
                    bounds.Encapsulate(r.bounds);
                }
            }
            // An object with no renderers reports a height of 0.
            return any ? bounds.size.y : 0f;
        }

        internal static List<string> Clear()
        {
            var output = new List<string>();
            // Only the copy Spawn recorded can be cleared here.
            if (_shown == null)
            {
                output.Add("There is no test Mosskin standing about.");
                return output;
            }

            UnityEngine.Object.Destroy(_shown);
            _shown = null;
            output.Add("Cleared it.");
            return output;
        }
    }
}
