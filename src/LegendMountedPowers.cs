/*
 * Shared helpers for the barrow blade's power classes, plus the class for the Berserkr's shade.
 * Attach builds a BerserkrShade from the legend's parameters, each one clamped to a range, and
 * refuses slotted legendaries. Forge and Describe pass the built state on to the shade.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;

namespace CysaRa.Content
{
    // The barrow blade's other strokes.
    internal abstract class BarrowClass : LegendPowerClass
    {
        /// <summary>
        /// A Slot of zero or less counts as shipped. Anything else records a problem naming the
        /// legend and power, and returns false.
        /// </summary>
        protected static bool Shipped(Legend legend, string name, List<string> problems)
        {
            if (legend.Slot <= 0)
            {
                return true;
            }
            problems.Add("legend " + legend.Id + " " + name + " makes a new network prefab, so it works only on a shipped legendary, not in a slot");
            return false;
        }

        /// <summary>
        /// The current value is the fallback, and the result is then clamped; e.g. a fan of 10
        /// becomes 7.
        /// </summary>
        protected static float Num(Dictionary<string, object> p, string key, float now, float low, float high)
        {
            return Mathf.Clamp(LegendDefinitions.Num(p, key, now), low, high);
        }

        protected static int Int(Dictionary<string, object> p, string key, int now, int low, int high)
        {
            return Mathf.Clamp(LegendDefinitions.Int(p, key, now), low, high);
        }
    }

    // The Berserkr's shade: its settings are read from the legend and clamped.
    // It makes a new network prefab, so it attaches only to a shipped legendary.
    internal sealed class BerserkrShadeClass : BarrowClass
    {
        internal const string Key = "berserkr_shade";

        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // A null state means the power is not attached to this legend.
            if (!Shipped(legend, Key, problems)) { return null; }
            BerserkrShade s = new BerserkrShade();
            s.Share = Num(p, "share", s.Share, 0f, 4f);
            s.Speed = Num(p, "speed", s.Speed, 10f, 120f);
            s.Range = Num(p, "range", s.Range, 4f, 60f);
            s.Cooldown = Num(p, "cooldown", s.Cooldown, 0f, 10f);
            s.Fan = Int(p, "fan", s.Fan, 1, 7);
            s.Spread = Num(p, "spread", s.Spread, 0f, 45f);
            s.Push = Num(p, "push", s.Push, 0f, 400f);
            s.Scale = Num(p, "scale", s.Scale, 0.3f, 3f);
            s.Source = LegendDefinitions.Str(p, "source", s.Source);
            s.Cast = LegendDefinitions.Str(p, "cast", s.Cast);
            s.Hit = LegendDefinitions.Str(p, "hit", s.Hit);
            s.NightHit = LegendDefinitions.Str(p, "night_hit", s.NightHit);
            s.Sound = LegendDefinitions.Str(p, "sound", s.Sound);
            return s;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared,
            Legend legend, object state)
        {
            // State of any other type forges nothing.
            BerserkrShade s = state as BerserkrShade;
            if (s == null) { return ""; }
            return s.Forge(legend, prefab);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            BerserkrShade s = state as BerserkrShade;
            // Empty until the shade's Made has been set.
            return s != null && s.Made != null ? s.Describe(item) : "";
        }
    }
}
