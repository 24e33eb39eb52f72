using System;

namespace CysaRa.Content
{
    // The arithmetic behind the rune contraptions' lighter feel: the spring that
    // throws you higher because there are more in the net, the lead foot letting
    // every wheel brake, the cross grip that makes a wheel roll going forward,
    // squaring up to 90, the player catching a stake by the gap between two boxes.
    // Static so the tests read a number, not a feeling.
    internal static class RuneFeelMath
    {
        internal const string SpringPart = "MP_Part_Fjodr";
        internal const string StakePart = "MP_Part_Stikill";

        internal const int Spring = 28, Stake = 29;

        // whose effect runs. One RPC, the verbs behind it.
        internal const string Rpc = "MP_CtFeel";
        internal const int OpPop = 1;
        internal const int OpPopped = 2;

        // The spring, throwing. Mass and height set the speed.
        internal const float SpringHeight = 6f;
        internal const float SpringMassFull = 400f;
        internal const float SpringFastest = 14f;

        // the time between throws
        internal const float SpringRest = 2f;

        // the flight, the reach that counts, the pad's own plate and the standing
        // distance of a player
        internal const float SpringFlight = 1.2f;
        internal const float SpringReach = 0.9f;
        internal const float SpringPlate = 0.45f;
        internal const float PlayerReach = 1.4f;

        // the speed the spring tops out at, and the soft fall off the end of it
        internal const float PlayerLaunch = 14f;
        internal const float CharacterGravity = 25f;
        internal const float SoftFall = 3f;

        // the stake
        internal const float StakeReach = 0.5f;

        // how close your eyes are to its point, relative to the gap, for one look
        // to count as aiming at it
        internal const float StakeLook = 0.5f;

        // given up after this long
        internal const float StakeLoose = 2f;

        // a pull on it that breaks it
        internal const float StakeBreak = 250f;

        // four wheels on the ground all at once is not four wheels' worth of
        // driving: the rest share it
        internal const float WheelDrive = 4f;
        internal const float WheelCost = 0.25f;

        // tyre against tarmac
        internal const float SideGrip = 4f;
        // a wheel at less than this to either side is not counted as steering
        internal const float SideLeast = 0.3f;

        // a skid at its fastest, the stake's bounce
        internal const float SpinMost = 4f;
        internal const float HitRest = 0.8f;

        // a swing that has left a wheel nearly at a quarter turn is rounded to it,
        // so lining one up is one action not two
        internal const float SquareWithin = 15f;

        internal static int KindOf(string prefab)
        {
            switch (prefab)
            {
                case SpringPart: return Spring;
                case StakePart: return Stake;
            }
            return -1;
        }

        internal static bool Mine(int kind) { return kind == Spring || kind == Stake; }

        // Speed off the pad: v = sqrt(2 g h), with the mass and the count setting
        // the height and a cap at a jump.
        internal static float SpringSpeed(float mass, int springs, float gravity)
        {
            // No springs, a NaN or zero gravity throws nothing rather than dividing by zero or
            // returning NaN.
            if (springs <= 0 || float.IsNaN(mass) || float.IsNaN(gravity) || gravity == 0f) return 0f;
            // The spring share is springs times 400 over the mass, capped at one: two springs
            // under a 1000 mass give 0.8 of the 6 height, 4.8.
            float given = Math.Min(1f, springs * SpringMassFull / Math.Max(1f, mass));
            float height = SpringHeight * given;
            // With gravity 25 and the full 6 height the root is about 17.3, so the 14 cap wins;
            // the sign of gravity is ignored.
            return Math.Min(SpringFastest, (float)Math.Sqrt(2f * Math.Abs(gravity) * height));
        }
        // How high that sends a character: v^2 / 2g.
        internal static float PlayerApex(float gravity)
        {
            if (float.IsNaN(gravity) || gravity == 0f) return 0f;
            float v = SpringFastest;
            // Always the capped speed, not a spring's own: 14 squared over 2 times 25 is 3.92.
            return v * v / (2f * Math.Abs(gravity));
        }
        /// <summary>
        /// Character gravity is passed negative, as it points down; the absolute value makes the
        /// sign irrelevant.
        /// </summary>
        internal static float PlayerApex() { return PlayerApex(-CharacterGravity); }

        internal static bool Due(float now, float rest)
        {
            // True once now has reached the stored time, so a rest of zero is due at once; NaN is
            // never due.
            return !float.IsNaN(now) && now >= rest;
        }

        internal static float Share(float total, int count)
        {
            // No count or a NaN total shares nothing, so a caller never divides by zero.
            if (count <= 0 || float.IsNaN(total)) return 0f;
            return total / count;
        }

        internal static float WheelPush(float speed, float cap, int wheelsDown)
        {
            // No wheels on the ground push nothing, whatever the speed.
            if (wheelsDown <= 0) return 0f;
            return RuneDeckMath.Allowed(speed, cap, WheelDrive);
        }

        internal static float WheelCostOf(int driving)
        {
            if (driving <= 0) return 0f;
            return WheelCost * driving;
        }

        // which way a wheel's side points against the direction of travel: one way or
        // the other, or not at all for one that is nearly square to it
        internal static float DriveSign(float dot)
        {
            // A dot under 0.3 either way counts as square to travel and gives no sign; a NaN does
            // the same.
            if (float.IsNaN(dot) || Math.Abs(dot) < SideLeast) return 0f;
            return dot > 0 ? 1f : -1f;
        }

        // The sideways speed to take off: all of the lateral one there would be, in
        // however little time, and no more, so the fastest clearing is to stop dead
        // rather than to dart the wrong way for a frame.
        internal static float SideFix(float lateral, float dt)
        {
            // A NaN speed or a frame of no time removes nothing.
            if (float.IsNaN(lateral) || dt <= 0f) return 0f;
            // The grip factor is capped at one, so a long frame takes off all the sideways speed
            // and never reverses it: at dt 0.1, 4 times 0.1 removes 40 percent.
            return -lateral * Math.Min(1f, SideGrip * dt);
        }

        // The facing left where the builder swung it: in degrees, 0 to 360, to the
        // nearest quarter turn when it is nearly one. 45 survives.
        internal static float Square(float degrees)
        {
            // An infinite or NaN angle faces 0 rather than carrying NaN through the remainder.
            if (float.IsNaN(degrees) || float.IsInfinity(degrees)) return 0f;
            // C# remainder keeps the sign, so -30 becomes -30 here and 330 on the next line.
            float turned = degrees % 360f;
            if (turned < 0f) turned += 360f;
            float eighth = (float)Math.Round(turned / 90f) * 90f;
            // Within 15 degrees it snaps: 80 gives 90, 350 rounds to 360 and the remainder turns
            // it to 0; 45 is 45 from both, so it stays.
            return Math.Abs(turned - eighth) > SquareWithin ? turned : eighth % 360f;
        }

        // The gap between two boxes along one axis: zero where they meet or
        // overlap, the signed space from the first to the second where they do not.
        internal static float CloseGap(float minA, float maxA, float minB, float maxB)
        {
            if (float.IsNaN(minA) || float.IsNaN(maxA) || float.IsNaN(minB) || float.IsNaN(maxB)) return 0f;
            // A lies wholly below B: positive gap. The next line gives a negative one when A lies
            // above.
            if (maxA < minB) return minB - maxA;
            if (minA > maxB) return maxB - minA;
            return 0f;
        }

        internal static bool HitStarts(bool lively, bool byMe, float now, float rest)
        {
            // Starts only for a live stake the local side made, once its rest has run out.
            return lively && byMe && Due(now, rest);
        }
    }
}
