/*
 * Defines three spear powers, each as a pair: a PackClass subclass that builds and describes a
 * rule, and a plain rule class whose fields hold the tuning that OdinsGungnirCombos reads while
 * playing. Attach starts from a rule with its built-in defaults. It then overwrites each field
 * from p under a fixed key, passing the current value as the fallback and, for numbers, a lower
 * and an upper bound. The combo code finds the resulting object with LegendLibrary.StateOf under
 * the same key string, and Describe receives it back as state.
 */
#nullable disable

using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;

namespace CysaRa.Content
{
    internal sealed class AllfatherThunderClass : PackClass
    {
        /// <summary>
        /// Must match the string OdinsGungnirCombos passes to LegendLibrary.StateOf, or the thunder
        /// combo finds no rule and never fires.
        /// </summary>
        internal const string Key = "allfather_thunder";

        internal override string Name
        {
            get { return Key; }
        }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            AllfatherThunder rule = new AllfatherThunder();
            // Chain is read as an integer bounded 2 to 8; the upper bound equals the length of the
            // stab buffer in OdinsGungnirCombos, which holds at most 8 timestamps.
            rule.Chain = Int(p, "chain", rule.Chain, 2, 8);
            rule.Window = Num(p, "window", rule.Window, 0.5f, 6f);
            rule.Strikes = Int(p, "strikes", rule.Strikes, 1, 6);
            rule.Gap = Num(p, "gap", rule.Gap, 1f, 10f);
            rule.Radius = Num(p, "radius", rule.Radius, 1f, 8f);
            rule.Share = Num(p, "share", rule.Share, 0f, 3f);
            rule.Push = Num(p, "push", rule.Push, 0f, 300f);
            rule.Cooldown = Num(p, "cooldown", rule.Cooldown, 0f, 60f);
            rule.Look = LegendDefinitions.Str(p, "look", rule.Look);
            rule.Sound = LegendDefinitions.Str(p, "sound", rule.Sound);
            rule.Tint = Tone(p, "tint", rule.Tint);
            return rule;
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            // A state of any other type, or null, yields an empty description rather than an
            // exception.
            AllfatherThunder rule = state as AllfatherThunder;
            return rule == null ? "" : rule.Describe(item);
        }
    }

    internal sealed class SleipnirChargeClass : PackClass
    {
        internal const string Key = "sleipnir_charge";

        internal override string Name
        {
            get { return Key; }
        }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            SleipnirCharge rule = new SleipnirCharge();
            // Reach and Time together set the dash speed in Charge: reach divided by Time, so the
            // defaults 6 and 0.3 give 20 m per second.
            rule.Reach = Num(p, "reach", rule.Reach, 1f, 15f);
            rule.Time = Num(p, "time", rule.Time, 0.1f, 1f);
            rule.Lane = Num(p, "lane", rule.Lane, 0.3f, 4f);
            rule.Share = Num(p, "share", rule.Share, 0f, 3f);
            rule.Push = Num(p, "push", rule.Push, 0f, 300f);
            rule.Cooldown = Num(p, "cooldown", rule.Cooldown, 0f, 60f);
            rule.Look = LegendDefinitions.Str(p, "look", rule.Look);
            rule.Sound = LegendDefinitions.Str(p, "sound", rule.Sound);
            rule.Tint = Tone(p, "tint", rule.Tint);
            return rule;
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            SleipnirCharge rule = state as SleipnirCharge;
            return rule == null ? "" : rule.Describe(item);
        }
    }

    internal sealed class HuginsStormClass : PackClass
    {
        internal const string Key = "hugins_storm";

        internal override string Name
        {
            get { return Key; }
        }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            HuginsStorm rule = new HuginsStorm();
            // Spears is the count Storm hands back to its caller; Angle is read back through
            // StormAngle.
            rule.Spears = Int(p, "spears", rule.Spears, 2, 5);
            rule.Angle = Num(p, "angle", rule.Angle, 2f, 40f);
            rule.Cooldown = Num(p, "cooldown", rule.Cooldown, 0f, 60f);
            rule.Look = LegendDefinitions.Str(p, "look", rule.Look);
            rule.Sound = LegendDefinitions.Str(p, "sound", rule.Sound);
            rule.Tint = Tone(p, "tint", rule.Tint);
            return rule;
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            HuginsStorm rule = state as HuginsStorm;
            return rule == null ? "" : rule.Describe();
        }
    }

    /// <summary>
    /// Tuning for the thunder combo: Chain distinct stabs landing within Window seconds call down
    /// Strikes bolts along the facing line, each hitting foes within Radius of its point.
    /// </summary>
    internal sealed class AllfatherThunder
    {
        internal int Chain = 3;

        internal float Window = 2f;

        internal int Strikes = 3;

        /// <summary>
        /// Distance in metres to the first strike and between strikes; with 4 and 3 strikes the
        /// bolts land 4, 8 and 12 m ahead of the start point.
        /// </summary>
        internal float Gap = 4f;

        internal float Radius = 3f;

        /// <summary>
        /// Fraction passed to OdinsTwinBlades.Roll for each bolt's lightning damage; player targets
        /// take half of the result.
        /// </summary>
        internal float Share = 0.45f;

        internal float Push = 80f;

        /// <summary>
        /// Seconds after a thunder fires before another can; a completed chain during this time
        /// does not clear the stab count.
        /// </summary>
        internal float Cooldown = 4f;

        internal string Look = "fx_Lightning";

        internal string Sound = "sfx_lightning_hit";

        internal UnityEngine.Color Tint = new UnityEngine.Color(1f, 0.80f, 0.32f, 1f);

        internal string Describe(ItemDrop.ItemData item)
        {
            // Damage shown is Might times Share rounded, so a might of 100 shows 45; Window uses
            // format 0.#, so 2 prints as 2 and 1.5 as 1.5.
            return Loc.T("legend_power_odins_gungnir_thunder", Chain.ToString(CultureInfo.InvariantCulture), Window.ToString("0.#", CultureInfo.InvariantCulture), Strikes.ToString(CultureInfo.InvariantCulture), UnityEngine.Mathf.RoundToInt(OdinsTwinBlades.Might(item) * Share).ToString(CultureInfo.InvariantCulture));
        }
    }

    internal sealed class SleipnirCharge
    {
        internal float Reach = 6f;

        internal float Time = 0.3f;

        /// <summary>
        /// Charge hits within Lane plus 0.8 of the player's current position, so the default
        /// reaches 2 m.
        /// </summary>
        internal float Lane = 1.2f;

        internal float Share = 0.6f;

        internal float Push = 60f;

        internal float Cooldown = 6f;

        internal string Look = "fx_chainlightning_spread";

        internal string Sound = "sfx_lightning_hit";

        internal UnityEngine.Color Tint = new UnityEngine.Color(1f, 0.80f, 0.32f, 1f);

        internal string Describe(ItemDrop.ItemData item)
        {
            return Loc.T("legend_power_odins_gungnir_charge", UnityEngine.Mathf.RoundToInt(Reach).ToString(CultureInfo.InvariantCulture), UnityEngine.Mathf.RoundToInt(OdinsTwinBlades.Might(item) * Share).ToString(CultureInfo.InvariantCulture), UnityEngine.Mathf.RoundToInt(Cooldown).ToString(CultureInfo.InvariantCulture));
        }
    }

    internal sealed class HuginsStorm
    {
        internal int Spears = 3;

        /// <summary>
        /// Matches the fallback 14 that StormAngle returns when no rule is present.
        /// </summary>
        internal float Angle = 14f;

        internal float Cooldown = 5f;

        internal string Look = "vfx_crow_death";

        internal string Sound = "sfx_crow_death";

        internal UnityEngine.Color Tint = new UnityEngine.Color(1f, 0.80f, 0.32f, 1f);

        internal string Describe()
        {
            return Loc.T("legend_power_odins_gungnir_storm", Spears.ToString(CultureInfo.InvariantCulture), UnityEngine.Mathf.RoundToInt(Cooldown).ToString(CultureInfo.InvariantCulture));
        }
    }
}
