/*
 * Builds BaldrsLight and Runatal states from a legend's parameter dictionary once Worn accepts the
 * legend, reading each base value before the grown value it bounds. Describe casts the stored
 * state back and returns an empty string if the cast fails. Baldr's Attach also calls
 * KitWard.Register when the ward flag is read as true, so the registration happens during parsing.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Baldr's light. It reads the sun's cooldown, radius, light, push and look
    // settings. When the legend marks the ward, the kit ward is registered.
    internal sealed class BaldrsLightClass : UlfhednarClass
    {
        internal const string Key = "baldrs_light";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // A null return leaves the legend without light state.
            if (!Worn(legend, Key, problems)) return null;

            BaldrsLight state = new BaldrsLight();
            state.Cooldown = PackClass.Num(p, "cooldown", state.Cooldown, 1f, 120f);
            // The base cooldown caps the grown one, so growth only shortens it; cooldown 30 gives
            // a grown cooldown in 1..30.
            state.GrownCooldown = PackClass.Num(p, "grown_cooldown", state.GrownCooldown, 1f, state.Cooldown);
            state.Radius = PackClass.Num(p, "radius", state.Radius, 1f, 20f);
            // Grown radius, light and push each use their base as the floor, so growth never
            // weakens them.
            state.GrownRadius = PackClass.Num(p, "grown_radius", state.GrownRadius, state.Radius, 30f);
            state.Light = PackClass.Num(p, "light", state.Light, 0f, 500f);
            state.GrownLight = PackClass.Num(p, "grown_light", state.GrownLight, state.Light, 1000f);
            state.Push = PackClass.Num(p, "push", state.Push, 0f, 300f);
            state.GrownPush = PackClass.Num(p, "grown_push", state.GrownPush, state.Push, 400f);
            state.Look = LegendDefinitions.Str(p, "look", state.Look);
            state.Sound = LegendDefinitions.Str(p, "sound", state.Sound);
            state.Tint = PackClass.Tone(p, "tint", state.Tint);
            state.Glow = PackClass.Num(p, "glow", state.Glow, 0f, 8f);
            state.Pvp = PackClass.Num(p, "pvp", state.Pvp, 0f, 1f);
            state.Set = LegendDefinitions.Str(p, "set", state.Set);
            // The set piece count is kept to 1..4, and the block count to 0..20.
            state.Pieces = PackClass.Int(p, "pieces", state.Pieces, 1, 4);
            state.Blocks = PackClass.Int(p, "blocks", state.Blocks, 0, 20);
            state.Ring = LegendDefinitions.Str(p, "ring", state.Ring);
            state.Ward = LegendDefinitions.Bool(p, "ward", state.Ward);
            state.Words = LegendDefinitions.Str(p, "words", state.Words);
            // Registration happens only when the parsed ward flag is true.
            if (state.Ward) KitWard.Register();
            return state;
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            BaldrsLight light = state as BaldrsLight;
            return light == null ? "" : light.Describe(item);
        }
    }

    // Runatal. It reads the set, the pieces it needs, and the share with its
    // grown value.
    internal sealed class RunatalClass : UlfhednarClass
    {
        internal const string Key = "runatal";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // A null return leaves the legend without Runatal state.
            if (!Worn(legend, Key, problems)) return null;

            Runatal state = new Runatal();
            state.Set = LegendDefinitions.Str(p, "set", state.Set);
            state.Pieces = PackClass.Int(p, "pieces", state.Pieces, 1, 4);
            state.Share = PackClass.Num(p, "share", state.Share, 0f, 1f);
            // The floor is the base share, so the grown share lies between it and 1.
            state.GrownShare = PackClass.Num(p, "grown_share", state.GrownShare, state.Share, 1f);
            state.Pvp = PackClass.Num(p, "pvp", state.Pvp, 0f, 1f);
            return state;
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            // A null or mismatched state describes as an empty string.
            Runatal lot = state as Runatal;
            return lot == null ? "" : lot.Describe(item);
        }
    }
}
