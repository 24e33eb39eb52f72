using System;
using System.Collections.Generic;
using System.Text;

namespace CysaRa.Content
{
    /// <summary>
    /// Plain arithmetic for placing villages and splitting counts, kept free of
    /// the game so it can be checked on its own.
    /// </summary>
    internal static class VillageFitMath
    {
        // ------------------------------------------------------------------  the pick

        /// <summary>
        /// Why a spot did not take the village, in words.
        /// </summary>
        internal const string Land = "wrong land, height or distance from the centre";
        internal const string Steep = "too steep";
        internal const string Wet = "too wet or too low";
        internal const string Danger = "wrong danger for its size";
        internal const string Similar = "too close to another village";

        /// <summary>The reasons spots were refused, most common first, or a note
        /// that none was tried.</summary>
        internal static string Reasons(int land, int steep, int wet, int danger, int similar)
        {
            List<KeyValuePair<string, int>> counts = new List<KeyValuePair<string, int>>
            {
                new KeyValuePair<string, int>(Similar, similar),
                new KeyValuePair<string, int>(Steep, steep),
                new KeyValuePair<string, int>(Danger, danger),
                new KeyValuePair<string, int>(Wet, wet),
                new KeyValuePair<string, int>(Land, land),
            };
            counts.Sort(delegate (KeyValuePair<string, int> a, KeyValuePair<string, int> b)
            {
                return b.Value.CompareTo(a.Value);
            });
            StringBuilder text = new StringBuilder();
            foreach (KeyValuePair<string, int> c in counts)
            {
                if (c.Value <= 0)
                {
                    continue;
                }
                if (text.Length > 0)
                {
                    text.Append(", ");
                }
                text.Append(c.Value).Append(' ').Append(c.Key);
            }
            if (text.Length == 0)
            {
                return "no spot was tried";
            }
            return "mostly " + counts[0].Key + " (" + text + ")";
        }

        /// <summary>Villages closer than this are too close to each other.</summary>
        internal const float Shared = 600f;

        internal static bool TooClose(float distance)
        {
            return distance < Shared;
        }

        /// <summary>Whether a refusal was for slope, height, water or lava.</summary>
        internal static bool Nudges(string why)
        {
            return why == "steep" || why == "height" || why == "water" || why == "lava";
        }

        // ------------------------------------------------------------------  the settlers

        /// <summary>
        /// Share a number out in proportion to counts, by the largest remainder: the
        /// parts add up to exactly what was asked for, and on a tie the earlier kind
        /// gets the extra one. With no counts above zero, all of it goes to the first.
        /// </summary>
        internal static int[] Split(int left, params int[] counts)
        {
            int n = counts == null ? 0 : counts.Length;
            int[] whole = new int[n];
            if (left <= 0 || n == 0)
            {
                return whole;
            }
            long total = 0;
            foreach (int c in counts)
            {
                total += Math.Max(0, c);
            }
            if (total == 0)
            {
                whole[0] = left;
                return whole;
            }
            double[] remainder = new double[n];
            int given = 0;
            for (int i = 0; i < n; i++)
            {
                double share = (double)left * Math.Max(0, counts[i]) / total;
                whole[i] = (int)Math.Floor(share);
                remainder[i] = share - whole[i];
                given += whole[i];
            }
            for (; given < left; given++)
            {
                int best = 0;
                for (int i = 1; i < n; i++)
                {
                    if (remainder[i] > remainder[best])
                    {
                        best = i;
                    }
                }
                whole[best]++;
                remainder[best] = -1;
            }
            return whole;
        }
    }
}
