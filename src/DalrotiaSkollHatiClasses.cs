/*
 * Reads the settings dictionary of a legend class into a fresh rule object, starting from the
 * rule's own defaults. Each value is kept within fixed bounds. Where a grown value pairs with a
 * base value, the bounds make growth only strengthen it. Attach returns null when Worn refuses the
 * legend, and Describe hands over to the rule, or gives an empty string for any other state.
 */
using System.Collections.Generic;

namespace CysaRa.Content;

/// <summary>Every so often a hit by the wearer carries extra frost.</summary>
internal sealed class HatiGazeClass : UlfhednarClass
{
    /// <summary>
    /// Must match the key DalrotiaSkollHati passes to Piece, since State looks the rule up in
    /// legend.Classes by it.
    /// </summary>
    internal const string Key = "hati_gaze";

    internal override string Name => Key;

    internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
    {
        // Returns null so no rule is attached for this legend.
        if (!Worn(legend, Key, problems)) return null;
        HatiGaze rule = new HatiGaze();
        // Every is read first because it caps grown_every: with every 10, grown_every stays within
        // 1..10, so growth can only shorten the wait.
        rule.Every = PackClass.Num(p, "every", rule.Every, 1f, 60f);
        rule.GrownEvery = PackClass.Num(p, "grown_every", rule.GrownEvery, 1f, rule.Every);
        rule.Frost = PackClass.Num(p, "frost", rule.Frost, 0f, 300f);
        // Bounded below by the base frost, so growth never weakens the gaze.
        rule.GrownFrost = PackClass.Num(p, "grown_frost", rule.GrownFrost, rule.Frost, 400f);
        rule.Look = LegendDefinitions.Str(p, "look", rule.Look);
        rule.Sound = LegendDefinitions.Str(p, "sound", rule.Sound);
        rule.Tint = PackClass.Tone(p, "tint", rule.Tint);
        rule.Glow = PackClass.Num(p, "glow", rule.Glow, 0f, 8f);
        // A pvp of 0 makes the gaze add no frost on players, and 1 adds the full amount.
        rule.Pvp = PackClass.Num(p, "pvp", rule.Pvp, 0f, 1f);
        return rule;
    }

    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
    {
        // An empty string when the state is not a HatiGaze.
        return state is HatiGaze rule ? rule.Describe(item) : "";
    }
}

/// <summary>A foe that strikes the wearer up close is burned back.</summary>
internal sealed class SkollsEmberClass : UlfhednarClass
{
    internal const string Key = "skolls_ember";

    internal override string Name => Key;

    internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
    {
        if (!Worn(legend, Key, problems)) return null;
        SkollsEmber rule = new SkollsEmber();
        rule.Fire = PackClass.Num(p, "fire", rule.Fire, 0f, 300f);
        // Grown fire is bounded below by the base fire, and grown rest above by the base rest, so
        // growth hits harder and recovers faster.
        rule.GrownFire = PackClass.Num(p, "grown_fire", rule.GrownFire, rule.Fire, 400f);
        rule.Rest = PackClass.Num(p, "rest", rule.Rest, 0.5f, 30f);
        rule.GrownRest = PackClass.Num(p, "grown_rest", rule.GrownRest, 0.5f, rule.Rest);
        // Largest distance between attacker and wearer at which Struck still burns back.
        rule.Reach = PackClass.Num(p, "reach", rule.Reach, 1f, 12f);
        rule.Look = LegendDefinitions.Str(p, "look", rule.Look);
        rule.Sound = LegendDefinitions.Str(p, "sound", rule.Sound);
        rule.Tint = PackClass.Tone(p, "tint", rule.Tint);
        rule.Glow = PackClass.Num(p, "glow", rule.Glow, 0f, 8f);
        rule.Pvp = PackClass.Num(p, "pvp", rule.Pvp, 0f, 1f);
        return rule;
    }

    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
    {
        return state is SkollsEmber rule ? rule.Describe(item) : "";
    }
}

/// <summary>Fire bursts around the wearer as a dodge begins.</summary>
internal sealed class EmberTracksClass : UlfhednarClass
{
    internal const string Key = "ember_tracks";

    internal override string Name => Key;

    internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
    {
        if (!Worn(legend, Key, problems)) return null;
        EmberTracks rule = new EmberTracks();
        rule.Radius = PackClass.Num(p, "radius", rule.Radius, 1f, 12f);
        // Each grown value is bounded by its base, so growth never shrinks the radius or damage
        // and never lengthens the cooldown.
        rule.GrownRadius = PackClass.Num(p, "grown_radius", rule.GrownRadius, rule.Radius, 16f);
        rule.Fire = PackClass.Num(p, "fire", rule.Fire, 0f, 300f);
        rule.GrownFire = PackClass.Num(p, "grown_fire", rule.GrownFire, rule.Fire, 400f);
        rule.Cooldown = PackClass.Num(p, "cooldown", rule.Cooldown, 1f, 60f);
        rule.GrownCooldown = PackClass.Num(p, "grown_cooldown", rule.GrownCooldown, 1f, rule.Cooldown);
        rule.Look = LegendDefinitions.Str(p, "look", rule.Look);
        rule.Sound = LegendDefinitions.Str(p, "sound", rule.Sound);
        rule.Tint = PackClass.Tone(p, "tint", rule.Tint);
        rule.Glow = PackClass.Num(p, "glow", rule.Glow, 0f, 8f);
        rule.Pvp = PackClass.Num(p, "pvp", rule.Pvp, 0f, 1f);
        return rule;
    }

    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
    {
        return state is EmberTracks rule ? rule.Describe(item) : "";
    }
}

/// <summary>A hard blow cuts the damage of the blows that follow, for a while.</summary>
internal sealed class RimePeltClass : UlfhednarClass
{
    internal const string Key = "rime_pelt";

    internal override string Name => Key;

    internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
    {
        if (!Worn(legend, Key, problems)) return null;
        RimePelt rule = new RimePelt();
        // A hard blow must take between 5% and 90% of max health.
        rule.Above = PackClass.Num(p, "above", rule.Above, 0.05f, 0.9f);
        // The cut is capped at 0.6, so a rimed blow keeps at least 40% of its damage.
        rule.Cut = PackClass.Num(p, "cut", rule.Cut, 0f, 0.6f);
        rule.GrownCut = PackClass.Num(p, "grown_cut", rule.GrownCut, rule.Cut, 0.6f);
        rule.Lasts = PackClass.Num(p, "lasts", rule.Lasts, 0.5f, 20f);
        rule.GrownLasts = PackClass.Num(p, "grown_lasts", rule.GrownLasts, rule.Lasts, 30f);
        // The cooldown floor of 2 seconds keeps the rime from being set again on every blow.
        rule.Cooldown = PackClass.Num(p, "cooldown", rule.Cooldown, 2f, 240f);
        rule.GrownCooldown = PackClass.Num(p, "grown_cooldown", rule.GrownCooldown, 2f, rule.Cooldown);
        rule.Look = LegendDefinitions.Str(p, "look", rule.Look);
        rule.Sound = LegendDefinitions.Str(p, "sound", rule.Sound);
        rule.Tint = PackClass.Tone(p, "tint", rule.Tint);
        rule.Glow = PackClass.Num(p, "glow", rule.Glow, 0f, 8f);
        return rule;
    }

    /// <summary>
    /// Calm clears the shared static state, so dropping the rime also zeroes the sky kill count and
    /// the dodge flag.
    /// </summary>
    internal override void Forget(Legend legend, object state)
    {
        DalrotiaSkollHati.Calm();
    }

    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
    {
        return state is RimePelt rule ? rule.Describe(item) : "";
    }
}

/// <summary>Hits add fire and frost in turn, once enough of the set is worn.</summary>
internal sealed class TwinFangsClass : UlfhednarClass
{
    internal const string Key = "twin_fangs";

    internal override string Name => Key;

    internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
    {
        if (!Worn(legend, Key, problems)) return null;
        TwinFangs rule = new TwinFangs();
        // Pieces stays within 1..4, and the Set name must match across pieces for Set<T> to count
        // them together.
        rule.Set = LegendDefinitions.Str(p, "set", rule.Set);
        rule.Pieces = PackClass.Int(p, "pieces", rule.Pieces, 1, 4);
        rule.Share = PackClass.Num(p, "share", rule.Share, 0f, 1f);
        // The grown share is at least the base share and at most the whole hit.
        rule.GrownShare = PackClass.Num(p, "grown_share", rule.GrownShare, rule.Share, 1f);
        rule.Pvp = PackClass.Num(p, "pvp", rule.Pvp, 0f, 1f);
        return rule;
    }

    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
    {
        return state is TwinFangs rule ? rule.Describe(item) : "";
    }
}
