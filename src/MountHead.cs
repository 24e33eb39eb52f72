using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// A trigger collider at a grafted beast's head, so a swing can reach the
    /// head where it sticks out of the body's own collider.
    /// </summary>
    /// <remarks>
    /// The collider is a box measured off the skinned meshes bound to the
    /// head bone, or a sphere sized off the body where they cannot be measured.
    /// It is only active while it reaches outside the body's collider.
    /// </remarks>
    internal static class MountHead
    {
        /// <summary>The extra collider's name, so it is found again rather than made twice.</summary>
        internal const string Name = "MP_MountHeadHover";

        /// <summary>The head bone's name where the mount kind names none.</summary>
        internal const string Bone = "Head";

        // How far a point must be outside the body's collider to count as outside.
        private const float Clear = 0.02f;

        // How much of the body's radius the fallback sphere takes.
        private const float RoundShare = 0.6f;

        /// <summary>
        /// Marks a value not yet set.
        /// </summary>
        private const int Untouched = -1;

        /// <summary>The collider's own layer, item.</summary>
        internal static int Layer
        {
            get
            {
                if (_layer == -2)
                {
                    // The collider goes on the item layer. A missing layer gives -1, and Fit then
                    // makes nothing.
                    _layer = LayerMask.NameToLayer("item");
                }

                return _layer;
            }
        }

        private static int _layer = -2;

        // One measurement per mesh and head bone, shared by every mount of the kind.
        private static readonly Dictionary<int, Bounds> Shapes = new Dictionary<int, Bounds>();

        // A mesh that could not be measured once is not measured again.
        private static readonly HashSet<int> Shapeless = new HashSet<int>();

        private static readonly List<SkinnedMeshRenderer> Skins = new List<SkinnedMeshRenderer>();

        /// <summary>Head colliders made.</summary>
        internal static int Made;

        /// <summary>How many of them were boxes measured off the skinned meshes.</summary>
        internal static int Measured;

        /// <summary>How many of them could not be measured and were rounded instead.</summary>
        internal static int Rounded;

        /// <summary>
        /// Gives a mount's grafted head its collider once, and switches it on
        /// only while the head sits outside the body's collider.
        /// </summary>
        internal static void Fit(Rideable rideable)
        {
            if (rideable == null || rideable.Body == null || rideable.Kind == null)
            {
                return;
            }

            bool wanted = Mounts.Enabled
                && rideable.Kind.Grafted
                && Layer >= 0
                && Mounts.Saddled(rideable.Tame)
                && !WildDragonRide.Young(rideable.Tame);
            if (wanted && rideable.HeadHover == null && !rideable.HeadSought)
            {
                rideable.HeadSought = true;
                rideable.HeadHover = Make(rideable);
            }

            if (rideable.HeadHover == null)
            {
                return;
            }

            bool active = wanted && Out(rideable);
            if (rideable.HeadHover.activeSelf != active)
            {
                rideable.HeadHover.SetActive(active);
            }
        }

        /// <summary>The head's collider.</summary>
        /// <returns>Null where the mount has no head collider.</returns>
        internal static Collider Of(Rideable rideable)
        {
            return rideable == null || rideable.HeadHover == null ? null : rideable.HeadHover.GetComponent<Collider>();
        }

        private static Transform HeadOf(Rideable rideable)
        {
            Transform overhang = rideable.Body.transform;
            string name = string.IsNullOrEmpty(rideable.Kind.HeadBone) ? Bone : rideable.Kind.HeadBone;
            return Mounts.Find(overhang, name);
        }

        /// <summary>
        /// The collider's own object under the head bone, or the one already there.
        /// </summary>
        private static GameObject Make(Rideable rideable)
        {
            Transform head = HeadOf(rideable);
            if (head == null)
            {
                return null;
            }

            Transform held = head.Find(Name);
            if (held != null)
            {
                return held.gameObject;
            }

            GameObject result = new GameObject(Name);
            // Made inactive so it does not touch anything before Fit decides whether it is outside
            // the body.
            result.SetActive(false);
            result.layer = Layer;
            result.transform.SetParent(head, false);
            result.transform.localPosition = Vector3.zero;
            result.transform.localRotation = Quaternion.identity;
            result.transform.localScale = Vector3.one;

            Bounds shape;
            if (Shape(rideable.Body.transform, head, out shape))
            {
                // Stretched to include the bone's origin, so the box always covers the head joint.
                shape.Encapsulate(Vector3.zero);
                BoxCollider box = result.AddComponent<BoxCollider>();
                box.isTrigger = true;
                // excludeLayers set to all makes the trigger collide with no layer, so swings can
                // find it but nothing is pushed.
                box.excludeLayers = ~0;
                box.center = shape.center;
                box.size = shape.size;
                Measured++;
            }
            else
            {
                SphereCollider sphere = result.AddComponent<SphereCollider>();
                sphere.isTrigger = true;
                sphere.excludeLayers = ~0;
                CapsuleCollider body = rideable.Body.GetCollider();
                // The sphere takes 60% of the body's scaled radius, or 0.3 with no body collider.
                // It is divided by the head's scale to undo its effect: a 1 m radius gives 0.6 at
                // scale 1, and 0.3 under a head scaled 2.
                float radius = (body != null ? body.radius * MaxAxis(body.transform.lossyScale) : 0.3f) * RoundShare;
                sphere.radius = radius / Mathf.Max(0.0001f, MaxAxis(head.lossyScale));
                Rounded++;
            }

            Made++;
            return result;
        }

        private static float MaxAxis(Vector3 scale)
        {
            return Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
        }

        /// <summary>Whether any corner or the centre of the head's collider sits outside the body's collider.</summary>
        /// <remarks>With no body collider to compare against, true whenever there is a head collider.</remarks>
        private static bool Out(Rideable rideable)
        {
            CapsuleCollider own = rideable.Body.GetCollider();
            Collider sights = Of(rideable);
            // A disabled body collider counts as absent, so the head is always on then.
            if (own == null || sights == null || !own.enabled)
            {
                return sights != null;
            }

            Transform shown = sights.transform;
            BoxCollider box = sights as BoxCollider;
            if (box != null)
            {
                Vector3 half = box.size * 0.5f;
                // Centre first, then the eight corners, each turned into world space through the
                // head.
                if (Outside(own, shown.TransformPoint(box.center)))
                {
                    return true;
                }

                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = box.center + new Vector3(
                        (i & 1) == 0 ? -half.x : half.x,
                        (i & 2) == 0 ? -half.y : half.y,
                        (i & 4) == 0 ? -half.z : half.z);
                    if (Outside(own, shown.TransformPoint(corner)))
                    {
                        return true;
                    }
                }

                return false;
            }

            return Outside(own, shown.position);
        }

        private static bool Outside(Collider body, Vector3 point)
        {
            // ClosestPoint returns the point itself when it lies inside, so a distance over 2 cm
            // means outside.
            return Vector3.Distance(body.ClosestPoint(point), point) > Clear;
        }

        /// <summary>
        /// The bounds, in the head bone's space, of every vertex bound mainly
        /// to the head bone or a bone below it, over all the body's skinned meshes.
        /// </summary>
        /// <remarks>
        /// Measured from the bind poses, so the current animation frame does
        /// not enter into it.
        /// </remarks>
        private static bool Shape(Transform root, Transform head, out Bounds box)
        {
            box = default(Bounds);
            bool any = false;
            Skins.Clear();
            root.GetComponentsInChildren(false, Skins);
            foreach (SkinnedMeshRenderer skin in Skins)
            {
                Mesh mesh = skin != null ? skin.sharedMesh : null;
                Transform[] bones = skin != null ? skin.bones : null;
                if (mesh == null || bones == null)
                {
                    continue;
                }

                int index = System.Array.IndexOf(bones, head);
                if (index < 0)
                {
                    continue;
                }

                // Keyed by the mesh and the head's place in its bones, so every mount sharing a
                // mesh reuses one measurement.
                int key = mesh.GetInstanceID() * 31 + index;
                if (Shapeless.Contains(key))
                {
                    continue;
                }

                Bounds part;
                if (!Shapes.TryGetValue(key, out part))
                {
                    if (!Measure(mesh, bones, index, head, out part))
                    {
                        Shapeless.Add(key);
                        continue;
                    }

                    Shapes[key] = part;
                }

                if (!any)
                {
                    box = part;
                    any = true;
                }
                else
                {
                    box.Encapsulate(part);
                }
            }

            Skins.Clear();
            return any;
        }

        private static bool Measure(Mesh mesh, Transform[] bones, int index, Transform head, out Bounds part)
        {
            part = default(Bounds);
            if (!mesh.isReadable)
            {
                return false;
            }

            Matrix4x4[] poses = mesh.bindposes;
            BoneWeight[] weights = mesh.boneWeights;
            Vector3[] vertices = mesh.vertices;
            // Bind poses, weights and vertices must line up. An empty mesh cannot be measured.
            if (index >= poses.Length || weights.Length != vertices.Length || vertices.Length == 0)
            {
                return false;
            }

            bool[] followed = new bool[bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                // The head and every bone below it, so jaws and horns count as head.
                followed[i] = bones[i] != null && (bones[i] == head || bones[i].IsChildOf(head));
            }

            // The head's bind pose carries mesh space into the head bone's space, matching the
            // collider's parent.
            Matrix4x4 inverse = poses[index];
            bool any = false;
            for (int vertex = 0; vertex < vertices.Length; vertex++)
            {
                BoneWeight weight = weights[vertex];
                int member = weight.boneIndex0;
                // Only a vertex whose strongest weight goes to a head bone counts.
                if (member < 0 || member >= followed.Length || !followed[member] || weight.weight0 <= 0f)
                {
                    continue;
                }

                Vector3 point = inverse.MultiplyPoint3x4(vertices[vertex]);
                if (!any)
                {
                    part = new Bounds(point, Vector3.zero);
                    any = true;
                }
                else
                {
                    part.Encapsulate(point);
                }
            }

            // A box with almost no size is treated as unmeasured, so the sphere is used instead.
            return any && part.size.sqrMagnitude > 0.0001f;
        }
    }
}
