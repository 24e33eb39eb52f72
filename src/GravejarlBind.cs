// Binds a boss's own skinned body onto the bones of the creature it is built on, so it moves with that creature's animations.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The Gravejarl's binding, shared by the other bosses built the same way (Bokr, Thogn,
    /// Hraevengr, Ulfarr, Vordr, the Red One, Audulfr): each pair in the joint map names a bone of
    /// the creature first and the body's own bone second. Every skinned mesh of the body is pointed
    /// at the creature's bones for the mapped joints. Retarget gives an unmapped bone the nearest
    /// mapped bone above it; RetargetCarryingWeights keeps the unmapped bones as they are, carried
    /// under that creature bone, so the weights painted on them still count.
    /// </summary>
    internal static class GravejarlBind
    {
        /// <summary>The body is made at the creature's own size and place.</summary>
        internal static float FitScale => 1f;
        internal static Vector3 FitShift => Vector3.zero;

        internal static bool Retarget(GameObject creature, GameObject ours, string[,] joints, out string why)
        {
            return Bind(creature, ours, joints, false, null, out why);
        }

        /// <summary>As Retarget, then lets the drape settle the body's cloth on the bound body.</summary>
        internal static bool Retarget(GameObject creature, GameObject ours, string[,] joints, Action<GameObject> drape, out string why)
        {
            return Bind(creature, ours, joints, false, drape, out why);
        }

        internal static bool RetargetCarryingWeights(GameObject creature, GameObject ours, string[,] joints, out string why)
        {
            return Bind(creature, ours, joints, true, null, out why);
        }

        private static bool Bind(GameObject creature, GameObject ours, string[,] joints, bool carry, Action<GameObject> drape, out string why)
        {
            if (creature == null || ours == null || joints == null)
            {
                why = "nothing to bind";
                return false;
            }

            // The creature's bones, searched outside our own body.
            var theirs = new Dictionary<string, Transform>(StringComparer.Ordinal);
            var mine = new Dictionary<string, Transform>(StringComparer.Ordinal);
            Collect(creature.transform, ours.transform, theirs);
            Collect(ours.transform, null, mine);

            // Our bone name -> the creature's bone it follows.
            var map = new Dictionary<Transform, Transform>();
            int asked = joints.GetLength(0);
            var missing = new List<string>();
            for (int i = 0; i < asked; i++)
            {
                string creatureBone = joints[i, 0];
                string ourBone = joints[i, 1];
                if (!theirs.TryGetValue(creatureBone, out Transform target) || !mine.TryGetValue(ourBone, out Transform own))
                {
                    missing.Add(creatureBone);
                    continue;
                }
                map[own] = target;
            }
            if (map.Count == 0)
            {
                why = "none of the " + asked + " joints were found on " + creature.name;
                return false;
            }
            if (map.Count * 2 < asked)
            {
                why = "only " + map.Count + " of " + asked + " joints were found (missing " + string.Join(", ", missing) + ")";
                return false;
            }

            SkinnedMeshRenderer[] skins = ours.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            if (skins.Length == 0)
            {
                why = ours.name + " has no skinned mesh";
                return false;
            }

            int carried = 0;
            var carriedDone = new HashSet<Transform>();
            foreach (SkinnedMeshRenderer skin in skins)
            {
                Transform[] bones = skin.bones;
                var bound = new Transform[bones.Length];
                for (int b = 0; b < bones.Length; b++)
                {
                    Transform bone = bones[b];
                    if (bone == null) continue;
                    if (map.TryGetValue(bone, out Transform target))
                    {
                        bound[b] = target;
                        continue;
                    }
                    Transform above = MappedAbove(bone, map, out Transform ownAbove);
                    if (above == null)
                    {
                        bound[b] = bone;
                        continue;
                    }
                    if (carry)
                    {
                        // The unmapped bone keeps its own place under its mapped parent, carried by the
                        // creature's bone now, so its weights still move with the body.
                        if (carriedDone.Add(bone) && bone.parent == ownAbove)
                        {
                            Vector3 at = bone.localPosition;
                            Quaternion turn = bone.localRotation;
                            bone.SetParent(above, false);
                            bone.localPosition = at;
                            bone.localRotation = turn;
                            carried++;
                        }
                        bound[b] = bone;
                    }
                    else
                    {
                        bound[b] = above;
                    }
                }
                skin.bones = bound;
                if (skin.rootBone != null && map.TryGetValue(skin.rootBone, out Transform root)) skin.rootBone = root;
                else if (skin.rootBone != null)
                {
                    Transform rootAbove = MappedAbove(skin.rootBone, map, out _);
                    if (rootAbove != null) skin.rootBone = rootAbove;
                }
                // The body follows bones it does not own, so it must not be culled by its old bounds.
                skin.updateWhenOffscreen = true;
            }

            drape?.Invoke(ours);
            why = map.Count + " of " + asked + " joints bound on " + skins.Length + " mesh(es)"
                + (carry ? ", " + carried + " bone(s) carried" : "")
                + (missing.Count > 0 ? ", missing " + string.Join(", ", missing) : "");
            return true;
        }

        // Every transform under the root by name (the first of each name), leaving out one branch.
        private static void Collect(Transform root, Transform skip, Dictionary<string, Transform> into)
        {
            var stack = new Stack<Transform>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                Transform t = stack.Pop();
                if (t == null || t == skip) continue;
                if (!into.ContainsKey(t.name)) into[t.name] = t;
                for (int i = t.childCount - 1; i >= 0; i--) stack.Push(t.GetChild(i));
            }
        }

        // The creature bone of the nearest mapped bone above this one, and that own bone.
        private static Transform MappedAbove(Transform bone, Dictionary<Transform, Transform> map, out Transform ownAbove)
        {
            for (Transform up = bone.parent; up != null; up = up.parent)
            {
                if (map.TryGetValue(up, out Transform target))
                {
                    ownAbove = up;
                    return target;
                }
            }
            ownAbove = null;
            return null;
        }
    }
}
