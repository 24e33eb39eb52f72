/*
 * Builds a HuginMunin rule from a legend's parameter dictionary when the hugin_munin class is
 * attached, and clears marks on removal. Attach checks the piece is worn, then fills each setting
 * from the dictionary, passing a range for each. Describe hands the text to the rule kept as
 * state.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using CysaRa.Api;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class HuginMuninClass : UlfhednarClass
    {
        internal const string Key = "hugin_munin";

        internal override string Name => Key;

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // When Worn reports false, no rule is built and null is returned as the state.
            if (!Worn(legend, Key, problems))
            {
                return null;
            }

            var rule = new HuginMunin();
            rule.Every = PackClass.Num(p, "every", rule.Every, 2f, 120f);
            // Every must be read first because it is passed as this bound; likewise each base
            // value below bounds its grown counterpart.
            rule.GrownEvery = PackClass.Num(p, "grown_every", rule.GrownEvery, 2f, rule.Every);
            rule.Sight.Lasts = PackClass.Num(p, "lasts", rule.Sight.Lasts, 0.5f, 30f);
            rule.Sight.GrownLasts = PackClass.Num(p, "grown_lasts", rule.Sight.GrownLasts, rule.Sight.Lasts,
                60f);
            rule.Sight.Most = PackClass.Int(p, "most", rule.Sight.Most, 1, 16);
            rule.Sight.GrownMost = PackClass.Int(p, "grown_most", rule.Sight.GrownMost, rule.Sight.Most,
                24);
            rule.Sight.Range = PackClass.Num(p, "range", rule.Sight.Range, 5f, 120f);
            rule.Sight.GrownRange = PackClass.Num(p, "grown_range", rule.Sight.GrownRange, rule.Sight.Range, 200f);
            rule.Sight.Tint = PackClass.Tone(p, "tint", rule.Sight.Tint);
            rule.Sight.Glow = PackClass.Num(p, "glow", rule.Sight.Glow, 0f, 8f);
            rule.Sight.Look = LegendDefinitions.Str(p, "look", rule.Sight.Look);
            rule.Ravens = LegendDefinitions.Str(p, "ravens", rule.Ravens);
            rule.Sound = LegendDefinitions.Str(p, "sound", rule.Sound);
            return rule;
        }

        internal override void Forget(Legend legend, object state)
        {
            // The legend and state are ignored; the shared Forget is called regardless.
            AllarixUlfhednar.Forget();
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            // State that is not a HuginMunin yields an empty description.
            return state is HuginMunin rule ? rule.Describe(item) : "";
        }
    }
}
