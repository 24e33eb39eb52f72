/*
 * Builds a hammer-placed mooring post from a cloned log pole and holds the logic that ties a ship
 * to it. Register runs once when vanilla prefabs are ready: it clones the pole, reshapes it
 * through Shape, Dress, Fit and Copy, adds MooringPostPost and registers the piece behind On. A
 * tie is three values in the ship's ZDO: Tie writes them after taking ownership, Moored and Tied
 * read them, and Clear sets them back to zero. Hold and Rope take a ship with its ZDO: Hold pulls
 * the rigidbody back toward the stored position and yaw, and Rope draws a sagging line from the
 * post to the hull. Static state is shared across posts and ships: the All list of live posts,
 * plus the Ropes and Checked dictionaries keyed by ship instance ID.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace CysaRa.Content
{
    /// <summary>
    /// A post for tying a boat. The tie is kept in the boat's ZDO, so it holds
    /// on every machine and nobody has to stay near the post after using it.
    /// </summary>
    internal static class MooringPost
    {
        internal const string PrefabName = "MP_MooringPost";

        // The tie, in the ZDO: where the point is, where the boat was and the yaw it was set at.
        internal const string PostKey = "MP_ShipMoorPost";
        internal const string AtKey = "MP_ShipMoorAt";
        internal const string YawKey = "MP_ShipMoorYaw";

        private const string BasePrefab = "wood_pole_log";
        private const string RopeName = "MP_MooringRope";

        /// <summary>
        /// Seconds between checks in Gone on whether a boat's post still stands.
        /// </summary>
        private const float CheckEvery = 2f;
        /// <summary>
        /// With 9 points the rope has 8 segments, so t in Rope steps by 0.125.
        /// </summary>
        private const int RopePoints = 9;
        /// <summary>
        /// Used both as the rope's droop at its middle and as the factor passed to Drag and Ease in
        /// Hold.
        /// </summary>
        private const float Sag = 0.35f;

        /// <summary>
        /// PostHigh is the top snap point and the snow cap height, and PostThick scales the log
        /// across its axis. PegLong is also the vertical centre of the log and the collider.
        /// </summary>
        internal const float PostHigh = 1.6f;
        internal const float PostSunk = 0.4f;
        internal const float PostThick = 1.15f;
        internal const float PostWidth = 0.42f;
        internal const float PegAt = 1.15f;
        internal const float PegLong = 0.6f;
        internal const float PegShort = 0.45f;
        internal const float PegThick = 0.42f;

        /// <summary>
        /// Screen-relative heights for the two LOD levels: the near set shows above 14% of screen
        /// height, the far set down to 3%.
        /// </summary>
        internal const float NearLod = 0.14f;
        internal const float FarLod = 0.03f;

        internal static Synced<bool> Enabled;

        internal static bool On
        {
            // A null setting reads as off, and On is also false whenever ShipAnchor.CanHold is
            // false, so piece gating and every tie action follow both.
            get { return Enabled != null && Enabled.Value && ShipAnchor.CanHold; }
        }

        private static bool _hooked;
        private static bool _registered;

        internal static void Init()
        {
            // Keeps Register from being subscribed more than once if Init is called again.
            if (_hooked) return;
            _hooked = true;
            PrefabManager.OnVanillaPrefabsAvailable += Register;
        }

        private static void Register()
        {
            // Register does its work at most once, even if the event is raised again.
            if (_registered) return;
            _registered = true;
            try
            {
                GameObject post = PrefabManager.Instance.CreateClonedPrefab(PrefabName, BasePrefab);
                // A failed clone, or one without a Piece, registers nothing.
                if (post == null || post.GetComponent<Piece>() == null)
                {
                    Plugin.Log.LogWarning("Could not clone '" + BasePrefab + "', so the mooring post is left out.");
                    return;
                }

                Piece piece = post.GetComponent<Piece>();
                piece.m_allowedInDungeons = false;
                piece.m_canBeRemoved = true;

                // Shape returns false before it changes anything, so on failure the clone stays an
                // unaltered log pole.
                if (!Shape(post))
                {
                    // Left as a log pole, which is still a working post.
                    Plugin.Log.LogWarning("The mooring post kept the plain log pole look, the game's pole is not built the way it used to be.");
                }

                // Gives the piece its hover and interact handling, and each instance adds itself
                // to All.
                post.AddComponent<MooringPostPost>();

                PieceConfig cfg = new PieceConfig();
                cfg.Name = Loc.Token("moor_piece_name");
                cfg.Description = Loc.Token("moor_piece_desc");
                cfg.PieceTable = PieceTables.Hammer;
                cfg.Category = PieceCategories.Misc;
                cfg.CraftingStation = CraftingStations.Workbench;
                cfg.Requirements = new RequirementConfig[] {
                    new RequirementConfig { Item = "Wood", Amount = 4, Recover = true },
                    new RequirementConfig { Item = "LeatherScraps", Amount = 2, Recover = true } };

                CustomPiece custom = new CustomPiece(post, false, cfg);
                // The gate is a lambda, so it reads On whenever it is asked, not once here.
                Features.TrackGated(custom, () => On);

                if (PieceManager.Instance.AddPiece(custom))
                {
                    Plugin.Log.LogInfo("Registered the mooring post.");
                }
            }
            catch (Exception e)
            {
                // Any exception leaves the piece out, and _registered stays true, so it is not
                // tried again.
                Plugin.Log.LogWarning("Could not make the mooring post, so it is left out. " + e.Message);
            }
        }

        // Reshapes the cloned log pole into a thicker post with pegs, moves the
        // snow cap, the snap points and the collider to fit it, and sets the
        // LODs. False if the pole is not built the way this expects.
        internal static bool Shape(GameObject prefab)
        {
            // Needs both an LODGroup on the root and a child named New; both are checked before
            // any change.
            LODGroup owner = prefab.GetComponent<LODGroup>();
            Transform group = prefab.transform.Find("New");
            if (owner == null || group == null)
            {
                return false;
            }

            // Renderers from both the normal and the broken form are gathered, so one LOD group
            // covers both.
            List<Renderer> near = new List<Renderer>();
            List<Renderer> far = new List<Renderer>();
            if (!Dress(group, near, far))
            {
                return false;
            }

            // The worn and broken form gets the same parts.
            Transform broken = prefab.transform.Find("WornBroken");
            if (broken != null)
            {
                // The result is ignored, so a broken form without the expected meshes keeps its
                // old look.
                Dress(broken, near, far);
            }

            // Only direct children are visited.
            foreach (Transform child in prefab.transform)
            {
                // The snow cap sits on the top of the post, widened to match it.
                if (child.name.StartsWith("pole_top_snow", StringComparison.Ordinal))
                {
                    // Puts the cap at 1.56, just under the 1.6 top, and widens only x and z by
                    // 1.15.
                    child.localPosition = new Vector3(0f, PostHigh - 0.04f, 0f);
                    child.localScale = new Vector3(child.localScale.x * PostThick, child.localScale.y, child.localScale.z * PostThick);

                    Renderer snow = child.GetComponent<Renderer>();
                    if (snow != null)
                    {
                        // The cap goes in the near list only, so it is not drawn at the far LOD.
                        near.Add(snow);
                    }
                    continue;
                }

                if (child.name == "$hud_snappoint_top")
                {
                    child.localPosition = new Vector3(0f, PostHigh, 0f);
                    continue;
                }

                if (child.name == "$hud_snappoint_bottom")
                {
                    child.localPosition = Vector3.zero;
                    continue;
                }

                // Any other child with a BoxCollider is reset and resized: 2 tall around y 0.6, so
                // it spans -0.4 to 1.6, matching PostSunk below the base and PostHigh at the top.
                BoxCollider hit = child.GetComponent<BoxCollider>();
                if (hit != null)
                {
                    child.localPosition = Vector3.zero;
                    child.localRotation = Quaternion.identity;
                    child.localScale = Vector3.one;

                    hit.center = new Vector3(0f, PegLong, 0f);
                    hit.size = new Vector3(PostWidth, 2f, PostWidth);
                }
            }

            // Replaces the pole's LOD levels entirely with the two lists built above.
            owner.SetLODs(new LOD[] { new LOD(NearLod, near.ToArray()), new LOD(FarLod, far.ToArray()) });
            owner.RecalculateBounds();
            return true;
        }

        // Fits the log and its far mesh to the post and adds the pegs. The axis
        // the log mesh stands along is read from its rotation, so the parts are
        // sized along that axis wherever the game's pole put it.
        private static bool Dress(Transform group, List<Renderer> near, List<Renderer> far)
        {
            MeshFilter headN = null;
            MeshFilter headF = null;
            // Takes the first VerticalLog and VerticalLog_lod meshes found, inactive children
            // included.
            foreach (MeshFilter filter in group.GetComponentsInChildren<MeshFilter>(true))
            {
                string mesh = filter.sharedMesh != null ? filter.sharedMesh.name : "";
                if (mesh == "VerticalLog" && headN == null)
                {
                    headN = filter;
                }
                else if (mesh == "VerticalLog_lod" && headF == null)
                {
                    headF = filter;
                }
            }
            // Copy clones the near log and reads its MeshRenderer, so that renderer must exist;
            // all checks come before any part is moved.
            if (headN == null || headF == null || headN.GetComponent<MeshRenderer>() == null)
            {
                return false;
            }

            // The original log's rotation is reused for every part, so each part stands or lies
            // the way that mesh was built.
            Quaternion rotation = headN.transform.localRotation;
            int along = Along(rotation);

            // The log keeps length 1 along its axis, is 1.15 thick, and is centred at y 0.6, the
            // same as the collider.
            Fit(headN.transform, rotation, along, 1f, PostThick, new Vector3(0f, PegLong, 0f));
            Fit(headF.transform, rotation, along, 1f, PostThick, new Vector3(0f, PegLong, 0f));
            near.Add(headN.GetComponent<Renderer>());
            near.Add(headF.GetComponent<Renderer>());

            // The pegs are copies of the log, turned across the post.
            Quaternion across = Quaternion.AngleAxis(90f, Vector3.forward) * rotation;
            // Turning the upright log 90° about forward lays the peg along x. Turning it about
            // right lays peg_cross along z, 0.084 lower, at 1.066.
            Quaternion upright = Quaternion.AngleAxis(90f, Vector3.right) * rotation;
            near.Add(Copy(headN, group, "peg", headN.sharedMesh, across, along, PegLong, PegThick,
                                new Vector3(0f, PegAt, 0f), true));
            near.Add(Copy(headN, group, "peg_cross", headN.sharedMesh, upright, along, PegShort, PegThick,
                                new Vector3(0f, PegAt - 0.084f, 0f), true));
            // The far LOD gets its own copies carrying the low mesh, and peg_far casts no shadow.
            // The fitted headF renderer itself is placed in the near list.
            far.Add(Copy(headN, group, "post_far", headF.sharedMesh, rotation, along, 1f, PostThick,
                                new Vector3(0f, PegLong, 0f), true));
            far.Add(Copy(headN, group, "peg_far", headF.sharedMesh, across, along, PegLong, PegThick,
                        new Vector3(0f, PegAt, 0f), false));
            return true;
        }

        // The local axis that the rotation turns closest to straight up.
        private static int Along(Quaternion rotation)
        {
            // Compares each local axis after rotation against up, using the absolute value so an
            // upside-down axis still counts. For a log turned 90° about x, local z maps to down,
            // so 2 is returned. Ties keep the lower index.
            Vector3[] axes = new Vector3[] { Vector3.right, Vector3.up, Vector3.forward };
            int best = 1;
            float most = -1f;
            for (int i = 0; i < 3; i++)
            {
                float standing = Mathf.Abs(Vector3.Dot(rotation * axes[i], Vector3.up));
                if (standing > most)
                {
                    most = standing;
                    best = i;
                }
            }
            return best;
        }

        private static void Fit(Transform part, Quaternion rotation, int along, float length, float thick, Vector3 at)
        {
            // Uniform thickness, then the along component is overwritten. For example along 1,
            // length 0.6 and thick 0.42 give (0.42, 0.6, 0.42).
            Vector3 scale = new Vector3(thick, thick, thick);
            scale[along] = length;
            part.localRotation = rotation;
            part.localScale = scale;
            part.localPosition = at;
        }

        private static Renderer Copy(MeshFilter source, Transform group, string name, Mesh mesh,
                                     Quaternion rotation, int along, float length, float thick,
                                     Vector3 at, bool shadows)
        {
            // Clones the near log with its components under group, then swaps in the given mesh,
            // so every copy shares the near log's renderer setup.
            GameObject made = Object.Instantiate(source.gameObject, group);
            made.name = name;
            Fit(made.transform, rotation, along, length, thick, at);
            made.GetComponent<MeshFilter>().sharedMesh = mesh;

            MeshRenderer looks = made.GetComponent<MeshRenderer>();
            looks.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
            return looks;
        }

        // ------------------------------------------------- holding the boat ---
        // Only ships with this post's point set count as moored.
        internal static bool Moored(ZDO zdo)
        {
            // The zero vector means unset; Clear writes it back.
            return zdo != null && zdo.GetVec3(PostKey, Vector3.zero) != Vector3.zero;
        }

        /// <summary>
        /// Filled and emptied by MooringPostPost in Awake and OnDestroy, and searched by Gone.
        /// </summary>
        internal static readonly List<MooringPostPost> All = new List<MooringPostPost>();

        /// <summary>
        /// One rope per ship on this machine, keyed by the ship's instance ID.
        /// </summary>
        private static readonly Dictionary<int, LineRenderer> Ropes = new Dictionary<int, LineRenderer>();

        internal static bool Tied(Ship ship)
        {
            if (!On || ship == null)
            {
                return false;
            }

            ZNetView nview = ship.GetComponent<ZNetView>();
            return nview != null && nview.IsValid() && Moored(nview.GetZDO());
        }

        // ------------------------------------------------------- the boats ---
        internal static List<Ship> Ships()
        {
            List<Ship> found = new List<Ship>();
            // Ship.Instances holds IMonoUpdater entries, and the cast keeps only ships. Each call
            // builds a new list.
            foreach (IMonoUpdater update in Ship.Instances)
            {
                Ship boat = update as Ship;
                if (boat != null)
                {
                    found.Add(boat);
                }
            }
            return found;
        }

        // Horizontal distance from the outside of the hull footprint to a point.
        internal static float Gap(Ship ship, Vector3 point)
        {
            // Without a float collider this falls back to the horizontal distance from the ship's
            // centre.
            BoxCollider box = ship.m_floatCollider;
            if (box == null)
            {
                Vector3 off = ship.transform.position - point;
                off.y = 0f;
                return off.magnitude;
            }

            // Moves the point into box space relative to the box centre. Scaling x and z by the
            // absolute lossy scale brings the offset and half sizes back to world size; y is left
            // alone since only the horizontal footprint is used.
            Vector3 local = box.transform.InverseTransformPoint(point) - box.center;
            Vector3 scale = box.transform.lossyScale;
            Vector3 half = Vector3.Scale(box.size * 0.5f,
                new Vector3(Mathf.Abs(scale.x), 1f, Mathf.Abs(scale.z)));
            local = Vector3.Scale(local, new Vector3(Mathf.Abs(scale.x), 1f, Mathf.Abs(scale.z)));
            return MooringMath.Gap(local.x, local.z, half.x, half.z);
        }

        // The boat already tied to this exact post, if any.
        internal static Ship TiedHere(Vector3 top)
        {
            foreach (Ship ship in Ships())
            {
                ZNetView nview = ship.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid())
                {
                    continue;
                }

                // Only a stored post that MooringMath.Same matches to this top counts, and the
                // first matching ship is returned.
                Vector3 post = nview.GetZDO().GetVec3(PostKey, Vector3.zero);
                if (post != Vector3.zero && MooringMath.Same(post.x, post.y, post.z, top.x, top.y, top.z))
                {
                    return ship;
                }
            }
            return null;
        }

        // The nearest boat in reach that is not moored already.
        internal static Ship Nearest(Vector3 top)
        {
            Ship best = null;
            float gap = float.MaxValue;
            foreach (Ship ship in Ships())
            {
                ZNetView nview = ship.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid() || Moored(nview.GetZDO()))
                {
                    continue;
                }

                float off = Gap(ship, top);
                // Boats out of reach are skipped, and on an equal gap the boat found first is
                // kept.
                if (!MooringMath.InReach(off, false) || off >= gap)
                {
                    continue;
                }

                gap = off;
                best = ship;
            }
            return best;
        }

        // --------------------------------------------------------- tying up ---
        // Stores the post, the boat's position and its yaw, then stops the boat.
        internal static bool Tie(Ship ship, Vector3 top)
        {
            ZNetView nview = ship != null ? ship.GetComponent<ZNetView>() : null;
            if (nview == null || !nview.IsValid())
            {
                return false;
            }

            // The ZDO can only be written by its owner. Ownership is claimed, then checked again,
            // and if it has not passed to this machine nothing is written.
            if (!nview.IsOwner())
            {
                nview.ClaimOwnership();
            }

            if (!nview.IsOwner())
            {
                return false;
            }

            ZDO zdo = nview.GetZDO();
            zdo.Set(PostKey, top);
            // The ship's position and yaw at this moment become the target that Hold pulls back
            // to.
            zdo.Set(AtKey, ship.transform.position);
            zdo.Set(YawKey, ship.transform.eulerAngles.y);

            ship.Stop();
            return true;
        }

        // Cast off by hand.
        internal static bool CastOff(Ship ship)
        {
            ZNetView nview = ship != null ? ship.GetComponent<ZNetView>() : null;
            if (nview == null || !nview.IsValid())
            {
                return false;
            }

            if (!nview.IsOwner())
            {
                nview.ClaimOwnership();
            }

            if (!nview.IsOwner())
            {
                return false;
            }

            Clear(nview.GetZDO());
            return true;
        }

        private static void Clear(ZDO zdo)
        {
            // Zeroing the post makes Moored false, which ends Hold and hides the rope.
            zdo.Set(PostKey, Vector3.zero);
            zdo.Set(AtKey, Vector3.zero);
            zdo.Set(YawKey, 0f);
        }

        // Drags a tied boat back to where it was tied and eases it to the
        // heading it was tied at. The tie is dropped if it snapped or the post is gone.
        internal static void Hold(Ship ship, ZDO zdo, Rigidbody body)
        {
            Vector3 post = zdo.GetVec3(PostKey, Vector3.zero);

            Vector3 anchor = ship.transform.position;
            // With no stored position the target defaults to the current one, giving a zero
            // offset. The y part is dropped so only horizontal drift is corrected.
            Vector3 to = zdo.GetVec3(AtKey, anchor) - anchor;
            to.y = 0f;
            // The tie is cleared when MooringMath.Snapped reports the drift, or when Gone reports
            // the post missing.
            if (MooringMath.Snapped(to.x, to.z) || Gone(ship, post))
            {
                Clear(zdo);
                return;
            }
            ShipAnchor.Drag(body, to, 1.2f, 3f, Sag);

            // The yaw difference from MooringMath.Turn feeds Spin. Ease then blends the current y
            // spin toward that value by Sag, and x and z spin are kept, so roll and pitch stay
            // free.
            float eased = MooringMath.Turn(
                ship.transform.eulerAngles.y,
                zdo.GetFloat(YawKey, ship.transform.eulerAngles.y));
            float spin = body.angularVelocity.y;
            spin = MooringMath.Ease(spin, MooringMath.Spin(eased, 1f, PostSunk), Sag);
            body.angularVelocity = new Vector3(body.angularVelocity.x, spin, body.angularVelocity.z);
        }

        // Whether the post is really gone, checked every few seconds per boat
        // and only when the post's zone is loaded.
        private static readonly Dictionary<int, float> Checked = new Dictionary<int, float>();

        private static bool Gone(Ship ship, Vector3 post)
        {
            // Between checks this returns false, so the post counts as standing for up to 2
            // seconds after it goes.
            int now = ship.GetInstanceID();
            float next;
            if (Checked.TryGetValue(now, out next) && Time.time < next)
            {
                return false;
            }
            // Past 256 entries every timer is forgotten, and each boat is checked again on its
            // next call.
            if (Checked.Count > 256)
            {
                Checked.Clear();
            }
            Checked[now] = Time.time + CheckEvery;

            // With the post's zone not loaded its piece cannot be found, so the tie is kept
            // instead of dropped.
            if (ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(post))
            {
                return false;
            }

            // The post counts as gone only if no standing post in All has a top matching the
            // stored point.
            foreach (MooringPostPost pole in All)
            {
                if (pole == null || !pole.Standing)
                {
                    continue;
                }
                Vector3 top = pole.Top;
                if (MooringMath.Same(post.x, post.y, post.z, top.x, top.y, top.z))
                {
                    return false;
                }
            }
            return true;
        }

        // --------------------------------------------------------- the rope ---
        // Drawn between the two ends every frame, and only on this machine.
        private static readonly Vector3[] Points = new Vector3[RopePoints];

        internal static void Rope(Ship ship, ZDO zdo, bool moored)
        {
            // Unmoored ropes are disabled, not destroyed, so they can be turned on again.
            if (!moored)
            {
                Hide(ship);
                return;
            }

            if (GUIManager.IsHeadless())
            {
                return;
            }

            int id = ship.GetInstanceID();
            LineRenderer rope;
            // Makes a new rope when none is stored or the stored one has been destroyed.
            if (!Ropes.TryGetValue(id, out rope) || rope == null)
            {
                rope = Make(ship);
                if (rope == null)
                {
                    return;
                }
                // Past 128 entries the map is forgotten. Ropes already made stay on their ships,
                // and Make finds them again by name.
                if (Ropes.Count > 128)
                {
                    Ropes.Clear();
                }
                Ropes[id] = rope;
            }

            Vector3 post = zdo.GetVec3(PostKey, Vector3.zero);
            Vector3 cleat = Cleat(ship, post);
            for (int i = 0; i < RopePoints; i++)
            {
                float t = i / (RopePoints - 1f);
                // Droop is Sag × 4t(1 − t): 0 at both ends, 0.2625 at i 2, and the full 0.35 at
                // the middle point i 4.
                Points[i] = Vector3.Lerp(post, cleat, t) + Vector3.down * (Sag * 4f * t * (1f - t));
            }

            rope.positionCount = RopePoints;
            rope.SetPositions(Points);
            if (!rope.enabled)
            {
                rope.enabled = true;
            }
        }

        // Off with the rope.
        internal static void Hide(Ship ship)
        {
            LineRenderer rope;
            if (ship != null && Ropes.TryGetValue(ship.GetInstanceID(), out rope) && rope != null && rope.enabled)
            {
                rope.enabled = false;
            }
        }

        // The point on top of the hull nearest the post.
        private static Vector3 Cleat(Ship ship, Vector3 post)
        {
            BoxCollider box = ship.m_floatCollider;
            if (box == null)
            {
                // Without a float collider the rope ends one unit above the ship's centre.
                return ship.transform.position + Vector3.up;
            }

            // In box space x and z are clamped into the footprint and y is set to the top face, so
            // a post off to one side gives a point on that edge of the deck. TransformPoint then
            // applies the box's scale.
            Vector3 local = box.transform.InverseTransformPoint(post);
            Vector3 half = box.size * 0.5f;
            local.x = Mathf.Clamp(local.x, box.center.x - half.x, box.center.x + half.x);
            local.z = Mathf.Clamp(local.z, box.center.z - half.z, box.center.z + half.z);
            local.y = box.center.y + half.y;
            return box.transform.TransformPoint(local);
        }

        private static LineRenderer Make(Ship ship)
        {
            Transform found = ship.transform.Find(RopeName);
            // Reuses a rope child the ship already has. SetParent with false keeps its local
            // transform.
            GameObject made = found != null ? found.gameObject : new GameObject(RopeName);
            made.transform.SetParent(ship.transform, false);

            LineRenderer rope = made.GetComponent<LineRenderer>() ?? made.AddComponent<LineRenderer>();
            rope.useWorldSpace = true;
            rope.widthMultiplier = 0.06f;
            rope.numCapVertices = 2;
            rope.shadowCastingMode = ShadowCastingMode.Off;
            rope.receiveShadows = false;

            // If no material was found, the renderer keeps its default.
            Material look = Look();
            if (look != null)
            {
                rope.sharedMaterial = look;
            }
            rope.startColor = new Color(0.45f, 0.36f, 0.24f, 1f);
            rope.endColor = rope.startColor;
            return rope;
        }

        private static Material _ropeLook;
        private static bool _ropeSought;

        private static Material Look()
        {
            // The shader is searched for once. If it is missing, null is cached and the search is
            // not repeated.
            if (_ropeSought)
            {
                return _ropeLook;
            }
            _ropeSought = true;

            Shader flat = Shader.Find("Sprites/Default");
            if (flat != null)
            {
                _ropeLook = new Material(flat) { name = RopeName, color = new Color(0.45f, 0.36f, 0.24f, 1f) };
            }
            return _ropeLook;
        }
    }
}
