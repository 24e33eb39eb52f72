/*
 * Holds the constants and Unity-free arithmetic for the lift and the bomb. These cover item and
 * effect names, the rune slot in a packed deck value, speeds, limits and costs, plus functions
 * that take plain floats. Several of the functions map NaN, negative values or a non-positive time
 * step to a neutral result instead of passing it on.
 */
using System;

namespace CysaRa.Content
{
    /*
     * The arithmetic behind Loftbelgr and the bomb, with no Unity in it.
     */
    internal static class RuneAirMath
    {
        internal const string LiftItem = "MP_Rune_Loftbelgr";
        internal const string BombItem = "MP_Rune_Eldkoll";
        internal const string BombShot = "MP_Rune_Eldkoll_projectile";
        internal const string BombBlast = "MP_Rune_Eldkoll_blast";

        /// <summary>
        /// Slot index and kind value that are read and written through RuneDeckMath in the packed
        /// deck integer.
        /// </summary>
        internal const int LiftSlot = 6;

        internal const int Loftbelgr = 3;

        /// <summary>
        /// Rise is the top lifting speed; Target scales it by the distance left below Ceiling, over
        /// an easing band of Ease.
        /// </summary>
        internal const float Rise = 3.0f;

        internal const float Ceiling = 12f;
        internal const float Ease = 1.5f;
        /// <summary>
        /// LiftCost is battery units per second of lift; for example LiftSeconds(10) is 20.
        /// </summary>
        internal const float LiftCost = 0.5f;
        internal const float Push = 12f;
        internal const float SoftFall = 3f;
        internal const float Airborne = 0.6f;
        internal const float Settle = 1f;
        internal const float Beat = 0.25f;
        internal const float Hold = 0.6f;
        internal const float Flush = 0.5f;
        internal const float Upright = 0.5f;

        /// <summary>
        /// Leaning treats any up-dot below 0.995 as off level, a far stricter test than Upright's
        /// 0.5.
        /// </summary>
        internal const float Level = 0.995f;

        internal const float RightGain = 2f;
        internal const float RightSpin = 1.5f;
        internal const float RightEase = 6f;
        internal const float Near = 20f;
        internal const float BombCost = 10f;
        internal const float Fuse = 3f;
        internal const float BombRadius = 4f;
        internal const float BombDamage = 150f;
        internal const int BombTier = 2;

        internal static bool HasLift(int packed)
        {
            return RuneDeckMath.KindAt(packed, LiftSlot) == Loftbelgr;
        }

        /// <summary>
        /// Kind 0 counts as an empty slot, so the rune fits only where the lift slot is empty.
        /// </summary>
        internal static bool CanFitLift(int packed)
        {
            return RuneDeckMath.KindAt(packed, LiftSlot) == 0;
        }

        internal static int WithLift(int packed)
        {
            return RuneDeckMath.WithKind(packed, LiftSlot, Loftbelgr);
        }

        // The higher of ground and water; either may be missing.
        internal static float Floor(float ground, float water)
        {
            // NaN marks a missing height; if both are NaN, the result is NaN.
            if (float.IsNaN(ground))
            {
                return water;
            }

            if (float.IsNaN(water))
            {
                return ground;
            }

            return Math.Max(ground, water);
        }

        // The vertical speed wanted. While lifting it eases toward the
        // ceiling; while falling aloft the fall is held to a soft speed.
        internal static float Target(bool lifting, bool aloft, float overGround, float vy)
        {
            // For example, 6 up gives pull (12 - 6) / 1.5 = 4, clamped to 1, so speed 3; 11.4 up
            // gives 0.4, so 1.2; from 13.5 up it reaches -3.
            if (lifting)
            {
                float pull = (Ceiling - overGround) / Ease;
                return Rise * Math.Max(-1f, Math.Min(1f, pull));
            }

            // A fall faster than 3 above 0.6 is capped at -3; otherwise the current speed comes
            // back, asking for no change.
            if (aloft && overGround > Airborne && vy < -SoftFall)
            {
                return -SoftFall;
            }

            return vy;
        }

        internal static bool StillAloft(bool lifting, bool aloft, float vy, float restFor)
        {
            // When not lifting, a body stays aloft while falling faster than 0.5 or until it has
            // rested for Settle (1 s).
            return lifting || (aloft && (vy < -0.5f || restFor < Settle));
        }

