/*
 * Builds the state for the sweep_the_leg key by laying pack values over the state's defaults.
 * Forge and Describe delegate to that state, returning an empty string when it is of another type.
 * No Forget override is given in this class.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content;

// The sweep_the_leg class: reads the sweep's tuning from the pack and hands its state the forge and description.

internal sealed class SweepTheLegClass : PackClass
{
    internal const string Key = "sweep_the_leg";

    internal override string Name => Key;

    internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
    {
        SweepTheLeg leg = new SweepTheLeg();
        leg.Reach = Num(p, "reach", leg.Reach, 1f, 8f);
        leg.Angle = Num(p, "angle", leg.Angle, 20f, 360f);
        leg.Splash = Num(p, "splash", leg.Splash, 1f, 10f);
        leg.Share = Num(p, "share", leg.Share, 0f, 3f);
        // The Share read just above is passed as the lower bound for grown_share, so share must be
        // read first.
        leg.GrownShare = Num(p, "grown_share", leg.GrownShare, leg.Share, 4f);
        leg.Push = Num(p, "push", leg.Push, 0f, 300f);
        leg.Pvp = Num(p, "pvp", leg.Pvp, 0f, 1f);
        leg.Look = LegendDefinitions.Str(p, "look", leg.Look);
        leg.Sound = LegendDefinitions.Str(p, "sound", leg.Sound);
        leg.Wash = LegendDefinitions.Str(p, "wash", leg.Wash);
        leg.WashSound = LegendDefinitions.Str(p, "wash_sound", leg.WashSound);
        leg.Dust = Tone(p, "dust", leg.Dust);
        leg.Water = Tone(p, "water", leg.Water);
        return leg;
    }

    internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
    {
        return state is SweepTheLeg leg ? leg.Forge() : "";
    }

    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
    {
        return state is SweepTheLeg sweep ? sweep.Describe(item) : "";
    }
}
