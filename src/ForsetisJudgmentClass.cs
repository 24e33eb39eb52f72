/*
 * Binds the fetter kind keyed "forsetis_judgment" to a ForsetisJudgment state. Attach reads
 * thirteen float settings, one whole-number setting and six strings from p, each defaulting to the
 * state's own value. Forge and Describe cast the stored object back and pass the call on, giving
 * an empty string when it is not that type.
 */
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using UnityEngine;
namespace CysaRa.Content
{
    internal sealed class ForsetisJudgmentClass : NeedFetterClass
    {
        internal const string Key = "forsetis_judgment";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            var state = new ForsetisJudgment();
            state.Hold = Num(p, "hold", state.Hold, 0.2f, 4f);
            state.Range = Num(p, "range", state.Range, 4f, 60f);
            state.Near = Num(p, "near", state.Near, 2f, 40f);
            state.Share = Num(p, "share", state.Share, 0f, 8f);
            state.Weight = Num(p, "weight", state.Weight, 0f, 0.5f);
            // Most is read as a float from 1 to 20 here, unlike the whole-number most of the
            // dulled_edges kind, so fractional values pass through.
            state.Most = Num(p, "most", state.Most, 1f, 20f);
            state.Bind = Num(p, "bind", state.Bind, 0.2f, 10f);
            // Bosses get their own bind range, 0.1 to 5, half the ordinary 0.2 to 10.
            state.BossBind = Num(p, "boss_bind", state.BossBind, 0.1f, 5f);
            state.Delay = Num(p, "delay", state.Delay, 0.1f, 3f);
            // Anchors is the only whole-number setting, and zero is within its range.
            state.Anchors = Int(p, "anchors", state.Anchors, 0, 12);
            state.Push = Num(p, "push", state.Push, 0f, 400f);
            state.Stagger = Num(p, "stagger", state.Stagger, 0f, 20f);
            state.Stamina = Num(p, "stamina", state.Stamina, 0f, 100f);
            state.Cooldown = Num(p, "cooldown", state.Cooldown, 1f, 120f);
            state.Pin = Str(p, "pin", state.Pin);
            state.Charge = Str(p, "charge", state.Charge);
            state.Launch = Str(p, "launch", state.Launch);
            state.Strike = Str(p, "strike", state.Strike);
            state.Blast = Str(p, "blast", state.Blast);
            state.Sound = Str(p, "sound", state.Sound);
            return state;
        }
        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            var s = state as ForsetisJudgment;
            return s == null ? "" : s.Forge();
        }
        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            var s = state as ForsetisJudgment;
            return s == null ? "" : s.Describe(item);
        }
    }
}
