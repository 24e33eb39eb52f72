/*
 * Defines a family of legend powers, each of which builds an EchoRule preset, lets a legend's
 * parameter dictionary adjust its tunable fields, and returns the rule as per-legend state.
 * EchoClass.Attach turns away armour and slotted legends: it records a message in problems and
 * returns null. Otherwise it calls the subclass's Make, stamps the power name into Key and clamps
 * every numeric value into a fixed range. The returned object later comes back as state to Forge,
 * Describe and Forget, which cast it to EchoRule and fall back to an empty result or no action
 * when the cast fails. The sealed subclasses differ only in their Key and the field values Make
 * fills in.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Shared base for every echo power. It holds no fields of its own, so all per-legend data
    /// lives in the EchoRule that Attach returns and the framework passes back as state.
    /// </summary>
    abstract class EchoClass : LegendPowerClass
    {
        /// <summary>
        /// Each subclass returns a new EchoRule from an object initializer, so every Attach call
        /// mutates its own instance rather than a shared preset.
        /// </summary>
        protected abstract EchoRule Make();

        /// <summary>
        /// Validates the legend, then builds and tunes a rule. The two guards run before Make, so a
        /// rejected legend never creates a rule. Each rejection appends exactly one message naming
        /// the legend id and the power, and returns null as the state.
        /// </summary>
        internal override object Attach(Legend legend, Dictionary<string, object> p,
                                        List<string> problems)
        {
            // Worn legends are refused first, so a legend that is both worn and slotted gets only
            // the armour message.
            if (legend.Worn)
            {
                problems.Add("legend " + legend.Id + " " + Name +
                             " is a weapon power, so it is left off armour");
                return null;
            }
            // Any positive Slot is refused. Zero and negative slots pass through to the build
            // below.
            if (legend.Slot > 0)
            {
                problems.Add("legend " + legend.Id + " " + Name +
                             " makes a new prefab, so it works only on a shipped legendary, not in a slot");
                return null;
            }

            // Make must come first: the preset values on r are passed as the third argument of
            // each lookup below, so the preset supplies the value used for each key.
            EchoRule r = Make();
            // Key is set from Name rather than left to Make, so the rule always carries the power
            // name that the problem messages also use.
            r.Key = Name;
            // Every lookup result is clamped whether it came from p or from the preset. For
            // example, an "every" of 0 becomes 1 and a "gap" of 25 becomes 20; Gap can never drop
            // below half a unit.
            r.Every = Mathf.Clamp(LegendDefinitions.Int(p, "every", r.Every), 1, 20);
            r.Gap = Mathf.Clamp(LegendDefinitions.Num(p, "gap", r.Gap), 0.5f, 20f);
            // Share and GrownShare use the same 0 to 6 range, and each is read from its own key.
            // Setting "share" alone leaves GrownShare at the preset value.
            r.Share = Mathf.Clamp(LegendDefinitions.Num(p, "share", r.Share), 0f, 6f);
            r.GrownShare = Mathf.Clamp(LegendDefinitions.Num(p, "grown_share", r.GrownShare), 0f, 6f);
            // Count and GrownCount are kept between 1 and 16 inclusive. A requested count of 0 or
            // a negative count still yields one, and 40 yields 16.
            r.Count = Mathf.Clamp(LegendDefinitions.Int(p, "count", r.Count), 1, 16);
            r.GrownCount = Mathf.Clamp(LegendDefinitions.Int(p, "grown_count", r.GrownCount), 1, 16);
            r.Radius = Mathf.Clamp(LegendDefinitions.Num(p, "radius", r.Radius), 0f, 30f);
            r.GrownRadius = Mathf.Clamp(LegendDefinitions.Num(p, "grown_radius", r.GrownRadius), 0f, 30f);
            // Range has a floor of 2 and Speed a floor of 5. A preset that never sets them, such
            // as the fafnisfall one, still ends up with at least these values after this step.
            r.Range = Mathf.Clamp(LegendDefinitions.Num(p, "range", r.Range), 2f, 60f);
            r.Speed = Mathf.Clamp(LegendDefinitions.Num(p, "speed", r.Speed), 5f, 120f);
            r.Angle = Mathf.Clamp(LegendDefinitions.Num(p, "angle", r.Angle), 0f, 180f);
            r.Push = Mathf.Clamp(LegendDefinitions.Num(p, "push", r.Push), 0f, 400f);
            r.Stagger = Mathf.Clamp(LegendDefinitions.Num(p, "stagger", r.Stagger), 0f, 20f);
            // A cooldown of 0 is allowed here, and the fafnisfall preset uses it for both cooldown
            // fields.
            r.Cooldown = Mathf.Clamp(LegendDefinitions.Num(p, "cooldown", r.Cooldown), 0f, 60f);
            r.GrownCooldown = Mathf.Clamp(LegendDefinitions.Num(p, "grown_cooldown", r.GrownCooldown), 0f, 60f);
            // Delay is capped at 3, the tightest upper bound among the timing values read here.
            r.Delay = Mathf.Clamp(LegendDefinitions.Num(p, "delay", r.Delay), 0f, 3f);
            r.Scale = Mathf.Clamp(LegendDefinitions.Num(p, "scale", r.Scale), 0.2f, 4f);
            r.Mark = Mathf.Clamp(LegendDefinitions.Num(p, "mark", r.Mark), 0f, 30f);
            r.MarkShare = Mathf.Clamp(LegendDefinitions.Num(p, "mark_share", r.MarkShare), 0f, 4f);
            // The six string fields are copied without any check or clamping, so whatever the
            // lookup returns for these keys is stored as is.
            r.Source = LegendDefinitions.Str(p, "source", r.Source);
            r.Look = LegendDefinitions.Str(p, "look", r.Look);
            r.Ring = LegendDefinitions.Str(p, "ring", r.Ring);
            r.Hit = LegendDefinitions.Str(p, "hit", r.Hit);
            r.Sound = LegendDefinitions.Str(p, "sound", r.Sound);
            r.Element = LegendDefinitions.Str(p, "element", r.Element);
            // Fields such as Line, Kind, Trigger, Body, Rider, Glow, Hue, Hold, Whole, NeedsFoe,
            // Mightiest, AlsoSecondary and Fall are never read from p. They keep the values Make
            // gave them and cannot be tuned per legend.
            return r;
        }

        /// <summary>
        /// Delegates to the rule's own Forge with the legend. The prefab and shared item data are
        /// not passed on.
        /// </summary>
        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared,
                                       Legend legend, object state)
        {
            // The as-cast yields null when Attach rejected the legend (state is null) or when
            // state is some other type. In both cases nothing is forged and an empty string is
            // returned.
            EchoRule r = state as EchoRule;
            return r == null ? "" : r.Forge(legend);
        }

        /// <summary>
        /// Same null-safe cast as Forge. The item is forwarded so the rule can build its text from
        /// it, and a missing or foreign state gives an empty description.
        /// </summary>
        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            EchoRule r = state as EchoRule;
            return r == null ? "" : r.Describe(item, legend);
        }

        /// <summary>
        /// Clears the two pieces of runtime state the rule accumulates. It leaves the tuned values
        /// from Attach intact, so the same rule object can be reused afterwards.
        /// </summary>
        internal override void Forget(Legend legend, object state)
        {
            EchoRule r = state as EchoRule;
            if (r == null) return;
            // Counted goes back to zero and ReadyAt back to time zero, so any progress in Counted
            // and any pending ReadyAt value are discarded.
            r.Counted = 0;
            r.ReadyAt = 0f;
        }
    }

    /// <summary>
    /// Each subclass follows the same pattern: Key is the constant power name, Name returns it, and
    /// Make supplies the preset. Only Make's values distinguish one power from another.
    /// </summary>
    sealed class GarmsginClass : EchoClass
    {
        /// <summary>
        /// Key is internal and constant, so other code can refer to this power's name without an
        /// instance. It is the same string Attach writes into the rule's Key.
        /// </summary>
        internal const string Key = "garmsgin";
        internal override string Name { get { return Key; } }
        /// <summary>
        /// A fan fired on the nth hit: Count 5 grows to 9 and Share 0.3 to 0.55, all inside
        /// Attach's clamps, so a legend without overrides keeps these numbers.
        /// </summary>
        protected override EchoRule Make()
        {
            return new EchoRule
            {
                Line = "legend_power_echo_garmsgin", Kind = "fan", Trigger = "nth_hit", Every = 4,
                Gap = 3f, Share = 0.3f, GrownShare = 0.55f, Count = 5, GrownCount = 9,
                Angle = 80f, Radius = 1.5f, GrownRadius = 2.5f, Range = 22f, Speed = 38f,
                Push = 25f, Stagger = 1.5f, Cooldown = 1.5f, GrownCooldown = 0.8f, Scale = 1.2f,
                Element = "spirit", Body = "slash", Rider = 0.35f,
                Source = "projectile_splitner_blood", Look = "vfx_BloodHit",
                Sound = "sfx_staffspiritcaller_cast"
            };
        }
    }

    sealed class HelsjonClass : EchoClass
    {
        internal const string Key = "helsjon";
        internal override string Name { get { return Key; } }
        /// <summary>
        /// Helsjon is one of four presets here that set Mark and MarkShare (8 and 0.45, within the
        /// 0 to 30 and 0 to 4 ranges). It sets no Count, Radius or Speed, so those come from
        /// EchoRule's own defaults and are then clamped.
        /// </summary>
        protected override EchoRule Make()
        {
            return new EchoRule
            {
                Line = "legend_power_echo_helsjon", Kind = "cone", Trigger = "secondary",
                Delay = 0.25f, Share = 0.5f, GrownShare = 0.9f, Range = 9f, Angle = 30f,
                Push = 40f, Stagger = 2.5f, Cooldown = 2.5f, GrownCooldown = 1.5f,
                Mark = 8f, MarkShare = 0.45f, Element = "spirit", Body = "pierce", Rider = 0.35f,
                Look = "vfx_BloodDeath", Hit = "fx_TickBloodHit", Sound = "sfx_dverger_ball_start"
            };
        }
    }

    sealed class ManaandiClass : EchoClass
    {
        internal const string Key = "manaandi";
        internal override string Name { get { return Key; } }
        /// <summary>
        /// This cone preset names a Sound but no Source, Look, Ring or Hit, so those strings keep
        /// EchoRule's defaults unless the legend supplies them.
        /// </summary>
        protected override EchoRule Make()
        {
            return new EchoRule
            {
                Line = "legend_power_echo_manaandi", Kind = "cone", Trigger = "nth_hit", Every = 5,
                Gap = 3f, Share = 0.45f, GrownShare = 0.8f, Range = 8f, Angle = 35f, Push = 20f,
                Stagger = 1.5f, Cooldown = 2f, GrownCooldown = 1f,
                Element = "spirit", Body = "pierce", Rider = 0.35f,
                Sound = "sfx_fader_firebreath_in"
            };
        }
    }

    sealed class JardarhnefiClass : EchoClass
    {
        internal const string Key = "jardarhnefi";
        internal override string Name { get { return Key; } }
        /// <summary>
        /// Whole is set only here and in no other preset. Cooldown and GrownCooldown are both 2.5,
        /// so that value is the same either way. Share 1.2 and GrownShare 2 are among the highest
        /// shares in this file, still well under the cap of 6.
        /// </summary>
        protected override EchoRule Make()
        {
            return new EchoRule
            {
                Line = "legend_power_echo_jardarhnefi", Kind = "lob", Trigger = "secondary",
                Whole = true, Delay = 0.35f, Count = 1, GrownCount = 2, Angle = 12f,
                Share = 1.2f, GrownShare = 2f, Radius = 3.5f, GrownRadius = 5.5f, Range = 30f,
                Speed = 34f, Push = 120f, Stagger = 4f, Cooldown = 2.5f, GrownCooldown = 2.5f,
                Scale = 1.3f, Glow = 0.8f, Body = "blunt", Rider = 0.4f,
                Source = "troll_throw_projectile", Look = "vfx_stonegolem_attack_hit",
                Sound = "sfx_gdking_rock_destroyed"
            };
        }
    }

    sealed class FafnisfallClass : EchoClass
    {
        internal const string Key = "fafnisfall";
        internal override string Name { get { return Key; } }
        /// <summary>
        /// Both cooldowns are 0, the lowest value Attach allows. This preset sets no Range, Speed,
        /// Count or Every, so Attach supplies the clamped EchoRule defaults for those.
        /// </summary>
        protected override EchoRule Make()
        {
            return new EchoRule
            {
                Line = "legend_power_echo_fafnisfall", Kind = "leap", Trigger = "fafnir",
                Radius = 6f, GrownRadius = 10f, Share = 1f, GrownShare = 1.8f, Push = 120f,
                Stagger = 3f, Cooldown = 0f, GrownCooldown = 0f,
                Look = "fx_redlightning_burst", Ring = "vfx_BloodHit",
                Sound = "sfx_dragon_alerted"
            };
        }
    }

    sealed class EldbrotClass : EchoClass
    {
        internal const string Key = "eldbrot";
        internal override string Name { get { return Key; } }
        /// <summary>
        /// Uses the "nth_block" trigger with Every 3. It is the only preset here with a Gap of 6
        /// paired with that trigger, and it sets no Body or Rider.
        /// </summary>
        protected override EchoRule Make()
        {
            return new EchoRule
            {
                Line = "legend_power_echo_eldbrot", Kind = "fan", Trigger = "nth_block", Every = 3,
                Gap = 6f, Count = 3, GrownCount = 7, Angle = 50f, Share = 0.25f, GrownShare = 0.45f,
                Radius = 1.5f, GrownRadius = 2.5f, Range = 24f, Speed = 34f, Push = 25f,
                Stagger = 1.5f, Cooldown = 1f, GrownCooldown = 0.5f, Element = "fire",
                Source = "projectile_splitner_nature", Look = "fx_Cinder_hit", Sound = "sfx_rock_destroyed"
            };
        }
    }

    sealed class LeiftrskrefClass : EchoClass
    {
        internal const string Key = "leiftrskref";
        internal override string Name { get { return Key; } }
        /// <summary>
        /// NeedsFoe is true here, as in the other burst presets. Radius 6 grows to 11, both under
        /// the 30 cap.
        /// </summary>
        protected override EchoRule Make()
        {
            return new EchoRule
            {
                Line = "legend_power_echo_leiftrskref", Kind = "burst", Trigger = "dodge",
                Delay = 0.4f, NeedsFoe = true, Radius = 6f, GrownRadius = 11f, Share = 0.5f,
                GrownShare = 1f, Push = 60f, Stagger = 3f, Cooldown = 4f, GrownCooldown = 2f,
                Look = "fx_redlightning_burst", Ring = "fx_lightningweapon_hit",
                Sound = "sfx_weapons_lightning_impact"
            };
        }
    }

    sealed class ThrumuskjalftiClass : EchoClass
    {
        internal const string Key = "thrumuskjalfti";
        internal override string Name { get { return Key; } }
        /// <summary>
        /// AlsoSecondary and Fall are set only in this preset. Like every field outside Attach's
        /// list, neither can be changed by the legend's parameters.
        /// </summary>
        protected override EchoRule Make()
        {
            return new EchoRule
            {
                Line = "legend_power_echo_thrumuskjalfti", Kind = "burst", Trigger = "landing",
                AlsoSecondary = true, NeedsFoe = true, Fall = 0.5f, Delay = 0.35f, Radius = 9f,
                GrownRadius = 14f, Share = 0.55f, GrownShare = 1f, Push = 80f, Stagger = 3f,
                Cooldown = 7f, GrownCooldown = 4f,
                Look = "fx_eikthyr_stomp", Ring = "fx_lightningweapon_hit",
                Sound = "sfx_gdking_stomp"
            };
        }
    }

    sealed class GlodaraugaClass : EchoClass
    {
        internal const string Key = "glodarauga";
        internal override string Name { get { return Key; } }
        /// <summary>
        /// Scale 2.2 is above most presets but inside the 0.2 to 4 range. Count 1 grows to 3 with
        /// an Angle of 14.
        /// </summary>
        protected override EchoRule Make()
        {
            return new EchoRule
            {
                Line = "legend_power_echo_glodarauga", Kind = "lob", Trigger = "nth_hit", Every = 4,
                Gap = 3f, Count = 1, GrownCount = 3, Angle = 14f, Share = 0.6f, GrownShare = 1.1f,
                Radius = 3f, GrownRadius = 5f, Range = 30f, Speed = 30f, Push = 40f, Stagger = 2f,
                Cooldown = 1.5f, GrownCooldown = 1f, Scale = 2.2f, Element = "fire",
                Source = "Imp_fireball_projectile", Look = "vfx_FlameBall_launch",
                Sound = "sfx_imp_fireball_launch"
            };
        }
    }

    sealed class FeigdareldrClass : EchoClass
    {
        internal const string Key = "feigdareldr";
        internal override string Name { get { return Key; } }
        /// <summary>
        /// Mightiest is set only here. The spot kind uses Range 14 together with Radius 4.5 growing
        /// to 7.
        /// </summary>
        protected override EchoRule Make()
        {
            return new EchoRule
            {
                Line = "legend_power_echo_feigdareldr", Kind = "spot", Trigger = "nth_hit", Every = 4,
                Gap = 3f, Delay = 0.1f, Mightiest = true, Range = 14f, Radius = 4.5f, GrownRadius = 7f,
                Share = 0.6f, GrownShare = 1.1f, Push = 70f, Stagger = 3f, Cooldown = 4f,
                GrownCooldown = 2.5f, Glow = 1.5f, Element = "fire", Body = "slash", Rider = 0.4f,
                Look = "fx_lavabomb_explosion", Ring = "fx_Cinder_hit", Hit = "fx_fader_meteorsmash",
                Sound = "sfx_fader_fissure_fire"
            };
        }
    }

    sealed class LaevahringrClass : EchoClass
    {
        internal const string Key = "laevahringr";
        internal override string Name { get { return Key; } }
        /// <summary>
        /// Ring kind with Count 6 growing to 9. Delay 0.1 is applied through the same 0 to 3 clamp
        /// as in the other presets.
        /// </summary>
        protected override EchoRule Make()
        {
            return new EchoRule
            {
                Line = "legend_power_echo_laevahringr", Kind = "ring", Trigger = "nth_hit", Every = 4,
                Gap = 3f, Delay = 0.1f, Count = 6, GrownCount = 9, Share = 0.25f, GrownShare = 0.45f,
                Radius = 1.5f, GrownRadius = 2.5f, Range = 18f, Speed = 34f, Push = 20f,
                Stagger = 1.5f, Cooldown = 3f, GrownCooldown = 2f, Scale = 1.2f,
                Element = "spirit", Body = "pierce", Rider = 0.3f,
                Source = "projectile_splitner", Look = "fx_DvergerMage_Support_hit",
                Sound = "sfx_spear_throw"
            };
        }
    }

    sealed class ReidarthrumaClass : EchoClass
    {
        internal const string Key = "reidarthruma";
        internal override string Name { get { return Key; } }
        /// <summary>
        /// Uses the "girded" trigger, which no other preset uses. Its Cooldown of 8 is the longest
        /// base cooldown in this file, with 5 once grown.
        /// </summary>
        protected override EchoRule Make()
        {
            return new EchoRule
            {
                Line = "legend_power_echo_reidarthruma", Kind = "burst", Trigger = "girded",
                NeedsFoe = true, Radius = 10f, GrownRadius = 15f, Share = 0.6f, GrownShare = 1.1f,
                Push = 100f, Stagger = 3f, Cooldown = 8f, GrownCooldown = 5f, Glow = 1.6f,
                Element = "lightning", Body = "blunt", Rider = 0.5f,
                Look = "fx_chainlightning_spread", Ring = "fx_chainlightning_hit",
                Sound = "sfx_staffthunderblood_thunder"
            };
        }
    }

    sealed class HornblastrClass : EchoClass
    {
        internal const string Key = "hornblastr";
        internal override string Name { get { return Key; } }
        /// <summary>
        /// A cone preset with a Rider of 0.6, the highest Rider value in this file. Like the other
        /// cones, it gives no Source.
        /// </summary>
        protected override EchoRule Make()
        {
            return new EchoRule
            {
                Line = "legend_power_echo_hornblastr", Kind = "cone", Trigger = "secondary",
                Delay = 0.3f, Share = 0.55f, GrownShare = 1f, Range = 10f, Angle = 32f,
                Push = 50f, Stagger = 2f, Cooldown = 3f, GrownCooldown = 2f,
                Element = "fire", Body = "pierce", Rider = 0.6f,
                Sound = "sfx_fader_firebreath_out"
            };
        }
    }

    sealed class LaudrbylgjaClass : EchoClass
    {
        internal const string Key = "laudrbylgja";
        internal override string Name { get { return Key; } }
        /// <summary>
        /// Hue is set only here, as a fixed Color. It is not one of the keys Attach reads, so a
        /// legend cannot recolour this power through its parameters.
        /// </summary>
        protected override EchoRule Make()
        {
            return new EchoRule
            {
                Line = "legend_power_echo_laudrbylgja", Kind = "fissure", Trigger = "nth_hit", Every = 5,
                Gap = 3f, Delay = 0.1f, Range = 10f, Radius = 2.5f, GrownRadius = 3.5f,
                Share = 0.45f, GrownShare = 0.85f, Push = 60f, Stagger = 2.5f,
                Cooldown = 4f, GrownCooldown = 2.5f, Glow = 1f, Hue = new Color(0.86f, 0.92f, 1f, 1f),
                Element = "frost", Body = "blunt", Rider = 0.4f, Look = "fx_WaterImpact_Big",
                Ring = "vfx_MeadSplash", Sound = "sfx_ship_waterimpact"
            };
        }
    }

    sealed class LogahaussClass : EchoClass
    {
        internal const string Key = "logahauss";
        internal override string Name { get { return Key; } }
        /// <summary>
        /// Count and GrownCount are both 1, so this lob fires a single projectile either way unless
        /// the legend sets "count" or "grown_count".
        /// </summary>
        protected override EchoRule Make()
        {
            return new EchoRule
            {
                Line = "legend_power_echo_logahauss", Kind = "lob", Trigger = "secondary", Delay = 0.4f,
                Count = 1, GrownCount = 1, Share = 0.9f, GrownShare = 1.6f, Radius = 4f,
                GrownRadius = 6.5f, Range = 24f, Speed = 26f, Push = 80f, Stagger = 3f,
                Cooldown = 3f, GrownCooldown = 2f, Scale = 1.8f, Glow = 1.5f, Element = "fire",
                Body = "blunt", Rider = 0.5f, Source = "staff_fireball_projectile",
                Look = "vfx_FlameBall_launch", Sound = "sfx_bomb_throw"
            };
        }
    }

    sealed class KappasoknClass : EchoClass
    {
        internal const string Key = "kappasokn";
        internal override string Name { get { return Key; } }
        /// <summary>
        /// Every 5 on the nth hit, with Delay 0.15. Sound is the only asset string it sets.
        /// </summary>
        protected override EchoRule Make()
        {
            return new EchoRule
            {
                Line = "legend_power_echo_kappasokn", Kind = "cone", Trigger = "nth_hit", Every = 5,
                Gap = 3f, Delay = 0.15f, Share = 0.55f, GrownShare = 1f, Range = 9f, Angle = 35f,
                Push = 60f, Stagger = 2.5f, Cooldown = 4f, GrownCooldown = 2.5f,
                Element = "lightning", Body = "slash", Rider = 0.35f, Sound = "sfx_ghost_attack"
            };
        }
    }

    sealed class HnikarsskurClass : EchoClass
    {
        internal const string Key = "hnikarsskur";
        internal override string Name { get { return Key; } }
        /// <summary>
        /// Every 1 with Gap 15 on the "stack" trigger. Its Range of 7 is short for a preset that
        /// also sets a Source projectile and a Speed of 45.
        /// </summary>
        protected override EchoRule Make()
        {
            return new EchoRule
            {
                Line = "legend_power_echo_hnikarsskur", Kind = "sky", Trigger = "stack", Every = 1,
                Gap = 15f, Delay = 0.2f, Count = 4, GrownCount = 8, Share = 0.35f, GrownShare = 0.6f,
                Radius = 2.5f, GrownRadius = 3.5f, Range = 7f, Speed = 45f, Push = 30f, Stagger = 2f,
                Cooldown = 6f, GrownCooldown = 4f, Scale = 1.4f, Element = "lightning",
                Body = "pierce", Rider = 0.5f, Source = "staff_lightning_projectile",
                Look = "fx_chainlightning_spread", Sound = "sfx_thunder"
            };
        }
    }

    sealed class MistildrifaClass : EchoClass
    {
        internal const string Key = "mistildrifa";
        internal override string Name { get { return Key; } }
        /// <summary>
        /// Stack-triggered fan with Every 5 and Gap 8. Count 4 grows to 8 and Speed 44 is within
        /// the 5 to 120 clamp.
        /// </summary>
        protected override EchoRule Make()
        {
            return new EchoRule
            {
                Line = "legend_power_echo_mistildrifa", Kind = "fan", Trigger = "stack", Every = 5,
                Gap = 8f, Delay = 0.1f, Count = 4, GrownCount = 8, Angle = 50f, Share = 0.25f,
                GrownShare = 0.45f, Radius = 1.5f, GrownRadius = 2.5f, Range = 24f, Speed = 44f,
                Push = 15f, Stagger = 1f, Cooldown = 3f, GrownCooldown = 2f, Scale = 1.3f,
                Element = "poison", Body = "pierce", Rider = 0.4f,
                Source = "bow_projectile_needle", Look = "fx_vines_hit", Sound = "sfx_weapons_nature_root"
            };
        }
    }

    sealed class DraugagnyrClass : EchoClass
    {
        internal const string Key = "draugagnyr";
        internal override string Name { get { return Key; } }
        /// <summary>
        /// Body is "frost" while Element is "spirit". Both are plain strings copied into the rule;
        /// only Element can be replaced by the "element" parameter.
        /// </summary>
        protected override EchoRule Make()
        {
            return new EchoRule
            {
                Line = "legend_power_echo_draugagnyr", Kind = "burst", Trigger = "stack", Every = 2,
                Gap = 15f, Delay = 0.2f, NeedsFoe = true, Radius = 8f, GrownRadius = 13f,
                Share = 0.6f, GrownShare = 1.1f, Push = 90f, Stagger = 3f, Cooldown = 6f,
                GrownCooldown = 4f, Element = "spirit", Body = "frost", Rider = 0.3f,
                Look = "vfx_DraugrSpawn", Ring = "vfx_bonepile_destroyed", Sound = "sfx_draugr_alerted"
            };
        }
    }

    sealed class BenbrestrClass : EchoClass
    {
        internal const string Key = "benbrestr";
        internal override string Name { get { return Key; } }
        /// <summary>
        /// Every 1 with Gap 10. Cooldown 2 drops to 1 once grown, with Radius 5 growing to 8.
        /// </summary>
        protected override EchoRule Make()
        {
            return new EchoRule
            {
                Line = "legend_power_echo_benbrestr", Kind = "spot", Trigger = "stack", Every = 1,
                Gap = 10f, Delay = 0.15f, Range = 20f, Radius = 5f, GrownRadius = 8f, Share = 0.7f,
                GrownShare = 1.3f, Push = 80f, Stagger = 3.5f, Cooldown = 2f, GrownCooldown = 1f,
                Glow = 1.3f, Element = "fire", Body = "slash", Rider = 0.3f,
                Look = "vfx_BloodDeath", Ring = "vfx_BloodHit", Hit = "fx_TickBloodHit",
                Sound = "sfx_weapons_blood_impact"
            };
        }
    }

    sealed class BlodregnClass : EchoClass
    {
        internal const string Key = "blodregn";
        internal override string Name { get { return Key; } }
        /// <summary>
        /// Gap 2.5 is the shortest Gap in this file. Count 5 grows to 10, and Range 8 stays above
        /// Attach's floor of 2.
        /// </summary>
        protected override EchoRule Make()
        {
            return new EchoRule
            {
                Line = "legend_power_echo_blodregn", Kind = "sky", Trigger = "stack", Every = 4,
                Gap = 2.5f, Delay = 0.2f, Count = 5, GrownCount = 10, Share = 0.25f,
                GrownShare = 0.45f, Radius = 2f, GrownRadius = 3f, Range = 8f, Speed = 40f, Push = 20f,
                Stagger = 1.5f, Cooldown = 6f, GrownCooldown = 4f, Scale = 1.2f, Glow = 1.3f,
                Element = "spirit", Body = "pierce", Rider = 0.3f,
                Source = "projectile_splitner_blood", Look = "vfx_BloodDeath", Ring = "vfx_BloodHit",
                Sound = "sfx_weapons_blood_enable"
            };
        }
    }

    sealed class HamarsgjaClass : EchoClass
    {
        internal const string Key = "hamarsgja";
        internal override string Name { get { return Key; } }
        /// <summary>
        /// A fissure preset on the "stack" trigger with Every 2. Radius 2.2 grows only to 3.
        /// </summary>
        protected override EchoRule Make()
        {
            return new EchoRule
            {
                Line = "legend_power_echo_hamarsgja", Kind = "fissure", Trigger = "stack", Every = 2,
                Gap = 10f, Delay = 0.25f, Range = 12f, Radius = 2.2f, GrownRadius = 3f,
                Share = 0.6f, GrownShare = 1.1f, Push = 80f, Stagger = 3f,
                Cooldown = 4f, GrownCooldown = 3f, Glow = 1.5f, Element = "lightning",
                Body = "blunt", Rider = 0.5f,
                Look = "vfx_stonegolem_attack_hit", Ring = "fx_lightningweapon_hit",
                Sound = "sfx_jotunwarrior_impact_ground"
            };
        }
    }

    sealed class HelvegrClass : EchoClass
    {
        internal const string Key = "helvegr";
        internal override string Name { get { return Key; } }
        /// <summary>
        /// A chain preset with Count 3 growing to 6 and Radius 7 to 10. It sets no Speed, so the
        /// clamped EchoRule default is used.
        /// </summary>
        protected override EchoRule Make()
        {
            return new EchoRule
            {
                Line = "legend_power_echo_helvegr", Kind = "chain", Trigger = "nth_hit",
                Every = 4, Gap = 3f, Delay = 0.1f, Count = 3, GrownCount = 6, Share = 0.45f,
                GrownShare = 0.8f, Radius = 7f, GrownRadius = 10f, Range = 14f, Push = 25f,
                Stagger = 2f, Cooldown = 3f, GrownCooldown = 1.8f, Glow = 1.5f,
                Element = "lightning", Body = "pierce", Rider = 0.5f,
                Look = "fx_chainlightning_spread", Hit = "fx_lightningstaffprojectile_hit",
                Sound = "sfx_weapons_lightning_chain"
            };
        }
    }

    sealed class TvisviprClass : EchoClass
    {
        internal const string Key = "tvisvipr";
        internal override string Name { get { return Key; } }
        /// <summary>
        /// Count and GrownCount are both 2, with Angle 24 between projectiles. Scale 1.6 and Glow
        /// 1.5 are also set.
        /// </summary>
        protected override EchoRule Make()
        {
            return new EchoRule
            {
                Line = "legend_power_echo_tvisvipr", Kind = "lob", Trigger = "nth_hit", Every = 5,
                Gap = 3f, Delay = 0.1f, Count = 2, GrownCount = 2, Angle = 24f, Share = 0.5f,
                GrownShare = 0.9f, Radius = 3f, GrownRadius = 4.5f, Range = 26f, Speed = 30f,
                Push = 40f, Stagger = 2f, Cooldown = 3f, GrownCooldown = 2f, Scale = 1.6f, Glow = 1.5f,
                Element = "frost", Body = "slash", Rider = 0.5f,
                Source = "staff_iceshard_projectile", Look = "fx_iceshard_launch",
                Sound = "sfx_stafffrostorbs_cast"
            };
        }
    }

    sealed class FjotrahridClass : EchoClass
    {
        internal const string Key = "fjotrahrid";
        internal override string Name { get { return Key; } }
        /// <summary>
        /// Hold is set only in this preset. Range 40 is the longest in this file, while Push 10 is
        /// the lowest.
        /// </summary>
        protected override EchoRule Make()
        {
            return new EchoRule
            {
                Line = "legend_power_echo_fjotrahrid", Kind = "chain", Trigger = "stack", Every = 1,
                Gap = 6f, Delay = 0.2f, Count = 3, GrownCount = 6, Share = 0.4f, GrownShare = 0.75f,
                Radius = 8f, GrownRadius = 12f, Range = 40f, Push = 10f, Stagger = 2f, Cooldown = 3f,
                GrownCooldown = 2f, Hold = 1.5f, Element = "poison", Body = "blunt", Rider = 0.4f,
                Hit = "vfx_BombBlob_explode_poison",
                Sound = "sfx_frozenking_chainflurry_chain"
            };
        }
    }

    sealed class NaudbondClass : EchoClass
    {
        internal const string Key = "naudbond";
        internal override string Name { get { return Key; } }
        /// <summary>
        /// Every 6 is the highest Every among the presets, still within Attach's 1 to 20 range.
        /// Count 6 grows to 10.
        /// </summary>
        protected override EchoRule Make()
        {
            return new EchoRule
            {
                Line = "legend_power_echo_naudbond", Kind = "ring", Trigger = "nth_hit", Every = 6,
                Gap = 3f, Delay = 0.1f, Count = 6, GrownCount = 10, Share = 0.25f,
                GrownShare = 0.4f, Radius = 1.5f, GrownRadius = 2.2f, Range = 16f, Speed = 30f,
                Push = 25f, Stagger = 1.5f, Cooldown = 3f, GrownCooldown = 2f, Scale = 1.2f,
                Element = "spirit", Body = "blunt", Rider = 0.3f,
                Source = "DvergerStaffIce_projectile", Look = "fx_frozenking_chain_ground_impact_1",
                Sound = "sfx_frozenking_chainflurry_fly"
            };
        }
    }
}
