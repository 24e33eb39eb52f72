/*
 * Builds the state for the elbow_grease key. Attach starts from the state's own defaults and lays
 * each value found in the pack dictionary over them. The Forget, Forge and Describe calls later
 * receive that same object back and hand the work to it. Forge and Describe yield an empty string
 * when the state is of another type.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content;

// The elbow_grease class: reads the grease's tuning from the pack and hands its state the forge and description.

internal sealed class ElbowGreaseClass : PackClass
{
    internal const string Key = "elbow_grease";

    internal override string Name => Key;

    internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
    {
        ElbowGrease grease = new ElbowGrease();
        grease.Window = Num(p, "window", grease.Window, 0.5f, 10f);
        grease.Step = Num(p, "step", grease.Step, 0f, 0.5f);
        grease.Most = Num(p, "most", grease.Most, 0f, 1f);
        // The lower bound passed here is the Most read just above, so most must be read before
        // grown_most.
        grease.GrownMost = Num(p, "grown_most", grease.GrownMost, grease.Most, 1f);
        grease.Every = Int(p, "every", grease.Every, 1, 10);
        grease.Share = Num(p, "share", grease.Share, 0f, 3f);
        grease.GrownShare = Num(p, "grown_share", grease.GrownShare, grease.Share, 4f);
        grease.Pvp = Num(p, "pvp", grease.Pvp, 0f, 1f);
        grease.Look = LegendDefinitions.Str(p, "look", grease.Look);
        grease.Shine = Tone(p, "shine", grease.Shine);
        return grease;
    }

    internal override void Forget(Legend legend, object state)
    {
        (state as ElbowGrease)?.Forget();
    }

    internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
    {
        return state is ElbowGrease grease ? grease.Forge() : "";
    }

    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
    {
        return state is ElbowGrease elbow ? elbow.Describe(item) : "";
    }
}
