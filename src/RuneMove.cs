/*
 * Drives contraption bodies fitted with rune movement parts. Dress gives kinds 10 to 15 their
 * looks. Step acts only when the body has parts of kinds 10 to 13. Hover parts lift the body,
 * levelling parts right it, keel parts steer it from the local player's keys or camera, and chest
 * parts pull it toward its creator. Each run records timings on a RuneMoveBody added on first use
 * and then bills the body through Owe.
 */
using UnityEngine;

namespace CysaRa.Content
{
    internal static class RuneMove
    {
        internal static Synced<bool> Enabled;
        /// <summary>
        /// Needs contraptions, the device battery and this feature's own setting all on.
        /// </summary>
        internal static bool On => Contraptions.On && DeviceBattery.On && Enabled != null && Enabled.Value;

        internal static bool Dress(int kind, Transform holder)
        {
            // Returns false for any kind it does not dress, leaving that kind to other handlers.
            switch (kind)
            {
                case 10: ContraptionLooks.Look(holder, "Leidarsteinn", "Thunderstone", 0.6f, Quaternion.identity, new Color(0.55f, 0.7f, 1f, 1f)); return true;
                case 11: ContraptionLooks.Look(holder, "Svifsteinn", "SurtlingCore", 0.7f, Quaternion.identity, new Color(0.6f, 0.85f, 1f, 1f)); return true;
                case 12: ContraptionLooks.Look(holder, "Jafnsteinn", "Thunderstone", 0.6f, Quaternion.identity, new Color(0.6f, 1f, 0.7f, 1f)); return true;
                case 13: ContraptionLooks.Shape(holder, "dvergrprops_crate", 0.8f, Quaternion.identity); return true;
                case 14:
                    // Falls back to a tinted wood floor shape when the Zonai look returns null.
                    if (ContraptionLooks.Zonai(holder, "Sled", 2f, false) == null)
                        ContraptionLooks.Tint(ContraptionLooks.Shape(holder, "wood_floor", 2.4f, Quaternion.identity), new Color(0.5f, 0.45f, 0.4f, 1f));
                    return true;
                case 15: ContraptionLooks.Look(holder, "HvelStor", "dvergrprops_barrel", RuneMoveMath.LookScale(15), Quaternion.Euler(0f, 0f, 90f)); return true;
                default: return false;
            }
        }


        internal static RuneMoveBody StateOf(Contraption body)
        {
            // A null body yields null; otherwise the component is added on first request, so later
            // calls share it.
            if (body == null) return null;
            var state = body.GetComponent<RuneMoveBody>();
            return state != null ? state : body.gameObject.AddComponent<RuneMoveBody>();
        }

        /// True when the player's feet are on one of the body's own pieces (standing on the deck).
        private static bool Aboard(Player player, Transform body)
        {
            if (player == null || body == null) return false;
            // Casts from 0.3 above the feet down 1.2, reaching 0.9 below them, on all layers and
            // ignoring triggers; at most 8 hits fit the shared Probe buffer.
            var count = Physics.RaycastNonAlloc(player.transform.position + Vector3.up * 0.3f, Vector3.down, Probe, 1.2f, -1, QueryTriggerInteraction.Ignore);
            for (var i = 0; i < count; ++i)
                if (Probe[i].collider != null && Probe[i].collider.transform.IsChildOf(body)) return true;
            return false;
        }

        /// The level heading of the body's parts of the given kind. Zero when there is none.
        private static Vector3 Facing(Contraption body, int kind)
        {
            // Opposing parts cancel: two keels facing opposite ways sum to zero, which then
            // returns Vector3.zero.
            var sum = Vector3.zero;
            foreach (var part in body.Holders)
                if (part != null && part.Kind == kind) sum += part.transform.forward;
            sum.y = 0f;
            return sum.sqrMagnitude > 0.0001f ? sum.normalized : Vector3.zero;
        }

        private static Transform PartOf(Contraption body, int kind)
        {
            // Returns the first matching part in Holders order.
            foreach (var part in body.Holders)
                if (part != null && part.Kind == kind) return part.transform;
            return null;
        }

