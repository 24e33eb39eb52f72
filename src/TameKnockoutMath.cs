/*
 * Pure arithmetic and option parsing for the knockout: mode names to numbers, clamping of seconds
 * and limits, the die-or-go-down rule, and deadlines in ticks at 10,000,000 per second.
 */
using System;

namespace CysaRa.Content
{
    internal static class TameKnockoutMath
    {
        internal const int Off = 0;
        internal const int Pets = 1;
        internal const int All = 2;
        internal const string OffName = "Off";
        internal const string PetsName = "Pets only";
        internal const string AllName = "All tames";
        internal const float SecondsMin = 10f;
        internal const float SecondsMax = 600f;
        internal const float SecondsDefault = 60f;
        internal const float WakeShare = 0.25f;
        internal const float Floor = 1f;
        internal const float AdminDamage = 1000000000f;
        internal const int LimitMin = 0;
        internal const int LimitMax = 20;
        internal const int LimitDefault = 3;
        internal const long TicksPerSecond = 10000000L;

        /// <summary>
        /// The order matches the numeric constants Off, Pets and All.
        /// </summary>
        internal static readonly string[] Names = { OffName, PetsName, AllName };

        /// <summary>
        /// Matching ignores case; any other text, including null, gives Off.
        /// </summary>
        internal static int ModeOf(string value)
        {
            if (string.Equals(value, PetsName, StringComparison.OrdinalIgnoreCase)) return Pets;
            if (string.Equals(value, AllName, StringComparison.OrdinalIgnoreCase)) return All;
            return Off;
        }

        /// <summary>
        /// NaN or infinity gives 60, and other values are clamped to 10–600. For example, 5 becomes
        /// 10 and 900 becomes 600.
        /// </summary>
        internal static float Seconds(float setting)
        {
            if (float.IsNaN(setting) || float.IsInfinity(setting)) return SecondsDefault;
            return Math.Max(SecondsMin, Math.Min(SecondsMax, setting));
        }

        internal static int Limit(int setting) { return Math.Max(LimitMin, Math.Min(LimitMax, setting)); }

        internal static bool Covered(int mode, bool pet) { return mode == All || (mode == Pets && pet); }

        /// <summary>
        /// An admin blow or a mode that doesn't cover this tame means death. Otherwise a butcher
        /// blow still kills a non-pet, but never a pet.
        /// </summary>
        internal static bool LetDie(int mode, bool pet, bool butcher, bool admin)
        {
            if (admin || !Covered(mode, pet)) return true;
            return butcher && !pet;
        }

        /// <summary>
        /// For example, now 0 and 60 s gives 600,000,000.
        /// </summary>
        internal static long Until(long now, float seconds)
        {
            return now + (long)(Seconds(seconds) * (double)TicksPerSecond);
        }

        /// <summary>
        /// 0 is reserved for "not down", so it never counts as a deadline.
        /// </summary>
        internal static bool Down(long until, long now) { return until != 0L && until > now; }

        internal static long Held(long until, long now, float seconds)
        {
            long limit = (long)(Seconds(seconds) * (double)TicksPerSecond);
            return until - now <= limit ? until : now + limit;
        }

        /// <summary>
        /// Past deadlines give 0 instead of a negative count.
        /// </summary>
        internal static double Left(long until, long now)
        {
            return Math.Max(0d, (until - now) / (double)TicksPerSecond);
        }

        /// <summary>
        /// Max health below 1 counts as 1, and NaN health counts as 0. The result is the larger of
        /// current health and a quarter of max, but at least 1 and at most max. For example, max
        /// 200 with health 120 gives 120.
        /// </summary>
        internal static float WakeHealth(float health, float max)
        {
            float full = Math.Max(Floor, max);
            float share = full * WakeShare;
            float before = float.IsNaN(health) ? 0f : health;
            return Math.Min(full, Math.Max(Floor, Math.Max(before, share)));
        }

        /// <summary>
        /// The limit is clamped first, so for example RoomFor(5, 25) compares against 20 and is
        /// true.
        /// </summary>
        internal static bool RoomFor(int have, int limit) { return have < Limit(limit); }
    }
}
