using BepInEx.Configuration;
using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace CysaRa.Content
{
    // Drives the auto-jump of a ladder's ledge zone for the local player: a climb at the ledge's own up and
    // forward velocities, scaled by the configured speed, with the jump sound at most once per short gap.
    internal static class Ladders
    {
        internal static Synced<bool> Enabled;
        internal static Synced<float> ClimbSpeed;
        internal static PlayerOption<bool> Quiet;

        // The shortest time between two climbs, so that one zone cannot stack them frame after frame.
        private const float Retrigger = 0.05f;
        // How far the player's movement must point along the ledge's facing before it climbs.
        private const float LooseFacing = 0.15f;
        // The shortest time between two jump sounds.
        private const float GruntGap = 0.45f;

        // `Character` keeps every one of these as a private field with no accessor. Missing any one of them —
        // a game update, a stripped assembly — leaves the ladder exactly as the game had it.
        private static readonly AccessTools.FieldRef<Character, ZNetView> View = SafeAccess.FieldRef<Character, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Character, Rigidbody> Body = SafeAccess.FieldRef<Character, Rigidbody>("m_body");
        private static readonly AccessTools.FieldRef<Character, Vector3> MoveDir = SafeAccess.FieldRef<Character, Vector3>("m_moveDir");
        private static readonly AccessTools.FieldRef<Character, float> LastGroundTouch = SafeAccess.FieldRef<Character, float>("m_lastGroundTouch");
        private static readonly AccessTools.FieldRef<Character, float> JumpTimer = SafeAccess.FieldRef<Character, float>("m_jumpTimer");
        private static readonly AccessTools.FieldRef<Character, float> LastAutoJump = SafeAccess.FieldRef<Character, float>("m_lastAutoJumpTime");
        private static readonly AccessTools.FieldRef<AutoJumpLedge, bool> ForwardOnly = SafeAccess.FieldRef<AutoJumpLedge, bool>("m_forwardOnly");

        private static float _lastGrunt = -100f;

        private static bool Ready
        {
            get
            {
                return View != null && Body != null && MoveDir != null && LastGroundTouch != null && JumpTimer != null && LastAutoJump != null;
            }
        }

        // A `Synced` that has not seen its first value counts as switched off.
        private static bool On { get { return Enabled != null && Enabled.Value; } }

        // Multiplies the ledge's own up and forward velocities, kept between 1x and 2x.
        private static float Speed
        {
            // For example a setting of 3 climbs at 2x, and 0.5 at 1x.
            get { return ClimbSpeed != null ? Mathf.Clamp(ClimbSpeed.Value, 1f, 2f) : 1f; }
        }

        // Starts the climb for the local player and says so: true means the zone is handled here and is not
        // to climb again as well.
        internal static bool Climb(AutoJumpLedge ledge, Collider collider)
        {
            if (!On || !Ready || ledge == null || collider == null) return false;

            Character character = collider.GetComponent<Character>();
            if (character == null || character != Player.m_localPlayer) return false;

            ZNetView view = View(character);
            // Returning true still blocks the game's own ledge jump while the climb is refused
            // here.
            if (view == null || !view.IsValid() || !view.IsOwner()) return true;
            if (character.IsDead() || character.InAttack() || character.InDodge() || character.IsKnockedBack() || character.IsSwimming() || character.IsAttached()) return true;
            if (Time.time - LastAutoJump(character) < Retrigger) return true;

            Vector3 facing = ledge.transform.forward;
            // With the forward-only field unreadable, the ledge is treated as forward-only.
            if ((ForwardOnly == null || ForwardOnly(ledge)) && Vector3.Dot(MoveDir(character), facing) < LooseFacing) return true;

            Rigidbody body = Body(character);
            if (body == null) return true;

            float speed = Speed;
            Vector3 velocity = Vector3.zero;
            velocity.y = ledge.m_upVel * speed;
            velocity += facing * (ledge.m_forwardVel * speed);

            LastAutoJump(character) = Time.time;
            body.linearVelocity = velocity;
            // Treated as touching the ground again and with the jump timer reset, so the character
            // is not counted as falling.
            LastGroundTouch(character) = 1f;
            JumpTimer(character) = 0f;

            // Aside gives the jump sound even when quiet is asked for.
            if (Quiet == null || !Quiet.Value || Quiet.Aside)
            {
                // The jump sound plays unless the player asked for quiet climbing, and then at most once per gap.
                if (Time.time - _lastGrunt >= GruntGap)
                {
                    _lastGrunt = Time.time;
                    if (character.m_jumpEffects != null)
                        character.m_jumpEffects.Create(character.transform.position, character.transform.rotation, character.transform);
                }
            }
            return true;
        }
    }
}
