/*
 * Supplies the chain_whip kind. Attach builds a ChainWhip whose numeric settings are each read by
 * key and clamped into a fixed range, and that object becomes the state Forge and Describe cast
 * back and delegate to. Either returns an empty string when the cast fails, and Describe does so
 * too while Made is null.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class ChainWhipClass : BoundClass
    {
        internal const string Key = "chain_whip";
        internal override string Name => Key;

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Shipped(legend, Key, problems)) return null;
            ChainWhip whip = new ChainWhip();
            // Chain is an integer from 2 to 20 and blades from 1 to 20, so a chain of 1 is raised
            // to 2.
            whip.Chain = Mathf.Clamp(LegendDefinitions.Int(p, "chain", whip.Chain), 2, 20);
            whip.Gap = Mathf.Clamp(LegendDefinitions.Num(p, "gap", whip.Gap), 0.5f, 10f);
            whip.Blades = Mathf.Clamp(LegendDefinitions.Int(p, "blades", whip.Blades), 1, 20);
            whip.Share = Mathf.Clamp(LegendDefinitions.Num(p, "share", whip.Share), 0f, 3f);
            whip.Speed = Mathf.Clamp(LegendDefinitions.Num(p, "speed", whip.Speed), 5f, 150f);
            whip.Range = Mathf.Clamp(LegendDefinitions.Num(p, "range", whip.Range), 4f, 80f);
            // Spacing is clamped to 0.02 through 1, so 0 becomes 0.02. Spread tops out at 45.
            whip.Spacing = Mathf.Clamp(LegendDefinitions.Num(p, "spacing", whip.Spacing), 0.02f, 1f);
            whip.Spread = Mathf.Clamp(LegendDefinitions.Num(p, "spread", whip.Spread), 0f, 45f);
            whip.Scale = Mathf.Clamp(LegendDefinitions.Num(p, "scale", whip.Scale), 0.2f, 3f);
            whip.Source = LegendDefinitions.Str(p, "source", whip.Source);
            whip.Crack = LegendDefinitions.Str(p, "crack", whip.Crack);
            whip.Sound = LegendDefinitions.Str(p, "sound", whip.Sound);
            return whip;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            ChainWhip whip = state as ChainWhip;
            // The as cast yields null both for null state and for state of another type, so both
            // give an empty string.
            if (whip == null) return "";
            return whip.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            ChainWhip whip = state as ChainWhip;
            if (whip == null || whip.Made == null) return "";
            return whip.Describe(item);
        }
    }
}
