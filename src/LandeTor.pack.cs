/*
 * Builds the jade seed's state for a legend from its pack settings, passing each number a default
 * and a low and high bound. Its forging and description text come from that state. Forgetting it
 * also resets LandeTor's static state, which every power of the spear shares.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The roots the spear's tip sows: reads the jade seed's settings from the pack and hands its
    /// forging and description to the seed.
    /// </summary>
    internal sealed class JadeSeedClass : PackClass
    {
        internal const string Key = "jade_seed";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            JadeSeed seed = new JadeSeed();
            seed.Share = Num(p, "share", seed.Share, 0f, 3f);
            // The grown worth takes the base Share, read just above, as its lower bound, so Share
            // must be read first; range, seeds and lasts follow the same order.
            seed.GrownShare = Num(p, "grown_share", seed.GrownShare, seed.Share, 4f);
            seed.Poison = Num(p, "poison", seed.Poison, 0f, 1f);
            seed.Speed = Num(p, "speed", seed.Speed, 5f, 120f);
            seed.Range = Num(p, "range", seed.Range, 4f, 60f);
            seed.GrownRange = Num(p, "grown_range", seed.GrownRange, seed.Range, 80f);
            seed.Cooldown = Num(p, "cooldown", seed.Cooldown, 0.1f, 10f);
            seed.Seeds = Int(p, "seeds", seed.Seeds, 1, 5);
            seed.GrownSeeds = Int(p, "grown_seeds", seed.GrownSeeds, seed.Seeds, 5);
            seed.Spread = Num(p, "spread", seed.Spread, 0f, 45f);
            seed.Lasts = Num(p, "lasts", seed.Lasts, 1f, 60f);
            seed.GrownLasts = Num(p, "grown_lasts", seed.GrownLasts, seed.Lasts, 90f);
            seed.Push = Num(p, "push", seed.Push, 0f, 300f);
            seed.Scale = Num(p, "scale", seed.Scale, 0.2f, 3f);
            seed.Pvp = Num(p, "pvp", seed.Pvp, 0f, 1f);
            seed.Source = LegendDefinitions.Str(p, "source", seed.Source);
            seed.Cast = LegendDefinitions.Str(p, "cast", seed.Cast);
            seed.Hit = LegendDefinitions.Str(p, "hit", seed.Hit);
            seed.Mark = LegendDefinitions.Str(p, "mark", seed.Mark);
            seed.Tint = Tone(p, "tint", seed.Tint);
            seed.Glow = Num(p, "glow", seed.Glow, 0f, 8f);
            return seed;
        }

        /// <summary>
        /// Besides the seed's own state, this clears LandeTor's marked foes, hold time, gathered
        /// flag and any pending thrown-spear landing.
        /// </summary>
        internal override void Forget(Legend legend, object state)
        {
            (state as JadeSeed)?.Forget();
            LandeTor.Forget();
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend,
            object state)
        {
            // Returns an empty string when the state is not a JadeSeed, so a mismatched state adds
            // nothing to the forged text.
            return state is JadeSeed seed ? seed.Forge() : "";
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            // Likewise yields no description unless the state is a JadeSeed.
            return state is JadeSeed seed ? seed.Describe(item) : "";
        }
    }
}
