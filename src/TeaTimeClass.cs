/*
 * Builds the state for the tea_time key by laying each pack value over the state's defaults.
 * Forget, Forge and Describe receive that object back and delegate to it, and Forge and Describe
 * return an empty string when the state is of another type.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content;

// The tea_time class: reads the tea's tuning from the pack and hands its state the forge and description.

internal sealed class TeaTimeClass : PackClass
{
    internal const string Key = "tea_time";

    internal override string Name => Key;

    internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
    {
        TeaTime tea = new TeaTime();
        tea.Hold = Num(p, "hold", tea.Hold, 0.2f, 4f);
        tea.Radius = Num(p, "radius", tea.Radius, 1f, 30f);
        tea.Lasts = Num(p, "lasts", tea.Lasts, 1f, 20f);
        tea.Heal = Num(p, "heal", tea.Heal, 0f, 1f);
        // The Heal read just above is passed as the lower bound for grown_heal, so heal must be
        // read first.
        tea.GrownHeal = Num(p, "grown_heal", tea.GrownHeal, tea.Heal, 1f);
        tea.Stamina = Num(p, "stamina", tea.Stamina, 0f, 200f);
        tea.Gather = LegendDefinitions.Str(p, "gather", tea.Gather);
        tea.Look = LegendDefinitions.Str(p, "look", tea.Look);
        tea.Sound = LegendDefinitions.Str(p, "sound", tea.Sound);
        tea.Tint = Tone(p, "tint", tea.Tint);
        tea.Glow = Num(p, "glow", tea.Glow, 0f, 4f);
        return tea;
    }

    internal override void Forget(Legend legend, object state)
    {
        (state as TeaTime)?.Forget();
    }

    internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
    {
        return state is TeaTime tea ? tea.Forge() : "";
    }

    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
    {
        return state is TeaTime tea ? tea.Describe(item) : "";
    }
}
