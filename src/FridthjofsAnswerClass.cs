/*
 * Sets up the fridthjofs_answer ability for a legend. Attach first checks the legend with Shipped
 * and returns no state if that fails. Otherwise it reads a FridthjofsAnswer's timing, lane,
 * damage, movement, cost and effect settings from the parameter dictionary, each with its current
 * value as the default. Forge and Describe cast that state back and delegate to it, returning an
 * empty string when it is absent.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    // Friðþjófs svar
    internal sealed class FridthjofsAnswerClass : AnguishClass
    {
        internal const string Key = "fridthjofs_answer";

        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // With null state, the Forge and Describe overrides below both resolve to an empty
            // string, so a legend that fails this check shows no ability text.
            if (!Shipped(legend, Key, problems))
            {
                return null;
            }
            FridthjofsAnswer answer = new FridthjofsAnswer();
            answer.Hold     = Num(p, "hold",     answer.Hold,     0.2f, 4f);
            answer.Length   = Num(p, "length",   answer.Length,   4f, 60f);
            // Near and Far are read independently, each with its own range, so nothing here makes
            // Near smaller than Far.
            answer.Near     = Num(p, "near",     answer.Near,     0.5f, 20f);
            answer.Far      = Num(p, "far",      answer.Far,      0.5f, 30f);
            answer.Lasts    = Num(p, "lasts",    answer.Lasts,    1f, 30f);
            answer.Every    = Num(p, "every",    answer.Every,    0.2f, 3f);
            answer.Share    = Num(p, "share",    answer.Share,    0f, 6f);
            answer.Burn     = Num(p, "burn",     answer.Burn,     0f, 1f);
            answer.Speed    = Num(p, "speed",    answer.Speed,    5f, 150f);
            answer.Gap      = Num(p, "gap",      answer.Gap,      0.02f, 0.5f);
            answer.Push     = Num(p, "push",     answer.Push,     0f, 600f);
            answer.Stamina  = Num(p, "stamina",  answer.Stamina,  0f, 100f);
            // Cooldown has a floor of one second, while Stamina may be zero.
            answer.Cooldown = Num(p, "cooldown", answer.Cooldown, 1f, 180f);
            answer.Scale    = Num(p, "scale",    answer.Scale,    0.05f, 3f);
            // The five text fields are effect and sound names read through LegendDefinitions.Str.
            answer.Source   = LegendDefinitions.Str(p, "source", answer.Source);
            answer.Charge   = LegendDefinitions.Str(p, "charge", answer.Charge);
            answer.Launch   = LegendDefinitions.Str(p, "launch", answer.Launch);
            answer.Sound    = LegendDefinitions.Str(p, "sound",  answer.Sound);
            answer.Hit      = LegendDefinitions.Str(p, "hit",    answer.Hit);
            return answer;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            FridthjofsAnswer answer = state as FridthjofsAnswer;
            return answer == null ? "" : answer.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            FridthjofsAnswer answer = state as FridthjofsAnswer;
            return answer == null ? "" : answer.Describe(item);
        }
    }
}
