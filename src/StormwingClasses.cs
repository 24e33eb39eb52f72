/*
 * Reads the Stormwing powers' tuning out of a legend's data dictionary. Each power class's Attach
 * builds its tuning object from keyed values with defaults, puts it into its own slot of the one
 * LegendShield kept on the legend, and also returns it as the power's state. The abstract base
 * creates that LegendShield on first use and supplies the shared readers for elements, stages,
 * colours and lists of names. The tuning types at the end hold the defaults and a few derived
 * values, such as damage taken from the item's might.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Extensions;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Base of every Stormwing power, so all of them write into the same LegendShield on the
    /// legend.
    /// </summary>
    internal abstract class StormwingClass : LegendPowerClass
    {
        protected static LegendShield ShieldOf(Legend legend)
        {
                // Made on the first call and reused afterwards, so the powers of one legend may
                // attach in any order and each fills only its own slot.
                if (legend.Shield == null)
                {
                    legend.Shield = new LegendShield();
                }

                return legend.Shield;
        }

        /// <summary>
        /// Drops the whole LegendShield, with every slot the other Stormwing powers filled, not
        /// only this power's.
        /// </summary>
        internal override void Forget(Legend legend, object state) => legend.Shield = null;

        /// <summary>
        /// One element out of JSON, with a fallback for the missing or the unknown.
        /// </summary>
        protected static HitData.DamageType Element(Dictionary<string, object> p, string key, HitData.DamageType fallback)
            => LegendDefinitions.Bite(LegendDefinitions.Str(p, key, ""), fallback);

        /// <summary>
        /// The stage a power is named for in the data, as a number, or the fallback for a missing or unknown one.
        /// </summary>
        protected static int Stage(Dictionary<string, object> p, int fallback)
        {
            // A missing key reads as an empty string, matches no case and so gets the fallback
            // too.
            switch (LegendDefinitions.Str(p, "stage", ""))
            {
                case "projectile": return 1;
                case "secondary": return 2;
                case "combo": return 3;
                case "area": return 4;
                case "special": return 5;
            }

            // Names are matched exactly, so "Area" with a capital letter is unknown and gets the
            // fallback.
            return fallback;
        }

        /// <summary>A colour from JSON as an [r,g,b] list, using the fallback for the missing or the wrong shape; a negative channel is left at zero.</summary>
        protected static Color Colour(Dictionary<string, object> p, string key, Color fallback)
        {
                // Anything that is not a list of objects, such as a single string, becomes null
                // and gets the fallback.
                List<object>     list = LegendDefinitions.Obj(p, key) as List<object>;
                if (list == null || list.Count < 3)
                {
                    return fallback;
                }
                // Only the lower end is bounded, so values above 1 pass through, and any element
                // past the third is ignored: [2, -1, 0.5] gives (2, 0, 0.5, 1).
                return new Color(
                    Mathf.Max(0f, LegendDefinitions.F(list[0])),
                    Mathf.Max(0f, LegendDefinitions.F(list[1])),
                    Mathf.Max(0f, LegendDefinitions.F(list[2])),
                    1f);
        }

        /// <summary>A list of strings from JSON, and the fallback for a missing or empty one.</summary>
        protected static string[] Names(Dictionary<string, object> p, string key, string[] fallback)
        {
                 // An empty list counts as missing, so data cannot clear a default list of names.
                 List<string> hits = LegendDefinitions.Strings(p, key);
                 return hits.Count > 0 ? hits.ToArray() : fallback;
        }
    }

    /// <summary>The storm bar, filled by blocks and parries.</summary>
    internal sealed class StormBarClass : StormwingClass
    {
        internal override string Name => "storm_bar";

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
                // Defaults of 8 full, 1 per block and 2 per parry: four parries, or eight blocks,
                // reach Full.
                var bar = new LegendStormBar(LegendDefinitions.Int(p, "full", 8), LegendDefinitions.Int(p, "per_block", 1),
                    LegendDefinitions.Int(p, "per_parry", 2));
                // The same bar object is both the shield's slot and the returned state.
                StormwingClass.ShieldOf(legend).Bar = bar;
                return bar;
        }
    }

    /// <summary>Feathers loosed on a parry, from the Fallen Valkyrie's feather projectile by default.</summary>
    internal sealed class ParryFeathersClass : StormwingClass
    {
        internal override string Name => "parry_feathers";

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
                // Share is read first, then the key "lightning", then 0.12; second_share likewise
                // falls back to "pierce" and then 0.06.
                var v = new LegendFeathers(LegendDefinitions.Str(p, "source", "fallenvalkyrie_feather_projectile"),
                    LegendDefinitions.Int(p, "count", 5), LegendDefinitions.Num(p, "spread", 30f),
                    LegendDefinitions.Num(p, "speed", 34f), LegendDefinitions.Num(p, "range", 36f),
                    LegendDefinitions.Num(p, "share", LegendDefinitions.Num(p, "lightning", 0.12f)),
                    LegendDefinitions.Num(p, "second_share", LegendDefinitions.Num(p, "pierce", 0.06f)),
                    LegendDefinitions.Num(p, "push", 20f));
                v.Element = Element(p, "element", v.Element);
                v.Second = Element(p, "second", v.Second);
                // Each colour falls back to the feathers' own default, so tint and core are set
                // apart.
                v.Skin = Colour(p, "tint", v.Skin);
                v.Core = Colour(p, "core", v.Core);
                v.Hits = StormwingClass.Names(p, "hits", v.Hits);
                StormwingClass.ShieldOf(legend).Feathers = v;
                return v;
        }
    }

    /// <summary>A beam of bolts, from the beam projectile by default.</summary>
    internal sealed class EyeBeamClass : StormwingClass
    {
        internal override string Name => "eye_beam";

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
                // Every value comes straight from the data or its default, without bounds.
                var v = new LegendEyeBeam(LegendDefinitions.Str(p, "source", "aspect_projectile_beam"),
                    LegendDefinitions.Int(p, "bolts", 20), LegendDefinitions.Num(p, "gap", 0.1f),
                    LegendDefinitions.Num(p, "speed", 40f), LegendDefinitions.Num(p, "spread", 1f),
                    LegendDefinitions.Num(p, "fire", 0.1f), LegendDefinitions.Num(p, "lightning", 0.1f),
                    LegendDefinitions.Num(p, "push", 10f), true);
                StormwingClass.ShieldOf(legend).Beam = v;
                return v;
        }
    }

    /// <summary>A thunderclap around the carrier, from the stomp effect by default.</summary>
    internal sealed class ThunderclapClass : StormwingClass
    {
        internal override string Name => "thunderclap";

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
                var v = new LegendThunderclap(LegendDefinitions.Str(p, "source", "fx_eikthyr_stomp"),
                    LegendDefinitions.Num(p, "share", 0.8f), LegendDefinitions.Num(p, "radius", 8f), LegendDefinitions.Num(p, "push", 160f));
                // The "scale" key sets Look, kept between 0.1 and 4.
                v.Look = Mathf.Clamp(LegendDefinitions.Num(p, "scale", v.Look), 0.1f, 4f);
                // Both burst values pass through the FxBurst helpers before they are stored.
                v.BurstBrightness = FxBurst.Brightness(LegendDefinitions.Num(p, "burst_brightness", v.BurstBrightness));
                v.BurstScale = FxBurst.Scale(LegendDefinitions.Num(p, "burst_scale", v.BurstScale));
                // Keeps the clap's own stage unless the data names one of the five known stages.
                v.Stage = StormwingClass.Stage(p, v.Stage);
                v.Element = Element(p, "element", v.Element);
                v.Hits = StormwingClass.Names(p, "hits", v.Hits);
                v.Skin = StormwingClass.Colour(p, "tint", v.Skin);
                // The core falls back to the tint just read, not to its own default, so a clap
                // given only a tint uses it for both; the tint must be read first.
                v.Core = StormwingClass.Colour(p, "core", v.Skin);
                StormwingClass.ShieldOf(legend).Clap = v;
                return v;
        }
    }

    /// <summary>A nova that pulses for a while, from aoe_nova by default.</summary>
    internal sealed class StormNovaClass : StormwingClass
    {
        internal override string Name => "storm_nova";

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
                // Defaults: a share of 0.25, a life of 7, a radius of 10 and an every of 1.
                var v = new LegendStormNova(LegendDefinitions.Str(p, "source", "aoe_nova"),
                    LegendDefinitions.Num(p, "share", 0.25f), LegendDefinitions.Num(p, "life", 7f),
                    LegendDefinitions.Num(p, "radius", 10f), LegendDefinitions.Num(p, "every", 1f));
                v.Element = Element(p, "element", v.Element);
                v.Skin = Colour(p, "tint", v.Skin);
                // As with the clap, a missing core takes the tint just read.
                v.Core = Colour(p, "core", v.Skin);
                StormwingClass.ShieldOf(legend).Nova = v;
                return v;
        }
    }

    /// <summary>The staff's shield ward, raised over the carrier and those around.</summary>
    internal sealed class PackAegisClass : StormwingClass
    {
        internal override string Name => "pack_aegis";

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
                // Reads the projectile source, the status name, the share, the per-skill value,
                // the cooldown and the life, with no bounds.
                var v = new LegendAegis(LegendDefinitions.Str(p, "source", "staff_shield_aoe"),
                    LegendDefinitions.Str(p, "status", "Staff_shield"), LegendDefinitions.Num(p, "share", 1.5f),
                    LegendDefinitions.Num(p, "per_skill", 2f), LegendDefinitions.Num(p, "cooldown", 30f),
                    LegendDefinitions.Num(p, "life", 20f));
                StormwingClass.ShieldOf(legend).Aegis = v;
                return v;
        }
    }

    /// <summary>A short rush forward that hits and staggers what lies in its lane.</summary>
    internal sealed class WingBeatClass : StormwingClass
    {
        internal override string Name => "wing_beat";

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
                var v = new LegendWingBeat();
                // Each value is kept within bounds: a share of 5 becomes 3, a distance of -2
                // becomes 0.
                v.Share = Mathf.Clamp(LegendDefinitions.Num(p, "share", v.Share), 0f, 3f);
                v.Distance = Mathf.Clamp(LegendDefinitions.Num(p, "distance", v.Distance), 0f, 12f);
                v.Lane = Mathf.Clamp(LegendDefinitions.Num(p, "lane", v.Lane), 0.5f, 8f);
                v.Push = Mathf.Clamp(LegendDefinitions.Num(p, "push", v.Push), 0f, 400f);
                v.Stagger = Mathf.Clamp(LegendDefinitions.Num(p, "stagger", v.Stagger), 0f, 10f);
                v.Stamina = Mathf.Clamp(LegendDefinitions.Num(p, "stamina", v.Stamina), 0f, 100f);
                // A cooldown of zero becomes 0.5, so the rush always waits between uses.
                v.Cooldown = Mathf.Clamp(LegendDefinitions.Num(p, "cooldown", v.Cooldown), 0.5f, 60f);
                v.Rush = Mathf.Clamp(LegendDefinitions.Num(p, "rush", v.Rush), 0.05f, 1f);
                v.Start = LegendDefinitions.Str(p, "start", v.Start);
                v.Sound = LegendDefinitions.Str(p, "sound", v.Sound);
                v.Land = LegendDefinitions.Str(p, "land", v.Land);
                v.Hit = LegendDefinitions.Str(p, "hit", v.Hit);
                v.Element = Element(p, "element", v.Element);
                StormwingClass.ShieldOf(legend).Wing = v;
                return v;
        }
    }

    /// <summary>A chain of lightning blasts, each link a spread of rays.</summary>
    internal sealed class RollingThunderClass : StormwingClass
    {
        internal override string Name => "rolling_thunder";

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
                var v = new LegendRollingThunder();
                // Always at least two links and at most twelve.
                v.Links = Mathf.Clamp(LegendDefinitions.Int(p, "links", v.Links), 2, 12);
                v.Gap = Mathf.Clamp(LegendDefinitions.Num(p, "gap", v.Gap), 0.5f, 10f);
                v.Range = Mathf.Clamp(LegendDefinitions.Num(p, "range", v.Range), 4f, 60f);
                v.Angle = Mathf.Clamp(LegendDefinitions.Num(p, "angle", v.Angle), 0f, 120f);
                // From one ray up to nine.
                v.Rays = Mathf.Clamp(LegendDefinitions.Int(p, "rays", v.Rays), 1, 9);
                v.Width = Mathf.Clamp(LegendDefinitions.Num(p, "width", v.Width), 0.5f, 6f);
                v.Share = Mathf.Clamp(LegendDefinitions.Num(p, "share", v.Share), 0f, 3f);
                v.Push = Mathf.Clamp(LegendDefinitions.Num(p, "push", v.Push), 0f, 400f);
                v.Speed = Mathf.Clamp(LegendDefinitions.Num(p, "speed", v.Speed), 5f, 120f);
                v.Sparks = Mathf.Clamp(LegendDefinitions.Int(p, "sparks", v.Sparks), 0, 10);
                v.Look = LegendDefinitions.Str(p, "look", v.Look);
                v.Sound = LegendDefinitions.Str(p, "sound", v.Sound);
                v.Spark = LegendDefinitions.Str(p, "spark", v.Spark);
                v.Element = Element(p, "element", v.Element);
                StormwingClass.ShieldOf(legend).Roll = v;
                return v;
        }
    }

    /// <summary>The Stormwing's powers taken together, kept on the legend.</summary>
    internal sealed class LegendShield
    {
        /// <summary>
        /// One slot per power; each stays null until that power attaches.
        /// </summary>
        internal LegendStormBar Bar;
        internal LegendFeathers Feathers;
        internal LegendEyeBeam Beam;
        internal LegendThunderclap Clap;
        internal LegendStormNova Nova;
        internal LegendAegis Aegis;
        internal LegendWingBeat Wing;
        internal LegendRollingThunder Roll;
    }

    /// <summary>
    /// The wing beat's tuning: a short rush forward that hits and staggers, paid for in stamina and held back by a cooldown.
    /// </summary>
    internal sealed class LegendWingBeat
    {
        internal const string Name = "wing_beat";
        /// <summary>
        /// Defaults, replaced within bounds by WingBeatClass.Attach.
        /// </summary>
        internal float Share = 1f;
        internal float Distance = 5f;
        internal float Lane = 2.5f;
        internal float Push = 180f;
        internal float Stagger = 3f;
        internal float Stamina = 24f;
        internal float Cooldown = 5f;
        /// <summary>
        /// Starts at zero; nothing in this code sets it.
        /// </summary>
        internal float ReadyAt;
        internal float Rush = 0.22f;
        internal string Start = "fx_fallenfalkyrie_spin";
        internal string Sound = "sfx_fallenvalkyrie_wingflap";
        internal string Land = "vfx_lox_groundslam";
        internal string Hit = "fx_lightningweapon_hit";
        internal HitData.DamageType Element = HitData.DamageType.Lightning;

        /// <summary>
        /// The item's might times Share, rounded: a might of 90 and a Share of 1 give 90.
        /// </summary>
        internal float Bite(ItemDrop.ItemData item) => Mathf.Round(StormwingPowers.Might(item) * this.Share);

        /// <summary>
        /// The text key comes from LegendCharge.Key with the legend and the two key names, and is
        /// filled with the distance, damage, stamina cost and cooldown, each rounded.
        /// </summary>
        internal string Describe(ItemDrop.ItemData item, Legend legend)
            => Loc.T(LegendCharge.Key(legend, "_power_wing_beat", "legend_power_wing_beat"),
                Mathf.RoundToInt(this.Distance),
                Mathf.RoundToInt(this.Bite(item)),
                Mathf.RoundToInt(this.Stamina),
                Mathf.RoundToInt(this.Cooldown));
    }

    /// <summary>
    /// The rolling thunder's tuning: a number of links, each a spread of rays, with the look and sound of the blast.
    /// </summary>
    internal sealed class LegendRollingThunder
    {
        internal const string Name = "rolling_thunder";
        /// <summary>
        /// Starts at zero; nothing in this code sets it.
        /// </summary>
        internal int Chain;
        internal int Links = 4;
        internal float Gap = 2.5f;
        internal float Range = 40f;
        internal float Angle = 40f;
        internal int Rays = 5;
        internal float Width = 2f;
        internal float Share = 0.9f;
        internal float Push = 200f;
        internal float Speed = 40f;
        internal int Sparks = 3;
        internal string Look = "fx_JotunWitch_MagicBlast";
        internal string Sound = "sfx_jotunwitch_attackblast";
        internal string Spark = "fx_chainlightning_hit";
        internal HitData.DamageType Element = HitData.DamageType.Lightning;

        /// <summary>
        /// Starts at -100 instead of 0; nothing in this code sets it.
        /// </summary>
        internal float LastAt = -100f;

        /// <summary>
        /// Rounded like the wing beat's: a might of 100 and the default 0.9 give 90.
        /// </summary>
        internal float Bite(ItemDrop.ItemData item) => Mathf.Round(StormwingPowers.Might(item) * this.Share);

        /// <summary>
        /// Only the range is scaled by the item's reach; the number of links is shown as it stands.
        /// </summary>
        internal string Describe(ItemDrop.ItemData item, Legend legend)
            => Loc.T(LegendCharge.Key(legend, "_power_rolling_thunder", "legend_power_rolling_thunder"),
                this.Links,
                Mathf.RoundToInt(this.Range * LegendGrowth.Reach(item)),
                Mathf.RoundToInt(this.Bite(item)));
    }

    /// <summary>
    /// The storm bar: how full it must be, and how much a block and a parry add to it.
    /// </summary>
    internal sealed class LegendStormBar
    {
        internal const string Name = "storm_bar";
        /// <summary>
        /// Set only in the constructor, so a bar's numbers cannot change after attach.
        /// </summary>
        internal readonly int PerBlock;
        internal readonly int PerParry;
        internal readonly int Full;

        internal LegendStormBar(int full = 8, int perBlock = 1, int perParry = 2)
        {
            // Full is at least 1 and the gains at least 0, so a full of 0 in the data becomes 1
            // and a negative gain becomes 0.
            this.Full = Mathf.Max(1, full);
            this.PerBlock = Mathf.Max(0, perBlock);
            this.PerParry = Mathf.Max(0, perParry);
        }
    }
}