        /// <summary>
        /// Returns one step's velocity change, with a step of gravity added back, clamped to plus
        /// or minus Ceiling times dt plus that drag. For example, vy 0, target 3, gravity -9.81 and
        /// dt 0.02 give drag 0.196, room 0.436 and wanted 3.196, so the result is 0.436.
        /// </summary>
        internal static float Kick(float vy, float target, float gravity, float dt)
        {
            // When the target already equals vy, the result is 0, and gravity is not offset
            // either.
            if (dt <= 0f || float.IsNaN(vy) || float.IsNaN(target) || target == vy)
            {
                return 0f;
            }

            float drag = Math.Abs(gravity) * dt;

            float room = Ceiling * dt + drag;

            float wanted = target - vy + drag;
            return Math.Max(-room, Math.Min(room, wanted));
        }

        internal static bool Upstanding(float dotUp)
        {
            return dotUp >= Upright;
        }

        internal static bool Leaning(float dotUp)
        {
            return !float.IsNaN(dotUp) && dotUp < Level;
        }

        internal static float RightRate(float tilt)
        {
            // For example, tilt 0.5 gives 1, while tilt 1 is capped at 1.5.
            return float.IsNaN(tilt) || tilt <= 0f ? 0f : Math.Min(RightSpin, tilt * RightGain);
        }

        internal static float Toward(float from, float to, float step)
        {
            // A NaN input or a non-positive step snaps straight to the target.
            if (float.IsNaN(from) || float.IsNaN(to) || step <= 0f)
            {
                return to;
            }

            if (Math.Abs(to - from) <= step)
            {
                return to;
            }

            return from + Math.Sign(to - from) * step;
        }

        // The first reason the lift is refused, or empty when it may lift.
        internal static string Why(bool fitted, bool owner, bool on, bool held, bool attended, bool upright, bool fed)
        {
            // The checks run in a fixed order, so an empty battery is reported before tilt even
            // though upright comes first among the parameters.
            if (!fitted)
            {
                return "unfitted";
            }

            if (!owner)
            {
                return "notowner";
            }

            if (!on)
            {
                return "off";
            }

            if (!held)
            {
                return "nokey";
            }

            if (!attended)
            {
                return "unattended";
            }

            if (!fed)
            {
                return "empty";
            }

            if (!upright)
            {
                return "tilted";
            }

            return "";
        }

        internal static float Owe(float owed, float dt)
        {
            // A NaN or non-positive dt leaves the debt unchanged.
            return dt <= 0f || float.IsNaN(dt) ? owed : owed + LiftCost * dt;
        }

        internal static bool Drain(float units, float owed, out float left)
        {
            // Negative or NaN inputs count as 0, and left never drops below 0; owing exactly 1 on
            // 1 unit gives left 0 and false.
            units = float.IsNaN(units) || units < 0f ? 0f : units;
            owed = float.IsNaN(owed) || owed < 0f ? 0f : owed;
            left = Math.Max(0f, units - owed);
            return (units - owed) > 0.0001f;
        }

        internal static bool CanLift(int power, float units, float owed)
        {
            // This needs non-zero power and more than 0.0001 units beyond the debt.
            return power != 0 && !float.IsNaN(units) && (units - owed) > 0.0001f;
        }

        internal static bool Held(float now, float until)
        {
            return now < until;
        }

        internal static float LiftSeconds(float units)
        {
            return float.IsNaN(units) || units <= 0f ? 0f : units / LiftCost;
        }

        // The index of the largest entry that covers the cost, or -1 when
        // none does.
        internal static int Pick(float[] units, float cost)
        {
            // The 0.0001 slack lets an entry a hair below the cost count. Only a strictly larger
            // entry replaces the best, so ties keep the first; {5, 12, 12} with cost 10 gives 1.
            if (units == null || float.IsNaN(cost) || cost < 0f)
            {
                return -1;
            }

            int best = -1;
            for (int i = 0; i < units.Length; i++)
            {
                float u = units[i];
                if (float.IsNaN(u) || u + 0.0001f < cost)
                {
                    continue;
                }

                if (best < 0 || u > units[best])
                {
                    best = i;
                }
            }

            return best;
        }

        internal static bool FuseDone(float burnt)
        {
            // Both bounds are inclusive, so exactly 3 s of burn or exactly 4 away counts.
            return burnt >= Fuse;
        }

        internal static bool InBlast(float distance)
        {
            return distance <= BombRadius;
        }
    }
}
