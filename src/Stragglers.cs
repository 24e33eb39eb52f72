/*
 * Defines six UlfhednarClass subclasses, each registered under a snake_case Key that its Name
 * returns. Attach first asks Worn whether the legend may carry the class and returns null if not.
 * Otherwise it builds the matching state object and overwrites its defaults from the parameter
 * dictionary p: numbers go through PackClass.Num or Int with a pair of bounds, strings through
 * LegendDefinitions.Str and colours through PackClass.Tone. The returned object is what Describe
 * later receives as state, and Describe hands the text off to that object's own Describe. Two of
 * the classes also override Forget.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class LookAtMeClass : UlfhednarClass
    {
        internal const string Key = "look_at_me";
        internal override string Name => Key;

        /// <summary>
        /// Each read passes the object's own default as the third argument. Base values are read
        /// before their grown counterparts because each grown lower bound is the base value just
        /// parsed. For example, with radius at 10, grown_radius gets bounds of 10 to 50, so the
        /// grown radius is never smaller than the base.
        /// </summary>
        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Worn(legend, Key, problems))
            {
                return null;
            }
            LookAtMe look = new LookAtMe();
            look.Radius = PackClass.Num(p, "radius", look.Radius, 2f, 40f);
            look.GrownRadius = PackClass.Num(p, "grown_radius", look.GrownRadius, look.Radius, 50f);
            look.Lasts = PackClass.Num(p, "lasts", look.Lasts, 1f, 30f);
            look.GrownLasts = PackClass.Num(p, "grown_lasts", look.GrownLasts, look.Lasts, 40f);
            look.Cut = PackClass.Num(p, "cut", look.Cut, 0f, 0.5f);
            look.GrownCut = PackClass.Num(p, "grown_cut", look.GrownCut, look.Cut, 0.5f);
            look.Cooldown = PackClass.Num(p, "cooldown", look.Cooldown, 2f, 300f);
            // Cooldown runs the other way: the parsed base is the upper bound of grown_cooldown.
            // With cooldown at 30, the grown value stays within 2 to 30, so it is never longer
            // than the base.
            look.GrownCooldown = PackClass.Num(p, "grown_cooldown", look.GrownCooldown, 2f, look.Cooldown);
            look.Look = LegendDefinitions.Str(p, "look", look.Look);
            look.Sound = LegendDefinitions.Str(p, "sound", look.Sound);
            look.Tint = PackClass.Tone(p, "tint", look.Tint);
            look.Glow = PackClass.Num(p, "glow", look.Glow, 0f, 8f);
            return look;
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            // The as-cast yields null for a missing state or one of another type, and the method
            // then returns an empty string instead of throwing.
            LookAtMe look = state as LookAtMe;
            return look == null ? "" : look.Describe(item);
        }
    }

    internal sealed class ShortAndStoutClass : UlfhednarClass
    {
        internal const string Key = "short_and_stout";
        internal override string Name => Key;

        /// <summary>
        /// Above has a fixed range of 0.02 to 0.9 and no grown form. Stagger, Share and Most each
        /// set the lower bound of their grown value. Rest works like a cooldown and caps grown_rest
        /// at the parsed rest.
        /// </summary>
        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Worn(legend, Key, problems))
            {
                return null;
            }
            ShortAndStout stout = new ShortAndStout();
            stout.Stagger = PackClass.Num(p, "stagger", stout.Stagger, 0f, 0.9f);
            stout.GrownStagger = PackClass.Num(p, "grown_stagger", stout.GrownStagger, stout.Stagger, 0.9f);
            stout.Above = PackClass.Num(p, "above", stout.Above, 0.02f, 0.9f);
            stout.Share = PackClass.Num(p, "share", stout.Share, 0f, 3f);
            stout.GrownShare = PackClass.Num(p, "grown_share", stout.GrownShare, stout.Share, 4f);
            stout.Most = PackClass.Num(p, "most", stout.Most, 0f, 400f);
            stout.GrownMost = PackClass.Num(p, "grown_most", stout.GrownMost, stout.Most, 600f);
            stout.Lasts = PackClass.Num(p, "lasts", stout.Lasts, 1f, 60f);
            stout.Rest = PackClass.Num(p, "rest", stout.Rest, 0.5f, 60f);
            stout.GrownRest = PackClass.Num(p, "grown_rest", stout.GrownRest, 0.5f, stout.Rest);
            stout.Look = LegendDefinitions.Str(p, "look", stout.Look);
            stout.Strike = LegendDefinitions.Str(p, "strike", stout.Strike);
            stout.Sound = LegendDefinitions.Str(p, "sound", stout.Sound);
            stout.Tint = PackClass.Tone(p, "tint", stout.Tint);
            stout.Glow = PackClass.Num(p, "glow", stout.Glow, 0f, 8f);
            // Pvp is bounded to 0 to 1 with no grown form, the same as in Unbothered, PoniesOfDoom
            // and LaughItOff.
            stout.Pvp = PackClass.Num(p, "pvp", stout.Pvp, 0f, 1f);
            return stout;
        }

        /// <summary>
        /// Ignores both arguments and calls MelbelioSparkleguard.Calm, so it acts the same
        /// whichever legend or state is being forgotten.
        /// </summary>
        internal override void Forget(Legend legend, object state)
        {
            MelbelioSparkleguard.Calm();
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            ShortAndStout stout = state as ShortAndStout;
            return stout == null ? "" : stout.Describe(item);
        }
    }

    internal sealed class GlitterTrailClass : UlfhednarClass
    {
        internal const string Key = "glitter_trail";
        internal override string Name => Key;

        /// <summary>
        /// Follows the same order rule as the other classes. GlitterTrail reads no tint entry, and
        /// its base cooldown may go as low as 0.5 rather than 2.
        /// </summary>
        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Worn(legend, Key, problems))
            {
                return null;
            }
            GlitterTrail trail = new GlitterTrail();
            trail.Radius = PackClass.Num(p, "radius", trail.Radius, 0.5f, 6f);
            trail.GrownRadius = PackClass.Num(p, "grown_radius", trail.GrownRadius, trail.Radius, 8f);
            trail.Lasts = PackClass.Num(p, "lasts", trail.Lasts, 0.5f, 20f);
            trail.GrownLasts = PackClass.Num(p, "grown_lasts", trail.GrownLasts, trail.Lasts, 30f);
            trail.Slow = PackClass.Num(p, "slow", trail.Slow, 0f, 0.8f);
            trail.GrownSlow = PackClass.Num(p, "grown_slow", trail.GrownSlow, trail.Slow, 0.8f);
            trail.Cooldown = PackClass.Num(p, "cooldown", trail.Cooldown, 0.5f, 60f);
            trail.GrownCooldown = PackClass.Num(p, "grown_cooldown", trail.GrownCooldown, 0.5f, trail.Cooldown);
            trail.Look = LegendDefinitions.Str(p, "look", trail.Look);
            trail.Sound = LegendDefinitions.Str(p, "sound", trail.Sound);
            trail.Glow = PackClass.Num(p, "glow", trail.Glow, 0f, 8f);
            return trail;
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            GlitterTrail trail = state as GlitterTrail;
            return trail == null ? "" : trail.Describe(item);
        }
    }

    internal sealed class UnbotheredClass : UlfhednarClass
    {
        internal const string Key = "unbothered";
        internal override string Name => Key;

        /// <summary>
        /// Cooldown is read first because it caps grown_cooldown. Radius, damage and push each set
        /// the lower bound of their grown value.
        /// </summary>
        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Worn(legend, Key, problems))
            {
                return null;
            }
            Unbothered calm = new Unbothered();
            calm.Cooldown = PackClass.Num(p, "cooldown", calm.Cooldown, 1f, 120f);
            calm.GrownCooldown = PackClass.Num(p, "grown_cooldown", calm.GrownCooldown, 1f, calm.Cooldown);
            calm.Radius = PackClass.Num(p, "radius", calm.Radius, 1f, 20f);
            calm.GrownRadius = PackClass.Num(p, "grown_radius", calm.GrownRadius, calm.Radius, 30f);
            calm.Damage = PackClass.Num(p, "damage", calm.Damage, 0f, 500f);
            calm.GrownDamage = PackClass.Num(p, "grown_damage", calm.GrownDamage, calm.Damage, 1000f);
            calm.Push = PackClass.Num(p, "push", calm.Push, 0f, 300f);
            calm.GrownPush = PackClass.Num(p, "grown_push", calm.GrownPush, calm.Push, 400f);
            calm.Look = LegendDefinitions.Str(p, "look", calm.Look);
            calm.Ring = LegendDefinitions.Str(p, "ring", calm.Ring);
            calm.Sound = LegendDefinitions.Str(p, "sound", calm.Sound);
            calm.Tint = PackClass.Tone(p, "tint", calm.Tint);
            calm.Glow = PackClass.Num(p, "glow", calm.Glow, 0f, 8f);
            calm.Pvp = PackClass.Num(p, "pvp", calm.Pvp, 0f, 1f);
            return calm;
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            Unbothered calm = state as Unbothered;
            return calm == null ? "" : calm.Describe(item);
        }
    }

    internal sealed class PoniesOfDoomClass : UlfhednarClass
    {
        internal const string Key = "ponies_of_doom";
        internal override string Name => Key;

        /// <summary>
        /// Pieces is read with PackClass.Int and bounded to 1 to 4. Share and its grown form stay
        /// within 0 to 1, with grown_share at least the parsed share: share 0.3 gives grown_share a
        /// range of 0.3 to 1.
        /// </summary>
        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Worn(legend, Key, problems))
            {
                return null;
            }
            PoniesOfDoom set = new PoniesOfDoom();
            set.Set = LegendDefinitions.Str(p, "set", set.Set);
            set.Pieces = PackClass.Int(p, "pieces", set.Pieces, 1, 4);
            set.Share = PackClass.Num(p, "share", set.Share, 0f, 1f);
            set.GrownShare = PackClass.Num(p, "grown_share", set.GrownShare, set.Share, 1f);
            set.Pvp = PackClass.Num(p, "pvp", set.Pvp, 0f, 1f);
            return set;
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            PoniesOfDoom set = state as PoniesOfDoom;
            return set == null ? "" : set.Describe(item);
        }
    }

    internal sealed class LaughItOffClass : UlfhednarClass
    {
        internal const string Key = "laugh_it_off";
        internal override string Name => Key;

        /// <summary>
        /// Kills is the only count whose base caps its grown value, so grown_kills stays within 1
        /// to kills, while unicorns sets the floor of grown_unicorns. For example, kills 20 and
        /// unicorns 3 give grown_kills 1 to 20 and grown_unicorns 3 to 12. Each width, length,
        /// heal, big, damage and push value likewise bounds its grown form from below.
        /// </summary>
        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Worn(legend, Key, problems))
            {
                return null;
            }
            LaughItOff set = new LaughItOff();
            set.Set = LegendDefinitions.Str(p, "set", set.Set);
            set.Pieces = PackClass.Int(p, "pieces", set.Pieces, 1, 4);
            set.Heal = PackClass.Num(p, "heal", set.Heal, 0f, 0.2f);
            set.GrownHeal = PackClass.Num(p, "grown_heal", set.GrownHeal, set.Heal, 0.2f);
            set.Low = PackClass.Num(p, "low", set.Low, 0.05f, 0.9f);
            set.Big = PackClass.Num(p, "big", set.Big, 0f, 0.5f);
            set.GrownBig = PackClass.Num(p, "grown_big", set.GrownBig, set.Big, 0.5f);
            set.Kills = PackClass.Int(p, "kills", set.Kills, 1, 100);
            set.GrownKills = PackClass.Int(p, "grown_kills", set.GrownKills, 1, set.Kills);
            set.Unicorns = PackClass.Int(p, "unicorns", set.Unicorns, 1, 12);
            set.GrownUnicorns = PackClass.Int(p, "grown_unicorns", set.GrownUnicorns, set.Unicorns, 12);
            set.Damage = PackClass.Num(p, "damage", set.Damage, 0f, 600f);
            set.GrownDamage = PackClass.Num(p, "grown_damage", set.GrownDamage, set.Damage, 1200f);
            set.Width = PackClass.Num(p, "width", set.Width, 2f, 30f);
            set.GrownWidth = PackClass.Num(p, "grown_width", set.GrownWidth, set.Width, 40f);
            set.Length = PackClass.Num(p, "length", set.Length, 4f, 40f);
            set.GrownLength = PackClass.Num(p, "grown_length", set.GrownLength, set.Length, 60f);
            set.Push = PackClass.Num(p, "push", set.Push, 0f, 300f);
            set.GrownPush = PackClass.Num(p, "grown_push", set.GrownPush, set.Push, 400f);
            set.Mend = LegendDefinitions.Str(p, "mend", set.Mend);
            set.Sound = LegendDefinitions.Str(p, "sound", set.Sound);
            set.Tint = PackClass.Tone(p, "tint", set.Tint);
            set.Pvp = PackClass.Num(p, "pvp", set.Pvp, 0f, 1f);
            return set;
        }

        /// <summary>
        /// Makes the same argument-free call as ShortAndStoutClass.Forget.
        /// </summary>
        internal override void Forget(Legend legend, object state)
        {
            MelbelioSparkleguard.Calm();
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            // As in the other classes, a state of the wrong type or a null state yields an empty
            // string.
            LaughItOff set = state as LaughItOff;
            return set == null ? "" : set.Describe(item);
        }
    }
}
