using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Get off your mount onto ground you can stand on.
    /// </summary>
    /// <remarks>
    /// <para>
    /// When you leave the saddle, a set of spots around the mount is tested
    /// for a floor under it, room to stand on it and a clear line from the
    /// mount to it. The first spot that passes is where you are put.
    /// </para>
    /// <para>
    /// The fall height is reset after the move, so the step down off the
    /// mount does not count as a fall.
    /// </para>
    /// <para>
    /// When no spot passes, the dismount behaves exactly as it always has.
    /// </para>
    /// </remarks>
    /// <seealso cref="MountGuard"/>
    [HarmonyPatch]
    internal static class MountDismount
    {
        /// <summary>Whether safer dismounts are on. Separate from Mounts so it can be turned off on its own.</summary>
        internal static Synced<bool> Enabled;

        /// <summary>
        /// Null until the setting is bound, and off until then.
        /// </summary>
        internal static bool On => Enabled != null && Enabled.Value;

        // What your feet may stand on.
        private static int Mask
        {
            get
            {
                // -1 marks the mask as not yet built. LayerMask.GetMask is only called on first
                // use, after the layers exist.
                if (_mask == -1)
                {
                    // Terrain is a floor you may stand on, but it is left out of Solid, so ground
                    // never counts as blocking the room or the line to the mount.
                    _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
                }

                return _mask;
            }
        }

        // What must be clear of you where you stand, and between you and the mount.
        private static int Solid
        {
            get
            {
                if (_solid == -1)
                {
                    _solid = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle");
                }

                return _solid;
            }
        }

        /// <summary>
        /// -2 marks the layer as not yet read, because NameToLayer itself returns -1 for a missing
        /// layer.
        /// </summary>
        private static int _terrain = -2;

        private static int TerrainLayer
        {
            get
            {
                if (_terrain == -2)
                {
                    _terrain = LayerMask.NameToLayer("terrain");
                }

                return _terrain;
            }
        }

        // The game's own fall trigger.
        private static readonly AccessTools.FieldRef<Character, float> AirOf = SafeAccess.FieldRef<Character, float>("m_maxAirAltitude");

        /// <summary>How far out from the mount's body the spots are set.</summary>
        private const float Clearance = 0.6f;

        /// <summary>The area your feet take up. The player collider's radius.</summary>
        private const float Radius = 0.35f;

        /// <summary>What you need above you to stand.</summary>
        private const float Headroom = 1.8f;

        /// <summary>How far above the mount's feet the search for a floor begins.</summary>
        private const float StepUp = 1.2f;

        /// <summary>How far below the spot the search for a floor goes.</summary>
        private const float MostDrop = 2.5f;

        /// <summary>The steepest slope you stand on.</summary>
        private const float Steepest = 0.5f;

        /// <summary>How far below your feet the game may drop you before you are moved anyway.</summary>
        private const float Settle = 0.6f;

        /// <summary>How far above the terrain's own height a found floor may sit and still count as ground.</summary>
        private const float FloorRise = 0.5f;

        /// <summary>Whether this failed once already, to say so once rather than every dismount.</summary>
        private static bool _failed;

        /// <summary>Notes the mount you are getting off, if it is a saddled creature.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.AttachStop))]
        private static void Before(Player __instance, out Character __state)
        {
            // Null when it is off.
            __state = null;
            // Only the local player's own dismount, and only while still attached and alive.
            // Others' players and the dead keep the game's own behaviour.
            if (!On || __instance == null || __instance != Player.m_localPlayer || !__instance.IsAttached() || __instance.IsDead())
            {
                return;
            }

            Sadle sadle = __instance.GetDoodadController() as Sadle;
            if (sadle == null)
            {
                // Some saddles are not the doodad controller. The attach point's parents are
                // searched as a second way to find one.
                Transform point = __instance.GetAttachPoint();
                sadle = point != null ? point.GetComponentInParent<Sadle>() : null;
            }

            // Null unless this really is a saddle mount, so a boat, a cart, a
            // chair and the rest are left to the game exactly as they are.
            __state = sadle != null ? sadle.GetCharacter() : null;
        }

        /// <summary>Reads the ground to set your feet somewhere that holds you, and settles the fall.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.AttachStop))]
        private static void After(Player __instance, Character __state)
        {
            // Still attached means the game refused the stop, so nothing is moved.
            if (__state == null || __instance == null || __instance.IsAttached())
            {
                return;
            }

            try
            {
                Land(__instance, __state);
            }
            catch (System.Exception e)
            {
                // Any failure leaves the player where the game put them. The flag keeps the log to
                // one line per session.
                if (!_failed)
                {
                    _failed = true;
                    Plugin.Log.LogWarning("Safe dismount tripped up, so you got off where the game put you. The game carries on, and this is only logged once. " + e.Message);
                }
            }
        }

        /// <summary>
        /// Finds a place to stand and puts you there if the game has not.
        /// </summary>
        /// <remarks>
        /// Nothing moves when the first spot that passes is where you already
        /// are, and nothing moves when no spot passes.
        /// </remarks>
        private static void Land(Player player, Character mount)
        {
            Vector3 feet = player.transform.position;
            Transform body = mount.transform;

            Vector3 centre = body.position;
            // The spots sit clear of the body by Clearance plus your own radius. With a girth of
            // 0.5 that is 0.5 + 0.6 + 0.35 = 1.45 m from the centre.
            float reach = Girth(mount) + Clearance + Radius;

            // Where you are, across the body, behind and ahead, in that order.
            List<Vector3> offer = Spots(feet, centre, body.right, body.forward, reach);

            // Then the rest of the ring around the mount, at two distances.
            offer.AddRange(Ring(feet, centre, body.forward, reach));

            // The first few spots tested are kept with their reasons for the diagnostic.
            List<string> tried = new List<string>();
            // Reset before the loop so the diagnostic never shows a previous dismount.
            MountDismount.LastWhy = "";
            foreach (Vector3 spot in offer)
            {
                bool pays = Clear(spot, centre.y, mount, player, out Vector3 ground, out string block);

                // Only the first eight reasons are kept, so the diagnostic string stays short over
                // the 20 spots.
                if (tried.Count < 8)
                {
                    tried.Add(Mathf.RoundToInt(Vector3.Distance(spot, feet) * 10f) / 10f + " m: " + block);
                }

                // Rebuilt after every spot, so the string still holds the reasons when the loop
                // breaks early.
                MountDismount.LastWhy = string.Join("; ", tried.ToArray());
                if (!pays)
                {
                    continue;
                }

                // Moved unless this is where you already stand, on ground level
                // with your feet or only a short way below them.
                Vector3 want = spot - feet;
                // Within 1 cm counts as the spot you already stand on.
                bool same = want.sqrMagnitude <= 0.0001f;
                // Even on your own spot you are moved when the floor is above your feet or more
                // than Settle (0.6 m) below them.
                if (!same || ground.y > feet.y + 0.05f || feet.y - ground.y > Settle)
                {
                    // Lifted 5 cm so the feet do not start inside the floor collider.
                    Vector3 level = ground + Vector3.up * 0.05f;
                    player.transform.position = level;
                    Rigidbody along = player.GetComponent<Rigidbody>();
                    if (along != null)
                    {
                        // The rigidbody is set as well as the transform, and its velocity cleared,
                        // so physics does not carry the old position or the motion off the mount
                        // into the next step.
                        along.position = level;
                        along.linearVelocity = Vector3.zero;
                    }
                }

                break;
            }

            // Re-baselined after the move, so the step off the mount is not taken for a fall.
            if (AirOf != null)
            {
                // Runs whether or not you were moved, so the fall height always starts from where
                // you now stand.
                AirOf(player) = player.transform.position.y;
            }
        }

        /// <summary>
        /// The first spots tried: where you are, across the body, behind and ahead.
        /// </summary>
        internal static List<Vector3> Spots(Vector3 given, Vector3 centre, Vector3 right, Vector3 forward, float reach)
        {
            // Flattened so a mount on a slope or pitched up still gives level directions. An
            // upright-pointing vector falls back to world axes.
            right.y = 0f;
            forward.y = 0f;
            right = right.sqrMagnitude > 0.0001f ? right.normalized : Vector3.right;
            forward = forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector3.forward;

            // The mirror of where you are across the mount's body; where you
            // are level with the body rather than to either side, its right.
            float side = Vector3.Dot(given - centre, right);
            // Within 0.3 m of the midline there is nothing to mirror, so the mount's right side is
            // taken. Otherwise the offset is reflected: 1 m to the left becomes 1 m to the right.
            Vector3 across = Mathf.Abs(side) < 0.3f ? centre + right * reach : given - right * (2f * side);
            // Every spot keeps your height. Clear casts from above the mount's feet regardless.
            across.y = given.y;

            Vector3 behind = centre - forward * reach;
            behind.y = given.y;
            Vector3 ahead = centre + forward * reach;
            ahead.y = given.y;

            return new List<Vector3> { given, across, behind, ahead };
        }

        /// <summary>
        /// The rest of the way round, at the reach and further out.
        /// </summary>
        internal static List<Vector3> Ring(Vector3 given, Vector3 centre, Vector3 forward, float reach)
        {
            forward.y = 0f;
            forward = forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector3.forward;
            List<Vector3> spots = new List<Vector3>();
            // Two rings, the second 1.6 times as far out: a reach of 1.45 gives 1.45 m and 2.32 m.
            foreach (float distance in new[] { reach, reach * 1.6f })
            {
                for (int i = 0; i < 8; i++)
                {
                    // Offset by 22.5° so the eight ring spots fall between the four already tried
                    // straight across, behind and ahead.
                    Quaternion turn = Quaternion.Euler(0f, 22.5f + i * 45f, 0f);
                    Vector3 spot = centre + turn * forward * distance;
                    spot.y = given.y;
                    spots.Add(spot);
                }
            }
            return spots;
        }

        /// <summary>How wide the mount is: its collider's radius at the larger of its horizontal scales.</summary>
        private static float Girth(Character mount)
        {
            CapsuleCollider body = mount.GetCollider();
            if (body == null)
            {
                // With no collider, a half-metre girth is assumed.
                return 0.5f;
            }

            Vector3 scale = body.transform.lossyScale;
            // The radius is scaled by the larger horizontal scale, so a stretched mount is not
            // undersized.
            return body.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
        }

        // The heights above the mount's feet at which the way to a spot is checked.
        private static readonly float[] Lifts = { 0.6f, 1.3f };

        /// <summary>
        /// Shared buffer for the overlap test. More than 32 overlaps are not seen.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[32];

        /// <summary>
        /// Whether there is a floor you can be put on at this spot.
        /// </summary>
        /// <remarks>
        /// The highest walkable floor under the spot is taken, then the room
        /// above it is checked, then the line from the mount to it.
        /// </remarks>
        private static bool Clear(Vector3 spot, float feet, Character mount, Player player, out Vector3 ground, out string block)
        {
            ground = spot;
            block = "clear";
            // The cast starts StepUp above the mount's feet, so a floor up to 1.2 m higher is
            // still found.
            float top = feet + StepUp;

            // Every floor under the spot, then the highest of them.
            RaycastHit[] crossed = Physics.RaycastAll(new Vector3(spot.x, top, spot.z), Vector3.down, top - Mathf.Min(spot.y, feet) + MostDrop, Mask, QueryTriggerInteraction.Ignore);
            float highest = float.MinValue;
            bool any = false;
            // With no zone system there is no terrain height. Only the feet-height test in Floor
            // then admits non-terrain hits.
            float earth = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(spot) : float.MinValue;
            string left = "";
            foreach (RaycastHit hit in crossed)
            {
                // Hits on the mount or you are skipped, and so are slopes with an upward normal
                // under 0.5 (steeper than 60°).
                if (hit.collider == null || Own(hit.collider, mount, player) || hit.normal.y < Steepest)
                {
                    continue;
                }

                if (!Floor(hit, earth, feet))
                {
                    // The last rejected surface is named so the diagnostic can tell it from having
                    // no ground at all.
                    left = hit.collider.name;
                    continue;
                }

                // The highest walkable floor wins, so a floor on top of something is taken over
                // the ground beneath it.
                if (hit.point.y > highest)
                {
                    highest = hit.point.y;
                    ground = hit.point;
                    any = true;
                }
            }

            if (!any)
            {
                block = left.Length > 0 ? "only the top of " + left : "no ground";
                return false;
            }

            // Room: a capsule the player's size above the floor.
            Vector3 low = ground + Vector3.up * 0.45f;
            // The top sphere's centre sits Radius below Headroom, so the capsule's top reaches 1.8
            // m.
            Vector3 high = ground + Vector3.up * (Headroom - Radius);
            int count = Physics.OverlapCapsuleNonAlloc(low, high, Radius, Hits, Solid, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                if (Hits[i] == null || Own(Hits[i], mount, player))
                {
                    continue;
                }

                block = "room taken by " + Hits[i].name;
                return false;
            }

            // And clear between the mount and the spot: a place found beyond a
            // fence or a wall is no way off at all.
            if (!Reachable(mount.transform.position, ground, mount, player, out string wall))
            {
                block = "cut off by " + wall;
                return false;
            }

            block = "clear, ground " + ground.y.ToString("0.00");
            return true;
        }

        /// <summary>
        /// Whether a hit is ground: terrain always, anything else only near the
        /// terrain's height or near the height of the mount's feet.
        /// </summary>
        private static bool Floor(RaycastHit hit, float earth, float feet)
        {
            // Terrain is always ground, whether found by its layer or by a Heightmap in its
            // parents.
            if (hit.collider.gameObject.layer == TerrainLayer
                || hit.collider.GetComponentInParent<Heightmap>() != null)
            {
                return true;
            }

            float height = hit.point.y;
            // Anything else counts only within FloorRise of the terrain height or of the mount's
            // feet. A roof or a rock top well above both is refused.
            return height <= earth + FloorRise || Mathf.Abs(height - feet) <= FloorRise;
        }

        /// <summary>
        /// Whether a straight line runs between the mount and the spot at
        /// each of the lift heights.
        /// </summary>
        /// <returns>True when nothing is in the way; false, with the name of what is, otherwise.</returns>
        private static bool Reachable(Vector3 centre, Vector3 ground, Character mount, Player player, out string wall)
        {
            wall = "";
            foreach (float lift in Lifts)
            {
                Vector3 start = centre + Vector3.up * lift;
                Vector3 stop = ground + Vector3.up * lift - start;
                float hike = stop.magnitude;
                // A spot straight under the mount's centre has no line to test.
                if (hike < 0.01f)
                {
                    continue;
                }

                // Any solid hit that is not the mount or you blocks the spot. The first one found
                // is named.
                foreach (RaycastHit hit in Physics.RaycastAll(start, stop / hike, hike, Solid, QueryTriggerInteraction.Ignore))
                {
                    if (hit.collider != null && !Own(hit.collider, mount, player))
                    {
                        wall = hit.collider.name;
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>Whether a collider belongs to the mount or to you, and so never counts as in the way.</summary>
        /// <remarks>IsChildOf rather than the same object, so a body part or a child prop is treated as the body it belongs to.</remarks>
        private static bool Own(Collider collider, Character mount, Player player)
        {
            Transform transform = collider.transform;
            // A hit on your own or the mount's colliders never counts as being in the way.
            return transform.IsChildOf(mount.transform) || transform.IsChildOf(player.transform);
        }

        private static int _mask = -1;

        private static int _solid = -1;

        /// <summary>
        /// The spots tested on the last dismount and what each one met, for diagnostics.
        /// </summary>
        internal static string LastWhy = "";
    }
}
