/*
 * Defines pack classes that each turn a parameter dictionary into a configured power object and
 * later hand that object back to it for forging and description. Attach starts from the object's
 * defaults and overrides each field from p through the Int, Num, Tone and Str helpers. Its result
 * comes back as state to Forge and Describe, which cast it back and return an empty string when
 * the cast gives null. Two classes first check Shipped with their Key and return null when it
 * fails, so their later Forge and Describe calls produce empty text.
 */
using System.Collections.Generic;

namespace CysaRa.Content
{
    internal sealed class SoulVolleyClass : PackClass
    {
        /// <summary>
        /// The same constant serves as Name and as the name checked by Shipped.
        /// </summary>
        internal const string Key = "soul_volley";
        internal override string Name { get { return Key; } }
        internal override object Attach(Legend L, Dictionary<string, object> p, List<string> problems)
        {
            // When Shipped fails, nothing is built. The null result then makes Forge and Describe
            // return an empty string.
            if (!Shipped(L, Key, problems)) return null;
            SoulVolley V = new SoulVolley();
            V.Souls = Int(p, "souls", V.Souls, 1, 8);
            // Each grown value is read after its base and takes the base just read as its lower
            // limit, so the order of these lines matters. Reading a grown value first would
            // compare it against the default base instead of the configured one.
            V.GrownSouls = Int(p, "grown_souls", V.GrownSouls, V.Souls, 12);
            V.Turn = Num(p, "turn", V.Turn, 0.5f, 30f);
            V.GrownTurn = Num(p, "grown_turn", V.GrownTurn, V.Turn, 40f);
            V.Seek = Num(p, "seek", V.Seek, 4f, 80f);
            V.GrownSeek = Num(p, "grown_seek", V.GrownSeek, V.Seek, 120f);
            V.Share = Num(p, "share", V.Share, 0f, 3f);
            V.Speed = Num(p, "speed", V.Speed, 5f, 120f);
            V.Spread = Num(p, "spread", V.Spread, 0f, 45f);
            V.Glow = Num(p, "glow", V.Glow, 0f, 8f);
            // The colour is read under the key "tint" into the field Tone.
            V.Tone = Tone(p, "tint", V.Tone);
            return V;
        }
        internal override string Forge(UnityEngine.GameObject prefab, ItemDrop.ItemData.SharedData shared,
            Legend L, object state)
        {
            // state is whatever Attach returned for this legend; a null state or one of another
            // type gives an empty string rather than an exception.
            SoulVolley V = state as SoulVolley;
            return V == null ? "" : V.Forge(shared, L);
        }
        internal override string Describe(ItemDrop.ItemData item, Legend L, object state)
        {
            SoulVolley V = state as SoulVolley;
            // The description also needs SoulVolley's Made field to be set; until then the text is
            // empty.
            return V == null || V.Made == null ? "" : V.Describe(item);
        }
    }

    internal sealed class SoulChainClass : PackClass
    {
        internal const string Key = "soul_chain";
        internal override string Name { get { return Key; } }
        internal override object Attach(Legend L, Dictionary<string, object> p, List<string> problems)
        {
            // Unlike SoulVolleyClass, no Shipped check runs here, so a SoulChain is always built
            // and Attach never returns null.
            SoulChain C = new SoulChain();
            C.Links = Int(p, "links", C.Links, 1, 12);
            // The same order rule applies: GrownLinks takes the Links just read as its lower
            // limit, and GrownRadius takes Radius.
            C.GrownLinks = Int(p, "grown_links", C.GrownLinks, C.Links, 16);
            C.Radius = Num(p, "radius", C.Radius, 1f, 30f);
            C.GrownRadius = Num(p, "grown_radius", C.GrownRadius, C.Radius, 40f);
            C.Lasts = Num(p, "lasts", C.Lasts, 1f, 30f);
            C.Echo = Num(p, "echo", C.Echo, 0f, 1f);
            C.Reach = Num(p, "reach", C.Reach, 4f, 80f);
            C.Cooldown = Num(p, "cooldown", C.Cooldown, 0.5f, 120f);
            C.Eitr = Num(p, "eitr", C.Eitr, 0f, 200f);
            // Str takes only the key and the current value, with no range.
            C.Look = LegendDefinitions.Str(p, "look", C.Look);
            C.Sound = LegendDefinitions.Str(p, "sound", C.Sound);
            C.Tone = Tone(p, "tint", C.Tone);
            return C;
        }
        /// <summary>
        /// Forget ignores L and state and calls DraririoValgaldr.Forget() whatever the legend.
        /// </summary>
        internal override void Forget(Legend L, object state) { DraririoValgaldr.Forget(); }
        internal override string Forge(UnityEngine.GameObject prefab, ItemDrop.ItemData.SharedData shared,
            Legend L, object state)
        {
            SoulChain C = state as SoulChain;
            // SoulChain.Forge takes no arguments, so prefab, shared and L go unused here.
            return C == null ? "" : C.Forge();
        }
        internal override string Describe(ItemDrop.ItemData item, Legend L, object state)
        {
            SoulChain C = state as SoulChain;
            return C == null ? "" : C.Describe(item);
        }
    }

