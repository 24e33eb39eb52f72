using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Standing up from a chair puts the player on a clear spot in front of it, beside it or above it,
    // rather than wherever the game leaves them.
    [HarmonyPatch]
    internal static class ChairGuard
    {
        internal static Synced<bool> Enabled;

        private static int _mask;

        internal static bool On => Enabled != null && Enabled.Value;

        private static int Mask
        {
            get
            {
                // The layers a stand-up spot can be blocked by.
                if (_mask == 0) _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
                return _mask;
            }
        }

        /// <summary>
        /// Shared buffers for the casts; more than 16 hits are silently cut off.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[16];

        private static readonly Collider[] Near = new Collider[16];

        // The chair being sat on right now, or null. Ships and beds do not count.
        private static Chair SeatOf(Player player)
        {
            // Beds, sleeping and ship seats never count as a chair, so none of them are handled
            // here.
            if (player == null || !player.IsAttached() || player.IsAttachedToShip() || player.InBed()
                || player.IsSleeping())
            {
                return null;
            }
            var point = player.GetAttachPoint();
            var chair = point != null ? point.GetComponentInParent<Chair>() : null;
            return chair == null || chair.m_inShip ? null : chair;
        }

        // A hostile hit that does damage or pushes knocks the local player out of the chair.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static void KnockOutOfSeat(Character __instance, HitData hit)
        {
            if (!On || hit == null || !(__instance is Player player) || player != Player.m_localPlayer
                || SeatOf(player) == null)
            {
                return;
            }

            // Players, tamed creatures and the sitter themselves do not knock anyone out, nor does a hit
            // with neither damage nor push.
            var attacker = hit.GetAttacker();
            // A hit with no known attacker never knocks the player out.
            if (attacker == null || attacker.IsPlayer() || attacker.IsTamed() || attacker == player)
            {
                return;
            }
            if (hit.GetTotalDamage() <= 0f && hit.m_pushForce <= 0f)
            {
                return;
            }

            // This also fires the AttachStop patches below, which move the player to a clear spot.
            player.AttachStop();
            player.Message(MessageHud.MessageType.TopLeft, Loc.T("chair_knocked_out"));
        }

        /// <summary>
        /// The chair has to be read before AttachStop clears what it is attached to, and is passed
        /// to the postfix through __state.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "AttachStop")]
        private static void RememberSeat(Player __instance, out Chair __state)
        {
            __state = On ? SeatOf(__instance) : null;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "AttachStop")]
        private static void StandWhereYouSat(Player __instance, Chair __state)
        {
            // Nothing is done if the player is still attached after AttachStop.
            if (__state == null || __instance == null || __instance.IsAttached() || __state.m_attachPoint == null)
            {
                return;
            }

            var seat = __state.m_attachPoint;
            var spot = seat.position;
            var away = seat.forward;
            away.y = 0f;
            // A seat facing straight up or down falls back to world forward.
            away = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward;
            var across = Vector3.Cross(Vector3.up, away);

            var body = __instance.GetComponent<CapsuleCollider>();
            var radius = body != null ? body.radius : 0.4f;
            var height = body != null ? body.height : 1.85f;

            var root = __state.transform.root;
            var foot = __instance.transform.position;

            // Where the player already is, then in front of the seat, to either side, and last above it.
            // The first that is free and reachable in a straight line from the seat is used.
            var options = new[]
            {
                foot,
                spot + away * (radius + 0.45f) + Vector3.up * 0.1f,
                spot + across * (radius + 0.45f) + Vector3.up * 0.1f,
                spot - across * (radius + 0.45f) + Vector3.up * 0.1f,
                spot + Vector3.up * 0.9f
            };

            // When no spot passes, the player lands above the seat.
            var land = options[options.Length - 1];
            foreach (var candidate in options)
            {
                // The line is cast 0.6 above both points, so low floor seams are not counted.
                if (Crowded(candidate, radius, height, root) || !Clear(spot + Vector3.up * 0.6f, candidate + Vector3.up * 0.6f, root))
                {
                    continue;
                }
                land = candidate;
                break;
            }

            // Nowhere better to be, so stay where you are.
            if ((land - foot).sqrMagnitude < 0.0001f)
            {
                return;
            }

            // Both the transform and the rigidbody are moved.
            __instance.transform.position = land;
            var body2d = __instance.GetComponent<Rigidbody>();
            if (body2d != null)
            {
                body2d.position = land;
                body2d.linearVelocity = Vector3.zero;
            }
            Plugin.Detail("Chair guard: standing up from " + __state.m_name
                + " would have left you inside or behind a wall, so you stand beside the seat instead.");
        }

        private static bool Crowded(Vector3 place, float radius, float height, Transform own)
        {
            // A capsule the size of the sitter at the spot, so only something you would really bump into
            // counts, not the piece itself.
            var bottom = place + Vector3.up * (radius + 0.05f);
            // Kept above the bottom even for a very short body, so the capsule never turns inside
            // out.
            var top = place + Vector3.up * Mathf.Max(radius + 0.1f, height - radius);
            var count = Physics.OverlapCapsuleNonAlloc(bottom, top, radius * 0.9f, Near, Mask, QueryTriggerInteraction.Ignore);
            for (var i = 0; i < count; i++)
            {
                // Colliders under the same root as the chair, such as its own build piece, are
                // ignored.
                if (Near[i] != null && Near[i].transform.root != own)
                {
                    return true;
                }
            }
            return false;
        }

        // Whether the straight line between two points is clear of everything but the piece itself.
        private static bool Clear(Vector3 from, Vector3 to, Transform own)
        {
            var delta = to - from;
            var distance = delta.magnitude;
            // Points closer than 0.05 count as clear, which also avoids dividing by almost zero.
            if (distance < 0.05f)
            {
                return true;
            }

            var count = Physics.RaycastNonAlloc(from, delta / distance, Hits, distance, Mask, QueryTriggerInteraction.Ignore);
            for (var i = 0; i < count; i++)
            {
                if (Hits[i].collider != null && Hits[i].collider.transform.root != own)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
