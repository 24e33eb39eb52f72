/*
 * Turns the skinned cape under the child named by Holder into a Unity Cloth simulation. Hang first
 * gives the cape a material copied from a game cape through Dress. It then reads per-vertex slack
 * from the x component of the mesh's second UV set and writes it to each cloth particle's
 * maxDistance. Walls builds or reuses trigger capsules on the spine and leg bones so the cloth
 * collides with them. The material and the one-time log flag are static, so every creature that
 * calls Hang shares them. Each path returns a short status phrase that the caller appends to its
 * own report.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class AudulfrCloth
    {
        /// <summary>
        /// Child name searched under the creature. AudulfrLook.Hide skips renderers whose name
        /// starts with "MosskinOn_", so this cape stays drawn when the player body's parts are
        /// hidden.
        /// </summary>
        internal const string Holder = "MosskinOn_Cape";

        /// <summary>
        /// Built from the first suitable game cape material and reused by every later call. It
        /// stays null while the cape paint or ObjectDB is unavailable, so a later call tries again.
        /// </summary>
        private static UnityEngine.Material _look;
        /// <summary>
        /// Limits the success log to the first cape that hangs in this process.
        /// </summary>
        private static bool _said;

        /// <summary>
        /// Snaps a point to a 1/200-unit grid and combines the three cells, so vertices that share
        /// a position share a key. For example, (0.1, 0.2, 0.3) gives cells (20, 40, 60).
        /// Multiplication binds tighter than xor, so each product is formed before combining.
        /// Distinct cells can still collide, and then they share one rank entry.
        /// </summary>
        private static long Key(UnityEngine.Vector3 point)
        {
            long x = Mathf.RoundToInt(point.x * 200f);
            long y = Mathf.RoundToInt(point.y * 200f);
            long z = Mathf.RoundToInt(point.z * 200f);
            return x * 73856093L ^ y * 19349663L ^ z * 83492791L;
        }

        /// <summary>
        /// Needs a SkinnedMeshRenderer with a mesh on the holder child. A cape that already has a
        /// Cloth returns before Dress, so repeated calls neither redress nor add a second Cloth.
        /// </summary>
        internal static string Hang(UnityEngine.GameObject creature)
        {
            UnityEngine.Transform holder = creature != null ? creature.transform.Find(Holder) : null;
            UnityEngine.SkinnedMeshRenderer skin = holder != null ? holder.GetComponent<UnityEngine.SkinnedMeshRenderer>() : null;
            if(skin == null || skin.sharedMesh == null)
                return "no cape to hang";

            if(holder.GetComponent<UnityEngine.Cloth>() != null)
                return "the cape already hangs as cloth";

            // Runs outside the try, so the material swap stands even when the cloth setup fails or
            // the UV check sends the cape back to bone skinning.
            string dress = Dress(skin);

            try
            {
                UnityEngine.Mesh raw = skin.sharedMesh;
                UnityEngine.Vector3[] vertex = raw.vertices;
                System.Collections.Generic.List<UnityEngine.Vector2> loose = new();
                // UV channel 1 is the second UV set. Its x value is the slack each vertex may move
                // away from its skinned position.
                raw.GetUVs(1, loose);
                // When the set is absent or its length differs from the vertex count, no Cloth is
                // added and the cape keeps following its bones.
                if(loose.Count != vertex.Length)
                    return dress + ", the cape has no swing map so it rides the spine";

                // Maps each position key to the largest slack found there. The cloth particles
                // below are matched by position, not by index.
                System.Collections.Generic.Dictionary<long, float> rank = new();
                for(int i = 0; i < vertex.Length; i++)
                {
                    long key = Key(vertex[i]);
                    // Split vertices at one spot keep the larger value. For example, slacks of 0
                    // and 0.3 at the same key give that particle 0.3.
                    if(!rank.TryGetValue(key, out float seen) || loose[i].x > seen)
                        rank[key] = loose[i].x;
                }

                UnityEngine.Cloth cloth = holder.gameObject.AddComponent<UnityEngine.Cloth>();
                cloth.stretchingStiffness = 0.92f;
                cloth.bendingStiffness = 0.25f;
                cloth.damping = 0.2f;
                cloth.friction = 0.4f;
                cloth.useGravity = true;
                cloth.worldVelocityScale = 0.6f;
                cloth.worldAccelerationScale = 0.8f;

                UnityEngine.Vector3[] at = cloth.vertices;
                UnityEngine.ClothSkinningCoefficient[] coef = cloth.coefficients;
                int loosened = 0;
                for(int i = 0; i < coef.Length && i < at.Length; i++)
                {
                    // A particle whose key is not in the map, for example because rounding put it
                    // in a neighbouring cell, takes the slack of the nearest mesh vertex through a
                    // linear scan.
                    float mask = rank.TryGetValue(Key(at[i]), out float found) ? found : Nearest(at[i], vertex, loose);
                    // pinned points follow the bone that moves them; the rest swing freely
                    coef[i].maxDistance = Mathf.Max(0f, mask);
                    coef[i].collisionSphereDistance = 0f;
                    // Only feeds the log count. Particles at or below 0.02 are reported as pinned.
                    if(mask > 0.02f) loosened++;
                }
                // The coefficients array is edited as a copy and takes effect only when it is
                // assigned back.
                cloth.coefficients = coef;

                System.Collections.Generic.List<UnityEngine.CapsuleCollider> capsules = Walls(skin);

                // Replaces whatever capsule list the Cloth had with exactly those built here.
                cloth.capsuleColliders = capsules.ToArray();

                if(!_said)
                {
                    _said = true;
                    Plugin.Log.LogInfo("Auðúlfr's cape hangs as cloth: " + loosened + " of " + coef.Length +
                        " points swing, the rest are pinned along the shoulders, " + capsules.Count +
                        " capsules keep it off his legs and back.");
                }
                return dress + ", the cape hangs as cloth with " + capsules.Count + " capsules";
            }
            catch(System.Exception ex)
            {
                Plugin.Log.LogWarning("Auðúlfr's cape could not be made to hang, so it rides his spine and hips. " +
                    "Nothing else is affected. " + ex.Message);
                return dress + ", the cape rides the spine";
            }
        }

        /// <summary>
        /// Picks the first renderer material of the first listed game cape that has a main texture
        /// and no "Chain" in its name. It copies that material, puts the baked cape paint in as
        /// main texture, clears the normal map and sets the tint to white. Nothing is searched when
        /// the paint was never preloaded.
        /// </summary>
        private static string Dress(UnityEngine.SkinnedMeshRenderer skin)
        {
            UnityEngine.Texture2D cloth = AudulfrLook.Painted(AudulfrLook.CapePaint);

            if(_look == null && cloth != null && ObjectDB.instance != null)
            {
                foreach(string armor in VanillaCapes)
                {
                    UnityEngine.GameObject item = ObjectDB.instance.GetItemPrefab(armor);
                    if(item == null) continue;
                    foreach(UnityEngine.SkinnedMeshRenderer candidate in item.GetComponentsInChildren<UnityEngine.SkinnedMeshRenderer>(true))
                    foreach(UnityEngine.Material material in candidate.sharedMaterials)
                        if(_look == null && material != null && material.HasProperty("_MainTex") && material.GetTexture("_MainTex") != null && material.name.IndexOf("Chain", System.StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            // Copying leaves the game item's own material untouched.
                            _look = new UnityEngine.Material(material);
                            _look.name = "MP_AudulfrCape_" + armor;
                            _look.SetTexture("_MainTex", cloth);
                            // Cleared so the source cape's normal map is not applied over the new
                            // paint.
                            if(_look.HasProperty("_BumpMap")) _look.SetTexture("_BumpMap", null);
                            if(_look.HasProperty("_Color")) _look.SetColor("_Color", UnityEngine.Color.white);
                        }
                    // Stops at the first cape prefab that yielded a material, so list order
                    // decides the source.
                    if(_look != null) break;
                }
            }

            if(_look == null)
                return "the cape keeps its own one sided cloth";

            skin.sharedMaterial = _look;
            return "the cape wears the game's own two sided cape cloth";
        }

        private const string ColliderName = "AudulfrOn_ClothCollider";

        /// <summary>
        /// For each Limbs entry whose two bones are both in skin.bones, places a trigger capsule on
        /// the first bone that reaches toward the second. The collider object is named after the
        /// far bone and parented to the near one, so a repeated call finds and resizes it instead
        /// of adding another. New hosts get layer 2 and a kinematic, non-colliding Rigidbody.
        /// </summary>
        private static System.Collections.Generic.List<UnityEngine.CapsuleCollider> Walls(UnityEngine.SkinnedMeshRenderer skin)
        {
            System.Collections.Generic.List<UnityEngine.CapsuleCollider> made = new();
            UnityEngine.Transform part = skin.transform.parent;

            foreach((string near, string far, float around) in Limbs)
            {
                UnityEngine.Transform bone = Bone(skin, near);
                UnityEngine.Transform onward = Bone(skin, far);
                if(bone == null || onward == null) continue;

                UnityEngine.Transform own = bone.Find(ColliderName + far);
                UnityEngine.CapsuleCollider wall = own != null ? own.GetComponent<UnityEngine.CapsuleCollider>() : null;
                if(wall == null)
                {
                    UnityEngine.GameObject host = new GameObject(ColliderName + far) { layer = 2 };
                    host.transform.SetParent(bone, false);
                    UnityEngine.Rigidbody held = host.AddComponent<UnityEngine.Rigidbody>();
                    held.isKinematic = true;
                    held.useGravity = false;
                    held.detectCollisions = false;
                    wall = host.AddComponent<UnityEngine.CapsuleCollider>();
                    wall.isTrigger = true;
                }

                // Vector to the next joint in the near bone's local space. The capsule axis is its
                // largest component. For example, span (0, 0.4, 0.02) gives along = 1 and centre
                // (0, 0.2, 0.01).
                UnityEngine.Vector3 span = bone.InverseTransformPoint(onward.position);
                int along = 0;
                if(Mathf.Abs(span.y) > Mathf.Abs(span[along])) along = 1;
                if(Mathf.Abs(span.z) > Mathf.Abs(span[along])) along = 2;

                // Bone scale relative to the cape's parent: the world length of the unit diagonal
                // over the parent's x scale. For example, bone scale 2 under a parent at 2 gives
                // 1, so the radius stays as listed. The Max below keeps a zero scale from dividing
                // by zero.
                float scale = part != null ? bone.TransformVector(UnityEngine.Vector3.one.normalized).magnitude / part.lossyScale.x : bone.lossyScale.x;
                float radius = around / Mathf.Max(scale, 0.0001f);

                wall.direction = along;
                wall.center = span * 0.5f;
                wall.radius = radius;
                // Two radii are added so the rounded caps reach past both joints. With span 0.4
                // and radius 0.085, the height is 0.57.
                wall.height = Mathf.Abs(span[along]) + 2f * radius;
                made.Add(wall);
            }
            return made;
        }

        /// <summary>
        /// Exact-name linear search over the renderer's own bone list. Null slots are skipped, the
        /// first match wins, and an absent name gives null.
        /// </summary>
        private static UnityEngine.Transform Bone(UnityEngine.SkinnedMeshRenderer skin, string name)
        {
            foreach(UnityEngine.Transform bone in skin.bones)
                if(bone != null && bone.name == name) return bone;
            return null;
        }

        /// <summary>
        /// Returns the slack of the mesh vertex at the smallest squared distance. Ties keep the
        /// earlier index, and an empty array returns 0, which pins the particle. Hang's count check
        /// ensures free has an entry for every index.
        /// </summary>
        private static float Nearest(UnityEngine.Vector3 point, UnityEngine.Vector3[] at, System.Collections.Generic.List<UnityEngine.Vector2> free)
        {
            float best = float.MaxValue;
            float mask = 0f;
            for(int i = 0; i < at.Length; i++)
            {
                float dist = (at[i] - point).sqrMagnitude;
                if(dist >= best) continue;
                best = dist;
                mask = free[i].x;
            }
            return mask;
        }

        /// <summary>
        /// Tried in this order by Dress.
        /// </summary>
        private static readonly string[] VanillaCapes = { "CapeWolf", "CapeLinen", "CapeDeerHide" };

        /// <summary>
        /// Each entry is a near bone, a far bone and a capsule radius before scale correction.
        /// </summary>
        private static readonly (string, string, float)[] Limbs =
        {
            ("Spine", "Spine2", 0.13f),
            ("LeftUpLeg", "LeftLeg", 0.085f),
            ("LeftLeg", "LeftFoot", 0.065f),
            ("RightUpLeg", "RightLeg", 0.085f),
            ("RightLeg", "RightFoot", 0.065f),
        };
    }
}
