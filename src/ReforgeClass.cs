/*
 * Reads the reforge keys of a legend's parameters into a new Reforge state and passes forget,
 * forge and describe on to it, casting the stored object back each time. A state that is null or
 * of another type is skipped on forget and gives empty text from Forge and Describe.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// The reforge line.
/// </summary>
internal sealed class ReforgeClass : NailClass
{
    internal const string Key = "reforge";
    internal override string Name { get { return Key; } }

    internal override object Attach(Legend legend,
        Dictionary<string, object> p, List<string> problems)
    {
        Reforge state = new Reforge();
        // hits and most are read as whole numbers and the rest as floats or strings, with the new
        // instance's own values passed beside each key.
        state.Hits = Int(p, "hits", state.Hits, 1, 30);
        state.Bonus = Num(p, "bonus", state.Bonus, 0f, 0.5f);
        state.Most = Int(p, "most", state.Most, 1, 50);
        state.Snap = Num(p, "snap", state.Snap, 0f, 20f);
        state.SnapShare = Num(p, "snap_share", state.SnapShare, 0f, 4f);
        state.Push = Num(p, "push", state.Push, 0f, 600f);
        state.Stagger = Num(p, "stagger", state.Stagger, 0f, 20f);
        state.Look = LegendDefinitions.Str(p, "look", state.Look);
        state.Tick = LegendDefinitions.Str(p, "tick", state.Tick);
        return state;
    }

    internal override void Forget(Legend legend, object state)
    {
        Reforge r = state as Reforge;
        if (r != null) r.Forget();
    }

    internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared,
        Legend legend, object state)
    {
        Reforge r = state as Reforge;
        return r == null ? "" : r.Forge(legend);
    }

    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
    {
        Reforge r = state as Reforge;
        return r == null ? "" : r.Describe(item);
    }
}
