/*
 * Turns a legend's parameter dictionary into a typed state object for each named power, one class
 * per power keyed by its Key constant. Each Attach first asks Worn, or Shipped in RootParryClass,
 * with the legend, key and problems list; a false answer yields null and nothing is read.
 * Otherwise it creates the state object and assigns each field through PackClass.Num,
 * PackClass.Int, PackClass.Tone or the LegendDefinitions readers, passing the field's current
 * value as the fallback. Describe later gets that same object back and hands the item to the
 * state's own Describe, or returns an empty string for any other state. StoneSkinClass and
 * HeartOfJordClass also override Forget.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Reads the settings of the jords_fist power; Name returns the same Key that is passed to Worn.
/// </summary>
internal sealed class JordsFistClass : UlfhednarClass
{
    internal const string Key = "jords_fist";
    internal override string Name => Key;

    internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
    {
        // When Worn returns false, Attach returns null before any key in p is read, and problems
        // is only handed on to Worn.
        if (!Worn(legend, Key, problems)) return null;
        JordsFist j = new JordsFist();
        // Each reader is given the field's current value on the new JordsFist as its fallback
        // argument, so the type's initial values are what reaches the reader for every key.
        j.Every = PackClass.Num(p, "every", j.Every, 1f, 60f);
        // The upper argument is j.Every as read on the line above, not its starting value, so this
        // line must stay after it: an every of 10 hands grown_every the arguments 1 and 10.
        j.GrownEvery = PackClass.Num(p, "grown_every", j.GrownEvery, 1f, j.Every);
        j.Damage = PackClass.Num(p, "damage", j.Damage, 0f, 400f);
        // Likewise the freshly read Damage is the lower argument, so damage 50 gives grown_damage
        // the arguments 50 and 600.
        j.GrownDamage = PackClass.Num(p, "grown_damage", j.GrownDamage, j.Damage, 600f);
        j.Range = PackClass.Num(p, "range", j.Range, 5f, 60f);
        j.Speed = PackClass.Num(p, "speed", j.Speed, 5f, 80f);
        j.Scale = PackClass.Num(p, "scale", j.Scale, 0.5f, 5f);
        j.Push = PackClass.Num(p, "push", j.Push, 0f, 300f);
        j.Look = LegendDefinitions.Str(p, "look", j.Look);
        j.Torn = LegendDefinitions.Str(p, "torn", j.Torn);
        j.Sound = LegendDefinitions.Str(p, "sound", j.Sound);
        j.Tint = PackClass.Tone(p, "tint", j.Tint);
        j.Glow = PackClass.Num(p, "glow", j.Glow, 0f, 8f);
        j.Pvp = PackClass.Num(p, "pvp", j.Pvp, 0f, 1f);
        return j;
    }

    /// <summary>
    /// Only a JordsFist made by Attach is described; null, which Attach returns when Worn fails, or
    /// any other object yields an empty string.
    /// </summary>
    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state) =>
        state is JordsFist j ? j.Describe(item) : "";
}

internal sealed class StoneSkinClass : UlfhednarClass
{
    internal const string Key = "stone_skin";
    internal override string Name => Key;
    internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
    {
        if (!Worn(legend, Key, problems)) return null;
        StoneSkin s = new StoneSkin();
        s.Still = PackClass.Num(p, "still", s.Still, 0.2f, 10f);
        // Still, read just above, is the upper argument: a still of 2 passes 0.2 and 2 for
        // grown_still.
        s.GrownStill = PackClass.Num(p, "grown_still", s.GrownStill, 0.2f, s.Still);
        s.Cut = PackClass.Num(p, "cut", s.Cut, 0f, 0.6f);
        // Here the dependency runs the other way, with Cut as the lower argument and 0.6 as the
        // upper.
        s.GrownCut = PackClass.Num(p, "grown_cut", s.GrownCut, s.Cut, 0.6f);
        s.Look = LegendDefinitions.Str(p, "look", s.Look);
        s.Sound = LegendDefinitions.Str(p, "sound", s.Sound);
        s.Tint = PackClass.Tone(p, "tint", s.Tint);
        s.Glow = PackClass.Num(p, "glow", s.Glow, 0f, 8f);
        return s;
    }
    /// <summary>
    /// When the state is dropped, ZalrerexJardvordr.Calm is called. HeartOfJordClass does the same.
    /// </summary>
    internal override void Forget(Legend legend, object state) => ZalrerexJardvordr.Calm();

    /// <summary>
    /// StoneSkin states get the same type test, and a null state gives an empty string.
    /// </summary>
    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state) =>
        state is StoneSkin s ? s.Describe(item) : "";
}

internal sealed class TremorClass : UlfhednarClass
{
    internal const string Key = "tremor";
    internal override string Name => Key;

    internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
    {
        if (!Worn(legend, Key, problems)) return null;
        Tremor t = new Tremor();
        t.Fall = PackClass.Num(p, "fall", t.Fall, 0.1f, 5f);
        t.Radius = PackClass.Num(p, "radius", t.Radius, 1f, 20f);
        // Radius, Damage and Cooldown each feed an argument of their grown key, so these three
        // pairs must keep their order.
        t.GrownRadius = PackClass.Num(p, "grown_radius", t.GrownRadius, t.Radius, 30f);
        t.Damage = PackClass.Num(p, "damage", t.Damage, 0f, 400f);
        t.GrownDamage = PackClass.Num(p, "grown_damage", t.GrownDamage, t.Damage, 600f);
        t.Cooldown = PackClass.Num(p, "cooldown", t.Cooldown, 1f, 60f);
        // Cooldown is the upper argument here: cooldown 8 passes 1 and 8, whereas radius and
        // damage supply the lower argument of their grown keys.
        t.GrownCooldown = PackClass.Num(p, "grown_cooldown", t.GrownCooldown, 1f, t.Cooldown);
        t.Push = PackClass.Num(p, "push", t.Push, 0f, 300f);
        t.Stagger = PackClass.Num(p, "stagger", t.Stagger, 1f, 100f);
        // Slam, SlamWide and SlamSpeed have no grown keys, so each is read once with fixed
        // arguments.
        t.Slam = PackClass.Num(p, "slam", t.Slam, 1f, 3f);
        t.SlamWide = PackClass.Num(p, "slam_wide", t.SlamWide, 1f, 2f);
        t.SlamSpeed = PackClass.Num(p, "slam_speed", t.SlamSpeed, 5f, 60f);
        t.Look = LegendDefinitions.Str(p, "look", t.Look);
        t.Sound = LegendDefinitions.Str(p, "sound", t.Sound);
        t.Tint = PackClass.Tone(p, "tint", t.Tint);
        t.Glow = PackClass.Num(p, "glow", t.Glow, 0f, 8f);
        t.Pvp = PackClass.Num(p, "pvp", t.Pvp, 0f, 1f);
        return t;
    }

    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state) =>
        state is Tremor t ? t.Describe(item) : "";
}

internal sealed class MossMendClass : UlfhednarClass
{
    internal const string Key = "moss_mend";
    internal override string Name => Key;

    internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
    {
        if (!Worn(legend, Key, problems)) return null;
        MossMend m = new MossMend();
        m.Below = PackClass.Num(p, "below", m.Below, 0.05f, 0.9f);
        m.Heal = PackClass.Num(p, "heal", m.Heal, 0f, 1f);
        // GrownHeal's lower argument is the Heal just read, with 1 as the upper, e.g. heal 0.3
        // passes 0.3 and 1.
        m.GrownHeal = PackClass.Num(p, "grown_heal", m.GrownHeal, m.Heal, 1f);
        m.Radius = PackClass.Num(p, "radius", m.Radius, 1f, 30f);
        m.GrownRadius = PackClass.Num(p, "grown_radius", m.GrownRadius, m.Radius, 40f);
        m.Cooldown = PackClass.Num(p, "cooldown", m.Cooldown, 5f, 600f);
        // GrownCooldown takes Cooldown as its upper argument, so cooldown 120 passes 5 and 120.
        m.GrownCooldown = PackClass.Num(p, "grown_cooldown", m.GrownCooldown, 5f, m.Cooldown);
        m.Look = LegendDefinitions.Str(p, "look", m.Look);
        m.Sound = LegendDefinitions.Str(p, "sound", m.Sound);
        m.Tint = PackClass.Tone(p, "tint", m.Tint);
        return m;
    }

    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state) =>
        state is MossMend m ? m.Describe(item) : "";
}

internal sealed class RootbindClass : UlfhednarClass
{
    internal const string Key = "rootbind";
    internal override string Name => Key;

    internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
    {
        if (!Worn(legend, Key, problems)) return null;
        Rootbind r = new Rootbind();
        // Set is read through Str, and Pieces through PackClass.Int rather than Num, with 1 and 4
        // as its arguments.
        r.Set = LegendDefinitions.Str(p, "set", r.Set);
        r.Pieces = PackClass.Int(p, "pieces", r.Pieces, 1, 4);
        r.Hold = PackClass.Num(p, "hold", r.Hold, 0.2f, 6f);
        // GrownHold and GrownPoison each take their base value, read just before, as the lower
        // argument.
        r.GrownHold = PackClass.Num(p, "grown_hold", r.GrownHold, r.Hold, 8f);
        r.Poison = PackClass.Num(p, "poison", r.Poison, 0f, 300f);
        r.GrownPoison = PackClass.Num(p, "grown_poison", r.GrownPoison, r.Poison, 400f);
        // Rest is read on its own with no grown counterpart.
        r.Rest = PackClass.Num(p, "rest", r.Rest, 0.1f, 10f);
        r.Look = LegendDefinitions.Str(p, "look", r.Look);
        r.Sound = LegendDefinitions.Str(p, "sound", r.Sound);
        r.Tint = PackClass.Tone(p, "tint", r.Tint);
        r.Pvp = PackClass.Num(p, "pvp", r.Pvp, 0f, 1f);
        return r;
    }

    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state) =>
        state is Rootbind r ? r.Describe(item) : "";
}

internal sealed class HeartOfJordClass : UlfhednarClass
{
    internal const string Key = "heart_of_jord";
    internal override string Name => Key;

    internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
    {
        if (!Worn(legend, Key, problems)) return null;
        HeartOfJord h = new HeartOfJord();
        h.Set = LegendDefinitions.Str(p, "set", h.Set);
        h.Pieces = PackClass.Int(p, "pieces", h.Pieces, 1, 4);
        // Every here is read as a whole number through Int, unlike the float every of JordsFist.
        h.Every = PackClass.Int(p, "every", h.Every, 2, 20);
        h.Gap = PackClass.Num(p, "gap", h.Gap, 0.5f, 10f);
        h.Shards = PackClass.Int(p, "shards", h.Shards, 1, 12);
        // Shards read above is the lower argument, so shards 4 passes 4 and 16.
        h.GrownShards = PackClass.Int(p, "grown_shards", h.GrownShards, h.Shards, 16);
        h.Damage = PackClass.Num(p, "damage", h.Damage, 0f, 300f);
        h.GrownDamage = PackClass.Num(p, "grown_damage", h.GrownDamage, h.Damage, 400f);
        h.Speed = PackClass.Num(p, "speed", h.Speed, 5f, 80f);
        h.Kills = PackClass.Int(p, "kills", h.Kills, 1, 100);
        // Kills works from above instead: kills 20 passes 1 and 20 for grown_kills.
        h.GrownKills = PackClass.Int(p, "grown_kills", h.GrownKills, 1, h.Kills);
        h.Shard = LegendDefinitions.Str(p, "shard", h.Shard);
        h.Look = LegendDefinitions.Str(p, "look", h.Look);
        h.Sound = LegendDefinitions.Str(p, "sound", h.Sound);
        h.Tint = PackClass.Tone(p, "tint", h.Tint);
        h.Glow = PackClass.Num(p, "glow", h.Glow, 0f, 8f);
        h.Pvp = PackClass.Num(p, "pvp", h.Pvp, 0f, 1f);
        // The element text falls back to the literal pierce rather than to a field, and Bite then
        // receives that text together with the current Element.
        h.Element = LegendDefinitions.Bite(LegendDefinitions.Str(p, "element", "pierce"), h.Element);
        // Quiet and Volley are read through Bool, with the current field values as fallbacks.
        h.Quiet = LegendDefinitions.Bool(p, "quiet", h.Quiet);
        h.Volley = LegendDefinitions.Bool(p, "volley", h.Volley);
        h.Words = LegendDefinitions.Str(p, "words", h.Words);
        return h;
    }

    /// <summary>
    /// Calm takes neither the legend nor the state, so the call is the same whatever was attached.
    /// </summary>
    internal override void Forget(Legend legend, object state) => ZalrerexJardvordr.Calm();

    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state) =>
        state is HeartOfJord h ? h.Describe(item) : "";
}

internal sealed class GroundSurgeClass : UlfhednarClass
{
    internal const string Key = "ground_surge";
    internal override string Name => Key;
    internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
    {
        if (!Worn(legend, Key, problems)) return null;
        GroundSurge g = new GroundSurge();
        g.Set = LegendDefinitions.Str(p, "set", g.Set);
        g.Pieces = PackClass.Int(p, "pieces", g.Pieces, 1, 4);
        g.Hold = PackClass.Num(p, "hold", g.Hold, 0.1f, 3f);
        g.Charge = PackClass.Num(p, "charge", g.Charge, 0.1f, 5f);
        g.Reach = PackClass.Num(p, "reach", g.Reach, 2f, 30f);
        // Reach, Damage and Wall each serve as the lower argument of their grown key, e.g. reach
        // 10 passes 10 and 40.
        g.GrownReach = PackClass.Num(p, "grown_reach", g.GrownReach, g.Reach, 40f);
        g.Damage = PackClass.Num(p, "damage", g.Damage, 0f, 600f);
        g.GrownDamage = PackClass.Num(p, "grown_damage", g.GrownDamage, g.Damage, 900f);
        g.Wall = PackClass.Num(p, "wall", g.Wall, 2f, 20f);
        g.GrownWall = PackClass.Num(p, "grown_wall", g.GrownWall, g.Wall, 30f);
        g.Push = PackClass.Num(p, "push", g.Push, 0f, 400f);
        g.Look = LegendDefinitions.Str(p, "look", g.Look);
        g.Rise = LegendDefinitions.Str(p, "rise", g.Rise);
        g.Sound = LegendDefinitions.Str(p, "sound", g.Sound);
        g.Tint = PackClass.Tone(p, "tint", g.Tint);
        g.Pvp = PackClass.Num(p, "pvp", g.Pvp, 0f, 1f);
        return g;
    }

    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state) =>
        state is GroundSurge g ? g.Describe(item) : "";
}

internal sealed class SpearOfJordClass : UlfhednarClass
{
    internal const string Key = "spear_of_jord";
    internal override string Name => Key;
    internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
    {
        if (!Worn(legend, Key, problems)) return null;
        SpearOfJord s = new SpearOfJord();
        s.Set = LegendDefinitions.Str(p, "set", s.Set);
        s.Pieces = PackClass.Int(p, "pieces", s.Pieces, 1, 4);
        s.Share = PackClass.Num(p, "share", s.Share, 0f, 1f);
        // Share and Hold are read before their grown keys, which take them as lower arguments;
        // share 0.25 passes 0.25 and 1.
        s.GrownShare = PackClass.Num(p, "grown_share", s.GrownShare, s.Share, 1f);
        s.Hold = PackClass.Num(p, "hold", s.Hold, 0.2f, 6f);
        s.GrownHold = PackClass.Num(p, "grown_hold", s.GrownHold, s.Hold, 8f);
        s.Shards = PackClass.Int(p, "shards", s.Shards, 1, 12);
        s.GrownShards = PackClass.Int(p, "grown_shards", s.GrownShards, s.Shards, 16);
        s.Damage = PackClass.Num(p, "damage", s.Damage, 0f, 300f);
        s.GrownDamage = PackClass.Num(p, "grown_damage", s.GrownDamage, s.Damage, 400f);
        // Rest has no grown key and is read with fixed arguments 0.2 and 30.
        s.Rest = PackClass.Num(p, "rest", s.Rest, 0.2f, 30f);
        s.Shard = LegendDefinitions.Str(p, "shard", s.Shard);
        s.Look = LegendDefinitions.Str(p, "look", s.Look);
        s.Sound = LegendDefinitions.Str(p, "sound", s.Sound);
        s.Tint = PackClass.Tone(p, "tint", s.Tint);
        s.Pvp = PackClass.Num(p, "pvp", s.Pvp, 0f, 1f);
        return s;
    }

    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state) =>
        state is SpearOfJord s ? s.Describe(item) : "";
}

internal sealed class RootParryClass : PackClass
{
    internal const string Key = "root_parry";
    internal override string Name => Key;

    internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
    {
        // RootParryClass derives from PackClass directly and gates on Shipped instead of Worn; a
        // false result returns null with nothing read.
        if (!Shipped(legend, Key, problems)) return null;
        RootParry r = new RootParry();
        r.Cooldown = PackClass.Num(p, "cooldown", r.Cooldown, 1f, 60f);
        // Cooldown is the upper argument of grown_cooldown, while Hold, Radius and Damage become
        // the lower arguments of their grown keys.
        r.GrownCooldown = PackClass.Num(p, "grown_cooldown", r.GrownCooldown, 1f, r.Cooldown);
        r.Hold = PackClass.Num(p, "hold", r.Hold, 0.2f, 6f);
        r.GrownHold = PackClass.Num(p, "grown_hold", r.GrownHold, r.Hold, 8f);
        r.Radius = PackClass.Num(p, "radius", r.Radius, 1f, 16f);
        r.GrownRadius = PackClass.Num(p, "grown_radius", r.GrownRadius, r.Radius, 20f);
        r.Damage = PackClass.Num(p, "damage", r.Damage, 0f, 400f);
        r.GrownDamage = PackClass.Num(p, "grown_damage", r.GrownDamage, r.Damage, 600f);
        r.Push = PackClass.Num(p, "push", r.Push, 0f, 300f);
        r.Look = LegendDefinitions.Str(p, "look", r.Look);
        r.Burst = LegendDefinitions.Str(p, "burst", r.Burst);
        r.Sound = LegendDefinitions.Str(p, "sound", r.Sound);
        r.Tint = PackClass.Tone(p, "tint", r.Tint);
        r.Pvp = PackClass.Num(p, "pvp", r.Pvp, 0f, 1f);
        return r;
    }

    /// <summary>
    /// An empty string comes back for any state that is not a RootParry.
    /// </summary>
    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state) =>
        state is RootParry r ? r.Describe(item) : "";
}
