using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Followers who ride the boat with you rather than plodding along behind.
    /// The crew is a claim board: a seat or a spot by the mast, one body per claim,
    /// and no two bodies on the same bit of deck.
    /// </summary>
    internal static class CompanionCrew
    {
        /// <summary>Who holds which claim — a seat or a mast spot; one body per claim.</summary>
        private static readonly Dictionary<int, CompanionBehaviour> Taken = new Dictionary<int, CompanionBehaviour>();

        /// <summary>Spots around the mast-post, ship-local offsets beside the pole, on the deck.</summary>
        private static readonly Vector3[] MastSpots =
        {
            new Vector3( 0.75f, 0f,  0.35f),
            new Vector3(-0.75f, 0f,  0.35f),
            new Vector3( 0.75f, 0f, -0.45f),
            new Vector3(-0.75f, 0f, -0.45f)
        };
        /// <summary>
        /// Cached layer mask; zero means not yet built, so the lookup runs on first use and
        /// whenever it comes back empty.
        /// </summary>
        private static int _deckMask;

        /// <summary>Whether companions ride along as crew.</summary>
        internal static bool On
        {
            get
            {
                // Both settings must exist and be on; a missing config entry counts as off.
                return Plugin.CompanionCrew != null && Plugin.CompanionCrew.Value
                    && Plugin.CompanionsEnabled != null && Plugin.CompanionsEnabled.Value;
            }
        }

        private static int DeckMask
        {
            get
            {
                if (_deckMask == 0)
                {
                    _deckMask = LayerMask.GetMask("vehicle", "piece", "Default");
                }
                return _deckMask;
            }
        }

        /// <summary>The boat the leader is on — standing on it, or sailing it — null on the shore.</summary>
        internal static Ship ShipOf(Player leader)
        {
            if (leader == null || leader.IsDead())
            {
                return null;
            }
            // Standing on the deck is checked first; the scan below catches a leader sailing who
            // is not standing on the hull.
            var at = leader.GetStandingOnShip();
            if (at != null)
            {
                return at;
            }
            foreach (var instance in Ship.Instances)
            {
                // The null check after the type test catches a destroyed Unity object still listed
                // among the instances.
                if (instance is Ship boat && boat != null && boat.IsPlayerInBoat(leader))
                {
                    return boat;
                }
            }
            return null;
        }

        /// <summary>Sails set, or moving faster than one metre a second.</summary>
        internal static bool Sailing(Ship ship)
        {
            if (ship == null)
            {
                return false;
            }
            // Either test alone counts: sails set while still at rest, or drifting faster than 1
            // m/s with the sails down.
            return ship.GetSpeedSetting() != Ship.Speed.Stop || Mathf.Abs(ship.GetSpeed()) > 1f;
        }

        private static bool Free(int key, CompanionBehaviour who)
        {
            // A claim held by a dead body, a destroyed one, or the asker itself counts as free, so
            // stale entries never block a post.
            if (Taken.TryGetValue(key, out var holder) && holder != null && holder != who && holder.Body != null && !holder.Body.IsDead())
            {
                return false;
            }
            return true;
        }

        private static bool Crowded(Vector3 spot, CompanionBehaviour who)
        {
            foreach (var others in CompanionBehaviour.All)
            {
                // Squared distance below 0.25 means another living companion within 0.5 m of the
                // spot.
                if (others != null && others != who && others.Body != null && !others.Body.IsDead()
                    && (others.Body.transform.position - spot).sqrMagnitude < 0.25f)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Takes the nearest free post — a seat first, then a free spot on the deck.</summary>
        internal static Post Claim(Ship ship, CompanionBehaviour who, Vector3 from)
        {
            if (ship == null || who == null)
            {
                return null;
            }
            Chair best = null;
            float near = float.MaxValue;
            // Compares squared distances, which keeps the same order as true distances without a
            // square root.
            foreach (var chair in ship.GetComponentsInChildren<Chair>())
            {
                if (chair == null || chair.m_attachPoint == null || chair.IsInUse())
                {
                    continue;
                }
                // A chair is skipped if another companion holds its claim or already stands on its
                // attach point.
                if (!Free(chair.GetInstanceID(), who) || Crowded(chair.m_attachPoint.position, who))
                {
                    continue;
                }
                var distance = (chair.m_attachPoint.position - from).sqrMagnitude;
                if (distance < near)
                {
                    best = chair;
                    near = distance;
                }
            }
            if (best != null)
            {
                int seat = best.GetInstanceID();
                // Overwrites any stale holder; the check above proves that holder dead, gone or
                // the same companion.
                Taken[seat] = who;
                return new Post { Ship = ship, Seat = best, Key = seat };
            }

            // no seat free: the spots laid out around the mast-post
            if (ship.m_mastObject == null)
            {
                return null;
            }
            var mast = ship.m_mastObject.transform;
            for (int i = 0; i < MastSpots.Length; i++)
            {
                // Mast keys are the ship's instance ID times 8 plus the spot index, so a ship with
                // ID 10 uses 80 to 83. Only 4 of the 8 slots are in use.
                int key = ship.GetInstanceID() * 8 + i;
                if (!Free(key, who))
                {
                    continue;
                }
                var offset = ship.transform.rotation * MastSpots[i];
                // from head height: the deck under the gap is rarely level with the mast's base
                var above = new Vector3(mast.position.x, ship.transform.position.y, mast.position.z) + offset + Vector3.up * 4f;
                if (!Physics.Raycast(above, Vector3.down, out var hit, 8f, DeckMask, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }
                // A hit on another ship's hull or on the ground under the gap is refused; the spot
                // must be on this ship.
                if (hit.collider == null || hit.collider.GetComponentInParent<Ship>() != ship)
                {
                    continue;
                }
                if (Crowded(hit.point, who))
                {
                    continue;
                }
                // square to the mast
                var away = mast.position - hit.point;
                away.y = 0f;
                // Below 0.1 m of horizontal distance the direction is too short to trust, so the
                // body faces the ship's heading instead.
                var turn = away.sqrMagnitude > 0.01f ? Quaternion.LookRotation(away.normalized) : ship.transform.rotation;
                Taken[key] = who;
                return new Post
                {
                    Ship = ship,
                    Local = ship.transform.InverseTransformPoint(hit.point + Vector3.up * 0.05f),
                    LocalTurn = Quaternion.Inverse(ship.transform.rotation) * turn,
                    Key = key,
                    Mast = true
                };
            }
            return null;
        }

        internal static void Release(Post post, CompanionBehaviour who)
        {
            // Frees the claim only when this companion still holds it; a claim since taken by
            // another stays with its new holder.
            if (post != null && Taken.TryGetValue(post.Key, out var holder) && holder == who)
            {
                Taken.Remove(post.Key);
            }
        }

        /// <summary>Where the body should be for this claim — the chair itself, or its deck spot.</summary>
        internal static bool Where(Post post, out Vector3 position, out Quaternion rotation)
        {
            position = Vector3.zero;
            rotation = Quaternion.identity;
            if (post == null || post.Ship == null)
            {
                return false;
            }
            // A seat follows its attach point in world space; a mast spot is rebuilt from
            // ship-local values on every call.
            if (!post.Mast)
            {
                if (post.Seat == null || post.Seat.m_attachPoint == null)
                {
                    return false;
                }
                position = post.Seat.m_attachPoint.position;
                rotation = post.Seat.m_attachPoint.rotation;
                return true;
            }
            position = post.Ship.transform.TransformPoint(post.Local);
            rotation = post.Ship.transform.rotation * post.LocalTurn;
            return true;
        }

        /// <summary>The seat is gone or someone sat in it — let go of it, find another.</summary>
        internal static bool PlayerTookIt(Post post)
        {
            // Always false for mast posts; only a chair can be lost to a player or destroyed.
            return post != null && !post.Mast
                && (post.Seat == null || post.Seat.m_attachPoint == null || post.Seat.IsInUse());
        }

        internal sealed class Post
        {
            internal Ship Ship;
            internal Chair Seat;
            /// <summary>Where on the deck, ship-local.</summary>
            internal Vector3 Local;
            /// <summary>
            /// A chair's instance ID, or a mast key from ship ID times 8 plus spot index; both
            /// share the Taken dictionary.
            /// </summary>
            internal int Key;
            internal bool Mast;
            internal bool Sits { get { return !Mast; } }
            /// <summary>Which way it stands at its post, ship-local — facing the mast.</summary>
            internal Quaternion LocalTurn = Quaternion.identity;
        }
    }

    /// <summary>A companion at its post skips its own AI update.</summary>
    [HarmonyPatch]
    internal static class CompanionCrewPatches
    {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        [HarmonyPriority(Priority.First)]
        private static bool HoldThePost(MonsterAI __instance, ref bool __result)
        {
            var who = CompanionBehaviour.For(__instance);
            if (who != null && who.AtPost)
            {
                // Skipping the original leaves the companion's movement to the crew code while it
                // holds a post, and reports that the AI did nothing.
                __result = false;
                return false;
            }
            return true;
        }
    }

    /// <summary>Registers the routed RPC that dismisses an owned companion.</summary>
    [HarmonyPatch]
    internal static class CompanionDismissPatches
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), "Start")]
        private static void RegisterOwnedDismiss() =>
            ZRoutedRpc.instance?.Register<ZPackage>("CysaRa_DismissOwned", CompanionDismiss.OnOwned);
    }
}
