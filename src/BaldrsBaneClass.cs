/*
 * Builds a BaldrsBane state from a legend's parameters and routes the forge and tooltip hooks to
 * it. Attach returns null when Shipped reports false for this key. Otherwise it reads twelve
 * numbers and six strings from p, each falling back on the value the new object already holds.
 * Forge and Describe cast the state they are given and return an empty string when it is not a
 * BaldrsBane.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class BaldrsBaneClass : MistletoeClass
    {
        internal const string Key = "baldrs_bane";

        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // When Shipped returns false no state is built, and a null state makes Forge and
            // Describe return empty strings.
            if (!Shipped(legend, Key, problems))
            {
                return null;
            }

            var bane = new BaldrsBane();
            // Each field's current value is passed as the fallback before it is overwritten, so an
            // absent key keeps the BaldrsBane default. The last two numbers are the bounds handed
            // to Num, for example hold between 0.2 and 4.
            bane.Hold = Num(p, "hold", bane.Hold, 0.2f, 4f);
            bane.Share = Num(p, "share", bane.Share, 0f, 8f);
            bane.Per = Num(p, "per", bane.Per, 0f, 2f);
            bane.Speed = Num(p, "speed", bane.Speed, 10f, 150f);
            bane.Range = Num(p, "range", bane.Range, 4f, 90f);
            bane.Scale = Num(p, "scale", bane.Scale, 0.3f, 4f);
            bane.Turn = Num(p, "turn", bane.Turn, 0f, 20f);
            bane.Spread = Num(p, "spread", bane.Spread, 0f, 30f);
            bane.Life = Num(p, "life", bane.Life, 1f, 30f);
            bane.Stamina = Num(p, "stamina", bane.Stamina, 0f, 100f);
            bane.Eitr = Num(p, "eitr", bane.Eitr, 0f, 150f);
            bane.Cooldown = Num(p, "cooldown", bane.Cooldown, 1f, 120f);
            bane.Source = LegendDefinitions.Str(p, "source", bane.Source);
            bane.Charge = LegendDefinitions.Str(p, "charge", bane.Charge);
            bane.Launch = LegendDefinitions.Str(p, "launch", bane.Launch);
            bane.Hit = LegendDefinitions.Str(p, "hit", bane.Hit);
            bane.Bloom = LegendDefinitions.Str(p, "bloom", bane.Bloom);
            bane.Sound = LegendDefinitions.Str(p, "sound", bane.Sound);
            return bane;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            var bane = state as BaldrsBane;
            return bane == null ? "" : bane.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            var bane = state as BaldrsBane;
            // Describe also stays empty while the state's Made is still null, not only when the
            // state is missing.
            return bane == null || bane.Made == null ? "" : bane.Describe(item);
        }
    }
}
