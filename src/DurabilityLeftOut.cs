using System;
using System.Collections.Generic;
using HarmonyLib;
using CysaRa.Patches;
using UnityEngine;

namespace CysaRa.Content;

// Items named in either list wear at the world's own durability rate, left out of any other
// change to it, while they are used to attack, block, build or repair, or worn as armour a hit
// wears (DurabilityPatches). A name matches the item's prefab name, its name token or its
// translated name.
[HarmonyPatch]
internal static class DurabilityLeftOut
{
    internal const string SettingName = "Items left out of durability changes";
    internal const string BurnOutName = "Items that burn out";
    internal const string BurnOutDefault = "Torch, TorchMist, Sparkler";
    internal static Synced<string> Names;
    internal static Synced<string> BurnOut;

    /// <summary>
    /// True when either list holds more than blank text; when false, no item is looked up at all.
    /// </summary>
    internal static bool Any =>
        (Names != null && !string.IsNullOrWhiteSpace(Names.Value))
        || (BurnOut != null && !string.IsNullOrWhiteSpace(BurnOut.Value));

    // Exact name matches, squashed. And the caches, rebuilt when a setting changes.
    private static readonly HashSet<string> Listed = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by an item's shared data, so every copy of one item kind is matched once.
    /// </summary>
    private static readonly Dictionary<ItemDrop.ItemData.SharedData, bool> Seen =
        new Dictionary<ItemDrop.ItemData.SharedData, bool>();
    private static string _rawNames;
    private static string _rawBurnOut;
    /// <summary>
    /// Only one swap is held at a time; a nested Enter while swapped does nothing, and the first
    /// Exit restores the rate.
    /// </summary>
    private static bool _swapped;
    private static float _saved;
    internal static int Swaps;

    // Pulled out of the game: the weapon in a swing, and what a blocking character holds.
    private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon =
        SafeAccess.FieldRef<Attack, ItemDrop.ItemData>("m_weapon");
    private static readonly Func<Humanoid, ItemDrop.ItemData> CurrentBlocker =
        SafeAccess.Call<Func<Humanoid, ItemDrop.ItemData>>(typeof(Humanoid), "GetCurrentBlocker");

    internal static HashSet<string> Parse(string raw)
    {
        HashSet<string> set = new HashSet<string>(StringComparer.Ordinal);
        // Commas, semicolons and new lines all split names; blank entries are dropped.
        foreach (string part in (raw ?? "").Split(new[] { ',', ';', '\n' }))
        {
            string key = PerType.Squash(part);
            if (key.Length > 0)
            {
                set.Add(key);
            }
        }
        return set;
    }

    private static void Refresh()
    {
        string names = Names != null ? Names.Value ?? "" : "";
        string burn = BurnOut != null ? BurnOut.Value ?? "" : "";
        // Both lists are re-read only when a raw setting string changes, and then the match cache
        // is emptied too.
        if (string.Equals(names, _rawNames, StringComparison.Ordinal)
            && string.Equals(burn, _rawBurnOut, StringComparison.Ordinal))
        {
            return;
        }
        _rawNames = names;
        _rawBurnOut = burn;
        Listed.Clear();
        Listed.UnionWith(Parse(names));
        Listed.UnionWith(Parse(burn));
        Seen.Clear();
    }

    internal static bool Has(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared == null || !Any)
        {
            return false;
        }
        Refresh();
        if (Listed.Count == 0)
        {
            return false;
        }
        if (Seen.TryGetValue(item.m_shared, out bool known))
        {
            return known;
        }
        string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
        string name = item.m_shared.m_name ?? "";
        bool yes = Listed.Contains(PerType.Squash(prefab))
            || Listed.Contains(PerType.Squash(name))
            || Listed.Contains(PerType.Squash(PerType.Localized(name)));
        // Before localization is ready the translated name can't be matched, so the answer isn't
        // cached and is worked out again later.
        if (Localization.instance != null)
        {
            Seen[item.m_shared] = yes;
        }
        return yes;
    }

    internal static void Enter(ItemDrop.ItemData item)
    {
        if (_swapped)
        {
            return;
        }
        float rate = DurabilityPatches.WorldRate;
        // Nothing changes when the current rate already equals the world's own, or the item isn't
        // listed.
        if (Mathf.Approximately(rate, Game.m_durabilityRate) || !Has(item))
        {
            return;
        }
        // The current rate is saved so Exit can restore it exactly, whatever change was in place.
        _saved = Game.m_durabilityRate;
        _swapped = true;
        Game.m_durabilityRate = rate;
        Swaps++;
    }

    internal static void Exit()
    {
        if (_swapped)
        {
            _swapped = false;
            Game.m_durabilityRate = _saved;
        }
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DrainEquipedItemDurability))]
    private static void DrainStart(ItemDrop.ItemData item)
    {
        Enter(item);
    }

    /// <summary>
    /// A finalizer, so the rate is put back even when the drain throws.
    /// </summary>
    [HarmonyFinalizer]
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DrainEquipedItemDurability))]
    private static void DrainEnd()
    {
        Exit();
    }

    // Attacks drain the weapon from the attack's own weapon field, not from GetCurrentWeapon.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
    private static void SwingStart(Attack __instance)
    {
        if (__instance != null && AttackWeapon != null)
        {
            Enter(AttackWeapon(__instance));
        }
    }

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
    private static void SwingEnd()
    {
        Exit();
    }

    // Blocking drains the blocking item, which is the shield, not what the character holds.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
    private static void BlockStart(Humanoid __instance)
    {
        if (__instance != null && CurrentBlocker != null)
        {
            Enter(CurrentBlocker(__instance));
        }
    }

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
    private static void BlockEnd()
    {
        Exit();
    }

    // Placing a building wears the tool held; repairing wears the tool it is done with.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))]
    private static void BuildStart(Player __instance)
    {
        if (__instance != null)
        {
            Enter(__instance.GetCurrentWeapon());
        }
    }

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))]
    private static void BuildEnd()
    {
        Exit();
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Player), nameof(Player.Repair))]
    private static void RepairStart(ItemDrop.ItemData toolItem)
    {
        Enter(toolItem);
    }

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(Player), nameof(Player.Repair))]
    private static void RepairEnd()
    {
        Exit();
    }
}
