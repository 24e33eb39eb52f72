/*
 * Supplies the gleipnir kind. Attach builds a Gleipnir with bounded numeric settings and unchecked
 * text settings, and Forge and Describe cast the state back and delegate to it. Describe passes
 * the legend along with the item and returns empty only when the state is not a Gleipnir.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class GleipnirClass : BoundClass
    {
        internal const string Key = "gleipnir";
        internal override string Name => Key;

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // On a false Shipped result Attach returns null, which Forge and Describe later turn
            // into an empty string.
            if (!Shipped(legend, Key, problems)) return null;
            Gleipnir bind = new Gleipnir();
            // Parry and blades may both be 0. Parry is capped at 50 and blades at 36, so 40 blades
            // become 36.
            bind.Parry = Mathf.Clamp(LegendDefinitions.Int(p, "parry", bind.Parry), 0, 50);
            bind.Radius = Mathf.Clamp(LegendDefinitions.Num(p, "radius", bind.Radius), 1f, 30f);
            bind.Share = Mathf.Clamp(LegendDefinitions.Num(p, "share", bind.Share), 0f, 3f);
            bind.PerChain = Mathf.Clamp(LegendDefinitions.Num(p, "per_chain", bind.PerChain), 0f, 2f);
            // Hold has a floor of 0.1, so a configured 0 comes out as 0.1. Per-chain tops out at
            // 2, below the share caps of 3.
            bind.Hold = Mathf.Clamp(LegendDefinitions.Num(p, "hold", bind.Hold), 0.1f, 10f);
            bind.NovaShare = Mathf.Clamp(LegendDefinitions.Num(p, "nova_share", bind.NovaShare), 0f, 3f);
            bind.Blades = Mathf.Clamp(LegendDefinitions.Int(p, "blades", bind.Blades), 0, 36);
            bind.Freeze = LegendDefinitions.Str(p, "freeze", bind.Freeze);
            bind.Bolt = LegendDefinitions.Str(p, "bolt", bind.Bolt);
            bind.Cast = LegendDefinitions.Str(p, "cast", bind.Cast);
            bind.Held = LegendDefinitions.Str(p, "held", bind.Held);
            bind.Blast = LegendDefinitions.Str(p, "blast", bind.Blast);
            return bind;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            Gleipnir bind = state as Gleipnir;
            if (bind == null) return "";
            return bind.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            Gleipnir bind = state as Gleipnir;
            if (bind == null) return "";
            return bind.Describe(item, legend);
        }
    }
}
