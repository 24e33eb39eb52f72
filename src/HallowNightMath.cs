using System;

namespace CysaRa.Content
{
    /// <summary>
    /// The pure decisions behind the October night, kept apart so the rules are checked without a game, a host, or a date.
    /// </summary>
    internal static class HallowNightMath
    {
        // A new world gets its first days in peace.
        internal const int FirstDays = 3;

        // The King rises in this ring around a player.
        internal const float KingLeast = 80f;
        internal const float KingMost = 160f;

        // What rises, and where: in a ring wider than the light, near whoever is awake.
        internal const float HordeLeast = 25f;
        internal const float HordeMost = 45f;
        internal const float HordeClear = 15f;
        internal const int HordeWave = 4;
        internal const int HordeWaves = 3;
        internal const float HordeEvery = 90f;

        // A King that fell rests for this share of a day's length.
        internal const double RestShare = 0.5;

        // The reasons the King stays away.
        internal const string Allowed = "";
        internal const string TooSoon = "first days";
        internal const string Cooling = "cooldown";
        internal const string Standing = "standing";
        internal const string Tonight = "tonight";

        // Where the King is reported to peers: the distances and times that govern it.
        internal const int NoNight = int.MinValue;
        internal const float WhereClose = 50f;
        internal const float WhereEvery = 10f;
        internal const float WhereMoved = 8f;
        internal const float WhereKeep = 30f;
        internal const float WhereStale = 90f;

        /// <summary>
        /// Matches the 31st of October or the 1st of November on the given clock.
        /// </summary>
        internal static bool Hallow(DateTime day)
        {
            return (day.Month == 10 && day.Day == 31) || (day.Month == 11 && day.Day == 1);
        }

        /// <summary>
        /// True when either the universal or the local clock is on the 31st of October or the 1st of November.
        /// </summary>
        internal static bool HallowDate(DateTime utc, DateTime local)
        {
            return Hallow(utc) || Hallow(local);
        }

        /// <summary>
        /// Needs the hunt on and the night enabled; then either always-on or the date is enough.
        /// </summary>
        internal static bool Active(bool hunt, bool night, bool always, bool date)
        {
            return hunt && night && (always || date);
        }

        /// <summary>
        /// Before the middle of the day, the night still belongs to the day before.
        /// </summary>
        internal static int NightOf(int day, float fraction)
        {
            // Fraction 0.3 on day 5 gives night 4; fraction 0.6 gives night 5.
            return fraction < 0.5f ? day - 1 : day;
        }

        /// <summary>
        /// A brand new world is not a night when the dead rise.
        /// </summary>
        internal static bool Settled(int day)
        {
            // Days 0 to 2 are quiet with FirstDays 3; day 3 is the first settled one.
            return day >= FirstDays;
        }

        /// <summary>
        /// The King waits half a day's length in seconds after he fell, and never less than one second, so the long days keep the King away longer than the short ones do.
        /// </summary>
        internal static bool Cooled(double now, double gone, double dayLength)
        {
            // No fall recorded, or a clock earlier than the fall, counts as rested.
            if (gone < 0d || now < gone)
            {
                return true;
            }

            // With a 1800-second day he rests 900 seconds; a day of 0 still asks for 1 second.
            return now - gone >= Math.Max(1d, dayLength * RestShare);
        }

        /// <summary>
        /// Rested once the cooldown has run out, or once a later night than the one he fell on has begun.
        /// </summary>
        internal static bool Rested(double now, double gone, double dayLength, int tonight, int goneNight)
        {
            // NoNight for the fallen night means only the timer can end the rest.
            return Cooled(now, gone, dayLength) || goneNight != NoNight && tonight > goneNight;
        }

        /// <summary>
        /// Order matters: the first rule broken is the one reported, so a standing King is named
        /// before an unfinished rest.
        /// </summary>
        internal static string KingRefusal(bool settled, bool cooled, int standing, bool doneTonight)
        {
            if (!settled)
            {
                return TooSoon;
            }

            if (standing > 0)
            {
                return Standing;
            }

            if (!cooled)
            {
                return Cooling;
            }

            if (doneTonight)
            {
                return Tonight;
            }

            return Allowed;
        }

        /// <summary>
        /// How many of this wave may be waiting at one time in the whole host: the per-player cap times the players there are, less what is already up and the rest of the wave still to rise.
        /// </summary>
        internal static int HordeRoom(int cap, int players, int standing, int wave)
        {
            // Cap and players count as at least 1. Cap 4, 3 players, 9 standing and a wave of 5
            // give room for 3.
            int most = Math.Max(1, cap) * Math.Max(1, players);
            // Never below zero and never more than the wave, even when more stand than the cap.
            return Math.Max(0, Math.Min(wave, most - Math.Max(0, standing)));
        }

        /// <summary>
        /// A wave rises at most HordeWaves times a night, and never before the time set for the next one.
        /// </summary>
        internal static bool WaveDue(int wavesDone, float now, float next)
        {
            return wavesDone < HordeWaves && now >= next;
        }

        internal static bool InRing(double distance, double least, double most)
        {
            return distance >= least && distance <= most;
        }

        internal static bool Underground(float y)
        {
            // Heights above 1000 count as underground here.
            return y > 1000f;
        }

        /// <summary>
        /// Which of the eight directions a thing lies in, given how far away it is on each axis, counted in 45-degree steps from north and with 0 north again, so east is 2.
        /// </summary>
        internal static int Heading(double dx, double dz)
        {
            // Atan2 of x over z measures the angle from +z turning towards +x, so dx 1, dz 0 gives
            // 90 degrees and heading 2.
            double turn = Math.Atan2(dx, dz) * 180d / Math.PI;
            if (turn < 0d)
            {
                turn += 360d;
            }

            // Halfway cases round up, and 360 degrees wraps to 0 through the modulo. 350 degrees
            // gives 7.78, rounds to 8, so 0.
            return (int)Math.Round(turn / 45d, MidpointRounding.AwayFromZero) % 8;
        }

        /// <summary>
        /// Whether where the King is should be sent again: always after thirty seconds, and after ten once he has moved eight metres. A time going backwards means it is due at once.
        /// </summary>
        internal static bool WhereDue(float now, float sentAt, double moved)
        {
            if (now < sentAt)
            {
                return true;
            }

            float age = now - sentAt;
            // Age 12 with 9 metres moved is due; age 12 with 3 metres waits until age 30.
            return age >= WhereKeep || (age >= WhereEvery && moved >= WhereMoved);
        }
    }
}
