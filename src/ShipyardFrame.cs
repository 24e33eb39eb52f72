using UnityEngine;
using System.Collections.Generic;

namespace CysaRa.Content
{
    // Builds ship looks out of the game's own pieces. Each named part is copied from its prefab once,
    // then laid between two points, placed in a room, or set flat, and tinted.
    internal static class ShipyardFrame
    {
        // Which game prefab each named part takes its looks from.
        private static readonly Dictionary<string, string> Sources = new Dictionary<string, string>
        {
            { "log", "wood_pole_log" },
            { "pole", "wood_pole2" },
            { "beam", "wood_beam" },
            { "floor", "wood_floor" },
            { "barrel", "piece_chest_barrel" },
            { "chest", "piece_chest_wood" },
            { "bench", "piece_bench01" },
            { "turret", "piece_turret" },
            { "turret_bare", "piece_turret" },
            { "harpoon", "SpearChitin" },
            { "shield", "ShieldWood" },
            { "dragon", "TrophyDragonQueen" },
            { "pot", "BombOoze" },
        };

        // Tints laid over the copied materials.
        internal static readonly Color Clay = new Color(0.78f, 0.5f, 0.32f);
        internal static readonly Color Bone = new Color(0.92f, 0.86f, 0.7f);
        internal static readonly Color Carved = new Color(0.72f, 0.56f, 0.4f);

        private static readonly Dictionary<string, Template> Templates = new Dictionary<string, Template>();
        private static readonly int ColourId = Shader.PropertyToID("_Color");

        // A hull's parts stand on it, not at its middle.
        internal static float Floor;

        private static GameObject _root;
        private static MaterialPropertyBlock _block;

        // The copied looks of a named part, made once. A part that cannot be made is remembered as
        // missing, and every caller copes with getting nothing back.
        private static Template Get(string name)
        {
            if (Templates.TryGetValue(name, out Template made))
            {
                return made != null && made.Holder != null ? made : null;
            }

            // The name is marked missing before any work is done. Every early return below
            // therefore leaves a null entry, and a part that failed once is never tried again.
            Templates[name] = null;
            if (!Sources.TryGetValue(name, out string source))
            {
                return null;
            }

            GameObject original = Jotunn.Managers.PrefabManager.Instance.GetPrefab(source);
            if (original == null)
            {
                return null;
            }

            // One hidden root holds every template. Because the root is inactive, the copied looks
            // under it never render or run. DontDestroyOnLoad keeps the root alive when scenes
            // change.
            if (_root == null)
            {
                _root = new GameObject("MP_ShipyardParts");
                _root.SetActive(false);
                Object.DontDestroyOnLoad(_root);
            }

            GameObject holder = new GameObject("tpl_" + name);
            holder.transform.SetParent(_root.transform, false);

            // A turret is filtered by its spare bolts, a bare turret by every bolt.
            System.Func<Transform, bool> part =
                name == "turret" ? SpareBolt :
                name == "turret_bare" ? AnyBolt : (System.Func<Transform, bool>)null;
            // A copy that yields nothing is dropped. The null entry set above then stands, so the
            // name stays missing.
            if (VehicleLooks.CopyLooks(original, holder.transform, 99f, part) == 0)
            {
                Object.Destroy(holder);
                return null;
            }

            Bounds box = VehicleLooks.Measure(holder.transform);

            // A model can genuinely be flat through one axis, and that is fine, but its box must not
            // be empty, or every part ends up nothing at all and the shape silently stops being built.
            if (box.size.x < 0.001f || box.size.y < 0.001f || box.size.z < 0.001f)
            {
                box.size = new Vector3(
                    Mathf.Max(box.size.x, 0.01f),
                    Mathf.Max(box.size.y, 0.01f),
                    Mathf.Max(box.size.z, 0.01f));
            }

            Template made1 = new Template { Holder = holder, Box = box };
            Templates[name] = made1;
            return made1;
        }

        // Every bolt on a turret except the black metal one.
        private static bool SpareBolt(Transform part)
        {
            string name = part.name;
            return name.StartsWith("Bolt", System.StringComparison.Ordinal) && name != "Bolt Black Metal";
        }

        // Any bolt at all.
        private static bool AnyBolt(Transform part)
        {
            return part.name.StartsWith("Bolt", System.StringComparison.Ordinal);
        }

        // The room a turret gets: a share of the beam, kept between a floor and `most`.
        internal static Vector3 TurretRoom(float beam, float most)
        {
            float size = Mathf.Clamp(beam * 0.3f, 1.1f, most);
            return new Vector3(size, size * 0.95f, size);
        }

        // Index (0..2) of the box's longest side, with `skip` struck out first.
        private static int Largest(Vector3 size, int skip)
        {
            int best = -1;
            for (int i = 0; i < 3; i++)
            {
                if (i == skip)
                {
                    continue;
                }

                if (best < 0 || size[i] > size[best])
                {
                    best = i;
                }
            }

            return best;
        }

        // The unit vector of an axis index.
        private static Vector3 Axis(int i)
        {
            // Maps 0 to x, 1 to y, and anything else to z.
            return i == 1 ? Vector3.up : i == 0 ? Vector3.right : Vector3.forward;
        }

