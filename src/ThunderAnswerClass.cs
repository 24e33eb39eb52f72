/*
 * Reads a thunder_answer entry's parameters into a ThunderAnswer and returns it as state. Forge
 * and Describe cast that state back and delegate to it, giving an empty string when it is null or
 * of another type. Only floats are clamped here, with no integer counts, and the look and hit
 * strings carry no range.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    // Reads a thunder_answer entry into a ThunderAnswer, each value held to its range.
    internal sealed class ThunderAnswerClass : StormgrinderClass
    {
        internal const string Key = "thunder_answer";

        internal override string Name
        {
            get { return Key; }
        }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            ThunderAnswer answer = new ThunderAnswer();
            answer.Look = LegendDefinitions.Str(p, "look", answer.Look);
            // Each fallback is the value the fresh object starts with, so a missing share keeps
            // that default, still clamped into 0 to 3.
            answer.Share = Clamp(p, "share", answer.Share, 0f, 3f);
            answer.Radius = Clamp(p, "radius", answer.Radius, 1f, 20f);
            answer.Push = Clamp(p, "push", answer.Push, 0f, 500f);
            answer.Stagger = Clamp(p, "stagger", answer.Stagger, 0f, 5f);
            answer.Cooldown = Clamp(p, "cooldown", answer.Cooldown, 0f, 30f);
            answer.Hit = LegendDefinitions.Str(p, "hit", answer.Hit);
            return answer;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            ThunderAnswer answer = state as ThunderAnswer;
            if (answer == null) return "";
            return answer.Forge();
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            ThunderAnswer answer = state as ThunderAnswer;
            if (answer == null) return "";
            return answer.Describe(item, legend);
        }
    }
}
