/*
 * Supplies the chain_hook kind. Attach builds a ChainHook with clamped numeric settings, and that
 * object becomes the state that Forge and Describe cast back and delegate to. Both answer an empty
 * string for null or foreign state. Describe also does so while Made is null.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class ChainHookClass : BoundClass
    {
        internal const string Key = "chain_hook";
        internal override string Name => Key;

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // A false Shipped result makes Attach return null, so Forge and Describe later get
            // null state and return empty strings.
            if (!Shipped(legend, Key, problems)) return null;
            ChainHook hook = new ChainHook();
            hook.Reach = Mathf.Clamp(LegendDefinitions.Num(p, "reach", hook.Reach), 4f, 80f);
            hook.Speed = Mathf.Clamp(LegendDefinitions.Num(p, "speed", hook.Speed), 5f, 150f);
            hook.Share = Mathf.Clamp(LegendDefinitions.Num(p, "share", hook.Share), 0f, 3f);
            // Heavy has a floor of 1 rather than 0, so a configured 0 or negative value comes out
            // as 1.
            hook.Heavy = Mathf.Clamp(LegendDefinitions.Num(p, "heavy", hook.Heavy), 1f, 1000f);
            hook.Pull = Mathf.Clamp(LegendDefinitions.Num(p, "pull", hook.Pull), 0f, 800f);
            hook.Zip = Mathf.Clamp(LegendDefinitions.Num(p, "zip", hook.Zip), 4f, 80f);
            hook.Stamina = Mathf.Clamp(LegendDefinitions.Num(p, "stamina", hook.Stamina), 0f, 100f);
            hook.Cooldown = Mathf.Clamp(LegendDefinitions.Num(p, "cooldown", hook.Cooldown), 0f, 30f);
            // The four text settings pass through unbounded.
            hook.Link = LegendDefinitions.Str(p, "link", hook.Link);
            hook.Cast = LegendDefinitions.Str(p, "cast", hook.Cast);
            hook.Fly = LegendDefinitions.Str(p, "fly", hook.Fly);
            hook.Bite = LegendDefinitions.Str(p, "bite", hook.Bite);
            return hook;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            ChainHook hook = state as ChainHook;
            if (hook == null) return "";
            return hook.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            ChainHook hook = state as ChainHook;
            if (hook == null || hook.Made == null) return "";
            return hook.Describe(item);
        }
    }
}
