/*
 * Two legend class handlers turn a legend's parameter dictionary into rule objects, TwinBurst and
 * TwinEcho, clamp each numeric setting into a fixed range, and attach the rule to the legend's
 * twin record through TwinOf. Attach has to run first, because the object it returns is the state
 * later handed to Forge and Describe. Those two methods cast the state back to the expected rule
 * type and defer to it, returning an empty string when the cast fails. Attach returns null without
 * building a rule when Shipped reports false.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    // twin_burst: reads the burst's settings from the legend definition.
    internal sealed class TwinBurstClass : TwinClass
    {
        internal override string Name
        {
            get { return "twin_burst"; }
        }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // Shipped receives the problems list, and a false result makes Attach return null, so
            // the later Forge and Describe calls get null state and yield "".
            if (!Shipped(legend, Name, problems))
            {
                return null;
            }

            TwinBurst rule = new TwinBurst();
            // Each lookup falls back to the rule's current default and then clamps, so every = 1
            // becomes 2 and every = 80 becomes 50.
            rule.Every = Mathf.Clamp(LegendDefinitions.Int(p, "every", rule.Every), 2, 50);
            // String settings are taken as given, with no clamping or checking here.
            rule.FireLook = LegendDefinitions.Str(p, "fire_look", rule.FireLook);
            rule.FireRadius = Mathf.Clamp(LegendDefinitions.Num(p, "fire_radius", rule.FireRadius), 0.5f, 20f);
            rule.FireShare = Mathf.Clamp(LegendDefinitions.Num(p, "fire_share", rule.FireShare), 0f, 3f);
            rule.FrostArea = LegendDefinitions.Str(p, "frost_area", rule.FrostArea);
            rule.FrostRadius = Mathf.Clamp(LegendDefinitions.Num(p, "frost_radius", rule.FrostRadius), 0.5f, 20f);
            rule.FrostShare = Mathf.Clamp(LegendDefinitions.Num(p, "frost_share", rule.FrostShare), 0f, 3f);
            rule.Push = Mathf.Clamp(LegendDefinitions.Num(p, "push", rule.Push), 0f, 500f);
            rule.Shards = Mathf.Clamp(LegendDefinitions.Int(p, "shards", rule.Shards), 0, 24);
            rule.ShardShare = Mathf.Clamp(LegendDefinitions.Num(p, "shard_share", rule.ShardShare), 0f, 3f);
            rule.ShardSpeed = Mathf.Clamp(LegendDefinitions.Num(p, "shard_speed", rule.ShardSpeed), 4f, 120f);
            rule.FireShard = LegendDefinitions.Str(p, "fire_shard", rule.FireShard);
            rule.FrostShard = LegendDefinitions.Str(p, "frost_shard", rule.FrostShard);

            // The same rule object is stored on the twin record and returned as state, so both see
            // the same values.
            TwinOf(legend).Burst = rule;
            return rule;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            TwinBurst rule = state as TwinBurst;
            // The as-cast gives null for any state of another type, which yields "".
            return rule == null ? "" : rule.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            TwinBurst rule = state as TwinBurst;
            return rule == null ? "" : rule.Describe(item);
        }
    }

    // echo_spike: reads the ground and lance settings from the legend definition.
    internal sealed class EchoSpikeClass : TwinClass
    {
        internal override string Name
        {
            get { return "echo_spike"; }
        }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Shipped(legend, Name, problems))
            {
                return null;
            }

            TwinEcho rule = new TwinEcho();
            rule.Ground = LegendDefinitions.Str(p, "ground", rule.Ground);
            rule.Lance = LegendDefinitions.Str(p, "lance", rule.Lance);
            rule.Fire = Mathf.Clamp(LegendDefinitions.Num(p, "fire", rule.Fire), 0f, 3f);
            rule.Frost = Mathf.Clamp(LegendDefinitions.Num(p, "frost", rule.Frost), 0f, 3f);
            rule.Push = Mathf.Clamp(LegendDefinitions.Num(p, "push", rule.Push), 0f, 500f);
            rule.Radius = Mathf.Clamp(LegendDefinitions.Num(p, "radius", rule.Radius), 0f, 30f);
            // A lance count of 0 is allowed and stays 0.
            rule.Lances = Mathf.Clamp(LegendDefinitions.Int(p, "lances", rule.Lances), 0, 60);
            rule.Height = Mathf.Clamp(LegendDefinitions.Num(p, "height", rule.Height), 3f, 90f);
            rule.Spread = Mathf.Clamp(LegendDefinitions.Num(p, "spread", rule.Spread), 0f, 40f);
            // The lower bound keeps Gap above zero, so a gap of 0 becomes 0.01.
            rule.Gap = Mathf.Clamp(LegendDefinitions.Num(p, "gap", rule.Gap), 0.01f, 2f);
            rule.Speed = Mathf.Clamp(LegendDefinitions.Num(p, "speed", rule.Speed), 1f, 120f);

            TwinOf(legend).Echo = rule;
            return rule;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            TwinEcho rule = state as TwinEcho;
            return rule == null ? "" : rule.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            TwinEcho rule = state as TwinEcho;
            // Unlike the burst handler, this returns "" until the rule has a Made or Falling
            // value, even when the rule itself exists.
            return rule != null && (rule.Made != null || rule.Falling != null) ? rule.Describe(item) : "";
        }
    }
}
