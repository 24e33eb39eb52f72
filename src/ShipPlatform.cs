/*
 * Fixes building pieces to a ship's hull, carries them with it, and releases them when the hull is
 * removed or the feature is switched off. Place checks the piece and the hull, saves the hull id
 * and the piece's pose relative to the hull in the piece's ZDO, then parents the piece under the
 * craft. Remember and Gather read those saved keys back and put such pieces in the Waiting queue.
 * Tick then runs Settle, which attaches queued pieces once their hull is loaded, and Keep, which
 * puts every carried piece back at its saved pose each beat. Hulls, Held and Waiting are shared
 * static bookkeeping that Strip and Release empty again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Building pieces fixed to a ship and carried with it. Each carried piece stores the hull it belongs to and its
    /// position and rotation relative to that hull. While a hull carries anything, its centre of mass and inertia are
    /// held at the values measured when the first piece was fixed. When nothing is carried any more, they are reset.
    /// </summary>
    internal static class ShipPlatform
    {
        /// <summary>
        /// Keys in a piece's ZDO: the hull's ZDOID and the piece's position and rotation in the
        /// hull's local space. Together they let a piece be re-attached after a reload.
        /// </summary>
        internal const string HullKey = "MP_deck_hull";
        internal const string LocalPosKey = "MP_deck_pos";
        internal const string LocalRotKey = "MP_deck_rot";

        /// <summary>
        /// Seconds between scans, how far a point may lie from a hull volume and still count as on
        /// it, and the most pieces one hull can carry.
        /// </summary>
        private const float Beat = 0.25f;
        private const float Slack = 1.5f;
        private const int HardCap = 100;

        internal static Synced<bool> Enabled;
        internal static Synced<int> Limit;

        /// <summary>
        /// Time.time after which the next scan may run.
        /// </summary>
        private static float _next;
        /// <summary>
        /// True from the first Gather until Release, so Gather runs once per switch-on.
        /// </summary>
        private static bool _running;
        /// <summary>
        /// Shared by the warning in Tick and the notice in Hold, so at most one of the two messages
        /// is ever logged.
        /// </summary>
        private static bool _toldOnce;

        private sealed class Hull
        {
            /// <summary>
            /// Per-ship record keyed by the ship's ZDOID. Centre, Tensor and TensorTurn hold the
            /// rigidbody values read by Measure, and Pinned records whether Pin has written them
            /// back.
            /// </summary>
            internal Ship Craft;
            internal ZNetView View;
            internal Rigidbody Body;
            internal ZDOID Id;
            internal Vector3 Centre;
            internal Vector3 Tensor;
            internal Quaternion TensorTurn;
            internal bool Measured;
            internal bool Pinned;
            /// <summary>
            /// Trigger colliders that Inside uses to judge whether a point is on the deck.
            /// </summary>
            internal readonly List<Collider> Volume = new List<Collider>();
            internal readonly List<Plank> Planks = new List<Plank>();
        }

        private sealed class Plank
        {
            /// <summary>
            /// One carried piece and the pose in hull space that Keep reapplies to it.
            /// </summary>
            internal WearNTear Wear;
            internal ZNetView View;
            internal ZDOID HullId;
            internal Vector3 Local;
            internal Quaternion LocalTurn;
            internal bool Wore;
        }

        /// <summary>
        /// Held holds the ZDO uids of pieces currently attached to any hull. Settle uses it to drop
        /// duplicate queue entries.
        /// </summary>
        private static readonly Dictionary<ZDOID, Hull> Hulls = new Dictionary<ZDOID, Hull>();
        private static readonly HashSet<ZDOID> Held = new HashSet<ZDOID>();
        private static readonly List<Plank> Waiting = new List<Plank>();
        private static readonly List<Plank> Sweep = new List<Plank>();
        private static readonly List<Hull> HullSweep = new List<Hull>();

        /// <summary>
        /// Whether the synced setting asks for the feature. On is the gate that the placing,
        /// queueing and scanning code actually checks.
        /// </summary>
        internal static bool Wanted => Enabled != null && Enabled.Value;

        internal static bool On => false;

        internal static int Cap
        {
            get
            {
                // The limit is 40 when no synced value exists. Otherwise it is clamped to 1..100,
                // so 250 gives 100 and 0 gives 1.
                if (Limit == null) return 40;
                return Mathf.Clamp(Limit.Value, 1, HardCap);
            }
        }

        /// <summary>A piece already marked with a hull is kept from support wear and, when the feature is on, queued to be fixed again.</summary>
        internal static void Remember(WearNTear wear)
        {
            if (wear == null) return;
            ZNetView view = wear.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;
            ZDO zdo = view.GetZDO();
            // The hull id stored by Place. Pieces never placed on a deck return here untouched.
            ZDOID previous = zdo.GetZDOID(HullKey);
            if (previous.IsNone()) return;
            // The flag is cleared before the On check, so marked pieces are changed even while
            // nothing gets queued.
            wear.m_noSupportWear = false;
            if (!On) return;
            Plank plank = new Plank
            {
                Wear = wear,
                View = view,
                HullId = previous,
                Local = zdo.GetVec3(LocalPosKey, Vector3.zero),
                LocalTurn = zdo.GetQuaternion(LocalRotKey, Quaternion.identity),
                Wore = true
            };
            Waiting.Add(plank);
        }

        private static void Gather()
        {
            // Scans every wear piece in the loaded scene once, so pieces saved on a deck in an
            // earlier session are queued again.
            WearNTear[] all = UnityEngine.Object.FindObjectsOfType<WearNTear>();
            for (int i = 0; i < all.Length; i++) Remember(all[i]);
        }

        internal static bool CanCarry(Ship craft)
        {
            // A ship qualifies only with a valid network view and a rigidbody, because pinning and
            // ZDO writes need both.
            if (craft == null || !On) return false;
            ZNetView view = craft.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return false;
            return craft.GetComponent<Rigidbody>() != null;
        }

        /// <summary>
        /// Only pieces that wear may go on a deck. Ships, carts, bodies, terrain modifiers, wards, portals, plants and pieces
        /// that belong to the ground or the water may not.
        /// </summary>
        internal static bool Suits(Piece piece)
        {
            if (piece == null) return false;
            GameObject go = piece.gameObject;
            if (go.GetComponent<Ship>() != null || go.GetComponent<Vagon>() != null) return false;
            if (go.GetComponent<Rigidbody>() != null) return false;
            if (go.GetComponent<TerrainModifier>() != null || go.GetComponentInChildren<TerrainModifier>(true) != null)
                return false;
            if (go.GetComponent<PrivateArea>() != null || go.GetComponent<TeleportWorld>() != null || go.GetComponent<Plant>() != null)
                return false;
            if (piece.m_groundPiece || piece.m_groundOnly || piece.m_cultivatedGroundOnly || piece.m_waterPiece) return false;
            return go.GetComponent<WearNTear>() != null;
        }

        /// <summary>A point counts as on the hull when it lies within <c>Slack</c> of one of the hull's volume colliders.</summary>
        internal static bool Inside(Ship craft, Vector3 point)
        {
            Hull hull = Find(craft);
            if (hull == null) return false;
            return Inside(hull, point);
        }

        internal static bool Full(Ship craft)
        {
            Hull hull = Find(craft);
            if (hull == null) return false;
            // ShipKit.DeckWeight is added to the plank count. With Cap 40, 30 planks and a weight
            // of 10 already count as full. Find may file a new hull entry as a side effect.
            return hull.Planks.Count + ShipKit.DeckWeight(craft) >= Cap;
        }

        internal static void Place(WearNTear wear, Ship craft)
        {
            if (wear == null || craft == null || !On) return;
            if (!Suits(wear.GetComponent<Piece>()) || !CanCarry(craft)) return;
            Hull hull = Find(craft);
            // The same limit as Full, checked here so a direct call can't exceed it.
            if (hull == null || hull.Planks.Count + ShipKit.DeckWeight(craft) >= Cap) return;
            ZNetView view = wear.GetComponent<ZNetView>();
            // Only the piece's owner writes the hull keys, so a ZDO has a single writer.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            if (!Inside(hull, wear.transform.position)) return;

            Transform point = craft.transform;
            // InverseTransformPoint uses the craft's full transform. With the craft yawed 90° and
            // unit scale, a piece 2 m along world +X from its origin is stored as local (0,0,2).
            Vector3 local = point.InverseTransformPoint(wear.transform.position);
            Quaternion localTurn = Quaternion.Inverse(point.rotation) * wear.transform.rotation;
            ZDO zdo = view.GetZDO();
            // These keys must be saved before Hold so that Remember can rebuild the link after a
            // reload.
            zdo.Set(HullKey, hull.Id);
            zdo.Set(LocalPosKey, local);
            zdo.Set(LocalRotKey, localTurn);

            Plank plank = new Plank
            {
                Wear = wear,
                View = view,
                HullId = hull.Id,
                Local = local,
                LocalTurn = localTurn,
                Wore = wear.m_noSupportWear
            };
            wear.m_noSupportWear = false;
            // keepWorld is true, so the piece stays exactly where the player put it when it is
            // parented.
            Hold(hull, plank, true);
        }

        /// <summary>Whether the object is currently fixed to any hull.</summary>
        internal static bool Carried(GameObject go)
        {
            if (go == null) return false;
            // Walks every plank of every hull, so the cost grows with all carried pieces.
            foreach (KeyValuePair<ZDOID, Hull> pair in Hulls)
            {
                List<Plank> list = pair.Value.Planks;
                for (int i = 0; i < list.Count; i++)
                {
                    Plank plank = list[i];
                    if (plank.Wear != null && plank.Wear.gameObject == go) return true;
                }
            }
            return false;
        }

        internal static bool Carrying(Ship craft)
        {
            if (craft == null) return false;
            ZNetView view = craft.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return false;
            Hull hull;
            // Unlike Find, this only looks up the table and never creates an entry.
            return Hulls.TryGetValue(view.GetZDO().m_uid, out hull) && hull.Planks.Count > 0;
        }

        /// <summary>When a hull goes away, its planks are let go where they stand and queued again, and the hull is forgotten.</summary>
        internal static void LettingGo(ZNetView view)
        {
            if (view == null || view.GetZDO() == null) return;
            Hull hull;
            if (!Hulls.TryGetValue(view.GetZDO().m_uid, out hull)) return;
            // Planks are queued again rather than dropped. Settle retries them until a ship with
            // the same ZDOID is loaded again.
            Strip(hull, true);
            // Unpin runs before the entry is removed, so the rigidbody gets automatic mass
            // properties back.
            Unpin(hull);
            Hulls.Remove(hull.Id);
        }

        /// <summary>Runs the settling and keeping scan every <c>Beat</c> seconds while the feature is on.</summary>
        internal static void Tick()
        {
            // Both network singletons must exist, because the scan looks up instances and
            // ownership through them.
            if (ZNetScene.instance == null || ZNet.instance == null) return;
            if (!On)
            {
                if (Wanted && !_toldOnce)
                {
                    _toldOnce = true;
                    Plugin.Log.LogWarning("Build on ships is switched on and does nothing in this version. "
                        + "It shipped unplayed, the pieces did not travel with the hull when somebody finally sailed it, "
                        + "so it is off in the code until it can be played properly. Nothing is taken away: anything "
                        + "already fixed to a deck stays exactly where it stands and is never pulled down for want of support.");
                }
                // When the feature turns off after running, carried pieces are let go in the same
                // tick.
                if (_running) Release();
                return;
            }
            if (!_running) { _running = true; Gather(); }
            // Throttle: for example, with Beat 0.25 and Time.time 10.1, nothing runs again before
            // 10.35.
            if (Time.time < _next) return;
            _next = Time.time + Beat;
            // Settle runs first so pieces attached this beat are also placed by Keep in the same
            // pass.
            Settle();
            Keep();
        }

        private static void Settle()
        {
            if (Waiting.Count == 0) return;
            // Waiting is copied to Sweep and emptied, so pieces put back into Waiting during the
            // loop wait for the next beat instead of being looped over again.
            Sweep.Clear();
            Sweep.AddRange(Waiting);
            Waiting.Clear();
            for (int i = 0; i < Sweep.Count; i++)
            {
                Plank plank = Sweep[i];
                // Pieces that have been destroyed are dropped for good, not queued again.
                if (plank.Wear == null || plank.View == null || !plank.View.IsValid()) continue;
                GameObject go = ZNetScene.instance.FindInstance(plank.HullId);
                Ship craft = go != null ? go.GetComponent<Ship>() : null;
                if (craft == null) { Waiting.Add(plank); continue; }
                Hull hull = Find(craft);
                if (hull == null) { Waiting.Add(plank); continue; }
                // This check uses HardCap, not Cap, so re-attaching saved pieces is limited only
                // by the absolute ceiling.
                if (hull.Planks.Count >= HardCap) { Waiting.Add(plank); continue; }
                // A piece can be queued twice, once by Gather and once by Strip. It is skipped
                // here if already attached.
                if (Held.Contains(plank.View.GetZDO().m_uid)) continue;
                plank.Wear.m_noSupportWear = false;
                // keepWorld is false, so the piece snaps to its saved hull-local pose whatever its
                // world position is.
                Hold(hull, plank, false);
            }
            Sweep.Clear();
        }

        private static void Keep()
        {
            HullSweep.Clear();
            // Hulls is copied to a list because entries are removed inside the loop, which a live
            // dictionary enumeration does not allow.
            foreach (KeyValuePair<ZDOID, Hull> pair in Hulls) HullSweep.Add(pair.Value);
            for (int h = 0; h < HullSweep.Count; h++)
            {
                Hull hull = HullSweep[h];
                // The ship object is gone: its planks are freed in place and queued for a hull
                // with the same id.
                if (hull.Craft == null || hull.View == null || !hull.View.IsValid())
                {
                    Strip(hull, true);
                    Hulls.Remove(hull.Id);
                    continue;
                }
                bool owner = hull.View.IsOwner();
                List<Plank> planks = hull.Planks;
                // The loop runs backwards so RemoveAt doesn't skip the next entry.
                for (int i = planks.Count - 1; i >= 0; i--)
                {
                    Plank plank = planks[i];
                    if (plank.Wear == null || plank.View == null || !plank.View.IsValid())
                    {
                        planks.RemoveAt(i);
                        Forget(plank);
                        continue;
                    }
                    Transform mine = plank.Wear.transform;
                    // The piece is re-parented if something detached it. The pose is then forced
                    // back every beat, so it can't drift from its hull-local spot.
                    if (mine.parent != hull.Craft.transform) mine.SetParent(hull.Craft.transform, false);
                    mine.localPosition = plank.Local;
                    mine.localRotation = plank.LocalTurn;
                    plank.Wear.m_noSupportWear = false;
                    // The ship's owner takes ownership of each plank, so one peer writes the poses
                    // of a whole deck.
                    if (owner && !plank.View.IsOwner()) plank.View.ClaimOwnership();
                    if (plank.View.IsOwner())
                    {
                        ZDO zdo = plank.View.GetZDO();
                        // Writing the world pose to the ZDO lets other peers and saves see where
                        // the carried piece is now.
                        zdo.SetPosition(mine.position);
                        zdo.SetRotation(mine.rotation);
                    }
                }
                // An emptied deck hands the rigidbody back to automatic mass properties. Pin does
                // nothing if already pinned.
                if (planks.Count == 0) Unpin(hull);
                else Pin(hull);
            }
            HullSweep.Clear();
        }

        /// <summary>
        /// Looks up the hull for a craft, or files a new one. A stale entry left by another object under the same id is let go
        /// first.
        /// </summary>
        private static Hull Find(Ship craft)
        {
            if (craft == null) return null;
            ZNetView view = craft.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return null;
            Rigidbody body = craft.GetComponent<Rigidbody>();
            if (body == null) return null;
            ZDOID id = view.GetZDO().m_uid;
            Hull hull;
            if (Hulls.TryGetValue(id, out hull))
            {
                // The same id is bound to a different Ship object, so the old entry is stale. Its
                // planks are queued again and the entry is replaced.
                if (hull.Craft == craft) return hull;
                Strip(hull, true);
                Hulls.Remove(id);
            }
            hull = new Hull { Craft = craft, View = view, Body = body, Id = id };
            Collider float_ = craft.m_floatCollider;
            Collider[] all = craft.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < all.Length; i++)
            {
                Collider c = all[i];
                // Non-trigger colliders and the float collider are skipped, so only trigger
                // volumes define the deck area.
                if (c == null || !c.isTrigger || c == float_) continue;
                hull.Volume.Add(c);
            }
            // No trigger under the craft at all: the float collider stands in for the volume.
            if (hull.Volume.Count == 0 && float_ != null) hull.Volume.Add(float_);
            Hulls[id] = hull;
            return hull;
        }

        private static bool Inside(Hull hull, Vector3 point)
        {
            if (hull.Volume.Count == 0)
            {
                // With no volume at all, a point within 6 m of the craft's origin counts as on it.
                return Vector3.Distance(hull.Craft.transform.position, point) < 6f;
            }
            for (int i = 0; i < hull.Volume.Count; i++)
            {
                Collider c = hull.Volume[i];
                // Disabled colliders don't count, so a hidden volume can't accept pieces.
                if (c == null || !c.enabled) continue;
                try
                {
                    // ClosestPoint returns the point itself when it lies inside, so inner points
                    // give distance 0.
                    if (Vector3.Distance(c.ClosestPoint(point), point) <= Slack) return true;
                }
                catch (Exception)
                {
                    // If ClosestPoint throws, the collider's axis-aligned bounds are used instead,
                    // with the same Slack squared.
                    if (c.bounds.SqrDistance(point) <= Slack * Slack) return true;
                }
            }
            return false;
        }

        private static void Hold(Hull hull, Plank plank, bool keepWorld)
        {
            // Measure must run before parenting. The piece's colliders then join the rigidbody's
            // compound, which would change the automatically computed centre of mass and inertia.
            Measure(hull);
            Transform mine = plank.Wear.transform;
            mine.SetParent(hull.Craft.transform, keepWorld);
            if (!keepWorld)
            {
                mine.localPosition = plank.Local;
                mine.localRotation = plank.LocalTurn;
            }
            hull.Planks.Add(plank);
            // The uid is recorded so that Settle ignores later queue entries for this piece.
            Held.Add(plank.View.GetZDO().m_uid);
            Pin(hull);
            if (!_toldOnce)
            {
                _toldOnce = true;
                Plugin.Log.LogInfo("Build on ships is on and a piece has been fixed to a hull. This is new and nobody has sailed it yet.");
            }
        }

        private static void Strip(Hull hull, bool backToWaiting)
        {
            List<Plank> list = hull.Planks;
            for (int i = 0; i < list.Count; i++)
            {
                Plank plank = list[i];
                if (plank.Wear == null || plank.View == null || !plank.View.IsValid()) continue;
                Transform mine = plank.Wear.transform;
                // The world pose is read before unparenting and written back afterwards, so the
                // piece stays exactly where it stood on the moving hull.
                Vector3 at = mine.position;
                Quaternion turn = mine.rotation;
                mine.SetParent(null, true);
                mine.position = at;
                mine.rotation = turn;
                if (plank.View.IsOwner())
                {
                    ZDO zdo = plank.View.GetZDO();
                    zdo.SetPosition(at);
                    zdo.SetRotation(turn);
                }
                Held.Remove(plank.View.GetZDO().m_uid);
                if (backToWaiting) Waiting.Add(plank);
            }
            // The list is cleared in full, so entries for destroyed pieces go too.
            list.Clear();
        }

        private static void Forget(Plank plank)
        {
            if (plank != null && plank.View != null && plank.View.GetZDO() != null) Held.Remove(plank.View.GetZDO().m_uid);
        }

        /// <summary>Read once from the craft's rigidbody.</summary>
        private static void Measure(Hull hull)
        {
            // Measured is never cleared, so a hull keeps the values from its first attachment for
            // as long as its entry exists.
            if (hull.Measured || hull.Body == null) return;
            hull.Centre = hull.Body.centerOfMass;
            hull.Tensor = hull.Body.inertiaTensor;
            hull.TensorTurn = hull.Body.inertiaTensorRotation;
            hull.Measured = true;
        }

        private static void Pin(Hull hull)
        {
            if (!hull.Measured || hull.Body == null || hull.Pinned) return;
            Vector3 tensor = hull.Tensor;
            // A minimum for each inertia component: at mass 2000, floor is 2. At mass 0.5, floor
            // is 0.001.
            float floor = Mathf.Max(0.001f, hull.Body.mass * 0.001f);
            // A NaN component turns the whole tensor into the floor on every axis.
            if (float.IsNaN(tensor.x) || float.IsNaN(tensor.y) || float.IsNaN(tensor.z)) tensor = new Vector3(floor, floor, floor);
            tensor.x = Mathf.Max(tensor.x, floor);
            tensor.y = Mathf.Max(tensor.y, floor);
            tensor.z = Mathf.Max(tensor.z, floor);
            // Assigning these properties stops the rigidbody from recomputing them as pieces'
            // colliders are added.
            hull.Body.centerOfMass = hull.Centre;
            hull.Body.inertiaTensorRotation = hull.TensorTurn;
            hull.Body.inertiaTensor = tensor;
            hull.Pinned = true;
        }

        private static void Unpin(Hull hull)
        {
            if (!hull.Pinned || hull.Body == null) return;
            hull.Pinned = false;
            try
            {
                // Returns the body to values computed from its current colliders. If that throws,
                // the measured values are written back instead.
                hull.Body.ResetCenterOfMass();
                hull.Body.ResetInertiaTensor();
            }
            catch (Exception)
            {
                hull.Body.centerOfMass = hull.Centre;
                hull.Body.inertiaTensor = hull.Tensor;
                hull.Body.inertiaTensorRotation = hull.TensorTurn;
            }
        }

        /// <summary>
        /// Feature off: every carried piece is let go where it stands, no hull stays pinned, and the scan stops. Waiting pieces
        /// and the bookkeeping are cleared, so the next time the feature is on everything is gathered afresh.
        /// </summary>
        private static void Release()
        {
            _running = false;
            HullSweep.Clear();
            foreach (KeyValuePair<ZDOID, Hull> pair in Hulls) HullSweep.Add(pair.Value);
            // Strip runs with backToWaiting false, so nothing is queued, and Waiting is emptied
            // below anyway.
            for (int i = 0; i < HullSweep.Count; i++) { Strip(HullSweep[i], false); Unpin(HullSweep[i]); }
            HullSweep.Clear();
            Hulls.Clear();
            Waiting.Clear();
            Held.Clear();
        }
    }
}
