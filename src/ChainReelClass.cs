/*
 * Supplies the chain_reel kind. Attach turns a parameter dictionary into a ChainReel with bounded
 * numbers, and Forge and Describe unwrap that state and hand the call to it. Describe checks only
 * that the state is a ChainReel, not whether anything on it is set.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class ChainReelClass : BoundClass
    {
        internal const string Key = "chain_reel";
        internal override string Name => Key;

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // Without Shipped passing, no reel is built and null is returned.
            if (!Shipped(legend, Key, problems)) return null;
            ChainReel reel = new ChainReel();
            reel.Reach = Mathf.Clamp(LegendDefinitions.Num(p, "reach", reel.Reach), 4f, 60f);
            reel.Radius = Mathf.Clamp(LegendDefinitions.Num(p, "radius", reel.Radius), 1f, 30f);
            reel.Share = Mathf.Clamp(LegendDefinitions.Num(p, "share", reel.Share), 0f, 3f);
            reel.Pull = Mathf.Clamp(LegendDefinitions.Num(p, "pull", reel.Pull), 0f, 800f);
            // Gather runs from 2 to 20, so a configured 1 comes out as 2.
            reel.Gather = Mathf.Clamp(LegendDefinitions.Int(p, "gather", reel.Gather), 2, 20);
            reel.Cooldown = Mathf.Clamp(LegendDefinitions.Num(p, "cooldown", reel.Cooldown), 0f, 120f);
            // Delay never drops below 0.05, so 0 becomes 0.05. The cooldown above allows up to
            // 120.
            reel.Delay = Mathf.Clamp(LegendDefinitions.Num(p, "delay", reel.Delay), 0.05f, 5f);
            // Bolt, land and cast strings are not checked here.
            reel.Bolt = LegendDefinitions.Str(p, "bolt", reel.Bolt);
            reel.Land = LegendDefinitions.Str(p, "land", reel.Land);
            reel.Cast = LegendDefinitions.Str(p, "cast", reel.Cast);
            return reel;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            ChainReel reel = state as ChainReel;
            if (reel == null) return "";
            return reel.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            ChainReel reel = state as ChainReel;
            if (reel == null) return "";
            return reel.Describe(item);
        }
    }
}
