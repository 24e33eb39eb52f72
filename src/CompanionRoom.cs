using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    // Keeps companions from shoving the player's character around.
    //
    // A companion's capsule is told never to collide with any player's, so
    // the two cannot push each other. On top of that, a companion standing
    // too close to a player, or in the path of one who is walking towards it,
    // walks a few steps aside.
    internal static class CompanionRoom
    {
        // How much free ground is asked for around a player.
        internal const float PersonalSpace = 1.3f;

        // How far a body steps aside at once.
        internal const float StepTo = 2.4f;

        // How far ahead of a moving player, and how wide, a body counts as
        // being in the way.
        internal const float PathAhead = 3f;
        internal const float PathWidth = 0.9f;

        // How often the rule is asked.
        internal const float ApartEvery = 2f;

        /// <summary>
        /// Keeps a failure that repeats on every call from filling the log.
        /// </summary>
        private static bool _failed;

        // Stops the companion's capsule from meeting any player's.
        internal static void KeepApart(Character companion)
        {
            if (companion == null) return;
            try
            {
                CapsuleCollider own = companion.GetComponent<CapsuleCollider>();
                // A disabled or inactive collider is skipped, because it has nothing to collide
                // with.
                if (!Usable(own)) return;
                List<Player> players = Player.GetAllPlayers();
                if (players == null) return;
                foreach (Player player in players)
                {
                    if (player == null) continue;
                    CapsuleCollider other = player.GetComponent<CapsuleCollider>();
                    // Only pairs with players already present are covered, so this has to be asked
                    // again as players join; ApartEvery sets how often the rule is asked.
                    if (Usable(other)) Physics.IgnoreCollision(own, other, true);
                }
            }
            catch (Exception ex)
            {
                // Logged once; the game carries on.
                if (!_failed) { _failed = true; Plugin.Log.LogWarning("Keeping companions from shoving players tripped up. The game carries on, and this is only logged once. " + ex.Message); }
            }
        }

        private static bool Usable(Collider collider)
        {
            return collider != null && collider.enabled && collider.gameObject.activeInHierarchy;
        }

        // ---------------------------------------------- stepping aside

        // Walks the body a few steps away from a player it is crowding.
        internal static bool StepAside(BaseAI ai, Character self, float dt)
        {
            // A body that is attacking, staggering, attached or dead is never moved. With no
            // MoveTo found, this stays false every time.
            if (ai == null || self == null || MoveTo == null || self.IsDead() || self.InAttack() || self.IsStaggering() || self.IsAttached()) return false;
            Vector3 away;
            if (!Crowded(self, out away)) return false;
            // Walked rather than run, so stepping aside stays a short, unhurried move.
            self.SetWalk(true);
            // The target is StepTo, 2.4 metres, along the away direction, with 0.3 metres counting
            // as arrived.
            MoveTo(ai, dt, self.transform.position + away * StepTo, 0.3f, false);
            return true;
        }

        // Whether a player stands too close to the body or is walking into
        // it, and which way to step. Measured on xz; players more than two
        // metres above or below are ignored.
        internal static bool Crowded(Character self, out Vector3 away)
        {
            away = Vector3.zero;
            List<Player> players = Player.GetAllPlayers();
            if (players == null) return false;
            Vector3 position = self.transform.position;
            float nearest = float.MaxValue;
            foreach (Player player in players)
            {
                if (player == null || player.IsDead() || player.IsAttached()) continue;
                Vector3 other = player.transform.position;
                if (Mathf.Abs(other.y - position.y) > 2f) continue;
                Vector3 clear = position - other;
                clear.y = 0f;
                float near = clear.magnitude;
                // A player closer than 1.3 metres always counts; among several, the nearest one
                // decides.
                if (near < PersonalSpace && near < nearest)
                {
                    nearest = near;
                    // Directly underfoot has no direction of its own, so the
                    // body backs off the way the player faces.
                    away = near > 0.05f ? clear / near : -player.transform.forward;
                    away.y = 0f;
                    // A player already crowding the body is not also tested as walking into it.
                    continue;
                }
                // A player walking towards the body: step off their course.
                // A player holding still has no course.
                Vector3 course = player.GetVelocity();
                course.y = 0f;
                // Only a player moving at one metre per second or more, and within three metres,
                // is treated as having a course.
                if (course.sqrMagnitude < 1f || near > PathAhead) continue;
                Vector3 heading = course.normalized;
                // The body has to be ahead of the player: a dot product under 0.2 means it is
                // beside or behind them.
                if (Vector3.Dot(clear, heading) < 0.2f) continue;
                Vector3 across = Vector3.Cross(Vector3.up, heading);
                float side = Vector3.Dot(clear, across);
                // Beyond 0.9 metres on either side of the course is out of the way. For a player
                // heading along +z with the body at (0.5, 0, 2), the side offset is 0.5, so it
                // counts and the body steps toward +x.
                if (Mathf.Abs(side) > PathWidth || near >= nearest) continue;
                nearest = near;
                // The body steps further out on whichever side it already stands; dead centre goes
                // to the positive side.
                away = side >= 0f ? across : -across;
            }
            // A direction that cancels out to nearly zero gives no step.
            if (nearest == float.MaxValue || away.sqrMagnitude < 0.01f)
            {
                away = Vector3.zero;
                return false;
            }
            away.Normalize();
            return true;
        }

        private static readonly Func<BaseAI, float, Vector3, float, bool, bool> MoveTo =
            SafeAccess.Call<Func<BaseAI, float, Vector3, float, bool, bool>>(typeof(BaseAI), "MoveTo",
                new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });
    }
}
