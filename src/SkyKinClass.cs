/*
 * Registers the sky_kin pack class. Attach builds a SkyKin, replaces its defaults with values read
 * from p under each key, and returns it as state. Describe delegates to that state only when it is
 * a SkyKin.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>Softens falls and deals extra damage to undead, growing with the item.</summary>
internal sealed class SkyKinClass : PackClass
{
    internal const string Key = "sky_kin";
    internal override string Name => Key;

    internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
    {
        SkyKin kin = new();
        kin.Fall = Num(p, "fall", kin.Fall, 0f, 1f);
        kin.Undead = Num(p, "undead", kin.Undead, 0f, 1f);
        // Undead, read just above, fills the slot where the other reads pass a fixed minimum.
        kin.GrownUndead = Num(p, "grown_undead", kin.GrownUndead, kin.Undead, 2f);
        kin.Look = LegendDefinitions.Str(p, "look", kin.Look);
        kin.Tint = Tone(p, "tint", kin.Tint);
        return kin;
    }

    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state) =>
        state is SkyKin kin ? kin.Describe(item) : "";
}
