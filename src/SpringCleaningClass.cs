/*
 * Builds the state for the spring_cleaning key. Attach lays each pack value over the state's
 * defaults, and the later Forget, Forge and Describe calls receive that object and delegate to it.
 * Forge and Describe return an empty string when the state is of another type.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content;

// The spring_cleaning class: reads the cleaning's tuning from the pack and hands its state the forge and description.

internal sealed class SpringCleaningClass : PackClass
{
    internal const string Key = "spring_cleaning";

    internal override string Name => Key;

    internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
    {
        SpringCleaning clean = new SpringCleaning();
        clean.Radius = Num(p, "radius", clean.Radius, 2f, 20f);
        clean.Share = Num(p, "share", clean.Share, 0f, 3f);
        // The Share just read is passed as the lower bound for grown_share, so the two reads must
        // stay in this order.
        clean.GrownShare = Num(p, "grown_share", clean.GrownShare, clean.Share, 4f);
        clean.Push = Num(p, "push", clean.Push, 0f, 300f);
        clean.Cooldown = Num(p, "cooldown", clean.Cooldown, 2f, 300f);
        // The Cooldown just read is passed as the upper bound for grown_cooldown, so cooldown has
        // to be read first.
        clean.GrownCooldown = Num(p, "grown_cooldown", clean.GrownCooldown, 2f, clean.Cooldown);
        clean.Reach = Num(p, "reach", clean.Reach, 2f, 30f);
        clean.Lane = Num(p, "lane", clean.Lane, 1f, 16f);
        clean.Slow = Num(p, "slow", clean.Slow, 0f, 0.9f);
        clean.Pvp = Num(p, "pvp", clean.Pvp, 0f, 1f);
        clean.Look = LegendDefinitions.Str(p, "look", clean.Look);
        clean.Sound = LegendDefinitions.Str(p, "sound", clean.Sound);
        clean.Wash = LegendDefinitions.Str(p, "wash", clean.Wash);
        clean.WashSound = LegendDefinitions.Str(p, "wash_sound", clean.WashSound);
        // dust and water are read as colours through Tone, while look, sound, wash and wash_sound
        // stay plain strings read through LegendDefinitions.Str.
        clean.Dust = Tone(p, "dust", clean.Dust);
        clean.Water = Tone(p, "water", clean.Water);
        return clean;
    }

    internal override void Forget(Legend legend, object state)
    {
        (state as SpringCleaning)?.Forget();
    }

    internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
    {
        return state is SpringCleaning clean ? clean.Forge() : "";
    }

    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
    {
        return state is SpringCleaning spring ? spring.Describe(item) : "";
    }
}
