/*
 * Reads the wyrm_head keys of a legend's parameters into a new WyrmHead state and passes forget,
 * forge and describe on to it. Describe is the one call that also hands the legend to the state.
 * Forge passes only the legend, not the prefab or shared data.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// The wyrm-head line.
/// </summary>
internal sealed class WyrmHeadClass : NailClass
{
    internal const string Key = "wyrm_head";
    internal override string Name { get { return Key; } }

    internal override object Attach(Legend legend,
        Dictionary<string, object> p, List<string> problems)
    {
        WyrmHead state = new WyrmHead();
        state.Hold = Num(p, "hold", state.Hold, 0.2f, 4f);
        state.Share = Num(p, "share", state.Share, 0f, 20f);
        state.Per = Num(p, "per", state.Per, 0f, 5f);
        state.Reach = Num(p, "reach", state.Reach, 1f, 12f);
        state.Angle = Num(p, "angle", state.Angle, 10f, 180f);
        state.Push = Num(p, "push", state.Push, 0f, 800f);
        state.Stagger = Num(p, "stagger", state.Stagger, 0f, 30f);
        state.Stamina = Num(p, "stamina", state.Stamina, 0f, 100f);
        // cooldown gets 1 as its first trailing number here, where the other lines in these files
        // pass 0.
        state.Cooldown = Num(p, "cooldown", state.Cooldown, 1f, 120f);
        state.Charge = LegendDefinitions.Str(p, "charge", state.Charge);
        state.Sky = LegendDefinitions.Str(p, "sky", state.Sky);
        state.Look = LegendDefinitions.Str(p, "look", state.Look);
        state.Sound = LegendDefinitions.Str(p, "sound", state.Sound);
        return state;
    }

    internal override void Forget(Legend legend, object state)
    {
        // A null or foreign state is left alone, and the legend argument is not used.
        WyrmHead w = state as WyrmHead;
        if (w != null) w.Forget();
    }

    internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared,
        Legend legend, object state)
    {
        WyrmHead w = state as WyrmHead;
        return w == null ? "" : w.Forge(legend);
    }

    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
    {
        WyrmHead w = state as WyrmHead;
        return w == null ? "" : w.Describe(item, legend);
    }
}
