using System;

namespace CysaRa.Content
{
    // The first wave of rune pieces: a light, a fan and a hitching stake.
    internal static class RuneW1Math
    {
        internal const string LightPiece = "MP_Rune_Runaljos";
        internal const string StakePiece = "MP_Rune_Stikill";
        internal const string FanItem = "MP_Rune_Vindbelgr";

        // A light's state on the construct, and whether the fan was switched on.
        internal const string LightKey = "MP_rl_state";
        internal const string FanOnKey = "MP_rd_on";
        internal const int LightOff = 1;
        internal const int LightLit = 2;

        // Drawn per second while lit.
        internal const float LightCost = 0.2f;
        internal const float LightTick = 1f;
        internal const float LightLongest = 2f;
        internal const float LightMost = 1.1f;

        internal const float LightRange = 16f;

        internal const float FanCost = 1f;
        internal const float FanTick = 1f;
        internal const float FanPush = 3f;
        internal const float FanCartPush = 9f;
        internal const float FanGlow = 0.8f;

        // A hitching post. How near a hull has to lie to a stake to be held.
        internal const float StakeReach = 3f;
        internal const float StakeSlip = 6f;      // past this, the set point is let go and taken afresh
        internal const float StakePull = 1.5f;
        internal const float StakeMostPull = 2f;
        internal const float StakeGrip = 0.6f;

        internal const float StakeForget = 1.5f;  // how long a vessel is remembered after it was last seen

        internal static float LightDraw(float seconds)
        {
            if (float.IsNaN(seconds) || seconds <= 0f) return 0f;
            // No more than two seconds are billed at once, so one long gap costs at most 0.4.
            return LightCost * Math.Min(seconds, LightLongest);
        }

        internal static bool HandOff(int state) { return (state & LightOff) != 0; }
        internal static bool Lit(int state) { return (state & LightLit) != 0; }

        internal static int LightState(bool handOff, bool lit)
        {
            // Handed off wins: the lit bit is never set together with the off bit.
            return (handOff ? LightOff : 0) | ((lit && !handOff) ? LightLit : 0);
        }

        // A placed flame wants power while switched on and not handed off. A flame with
        // nothing beside it to feed it, or one out of fuel, is the caller's to put out.
        internal static bool WantsPower(bool switchedOn, int state)
        {
            return switchedOn && !HandOff(state);
        }

        internal static float LightIntensity(float wanted)
        {
            if (float.IsNaN(wanted) || wanted <= 0f) return 0f;
            return Math.Min(wanted, LightMost);
        }

        // Banked seconds, one whole second spent when one comes round.
        internal static float FanOwed(float owed, float seconds)
        {
            // A negative bank is lifted to zero, so an overspend is not carried forward as debt.
            if (float.IsNaN(seconds) || seconds <= 0f) return Math.Max(0f, owed);
            return Math.Max(0f, owed) + FanTick * seconds;
        }

        /// <summary>
        /// The small margin lets a bank that comes to just under a second through float error still
        /// count as due.
        /// </summary>
        internal static bool FanDue(float owed) { return owed + 0.0001f >= FanTick; }

        internal static float Drain(float units, float cost)
        {
            if (float.IsNaN(units) || units <= 0f) return 0f;
            // A missing or non-positive cost leaves the units untouched rather than adding to
            // them.
            if (float.IsNaN(cost) || cost <= 0f) return units;
            return Math.Max(0f, units - cost);
        }

        internal static bool FanRuns(bool on, int power, float units)
        {
            // Leftovers of 0.0001 or less count as empty, so rounding dust does not keep a fan
            // running.
            return on && DeviceBatteryMath.ValidKind(power) != 0 && units > 0.0001f;
        }

        internal static float FanSeconds(float units)
        {
            if (float.IsNaN(units) || units <= 0f) return 0f;
            return units / FanCost;
        }

        internal static float LightSeconds(float units)
        {
            if (float.IsNaN(units) || units <= 0f) return 0f;
            return units / LightCost;
        }

        // The craft a stake holds. Named rather than judged, so a new small hull is a
        // one-line change.
        private static readonly string[] SmallShips = { "Raft", "Karve", "MP_Skiff" };

        internal static bool PinsShip(string prefab)
        {
            // Matching is exact and case-sensitive against the prefab name.
            return prefab != null && Array.IndexOf(SmallShips, prefab) >= 0;
        }

        // Whether a hull lies within a stake's reach.
        internal static bool InReach(float gap)
        {
            return !float.IsNaN(gap) && gap <= StakeReach;
        }

        // Whether a hull has drifted past the slip distance from where it was left.
        internal static bool Slipped(float dx, float dz)
        {
            return dx * dx + dz * dz > StakeSlip * StakeSlip;
        }

        // A hull is still being held while it was last seen this recently. Longer than a
        // sweep's wait, so one missed sweep does not let go of a hull.
        internal static bool Remembered(float seen, float now)
        {
            // With 1.5 seconds of memory against a 0.5 second scan, two missed sweeps in a row
            // still keep the hold.
            return now - seen <= StakeForget;
        }

        // The spin a held hull keeps at each step.
        internal static float Hush(float spin)
        {
            // Each step keeps 40 percent of the spin, so after three steps 6.4 percent is left.
            return spin * (1f - StakeGrip);
        }
    }
}
