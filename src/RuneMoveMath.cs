using System;

namespace CysaRa.Content
{
    // Pure drive sums, eases and grip tables. Motion belongs here, never in Unity types.
    internal static class RuneMoveMath
    {
        internal const string SteerPart = "MP_Part_Leidarsteinn";
        internal const string HoverPart = "MP_Part_Svifsteinn";
        internal const string LevelPart = "MP_Part_Jafnsteinn";
        internal const string FollowPart = "MP_Part_Fylgivagn";
        internal const string SledPart = "MP_Part_Sled";
        internal const string BigWheelPart = "MP_Part_HvelStor";

        internal const int Steer = 10;
        internal const int Hover = 11;
        internal const int Level = 12;
        internal const int Follow = 13;
        internal const int Sled = 14;
        internal const int BigWheel = 15;

        internal const float SteerCost = 0.5f;
        internal const float HoverCost = 1f;
        internal const float LevelCost = 0.2f;
        internal const float FollowCost = 0.5f;

        internal const float SteerNear = 6f;
        internal const float SteerRate = 1.2f;
        internal const float SteerSpin = 1.5f;
        internal const float SteerDead = 4f;
        internal const float SteerFull = 30f;
        internal const float Keel = 2f;

        internal const float HoverHeight = 1.5f;
        internal const float HoverReach = 3f;
        internal const float HoverSpring = 6f;
        internal const float HoverDamp = 3f;
        internal const float HoverGrip = 0.15f;

        internal const float LevelDamp = 7f;
        internal const float LevelRight = 12f;
        internal const float LevelMost = 12f;

        internal const float FollowStop = 4f;
        internal const float FollowGap = 6f;
        internal const float FollowFar = 60f;
        internal const float FollowForce = 8f;
        internal const float FollowGain = 2f;
        internal const float FollowBrakeMost = 16f;

        internal const float SledGrip = 0.2f;
        internal const float BigWheelScale = 1.6f;

        /// <summary>
        /// Maps a piece's prefab name to its movement kind; any name not listed gives 0, which
        /// IsMove, Rolls and Powered all treat as no movement part.
        /// </summary>
        internal static int KindOf(string prefab)
        {
            switch (prefab)
            {
                case SteerPart: return Steer;
                case HoverPart: return Hover;
                case LevelPart: return Level;
                case FollowPart: return Follow;
                case SledPart: return Sled;
                case BigWheelPart: return BigWheel;
                default: return 0;
            }
        }

        internal static bool IsMove(int kind)
        {
            // The movement kinds are the contiguous block 10 to 15, so a new kind must stay inside
            // it or this range test has to widen.
            return kind >= Steer && kind <= BigWheel;
        }

        internal static bool Rolls(int kind)
        {
            // Kind 3 is not among the kinds named here; only it and the big wheel count as
            // rolling.
            return kind == 3 || kind == BigWheel;
        }

        internal static bool Powered(int kind)
        {
            return kind == Steer || kind == Hover || kind == Level || kind == Follow;
        }

        internal static float Density(int kind)
        {
            if (kind == Sled) return 0.5f;
            if (kind == BigWheel) return 0.9f;
            // Every kind other than a sled or big wheel takes SteerRate, 1.2, as its density.
            return SteerRate;
        }

        internal static float LookScale(int kind)
        {
            return kind == BigWheel ? BigWheelScale : 1f;
        }

        internal static float WheelRadius(int kind, float measured)
        {
            // A NaN measurement or negative kind falls back to the 0.2 floor, so a radius is never
            // below 0.2.
            if (float.IsNaN(measured) || kind < 0) return 0.2f;
            return Math.Max(0.2f, measured);
        }

        internal static float RunCost(int steering, int hovers, int levels, int follows)
        {
            float cost = 0f;
            // Steering costs a flat amount however many steering parts there are, while the other
            // kinds scale with their count.
            if (steering > 0) cost += SteerCost;
            // With 2 hovers, 3 levellers and 1 follower, and steering present: 0.5 + 2 + 0.6 + 0.5
            // = 3.6 per run.
            if (hovers > 0) cost += Math.Max(0, hovers) * HoverCost;
            if (levels > 0) cost += Math.Max(0, levels) * LevelCost;
            if (follows > 0) cost += Math.Max(0, follows) * FollowCost;
            return cost;
        }

        // Unit input from the hand: from the left and right keys, else from the angle
        // between where the construct and the camera point, scaled into -1..1.
        internal static float SteerInput(bool left, bool right, float toCamera)
        {
            // Keys win over the camera angle; holding both keys cancels to zero rather than
            // falling through to the camera.
            if (left || right)
            {
                if (left == right) return 0f;
                return left ? -1f : 1f;
            }

            // Angles under 4 degrees are ignored so small camera wobble does not steer; 15 degrees
            // gives 0.5, and 30 or more saturates at 1.
            if (float.IsNaN(toCamera) || Math.Abs(toCamera) < SteerDead) return 0f;
            return Math.Max(-1f, Math.Min(1f, toCamera / SteerFull));
        }

