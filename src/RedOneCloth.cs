using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The Skirtsman skirt, hanging like cloth instead of riding his hips.
    ///
    /// The mesh carries a second UV map whose first coordinate says how far
    /// each vertex may move from its skinned position: 0 along the belt,
    /// larger towards the free edge of each panel.
    ///
    /// On him that map becomes Unity's cloth constraint. Belt vertices,
    /// with max distance 0, follow his skin; the rest may swing out to
    /// their allowance. Capsules on his hips and legs keep the panels off
    /// his body.
    ///
    /// Where one of the game's own capes offers a usable material, the skirt
    /// wears a copy of it with his own texture; otherwise it keeps its own.
    /// If anything fails, the skirt rides his hips as before.
    /// </summary>
    internal static class RedOneCloth
    {
        /// <summary>The straps and haunches it must not reach through.</summary>
        private static readonly (string, string, float)[] Limbs =
        {
            ("Hips", "Spine1", 0.150f),
            ("LeftUpLeg", "LeftLeg", 0.100f),
            ("LeftLeg", "LeftFoot", 0.075f),
            ("RightUpLeg", "RightLeg", 0.100f),
            ("RightLeg", "RightFoot", 0.075f),
        };

        /// <summary>
        /// The game's own capes whose cloth material the skirt may borrow,
        /// tried in this order.
        /// </summary>
        private static readonly string[] VanillaCapes =
        {
            "CapeWolf", "CapeLinen", "CapeDeerHide",
        };

        /// <summary>The child object that carries the skirt.</summary>
        internal const string Holder = "MosskinOn_Skirt";

        /// <summary>Name prefix of the collider objects added under his bones.</summary>
        private const string ColliderName = "RedOneOn_ClothCollider";

        private static Material _look;
        private static bool _said;

        // Split vertices share a position, so the key is the position
        // rounded to half a centimetre.
        private static long Key(Vector3 p)
        {
            // 200 steps per unit makes half-centimetre cells: x = 0.1234 rounds to 25, so anything
            // within about 2.5 mm of that lands in the same cell.
            var x = Mathf.RoundToInt(p.x * 200);
            var y = Mathf.RoundToInt(p.y * 200);
            var z = Mathf.RoundToInt(p.z * 200);
            // The three primes mix the rounded coordinates into one key. Distinct positions can
            // collide, in which case they share the larger allowance.
            return (x * 73856093L) ^ (y * 19349663L) ^ (z * 83492791L);
        }

        private static Transform Under(GameObject creature, string name)
        {
            if (creature == null)
            {
                return null;
            }

            foreach (var t in creature.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == name)
                {
                    return t;
                }
            }

            return null;
        }

        internal static string Hang(GameObject creature)
        {
            var skirt = Under(creature, Holder);
            var skin = (skirt != null) ? skirt.GetComponent<SkinnedMeshRenderer>() : null;
            if (skin == null || skin.sharedMesh == null)
            {
                return "no skirt to hang";
            }

            if (skirt.GetComponent<Cloth>() != null)
            {
                return "the skirt already hangs as cloth";
            }

            // The material is swapped before the cloth setup, so it stays even when the cloth
            // setup fails or returns early.
            var dressed = Dress(skin);

            try
            {
                var mesh = skin.sharedMesh;
                var at = mesh.vertices;
                var loose = new List<Vector2>();
                mesh.GetUVs(1, loose);
                if (loose.Count != at.Length)
                {
                    return dressed + ", the skirt has no swing map so it rides his hips";
                }

                // The same position can appear on several vertices along a
                // seam. Keep the largest allowance found there, so a seam
                // swings if any side of it is free.
                var loosest = new Dictionary<long, float>();
                for (var i = 0; i < at.Length; i++)
                {
                    var k = Key(at[i]);
                    // A missing key or a larger value both overwrite, so the dictionary ends up
                    // holding the maximum per position.
                    if (!loosest.TryGetValue(k, out var far) || loose[i].x > far)
                    {
                        loosest[k] = loose[i].x;
                    }
                }

                var cloth = skirt.gameObject.AddComponent<Cloth>();
                cloth.stretchingStiffness = 0.92f;
                cloth.bendingStiffness = 0.25f;
                cloth.damping = 0.2f;
                cloth.friction = 0.4f;
                cloth.useGravity = true;
                cloth.worldVelocityScale = 0.6f;
                cloth.worldAccelerationScale = 0.8f;
                // Cloth may order or weld its vertices differently from the mesh, so allowances
                // are matched by position rather than by index.
                var live = cloth.vertices;
                var fixedness = cloth.coefficients;
                var moving = 0;
                // Both bounds are checked so a length mismatch between vertices and coefficients
                // cannot index past either array.
                for (var i = 0; i < fixedness.Length && i < live.Length; i++)
                {
                    if (!loosest.TryGetValue(Key(live[i]), out var far))
                    {
                        // A cloth vertex that matches no rounded mesh position falls back to a
                        // linear scan for the nearest mesh vertex.
                        far = Nearest(live[i], at, loose);
                    }

                    // Negative allowances from the map are clamped to 0, which pins that vertex to
                    // the skin.
                    fixedness[i].maxDistance = Mathf.Max(0f, far);
                    fixedness[i].collisionSphereDistance = 0f;
                    // Points allowed under 2 cm are counted as pinned in the log, though they may
                    // still move by that much.
                    if (far > 0.02f)
                    {
                        moving++;
                    }
                }

                // The coefficients array is read as a copy, so edits take effect only when it is
                // assigned back.
                cloth.coefficients = fixedness;

                var walls = Walls(skin);
                cloth.capsuleColliders = walls.ToArray();

                // This logs once per session; later skirts still hang but stay silent.
                if (!_said)
                {
                    _said = true;
                    Plugin.Log.LogInfo("The Red One's skirt hangs as cloth: " + moving + " of "
                        + fixedness.Length + " points swing, the rest are pinned along his belt, "
                        + walls.Count + " capsules keep it off his legs.");
                }

                return dressed + ", the skirt hangs as cloth with " + walls.Count + " capsules";
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("The Red One's skirt could not be made to hang, so it rides his hips." +
                    " Nothing else is affected. " + e.Message);
                return dressed + ", the skirt rides his hips";
            }
        }

        private static string Dress(SkinnedMeshRenderer skin)
        {
            var wool = (skin.sharedMaterial != null) ? skin.sharedMaterial.mainTexture : null;
            // The borrowed material is built once and cached in _look. Every later skirt shares
            // it, together with the texture of the first skirt dressed.
            if (_look == null && wool != null && ObjectDB.instance != null)
            {
                foreach (var id in VanillaCapes)
                {
                    var cape = ObjectDB.instance.GetItemPrefab(id);
                    if (cape == null)
                    {
                        continue;
                    }

                    foreach (var source in cape.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    {
                        foreach (var have in source.sharedMaterials)
                        {
                            // The _look check ends the search after the first match. Chain
                            // materials are skipped, and so are materials with no main texture.
                            if (_look != null || have == null || !have.HasProperty("_MainTex") ||
                                have.GetTexture("_MainTex") == null || have.name.IndexOf("Chain",
                                    System.StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                continue;
                            }

                            _look = new Material(have);
                            _look.name = "MP_RedOneSkirt_" + id;
                            _look.SetTexture("_MainTex", wool);
                            if (_look.HasProperty("_BumpMap"))
                            {
                                // The cape's normal map would not fit the skirt's texture, so it
                                // is cleared.
                                _look.SetTexture("_BumpMap", null);
                            }

                            if (_look.HasProperty("_Color"))
                            {
                                // The tint is reset to white so the skirt's own texture shows
                                // unchanged.
                                _look.SetColor("_Color", Color.white);
                            }
                        }
                    }

                    if (_look != null)
                    {
                        break;
                    }
                }
            }

            if (_look == null)
            {
                return "the skirt keeps its own one sided cloth";
            }

            skin.sharedMaterial = _look;
            return "the skirt wears the game's own two sided cape cloth";
        }

        /// <summary>
        /// Capsules along his hips and legs. Each is parented to the bone it
        /// guards and laid along the local axis that points most towards the
        /// next joint, so the colliders follow the limb and the solver keeps
        /// the panel off it.
        /// </summary>
        private static List<CapsuleCollider> Walls(SkinnedMeshRenderer skin)
        {
            var walls = new List<CapsuleCollider>();
            var creature = skin.transform.parent;

            foreach (var (from, to, thickness) in Limbs)
            {
                var bone = Bone(skin, from);
                var below = Bone(skin, to);
                if (bone == null || below == null)
                {
                    continue;
                }

                // A collider left from an earlier call is reused instead of stacking a second one
                // on the bone.
                var existing = bone.Find(ColliderName + to);
                var wall = (existing != null) ? existing.GetComponent<CapsuleCollider>() : null;
                if (wall == null)
                {
                    // Layer 2 is Unity's Ignore Raycast layer. The trigger flag and the kinematic
                    // body with detectCollisions off keep these capsules out of ordinary physics.
                    // The cloth solver still reads them through capsuleColliders.
                    var holder = new GameObject(ColliderName + to) { layer = 2 };
                    holder.transform.SetParent(bone, false);
                    var kinematic = holder.AddComponent<Rigidbody>();
                    kinematic.isKinematic = true;
                    kinematic.useGravity = false;
                    kinematic.detectCollisions = false;
                    wall = holder.AddComponent<CapsuleCollider>();
                    wall.isTrigger = true;
                }

                // The vector to the next joint is in the bone's local space. Its largest component
                // picks the capsule direction: 0 is x, 1 is y, 2 is z.
                var reach = bone.InverseTransformPoint(below.position);
                var axis = 0;
                if (Mathf.Abs(reach.y) > Mathf.Abs(reach[axis]))
                {
                    axis = 1;
                }

                if (Mathf.Abs(reach.z) > Mathf.Abs(reach[axis]))
                {
                    axis = 2;
                }

                // World thickness back into the bone's own units.
                var carried = (creature != null) ?
                    bone.TransformVector(Vector3.one.normalized).magnitude /
                        creature.lossyScale.x :
                    bone.lossyScale.x;
                // The floor on carried avoids dividing by zero on a collapsed bone scale. Example:
                // a thickness of 0.1 with a carried scale of 0.01 gives a local radius of 10.
                var falls = thickness / Mathf.Max(carried, 0.0001f);

                wall.direction = axis;
                // Centring on half of reach places the capsule midway between the two joints.
                wall.center = reach * 0.5f;
                wall.radius = falls;
                // Height includes both end caps, so the straight part spans the whole limb
                // segment.
                wall.height = Mathf.Abs(reach[axis]) + 2f * falls;
                walls.Add(wall);
            }

            return walls;
        }

        private static Transform Bone(SkinnedMeshRenderer skin, string name)
        {
            foreach (var b in skin.bones)
            {
                if (b != null && b.name == name)
                {
                    return b;
                }
            }

            return null;
        }

        // For a cloth vertex whose position matches no mesh vertex, the
        // allowance of the nearest mesh vertex.
        private static float Nearest(Vector3 p, Vector3[] at, List<Vector2> loose)
        {
            // With an empty vertex array this returns 0, which pins the point.
            var best = float.MaxValue;
            var far = 0f;
            for (var i = 0; i < at.Length; i++)
            {
                var d = (at[i] - p).sqrMagnitude;
                if (d < best)
                {
                    best = d;
                    far = loose[i].x;
                }
            }

            return far;
        }
    }
}
