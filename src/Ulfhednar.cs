/*
 * Parses two legend parameter sets into fresh state objects, SvalinnWard and GangleriRoad, after
 * the Worn check, clamping each value. Each Describe casts the stored state back to its own type.
 * Only the ward has a Forget step, which calls OdinsAlfodr.Lower.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Svalinn's ward. It holds only while the legend is worn. Letting go of the
    // legend lowers the ward again.
    internal sealed class SvalinnWardClass : UlfhednarClass
    {
        internal const string Key = "svalinn_ward";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // A null return gives the legend no ward state.
            if (!Worn(legend, Key, problems)) return null;

            SvalinnWard state = new SvalinnWard();
            state.Ward = PackClass.Num(p, "ward", state.Ward, 5f, 400f);
            // The floor is the base ward, so growth can only raise it, up to 600.
            state.GrownWard = PackClass.Num(p, "grown_ward", state.GrownWard, state.Ward, 600f);
            state.Rest = PackClass.Num(p, "rest", state.Rest, 2f, 60f);
            // The cap is the base rest, so growth can only shorten it; rest 10 gives a grown rest
            // in 2..10.
            state.GrownRest = PackClass.Num(p, "grown_rest", state.GrownRest, 2f, state.Rest);
            state.Look = LegendDefinitions.Str(p, "look", state.Look);
            state.Ready = LegendDefinitions.Str(p, "ready", state.Ready);
            state.Sound = LegendDefinitions.Str(p, "sound", state.Sound);
            state.Tint = PackClass.Tone(p, "tint", state.Tint);
            state.Glow = PackClass.Num(p, "glow", state.Glow, 0f, 8f);
            state.Pvp = PackClass.Num(p, "pvp", state.Pvp, 0f, 1f);
            return state;
        }

        internal override void Forget(Legend legend, object state)
        {
            // Lowering does not read the state, so it runs even for a null state.
            OdinsAlfodr.Lower();
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            SvalinnWard ward = state as SvalinnWard;
            return ward == null ? "" : ward.Describe(item);
        }
    }

    // Gangleri's road. It sets a speed and a stamina share, and each has a
    // grown value.
    internal sealed class GangleriRoadClass : UlfhednarClass
    {
        internal const string Key = "gangleri_road";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Worn(legend, Key, problems)) return null;

            GangleriRoad state = new GangleriRoad();
            // Speed is kept in 0..0.3, and the grown speed lies between that value and 0.3.
            state.Speed = PackClass.Num(p, "speed", state.Speed, 0f, 0.3f);
            state.GrownSpeed = PackClass.Num(p, "grown_speed", state.GrownSpeed, state.Speed, 0.3f);
            // The stamina share is limited to 0.6, and its grown value can only be equal or
            // higher.
            state.Stamina = PackClass.Num(p, "stamina", state.Stamina, 0f, 0.6f);
            state.GrownStamina = PackClass.Num(p, "grown_stamina", state.GrownStamina, state.Stamina, 0.6f);
            return state;
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            // A null or mismatched state gives an empty description.
            GangleriRoad road = state as GangleriRoad;
            return road == null ? "" : road.Describe(item);
        }
    }
}
