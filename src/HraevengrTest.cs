/*
 * Console helpers that each return lines of localized text to show. When Hraevengr is on, Spawn
 * hands over to Hraevengr.Summon. Otherwise it places the bare model 7 units in front of the
 * player, keeps it in _shown so a repeat replaces it, and reports the skinned meshes, triangle
 * total, largest bone count and any renderer on Unity's error shader. Clear removes that statue,
 * then networked Hraevengr characters within reach, then his kit through HraevengrPowers.Dismiss,
 * and reports what went.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Raises Hraevengr in front of the adventurer for testing, and takes him down again.
    /// </summary>
    internal static class HraevengrTest
    {
        private const string PrefabName = "MP_Hraevengr";

        // How far from the adventurer a clear reaches.
        private const float ClearReach = 200f;

        /// <summary>
        /// Only the statue made by Spawn is kept here; the summon path never sets it.
        /// </summary>
        private static GameObject _shown;

        /// <summary>
        /// Raises Hraevengr in front of the adventurer: the full summon when it is on, otherwise the bare statue
        /// with a report on its model.
        /// </summary>
        internal static System.Collections.Generic.List<string> Spawn()
        {
            System.Collections.Generic.List<string> output = new System.Collections.Generic.List<string>();

            // The summon's lines are returned as they are, and none of the checks below run.
            if (Hraevengr.On)
            {
                return Hraevengr.Summon();
            }

            GameObject model = Hraevengr.Model();
            if (model == null)
            {
                output.Add(Loc.T("hraevengr_cmd_nobundle"));
                return output;
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                output.Add(Loc.T("hraevengr_cmd_nobody"));
                return output;
            }

            // Only one statue exists at a time. The replaced line is added before the new statue
            // is placed.
            if (_shown != null)
            {
                UnityEngine.Object.Destroy(_shown);
                _shown = null;
                output.Add(Loc.T("hraevengr_cmd_replaced"));
            }

            // Ahead of the adventurer, facing him.
            Vector3 ahead = player.transform.position + player.transform.forward * 7f;
            try
            {
                _shown = UnityEngine.Object.Instantiate(model, ahead, Quaternion.LookRotation(-player.transform.forward));
                // The instance gets the same body scale as Hraevengr.BodyScale.
                _shown.transform.localScale = Vector3.one * Hraevengr.BodyScale;
            }
            catch (Exception exception)
            {
                // The exception's message is appended to the failure line, and no statue is kept.
                output.Add(Loc.T("hraevengr_cmd_norise") + " " + exception.Message);
                return output;
            }

            if (_shown == null)
            {
                output.Add(Loc.T("hraevengr_cmd_norise"));
                return output;
            }

            int skinned = 0;
            int triangles = 0;
            int bones = 0;
            foreach (SkinnedMeshRenderer part in _shown.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                skinned++;

                // Keeps the mesh updating even when its bounds leave the camera.
                part.updateWhenOffscreen = true;
                if (part.sharedMesh != null)
                {
                    // The triangle array holds three indices per triangle. Example: 3000 indices
                    // count as 1000 triangles.
                    triangles += part.sharedMesh.triangles.Length / 3;
                }

                // Keeps the largest bone count of any single renderer, not the sum. Example:
                // renderers with 40 and 65 bones report 65.
                if (part.bones != null && part.bones.Length > bones)
                {
                    bones = part.bones.Length;
                }

                // A renderer drawn with Unity's error shader gets its own line naming its
                // GameObject.
                if (part.sharedMaterial != null && part.sharedMaterial.shader != null
                    && part.sharedMaterial.shader.name == "Hidden/InternalErrorShader")
                {
                    output.Add(Loc.T("hraevengr_cmd_shader", part.gameObject.name));
                }
            }

            output.Add(Loc.T("hraevengr_cmd_model", skinned, triangles, bones));
            return output;
        }

        /// <summary>Takes him down: this test's statue, and any Hraevengr and his kit within reach.</summary>
        internal static System.Collections.Generic.List<string> Clear()
        {
            System.Collections.Generic.List<string> output = new System.Collections.Generic.List<string>();

            // The statue is removed even when there is no player or scene.
            if (_shown != null)
            {
                UnityEngine.Object.Destroy(_shown);
                _shown = null;
                output.Add(Loc.T("hraevengr_cmd_statue"));
            }

            Player player = Player.m_localPlayer;
            // Without a player or network scene, only the statue can be cleared. "None" is
            // reported only if that did not happen either.
            if (player == null || ZNetScene.instance == null)
            {
                if (output.Count == 0)
                {
                    output.Add(Loc.T("hraevengr_cmd_none"));
                }
                return output;
            }

            Vector3 nearby = player.transform.position;
            int cleared = 0;
            // Copied first, so that destroying characters during the loop does not change the
            // collection being walked.
            foreach (Character character in new List<Character>(Character.GetAllCharacters()))
            {
                if (character == null || !Hraevengr.Is(character))
                {
                    continue;
                }
                // Reach is a straight-line distance from the player's position, in three
                // dimensions.
                if (Vector3.Distance(character.transform.position, nearby) > ClearReach)
                {
                    continue;
                }

                ZNetView view = character.GetComponent<ZNetView>();
                // Characters without a valid network view are skipped and not counted.
                if (view == null || !view.IsValid())
                {
                    continue;
                }

                // Ownership is claimed first, so the destroy is issued by the owner.
                if (!view.IsOwner())
                {
                    view.ClaimOwnership();
                }

                ZNetScene.instance.Destroy(character.gameObject);
                cleared++;
            }

            // And his kit.
            int dismissed = HraevengrPowers.Dismiss(nearby, ClearReach, true);

            // "None" appears only when nothing at all went, the statue included. If only the
            // statue went, its line stands alone.
            if (cleared == 0 && dismissed == 0 && output.Count == 0)
            {
                output.Add(Loc.T("hraevengr_cmd_none"));
            }
            else if (cleared > 0 || dismissed > 0)
            {
                output.Add(Loc.T("hraevengr_cmd_cleared", cleared, dismissed));
            }

            return output;
        }
    }
}
