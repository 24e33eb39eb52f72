/*
 * Turns a legend's parameter dictionary into an AllfatherGifts settings object and builds its
 * description text. Describe expects the object Attach returns as its state, and OdinsGungnirGifts
 * reads that same object through LegendLibrary.StateOf under this class's key whenever a gift
 * fires.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class AllfatherGiftsClass : PackClass
    {
        internal const string Key = "allfather_gifts";

        internal override string Name => Key;

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // Returning null leaves the legend without settings; Describe then yields an empty
            // string because the cast of its state fails.
            if (!Shipped(legend, Key, problems)) { return null; }
            AllfatherGifts g = new AllfatherGifts();
            // Each Num and Int call passes the field's current value as the default plus two
            // bounds, e.g. eye_range defaults to 60 with bounds 10 and 120.
            g.EyeRange = Num(p, "eye_range", g.EyeRange, 10f, 120f);
            g.EyeLasts = Num(p, "eye_lasts", g.EyeLasts, 1f, 30f);
            g.EyeSlow = Num(p, "eye_slow", g.EyeSlow, 0f, 0.5f);
            g.EyeCooldown = Num(p, "eye_cooldown", g.EyeCooldown, 5f, 600f);
            // A prefab name that Call looks up in ZNetScene; an unknown name makes Call say
            // legend_odins_gungnir_call_none and spawn nothing.
            g.Warrior = LegendDefinitions.Str(p, "warrior", g.Warrior);
            g.Warriors = Int(p, "warriors", g.Warriors, 1, 4);
            g.WarriorLife = Num(p, "warrior_life", g.WarriorLife, 5f, 120f);
            g.CallCooldown = Num(p, "call_cooldown", g.CallCooldown, 5f, 600f);
            g.StormRadius = Num(p, "storm_radius", g.StormRadius, 3f, 30f);
            g.StormWaves = Int(p, "storm_waves", g.StormWaves, 1, 6);
            g.StormDelay = Num(p, "storm_delay", g.StormDelay, 0f, 5f);
            g.StormShare = Num(p, "storm_share", g.StormShare, 0f, 3f);
            g.StormCooldown = Num(p, "storm_cooldown", g.StormCooldown, 5f, 600f);
            g.Tint = Tone(p, "tint", g.Tint);
            g.Red = Tone(p, "red", g.Red);
            return g;
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            AllfatherGifts g = state as AllfatherGifts;
            return g == null ? "" : g.Describe();
        }
    }

    /// <summary>
    /// Per-legend settings whose initial values are the defaults used when a parameter is absent;
    /// OdinsGungnirGifts reads these fields each time a gift fires.
    /// </summary>
    internal sealed class AllfatherGifts
    {
        internal string Describe()
        {
            // Passes four key bindings formatted by KeyText, so an unbound key shows as a dash in
            // the text.
            return Loc.T("legend_power_odins_gungnir_gifts",
                OdinsGungnirGifts.KeyText(OdinsGungnirName.NameKey),
                OdinsGungnirGifts.KeyText(OdinsGungnirGifts.EyeKey),
                OdinsGungnirGifts.KeyText(OdinsGungnirGifts.CallKey),
                OdinsGungnirGifts.KeyText(OdinsGungnirGifts.StormKey));
        }

        internal float EyeRange = 60f;
        internal float EyeLasts = 10f;
        /// <summary>
        /// Fraction of speed removed; Slow stores it negated as the speed modifier, so 0.2 becomes
        /// -0.2.
        /// </summary>
        internal float EyeSlow = 0.2f;
        internal float EyeCooldown = 60f;
        internal string Warrior = "Draugr_Elite";
        internal int Warriors = 2;
        internal float WarriorLife = 20f;
        internal float CallCooldown = 90f;
        internal float StormRadius = 12f;
        internal int StormWaves = 3;
        internal float StormDelay = 1.5f;
        /// <summary>
        /// Multiplier handed to OdinsTwinBlades.Roll for each Ragnarok hit; players then take half
        /// of the result.
        /// </summary>
        internal float StormShare = 0.7f;
        internal float StormCooldown = 120f;
        internal Color Tint = new Color(1f, 0.8f, 0.32f, 1f);
        internal Color Red = new Color(1f, 0.12f, 0.06f, 1f);
    }
}
