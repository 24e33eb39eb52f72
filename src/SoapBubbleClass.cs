/*
 * Builds the state for the soap_bubble key. Attach lays pack values over the state's defaults, and
 * Forget, Forge and Describe get that object back and delegate to it. Forge and Describe yield an
 * empty string when the state is of another type, and Forget also calls Telroria.Forget.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content;

// The soap_bubble class: reads the bubble burst's tuning from the pack and hands its state the forge and description.

internal sealed class SoapBubbleClass : PackClass
{
    internal const string Key = "soap_bubble";

    internal override string Name => Key;

    internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
    {
        SoapBubble burst = new SoapBubble();
        burst.Every = Int(p, "every", burst.Every, 1, 10);
        burst.Share = Num(p, "share", burst.Share, 0f, 3f);
        // Passes the Share read just above as the lower bound, so share has to be read before
        // grown_share.
        burst.GrownShare = Num(p, "grown_share", burst.GrownShare, burst.Share, 4f);
        burst.Speed = Num(p, "speed", burst.Speed, 5f, 80f);
        burst.Range = Num(p, "range", burst.Range, 4f, 50f);
        burst.Blast = Num(p, "blast", burst.Blast, 0.5f, 8f);
        burst.Cooldown = Num(p, "cooldown", burst.Cooldown, 0.5f, 30f);
        // Here the bound runs the other way: the cooldown already read is passed as the upper
        // limit for grown_cooldown, so cooldown must be read first.
        burst.GrownCooldown = Num(p, "grown_cooldown", burst.GrownCooldown, 0.5f, burst.Cooldown);
        burst.Push = Num(p, "push", burst.Push, 0f, 300f);
        burst.Scale = Num(p, "scale", burst.Scale, 0.2f, 3f);
        burst.Pvp = Num(p, "pvp", burst.Pvp, 0f, 1f);
        burst.Source = LegendDefinitions.Str(p, "source", burst.Source);
        burst.Cast = LegendDefinitions.Str(p, "cast", burst.Cast);
        burst.Hit = LegendDefinitions.Str(p, "hit", burst.Hit);
        burst.Sound = LegendDefinitions.Str(p, "sound", burst.Sound);
        burst.Tint = Tone(p, "tint", burst.Tint);
        burst.Glow = Num(p, "glow", burst.Glow, 0f, 4f);
        return burst;
    }

    internal override void Forget(Legend legend, object state)
    {
        (state as SoapBubble)?.Forget();
        // Called after the bubble's own state is dropped, and called even when the state is not a
        // SoapBubble, since the cast above only guards the first call.
        Telroria.Forget();
    }

    internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
    {
        return state is SoapBubble burst ? burst.Forge() : "";
    }

    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
    {
        return state is SoapBubble burst ? burst.Describe(item) : "";
    }
}
