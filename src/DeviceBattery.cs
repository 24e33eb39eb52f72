using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// A battery for rune devices that stores charge and can be carried around.
    /// <para>The amount of charge in a battery is kept as custom data on the item, so it stays with the battery when it moves between worlds, like the rest of the item's own data.</para></summary>
    [HarmonyPatch]
    internal static class DeviceBattery
    {
        /// <summary>Whether the battery items are turned on, read from the synced rune device settings.</summary>
        internal static Synced<bool> Enabled;
        // The boss each battery's recipe waits for.
        private const string SmallGate = "defeated_bonemass";
        private const string BigGate = "defeated_dragon";
        /// <summary>
        /// Surtling cores are both passed to AddItem and taken as an ingredient of both batteries.
        /// </summary>
        private const string From = "SurtlingCore";
        private static Recipe _smallRecipe;
        private static Recipe _bigRecipe;

        /// <summary>
        /// Both the rune devices and this setting must be on.
        /// </summary>
        internal static bool On { get { return RuneDevices.On && Enabled != null && Enabled.Value; } }

        /// <summary>Builds the two batteries and their recipes.</summary>
        internal static void Register()
        {
            _smallRecipe = RuneDevices.AddItem("MP_DeviceBattery", From, "rune_battery_name", "rune_battery_desc", 2, new RequirementConfig[]
            {
                new RequirementConfig { Item = "Copper", Amount = 4 },
                new RequirementConfig { Item = From, Amount = 2 },
                new RequirementConfig { Item = "FineWood", Amount = 2 },
            }, shared => Tune(shared, 2f));

            _bigRecipe = RuneDevices.AddItem("MP_DeviceBatteryBig", From, "rune_battery_big_name", "rune_battery_big_desc", 3, new RequirementConfig[]
            {
                new RequirementConfig { Item = "Silver", Amount = 6 },
                new RequirementConfig { Item = From, Amount = 4 },
                new RequirementConfig { Item = "Eitr", Amount = 2 },
            }, shared => Tune(shared, 4f));

            // The bigger battery is drawn a little larger than the small one.
            GameObject big = _bigRecipe != null ? PrefabManager.Instance.GetPrefab("MP_DeviceBatteryBig") : null;
            if (big != null)
            {
                // Only the direct children are scaled, and on the prefab itself, so every big
                // battery made from it is larger.
                foreach (Transform part in big.transform) part.localScale *= 1.35f;
            }

            // Runs once at registration so neither recipe is offered until its boss check passes.
            // The result holds until Gate runs again.
            Gate();
        }

        private static void Tune(ItemDrop.ItemData.SharedData shared, float weight)
        {
            // A material, so it cannot be equipped or used from the hand.
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            shared.m_maxStackSize = 1; // Each one carries its own charge, so they do not stack.
            shared.m_weight = weight; // The bigger one weighs more.
            shared.m_value = 0; // Traders give nothing for it.
            shared.m_teleportable = true; // A battery can go through a portal like everything else you carry.
        }

        /// <summary>Offers each battery's recipe only once its boss is beaten in the world being played, and not at all while the feature is turned off.</summary>
        internal static void Gate()
        {
            if (_smallRecipe != null) _smallRecipe.m_enabled = On && BossGates.Beaten(SmallGate);
            if (_bigRecipe != null) _bigRecipe.m_enabled = On && BossGates.Beaten(BigGate);
        }

        // --- The amount of charge ---

        /// <summary>Which battery this is, matched on the name of its prefab, or none for anything that is not one.</summary>
        internal static int KindOf(ItemDrop.ItemData item)
        {
            // Only the drop prefab's name decides this, so an item without one is never a battery.
            if (item == null || item.m_dropPrefab == null) return DeviceBatteryMath.None;
            return DeviceBatteryMath.KindOf(item.m_dropPrefab.name);
        }

        /// <summary>The charge a battery is carrying, read from its custom data. A battery with nothing stored on it yet is read as full.</summary>
        internal static float Units(ItemDrop.ItemData item)
        {
            int kind = KindOf(item);
            float size = DeviceBatteryMath.Size(kind);
            // For anything that is not a battery, Size is 0 and the answer is 0.
            if (kind == DeviceBatteryMath.None) return 0f;
            string text = null;
            // With no custom data the text stays null and reads as full, so a freshly made battery
            // holds 120 or 400.
            item.m_customData?.TryGetValue(DeviceBatteryMath.ChargeKey, out text);
            return DeviceBatteryMath.Parse(text, size);
        }

        /// <summary>Sets what a battery carries, clamped to its own size and stored with a dot whatever the player's culture, so a world can be read back elsewhere.</summary>
        internal static void SetUnits(ItemDrop.ItemData item, float units)
        {
            int kind = KindOf(item);
            if (kind == DeviceBatteryMath.None) return;
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            // Putting 500 into a small battery stores "120".
            item.m_customData[DeviceBatteryMath.ChargeKey] = DeviceBatteryMath.Write(DeviceBatteryMath.Clamp(units, DeviceBatteryMath.Size(kind)));
        }

        // --- Making and finding one ---

        /// <summary>
        /// Puts a battery into a player's inventory at a given charge. One that does not fit is dropped where the player is standing.
        /// </summary>
        internal static ItemDrop.ItemData Give(Player player, int kind, float units)
        {
            string prefab = DeviceBatteryMath.ItemOf(kind);
            if (player == null || prefab == null) return null;
            // AddItem returns null when the inventory has no room.
            ItemDrop.ItemData added = player.GetInventory().AddItem(prefab, 1, 1, 0, 0L, "", false, false);
            if (added != null) { SetUnits(added, units); return added; }
            // The battery is dropped a metre above the player. This still returns null, so a
            // caller cannot tell a drop from an unknown kind.
            Drop(kind, units, player.transform.position + Vector3.up);
            return null;
        }

        /// <summary>Drops a battery with the given charge into the world at a point.</summary>
        internal static void Drop(int kind, float units, Vector3 at)
        {
            string prefab = DeviceBatteryMath.ItemOf(kind);
            // Nothing is dropped while ObjectDB does not exist yet.
            GameObject drop = prefab == null || ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(prefab);
            if (drop == null) return;
            ItemDrop made = Object.Instantiate(drop, at, Quaternion.identity).GetComponent<ItemDrop>();
            // The charge goes on the dropped copy's own item data.
            if (made != null) { SetUnits(made.m_itemData, units); made.SetStack(1); }
        }

        // --- How it reads ---

        /// <summary>A battery's charge the way every message about the feature writes it, as whole units out of how many one holds.</summary>
        internal static string Line(int kind, float units)
        {
            return Loc.T("rune_battery_charge", DeviceBatteryMath.Shown(units), DeviceBatteryMath.Shown(DeviceBatteryMath.Size(kind)));
        }

        // The tooltip shows how much charge a battery is carrying. The rest of the tooltip is left as it is.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
        private static void Tooltip(ItemDrop.ItemData item, ref string __result)
        {
            int kind = KindOf(item);
            if (__result == null || kind == DeviceBatteryMath.None) return;
            // A battery holding 119.6 shows as 119 of 120.
            __result += "\n\n" + Loc.T("rune_battery_tooltip", DeviceBatteryMath.Shown(Units(item)), DeviceBatteryMath.Shown(DeviceBatteryMath.Size(kind)));
        }
    }
}
