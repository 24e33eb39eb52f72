/*
 * Three AnguishClass entries, each turning a legend's parameter dictionary into a state object and
 * passing forging and description text on to it. Attach starts from a fresh state and fills each
 * setting through Num, Int or LegendDefinitions.Str, giving the state's own value as the default.
 * For numbers it also passes a low and a high bound. Forge and Describe return an empty string
 * when the state handed back is not the class's own type, and that includes null.
 */
using System.Collections.Generic;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Registered under the key whetting and holding a Whetting state.
    /// </summary>
    internal sealed class WhettingClass : AnguishClass
    {
        internal const string Key = "whetting";

        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            Whetting state = new Whetting();
            // Num is given 0..1 for Heat and Bonus, 0..4 for Share, 0.5..8 for Reach and 5..180
            // for Angle.
            state.Heat = Num(p, "heat", state.Heat, 0f, 1f);
            state.Bonus = Num(p, "bonus", state.Bonus, 0f, 1f);
            state.Share = Num(p, "share", state.Share, 0f, 4f);
            state.Reach = Num(p, "reach", state.Reach, 0.5f, 8f);
            state.Angle = Num(p, "angle", state.Angle, 5f, 180f);
            state.Push = Num(p, "push", state.Push, 0f, 400f);
            state.Stagger = Num(p, "stagger", state.Stagger, 0f, 20f);
            state.Stamina = Num(p, "stamina", state.Stamina, 0f, 100f);
            state.Look = LegendDefinitions.Str(p, "look", state.Look);
            state.Spark = LegendDefinitions.Str(p, "spark", state.Spark);
            state.Sound = LegendDefinitions.Str(p, "sound", state.Sound);
            return state;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            Whetting w = state as Whetting;
            // Whetting forges from the item's shared data, while the two classes below forge from
            // the legend.
            return w == null ? "" : w.Forge(shared);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            Whetting w = state as Whetting;
            return w == null ? "" : w.Describe(item);
        }
    }

    /// <summary>
    /// Registered under anguish_stream; the only class here that overrides Forget, which it passes
    /// on to its state.
    /// </summary>
    internal sealed class AnguishStreamClass : AnguishClass
    {
        internal const string Key = "anguish_stream";

        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            AnguishStream state = new AnguishStream();
            state.Window = Num(p, "window", state.Window, 0.3f, 10f);
            // Most is read as an integer between 2 and 20.
            state.Most = Int(p, "most", state.Most, 2, 20);
            state.Step = Num(p, "step", state.Step, 0f, 1f);
            state.Final = Num(p, "final", state.Final, 1f, 4f);
            state.Look = LegendDefinitions.Str(p, "look", state.Look);
            state.Blaze = LegendDefinitions.Str(p, "blaze", state.Blaze);
            state.Sound = LegendDefinitions.Str(p, "sound", state.Sound);
            return state;
        }

        /// <summary>
        /// A null or foreign state is ignored through the null-conditional call.
        /// </summary>
        internal override void Forget(Legend legend, object state)
        {
            (state as AnguishStream)?.Forget();
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            AnguishStream a = state as AnguishStream;
            return a == null ? "" : a.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            AnguishStream a = state as AnguishStream;
            return a == null ? "" : a.Describe(item);
        }
    }

    internal sealed class FridthjofsAnswerClass : AnguishClass
    {
        internal const string Key = "fridthjofs_answer";

        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // When Shipped refuses, no state is created and null is returned; Forge and Describe
            // then give empty text.
            if (!Shipped(legend, Key, problems))
            {
                return null;
            }
            FridthjofsAnswer state = new FridthjofsAnswer();
            state.Hold = Num(p, "hold", state.Hold, 0.2f, 4f);
            state.Length = Num(p, "length", state.Length, 4f, 60f);
            state.Near = Num(p, "near", state.Near, 0.5f, 20f);
            // Near and Far are read independently, each with its own bounds.
            state.Far = Num(p, "far", state.Far, 0.5f, 30f);
            state.Lasts = Num(p, "lasts", state.Lasts, 1f, 30f);
            state.Every = Num(p, "every", state.Every, 0.2f, 3f);
            state.Share = Num(p, "share", state.Share, 0f, 6f);
            state.Burn = Num(p, "burn", state.Burn, 0f, 1f);
            state.Speed = Num(p, "speed", state.Speed, 5f, 150f);
            state.Gap = Num(p, "gap", state.Gap, 0.02f, 0.5f);
            state.Push = Num(p, "push", state.Push, 0f, 600f);
            state.Stamina = Num(p, "stamina", state.Stamina, 0f, 100f);
            // Cooldown is given 1 to 180 and, above it, Gap 0.02 to 0.5.
            state.Cooldown = Num(p, "cooldown", state.Cooldown, 1f, 180f);
            state.Scale = Num(p, "scale", state.Scale, 0.05f, 3f);
            state.Source = LegendDefinitions.Str(p, "source", state.Source);
            state.Charge = LegendDefinitions.Str(p, "charge", state.Charge);
            state.Launch = LegendDefinitions.Str(p, "launch", state.Launch);
            state.Sound = LegendDefinitions.Str(p, "sound", state.Sound);
            state.Hit = LegendDefinitions.Str(p, "hit", state.Hit);
            return state;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            FridthjofsAnswer fa = state as FridthjofsAnswer;
            return fa == null ? "" : fa.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            FridthjofsAnswer fa = state as FridthjofsAnswer;
            return fa == null ? "" : fa.Describe(item);
        }
    }
}