        // Degrees folded into -180..180, dropping NaN and the infinities.
        internal static float Wrap(float degrees)
        {
            if (float.IsNaN(degrees) || float.IsInfinity(degrees)) return 0f;
            // The C# remainder keeps the sign of the input, so -200 stays -200 here and is brought
            // to 160 by the next branch.
            degrees %= 360f;
            if (degrees > 180f) degrees -= 360f;
            else if (degrees < -180f) degrees += 360f;
            return degrees;
        }

        // One physics step of turning toward an input, the change in spin capped per step.
        internal static float SteerKick(float input, float yawRate, float dt)
        {
            // Zero input gives no kick at all, so with the keys released the spin is not driven
            // back toward zero here.
            if (dt <= 0f || float.IsNaN(input) || float.IsNaN(yawRate) || input == 0f) return 0f;
            float want = Math.Max(-1f, Math.Min(1f, input)) * SteerRate;
            // The kick closes the gap between wanted and current spin; at dt 0.02 it is capped at
            // 0.03 per step.
            float kick = want - yawRate;
            float most = SteerSpin * dt;
            return Math.Max(-most, Math.Min(most, kick));
        }

        // The share of the yaw easing at this step: low, so the wallow stays in the feel.
        internal static float KeelBlend(float dt)
        {
            // At 2 per second, a 0.02 step eases 4 percent of the way; any step of 0.5 or more
            // snaps fully.
            return dt <= 0f ? 0f : Math.Min(1f, Keel * dt);
        }

        internal static bool HoverHolds(float overGround)
        {
            // Past 3 units above the ground, or with no reading, hovering gives nothing and the
            // construct falls.
            return !float.IsNaN(overGround) && overGround <= HoverReach;
        }

        // The vertical kick for riding over the ground: what gravity costs, plus a spring
        // back toward the ride height, less what is already rising fast.
        internal static float HoverKick(float overGround, float vy, float gravity, float dt)
        {
            if (dt <= 0f || float.IsNaN(vy) || !HoverHolds(overGround)) return 0f;
            float weight = Math.Abs(gravity);
            // At ride height and at rest this is exactly the weight, so the construct holds. At
            // 0.5 over the ground, rising at 1, with gravity 9.81: 9.81 + 6 - 3 = 12.81.
            float ax = weight + HoverSpring * (HoverHeight - overGround) - HoverDamp * vy;
            // The result is capped between minus the weight and twice the weight, so at most it
            // cancels gravity once more or doubles it.
            ax = Math.Max(-weight, Math.Min(2f * weight, ax));
            return ax * dt;
        }

        internal static float LevelKeep(float dt)
        {
            // The share of spin kept each step; at 0.02 that is 0.86, and at about 0.143 or more
            // it drops to nothing.
            return dt <= 0f ? 1f : Math.Max(0f, 1f - LevelDamp * dt);
        }

        // The pull back to level, growing with the lean up to a cap, none once level.
        internal static float LevelPull(float lean)
        {
            // Leans of 1 or more all pull with the full 12.
            return lean <= 0f ? 0f : Math.Min(LevelRight, LevelRight * lean);
        }

        // Forward drive to close a gap, eased from the first swell so the line keeps its
        // own room, shared with the deck: what is already there counts against the cap.
        internal static float FollowPush(float distance, float speed, float cap)
        {
            // Inside 4 or past 60 there is no push: too close needs none, and too far counts as
            // lost.
            if (float.IsNaN(distance) || distance <= FollowStop || distance > FollowFar) return 0f;
            // The push grows by 2 per unit past the stop distance, so it reaches the full 8 at 8
            // units.
            float want = Math.Min(FollowForce, (distance - FollowStop) * FollowGain);
            return RuneDeckMath.Allowed(speed, cap, want);
        }

        // The backwards drive to soften the pull at the line, about what holds the gap
        // from closing again, and none while it only opens or inside the dead band.
        internal static float FollowBrake(float distance, float closing, float dt)
        {
            if (float.IsNaN(distance) || float.IsNaN(closing) || dt <= 0f) return 0f;
            if (closing <= 0f || distance > FollowFar) return 0f;
            float taper = Math.Max(0f, distance - FollowStop);
            // The closing speed that can still be stopped within the taper at the brake's most; at
            // 8 units that is sqrt(16 * 4) = 8.
            float safe = (float)Math.Sqrt(FollowBrakeMost * taper);
            if (closing <= safe) return 0f;
            // Only the excess over that speed is braked, removed within one step but never beyond
            // 16.
            return Math.Min(FollowBrakeMost, (closing - safe) / dt);
        }

        // Nothing left to push at, for the remark that it is reached.
        internal static bool FollowSettled(float distance)
        {
            // The gap of 6 is wider than the stop distance of 4, so a follower counts as settled
            // before it stops pushing.
            return !float.IsNaN(distance) && distance <= FollowGap;
        }

        // The friction to put in while a sled is down, else what the prefab chose.
        internal static float Damping(float current, int sledsDown)
        {
            // A sled only lowers the friction to at most 0.2; it never raises a prefab's value
            // that is already lower.
            return sledsDown <= 0 ? current : Math.Min(current, SledGrip);
        }
    }
}
