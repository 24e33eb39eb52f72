/*
 * Reads a pack's life_slash parameters into a LifeSlash whose own fields supply the defaults, and
 * returns it as state. Forge and Describe forward to that state only when its type matches, and
 * give an empty string otherwise.
 */
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class LifeSlashClass : PackClass
    {
        internal const string Key = "life_slash";

        internal override string Name => Key;

        internal override object Attach(Legend legend, System.Collections.Generic.Dictionary<string, object> p,
            System.Collections.Generic.List<string> problems)
        {
            var s = new LifeSlash();
            s.Every = Int(p, "every", s.Every, 1, 12);
            s.Window = Num(p, "window", s.Window, 1f, 30f);
            s.Share = Num(p, "share", s.Share, 0f, 1f);
            // Each grown_ value takes its base value as its lower bound, so the share, cap and
            // lasts pairs can't invert. Share and GrownShare both top out at 1.
            s.GrownShare = Num(p, "grown_share", s.GrownShare, s.Share, 1f);
            s.Cap = Num(p, "cap", s.Cap, 0f, 200f);
            s.GrownCap = Num(p, "grown_cap", s.GrownCap, s.Cap, 300f);
            s.Bleed = Num(p, "bleed", s.Bleed, 0f, 0.5f);
            s.Lasts = Num(p, "lasts", s.Lasts, 0f, 20f);
            s.GrownLasts = Num(p, "grown_lasts", s.GrownLasts, s.Lasts, 30f);
            s.Pvp = Num(p, "pvp", s.Pvp, 0f, 1f);
            s.Look = LegendDefinitions.Str(p, "look", s.Look);
            s.Sound = LegendDefinitions.Str(p, "sound", s.Sound);
            s.Spill = LegendDefinitions.Str(p, "spill", s.Spill);
            return s;
        }

        /// <summary>
        /// Forget ignores both the legend and the state and only calls WeltetiaWayfinder.Forget.
        /// </summary>
        internal override void Forget(Legend legend, object state) => WeltetiaWayfinder.Forget();

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
            => state is LifeSlash s ? s.Forge() : "";

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
            => state is LifeSlash s ? s.Describe(item) : "";
    }
}
