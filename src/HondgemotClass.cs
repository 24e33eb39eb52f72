/*
 * Maps the hondgemot keys of a legend's parameter table onto a new Hondgemot state object, then
 * passes later forget, forge and describe calls on to that object. Attach returns the object that
 * the other three overrides receive. Each override casts it back, and does nothing or returns an
 * empty string when it is not a Hondgemot.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// The hondgemot line.
/// </summary>
internal sealed class HondgemotClass : NailClass
{
    internal const string Key = "hondgemot";
    internal override string Name { get { return Key; } }

    internal override object Attach(Legend legend,
        Dictionary<string, object> p, List<string> problems)
    {
        // Each read passes the fresh instance's own value beside the key, so the starting numbers
        // come from the state class. The problems list is not used here.
        Hondgemot state = new Hondgemot();
        // every is read as a whole number; the other keys are read as floats or strings.
        state.Every = Int(p, "every", state.Every, 1, 12);
        state.Radius = Num(p, "radius", state.Radius, 2f, 30f);
        state.Inner = Num(p, "inner", state.Inner, 0.5f, 12f);
        state.Share = Num(p, "share", state.Share, 0f, 6f);
        state.Outer = Num(p, "outer", state.Outer, 0f, 4f);
        state.Push = Num(p, "push", state.Push, 0f, 600f);
        state.Stagger = Num(p, "stagger", state.Stagger, 0f, 20f);
        state.Wear = Num(p, "wear", state.Wear, 0f, 0.5f);
        state.Broken = Num(p, "broken", state.Broken, 0f, 2f);
        state.Cooldown = Num(p, "cooldown", state.Cooldown, 0f, 60f);
        state.Look = LegendDefinitions.Str(p, "look", state.Look);
        state.Ring = LegendDefinitions.Str(p, "ring", state.Ring);
        state.Flash = LegendDefinitions.Str(p, "flash", state.Flash);
        state.Sound = LegendDefinitions.Str(p, "sound", state.Sound);
        return state;
    }

    internal override void Forget(Legend legend, object state)
    {
        Hondgemot h = state as Hondgemot;
        if (h != null) h.Forget();
    }

    internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared,
        Legend legend, object state)
    {
        Hondgemot h = state as Hondgemot;
        return h == null ? "" : h.Forge(legend);
    }

    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
    {
        Hondgemot h = state as Hondgemot;
        return h == null ? "" : h.Describe(item);
    }
}
