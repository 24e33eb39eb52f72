using System;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Turns the local player's shot toward what the crosshair points at, allowing for the
    /// projectile's gravity and drag.
    /// </summary>
    /// <remarks>
    /// The point is taken off the game camera. When it lies beyond what the projectile can carry,
    /// it is brought in along the look to that reach. The direction is then worked out by flying
    /// the projectile and correcting the aim a few times. A point behind the shooter, too close,
    /// or needing a turn larger than the limit leaves the aim as it was. Only ever the local player.
    /// </remarks>
    internal static class LegendAim
    {
        /// <summary>Least distance, in metres, the shot has to travel.</summary>
        private const float Least = 2f;

        /// <summary>The reach assumed when the projectile has no lifetime.</summary>
        private const float Farthest = 250f;

        /// <summary>The share of speed times lifetime that counts as the projectile's reach.</summary>
        private const float ReachShare = 0.95f;

        /// <summary>How close to the player the camera has to be for the crosshair to be used.</summary>
        private const float CameraNear = 30f;

        /// <summary>The largest angle, in degrees, the aim may be turned by.</summary>
        private const float MostTurn = 45f;

        /// <summary>How many times the lead is set closer to where the arrow actually ends up.</summary>
        private const int Passes = 5;

        /// <summary>The step used for the flight when the physics step is not set.</summary>
        private const float Close = 0.02f;

        private static bool _told;

        /// <summary>
        /// The direction to throw along, taken off the crosshair when the player is holding one.
        /// </summary>
        internal static Vector3 Toward(Player player, Vector3 from, Vector3 aim, float speed,
            GameObject shot, float life)
        {
            Projectile p = shot != null ? shot.GetComponent<Projectile>() : null;
            float gravity = p != null ? p.m_gravity : 0f;
            float drag = p != null ? p.m_drag : 0f;
            if (life <= 0f && p != null)
            {
                life = p.m_ttl;
            }
            return Toward(player, from, aim, speed, gravity, drag, life);
        }

        internal static Vector3 Toward(Player player, Vector3 from, Vector3 aim, float speed,
            float gravity, float drag, float life)
        {
            if (player == null || player != Player.m_localPlayer || speed <= 0f || aim.sqrMagnitude < 0.0001f)
            {
                return aim;
            }
            try
            {
                aim.Normalize();
                if (!Crosshair(player, from, out Vector3 eye, out Vector3 look, out Vector3 point))
                {
                    return aim;
                }
                // A point further than the projectile can carry is brought in along the look.
                float outreach = life > 0f ? speed * life * ReachShare : Farthest;
                // Example: a speed of 60 and a lifetime of 4 give a reach of 60 * 4 * 0.95, or 228
                // metres.
                if ((point - from).magnitude > outreach)
                {
                    point = Along(eye, look, from, outreach, point);
                }
                Vector3 wanted = point - from;
                // A point nearer than two metres, or behind the shot's direction, leaves the aim
                // alone.
                if (wanted.sqrMagnitude < 4f || Vector3.Dot(wanted, aim) <= 0f)
                {
                    return aim;
                }
                Vector3 led = Lead(from, point, speed, gravity, drag, life);
                // Turns larger than the limit are refused so a stray crosshair hit cannot throw
                // the shot far off.
                if (led.sqrMagnitude < 0.0001f || Vector3.Angle(led, aim) > MostTurn)
                {
                    return aim;
                }
                return led.normalized;
            }
            catch (Exception exception)
            {
                if (!_told)
                {
                    _told = true;
                    Plugin.Log.LogWarning("Legendary shots could not find the crosshair and fly the old way. "
                        + exception.Message);
                }
                return aim;
            }
        }

        /// <summary>
        /// What the crosshair points at, seen from the game camera. False when there is no camera
        /// or it is too far from the player.
        /// </summary>
        internal static bool Crosshair(Player player, Vector3 from, out Vector3 eye, out Vector3 look,
            out Vector3 point)
        {
            eye = Vector3.zero;
            look = Vector3.forward;
            point = Vector3.zero;
            GameCamera cam = GameCamera.instance;
            if (cam == null || !cam.enabled || player == null)
            {
                return false;
            }
            Transform t = cam.transform;
            eye = t.position;
            look = t.forward;
            if (Vector3.Distance(eye, player.transform.position) > CameraNear)
            {
                return false;
            }
            point = ArrowFlight.LookedAt(player, eye, look, from);
            return true;
        }

        /// <summary>
        /// The point on the look that lies exactly at the given reach from where the shot starts,
        /// taking the far one. The fallback when the look never comes that close or it lies behind.
        /// </summary>
        private static Vector3 Along(Vector3 eye, Vector3 look, Vector3 from, float reach, Vector3 fallback)
        {
            Vector3 outFrom = from - eye;
            float b = Vector3.Dot(look, outFrom);
            // Solves |eye + look*t - from| = reach for t; look is unit length, so this is a
            // quadratic with a of one.
            float c = outFrom.sqrMagnitude - reach * reach;
            float disc = b * b - c;
            if (disc < 0f)
            {
                return fallback;
            }
            // The larger root gives the far crossing along the look.
            float t = b + Mathf.Sqrt(disc);
            if (t <= 0f)
            {
                return fallback;
            }
            return eye + look * t;
        }

        /// <summary>
        /// The direction that carries the projectile, under its gravity and drag, onto the target.
        /// </summary>
        internal static Vector3 Lead(Vector3 from, Vector3 target, float speed,
            float gravity, float drag, float life)
        {
            Vector3 straight = target - from;
            // With no gravity and no drag the straight line already hits.
            if (gravity <= 0f && drag <= 0f)
            {
                return straight.normalized;
            }
            Vector3 wanted = target;
            for (int pass = 0; pass < Passes; pass++)
            {
                Vector3 dir = (wanted - from).normalized;
                Vector3 ended = Fly(from, dir * speed, gravity, drag, life, target);
                Vector3 gap = target - ended;
                if (gap.sqrMagnitude < 0.0004f)
                {
                    break;
                }
                // The aim point is moved by the miss each pass, so a shot landing one metre low is
                // next aimed one metre higher.
                wanted += gap;
            }
            return (wanted - from).normalized;
        }

        /// <summary>
        /// Where a projectile set off this way is when it has come as far toward the target as the
        /// target is, or where it is when its lifetime runs out. Gravity and drag only.
        /// </summary>
        private static Vector3 Fly(Vector3 at, Vector3 vel, float gravity, float drag, float life, Vector3 target)
        {
            float dt = Time.fixedDeltaTime > 0.001f ? Time.fixedDeltaTime : 0.02f;
            Vector3 start = at;
            Vector3 along = target - start;
            float reach = along.magnitude;
            if (reach < 0.001f)
            {
                return at;
            }
            along /= reach;
            // A projectile with no lifetime is flown for at most ten seconds.
            float ends = life > 0f ? life : 10f;

            for (float time = 0f; time < ends; time += dt)
            {
                vel += Vector3.down * (gravity * dt);
                float speed = vel.magnitude;
                if (drag > 0f && speed > 0.0001f)
                {
                    // Drag takes off speed squared times drag per second, but never more than the
                    // speed itself, so it cannot reverse the flight.
                    vel -= vel / speed * Mathf.Min(speed, speed * speed * drag * dt);
                }
                Vector3 next = at + vel * dt;
                // Stopped where it reaches the target's distance rather than flown past it.
                float behind = Vector3.Dot(at - start, along);
                float ahead = Vector3.Dot(next - start, along);
                if (ahead >= reach)
                {
                    float step = ahead - behind;
                    // The step is split where it crosses the target's distance, so a long step
                    // does not report a point past the target.
                    float t = step > 0.0001f ? (reach - behind) / step : 1f;
                    return Vector3.Lerp(at, next, Mathf.Clamp01(t));
                }
                at = next;
            }
            return at;
        }
    }
}