        // A part stretched from a to b: its largest axis follows along, the next runs across as the width,
        // the smallest through the thickness, so any model can become a timber of any size.
        internal static GameObject Lay(string name, Transform parent, Vector3 a, Vector3 b, Vector3 up, float width, float thick)
        {
            Template made = Get(name);
            Vector3 along = b - a;
            float length = along.magnitude;
            if (made == null || parent == null || length < 0.01f)
            {
                return null;
            }

            along /= length;
            // LookRotation has no defined roll when `up` runs along the look direction. Near that
            // point, world up is used instead, or world forward when the timber itself is nearly
            // vertical.
            if (Mathf.Abs(Vector3.Dot(along, up.normalized)) > 0.98f)
            {
                up = Mathf.Abs(along.y) > 0.9f ? Vector3.forward : Vector3.up;
            }

            GameObject frame = new GameObject("part");
            frame.layer = parent.gameObject.layer;
            frame.transform.SetParent(parent, false);
            // The frame sits at the midpoint of a and b and looks from a towards b. Its local z is
            // the timber's length, and its local y follows `up`.
            frame.transform.localPosition = (a + b) * 0.5f;
            frame.transform.localRotation = Quaternion.LookRotation(along, up);

            GameObject copy = Object.Instantiate(made.Holder, frame.transform, false);
            Vector3 size = made.Box.size;
            int longest = Largest(size, -1);
            int across = Largest(size, longest);
            // The three indices are 0, 1 and 2 and sum to 3, so the remaining one is the thickness
            // axis.
            int through = 3 - longest - across;
            // The inverse turn takes the model's longest side onto the frame's z and its across
            // side onto the frame's y. Width therefore runs along `up`, and thickness runs along
            // the frame's x.
            Quaternion turn = Quaternion.Inverse(Quaternion.LookRotation(Axis(longest), Axis(across)));
            Vector3 scale = Vector3.one;
            // Worked example: a box of (0.2, 3, 0.4) laid 6 long, 0.3 wide and 0.1 thick gives
            // longest = 1, across = 2 and through = 0. The scale is then (0.5, 2, 0.75).
            scale[longest] = length / size[longest];
            scale[across] = width / size[across];
            scale[through] = thick / size[through];
            copy.transform.localRotation = turn;
            copy.transform.localScale = scale;
            // The box centre is shifted back after scaling and turning. This puts the model's
            // middle on the frame origin, so the timber spans a to b exactly, whatever the model's
            // pivot.
            copy.transform.localPosition = -(turn * Vector3.Scale(scale, made.Box.center));
            return frame;
        }

        // A part placed as it is and fitted into `room`.
        internal static GameObject Put(string name, Transform parent, Vector3 position, Quaternion rotation, Vector3 room)
        {
            Template made = Get(name);
            if (made == null || parent == null)
            {
                return null;
            }

            GameObject frame = new GameObject("part");
            frame.layer = parent.gameObject.layer;
            frame.transform.SetParent(parent, false);
            frame.transform.localPosition = position;
            frame.transform.localRotation = rotation;

            GameObject copy = Object.Instantiate(made.Holder, frame.transform, false);
            // The copy starts from a clean pose, and the fit into `room` is left to
            // VehicleLooks.Fit.
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;
            copy.transform.localScale = Vector3.one;
            VehicleLooks.Fit(copy.transform, room);
            return frame;
        }

        // A part that lies flat, facing `normal`. A shield is the piece that looks like one.
        internal static GameObject Disc(string name, Transform parent, Vector3 centre, Vector3 normal, float size)
        {
            Template made = Get(name);
            if (made == null || parent == null || normal.sqrMagnitude < 0.0001f)
            {
                return null;
            }

            Vector3 size3 = made.Box.size;
            // Finds the thinnest side. It is turned to face `normal`, so a shield's face looks
            // outward.
            int thin = 0;
            for (int i = 1; i < 3; i++)
            {
                if (size3[i] < size3[thin])
                {
                    thin = i;
                }
            }

            int wide = Largest(size3, thin);
            GameObject frame = new GameObject("part");
            frame.layer = parent.gameObject.layer;
            frame.transform.SetParent(parent, false);
            frame.transform.localPosition = centre;
            // Here too, `up` is switched to forward when the normal is nearly vertical, so that
            // LookRotation stays defined.
            Vector3 up = Mathf.Abs(Vector3.Dot(normal.normalized, Vector3.up)) > 0.95f ? Vector3.forward : Vector3.up;
            frame.transform.localRotation = Quaternion.LookRotation(normal.normalized, up);

            GameObject copy = Object.Instantiate(made.Holder, frame.transform, false);
            Quaternion turn = Quaternion.Inverse(Quaternion.LookRotation(Axis(thin), Axis(wide)));
            // The scale is uniform and set by the widest side across the face. For example, a
            // 1.2-wide shield drawn at size 0.6 is scaled by 0.5. The 0.01 floor keeps the
            // division finite.
            float scale = size / Mathf.Max(0.01f, size3[wide]);
            copy.transform.localRotation = turn;
            copy.transform.localScale = Vector3.one * scale;
            copy.transform.localPosition = -(turn * (made.Box.center * scale));
            return frame;
        }

        // A harpoon on a bare turret mount, with a short post behind it.
        internal static void HarpoonLook(Transform parent, Vector3 at, Vector3 facing, float size)
        {
            // Only the horizontal part of the facing counts. With no horizontal part at all, the
            // fitting faces forward.
            facing.y = 0f;
            facing = facing.sqrMagnitude < 0.001f ? Vector3.forward : facing.normalized;
            Put("turret_bare", parent, at, Quaternion.LookRotation(facing), new Vector3(0.9f, 0.9f, 0.9f) * size);

            // The harpoon sits near the top of the mount and reaches 0.5 back and 1.4 forward, all
            // scaled by `size`.
            Vector3 shaft = at + Vector3.up * 0.95f * size;
            Tint(Lay("harpoon", parent, shaft - facing * 0.5f * size, shaft + facing * 1.4f * size, Vector3.up, 0.14f * size, 0.08f * size), Dark);
            Tint(Lay("log", parent, at + Vector3.up * 0.35f * size - facing * 0.45f * size, at + Vector3.up * 0.55f * size - facing * 0.45f * size, facing, 0.3f * size, 0.3f * size), Carved);
        }

