/*
 * Holds the twin_cast and twin_bolt definition readers. Each one starts from a fresh rule's
 * defaults, replaces and clamps each setting found in p, stores the rule on the legend's twin
 * record and returns it as the state for Forge and Describe. TwinCast also keeps a reference to
 * that record, and notes whether the definition set any of its own hail timing keys. Both Describe
 * methods return "" until the rule's built parts exist.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // twin_cast: reads the cluster, hail and storm settings from the legend
    // definition.
    internal sealed class TwinCastClass : TwinClass
    {
        internal override string Name
        {
            get { return "twin_cast"; }
        }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Shipped(legend, Name, problems))
            {
                // If Shipped refuses, Attach returns null without reading p.
                return null;
            }

            TwinCast rule = new TwinCast();
            // Parry may be 0. A value above 50 becomes 50.
            rule.Parry = Mathf.Clamp(LegendDefinitions.Int(p, "parry", rule.Parry), 0, 50);
            rule.Cluster = LegendDefinitions.Str(p, "cluster", rule.Cluster);
            // Shards has a floor of 1 here, so shards 0 becomes 1, unlike the burst reader, which
            // allows 0.
            rule.Shards = Mathf.Clamp(LegendDefinitions.Int(p, "shards", rule.Shards), 1, 30);
            rule.ShardShare = Mathf.Clamp(LegendDefinitions.Num(p, "shard_share", rule.ShardShare), 0f, 3f);
            rule.ClusterSpeed = Mathf.Clamp(LegendDefinitions.Num(p, "cluster_speed", rule.ClusterSpeed), 1f, 120f);
            rule.ClusterLift = Mathf.Clamp(LegendDefinitions.Num(p, "cluster_lift", rule.ClusterLift), 0f, 60f);
            rule.Hail = LegendDefinitions.Str(p, "hail", rule.Hail);
            // Hail and HailItem are names read as given, with no check here.
            rule.HailItem = LegendDefinitions.Str(p, "hail_item", rule.HailItem);
            rule.Bursts = Mathf.Clamp(LegendDefinitions.Int(p, "bursts", rule.Bursts), 1, 60);
            rule.Gap = Mathf.Clamp(LegendDefinitions.Num(p, "gap", rule.Gap), 0.02f, 2f);
            rule.Spread = Mathf.Clamp(LegendDefinitions.Num(p, "spread", rule.Spread), 0f, 45f);
            rule.HailSpeed = Mathf.Clamp(LegendDefinitions.Num(p, "hail_speed", rule.HailSpeed), 1f, 120f);
            rule.HailShare = Mathf.Clamp(LegendDefinitions.Num(p, "hail_share", rule.HailShare), 0f, 3f);
            // Hail range has a floor of 4. For example, hail_range 2 gives 4.
            rule.HailRange = Mathf.Clamp(LegendDefinitions.Num(p, "hail_range", rule.HailRange), 4f, 200f);
            // The two switches are read as booleans and need no clamp.
            rule.IceWalls = LegendDefinitions.Bool(p, "ice_walls", rule.IceWalls);
            rule.Arm = Mathf.Clamp(LegendDefinitions.Num(p, "arm", rule.Arm), 0f, 40f);
            rule.Storm = LegendDefinitions.Bool(p, "storm", rule.Storm);
            rule.StormRadius = Mathf.Clamp(LegendDefinitions.Num(p, "storm_radius", rule.StormRadius), 1f, 30f);
            rule.StormShare = Mathf.Clamp(LegendDefinitions.Num(p, "storm_share", rule.StormShare), 0f, 3f);
            // A storm_lances value above 80 becomes 80.
            rule.StormLances = Mathf.Clamp(LegendDefinitions.Int(p, "storm_lances", rule.StormLances), 0, 80);
            rule.StormPush = Mathf.Clamp(LegendDefinitions.Num(p, "storm_push", rule.StormPush), 0f, 500f);

            // The rule keeps the record from TwinOf(legend) in Pair. Cast is then set on the
            // record that TwinOf returns.
            rule.Pair = TwinOf(legend);
            // Own tests only whether a key is present, not its value. A definition giving only
            // gap, even at its default, sets Own true, while one with none of the four keys leaves
            // it false.
            rule.Own = p.ContainsKey("bursts") || p.ContainsKey("gap") || p.ContainsKey("spread")
                || p.ContainsKey("hail_speed");
            TwinOf(legend).Cast = rule;
            return rule;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            TwinCast rule = state as TwinCast;
            return rule == null ? "" : rule.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            TwinCast rule = state as TwinCast;
            // Cast's Describe is the only one here that also receives the legend. It needs
            // ClusterMade or HailMade to be set first.
            return rule != null && (rule.ClusterMade != null || rule.HailMade != null) ? rule.Describe(item, legend) : "";
        }
    }

    // twin_bolt: reads the bolt settings from the legend definition.
    internal sealed class TwinBoltClass : TwinClass
    {
        internal override string Name
        {
            get { return "twin_bolt"; }
        }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Shipped(legend, Name, problems))
            {
                return null;
            }

            TwinBolt rule = new TwinBolt();
            // Fire and Frost are names here, not the numeric shares that the echo reader reads
            // under the same keys.
            rule.Fire = LegendDefinitions.Str(p, "fire", rule.Fire);
            rule.Frost = LegendDefinitions.Str(p, "frost", rule.Frost);
            rule.Share = Mathf.Clamp(LegendDefinitions.Num(p, "share", rule.Share), 0f, 2f);
            rule.Speed = Mathf.Clamp(LegendDefinitions.Num(p, "speed", rule.Speed), 1f, 120f);
            // Push tops out at 200 here, against 500 in the burst, echo and storm settings.
            rule.Push = Mathf.Clamp(LegendDefinitions.Num(p, "push", rule.Push), 0f, 200f);
            // A life value below 0.2 becomes 0.2.
            rule.Life = Mathf.Clamp(LegendDefinitions.Num(p, "life", rule.Life), 0.2f, 20f);
            rule.Lift = Mathf.Clamp(LegendDefinitions.Num(p, "lift", rule.Lift), 0f, 45f);
            rule.Arm = Mathf.Clamp(LegendDefinitions.Num(p, "arm", rule.Arm), 0f, 40f);

            // Stored on the twin record as Bolt and returned as state.
            TwinOf(legend).Bolt = rule;
            return rule;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            TwinBolt rule = state as TwinBolt;
            return rule == null ? "" : rule.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            TwinBolt rule = state as TwinBolt;
            // Describe runs once Ember or Rime exists; until then it returns "".
            return rule != null && (rule.Ember != null || rule.Rime != null) ? rule.Describe(item) : "";
        }
    }
}
