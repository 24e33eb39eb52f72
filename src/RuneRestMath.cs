using System;

namespace CysaRa.Content
{
    // The restbound movement parts. A skotbelgr fires along the look, an eldflaug burst
    // carries for seconds and then has to rest, and a smidshofud keeps a pace behind.
    // Kept apart from the steering kinds since these are brains that decide to leap or to
    // hold, not a drive that answers every tick.
    internal static class RuneRestMath
    {
        internal const string RocketPart = "MP_Part_Eldflaug";
        internal const string CannonPart = "MP_Part_Skotbelgr";
        internal const string HeadPart = "MP_Part_Smidshofud";

        internal const int Rocket = 20;
        internal const int Cannon = 21;
        internal const int Head = 22;

        internal const string Rpc = "MP_CtRest";
        internal const string BurstKey = "MP_ct_burst";
        internal const int OpBurst = 1;
        internal const int OpShoot = 2;
        internal const int OpFire = 3;
        internal const int OpSaid = 4;

        // Cost is spent up front for the whole burst.
        internal const float BurstCost = 20f;
        internal const float BurstSeconds = 3f;
        internal const float BurstRest = 4f;
        internal const float RocketPush = 6f;
        internal const int RocketsMost = 4;
        internal const float ShotCost = 8f;
        internal const float ShotRest = 2f;
        internal const float CannonCone = 30f;
        internal const float MuzzleOut = 1.2f;

        internal const float HeadCost = 1f;
        internal const float FollowNear = 3f;
        internal const float FollowLost = 60f;
        internal const float GuardReach = 12f;
        internal const float HitReach = 2.5f;
        internal const float HitTick = 2f;
        internal const float HeadHit = 15f;
        internal const float HeadPush = 6f;
        internal const float HeadSpeed = 6f;
        internal const float LookEvery = 0.5f;
        internal const float HitNear = 1.8f;
        internal const float HeadBrakeMost = 12f;
        internal const float HeadGrip = 4f;

        internal const int HoldWidth = 5;
        internal const int HoldHeight = 2;

        internal const string EyesName = "MP_ConstructEyes";
        internal const float EyesLight = 0.9f;
        internal const float EyesRange = 2.5f;

        /// <summary>
        /// Rest kinds sit in their own block from 20, so they never overlap the movement kinds from
        /// 10.
        /// </summary>
        internal static bool IsRest(int kind)
        {
            return kind == Rocket || kind == Cannon || kind == Head;
        }

        // What a whole burst draws, spent up front so it cannot slip out mid ride.
        internal static float BurstTotal(int rockets)
        {
            if (rockets <= 0) return 0f;
            // Rockets past four add no cost, matching the cap on their push: 6 rockets cost 80.
            return BurstCost * Math.Min(rockets, RocketsMost);
        }

        // Whether a new burst may start: none running and the rest is over.
        internal static bool CanBurst(float now, float restUntil, float burst)
        {
            // A burst still running blocks a new one even after its rest time has passed.
            return burst <= 0f && !float.IsNaN(now) && now >= restUntil;
        }

        internal static float BurstLeft(float burst, float dt)
        {
            // A negative or NaN step ends the burst outright rather than extending it.
            if (float.IsNaN(burst) || float.IsNaN(dt) || dt < 0f) return 0f;
            return Math.Max(0f, burst - dt);
        }

        // Forward, shared with the deck's cap. Zero when there are no rockets so a bare
        // wheel never moves.
        internal static float BurstPush(float speed, float cap, int rockets, float strength)
        {
            if (rockets <= 0 || float.IsNaN(speed) || float.IsNaN(strength) || strength <= 0f) return 0f;
            // Three rockets at full strength ask for 18, before the deck's cap trims it.
            float want = RocketPush * strength * Math.Min(rockets, RocketsMost);
            return RuneDeckMath.Allowed(speed, cap, want);
        }

