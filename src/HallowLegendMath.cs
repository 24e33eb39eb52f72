using System;
using System.Collections.Generic;

namespace CysaRa.Content
{
    /// <summary>
    /// What the Hallow King drop rule decides, as plain functions, so a
    /// pass's odds and a player's progress toward a sure one can be told
    /// apart and checked without starting the game.
    /// </summary>
    internal static class HallowLegendMath
    {
        /// <summary>The usual odds that a fall near you yields a weapon.</summary>
        internal const float Chance = 0.34f;

        /// <summary>After this many falls without a weapon, the next one
        /// is sure.</summary>
        internal const int PityAt = 3;

        internal const float Again = 0.25f;

        /// <summary>How far from where he fell a player may stand and
        /// still roll, in metres.</summary>
        internal const float Reach = 60f;

        /// <summary>Whether a fall yields a weapon: the usual odds, or sure
        /// after a run of empty falls; only a rare roll once every one is
        /// owned.</summary>
        internal static bool Won(float roll, int dry, bool ownsAll)
        {
            if (ownsAll)
            {
                return roll < 0.085f;
            }
            return roll < Chance || dry + 1 >= PityAt;
        }

        /// <summary>How many falls stand between a player and the sure
        /// weapon after <paramref name="dry"/> already; never below one,
        /// since zero means the next fall just won.</summary>
        internal static int Left(int dry)
        {
            return Math.Max(1, PityAt - Math.Max(0, dry));
        }

        /// <summary>Whether a player already owns every one, that is,
        /// whether <paramref name="got"/> holds them all.</summary>
        internal static bool OwnsAll(string[] prefabs, ICollection<string> got)
        {
            if (prefabs == null || prefabs.Length == 0 || got == null)
            {
                return false;
            }
            foreach (string prefab in prefabs)
            {
                if (!got.Contains(prefab))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Which of <paramref name="prefabs"/> to give: the first one if
        /// this player does not hold it, else one they do not hold yet,
        /// chosen by <paramref name="index"/> -- from all of them once
        /// every one is held.
        /// </summary>
        internal static string Pick(
            string[] prefabs, ICollection<string> got, int index)
        {
            if (prefabs == null || prefabs.Length == 0)
            {
                return null;
            }
            if (got == null || !got.Contains(prefabs[0]))
            {
                return prefabs[0];
            }
            var missing = new List<string>(prefabs.Length);
            foreach (string prefab in prefabs)
            {
                if (!got.Contains(prefab))
                {
                    missing.Add(prefab);
                }
            }
            List<string> choices = missing.Count > 0
                ? missing : new List<string>(prefabs);
            return choices[Math.Abs(index) % choices.Count];
        }

        /// <summary>Splits the stored record back into its names.</summary>
        internal static HashSet<string> Split(string written)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(written))
            {
                return set;
            }
            foreach (string word in written.Split(','))
            {
                if (word.Length > 0) set.Add(word);
            }
            return set;
        }
    }
}
