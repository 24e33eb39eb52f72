/*
 * Turns a legend's parameter dictionary into a state object for seven worn-armour powers, each a
 * sealed subclass of a shared base that reports its Key as Name. Every Attach first calls Worn; a
 * legend that is not worn gets a problem line and a null state. Otherwise Attach reads each key
 * over the new state object's own defaults, reading a base value before the grown value that uses
 * it as a bound. The returned object comes back as the state argument to Forge, Forget and
 * Describe, which cast it and give an empty string when the cast fails. Among these classes, the
 * wear power overrides Forge and hands the prefab to AllarixUlfhednar.Dress, while wolf sight and
 * fury clear AllarixUlfhednar state on Forget.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using UnityEngine;

namespace CysaRa.Content
{
    // The wolf-warrior pack: powers that only worn armour may carry.
    internal abstract class UlfhednarClass : PackClass
    {
        /// <summary>
        /// Gate shared by every Attach in this file: true lets the power through, while false has
        /// already logged why, so the caller only needs to return null.
        /// </summary>
        protected static bool Worn(Legend legend, string name, List<string> problems)
        {
            // legend.Worn alone decides; the name is used only to build the message.
            if (legend.Worn) return true;
            problems.Add("legend " + legend.Id + " " + name + " is a power for worn armour, so it is left off a weapon");
            return false;
        }

        // A modifier by its name; an unknown name keeps the one there is.
        protected static HitData.DamageModifier Modifier(string name, HitData.DamageModifier now)
        {
            // A null name becomes empty and so falls to the default case, and lower-casing makes
            // the match case-insensitive: "VeryResistant" maps to VeryResistant, while "weak" or
            // an absent key returns now unchanged.
            switch ((name ?? "").ToLowerInvariant())
            {
                case "slightlyresistant": return HitData.DamageModifier.SlightlyResistant;
                case "resistant": return HitData.DamageModifier.Resistant;
                case "veryresistant": return HitData.DamageModifier.VeryResistant;
                // Only these four names are recognised; any other modifier value keeps the
                // existing one.
                case "normal": return HitData.DamageModifier.Normal;
                default: return now;
            }
        }
    }

    //-------------------------------------------------------------------------
    // THE WOLF-PELT REGALIA
    //-------------------------------------------------------------------------
    internal sealed class UlfhednarWearClass : UlfhednarClass
    {
        /// <summary>
        /// Doubles as the power's Name and as the label inside every problem message this class
        /// adds.
        /// </summary>
        internal const string Key = "ulfhednar_wear";
        internal override string Name { get { return Key; } }

        /// <summary>
        /// Reads the look, the resistance, the attached parts and the glow settings into one
        /// UlfhednarWear, which Forge later passes to Dress.
        /// </summary>
        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // Read before the Worn check because the vault-bundle test below needs it.
            string bundle = LegendDefinitions.Str(p, "bundle", "");
            if (!Worn(legend, Key, problems)) return null;
            // Vault gear takes its art from a vault bundle; any other legend must
            // be shipped by the pack.
            if (legend.Gear ? !VaultPack.IsVaultBundle(bundle) : !PackClass.Shipped(legend, Key, problems))
            {
                // Only the vault-gear branch adds a message here; a non-gear legend that fails
                // reaches this point after Shipped has returned false.
                if (legend.Gear)
                    problems.Add("legend " + legend.Id + " " + Key + " on vault armour needs its art from a bundle of the pack, so it keeps its base look");
                // Either failure leaves the legend without this power, so Forge later sees a null
                // state and returns an empty string.
                return null;
            }

            var s = new UlfhednarWear();
            s.Bundle = bundle;
            s.Piece = LegendDefinitions.Str(p, "piece", s.Piece);
            s.Dark = Tone(p, "dark", s.Dark);
            s.Accent = Tone(p, "accent", s.Accent);
            s.Cloth = Tone(p, "cloth", s.Cloth);
            s.ClothMaterials = LegendDefinitions.Strings(p, "cloth_materials");
            s.Glow = Num(p, "glow", s.Glow, 0f, 8f);

            // An empty or absent resist key leaves Resists false and Resist at the state's
            // default.
            string bite = LegendDefinitions.Str(p, "resist", "");
            if (bite.Length > 0)
            {
                s.Resists = true;
                // Fire is handed to Bite along with the text.
                s.Resist = LegendDefinitions.Bite(bite, HitData.DamageType.Fire);
            }
            // Passing "" for an absent key lands in Modifier's default case, so the state's own
            // default survives.
            s.Modifier = Modifier(LegendDefinitions.Str(p, "modifier", ""), s.Modifier);
            s.Young = Modifier(LegendDefinitions.Str(p, "young", ""), s.Young);
            s.FullAt = Num(p, "full_at", s.FullAt, 0f, 1f);

            s.Pauldrons = LegendDefinitions.Bool(p, "pauldrons", false);
            s.Crest = LegendDefinitions.Bool(p, "crest", false);
            s.Size = PackClass.Num(p, "size", s.Size, 0.05f, 1f);
            s.Lift = Num(p, "lift", s.Lift, -0.5f, 0.5f);
            s.Out = Num(p, "out", s.Out, -0.5f, 0.5f);
            s.Ahead = Num(p, "ahead", s.Ahead, -0.5f, 0.5f);
            s.Turn = LegendDefinitions.Vec(p, "turn", s.Turn);
            s.StandIn = LegendDefinitions.Str(p, "stand_in", s.StandIn);
            s.Art = LegendDefinitions.Str(p, "art", s.Art);
            s.Models = LegendDefinitions.Str(p, "models", s.Models);
            s.PaintedFrom = LegendDefinitions.Strings(p, "painted_from");
            s.CrestPart = LegendDefinitions.Str(p, "crest_part", s.CrestPart);
            s.Back = LegendDefinitions.Bool(p, "back", false);
            s.BackPart = LegendDefinitions.Str(p, "back_part", s.BackPart);
            s.BackLift = Num(p, "back_lift", s.BackLift, -0.5f, 0.5f);
            s.BackAhead = Num(p, "back_ahead", s.BackAhead, -0.5f, 0.5f);
            s.CrestOnBone = LegendDefinitions.Bool(p, "crest_on_bone", false);
            s.SkinParts = LegendDefinitions.Bool(p, "skin_parts", false);
            s.NoBaseGlow = LegendDefinitions.Bool(p, "no_base_glow", false);
            s.Gloss = Num(p, "gloss", s.Gloss, -1f, 1f);
            s.Shade = Num(p, "shade", s.Shade, 0.3f, 1f);
            s.ShadeTop = Num(p, "shade_top", s.ShadeTop, 0.5f, 1f);
            s.HideBase = LegendDefinitions.Bool(p, "hide_base", false);
            s.HurtGlow = Num(p, "hurt_glow", s.HurtGlow, 0f, 8f);
            s.HurtLasts = Num(p, "hurt_lasts", s.HurtLasts, 0.5f, 10f);
            // The upper bound is the HurtGlow read two lines above, so hurt_glow must be read
            // first; with hurt_glow at 0 the range for hurt_rest is 0 to 0.
            s.HurtRest = Num(p, "hurt_rest", s.HurtRest, 0f, s.HurtGlow);
            s.NightRest = Num(p, "night_rest", s.NightRest, 0f, 8f);
            s.GameShader = LegendDefinitions.Bool(p, "game_shader", false);
            s.TwoSided = LegendDefinitions.Bool(p, "two_sided", false);
            s.HoodPart = LegendDefinitions.Str(p, "hood_part", s.HoodPart);
            // Each entry is split at its first colon: "Helm:Head" gives ("Helm","Head") and
            // "A:B:C" gives ("A","B:C").
            foreach (string line in LegendDefinitions.Strings(p, "parts"))
            {
                // Model:Bone pairs.
                int cut = line.IndexOf(':');
                // Rejects a missing colon (cut is -1), a leading colon (cut 0) and a trailing
                // colon (cut is Length-1), so both halves are non-empty; bad entries are reported
                // and skipped while the rest are kept.
                if (cut <= 0 || cut >= line.Length - 1)
                    problems.Add("legend " + legend.Id + " " + Key + " part " + line + " needs Model:Bone");
                else s.Parts.Add(new KeyValuePair<string, string>(line.Substring(0, cut), line.Substring(cut + 1)));
            }
            // Entry errors in parts never cancel the power; only the Worn and bundle checks above
            // return null.
            return s;
        }

        /// <summary>
        /// Builds the worn look on the prefab and returns whatever text Dress returns.
        /// </summary>
        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            var wear = state as UlfhednarWear;
            // A null or foreign state, as left by a failed Attach, gives an empty result and
            // touches nothing.
            if (wear == null) return "";
            return AllarixUlfhednar.Dress(prefab, shared, legend, wear);
        }

        internal override void Forget(Legend legend, object state)
        {
            // Only vault-gear legends get their prefab uncrested, which matches the branch in
            // Attach that demands a vault bundle for gear.
            if (legend != null && legend.Gear) AllarixUlfhednar.Uncrest(legend.Prefab);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            // The same as-cast pattern as every Describe here: the wrong type or null yields "",
            // never an exception.
            var wear = state as UlfhednarWear;
            return wear == null ? "" : wear.Describe(item, legend);
        }
    }

    //-------------------------------------------------------------------------
    // THE SIGHT BY NIGHT
    //-------------------------------------------------------------------------
    internal sealed class WolfSightClass : UlfhednarClass
    {
        internal const string Key = "wolf_sight";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Worn(legend, Key, problems)) return null;
            var s = new WolfSight();
            s.Lasts = Num(p, "lasts", s.Lasts, 0.5f, 30f);
            // The parsed Lasts is the lower bound here, so lasts must be read before grown_lasts;
            // Most and Range below follow the same order.
            s.GrownLasts = Num(p, "grown_lasts", s.GrownLasts, s.Lasts, 60f);
            // The sight count is kept between 1 and 16, and its grown value between Most and 24.
            s.Most = Int(p, "most", s.Most, 1, 16);
            s.GrownMost = Int(p, "grown_most", s.GrownMost, s.Most, 24);
            s.Range = Num(p, "range", s.Range, 5f, 120f);
            s.GrownRange = Num(p, "grown_range", s.GrownRange, s.Range, 200f);
            s.Tint = Tone(p, "tint", s.Tint);
            s.Glow = Num(p, "glow", s.Glow, 0f, 8f);
            s.Look = LegendDefinitions.Str(p, "look", s.Look);
            return s;
        }

        /// <summary>
        /// Any stored state is ignored here; forgetting always clears through AllarixUlfhednar.
        /// </summary>
        internal override void Forget(Legend legend, object state) { AllarixUlfhednar.Forget(); }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            var sight = state as WolfSight;
            return sight == null ? "" : sight.Describe(item);
        }
    }

    //-------------------------------------------------------------------------
    // THE PACK'S TRUST
    //-------------------------------------------------------------------------
    internal sealed class PackHideClass : UlfhednarClass
    {
        internal const string Key = "pack_hide";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Worn(legend, Key, problems)) return null;
            var s = new PackHide();
            // Per lies between 0 and 0.2, and its grown value is bounded by the parsed Per below
            // and 0.25 above.
            s.Per = Num(p, "per", s.Per, 0f, 0.2f);
            s.GrownPer = Num(p, "grown_per", s.GrownPer, s.Per, 0.25f);
            s.Most = Int(p, "most", s.Most, 1, 10);
            // Both bounds top out at 10, so if most is 10 the grown value has the single allowed
            // value 10.
            s.GrownMost = Int(p, "grown_most", s.GrownMost, s.Most, 10);
            s.Radius = Num(p, "radius", s.Radius, 2f, 40f);
            s.GrownRadius = Num(p, "grown_radius", s.GrownRadius, s.Radius, 60f);
            // Pvp is bounded to 0–1, the same range the mantle, embers and fury give it.
            s.Pvp = Num(p, "pvp", s.Pvp, 0f, 1f);
            return s;
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            var pack = state as PackHide;
            return pack == null ? "" : pack.Describe(item);
        }
    }

    //-------------------------------------------------------------------------
    // THE QUICK FOOT
    //-------------------------------------------------------------------------
    internal sealed class HuntersStrideClass : UlfhednarClass
    {
        internal const string Key = "hunters_stride";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Worn(legend, Key, problems)) return null;
            var s = new HuntersStride();
            // Speed lies between 0 and 0.5 and quiet between 0 and 0.9; each grown value is read
            // after its base, which serves as its floor.
            s.Speed = Num(p, "speed", s.Speed, 0f, 0.5f);
            s.GrownSpeed = Num(p, "grown_speed", s.GrownSpeed, s.Speed, 0.6f);
            s.Quiet = Num(p, "quiet", s.Quiet, 0f, 0.9f);
            s.GrownQuiet = Num(p, "grown_quiet", s.GrownQuiet, s.Quiet, 0.95f);
            return s;
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            var stride = state as HuntersStride;
            return stride == null ? "" : stride.Describe(item);
        }
    }

    //-------------------------------------------------------------------------
    // THE RED CLOAK
    //-------------------------------------------------------------------------
    internal sealed class RedMantleClass : UlfhednarClass
    {
        internal const string Key = "red_mantle";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Worn(legend, Key, problems)) return null;
            var s = new RedMantle();
            // Below takes values between 0.05 and 0.9.
            s.Below = Num(p, "below", s.Below, 0.05f, 0.9f);
            s.Cooldown = Num(p, "cooldown", s.Cooldown, 10f, 1800f);
            // Reversed compared with the other grown values: the parsed Cooldown is the upper
            // bound, so a grown cooldown lies between 10 and the base cooldown.
            s.GrownCooldown = Num(p, "grown_cooldown", s.GrownCooldown, 10f, s.Cooldown);
            s.Radius = Num(p, "radius", s.Radius, 1f, 20f);
            s.GrownRadius = Num(p, "grown_radius", s.GrownRadius, s.Radius, 30f);
            s.Fire = Num(p, "fire", s.Fire, 0f, 500f);
            s.GrownFire = Num(p, "grown_fire", s.GrownFire, s.Fire, 1000f);
            s.Push = Num(p, "push", s.Push, 0f, 300f);
            s.GrownPush = Num(p, "grown_push", s.GrownPush, s.Push, 400f);
            // Spirits lies between 1 and 12, and its grown value between Spirits and 16.
            s.Spirits = Int(p, "spirits", s.Spirits, 1, 12);
            s.GrownSpirits = Int(p, "grown_spirits", s.GrownSpirits, s.Spirits, 16);
            s.Look = LegendDefinitions.Str(p, "look", s.Look);
            s.Howl = LegendDefinitions.Str(p, "howl", s.Howl);
            s.Tint = Tone(p, "tint", s.Tint);
            s.Glow = Num(p, "glow", s.Glow, 0f, 8f);
            s.Pvp = Num(p, "pvp", s.Pvp, 0f, 1f);
            return s;
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            var mantle = state as RedMantle;
            return mantle == null ? "" : mantle.Describe(item);
        }
    }

    //-------------------------------------------------------------------------
    // THE PAIR'S BOND
    //-------------------------------------------------------------------------
    internal sealed class PackEmbersClass : UlfhednarClass
    {
        internal const string Key = "pack_embers";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Worn(legend, Key, problems)) return null;
            var s = new PackEmbers();
            // Set is a plain string with no check here, and pieces is bounded to 1–4.
            s.Set = LegendDefinitions.Str(p, "set", s.Set);
            s.Pieces = Int(p, "pieces", s.Pieces, 1, 4);
            s.Share = Num(p, "share", s.Share, 0f, 1f);
            // Share is read first because it is the lower bound for GrownShare, whose upper bound
            // is also 1.
            s.GrownShare = Num(p, "grown_share", s.GrownShare, s.Share, 1f);
            s.Pvp = Num(p, "pvp", s.Pvp, 0f, 1f);
            return s;
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            var embers = state as PackEmbers;
            return embers == null ? "" : embers.Describe(item);
        }
    }

    //-------------------------------------------------------------------------
    // WEREWOLF FURY
    //-------------------------------------------------------------------------
    internal sealed class UlfhedinnFuryClass : UlfhednarClass
    {
        internal const string Key = "ulfhedinn_fury";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Worn(legend, Key, problems)) return null;
            var s = new UlfhedinnFury();
            s.Set = LegendDefinitions.Str(p, "set", s.Set);
            s.Pieces = Int(p, "pieces", s.Pieces, 1, 4);
            // Kills is read before grown_kills because it caps it.
            s.Kills = Int(p, "kills", s.Kills, 1, 100);
            // Like the mantle's cooldown, the base value is the upper bound: with kills at 20,
            // grown_kills lies between 1 and 20.
            s.GrownKills = Int(p, "grown_kills", s.GrownKills, 1, s.Kills);
            s.Shots = Int(p, "shots", s.Shots, 1, 20);
            // Shots, bonus, pierce and reach each act as the lower bound of their grown value,
            // read in that order.
            s.GrownShots = Int(p, "grown_shots", s.GrownShots, s.Shots, 30);
            s.Bonus = Num(p, "bonus", s.Bonus, 0f, 2f);
            s.GrownBonus = Num(p, "grown_bonus", s.GrownBonus, s.Bonus, 3f);
            s.Pierce = Num(p, "pierce", s.Pierce, 0f, 1f);
            s.GrownPierce = Num(p, "grown_pierce", s.GrownPierce, s.Pierce, 1.5f);
            s.Reach = Num(p, "reach", s.Reach, 1f, 30f);
            s.GrownReach = Num(p, "grown_reach", s.GrownReach, s.Reach, 40f);
            s.Howl = LegendDefinitions.Str(p, "howl", s.Howl);
            s.Look = LegendDefinitions.Str(p, "look", s.Look);
            s.Tint = Tone(p, "tint", s.Tint);
            s.Pvp = Num(p, "pvp", s.Pvp, 0f, 1f);
            return s;
        }

        /// <summary>
        /// Forgetting ends the fury through AllarixUlfhednar, whatever the state holds.
        /// </summary>
        internal override void Forget(Legend legend, object state) { AllarixUlfhednar.Calm(); }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            // A null or foreign state yields an empty description instead of throwing.
            var fury = state as UlfhedinnFury;
            return fury == null ? "" : fury.Describe(item);
        }
    }
}