        // Which cannon points most along the look. -1 when none is inside the cone.
        internal static int Aimed(float[] yaws, float lookYaw, float cone)
        {
            if (yaws == null || float.IsNaN(lookYaw)) return -1;
            // A single cannon is taken as aimed whatever the look or cone.
            if (yaws.Length == 1) return 0;

            int best = -1;
            // Seeded just past the cone so the first cannon inside it always wins; ties keep the
            // earlier index.
            float bestOff = cone + 0.001f;
            for (int i = 0; i < yaws.Length; i++)
            {
                float off = Math.Abs(RuneArmsMath.Turn(yaws[i], lookYaw));
                if (off <= cone && off < bestOff)
                {
                    best = i;
                    bestOff = off;
                }
            }
            return best;
        }

        internal static bool Rested(float now, float until)
        {
            return RuneArmsMath.Rested(now, until);
        }

        // The pull toward the owner while past the near gap and not yet lost, shared
        // with the head's own speed cap.
        internal static float HeadPull(float gap, float speed)
        {
            return HeadPull(gap, speed, FollowNear);
        }

        internal static float HeadPull(float gap, float speed, float near)
        {
            if (float.IsNaN(gap) || float.IsNaN(speed) || float.IsNaN(near)) return 0f;
            // The same near and lost bounds as WantSpeed, so a head neither pushes nor wants speed
            // outside them.
            if (gap <= near || gap > FollowLost) return 0f;
            return RuneDeckMath.Allowed(speed, HeadSpeed, HeadPush);
        }

        // How fast the wheel wants to be going to come to rest on the owner by the time
        // it is at the gap, capped near the owner's own pace.
        internal static float WantSpeed(float gap, float near)
        {
            if (float.IsNaN(gap) || float.IsNaN(near)) return 0f;
            if (gap <= near || gap > FollowLost) return 0f;
            // The speed that stops in the remaining gap at the brake's most; 1 unit past near
            // gives sqrt(12), about 3.46, and any gap of 3 or more past near hits the cap of 6.
            return Math.Min(HeadSpeed, (float)Math.Sqrt(HeadBrakeMost * (gap - near)));
        }

        // The grip keeping the speed at the wanted one, plain to take in and hold steady.
        internal static float Servo(float want, float now, float dt)
        {
            if (float.IsNaN(want) || float.IsNaN(now) || dt <= 0f) return 0f;
            // A speed gap of 2 gives a push of 8; the result is held within plus or minus 12.
            float push = (want - now) * HeadGrip;
            return Math.Max(-HeadBrakeMost, Math.Min(HeadBrakeMost, push));
        }

        internal static float StopAt(bool chasing)
        {
            // A chasing head closes to 1.8, tighter than the 3 it keeps from its owner.
            return chasing ? HitNear : FollowNear;
        }

        // Ten slots, the whole hold.
        internal static int HoldSlots()
        {
            return HoldWidth * HoldHeight;
        }

        // Whether heads spill: some were held, and either the hold is not whole or none are left.
        internal static bool Spills(int headsBefore, int headsAfter, bool whole)
        {
            // A hold that is not whole spills whenever anything was held, even if heads remain.
            return headsBefore > 0 && (!whole || headsAfter <= 0);
        }

        // Whether the owner is close enough to be guarded.
        internal static bool Guards(float gapToOwner)
        {
            return !float.IsNaN(gapToOwner) && gapToOwner <= GuardReach;
        }

        internal static bool Strikes(float gapToFoe, float now, float last)
        {
            // The first strike needs last to lie at least two seconds before now.
            return !float.IsNaN(gapToFoe) && gapToFoe <= HitReach && now - last >= HitTick;
        }

        // Banked seconds, growing only while there is a head to run.
        internal static float HeadOwed(float owed, float dt, int heads)
        {
            // A NaN or non-positive step, or no heads, leaves the bank as it was.
            if (heads <= 0 || float.IsNaN(dt) || dt <= 0f) return owed;
            return owed + dt;
        }

        internal static bool HeadRuns(bool running, int power, float units, float owed)
        {
            // The banked seconds count against the units, so a head stops once what it owes uses
            // up its charge.
            return RuneW1Math.FanRuns(running, power, units - owed);
        }

        internal static bool LookDue(float now, float last)
        {
            return now - last >= LookEvery;
        }
    }
}
