/*
 * Turns the twin_beam block of a legend definition into a TwinBeam. Attach reads each setting over
 * the object's default, clamps it to a fixed range and stores the result on the legend's twin
 * record. Forge and Describe cast their state back to TwinBeam and return an empty string when it
 * is not one.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    // twin_beam: reads the beam's level band, hold, window and bolt settings
    // from the legend definition.
    internal sealed class TwinBeamClass : TwinClass
    {
        internal override string Name
        {
            get { return "twin_beam"; }
        }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // If Shipped refuses, nothing in p is read and Attach returns null.
            if (!Shipped(legend, Name, problems))
            {
                return null;
            }

            TwinBeam beam = new TwinBeam();
            // A missing key keeps the TwinBeam default, and a given value is clamped. For example,
            // low 0 becomes 1.
            beam.Low = Mathf.Clamp(LegendDefinitions.Int(p, "low", beam.Low), 1, 100);
            // High's lower bound is Low, so Low must be read first. For example, low 40 with high
            // 20 gives High 40.
            beam.High = Mathf.Clamp(LegendDefinitions.Int(p, "high", beam.High), beam.Low, 100);
            beam.Hold = Mathf.Clamp(LegendDefinitions.Num(p, "hold", beam.Hold), 0.05f, 3f);
            beam.Window = Mathf.Clamp(LegendDefinitions.Num(p, "window", beam.Window), 1f, 60f);
            // Keys are named per effect: fire feeds Rule.Projectile and frost feeds Rule.Other.
            beam.Rule.Projectile = LegendDefinitions.Str(p, "fire", beam.Rule.Projectile);
            beam.Rule.Other = LegendDefinitions.Str(p, "frost", beam.Rule.Other);
            beam.Rule.Hit = LegendDefinitions.Str(p, "hit", beam.Rule.Hit);
            beam.Rule.Bolts = Mathf.Clamp(LegendDefinitions.Int(p, "bolts", beam.Rule.Bolts), 1, 120);
            beam.Rule.Gap = Mathf.Clamp(LegendDefinitions.Num(p, "gap", beam.Rule.Gap), 0.02f, 2f);
            beam.Rule.Speed = Mathf.Clamp(LegendDefinitions.Num(p, "speed", beam.Rule.Speed), 1f, 200f);
            beam.Rule.Spread = Mathf.Clamp(LegendDefinitions.Num(p, "spread", beam.Rule.Spread), 0f, 45f);
            beam.Rule.Share = Mathf.Clamp(LegendDefinitions.Num(p, "share", beam.Rule.Share), 0f, 2f);
            beam.Rule.Cooldown = Mathf.Clamp(LegendDefinitions.Num(p, "cooldown", beam.Rule.Cooldown), 0f, 600f);
            beam.Rule.Life = Mathf.Clamp(LegendDefinitions.Num(p, "life", beam.Rule.Life), 0.2f, 20f);

            // The beam is put on the twin record and also returned as the state that Forge and
            // Describe receive.
            TwinOf(legend).Beam = beam;
            return beam;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            TwinBeam beam = state as TwinBeam;
            return beam == null ? "" : beam.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            TwinBeam beam = state as TwinBeam;
            // Describe also needs Rule.Made to be set; until then it returns "".
            return beam != null && beam.Rule.Made != null ? beam.Describe(item) : "";
        }
    }
}
