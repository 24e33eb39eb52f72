using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Rechargeable batteries for the rune devices.
///
/// A small and a big one, each made from surtling cores and gated on its own
/// boss. A battery's charge is kept in the item's custom data and shown on
/// its tooltip.
/// </summary>
[HarmonyPatch]
internal static class DeviceBattery
{
    internal static Synced<bool> Enabled;

    // Each rank of the line has its own boss gate.
    private const string SmallGate = "defeated_bonemass";
    private const string BigGate = "defeated_dragon";
    private const string From = "SurtlingCore";

    /// <summary>
    /// The batteries count as on only while the rune devices are on too.
    /// </summary>
    internal static bool On => RuneDevices.On && Enabled != null && Enabled.Value;

    // The recipes are kept so the two gates can be flipped when the toggle
    // changes.
    private static Recipe _smallRecipe;
    private static Recipe _bigRecipe;

    internal static void Register()
    {
        _smallRecipe = RuneDevices.AddItem("MP_DeviceBattery", From, "rune_battery_name", "rune_battery_desc", 2,
            new[]
            {
                new RequirementConfig { Item = "Copper", Amount = 4 },
                new RequirementConfig { Item = From, Amount = 2 },
                new RequirementConfig { Item = "FineWood", Amount = 2 }
            },
            shared => Tune(shared, 2f));

        _bigRecipe = RuneDevices.AddItem("MP_DeviceBatteryBig", From, "rune_battery_big_name", "rune_battery_big_desc", 3,
            new[]
            {
                new RequirementConfig { Item = "Silver", Amount = 6 },
                new RequirementConfig { Item = From, Amount = 4 },
                new RequirementConfig { Item = "Eitr", Amount = 2 }
            },
            shared => Tune(shared, 4f));

        // The big one drawn a little larger.
        var big = _bigRecipe != null ? PrefabManager.Instance.GetPrefab("MP_DeviceBatteryBig") : null;
        if (big != null)
        {
            // Scales each child rather than the root, so only the look changes.
            foreach (Transform child in big.transform) child.localScale *= 1.35f;
        }

        // Run at registration so the recipes start in the state the bosses and toggle allow;
        // called again when those change.
        Gate();
    }

    /// <summary>
    /// What both share: a material, a stack of one, the given weight, no
    /// value, and teleportable.
    /// </summary>
    private static void Tune(ItemDrop.ItemData.SharedData shared, float weight)
    {
        shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
        shared.m_maxStackSize = 1;
        shared.m_weight = weight;
        shared.m_value = 0;
        shared.m_teleportable = true;
    }

    /// <summary>Each rank's recipe on its own boss, and the whole line off with the block it belongs to.</summary>
    internal static void Gate()
    {
        if (_smallRecipe != null) _smallRecipe.m_enabled = On && BossGates.Beaten(SmallGate);
        if (_bigRecipe != null) _bigRecipe.m_enabled = On && BossGates.Beaten(BigGate);
    }

    // --- What a carried one is, and how much of it is loaded ---------------

    internal static int KindOf(ItemDrop.ItemData item)
    {
        return item == null || item.m_dropPrefab == null ? DeviceBatteryMath.None : DeviceBatteryMath.KindOf(item.m_dropPrefab.name);
    }

    /// <summary>A carried one's charge; one never written reads as full.</summary>
    internal static float Units(ItemDrop.ItemData item)
    {
        int kind = KindOf(item);
        // Size is 0 for none; that case is returned before the size is used.
        float size = DeviceBatteryMath.Size(kind);
        if (kind == DeviceBatteryMath.None) return 0f;

        string text = null;
        // No custom data leaves text null, which reads as full.
        item.m_customData?.TryGetValue(DeviceBatteryMath.ChargeKey, out text);
        return DeviceBatteryMath.Parse(text, size);
    }

    /// <summary>Stores a charge on one, clamped to its own size.</summary>
    internal static void SetUnits(ItemDrop.ItemData item, float units)
    {
        int kind = KindOf(item);
        if (kind == DeviceBatteryMath.None) return;

        item.m_customData ??= new Dictionary<string, string>();
        // Stored through Clamp, so a charge never exceeds the kind's size or drops below zero.
        item.m_customData[DeviceBatteryMath.ChargeKey] = DeviceBatteryMath.Write(DeviceBatteryMath.Clamp(units, DeviceBatteryMath.Size(kind)));
    }

    /// <summary>
    /// Gives the player one battery of the kind holding the given charge. A
    /// player with no room for it gets it dropped at their feet.
    /// </summary>
    internal static ItemDrop.ItemData Give(Player player, int kind, float units)
    {
        string item = DeviceBatteryMath.ItemOf(kind);
        if (player == null || item == null) return null;

        // A null result means no room; the battery then drops one unit above the player's position
        // with the same charge.
        var added = player.GetInventory().AddItem(item, 1, 1, 0, 0, "", false, false);
        if (added != null)
        {
            SetUnits(added, units);
            return added;
        }

        Drop(kind, units, player.transform.position + Vector3.up);
        return null;
    }

    internal static void Drop(int kind, float units, Vector3 at)
    {
        string prefab = DeviceBatteryMath.ItemOf(kind);
        GameObject g = prefab != null && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        if (g == null) return;

        ItemDrop drop = Object.Instantiate(g, at, Quaternion.identity).GetComponent<ItemDrop>();
        if (drop != null)
        {
            SetUnits(drop.m_itemData, units);
            // Stack set to one, matching the stack size of one in Tune.
            drop.SetStack(1);
        }
    }

    internal static string Line(int kind, float units)
    {
        return Loc.T("rune_battery_charge", DeviceBatteryMath.Shown(units), DeviceBatteryMath.Shown(DeviceBatteryMath.Size(kind)));
    }

    // The charge on the battery's own tooltip.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
    private static void Tooltip(ItemDrop.ItemData item, ref string __result)
    {
        int kind = KindOf(item);
        // Leaves tooltips of every other item untouched.
        if (__result == null || kind == DeviceBatteryMath.None) return;

        __result += "\n\n" + Loc.T("rune_battery_tooltip", DeviceBatteryMath.Shown(Units(item)), DeviceBatteryMath.Shown(DeviceBatteryMath.Size(kind)));
    }
}
