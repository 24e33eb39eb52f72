/*
 * Supplies the chain_dart kind. Attach reads a parameter dictionary into a ChainDart, and that
 * object is the state later given to Forge and Describe, which pass the call on to it. Both return
 * an empty string when the state is not a ChainDart. Describe also returns an empty string while
 * the dart's Made is null.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class ChainDartClass : BoundClass
    {
        internal const string Key = "chain_dart";
        internal override string Name => Key;

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // When Shipped returns false, Attach returns null before any setting is read.
            if (!Shipped(legend, Key, problems)) return null;
            ChainDart dart = new ChainDart();
            // Each number is read by key, with the new dart's current value passed along, and then
            // pulled into range by Mathf.Clamp. For example, a share of 5 becomes 3 and a speed of
            // 2 becomes 5.
            dart.Share = Mathf.Clamp(LegendDefinitions.Num(p, "share", dart.Share), 0f, 3f);
            dart.Speed = Mathf.Clamp(LegendDefinitions.Num(p, "speed", dart.Speed), 5f, 150f);
            dart.Range = Mathf.Clamp(LegendDefinitions.Num(p, "range", dart.Range), 4f, 80f);
            // Lash may be 0, but marks is held to at least 1.
            dart.Lash = Mathf.Clamp(LegendDefinitions.Int(p, "lash", dart.Lash), 0, 8);
            dart.LashRange = Mathf.Clamp(LegendDefinitions.Num(p, "lash_range", dart.LashRange), 1f, 30f);
            dart.LashShare = Mathf.Clamp(LegendDefinitions.Num(p, "lash_share", dart.LashShare), 0f, 3f);
            dart.Pull = Mathf.Clamp(LegendDefinitions.Num(p, "pull", dart.Pull), 0f, 600f);
            dart.Cooldown = Mathf.Clamp(LegendDefinitions.Num(p, "cooldown", dart.Cooldown), 0f, 30f);
            dart.Marks = Mathf.Clamp(LegendDefinitions.Int(p, "marks", dart.Marks), 1, 20);
            dart.Life = Mathf.Clamp(LegendDefinitions.Num(p, "life", dart.Life), 1f, 60f);
            // Text settings are taken as given, with no bounds or checks.
            dart.Source = LegendDefinitions.Str(p, "source", dart.Source);
            dart.Cast = LegendDefinitions.Str(p, "cast", dart.Cast);
            dart.Spark = LegendDefinitions.Str(p, "spark", dart.Spark);
            dart.Hit = LegendDefinitions.Str(p, "hit", dart.Hit);
            return dart;
        }

        internal override void Forget(Legend legend, object state)
        {
            // Legend and state are ignored, so this call is the same for every item.
            OdinsChains.Forget();
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            ChainDart dart = state as ChainDart;
            if (dart == null) return "";
            return dart.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            ChainDart dart = state as ChainDart;
            if (dart == null || dart.Made == null) return "";
            return dart.Describe(item);
        }
    }
}
