// A small working replacement of the modding library Jotunn: an item a plug-in adds, with its recipe.
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomItem : CustomEntity
    {
        public GameObject ItemPrefab { get; private set; }

        public ItemDrop ItemDrop { get; private set; }

        public CustomRecipe Recipe { get; set; }

        internal ItemConfig Config { get; private set; }

        internal string Name { get; private set; }

        internal string BasePrefabName { get; private set; }

        public CustomItem(GameObject itemPrefab, bool fixReference)
        {
            SetPrefab(itemPrefab);
        }

        public CustomItem(GameObject itemPrefab, bool fixReference, ItemConfig itemConfig)
            : this(itemPrefab, fixReference)
        {
            UseConfig(itemConfig);
        }

        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            Name = name;
            BasePrefabName = basePrefabName;
            if (PrefabManager.Instance.GetPrefab(basePrefabName) != null)
            {
                SetPrefab(PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName));
            }
            UseConfig(itemConfig);
        }

        private void UseConfig(ItemConfig itemConfig)
        {
            Config = itemConfig;
            if (ItemPrefab != null && itemConfig != null)
            {
                itemConfig.Apply(ItemPrefab);
                Recipe = itemConfig.GetRecipe(ItemPrefab);
            }
        }

        // Clones the base prefab once the game's prefabs are there, for an item made before they were.
        internal bool Resolve()
        {
            if (ItemPrefab != null) return true;
            if (string.IsNullOrEmpty(BasePrefabName) || PrefabManager.Instance.GetPrefab(BasePrefabName) == null) return false;
            SetPrefab(PrefabManager.Instance.CreateClonedPrefab(Name, BasePrefabName));
            UseConfig(Config);
            return ItemPrefab != null;
        }

        private void SetPrefab(GameObject prefab)
        {
            ItemPrefab = prefab;
            ItemDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (prefab != null) Name = prefab.name;
        }

        internal bool IsValid()
        {
            return ItemPrefab != null && ItemDrop != null;
        }

        public override string ToString()
        {
            return Name ?? base.ToString();
        }
    }
}
