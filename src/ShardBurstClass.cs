/*
 * Turns the shard_burst keys of a legend's parameters into a ShardBurst state, but only after
 * Shipped accepts the legend for this line. Forge and describe calls are then routed to that
 * state. This class overrides no Forget.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// The shard_burst line. Only attaches where the legend ships with it.
/// </summary>
internal sealed class ShardBurstClass : NailClass
{
    internal const string Key = "shard_burst";
    internal override string Name { get { return Key; } }

    internal override object Attach(Legend legend,
        Dictionary<string, object> p, List<string> problems)
    {
        // When Shipped refuses, Attach returns null and the problems list goes only to Shipped.
        // The later Forge and Describe calls then find no ShardBurst and return empty text.
        if (!Shipped(legend, Key, problems)) return null;
        ShardBurst state = new ShardBurst();
        state.Shards = Int(p, "shards", state.Shards, 1, 8);
        state.Share = Num(p, "share", state.Share, 0f, 4f);
        state.Speed = Num(p, "speed", state.Speed, 5f, 120f);
        state.Range = Num(p, "range", state.Range, 3f, 60f);
        state.Fan = Num(p, "fan", state.Fan, 0f, 60f);
        state.Push = Num(p, "push", state.Push, 0f, 400f);
        state.Size = Num(p, "size", state.Size, 0.2f, 3f);
        state.Gravity = Num(p, "gravity", state.Gravity, 0f, 20f);
        state.Cooldown = Num(p, "cooldown", state.Cooldown, 0f, 5f);
        state.Source = LegendDefinitions.Str(p, "source", state.Source);
        state.Cast = LegendDefinitions.Str(p, "cast", state.Cast);
        state.Hit = LegendDefinitions.Str(p, "hit", state.Hit);
        state.Sound = LegendDefinitions.Str(p, "sound", state.Sound);
        return state;
    }

    internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared,
        Legend legend, object state)
    {
        ShardBurst burst = state as ShardBurst;
        return burst == null ? "" : burst.Forge(prefab, legend);
    }

    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
    {
        ShardBurst burst = state as ShardBurst;
        // Describe needs Made to be set as well as the state, so a burst whose Made is still null
        // yields empty text.
        return burst != null && burst.Made != null ? burst.Describe(item) : "";
    }
}
