/*
 * Turns a legend's parameter dictionary into the state object of one of five barrow powers, then
 * hands that state back for forging, describing and forgetting. Each power class reads its numbers
 * through the clamped readers in MoundClass and its strings unchanged, builds a fresh state object
 * in Attach and returns it; the other overrides cast the state they receive back to that type and
 * delegate to it. When the cast fails, Forge and Describe give an empty string and Forget does
 * nothing. Only the mound call refuses a legend in a slot.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// What the barrow powers share when they read their settings.
    ///
    /// <see cref="Shipped"/> refuses a legend that sits in a slot rather than being a shipped
    /// legendary, for powers that make a new network prefab. Every number a power reads is
    /// clamped to the range the power allows.
    /// </summary>
    internal abstract class MoundClass : LegendPowerClass
    {
        /// <summary>
        /// Any slot of 0 or below counts as shipped and passes; a positive slot adds one line
        /// naming the legend id and the power to problems and fails, so problems must not be null.
        /// </summary>
        protected static bool Shipped(Legend legend, string name, List<string> problems)
        {
            if (legend.Slot <= 0) return true;
            problems.Add("legend " + legend.Id + " " + name + " makes a new network prefab, so it works only on a shipped legendary, not in a slot");
            return false;
        }

        /// <summary>
        /// The field's current value is passed in as the lookup's default, and the result is
        /// clamped either way; for example a share of 5 on the mound call comes back as 3, and a
        /// speed of 2 as 6.
        /// </summary>
        protected static float Num(Dictionary<string, object> p, string key, float now, float low, float high)
        {
            return Mathf.Clamp(LegendDefinitions.Num(p, key, now), low, high);
        }

        protected static int Int(Dictionary<string, object> p, string key, int now, int low, int high)
        {
            // Same as Num for whole numbers, using the int Clamp, so a mound call most of 12 is
            // kept at 8.
            return Mathf.Clamp(LegendDefinitions.Int(p, key, now), low, high);
        }
    }

    /// <summary>
    /// The mound call: works only on a shipped legendary, and puts out the old staff's lights
    /// when it is forged.
    /// </summary>
    internal sealed class MoundCallClass : MoundClass
    {
        internal const string Key = "mound_call";

        /// <summary>
        /// The key doubles as the power's name and as the name in the slot refusal message.
        /// </summary>
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // The slot check comes first: a refused legend gets no state, so this class's Forge
            // and Describe return empty text for it.
            if (!Shipped(legend, Key, problems)) return null;
            MoundCall call = new MoundCall();
            call.Share = Num(p, "share", call.Share, 0f, 3f);
            call.Speed = Num(p, "speed", call.Speed, 6f, 80f);
            call.Arc = Num(p, "arc", call.Arc, 0f, 0.8f);
            call.Gravity = Num(p, "gravity", call.Gravity, 0f, 30f);
            call.Range = Num(p, "range", call.Range, 4f, 80f);
            call.Radius = Num(p, "radius", call.Radius, 1f, 12f);
            call.Window = Num(p, "window", call.Window, 5f, 180f);
            call.Most = Int(p, "most", call.Most, 1, 8);
            call.Life = Num(p, "life", call.Life, 3f, 90f);
            call.Blast = Num(p, "blast", call.Blast, 0f, 10f);
            call.BurstShare = Num(p, "burst_share", call.BurstShare, 0f, 3f);
            call.Push = Num(p, "push", call.Push, 0f, 300f);
            call.Eitr = Num(p, "eitr", call.Eitr, 0f, 100f);
            // Text settings are only looked up, never range checked; each keeps the field's value
            // as its default.
            call.Source = LegendDefinitions.Str(p, "source", call.Source);
            call.Skull = LegendDefinitions.Str(p, "skull", call.Skull);
            call.Cast = LegendDefinitions.Str(p, "cast", call.Cast);
            call.Land = LegendDefinitions.Str(p, "land", call.Land);
            call.Crack = LegendDefinitions.Str(p, "crack", call.Crack);
            call.Rise = LegendDefinitions.Str(p, "rise", call.Rise);
            call.Raise = LegendDefinitions.Str(p, "raise", call.Raise);
            return call;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            MoundCall call = state as MoundCall;
            if (call == null) return "";
            // Hush runs before call.Forge because it is its own statement; its count is appended
            // only when above zero, written with the invariant culture, so 3 gives ", 3 of the old
            // staff's lights put out".
            int went = DraugaLooks.Hush(prefab, legend);
            return call.Forge(legend, shared) + (went > 0 ? ", " + went.ToString(global::System.Globalization.CultureInfo.InvariantCulture) + " of the old staff's lights put out" : "");
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            MoundCall call = state as MoundCall;
            // Text is returned only once the state's Made is non-null; before that the item gets
            // an empty description.
            return call != null && call.Made != null ? call.Describe(item) : "";
        }
    }

    /// <summary>
    /// Unlike the mound call, this power does not check Shipped, so its state is built for a legend
    /// in a slot as well; it also overrides Forget, which the mound call does not.
    /// </summary>
    internal sealed class HangedMansWordsClass : MoundClass
    {
        internal const string Key = "hanged_mans_words";

        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            HangedMansWords words = new HangedMansWords();
            words.Hold = Num(p, "hold", words.Hold, 0.2f, 3f);
            words.Radius = Num(p, "radius", words.Radius, 4f, 30f);
            words.Lasts = Num(p, "lasts", words.Lasts, 2f, 60f);
            // Peel is a whole number from 1 to 3, read with Int rather than Num.
            words.Peel = Int(p, "peel", words.Peel, 1, 3);
            words.Life = Num(p, "life", words.Life, 1f, 60f);
            words.Stamina = Num(p, "stamina", words.Stamina, 0f, 100f);
            words.Eitr = Num(p, "eitr", words.Eitr, 0f, 150f);
            words.Cooldown = Num(p, "cooldown", words.Cooldown, 1f, 120f);
            words.Ring = LegendDefinitions.Str(p, "ring", words.Ring);
            words.Voice = LegendDefinitions.Str(p, "voice", words.Voice);
            words.Sound = LegendDefinitions.Str(p, "sound", words.Sound);
            words.Ghost = LegendDefinitions.Str(p, "ghost", words.Ghost);
            return words;
        }

        /// <summary>
        /// Forget reaches the state only if it really is this power's type; anything else is
        /// ignored by the null-conditional call.
        /// </summary>
        internal override void Forget(Legend legend, object state)
        {
            (state as HangedMansWords)?.Forget();
        }

        /// <summary>
        /// Forging this power passes neither the prefab nor the shared data on; only the state's
        /// own text comes back.
        /// </summary>
        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            HangedMansWords words = state as HangedMansWords;
            return words == null ? "" : words.Forge();
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            HangedMansWords words = state as HangedMansWords;
            return words == null ? "" : words.Describe(item);
        }
    }

    /// <summary>
    /// Skips the slot check like the powers around it, but has no Forget override, unlike them.
    /// </summary>
    internal sealed class GraveSpikeClass : MoundClass
    {
        internal const string Key = "grave_spike";

        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            GraveSpike spike = new GraveSpike();
            spike.Share = Num(p, "share", spike.Share, 0f, 4f);
            spike.Range = Num(p, "range", spike.Range, 3f, 60f);
            spike.Hold = Num(p, "hold", spike.Hold, 0f, 6f);
            // Bosses get their own hold cap, 0 to 4, separate from the 0 to 6 range of the
            // ordinary hold.
            spike.BossHold = Num(p, "boss_hold", spike.BossHold, 0f, 4f);
            spike.Height = Num(p, "height", spike.Height, 0.5f, 6f);
            spike.Push = Num(p, "push", spike.Push, 0f, 300f);
            spike.Stagger = Num(p, "stagger", spike.Stagger, 0f, 20f);
            spike.Eitr = Num(p, "eitr", spike.Eitr, 0f, 100f);
            spike.Cooldown = Num(p, "cooldown", spike.Cooldown, 0.2f, 30f);
            spike.Look = LegendDefinitions.Str(p, "look", spike.Look);
            spike.Sound = LegendDefinitions.Str(p, "sound", spike.Sound);
            spike.Hit = LegendDefinitions.Str(p, "hit", spike.Hit);
            spike.Pin = LegendDefinitions.Str(p, "pin", spike.Pin);
            return spike;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            GraveSpike spike = state as GraveSpike;
            return spike == null ? "" : spike.Forge();
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            GraveSpike spike = state as GraveSpike;
            return spike == null ? "" : spike.Describe(item);
        }
    }

    internal sealed class TheDeadMarchClass : MoundClass
    {
        internal const string Key = "the_dead_march";

        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            TheDeadMarch march = new TheDeadMarch();
            march.Extend = Num(p, "extend", march.Extend, 0f, 30f);
            march.Gain = Num(p, "gain", march.Gain, 0f, 1f);
            // Here Most is a float from 0 to 4 read with Num, while the mound call and the muster
            // read theirs as whole numbers.
            march.Most = Num(p, "most", march.Most, 0f, 4f);
            // Chain must be at least 2 and at most 60; a configured 1 is raised to 2.
            march.Chain = Int(p, "chain", march.Chain, 2, 60);
            march.Endless = Num(p, "endless", march.Endless, 10f, 900f);
            march.Look = LegendDefinitions.Str(p, "look", march.Look);
            march.Sound = LegendDefinitions.Str(p, "sound", march.Sound);
            return march;
        }

        internal override void Forget(Legend legend, object state)
        {
            (state as TheDeadMarch)?.Forget();
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            TheDeadMarch march = state as TheDeadMarch;
            return march == null ? "" : march.Forge();
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            TheDeadMarch march = state as TheDeadMarch;
            return march == null ? "" : march.Describe(item);
        }
    }

    /// <summary>
    /// Like every power here except the mound call, it skips the slot check; its Forget forwards to
    /// the state's own Forget.
    /// </summary>
    internal sealed class ValfodrsMusterClass : MoundClass
    {
        internal const string Key = "valfodrs_muster";

        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            ValfodrsMuster muster = new ValfodrsMuster();
            muster.Hold = Num(p, "hold", muster.Hold, 0.2f, 4f);
            muster.Radius = Num(p, "radius", muster.Radius, 5f, 80f);
            muster.Window = Num(p, "window", muster.Window, 10f, 600f);
            // The muster allows up to 40 here, where the mound call caps its Most at 8.
            muster.Most = Int(p, "most", muster.Most, 1, 40);
            muster.Lasts = Num(p, "lasts", muster.Lasts, 3f, 120f);
            // Gap is clamped to 0 to 0.5, the narrowest numeric range in this power.
            muster.Gap = Num(p, "gap", muster.Gap, 0f, 0.5f);
            muster.Stamina = Num(p, "stamina", muster.Stamina, 0f, 100f);
            muster.Eitr = Num(p, "eitr", muster.Eitr, 0f, 200f);
            muster.Cooldown = Num(p, "cooldown", muster.Cooldown, 1f, 300f);
            muster.Charge = LegendDefinitions.Str(p, "charge", muster.Charge);
            muster.Rise = LegendDefinitions.Str(p, "rise", muster.Rise);
            muster.Sound = LegendDefinitions.Str(p, "sound", muster.Sound);
            muster.Ring = LegendDefinitions.Str(p, "ring", muster.Ring);
            return muster;
        }

        internal override void Forget(Legend legend, object state)
        {
            (state as ValfodrsMuster)?.Forget();
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            ValfodrsMuster muster = state as ValfodrsMuster;
            return muster == null ? "" : muster.Forge();
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            // An unrecognised state gives an empty description rather than an error.
            ValfodrsMuster muster = state as ValfodrsMuster;
            return muster == null ? "" : muster.Describe(item);
        }
    }
}