    internal sealed class SoulTapClass : PackClass
    {
        internal const string Key = "soul_tap";
        internal override string Name { get { return Key; } }
        internal override object Attach(Legend L, Dictionary<string, object> p, List<string> problems)
        {
            // No Shipped check here. Every field has a fixed range except GrownShare, which is
            // read after Share so it can use Share as its lower limit.
            SoulTap T = new SoulTap();
            T.Every = Num(p, "every", T.Every, 0.25f, 10f);
            T.Share = Num(p, "share", T.Share, 0f, 2f);
            T.GrownShare = Num(p, "grown_share", T.GrownShare, T.Share, 3f);
            T.Heal = Num(p, "heal", T.Heal, 0f, 2f);
            return T;
        }
        internal override string Forge(UnityEngine.GameObject prefab, ItemDrop.ItemData.SharedData shared,
            Legend L, object state)
        {
            SoulTap T = state as SoulTap;
            return T == null ? "" : T.Forge();
        }
        internal override string Describe(ItemDrop.ItemData item, Legend L, object state)
        {
            SoulTap T = state as SoulTap;
            // Of these classes, only SoulTap's description is passed the legend as well as the
            // item.
            return T == null ? "" : T.Describe(item, L);
        }
    }

    internal sealed class BloodRitualClass : PackClass
    {
        internal const string Key = "blood_ritual";
        internal override string Name { get { return Key; } }
        internal override object Attach(Legend L, Dictionary<string, object> p, List<string> problems)
        {
            // BloodRitual has no grown pairs, so no read depends on another and the order of these
            // reads is free.
            BloodRitual R = new BloodRitual();
            R.Hold = Num(p, "hold", R.Hold, 0.2f, 4f);
            R.Price = Num(p, "price", R.Price, 0f, 0.9f);
            R.Lasts = Num(p, "lasts", R.Lasts, 1f, 60f);
            R.NovaRadius = Num(p, "nova_radius", R.NovaRadius, 0f, 30f);
            R.NovaShare = Num(p, "nova_share", R.NovaShare, 0f, 5f);
            R.Circle = Num(p, "circle", R.Circle, 0.5f, 10f);
            R.Look = LegendDefinitions.Str(p, "look", R.Look);
            R.Sound = LegendDefinitions.Str(p, "sound", R.Sound);
            return R;
        }
        internal override string Forge(UnityEngine.GameObject prefab, ItemDrop.ItemData.SharedData shared,
            Legend L, object state)
        {
            BloodRitual R = state as BloodRitual;
            return R == null ? "" : R.Forge();
        }
        internal override string Describe(ItemDrop.ItemData item, Legend L, object state)
        {
            BloodRitual R = state as BloodRitual;
            // No item is passed here, so nothing item-specific, such as growth, reaches this
            // description from this call.
            return R == null ? "" : R.Describe();
        }
    }

    internal sealed class RaiseMorgenClass : PackClass
    {
        internal const string Key = "raise_the_morgen";
        internal override string Name { get { return Key; } }
        internal override object Attach(Legend L, Dictionary<string, object> p, List<string> problems)
        {
            // Gated by Shipped, like SoulVolleyClass; on failure nothing is read from p.
            if (!Shipped(L, Key, problems)) return null;
            RaiseMorgen R = new RaiseMorgen();
            R.Hold = Num(p, "hold", R.Hold, 0.3f, 5f);
            R.Price = Num(p, "price", R.Price, 0f, 0.9f);
            R.Cooldown = Num(p, "cooldown", R.Cooldown, 5f, 3600f);
            R.Lasts = Num(p, "lasts", R.Lasts, 5f, 1800f);
            // GrownLasts and GrownHealth are each read after their base and take it as their lower
            // limit.
            R.GrownLasts = Num(p, "grown_lasts", R.GrownLasts, R.Lasts, 3600f);
            R.Health = Num(p, "health", R.Health, 0.1f, 10f);
            R.GrownHealth = Num(p, "grown_health", R.GrownHealth, R.Health, 20f);
            R.Ahead = Num(p, "ahead", R.Ahead, 1f, 10f);
            R.Demon = LegendDefinitions.Str(p, "demon", R.Demon);
            R.Rise = LegendDefinitions.Str(p, "rise", R.Rise);
            R.Vanish = LegendDefinitions.Str(p, "vanish", R.Vanish);
            R.Sound = LegendDefinitions.Str(p, "sound", R.Sound);
            // Skin and Eyes both come through Tone, under the keys "skin" and "eyes".
            R.Skin = Tone(p, "skin", R.Skin);
            R.Eyes = Tone(p, "eyes", R.Eyes);
            R.Glow = Num(p, "glow", R.Glow, 0f, 8f);
            return R;
        }
        internal override string Forge(UnityEngine.GameObject prefab, ItemDrop.ItemData.SharedData shared,
            Legend L, object state)
        {
            RaiseMorgen R = state as RaiseMorgen;
            return R == null ? "" : R.Forge(L);
        }
        internal override string Describe(ItemDrop.ItemData item, Legend L, object state)
        {
            RaiseMorgen R = state as RaiseMorgen;
            // As with SoulVolley, a description needs both a RaiseMorgen state and a set Made.
            return R == null || R.Made == null ? "" : R.Describe(item);
        }
    }
}