        internal static void Step(Contraption body, Rigidbody rb, float dt)
        {
            if (!On || body == null || rb == null || !body.Running) return;
            var keel = body.Of(10);
            var wings = body.Of(11);
            var level = body.Of(12);
            var chest = body.Of(13);
            if (wings + keel + level + chest == 0) return;
            var state = StateOf(body);
            var over = body.OverGroundNow;
            state.LastOver = over;
            // Reset every step and set again only when hover force is actually applied.
            state.Hovering = false;

            var charged = 0;
            if (wings > 0)
            {
                var kick = RuneMoveMath.HoverKick(over, rb.linearVelocity.y, Physics.gravity.y, dt);
                if (kick != 0f)
                {
                    // VelocityChange ignores mass; the torque about the cross of body up and world
                    // up turns the body back toward upright.
                    rb.AddForce(Vector3.up * kick, ForceMode.VelocityChange);
                    rb.linearDamping = 0.15f;
                    rb.AddTorque(Vector3.Cross(body.transform.up, Vector3.up) * 1.5f, ForceMode.Acceleration);
                    state.Hovering = true; state.HoveredFor += dt;
                }
            }
            if (level > 0)
            {
                var angular = rb.angularVelocity;
                var keep = RuneMoveMath.LevelKeep(dt);
                // Only the x and z spin is damped, so yaw from steering is left alone.
                rb.angularVelocity = new Vector3(angular.x * keep, angular.y, angular.z * keep);
                var up = body.transform.up;
                var axis = Vector3.Cross(up, Vector3.up);
                // Near-parallel vectors give a tiny cross product: upside down, the body's right
                // axis is used to flip it; upright, no torque is applied.
                if (axis.sqrMagnitude < 1e-6f) axis = Vector3.Dot(up, Vector3.up) < 0f ? body.transform.right : Vector3.zero;
                // Lean in radians; for example, 30 degrees gives about 0.52.
                var lean = Vector3.Angle(up, Vector3.up) * Mathf.Deg2Rad;
                if (axis != Vector3.zero)
                    rb.AddTorque(axis.normalized * RuneMoveMath.LevelPull(lean), ForceMode.Acceleration);
                state.LevelledFor += dt;
            }
            if (keel > 0)
            {
                var part = PartOf(body, 10);
                var driver = Player.m_localPlayer;
                var turn = 0f;
                // Input is read only when the local player is within 6 of the first keel part.
                if (part != null && driver != null && Vector3.Distance(driver.transform.position, part.position) <= 6f)
                {
                    var heading = Facing(body, 10);
                    var delta = float.NaN;
                    // Delta stays NaN unless a camera exists, the keels have a heading and the
                    // player is aboard; for example, a camera yaw of 350 and a heading of 10 give
                    // 340 before Wrap.
                    if (GameCamera.instance != null && heading != Vector3.zero && Aboard(driver, body.transform))
                        delta = RuneMoveMath.Wrap(GameCamera.instance.transform.eulerAngles.y - Quaternion.LookRotation(heading).eulerAngles.y);
                    // Keys count only while RuneDevices.Free allows it for the driver.
                    var free = RuneDevices.Free(driver);
                    turn = RuneMoveMath.SteerInput(free && Keys.Button("Left"), free && Keys.Button("Right"), delta);
                }
                // A set TestSteer replaces whatever was read.
                if (!float.IsNaN(TestSteer)) turn = TestSteer;
                state.LastInput = turn;
                var spin = RuneMoveMath.SteerKick(turn, rb.angularVelocity.y, dt);
                if (spin != 0f)
                {
                    rb.AddTorque(Vector3.up * spin, ForceMode.VelocityChange);
                    var heading = Facing(body, 10);
                    var drift = rb.linearVelocity;
                    var across = new Vector3(drift.x, 0f, drift.z);
                    // Horizontal velocity under 0.1 is left alone; otherwise it swings toward the
                    // heading at its own speed, and vertical velocity is kept.
                    if (heading != Vector3.zero && across.sqrMagnitude > 0.01f)
                    {
                        var blended = Vector3.Lerp(across, heading * across.magnitude, RuneMoveMath.KeelBlend(dt));
                        rb.linearVelocity = new Vector3(blended.x, drift.y, blended.z);
                    }
                    // Steering is billed only when a spin was applied this step.
                    charged = 1;
                    state.SteeredFor += dt;
                }
            }
            if (chest > 0)
            {
                var owner = Player.GetPlayer(body.Creator);
                if (owner != null)
                {
                    // A horizontal gap from the body's centre of mass to the creator.
                    var gap = owner.transform.position - rb.worldCenterOfMass;
                    gap.y = 0f;
                    var distance = gap.magnitude;
                    state.LastGap = distance;
                    var toward = distance > 0.0001f ? gap / distance : Vector3.zero;
                    var velocity = rb.linearVelocity;
                    // The speed toward the creator is the velocity projected onto the unit
                    // direction; braking takes precedence over pushing.
                    var brake = RuneMoveMath.FollowBrake(distance, velocity.x * toward.x + velocity.z * toward.z, dt);
                    var push = brake > 0f ? 0f : RuneMoveMath.FollowPush(distance, rb.linearVelocity.magnitude, RuneDevices.Cap);
                    if (brake > 0f)
                        rb.AddForce(-toward * brake, ForceMode.Acceleration);
                    else if (push > 0f)
                    {
                        rb.AddForce(gap.normalized * push, ForceMode.Acceleration);
                        state.FollowedFor += dt;
                    }
                }
            }
            // The cost is scaled by dt, so it is billed per second of running.
            body.Owe(RuneMoveMath.RunCost(charged, wings, level, chest) * dt);
        }

        /// <summary>
        /// One buffer shared by every Aboard call.
        /// </summary>
        private static readonly RaycastHit[] Probe = new RaycastHit[8];

        /// The tests' seam: Unity's input reads nothing headless, so the running loop runs against a set turn instead.
        internal static float TestSteer = float.NaN;
    }

    internal sealed class RuneMoveBody : MonoBehaviour
    {
        /// <summary>
        /// Seconds accumulated for each behaviour while it was active.
        /// </summary>
        internal float HoveredFor, SteeredFor, LevelledFor, FollowedFor;
        internal float LastOver, LastGap, LastInput;
        internal bool Hovering;
    }
}
