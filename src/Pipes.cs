/*
 * Turns a legend's parameter dictionary into a typed state object for one of four pipe kinds, then
 * routes later calls back to that object. Attach builds a fresh LanternFlare, StockSmash, Haglskot
 * or Gjallarskot and reads each setting from p through PipeClass.Num, PipeClass.Int or
 * LegendDefinitions.Str. The returned object is the state handed back to Forget, Forge and
 * Describe. Each of those downcasts it with "as", so a null or foreign state does nothing or
 * yields an empty string. Haglskot and Gjallarskot are first gated by PipeClass.Shipped and can
 * return null from Attach.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Pipe kind registered under "lantern_flare"; its state object is a LanternFlare.
    /// </summary>
    internal sealed class LanternFlareClass : PipeClass
    {
        internal const string Key = "lantern_flare";
        internal override string Name { get { return Key; } }

        /// <summary>
        /// Each field's own constructed value is passed in as the fallback, together with a lower
        /// and upper bound; share, for example, is bounded to 0..3. This class never adds to
        /// problems and never returns null.
        /// </summary>
        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            var pipe = new LanternFlare();
            pipe.Share = PipeClass.Num(p, "share", pipe.Share, 0f, 3f);
            pipe.Radius = PipeClass.Num(p, "radius", pipe.Radius, 2f, 30f);
            pipe.Push = PipeClass.Num(p, "push", pipe.Push, 0f, 600f);
            pipe.Stagger = PipeClass.Num(p, "stagger", pipe.Stagger, 0f, 20f);
            pipe.At = PipeClass.Num(p, "at", pipe.At, 0.05f, 0.95f);
            pipe.Cooldown = PipeClass.Num(p, "cooldown", pipe.Cooldown, 0f, 60f);
            // The element text is read with an empty fallback and handed to Bite together with the
            // legend's own element, so the result can depend on the legend.
            pipe.Element = LegendDefinitions.Bite(LegendDefinitions.Str(p, "element", ""), legend.Element);
            pipe.Look = LegendDefinitions.Str(p, "look", pipe.Look);
            pipe.Sound = LegendDefinitions.Str(p, "sound", pipe.Sound);
            pipe.Hit = LegendDefinitions.Str(p, "hit", pipe.Hit);
            return pipe;
        }

        /// <summary>
        /// Forget runs only when the state really is a LanternFlare; a null or other state is
        /// ignored.
        /// </summary>
        internal override void Forget(Legend legend, object state)
        {
            var pipe = state as LanternFlare;
            if (pipe != null) pipe.Forget();
        }

        /// <summary>
        /// prefab and shared are not used here; the text comes only from the LanternFlare state.
        /// </summary>
        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            var pipe = state as LanternFlare;
            return pipe == null ? "" : pipe.Forge();
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            var pipe = state as LanternFlare;
            return pipe == null ? "" : pipe.Describe(item);
        }
    }

    /// <summary>
    /// Pipe kind registered under "stock_smash"; its state object is a StockSmash.
    /// </summary>
    internal sealed class StockSmashClass : PipeClass
    {
        internal const string Key = "stock_smash";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            var pipe = new StockSmash();
            pipe.Share = PipeClass.Num(p, "share", pipe.Share, 0f, 3f);
            pipe.Range = PipeClass.Num(p, "range", pipe.Range, 1f, 12f);
            pipe.Angle = PipeClass.Num(p, "angle", pipe.Angle, 10f, 180f);
            pipe.Push = PipeClass.Num(p, "push", pipe.Push, 0f, 600f);
            pipe.Stagger = PipeClass.Num(p, "stagger", pipe.Stagger, 0f, 20f);
            pipe.Stamina = PipeClass.Num(p, "stamina", pipe.Stamina, 0f, 100f);
            pipe.Cooldown = PipeClass.Num(p, "cooldown", pipe.Cooldown, 0f, 30f);
            pipe.Refund = PipeClass.Num(p, "refund", pipe.Refund, 0f, 3f);
            // Most is the only integer setting here, bounded to 0..20; the rest are floats.
            pipe.Most = PipeClass.Int(p, "most", pipe.Most, 0, 20);
            pipe.Swing = LegendDefinitions.Str(p, "swing", pipe.Swing);
            pipe.Sound = LegendDefinitions.Str(p, "sound", pipe.Sound);
            pipe.Look = LegendDefinitions.Str(p, "look", pipe.Look);
            return pipe;
        }

        internal override void Forget(Legend legend, object state)
        {
            var pipe = state as StockSmash;
            if (pipe != null) pipe.Forget();
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            var pipe = state as StockSmash;
            return pipe == null ? "" : pipe.Forge();
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            var pipe = state as StockSmash;
            return pipe == null ? "" : pipe.Describe(item);
        }
    }

    /// <summary>
    /// Pipe kind registered under "haglskot"; its state is a Haglskot, and Attach succeeds only
    /// when Shipped allows it.
    /// </summary>
    internal sealed class HaglskotClass : PipeClass
    {
        internal const string Key = "haglskot";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // When Shipped refuses, no state is built and the null that is returned makes Forget a
            // no-op and Forge and Describe return "".
            if (!PipeClass.Shipped(legend, Key, problems)) return null;
            var pipe = new Haglskot();
            // Hits starts at 2 rather than 1, and shards at 1, so neither can be zero.
            pipe.Hits = PipeClass.Int(p, "hits", pipe.Hits, 2, 20);
            pipe.Window = PipeClass.Num(p, "window", pipe.Window, 1f, 60f);
            pipe.Shards = PipeClass.Int(p, "shards", pipe.Shards, 1, 24);
            pipe.Share = PipeClass.Num(p, "share", pipe.Share, 0f, 2f);
            pipe.Cone = PipeClass.Num(p, "cone", pipe.Cone, 1f, 90f);
            pipe.Speed = PipeClass.Num(p, "speed", pipe.Speed, 10f, 200f);
            pipe.Life = PipeClass.Num(p, "life", pipe.Life, 0.1f, 5f);
            pipe.Push = PipeClass.Num(p, "push", pipe.Push, 0f, 300f);
            pipe.Element = LegendDefinitions.Bite(LegendDefinitions.Str(p, "element", ""), legend.Element);
            pipe.Source = LegendDefinitions.Str(p, "source", pipe.Source);
            pipe.Look = LegendDefinitions.Str(p, "look", pipe.Look);
            pipe.Sound = LegendDefinitions.Str(p, "sound", pipe.Sound);
            return pipe;
        }

        internal override void Forget(Legend legend, object state)
        {
            var pipe = state as Haglskot;
            if (pipe != null) pipe.Forget();
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            var pipe = state as Haglskot;
            // Unlike the first two kinds, Forge here passes the legend into the state object.
            return pipe == null ? "" : pipe.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            var pipe = state as Haglskot;
            // Describe also returns "" while Made is null, so asking for text before Made is set
            // gives nothing.
            return pipe == null || pipe.Made == null ? "" : pipe.Describe(item);
        }
    }

    /// <summary>
    /// Pipe kind registered under "gjallarskot"; its state is a Gjallarskot, gated by Shipped like
    /// Haglskot.
    /// </summary>
    internal sealed class GjallarskotClass : PipeClass
    {
        internal const string Key = "gjallarskot";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!PipeClass.Shipped(legend, Key, problems)) return null;
            var pipe = new Gjallarskot();
            pipe.Hold = PipeClass.Num(p, "hold", pipe.Hold, 0.2f, 6f);
            pipe.Share = PipeClass.Num(p, "share", pipe.Share, 0f, 8f);
            pipe.Range = PipeClass.Num(p, "range", pipe.Range, 20f, 220f);
            pipe.Speed = PipeClass.Num(p, "speed", pipe.Speed, 20f, 300f);
            pipe.Scale = PipeClass.Num(p, "scale", pipe.Scale, 0.5f, 6f);
            pipe.Push = PipeClass.Num(p, "push", pipe.Push, 0f, 600f);
            // Bolts may be 0, and bolt_share and gap are read independently of that count.
            pipe.Bolts = PipeClass.Int(p, "bolts", pipe.Bolts, 0, 16);
            pipe.BoltShare = PipeClass.Num(p, "bolt_share", pipe.BoltShare, 0f, 3f);
            pipe.Gap = PipeClass.Num(p, "gap", pipe.Gap, 0.02f, 2f);
            pipe.Height = PipeClass.Num(p, "height", pipe.Height, 4f, 60f);
            pipe.Stamina = PipeClass.Num(p, "stamina", pipe.Stamina, 0f, 150f);
            pipe.Cooldown = PipeClass.Num(p, "cooldown", pipe.Cooldown, 0f, 300f);
            pipe.Element = LegendDefinitions.Bite(LegendDefinitions.Str(p, "element", ""), legend.Element);
            pipe.Source = LegendDefinitions.Str(p, "source", pipe.Source);
            pipe.Bolt = LegendDefinitions.Str(p, "bolt", pipe.Bolt);
            pipe.Charge = LegendDefinitions.Str(p, "charge", pipe.Charge);
            pipe.Launch = LegendDefinitions.Str(p, "launch", pipe.Launch);
            pipe.Sound = LegendDefinitions.Str(p, "sound", pipe.Sound);
            pipe.Land = LegendDefinitions.Str(p, "land", pipe.Land);
            return pipe;
        }

        internal override void Forget(Legend legend, object state)
        {
            var pipe = state as Gjallarskot;
            if (pipe != null) pipe.Forget();
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            var pipe = state as Gjallarskot;
            return pipe == null ? "" : pipe.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            var pipe = state as Gjallarskot;
            // Same Made guard as Haglskot, but this Describe also receives the legend.
            return pipe == null || pipe.Made == null ? "" : pipe.Describe(item, legend);
        }
    }
}
