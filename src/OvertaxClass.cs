/*
 * Builds an Overtax state from the overtax keys of a legend's parameters and sends forget, forge
 * and describe through it. Forgetting here also clears the legend's entry in LegendStates, not
 * just the state object itself. Forge gives the object the prefab and shared item data as well as
 * the legend.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// The overtax line. Forgetting it also forgets the legend's broken state.
/// </summary>
internal sealed class OvertaxClass : NailClass
{
    internal const string Key = "overtax";
    internal override string Name { get { return Key; } }

    internal override object Attach(Legend legend,
        Dictionary<string, object> p, List<string> problems)
    {
        // Numbers and strings are read in one pass onto a new instance, with its own values passed
        // beside each key. For windup, reach and angle, the first of the two trailing numbers is
        // above zero.
        Overtax state = new Overtax();
        state.Windup = Num(p, "windup", state.Windup, 0.2f, 3f);
        state.Share = Num(p, "share", state.Share, 0f, 12f);
        state.Reach = Num(p, "reach", state.Reach, 1f, 10f);
        state.Angle = Num(p, "angle", state.Angle, 10f, 180f);
        state.Push = Num(p, "push", state.Push, 0f, 600f);
        state.Stagger = Num(p, "stagger", state.Stagger, 0f, 20f);
        state.Stamina = Num(p, "stamina", state.Stamina, 0f, 100f);
        state.Cooldown = Num(p, "cooldown", state.Cooldown, 0f, 60f);
        state.Grip = LegendDefinitions.Str(p, "grip", state.Grip);
        state.BrokenBite = Num(p, "broken_bite", state.BrokenBite, 0.1f, 2f);
        state.BrokenStamina = Num(p, "broken_stamina", state.BrokenStamina, 1f, 60f);
        state.Charge = LegendDefinitions.Str(p, "charge", state.Charge);
        state.Start = LegendDefinitions.Str(p, "start", state.Start);
        state.Look = LegendDefinitions.Str(p, "look", state.Look);
        state.Sound = LegendDefinitions.Str(p, "sound", state.Sound);
        return state;
    }

    internal override void Forget(Legend legend, object state)
    {
        Overtax o = state as Overtax;
        if (o != null) o.Forget();
        // This runs even when the state is null or of another type, so the legend's stored state
        // is cleared in every case.
        LegendStates.Forget(legend);
    }

    internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared,
        Legend legend, object state)
    {
        Overtax o = state as Overtax;
        return o == null ? "" : o.Forge(prefab, shared, legend);
    }

    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
    {
        Overtax o = state as Overtax;
        return o == null ? "" : o.Describe(item);
    }
}