        // A sling: two rails with posts, a bar across their tops, and an arm with a pot at its tip.
        internal static void SlingLook(Transform parent, Vector3 at, Vector3 facing, float size)
        {
            facing.y = 0f;
            facing = facing.sqrMagnitude < 0.001f ? Vector3.forward : facing.normalized;
            // This is a sideways unit vector, level with the ground. The rails sit at ±0.32 along
            // it.
            Vector3 across = Vector3.Cross(Vector3.up, facing).normalized;
            for (int side = -1; side <= 1; side += 2)
            {
                Vector3 arm = at + across * 0.32f * side * size;
                Lay("log", parent, arm - facing * 0.55f * size, arm + facing * 0.55f * size, Vector3.up, 0.18f * size, 0.18f * size);
                Lay("pole", parent, arm, arm + Vector3.up * 0.7f * size, facing, 0.1f * size, 0.1f * size);
            }

            Lay("pole", parent, at + Vector3.up * 0.7f * size - across * 0.36f * size, at + Vector3.up * 0.7f * size + across * 0.36f * size, Vector3.up, 0.1f * size, 0.1f * size);

            // The arm runs from low at the front up to a pin above and slightly behind the sling.
            // The pot sits on that pin.
            Vector3 pin = at + Vector3.up * 1.35f * size - facing * 0.15f * size;
            Tint(Lay("pole", parent, at + Vector3.up * 0.25f * size + facing * 0.5f * size, pin, across, 0.09f * size, 0.09f * size), Carved);
            Tint(Put("pot", parent, pin + Vector3.up * 0.12f * size, Quaternion.identity, new Vector3(0.32f, 0.32f, 0.32f) * size), Clay);
        }

        // A post and a curved horn on top of it. Short overlapping pieces round the curve off.
        internal static void HornLook(Transform parent, Vector3 at, Vector3 facing, float size)
        {
            facing.y = 0f;
            facing = facing.sqrMagnitude < 0.001f ? Vector3.forward : facing.normalized;
            Lay("log", parent, at, at + Vector3.up * 1.25f * size, facing, 0.16f * size, 0.16f * size);

            Vector3 previous = at + Vector3.up * 1.2f * size - facing * 0.35f * size;
            for (int i = 1; i <= 5; i++)
            {
                // u runs 0.2, 0.4, … 1.0 over five pieces. The sine stops at 0.9π, so the tip ends
                // slightly lower than the peak. Thickness grows from 0.07 to 0.17 towards the tip.
                float u = (float)i / 5f;
                Vector3 point = at + Vector3.up * (1.2f + 0.35f * Mathf.Sin(u * Mathf.PI * 0.9f)) * size + facing * (-0.35f + 0.8f * u) * size;
                Tint(Lay("pole", parent, previous, point, Vector3.up, (0.07f + 0.1f * u) * size, (0.07f + 0.1f * u) * size), Bone);
                previous = point;
            }
        }

        // A dark beam off the stem with the dragon trophy on it as a figurehead.
        internal static void DragonLook(Transform parent, Vector3 stem, Vector3 forward, float size)
        {
            forward.y = 0f;
            forward = forward.sqrMagnitude < 0.001f ? Vector3.forward : forward.normalized;
            Tint(Lay("beam", parent, stem - forward * 0.6f * size, stem + forward * 1.1f * size + Vector3.down * 0.15f * size, Vector3.up, 0.32f * size, 0.28f * size), Dark);
            Tint(Put("dragon", parent, stem + forward * 0.9f * size + Vector3.up * 0.25f * size, Quaternion.LookRotation(forward), new Vector3(0.7f, 0.8f, 1.1f) * size), Carved);
        }

        internal static readonly Color Iron = new Color(0.55f, 0.55f, 0.6f);
        internal static readonly Color Kraken = new Color(0.82f, 0.55f, 0.62f);
        internal static readonly Color Dark = new Color(0.32f, 0.32f, 0.34f);

        // One shared property block rather than a material per piece: each renderer's own colour
        // multiplied by the tint.
        internal static void Tint(GameObject root, Color tint)
        {
            if (root == null)
            {
                return;
            }

            if (_block == null)
            {
                _block = new MaterialPropertyBlock();
            }

            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                Material material = renderer.sharedMaterial;
                if (material == null || !material.HasProperty(ColourId))
                {
                    continue;
                }

                Color original = material.GetColor(ColourId);
                // The one block is reused for every renderer, so it must be cleared first.
                // Otherwise values from the previous renderer would carry over.
                _block.Clear();
                _block.SetColor(ColourId, new Color(original.r * tint.r, original.g * tint.g, original.b * tint.b, original.a));
                renderer.SetPropertyBlock(_block);
            }
        }

