using System;

namespace CysaRa.Content
{
    // How the runes push things around.
    // There is no vector in here and nothing that knows what a body is.
    internal static class RuneFeelMath
    {
        internal const string SpringPart = "MP_Part_Fjodr";
        internal const string StakePart = "MP_Part_Stikill";
        internal const int Spring = 28;
        internal const int Stake = 29;

        // Router target. Internal only.
        internal const string Rpc = "MP_CtFeel";
        internal const int OpPop = 1;
        internal const int OpPopped = 2;

        // The top of the shot.
        internal const float SpringHeight = 6f;

        internal const float SpringMassFull = 400f;
        internal const float SpringFastest = 14f;
        internal const float SpringRest = 2f;

        internal const float SpringFlight = 1.2f;

        // What still counts as the thing it was aimed at.
        internal const float SpringReach = 0.9f;
        internal const float SpringPlate = 0.45f;
        internal const float PlayerReach = 1.4f;

        internal const float PlayerLaunch = 14f;

        // The gravity a character is actually given.
        // SpringSpeed solves v^2 = 2*g*H for the height a spring reaches.
        internal const float CharacterGravity = 25f;

        internal const float SoftFall = 3f;

        internal const float StakeReach = 0.5f;
        internal const float StakeLook = 0.5f;
        internal const float StakeLoose = 2f;
        internal const float StakeBreak = 250f;

        internal const float WheelDrive = 4f;
        internal const float WheelCost = 0.25f;

        // Turning in the ground.
        internal const float SideGrip = 4f;
        internal const float SideLeast = 0.3f;
        internal const float SpinMost = 4f;
        internal const float HitRest = 0.8f;
        internal const float SquareWithin = 15f;

        // Snaps an angle to the nearest quarter turn when it is within SquareWithin of it.
        // NaN and infinity give zero.
        internal static float Square(float degrees)
        {
            if (float.IsNaN(degrees) || float.IsInfinity(degrees)) return 0f;
            // C# remainder keeps the sign of the dividend, so -30 becomes -30 here and is lifted
            // to 330 below.
            float a = degrees % 360f;
            if (a < 0f) a += 360f;
            float snapped = (float)Math.Round(a / 90f) * 90f;
            if (Math.Abs(a - snapped) > SquareWithin) return a;
            // Rounding 350 gives 360, so this remainder turns it into 0. Example: 100 is 10 off 90
            // and snaps to 90; 120 is 30 off and stays 120.
            return snapped % 360f;
        }

        // How far apart two pieces are, measured from their bounds rather than each body's origin.
        // Zero when they already touch or overlap, and zero for a NaN bound.
        internal static float CloseGap(float minA, float maxA, float minB, float maxB)
        {
            if (float.IsNaN(minA) || float.IsNaN(maxA) || float.IsNaN(minB) || float.IsNaN(maxB)) return 0f;
            // A lies wholly below B, so the gap is positive.
            if (maxA < minB) return minB - maxA;
            // A lies wholly above B, so the gap comes out negative; the sign tells which side B is
            // on.
            if (minA > maxB) return maxB - minA;
            return 0f;
        }

        internal static int KindOf(string prefab)
        {
            switch (prefab)
            {
                case SpringPart: return Spring;
                case StakePart: return Stake;
                default: return -1;
            }
        }

        internal static bool Mine(int kind) { return kind == Spring || kind == Stake; }

        // The share of the full height grows with the springs under it and shrinks with the mass,
        // and the speed is the one that reaches that height.
        internal static float SpringSpeed(float mass, int springs, float gravity)
        {
            // Zero springs, a NaN mass or gravity, or no gravity at all gives no launch rather
            // than a division or a NaN speed.
            if (springs <= 0 || float.IsNaN(mass) || float.IsNaN(gravity) || gravity == 0f) return 0f;

            // Each spring carries SpringMassFull of mass at full height; a mass below 1 is read as
            // 1. Example: 2 springs under 1600 mass gives share 0.5.
            float share = Math.Min(1f, springs * SpringMassFull / Math.Max(1f, mass));
            float height = SpringHeight * share;
            // With gravity 25 and full share, sqrt(2*25*6) is about 17.3, so SpringFastest caps it
            // at 14; half share gives about 12.2, under the cap.
            return Math.Min(SpringFastest, (float)Math.Sqrt(2f * Math.Abs(gravity) * height));
        }

        internal static float PlayerApex(float gravity)
        {
            if (float.IsNaN(gravity) || gravity == 0f) return 0f;
            // Apex of a launch at 14 upward: 196 / (2*25) = 3.92 at CharacterGravity. Uses the
            // sign-free gravity, so a negative value gives the same height.
            return (14f * 14f) / (2f * Math.Abs(gravity));
        }

        internal static float PlayerApex() { return PlayerApex(CharacterGravity); }

        /// <summary>
        /// A NaN time is never due.
        /// </summary>
        internal static bool Due(float now, float rest) { return !float.IsNaN(now) && now >= rest; }

        internal static float Share(float total, int count)
        {
            if (count <= 0 || float.IsNaN(total)) return 0f;
            return total / count;
        }

        internal static float WheelPush(float speed, float cap, int wheelsDown)
        {
            if (wheelsDown <= 0) return 0f;
            return RuneDeckMath.Allowed(speed, cap, WheelDrive);
        }

        internal static float WheelCostOf(int driving)
        {
            if (driving <= 0) return 0f;
            return WheelCost * driving;
        }

        // Too little alongside gives no sign. NaN gives none either.
        internal static float DriveSign(float dot)
        {
            if (float.IsNaN(dot) || Math.Abs(dot) < SideLeast) return 0f;
            return dot > 0f ? 1f : -1f;
        }

        // Pulls the sideways speed back towards zero. NaN gives no correction.
        internal static float SideFix(float lateral, float dt)
        {
            if (float.IsNaN(lateral) || dt <= 0f) return 0f;
            // The pull is capped at the whole sideways speed, so a long frame cannot flip it past
            // zero. Example: dt 0.1 removes 40 percent.
            return -lateral * Math.Min(1f, SideGrip * dt);
        }

        internal static bool HitStarts(bool lively, bool byMe, float now, float rest)
        {
            return lively && byMe && Due(now, rest);
        }
    }
}
