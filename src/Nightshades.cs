/*
 * Six powers are defined here, each a PackClass subclass with a fixed key that Name returns.
 * Attach turns a legend's parameter dictionary into a typed state object. Forge and Describe later
 * receive that object, cast it back, and return an empty string when the cast fails. Attach reads
 * every setting through Num, Int, Str or Tone, passing the state object's own field as the
 * fallback. Each grown setting takes the base value just read as an argument, so the base line
 * must come first. VeinBolt and RedFeast arm PellerelVeinTearer on the item's shared data while
 * forging, and VeinBolt's Forget calls PellerelVeinTearer.Forget.
 */
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Builds VeinBolt state for the vein_bolt key, and is the only class here that overrides
    /// Forget.
    /// </summary>
    internal sealed class VeinBoltClass : PackClass
    {
        internal const string Key = "vein_bolt";
        internal override string Name { get { return Key; } }

        /// <summary>
        /// Creates a fresh VeinBolt on every call and never uses legend or problems. Each Num and
        /// Int call gets the field's current value as its third argument, followed by a low and a
        /// high number.
        /// </summary>
        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            VeinBolt r = new VeinBolt();
            r.Lasts = Num(p, "lasts", r.Lasts, 0.5f, 30f);
            // Lasts, read on the line above, is passed as the low argument here, so the grown
            // duration is bounded below by the base. With lasts 4, the range passed is 4 to 40.
            // Keep this line after the Lasts line.
            r.GrownLasts = Num(p, "grown_lasts", r.GrownLasts, r.Lasts, 40f);
            r.Stacks = Int(p, "stacks", r.Stacks, 1, 5);
            // Stacks follows the same ordering: with stacks 3, grown_stacks is given the range 3
            // to 8.
            r.GrownStacks = Int(p, "grown_stacks", r.GrownStacks, r.Stacks, 8);
            r.Share = Num(p, "share", r.Share, 0f, 0.50f);
            r.Every = Num(p, "every", r.Every, 0.25f, 5f);
            r.Pvp = Num(p, "pvp", r.Pvp, 0f, 1f);
            r.Look = LegendDefinitions.Str(p, "look", r.Look);
            r.Sound = LegendDefinitions.Str(p, "sound", r.Sound);
            return r;
        }
        /// <summary>
        /// Ignores both arguments and calls PellerelVeinTearer.Forget whatever the state holds.
        /// </summary>
        internal override void Forget(Legend legend, object state)
        {
            PellerelVeinTearer.Forget();
        }
        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            // Arm runs before the cast, so the shared data is armed even when state is not a
            // VeinBolt and the method returns an empty string.
            PellerelVeinTearer.Arm(shared);
            VeinBolt r = state as VeinBolt;
            if (r == null) return "";
            return r.Forge();
        }
        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            VeinBolt r = state as VeinBolt;
            if (r == null) return "";
            return r.Describe(item);
        }
    }

    /// <summary>
    /// BloodThirst keeps share between 0 and 0.25, the narrowest share range of the six.
    /// </summary>
    internal sealed class BloodThirstClass : PackClass
    {
        internal const string Key = "blood_thirst";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            BloodThirst r = new BloodThirst();
            r.Share = Num(p, "share", r.Share, 0f, 0.25f);
            // The grown share gets the base share as its low bound and the same 0.25 top. With
            // share 0.25, the range collapses to 0.25 to 0.25.
            r.GrownShare = Num(p, "grown_share", r.GrownShare, r.Share, 0.25f);
            r.Cap = Num(p, "cap", r.Cap, 0f, 50f);
            // Cap is read first so it can bound grown_cap; both top out at 50.
            r.GrownCap = Num(p, "grown_cap", r.GrownCap, r.Cap, 50f);
            r.Pvp = Num(p, "pvp", r.Pvp, 0f, 1f);
            return r;
        }
        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            BloodThirst r = state as BloodThirst;
            if (r == null) return "";
            return r.Forge();
        }
        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            BloodThirst r = state as BloodThirst;
            if (r == null) return "";
            return r.Describe(item);
        }
    }

    internal sealed class NightLeechesClass : PackClass
    {
        internal const string Key = "night_leeches";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // Only this Attach can fail. When Shipped returns false, it returns null before any
            // parameter is read, and the problems list goes to Shipped. A null state makes Forge
            // and Describe below return an empty string.
            if (!Shipped(legend, Key, problems)) return null;
            NightLeeches r = new NightLeeches();
            r.Leeches = Int(p, "leeches", r.Leeches, 1, 8);
            // With leeches 8, the grown_leeches range passed is 8 to 10.
            r.GrownLeeches = Int(p, "grown_leeches", r.GrownLeeches, r.Leeches, 10);
            r.Share = Num(p, "share", r.Share, 0f, 2f);
            r.Speed = Num(p, "speed", r.Speed, 5f, 80f);
            r.Turn = Num(p, "turn", r.Turn, 0.5f, 30f);
            r.Seek = Num(p, "seek", r.Seek, 4f, 60f);
            r.Spread = Num(p, "spread", r.Spread, 0f, 45f);
            r.Stamina = Num(p, "stamina", r.Stamina, 0f, 100f);
            r.Cooldown = Num(p, "cooldown", r.Cooldown, 0.5f, 60f);
            r.Scale = Num(p, "scale", r.Scale, 0.2f, 2f);
            r.Glow = Num(p, "glow", r.Glow, 0f, 8f);
            r.Source = LegendDefinitions.Str(p, "source", r.Source);
            r.Sound = LegendDefinitions.Str(p, "sound", r.Sound);
            r.Hit = LegendDefinitions.Str(p, "hit", r.Hit);
            // The parameter key is tint while the field is Tone, and it is read through Tone
            // rather than Str.
            r.Tone = Tone(p, "tint", r.Tone);
            return r;
        }
        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            NightLeeches r = state as NightLeeches;
            if (r == null) return "";
            // This is the only state Forge here that receives the legend.
            return r.Forge(legend);
        }
        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            NightLeeches r = state as NightLeeches;
            // Beyond the cast, this also returns an empty string while the state's Made is still
            // null.
            if (r == null || r.Made == null) return "";
            return r.Describe(item);
        }
    }

    /// <summary>
    /// VeinRupture reads every as an integer from 2 to 12, while VeinBolt and RedFeast read every
    /// as a number.
    /// </summary>
    internal sealed class VeinRuptureClass : PackClass
    {
        internal const string Key = "vein_rupture";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            VeinRupture r = new VeinRupture();
            r.Every = Int(p, "every", r.Every, 2, 12);
            r.Window = Num(p, "window", r.Window, 1f, 60f);
            r.Mult = Num(p, "mult", r.Mult, 0.5f, 4f);
            r.Radius = Num(p, "radius", r.Radius, 1f, 15f);
            // Radius is read first and bounds grown_radius from below; with radius 5, the range is
            // 5 to 20.
            r.GrownRadius = Num(p, "grown_radius", r.GrownRadius, r.Radius, 20f);
            r.Look = LegendDefinitions.Str(p, "look", r.Look);
            r.Sound = LegendDefinitions.Str(p, "sound", r.Sound);
            return r;
        }
        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            VeinRupture r = state as VeinRupture;
            if (r == null) return "";
            return r.Forge();
        }
        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            VeinRupture r = state as VeinRupture;
            if (r == null) return "";
            // This is the only Describe in the file that does not pass the item on.
            return r.Describe();
        }
    }

    /// <summary>
    /// BloodBloom keeps its own radius and cooldown and has no grown share.
    /// </summary>
    internal sealed class BloodBloomClass : PackClass
    {
        internal const string Key = "blood_bloom";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            BloodBloom r = new BloodBloom();
            r.Radius = Num(p, "radius", r.Radius, 2f, 25f);
            // Grown_radius has a 30 top; with radius 25, it can only range from 25 to 30.
            r.GrownRadius = Num(p, "grown_radius", r.GrownRadius, r.Radius, 30f);
            r.Share = Num(p, "share", r.Share, 0f, 3f);
            r.Push = Num(p, "push", r.Push, 0f, 200f);
            r.Cooldown = Num(p, "cooldown", r.Cooldown, 0.5f, 60f);
            r.Look = LegendDefinitions.Str(p, "look", r.Look);
            r.Sound = LegendDefinitions.Str(p, "sound", r.Sound);
            return r;
        }
        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            BloodBloom r = state as BloodBloom;
            if (r == null) return "";
            return r.Forge();
        }
        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            BloodBloom r = state as BloodBloom;
            if (r == null) return "";
            return r.Describe(item);
        }
    }

    /// <summary>
    /// RedFeast is the largest parameter set here and, like VeinBolt, uses PellerelVeinTearer when
    /// forging.
    /// </summary>
    internal sealed class RedFeastClass : PackClass
    {
        internal const string Key = "red_feast";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            RedFeast r = new RedFeast();
            r.Hold = Num(p, "hold", r.Hold, 0.2f, 4f);
            r.Radius = Num(p, "radius", r.Radius, 2f, 20f);
            r.GrownRadius = Num(p, "grown_radius", r.GrownRadius, r.Radius, 25f);
            // Two statements share this line. Lasts still precedes GrownLasts, so with lasts 10
            // the grown range passed is 10 to 30.
            r.Lasts = Num(p, "lasts", r.Lasts, 1f, 20f); r.GrownLasts = Num(p, "grown_lasts", r.GrownLasts, r.Lasts, 30f);
            r.Every = Num(p, "every", r.Every, 0.25f, 3f);
            r.Share = Num(p, "share", r.Share, 0f, 2f);
            r.Reach = Num(p, "reach", r.Reach, 5f, 60f);
            r.Ahead = Num(p, "ahead", r.Ahead, 2.5f, 20f);
            // Drink is held between 1 and 4, so it never drops below 1.
            r.Drink = Num(p, "drink", r.Drink, 1f, 4f);
            r.Look = LegendDefinitions.Str(p, "look", r.Look);
            r.Burst = LegendDefinitions.Str(p, "burst", r.Burst);
            r.Sound = LegendDefinitions.Str(p, "sound", r.Sound);
            r.Start = LegendDefinitions.Str(p, "start", r.Start);
            // As with NightLeeches, the tint key fills Tone through the Tone reader.
            r.Tone = Tone(p, "tint", r.Tone);
            return r;
        }
        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            // This arms the shared data the same way VeinBolt does, and also before the state
            // check, so both powers rely on PellerelVeinTearer.
            PellerelVeinTearer.Arm(shared);
            RedFeast r = state as RedFeast;
            if (r == null) return "";
            return r.Forge();
        }
        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            // Unlike Forge, Describe touches nothing before the cast.
            RedFeast r = state as RedFeast;
            if (r == null) return "";
            return r.Describe(item);
        }
    }
}
