using System;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Every decision Audulfr makes, with the world left out: which road is most of its world, what a
    // toll is worth out again, when a third wound does less, how many wolves it asks for, when it
    // maims a summon.
    internal static class AudulfrMath
    {
        internal const int PityAt = 4;
        internal const float Again = 0.25f;
        internal const float Reach = 60f;
        internal const int MostStack = 999;
        internal const int Spokes = 16;
        internal const float SwordShare = 0.9f;
        internal const float SwordSpirit = 0.15f;
        internal const float SwordReach = 1.9f;
        internal const float SwordStagger = 2.5f;
        internal const float SwordInterval = 2.2f;
        internal const float LegendBlock = 40f;

        // Health percent crosses one line, then the next: at or under `second` is stage two, at or
        // under `third` is stage three. The floor keeps an ill-typed `second` from swallowing stage
        // two or letting stage three begin at zero.
        internal static int Stage(float percentLeft, int second, int third)
        {
            // The clamps keep both thresholds in 5..95, and latest never sits above later, so
            // stage three can never begin before stage two.
            int later = Mathf.Clamp(second, 5, 95);
            int latest = Mathf.Min(later, Mathf.Clamp(third, 5, 95));
            if (percentLeft <= latest)
            {
                return 3;
            }
            if (percentLeft <= later)
            {
                return 2;
            }
            return 1;
        }

        internal static int Payout(int toll, int interest)
        {
            if (toll <= 0)
            {
                return 0;
            }
            // Interest is a percent clamped to 0..1000 and rounded; the long sum keeps a large
            // toll from overflowing before the cap of 100000. A toll of 40 at 25 gives 40 + 10 =
            // 50.
            return (int)Math.Min(toll + (long)Math.Round(toll * Mathf.Clamp(interest, 0, 1000) / 100d), 100000);
        }

        internal static int Stacks(int coins)
        {
            // Rounds up to whole stacks of 999: 1 coin is one stack, 999 is one, 1000 is two.
            return coins <= 0 ? 0 : (coins + MostStack - 1) / MostStack;
        }

        internal static bool Won(float roll, float chance, int dry, bool owned)
        {
            float fortune = Mathf.Clamp01(chance);
            // An owned prize wins at a quarter of the chance with no pity; otherwise the fourth
            // roll in a row after three dry ones always wins.
            return owned ? roll < fortune * Again : roll < fortune || dry + 1 >= PityAt;
        }

        internal static int Left(int dry)
        {
            // Rolls left until pity, never below one: with three dry rolls one is left, and a
            // negative count reads as none.
            return Math.Max(1, PityAt - Math.Max(0, dry));
        }

        internal static float Hit(float hit, float step, int stage)
        {
            // Each stage multiplies the hit once more by step, clamped to 1..3: a hit of 10 at
            // step 1.5 is 10, 15, then 22.5.
            return hit * Mathf.Pow(Mathf.Clamp(step, 1f, 3f), Mathf.Clamp(stage, 1, 3) - 1);
        }

        internal static HitData.DamageTypes Blade(float thrust)
        {
            var damage = new HitData.DamageTypes();
            // Only nine tenths of the thrust lands; of that, 15% is spirit and the rest slash, so
            // a thrust of 100 gives 13.5 spirit and 76.5 slash.
            float within = Mathf.Max(0f, thrust) * SwordShare;
            damage.m_spirit = within * SwordSpirit;
            damage.m_slash = within - damage.m_spirit;
            return damage;
        }

        // Close enough to feel every step of it, never so far that it reels away.
        internal static float Near(float swing)
        {
            // A swing of 3 gives 2.2; anything under 2.4 stays at 1.6 and anything over 4.8 stays
            // at 4.
            return Mathf.Clamp(swing - 0.8f, 1.6f, 4f);
        }

        internal static float Keep(float near)
        {
            // Holds a fifth inside the near distance so small drift does not push it out of reach.
            return Mathf.Max(0f, near * 0.8f);
        }

        internal static int Coins(int stage)
        {
            switch (Mathf.Clamp(stage, 1, 3))
            {
                case 1: return 3;
                case 2: return 5;
                default: return 7;
            }
        }

        // A paved spoke and its opposite count four each; paved neighbours on either side count one.
        internal static int Axis(bool[] paved)
        {
            // Too few spokes to have an opposite give -1, the same answer as no paved spoke at
            // all.
            if (paved == null || paved.Length < 2)
            {
                return -1;
            }
            int half = paved.Length / 2;
            int chosen = -1;
            int score = 0;
            // Only the first half is walked, because spoke i and i + half name the same road.
            for (int i = 0; i < half; i++)
            {
                int toRim = (paved[i] ? 1 : 0) + (paved[i + half] ? 1 : 0);
                int along = (paved[(i + 1) % paved.Length] ? 1 : 0)
                    + (paved[(i + half + 1) % paved.Length] ? 1 : 0)
                    + (paved[(i + paved.Length - 1) % paved.Length] ? 1 : 0)
                    + (paved[(i + half + paved.Length - 1) % paved.Length] ? 1 : 0);
                int span = toRim * 4 + along;
                // Strictly greater keeps the earliest spoke on a tie and leaves -1 when nothing is
                // paved.
                if (span > score)
                {
                    score = span;
                    chosen = i;
                }
            }
            return chosen;
        }

        internal static Vector3 Spoke(int index, int count)
        {
            // Angle zero points along +z, with sin on x; a count of zero or less is read as one.
            float angle = index * (float)Math.PI * 2f / Mathf.Max(1, count);
            return new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
        }

        internal static Vector3 Along(Vector3 road, Vector3 from, Vector3 to)
        {
            road.y = 0f;
            Vector3 chord = to - from;
            chord.y = 0f;
            if (chord.sqrMagnitude < 0.0001f)
            {
                // With no chord the road alone decides, and with neither the answer falls back to
                // forward.
                return road.sqrMagnitude < 0.0001f ? Vector3.forward : road.normalized;
            }
            chord.Normalize();
            if (road.sqrMagnitude < 0.0001f)
            {
                return chord;
            }
            road.Normalize();
            if (Vector3.Dot(road, chord) < 0f)
            {
                road = -road;
            }
            // The road is flipped to face the chord; it is kept only when within 45 degrees, else
            // the straight chord wins.
            return Vector3.Angle(road, chord) <= 45f ? road : chord;
        }

        internal static float Off(Vector3 point, Vector3 a, Vector3 b)
        {
            Vector3 along = b - a;
            along.y = 0f;
            Vector3 by = point - a;
            by.y = 0f;
            float span = along.sqrMagnitude;
            // A segment shorter than 0.01 acts as a single point, which also avoids a divide by
            // zero.
            if (span < 0.0001f)
            {
                return by.magnitude;
            }
            // Clamping holds the nearest point on the segment, so past either end the distance is
            // to that end.
            float amount = Mathf.Clamp01(Vector3.Dot(by, along) / span);
            Vector3 beside = along * amount;
            return (by - beside).magnitude;
        }
    }
}
