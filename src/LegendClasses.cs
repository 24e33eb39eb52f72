/*
 * Turns per-legend parameter dictionaries into state objects for six class effects, and defines
 * the data types that describe a legend. Each class's Attach first calls Worn, then builds a fresh
 * effect object and reads every setting through Num, Int, Str or Tone, passing the field's own
 * starting value as the fallback. The object Attach returns is handed back later as the state
 * argument to Describe and Forget. Describe casts that state back to its own effect type and
 * delegates to it. LegendDrop, LegendTier and Legend mostly hold data; Legend's computed
 * properties derive storage flags and text keys from its fields.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    // --- Look at Me ---

    internal sealed class LookAtMeClass : UlfhednarClass
    {
        /// <summary>
        /// The same string serves as Name and as the key passed to Worn in Attach.
        /// </summary>
        internal const string Key = "look_at_me";
        internal override string Name { get { return Key; } }

        /// <summary>
        /// Returns null and builds nothing when Worn reports false. Every Num call passes the
        /// field's current value as the fallback together with a lower and an upper bound, for
        /// example 2 and 40 for radius.
        /// </summary>
        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Worn(legend, Key, problems)) return null;
            LookAtMe draw = new LookAtMe();
            draw.Radius = Num(p, "radius", draw.Radius, 2f, 40f);
            // The lower bound here is the radius read on the line above, so this read must stay
            // after it. A radius of 10 makes 10 the lower bound for the grown radius, with 50 as
            // the upper bound.
            draw.GrownRadius = Num(p, "grown_radius", draw.GrownRadius, draw.Radius, 50f);
            draw.Lasts = Num(p, "lasts", draw.Lasts, 1f, 30f);
            draw.GrownLasts = Num(p, "grown_lasts", draw.GrownLasts, draw.Lasts, 40f);
            draw.Cut = Num(p, "cut", draw.Cut, 0f, 0.5f);
            draw.GrownCut = Num(p, "grown_cut", draw.GrownCut, draw.Cut, 0.5f);
            draw.Cooldown = Num(p, "cooldown", draw.Cooldown, 2f, 300f);
            // This is the reverse of the other grown settings: the plain cooldown is the upper
            // bound. With a cooldown of 60, the grown cooldown is read with bounds 2 and 60.
            draw.GrownCooldown = Num(p, "grown_cooldown", draw.GrownCooldown, 2f, draw.Cooldown);
            draw.Look = LegendDefinitions.Str(p, "look", draw.Look);
            draw.Sound = LegendDefinitions.Str(p, "sound", draw.Sound);
            draw.Tint = Tone(p, "tint", draw.Tint);
            draw.Glow = Num(p, "glow", draw.Glow, 0f, 8f);
            return draw;
        }

        /// <summary>
        /// Uses "as" rather than a cast. A null state, for example after Attach returned null, or a
        /// state of another type yields an empty string instead of throwing.
        /// </summary>
        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            LookAtMe draw = state as LookAtMe;
            return draw == null ? "" : draw.Describe(item);
        }
    }

    // --- Short and Stout ---

    internal sealed class ShortAndStoutClass : UlfhednarClass
    {
        internal const string Key = "short_and_stout";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // Every grown setting below with a lower bound takes its plain counterpart as that
            // bound, so each plain read has to come before its grown read.
            if (!Worn(legend, Key, problems)) return null;
            ShortAndStout spear = new ShortAndStout();
            spear.Stagger = Num(p, "stagger", spear.Stagger, 0f, 0.9f);
            spear.GrownStagger = Num(p, "grown_stagger", spear.GrownStagger, spear.Stagger, 0.9f);
            // The bounds of 0.02 and 0.9 keep this value above zero and below one.
            spear.Above = Num(p, "above", spear.Above, 0.02f, 0.9f);
            spear.Share = Num(p, "share", spear.Share, 0f, 3f);
            spear.GrownShare = Num(p, "grown_share", spear.GrownShare, spear.Share, 4f);
            spear.Most = Num(p, "most", spear.Most, 0f, 400f);
            spear.GrownMost = Num(p, "grown_most", spear.GrownMost, spear.Most, 600f);
            spear.Lasts = Num(p, "lasts", spear.Lasts, 1f, 60f);
            spear.Rest = Num(p, "rest", spear.Rest, 0.5f, 60f);
            // The grown rest takes the plain rest as its upper bound. A rest of 10 gives bounds of
            // 0.5 and 10.
            spear.GrownRest = Num(p, "grown_rest", spear.GrownRest, 0.5f, spear.Rest);
            spear.Look = LegendDefinitions.Str(p, "look", spear.Look);
            spear.Strike = LegendDefinitions.Str(p, "strike", spear.Strike);
            spear.Sound = LegendDefinitions.Str(p, "sound", spear.Sound);
            spear.Tint = Tone(p, "tint", spear.Tint);
            spear.Glow = Num(p, "glow", spear.Glow, 0f, 8f);
            // The value read here is bounded between 0 and 1.
            spear.Pvp = Num(p, "pvp", spear.Pvp, 0f, 1f);
            return spear;
        }

        /// <summary>
        /// Ignores both arguments and only calls MelbelioSparkleguard.Calm. LaughItOffClass.Forget
        /// makes the same call.
        /// </summary>
        internal override void Forget(Legend legend, object state)
        {
            MelbelioSparkleguard.Calm();
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            // A null or mismatched state yields an empty string instead of an exception.
            ShortAndStout spear = state as ShortAndStout;
            return spear == null ? "" : spear.Describe(item);
        }
    }

    // --- Glitter Trail ---

    internal sealed class GlitterTrailClass : UlfhednarClass
    {
        internal const string Key = "glitter_trail";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // As in the other classes, a failed Worn check returns null, and Describe then has
            // nothing to describe.
            if (!Worn(legend, Key, problems)) return null;
            GlitterTrail glitter = new GlitterTrail();
            glitter.Radius = Num(p, "radius", glitter.Radius, 0.5f, 6f);
            // The lower bound is the radius read just above; a radius of 2 gives bounds of 2 and
            // 8.
            glitter.GrownRadius = Num(p, "grown_radius", glitter.GrownRadius, glitter.Radius, 8f);
            glitter.Lasts = Num(p, "lasts", glitter.Lasts, 0.5f, 20f);
            glitter.GrownLasts = Num(p, "grown_lasts", glitter.GrownLasts, glitter.Lasts, 30f);
            glitter.Slow = Num(p, "slow", glitter.Slow, 0f, 0.8f);
            glitter.GrownSlow = Num(p, "grown_slow", glitter.GrownSlow, glitter.Slow, 0.8f);
            glitter.Cooldown = Num(p, "cooldown", glitter.Cooldown, 0.5f, 60f);
            // The plain cooldown caps the grown cooldown here instead of being its floor.
            glitter.GrownCooldown = Num(p, "grown_cooldown", glitter.GrownCooldown, 0.5f, glitter.Cooldown);
            glitter.Look = LegendDefinitions.Str(p, "look", glitter.Look);
            glitter.Sound = LegendDefinitions.Str(p, "sound", glitter.Sound);
            glitter.Glow = Num(p, "glow", glitter.Glow, 0f, 8f);
            return glitter;
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            // Anything other than a GlitterTrail, null included, makes this return an empty
            // string.
            GlitterTrail glitter = state as GlitterTrail;
            return glitter == null ? "" : glitter.Describe(item);
        }
    }

    // --- Unbothered ---

    internal sealed class UnbotheredClass : UlfhednarClass
    {
        internal const string Key = "unbothered";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // No state is built unless Worn succeeds.
            if (!Worn(legend, Key, problems)) return null;
            Unbothered sword = new Unbothered();
            sword.Cooldown = Num(p, "cooldown", sword.Cooldown, 1f, 120f);
            // The cooldown read above serves as the upper bound; a cooldown of 30 gives bounds of
            // 1 and 30.
            sword.GrownCooldown = Num(p, "grown_cooldown", sword.GrownCooldown, 1f, sword.Cooldown);
            sword.Radius = Num(p, "radius", sword.Radius, 1f, 20f);
            sword.GrownRadius = Num(p, "grown_radius", sword.GrownRadius, sword.Radius, 30f);
            sword.Damage = Num(p, "damage", sword.Damage, 0f, 500f);
            // The grown damage may go up to 1000, twice the upper bound on plain damage; its lower
            // bound is the damage just read.
            sword.GrownDamage = Num(p, "grown_damage", sword.GrownDamage, sword.Damage, 1000f);
            sword.Push = Num(p, "push", sword.Push, 0f, 300f);
            sword.GrownPush = Num(p, "grown_push", sword.GrownPush, sword.Push, 400f);
            sword.Look = LegendDefinitions.Str(p, "look", sword.Look);
            sword.Ring = LegendDefinitions.Str(p, "ring", sword.Ring);
            sword.Sound = LegendDefinitions.Str(p, "sound", sword.Sound);
            sword.Tint = Tone(p, "tint", sword.Tint);
            sword.Glow = Num(p, "glow", sword.Glow, 0f, 8f);
            sword.Pvp = Num(p, "pvp", sword.Pvp, 0f, 1f);
            return sword;
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            // Returns an empty string when the state is not an Unbothered.
            Unbothered sword = state as Unbothered;
            return sword == null ? "" : sword.Describe(item);
        }
    }

    // --- Ponies of Doom ---

    internal sealed class PoniesOfDoomClass : UlfhednarClass
    {
        internal const string Key = "ponies_of_doom";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // Unlike the area effects above, this class reads a set name and a piece count.
            if (!Worn(legend, Key, problems)) return null;
            PoniesOfDoom pieces = new PoniesOfDoom();
            pieces.Set = LegendDefinitions.Str(p, "set", pieces.Set);
            // Int is used for the whole-number piece count, with bounds of 1 and 4.
            pieces.Pieces = Int(p, "pieces", pieces.Pieces, 1, 4);
            pieces.Share = Num(p, "share", pieces.Share, 0f, 1f);
            // Both the lower and upper bounds lie within 0 to 1; the lower one is the share read
            // just above.
            pieces.GrownShare = Num(p, "grown_share", pieces.GrownShare, pieces.Share, 1f);
            pieces.Pvp = Num(p, "pvp", pieces.Pvp, 0f, 1f);
            return pieces;
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            // Falls back to an empty string for a null or foreign state.
            PoniesOfDoom pieces = state as PoniesOfDoom;
            return pieces == null ? "" : pieces.Describe(item);
        }
    }

    // --- Laugh It Off ---

    internal sealed class LaughItOffClass : UlfhednarClass
    {
        internal const string Key = "laugh_it_off";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // Reads the largest group of settings of any class here; each grown value depends on
            // its plain value being read first.
            if (!Worn(legend, Key, problems)) return null;
            LaughItOff pieces = new LaughItOff();
            pieces.Set = LegendDefinitions.Str(p, "set", pieces.Set);
            pieces.Pieces = Int(p, "pieces", pieces.Pieces, 1, 4);
            // The heal and grown heal both have an upper bound of 0.2.
            pieces.Heal = Num(p, "heal", pieces.Heal, 0f, 0.2f);
            pieces.GrownHeal = Num(p, "grown_heal", pieces.GrownHeal, pieces.Heal, 0.2f);
            pieces.Low = Num(p, "low", pieces.Low, 0.05f, 0.9f);
            pieces.Big = Num(p, "big", pieces.Big, 0f, 0.5f);
            pieces.GrownBig = Num(p, "grown_big", pieces.GrownBig, pieces.Big, 0.5f);
            pieces.Kills = Int(p, "kills", pieces.Kills, 1, 100);
            // Grown kills are capped by the plain kill count, so a kill count of 20 gives bounds
            // of 1 and 20. Grown unicorns, by contrast, take the unicorn count as their floor.
            pieces.GrownKills = Int(p, "grown_kills", pieces.GrownKills, 1, pieces.Kills);
            pieces.Unicorns = Int(p, "unicorns", pieces.Unicorns, 1, 12);
            pieces.GrownUnicorns = Int(p, "grown_unicorns", pieces.GrownUnicorns, pieces.Unicorns, 12);
            pieces.Damage = Num(p, "damage", pieces.Damage, 0f, 600f);
            pieces.GrownDamage = Num(p, "grown_damage", pieces.GrownDamage, pieces.Damage, 1200f);
            // The width and length each have their own bounds; the grown forms take the plain
            // value as the floor and allow larger upper bounds of 40 and 60.
            pieces.Width = Num(p, "width", pieces.Width, 2f, 30f);
            pieces.GrownWidth = Num(p, "grown_width", pieces.GrownWidth, pieces.Width, 40f);
            pieces.Length = Num(p, "length", pieces.Length, 4f, 40f);
            pieces.GrownLength = Num(p, "grown_length", pieces.GrownLength, pieces.Length, 60f);
            pieces.Push = Num(p, "push", pieces.Push, 0f, 300f);
            pieces.GrownPush = Num(p, "grown_push", pieces.GrownPush, pieces.Push, 400f);
            pieces.Mend = LegendDefinitions.Str(p, "mend", pieces.Mend);
            pieces.Sound = LegendDefinitions.Str(p, "sound", pieces.Sound);
            pieces.Tint = Tone(p, "tint", pieces.Tint);
            pieces.Pvp = Num(p, "pvp", pieces.Pvp, 0f, 1f);
            return pieces;
        }

        /// <summary>
        /// Makes the same parameterless Calm call as ShortAndStoutClass, ignoring the legend and
        /// the state.
        /// </summary>
        internal override void Forget(Legend legend, object state)
        {
            MelbelioSparkleguard.Calm();
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            // A mismatched or null state gives an empty description.
            LaughItOff pieces = state as LaughItOff;
            return pieces == null ? "" : pieces.Describe(item);
        }
    }

    // --- Where a legend drops ---

    internal sealed class LegendDrop
    {
        /// <summary>
        /// Source, Chest, Percent and Stars are set once in the constructor and are read-only
        /// afterwards.
        /// </summary>
        internal readonly string Source;
        internal readonly bool Chest;
        internal readonly float Percent;
        internal readonly int Stars;

        /// <summary>
        /// Stars is optional and defaults to 0 when a caller passes only the first three values.
        /// </summary>
        internal LegendDrop(string source, bool chest, float percent, int stars = 0)
        {
            Source = source;
            Chest = chest;
            Percent = percent;
            Stars = stars;
        }
    }

    // --- A legend's tier ---

    internal sealed class LegendTier
    {
        /// <summary>
        /// These six values are fixed at construction; the fields below them stay assignable
        /// afterwards.
        /// </summary>
        internal readonly string Name;
        internal readonly float Physical;
        internal readonly float Element;
        internal readonly float Durability;
        internal readonly float Block;
        internal readonly float Chop;
        internal readonly float Stamina;
        /// <summary>
        /// BlockForce, Parry, Weight, Knockback and Armor start at -1, a value not passed through
        /// the constructor.
        /// </summary>
        internal float BlockForce = -1f;
        internal float Parry = -1f;
        internal float Weight = -1f;
        /// <summary>
        /// Starts as NaN rather than -1, so every ordered comparison against it is false until a
        /// value is assigned.
        /// </summary>
        internal float Movement = float.NaN;
        internal string Into = "";
        internal float Knockback = -1f;
        internal float Armor = -1f;

        /// <summary>
        /// Chop and stamina are optional and default to 0.
        /// </summary>
        internal LegendTier(string name, float physical, float element, float durability, float block, float chop = 0f, float stamina = 0f)
        {
            Name = name;
            Physical = physical;
            Element = element;
            Durability = durability;
            Block = block;
            Chop = chop;
            Stamina = stamina;
        }
    }

    // --- One legend ---

    internal sealed class Legend
    {
        /// <summary>
        /// Most fields are plain and publicly assignable; only the collections further down are
        /// readonly references.
        /// </summary>
        internal string Prefab;
        internal string Base;
        internal string Id;
        internal string Supporter;
        internal HitData.DamageType Element;
        internal int Step;
        internal bool NoWisp;
        internal Color[] Tints;
        internal LegendDrop[] Drops;
        internal bool Held;
        internal bool Worn;
        internal LegendTier Tier;
        internal string RepairAt;
        internal string Set = "";
        internal string Model;
        /// <summary>
        /// The model and the icon default to the same bundle name unless set otherwise.
        /// </summary>
        internal string ModelBundle = "cysara_legendaries";
        internal Vector3 ModelTurn;
        internal float ModelLength;
        internal bool ModelMatte;
        internal bool ModelBothSides;
        internal bool ModelGameShader;
        /// <summary>
        /// ModelLift starts white, while ModelDark and ModelPale start fully transparent.
        /// </summary>
        internal Color ModelLift = Color.white;
        internal Color ModelDark = Color.clear;
        internal Color ModelPale = Color.clear;
        internal string Icon;
        internal string IconBundle = "cysara_legendaries";
        internal LegendBolt Bolt;
        internal LegendWave Wave;
        internal LegendPassive Passive;
        /// <summary>
        /// Quiver and Beam share the LegendQuiver type.
        /// </summary>
        internal LegendQuiver Quiver;
        internal LegendQuiver Beam;
        internal LegendRain Rain;
        internal LegendForm Form;
        internal LegendSlash Slash;
        internal LegendShield Shield;
        internal LegendBar Bar;
        internal LegendGrow Grow;
        /// <summary>
        /// Readonly only fixes the reference; entries can still be added to or removed from these
        /// collections.
        /// </summary>
        internal readonly List<LegendCast> Casts = new List<LegendCast>();
        /// <summary>
        /// Ordinal comparison makes keys case-sensitive and independent of culture, so two keys
        /// that differ only in letter case are stored separately.
        /// </summary>
        internal readonly Dictionary<string, object> Classes = new Dictionary<string, object>(StringComparer.Ordinal);
        /// <summary>
        /// Each label key maps to a pair of strings.
        /// </summary>
        internal readonly Dictionary<string, KeyValuePair<string, string>> Labels = new Dictionary<string, KeyValuePair<string, string>>(StringComparer.Ordinal);
        internal readonly List<KeyValuePair<string, Color>> HaloParts = new List<KeyValuePair<string, Color>>();
        internal readonly List<LegendElementPart> ElementParts = new List<LegendElementPart>();
        internal float Imbue = 1f;
        internal float ImbueHead = 0.62f;
        internal float ImbueBlade;
        internal float ImbueLife;
        internal bool ImbueLocal;
        internal bool ImbueFlip;
        internal bool EmberFirst = true;
        internal readonly List<string> Hush = new List<string>();
        internal bool ImbueToward = true;
        internal LegendTwin Twin;
        internal bool Mist;
        internal ThrowRule Throw;
        internal BeamRule Channel;
        /// <summary>
        /// Starts at 5 unless set otherwise.
        /// </summary>
        internal int BeamEvery = 5;
        internal bool Halo = true;
        /// <summary>
        /// Starts from the shared HaloRed colour on SupporterLegendaries.
        /// </summary>
        internal Color HaloColour = SupporterLegendaries.HaloRed;
        internal Color Lit;
        internal float LitStrength = 2.5f;
        internal GungnirName NameLights;
        internal float Glow = 1f;
        internal float Puffs = 1f;
        internal bool Shaped;
        internal int Slot;
        internal bool Gear;
        internal bool FromPack;
        internal string CreditKey;
        internal string Token;
        internal bool Plain;
        internal string Origin = "";
        internal string Digest = "";
        internal string NameEnglish = "";
        /// <summary>
        /// Kind starts at -1, the same default LegendElementPart uses for its own Kind.
        /// </summary>
        internal int Kind = -1;
        internal GameObject Made;
        internal bool ArtLater;
        /// <summary>
        /// Readonly like the other lists: its contents can change but it cannot be swapped for
        /// another list.
        /// </summary>
        internal readonly List<LaterThrow> Throws = new List<LaterThrow>();

        /// <summary>
        /// True when the slot number is positive or Gear is set; Slot 0 with Gear false gives
        /// false.
        /// </summary>
        internal bool Vaulted { get { return Slot > 0 || Gear; } }
        /// <summary>
        /// Shares the Slot test with Vaulted but pairs it with FromPack instead of Gear.
        /// </summary>
        internal bool Packed { get { return Slot > 0 || FromPack; } }
        /// <summary>
        /// Built by concatenation; an Id of "x" gives "legend_x_name", and DescKey gives
        /// "legend_x_desc".
        /// </summary>
        internal string NameKey { get { return "legend_" + Id + "_name"; } }
        internal string DescKey { get { return "legend_" + Id + "_desc"; } }
    }

    /// <summary>
    /// Holds a side flag, a part name that starts empty, and a Kind that starts at -1; Legend keeps
    /// these in its ElementParts list.
    /// </summary>
    internal sealed class LegendElementPart
    {
        internal bool Left;
        internal string Part = "";
        internal int Kind = -1;
    }
}
