using System;
using CysaRa.Content;
using UnityEngine;

namespace CysaRa.Api
{
    // Humanoid bodies for other mods.
    public static class BodyApi
    {
        /// <summary>
        /// Only names with this prefix are built, which keeps these bodies apart from other
        /// prefabs.
        /// </summary>
        private const string Prefix = "MPL_";

        // A humanoid body whose group is its prefab name. Null when the API is
        // off, the name lacks the prefix or the body will not build.
        public static GameObject Build(string prefabName)
        {
            if (!MidgardApi.Active)
            {
                return null;
            }

            if (string.IsNullOrEmpty(prefabName) || !prefabName.StartsWith(Prefix, StringComparison.Ordinal))
            {
                return null;
            }

            GameObject body = VikingBody.Build(prefabName);
            Humanoid humanoid = body != null ? body.GetComponent<Humanoid>() : null;
            if (humanoid != null)
            {
                // The group set to the name makes bodies of one prefab count as the same group.
                humanoid.m_group = prefabName;
                // Another mod's body is no companion of CysaRa's.
                UnityEngine.Object.DestroyImmediate(body.GetComponent<CompanionBehaviour>(), true);
            }

            return body;
        }

        public static void Dress(ZDO zdo, string fullName)
        {
            if (!MidgardApi.Active)
            {
                return;
            }

            VikingBody.Dress(zdo, fullName);
        }

        // Adds a copy of the named item to the body's inventory and equips it.
        // False when the item is unknown or cannot be used.
        public static bool Arm(Humanoid body, string itemPrefab)
        {
            if (!MidgardApi.Active || body == null || string.IsNullOrEmpty(itemPrefab) || ObjectDB.instance == null)
            {
                return false;
            }

            GameObject prefab = ObjectDB.instance.GetItemPrefab(itemPrefab);
            ItemDrop source = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            Inventory inventory = body.GetInventory();
            if (source == null || inventory == null)
            {
                return false;
            }

            ItemDrop.ItemData item = null;
            try
            {
                item = source.m_itemData.Clone();
                item.m_dropPrefab = prefab;
                // A single fresh item at full durability, whatever the prefab's own data.
                item.m_stack = 1;
                item.m_durability = item.GetMaxDurability();
                if (!inventory.AddItem(item))
                {
                    return false;
                }

                if (CompanionCombat.IsWeapon(item.m_shared.m_itemType)
                    && !CompanionCombat.MakeUsable(body, item, null))
                {
                    inventory.RemoveItem(item);
                    return false;
                }

                body.EquipItem(item, false);
                return true;
            }
            catch (Exception fault)
            {
                // Any fault is reported and the call returns false, rather than throwing into the
                // caller.
                MidgardApi.Tripped("arming a body", fault);
                return false;
            }
        }
    }
}