        // The prefab's meshes measured in its own space, from the corners of every mesh's bounds.
        internal static Bounds PrefabBounds(GameObject prefab)
        {
            // Moving into the prefab root's space cancels the prefab's own position, rotation and
            // scale. The result is in the same space the prefab's children are laid in.
            Matrix4x4 worldToLocal = prefab.transform.worldToLocalMatrix;
            bool any = false;
            Bounds box = new Bounds(Vector3.zero, Vector3.zero);
            foreach (MeshFilter filter in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter == null || filter.sharedMesh == null)
                {
                    continue;
                }

                Bounds mesh = filter.sharedMesh.bounds;
                Matrix4x4 toRoot = worldToLocal * filter.transform.localToWorldMatrix;
                // The three bits of `corner` choose min or max on x, y and z. Together they walk
                // all 8 corners, so a rotated child still gets a correct box.
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 point = toRoot.MultiplyPoint3x4(new Vector3(
                        (corner & 1) == 0 ? mesh.min.x : mesh.max.x,
                        (corner & 2) == 0 ? mesh.min.y : mesh.max.y,
                        (corner & 4) == 0 ? mesh.min.z : mesh.max.z));
                    if (!any)
                    {
                        box = new Bounds(point, Vector3.zero);
                        any = true;
                    }
                    else
                    {
                        box.Encapsulate(point);
                    }
                }
            }

            // With no meshes at all, this is a zero-size box at the origin, and Floor becomes 0.
            return box;
        }

        // Two rails running out from the root, sleepers with posts under them, and a cradle at the start.
        // The root's lowest point becomes the Floor everything else stands on.
        internal static void Slipway(Transform root, float length)
        {
            // This must run before anything that reads Floor or KeelY.
            Floor = PrefabBounds(root.gameObject).min.y;

            GameObject holder = new GameObject("MP_Slipway");
            holder.transform.SetParent(root, false);
            Transform at = holder.transform;

            float start = 1.5f;
            float top = Floor + 0.12f;
            for (int side = -1; side <= 1; side += 2)
            {
                Lay("log", at, new Vector3(side * 1.4f, top, start), new Vector3(side * 1.4f, top, start + length), Vector3.up, 0.3f, 0.3f);
            }

            // Sleepers are spaced 3 apart, starting 0.8 in. For example, with a length of 12 they
            // fall at z = 2.3, 5.3, 8.3 and 11.3, and none falls past the rail end at 13.5.
            for (float z = start + 0.8f; z <= start + length; z += 3f)
            {
                Lay("log", at, new Vector3(-2.0f, Floor + 0.02f, z), new Vector3(2.0f, Floor + 0.02f, z), Vector3.up, 0.24f, 0.24f);
                for (int side = -1; side <= 1; side += 2)
                {
                    // The posts reach 2.6 below Floor so the slip looks propped on the ground
                    // below.
                    Lay("pole", at, new Vector3(side * 1.4f, top, z), new Vector3(side * 1.4f, Floor - 2.6f, z), Vector3.forward, 0.2f, 0.2f);
                }
            }

            const float support = 1.6f;
            Lay("beam", at, new Vector3(-support, Floor + 1.3f, 0.2f), new Vector3(support, Floor + 1.3f, 0.2f), Vector3.up, 0.22f, 0.22f);
            for (int side = -1; side <= 1; side += 2)
            {
                Lay("pole", at, new Vector3(side * support, Floor, 0.2f), new Vector3(side * support, Floor + 1.45f, 0.2f), Vector3.forward, 0.18f, 0.18f);
            }
        }

        // A yard ship is a hull first and parts after: every board, the deck, and the masts are set where
        // that hull's lines say, so each hull's shape makes its own parts rather than one template scaled.
        private static float KeelY { get { return Floor + 0.35f; } }
        /// <summary>
        /// The hull starts 2.5 along the slip, so its stern end is at z = 2.5 and its bow at 2.5 +
        /// Length.
        /// </summary>
        private static float Centre(Shipyard.Hull hull) { return 2.5f + hull.Length * 0.5f; }

        // Half the breadth at a place along the hull. A wall that stood straight anywhere would meet
        // the deck at its end instead of going in, so the run of it is where the hull actually is.
        private static float HalfWidth(Shipyard.Hull hull, float u)
        {
            // u runs from -1 at the stern to 1 at the bow. For example, at u = 0.5 the width is
            // 0.75^0.6 ≈ 0.84 of the half beam, and at ±1 it is 0. The Max keeps Pow from
            // producing NaN when |u| > 1.
            return hull.Beam * 0.5f * Mathf.Pow(Mathf.Max(0f, 1f - u * u), 0.6f);
        }

        // The line under a hull's belly at that place, and how high its sides run.
        private static float Bottom(Shipyard.Hull hull, float u)
        {
            // The bottom is flat in the middle and rises as u⁴. At the ends it reaches 0.45 of
            // Depth.
            return hull.Depth * 0.45f * u * u * u * u;
        }

        private static float Top(Shipyard.Hull hull, float u)
        {
            // The sides are Depth high in the middle and sweep up to 1.3 × Depth at the ends.
            return hull.Depth * (1f + 0.3f * u * u * u * u);
        }

        // From the keel at the middle, out across the frames to where a plank lies.
        private static Vector3 Point(Shipyard.Hull hull, float u, float t, int side)
        {
            // t runs from 0 at the keel to 1 at the top of the side. At t = 0 the width is already
            // 30% of the half breadth. Width is clamped at t = 1, but height is not, so t above 1
            // rises past the top at full width.
            float half = HalfWidth(hull, u) * (0.3f + 0.7f * Mathf.Sqrt(Mathf.Clamp01(t)));
            float bottom = Bottom(hull, u);
            return new Vector3(side * half, KeelY + bottom + (Top(hull, u) - bottom) * t, Centre(hull) + u * hull.Length * 0.5f);
        }

        internal static float DeckY(Shipyard.Hull hull)
        {
            // The deck sits at 0.8 of Depth above the keel. The deck boards' width uses the same
            // 0.8.
            return KeelY + hull.Depth * 0.8f;
        }

        // The box around the hull that the pointer hovers over.
        internal static Vector3 HoverCentre(Shipyard.Hull hull)
        {
            return new Vector3(0f, KeelY + hull.Depth * 0.6f, Centre(hull));
        }

        internal static Vector3 HoverSize(Shipyard.Hull hull)
        {
            return new Vector3(hull.Beam + 0.6f, hull.Depth + 1.4f, hull.Length + 0.6f);
        }

        // The berth past the end of the slip, worked out from the hull alone.
        internal static Vector3 BerthLocal(Shipyard.Hull hull)
        {
            return new Vector3(0f, 0f, BerthZ(hull));
        }

        internal static float BerthZ(Shipyard.Hull hull)
        {
            // This is the start of the slip (1.5), plus the slip, plus half the hull, plus 1.5 of
            // clearance.
            return 1.5f + Shipyard.SlipLength + hull.Length * 0.5f + 1.5f;
        }

        internal static float BowZ(Shipyard.Hull hull)
        {
            // Whichever is nearer the middle wins. For hulls longer than about 11.4 that is 0.36
            // of the length. For shorter hulls it is 1.6 back from the bow. For example, with
            // Length = 10 it is Centre + 3.4.
            return Mathf.Min(Centre(hull) + hull.Length * 0.36f, Centre(hull) + hull.Length * 0.5f - 1.6f);
        }

        internal static void Build(Transform parent, Shipyard.Plan plan)
        {
            Shipyard.Hull hull = plan.Hull;
            float length = hull.Length;
            float deck = DeckY(hull);
            float zc = Centre(hull);

            // The ribs, which are what the planking is fixed to.
            for (int rib = 0; rib < hull.Ribs; rib++)
            {
                // Ribs are spread evenly from u = -0.8 to 0.8. The Max keeps a single rib from
                // dividing by zero and puts it at -0.8.
                float u = -0.8f + 1.6f * rib / Mathf.Max(1, hull.Ribs - 1);
                Lay("pole", parent, Point(hull, u, 0f, -1), Point(hull, u, 0f, 1), Vector3.forward, 0.14f, 0.14f);
                // Up both sides from the keel, not across the top: the top is where the planking will go.
                for (int side = -1; side <= 1; side += 2)
                {
                    Vector3 previous = Point(hull, u, 0f, side);
                    // Each side climbs in three pieces. The last goes to t = 1.05, just above the
                    // side's top.
                    foreach (float t in new[] { 0.4f, 0.75f, 1.05f })
                    {
                        Vector3 point = Point(hull, u, t, side);
                        Lay("pole", parent, previous, point, Vector3.forward, 0.14f, 0.14f);
                        previous = point;
                    }
                }
            }

            // The keel, following the hull's bottom along its length, and the stem and stern posts it meets.
            Vector3 step = new Vector3(0f, KeelY + Bottom(hull, -1f) - 0.05f, zc - length * 0.5f);
            // There are eight pieces from u = -1 to 1, set 0.05 under the bottom line so the keel
            // shows beneath the ribs.
            for (int i = 1; i <= 8; i++)
            {
                float u = -1f + 2f * i / 8f;
                Vector3 next = new Vector3(0f, KeelY + Bottom(hull, u) - 0.05f, zc + u * length * 0.5f);
                Lay("beam", parent, step, next, Vector3.up, 0.3f, 0.22f);
                step = next;
            }

            for (int side = -1; side <= 1; side += 2)
            {
                Vector3 foot = new Vector3(0f, KeelY + Bottom(hull, side), zc + side * length * 0.5f);
                // Each post starts at the hull's end and leans 0.4 outward past it, rising 0.7
                // over that end's top.
                Vector3 head = new Vector3(0f, KeelY + Top(hull, side) + 0.7f, zc + side * (length * 0.5f + 0.4f));
                Lay("pole", parent, foot, head, Vector3.right, 0.26f, 0.26f);
            }

            // The strakes, one row per unit done. Which part went into each is read back out of
            // the counts and the pick, so the slipway is drawn the same whether it is being built or
            // was just reloaded.
            int rows = plan.Done[0];
            int each = hull.Strakes;
            Shipyard.Part pick = Shipyard.PartOf(hull, 0, plan.Choice[0]);
            Shipyard.Part armour = Shipyard.PartOf(hull, 1, plan.Choice[1]);
            // Armour shows only when some of it is done and the chosen armour has any units.
            bool protectedHull = plan.Done[1] > 0 && Shipyard.Units(hull, 1, plan.Choice[1]) > 0;
            Color plank = pick.Key == "plank_wood" ? new Color(0.92f, 0.86f, 0.78f)
                : pick.Key == "plank_bark" ? new Color(0.75f, 0.68f, 0.62f)
                : pick.Key == "plank_lashed" ? SkiffLook.Wood : Color.white;

            // Reinforcement shows as one more colour pass over the planking.
            if (protectedHull)
            {
                // These are the Kraken and Iron tints written out.
                plank *= armour.Key == "reinforce_kraken" ? new Color(0.82f, 0.55f, 0.62f) : new Color(0.55f, 0.55f, 0.6f);
            }

            // These are the along-hull stops, from the middle (0) to near the end (0.93). Three
            // strips cover half the hull's length.
            float[] inset = { 0f, 0.35f, 0.7f, 0.93f };
            for (int row = 0; row < rows; row++)
            {
                // Four rows make one band at one height. In order they are: bow half on one side,
                // bow half on the other, then the stern halves. The hull fills in symmetrically as
                // rows are done.
                int band = row / 4;
                int pair = row % 4;
                int mirror = pair % 2 == 0 ? -1 : 1;
                int outward = pair < 2 ? 1 : -1;
                // This value is the height on the side (Point's t), not a place along the hull.
                // For example, with 4 strakes, band 0 sits at t = 0.125.
                float u = (band + 0.5f) / each;
                // This is the height of one band plus 12%, so neighbouring rows overlap and leave
                // no gaps.
                float rowBeam = hull.Depth / each * 1.12f;

                for (int strip = 0; strip < 3; strip++)
                {
                    Vector3 a = Point(hull, inset[strip] * outward, u, mirror);
                    Vector3 b = Point(hull, inset[strip + 1] * outward, u, mirror);
                    // The plank's width is set to follow the side's rise at that spot, so it lies
                    // in the hull surface.
                    Vector3 down = Point(hull, inset[strip] * outward, u + 0.05f, mirror) - a;
                    GameObject strip1 = Lay("beam", parent, a, b, down, rowBeam, 0.07f);
                    // An unmatched part stays white and is left untinted, keeping the copied
                    // colours.
                    if (plank != Color.white)
                    {
                        Tint(strip1, plank);
                    }
                }
            }

            // On a knarr the whole hull is carved and it says so: two friezes along the planking.
            if ((object)hull == Shipyard.Knarr && rows >= hull.Planks)
            {
                foreach (float inward in new[] { 1.12f, 1.26f })
                {
                    for (int mirror = -1; mirror <= 1; mirror += 2)
                    {
                        const int dashes = 6;
                        for (int k = 0; k < dashes; k++)
                        {
                            // There are six dashes from u = -0.64 to 0.64 on each side, at heights
                            // 1.12 and 1.26. Both are above the side's top.
                            float u = -0.64f + 1.28f * k / dashes;
                            float to = -0.64f + 1.28f * (k + 1) / dashes;
                            Tint(
                                Lay("beam", parent, Point(hull, u, inward, mirror), Point(hull, to, inward, mirror), Vector3.up, 0.24f, 0.07f),
                                plank == Color.white ? new Color(0.92f, 0.88f, 0.82f) : plank);
                        }
                    }
                }
            }

            // The deck goes down in boards, one per unit done, each a little narrower than the hull there.
            int boards = plan.Done[2];
            int across = Mathf.Max(1, hull.Slots[2].Units);
            for (int i = 0; i < boards; i++)
            {
                // Each board covers 1.64/across of the hull. Boards run from the stern end (u =
                // -0.82) forward.
                float u0 = -0.82f + 1.64f * i / across;
                float u1 = -0.82f + 1.64f * (i + 1) / across;
                float u = (u0 + u1) * 0.5f;
                // This is the breadth at deck height (t = 0.8), times 0.92. For example, with a
                // Beam of 4 at the middle it is 2 × 2 × (0.3 + 0.7·√0.8) × 0.92 ≈ 3.41.
                float width = 2f * HalfWidth(hull, u) * (0.3f + 0.7f * Mathf.Sqrt(0.8f)) * 0.92f;

                GameObject board = Lay("floor", parent, new Vector3(0f, deck, zc + u0 * length * 0.5f), new Vector3(0f, deck, zc + u1 * length * 0.5f), Vector3.right, width, 0.08f);
                if (Shipyard.PartOf(hull, 2, plan.Choice[2]).Key == "deck_plain")
                {
                    Tint(board, new Color(0.92f, 0.86f, 0.78f));
                }
            }

            // The slots after the deck are the fittings: masts, sails, rudders, rails, cargo, benches and guns.
            for (int slot = 3; slot < hull.Slots.Length; slot++)
            {
                if (plan.Done[slot] > 0)
                {
                    Dress(parent, plan, slot, deck, zc);
                }
            }
        }

        // The looks of one fitting slot that has any work done on it.
        private static void Dress(Transform parent, Shipyard.Plan plan, int slot, float deck, float zc)
        {
            Shipyard.Hull hull = plan.Hull;
            Shipyard.Slot frame = hull.Slots[slot];
            Shipyard.Part part = Shipyard.PartOf(hull, slot, plan.Choice[slot]);
            float length = hull.Length;
            // Positive z is towards the bow, so this point is 5% of the length ahead of the
            // middle. The mast and sail share it.
            float aft = zc + length * 0.05f;

            switch (frame.Kind)
            {
                case Shipyard.Kind.Mast:
                    Lay("log", parent, new Vector3(0f, deck, aft), new Vector3(0f, deck + hull.MastHeight, aft), Vector3.forward, 0.32f, 0.32f);
                    break;

                // A cross-tree near the masthead and the yard under it, laid across the ship's beam and as
                // wide as the sail's cut says.
                case Shipyard.Kind.Sail:
                    float sailTop = deck + hull.MastHeight - 0.8f;
                    ShipBook.Cloth cut = ShipBook.ClothOf(part.Key);
                    // The cut's Span is a share of the beam, measured each way from the centre
                    // line. Without a cut, 0.55 is used.
                    float span = hull.Beam * (cut != null ? cut.Span : 0.55f);
                    Lay("beam", parent, new Vector3(-span, sailTop, aft + 0.25f), new Vector3(span, sailTop, aft + 0.25f), Vector3.up, 0.18f, 0.18f);

                    // The yard the sail hangs under, tinted with the cut's frame colour.
                    GameObject yard = Lay("beam", parent, new Vector3(-span * 0.95f, sailTop - 0.25f, aft + 0.28f), new Vector3(span * 0.95f, sailTop - 0.25f, aft + 0.28f), Vector3.up, 0.42f, 0.32f);

                    Color timber = cut != null ? cut.Frame : new Color(0.9f, 0.85f, 0.72f);
                    Tint(yard, timber);
                    break;

                case Shipyard.Kind.Rudder:
                    // A stock from the top of the stern down past the keel, and a blade at its foot.
                    Vector3 hung = Point(hull, -0.9f, 1f, 1) + new Vector3(0f, 0.3f, 0f);
                    // The foot is off the centre line by 0.18 of the beam and 0.3 under the keel,
                    // near the stern end.
                    Vector3 keel = new Vector3(hull.Beam * 0.18f, KeelY - 0.3f, zc - length * 0.48f);
                    Lay("pole", parent, hung, keel, Vector3.forward, 0.18f, 0.18f);
                    Lay("beam", parent, keel + new Vector3(0f, 1f, 0f), keel, Vector3.forward, part.Key == "rudder_wide" ? 0.9f : 0.6f, 0.08f);
                    break;

                // An iron rail along each side, with shields hung on it where the part calls for them.
                case Shipyard.Kind.Rails:
                    for (int side = -1; side <= 1; side += 2)
                    {
                        Vector3 from = Point(hull, -0.8f, 1.05f, side);
                        for (int i = 1; i <= 4; i++)
                        {
                            Vector3 to = Point(hull, -0.8f + 1.6f * i / 4f, 1.05f, side);
                            Tint(Lay("beam", parent, from, to, Vector3.up, 0.2f, 0.12f), Iron);
                            from = to;
                        }

                        if (part.Mount == 6)
                        {
                            // There are nine shields from u = -0.62 to 0.54.
                            for (int k = 0; k < 9; k++)
                            {
                                Vector3 foot = Point(hull, -0.62f + 1.16f * k / 8f, 1.05f, side) + Vector3.up * 0.4f;
                                Disc("shield", parent, foot, Vector3.right * side, 0.74f);
                            }
                        }
                        else if (part.Bit == 4)
                        {
                            // Eight painted shields along each rail.
                            for (int k = 0; k < 8; k++)
                            {
                                // There are eight shields spread over u = -0.6 to 0.6. Paint
                                // colours repeat when there are fewer colours than shields.
                                Vector3 set = Point(hull, -0.6f + 1.2f * k / 7f, 1.05f, side) + new Vector3(side * 0.05f, 0.1f, 0f);
                                Tint(Disc("shield", parent, set, Vector3.right * side, 0.62f), ShipyardLooks.ShieldPaint[k % ShipyardLooks.ShieldPaint.Length]);
                            }
                        }
                    }

                    break;

                // A chest for stores, a barrel for the rest, each cargo slot on its own spot of the deck.
                case Shipyard.Kind.Cargo:
                    int shelf = CargoIndex(hull, slot);
                    // Cargo slots alternate sides. Each later one moves 0.15 of the half length
                    // further towards the stern.
                    Vector3 place = new Vector3((shelf % 2 == 0 ? -0.5f : 0.5f) * hull.Beam * 0.25f, deck, zc - length * 0.5f * (0.3f + 0.15f * shelf));
                    Put(part.Bit == 10 || (object)part == Shipyard.CargoStores ? "chest" : "barrel", parent, place, Quaternion.identity, new Vector3(0.9f, 0.8f, 0.7f));
                    break;

                // One bench per unit done, alternating sides.
                case Shipyard.Kind.Benches:
                    for (int i = 0; i < plan.Done[slot]; i++)
                    {
                        int side = i % 2 == 0 ? -1 : 1;
                        // The integer division pairs benches. For example, benches 0 and 1 sit at
                        // u = 0.3, and benches 2 and 3 at 0.05.
                        float u = 0.3f - 0.25f * (i / 2);
                        Vector3 spot = new Vector3(side * HalfWidth(hull, u) * 0.45f, deck, zc + u * length * 0.5f);
                        Put("bench", parent, spot, Quaternion.Euler(0f, side * 90f, 0f), new Vector3(1.4f, 0.6f, 0.5f));
                    }

                    break;

                case Shipyard.Kind.Bow:
                    if (part.Mount == 2)
                    {
                        Put("turret", parent, new Vector3(0f, deck, BowZ(hull)), Quaternion.identity, TurretRoom(hull.Beam, 1.7f));
                    }
                    else if (part.Mount == 1)
                    {
                        // A ram stands proud of the stem rather than being the stem.
                        Vector3 root = new Vector3(0f, KeelY + hull.Depth * 0.35f, zc + length * 0.47f);
                        Tint(Lay("beam", parent, root, new Vector3(0f, KeelY + hull.Depth * 0.3f, zc + length * 0.5f + 1.2f), Vector3.up, 0.35f, 0.3f), Dark);
                    }
                    else if (part.Mount == 7)
                    {
                        // Standing on the deck at the bow rather than hanging off the stem.
                        DragonLook(parent, new Vector3(0f, deck + 0.9f, zc + length * 0.5f - 1.1f), Vector3.forward, 0.9f);
                    }
                    else if (part.Mount == 4)
                    {
                        HarpoonLook(parent, new Vector3(0f, deck, BowZ(hull)), Vector3.forward, 1f);
                    }
                    else if (part.Mount == 5)
                    {
                        SlingLook(parent, new Vector3(0f, deck, BowZ(hull)), Vector3.forward, 0.95f);
                    }
                    break;

                case Shipyard.Kind.Side:
                    // The side anchor is at the top of the side, just ahead of the middle, on the
                    // slot's own side.
                    Vector3 anchor = Point(hull, 0.1f, 1f, frame.Side);
                    if (part.Mount == 2)
                    {
                        Put("turret", parent, new Vector3(anchor.x * 0.7f, deck, anchor.z), Quaternion.Euler(0f, frame.Side * 90f, 0f), TurretRoom(hull.Beam * 0.9f, 1.5f));
                    }
                    else if (part.Mount == 3)
                    {
                        // A stubby pole poking out from the top of the side where the gun goes.
                        Tint(Lay("pole", parent, anchor, anchor + new Vector3(frame.Side * 0.8f, 0.3f, 0f), Vector3.forward, 0.08f, 0.08f), Dark);
                    }
                    else if (part.Mount == 4)
                    {
                        HarpoonLook(parent, new Vector3(anchor.x * 0.7f, deck, anchor.z), Vector3.right * frame.Side, 1f);
                    }
                    else if (part.Mount == 5)
                    {
                        SlingLook(parent, new Vector3(anchor.x * 0.6f, deck, anchor.z), Vector3.right * frame.Side, 0.9f);
                    }
                    else if (part.Mount == 8)
                    {
                        Vector3 out1 = Point(hull, -0.6f, 1f, frame.Side);
                        HornLook(parent, new Vector3(out1.x * 0.7f, deck, out1.z), Vector3.right * frame.Side, 0.9f);
                    }

                    break;
            }
        }

        // How many cargo slots come before this one.
        private static int CargoIndex(Shipyard.Hull hull, int slot)
        {
            // Counting starts at zero, so the first cargo slot gets 0.
            int rank = 0;
            for (int earlier = 0; earlier < slot; earlier++)
            {
                if (hull.Slots[earlier].Kind == Shipyard.Kind.Cargo)
                {
                    rank++;
                }
            }

            return rank;
        }


        // The mounted fittings of a finished ship, placed where the ship says its mounts are.
        internal static void Mounts(Transform parent, ShipyardShip fit)
        {
            // These are the finished ship's own measurements, not the hull formulas, so the
            // fittings follow the built ship.
            Shipyard.Hull hull = fit.Hull;
            int[] choice = fit.Choice;
            float deck = fit.DeckY;
            float length = fit.HullLength;
            float zc = fit.HullCentre;
            for (int slot = 0; slot < hull.Slots.Length; slot++)
            {
                Shipyard.Slot frame = hull.Slots[slot];
                Shipyard.Part part = Shipyard.PartOf(hull, slot, choice[slot]);
                // Mount 0 has nothing to place.
                if (part.Mount == 0)
                {
                    continue;
                }

                // The foot comes from the ship's own mount point for this slot.
                Vector3 foot = fit.MountFoot(slot);
                if (frame.Kind == Shipyard.Kind.Bow)
                {
                    if (part.Mount == 2)
                    {
                        Put("turret", parent, foot, Quaternion.identity, TurretRoom(fit.HullBeam, 1.7f));
                    }
                    else if (part.Mount == 1)
                    {
                        Vector3 at = new Vector3(0f, deck - 0.9f, zc + length * 0.44f);
                        Tint(Lay("beam", parent, at, new Vector3(0f, deck - 1.05f, zc + length * 0.5f + 1.1f), Vector3.up, 0.32f, 0.28f), Dark);
                    }
                    else if (part.Mount == 7)
                    {
                        float head = fit.HullFront - 1.1f;
                        DragonLook(parent, new Vector3(0f, fit.FloorAt(0f, head) + 0.9f, head), Vector3.forward, 0.9f);
                    }
                    else if (part.Mount == 4)
                    {
                        HarpoonLook(parent, foot, Vector3.forward, 1f);
                    }
                    else if (part.Mount == 5)
                    {
                        SlingLook(parent, foot, Vector3.forward, 0.95f);
                    }
                }
                else if (frame.Kind == Shipyard.Kind.Rails && part.Mount == 6)
                {
                    for (int side = -1; side <= 1; side += 2)
                    {
                        WallLook(parent, fit, side, zc - length * 0.36f, zc + length * 0.3f);
                    }
                }
                else if (frame.Kind == Shipyard.Kind.Side)
                {
                    Vector3 out1 = Vector3.right * frame.Side;
                    if (part.Mount == 2)
                    {
                        Put("turret", parent, foot, Quaternion.Euler(0f, frame.Side * 90f, 0f), TurretRoom(fit.HullBeam * 0.9f, 1.5f));
                    }
                    else if (part.Mount == 3)
                    {
                        // A stubby pole flush with the hull's side, sticking out where the gun goes.
                        float half = fit.HalfWidthAt(foot.z);
                        // The socket is set 0.1 inside the ship's measured half width at that z,
                        // so the pole starts flush with the side.
                        Vector3 socket = new Vector3(frame.Side * (half - 0.1f), foot.y + 0.5f, foot.z);
                        Tint(Lay("pole", parent, socket, socket + new Vector3(frame.Side * 0.8f, 0.3f, 0f), Vector3.forward, 0.08f, 0.08f), Dark);
                    }
                    else if (part.Mount == 4)
                    {
                        HarpoonLook(parent, foot, out1, 0.95f);
                    }
                    else if (part.Mount == 5)
                    {
                        SlingLook(parent, foot, out1, 0.9f);
                    }
                    else if (part.Mount == 8)
                    {
                        HornLook(parent, foot, out1, 0.9f);
                    }
                }
            }
        }

        // A row of shields along one side between `from` and `to`, with iron beams joining their feet.
        internal static void WallLook(Transform parent, ShipyardShip fit, int side, float from, float to)
        {
            float step = 0.82f;
            Vector3 last = Vector3.zero;
            bool has = false;
            // The first shield is half a step in, then one every 0.82, stopping before `to`.
            for (float z = from + step * 0.5f; z < to; z += step)
            {
                float top = fit.FloorAt(0f, z) + 0.85f;
                // This is the ship's breadth at that height, plus 0.03 so the shield sits just
                // outside the side.
                float x = fit.HalfWidthAt(z, top) + 0.03f;
                Vector3 at = new Vector3(side * x, top, z);
                Disc("shield", parent, at, Vector3.right * side, 0.78f);
                Vector3 bottom = at + new Vector3(-side * 0.08f, -0.42f, 0f);
                // Iron beams join the foot of each shield to the one before. The first shield has
                // nothing to join to.
                if (has)
                {
                    Tint(Lay("beam", parent, last, bottom, Vector3.up, 0.16f, 0.12f), Iron);
                }
                last = bottom;
                has = true;
            }
        }

        private sealed class Template
        {
            internal GameObject Holder;
            internal Bounds Box;
        }
    }
}
