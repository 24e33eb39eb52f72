// A small working replacement of the modding library Jotunn: what a plug-in sets on an item it adds, and the recipe made from it.
using System;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Configs
{
    public class ItemConfig
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public bool Enabled { get; set; } = true;

        public int Amount { get; set; } = 1;

        public string CraftingStation { get; set; } = string.Empty;

        public int MinStationLevel { get; set; } = 1;

        public bool RequireOnlyOneIngredient { get; set; }

        public Sprite Icon
        {
            get { return Icons != null && Icons.Length > 0 ? Icons[0] : null; }
            set { Icons = value != null ? new[] { value } : null; }
        }

        public Sprite[] Icons { get; set; }

        public int? StackSize { get; set; }

        public float? Weight { get; set; }

        public RequirementConfig[] Requirements { get; set; } = Array.Empty<RequirementConfig>();

        // Writes the names, icons, stack size and weight into the item's shared data.
        internal void Apply(GameObject prefab)
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return;
            if (drop.m_itemData == null) drop.m_itemData = new ItemDrop.ItemData();
            if (drop.m_itemData.m_shared == null) drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData();
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            if (!string.IsNullOrEmpty(Name)) shared.m_name = Name;
            if (!string.IsNullOrEmpty(Description)) shared.m_description = Description;
            if (Icons != null && Icons.Length > 0) shared.m_icons = Icons;
            if (StackSize.HasValue) shared.m_maxStackSize = StackSize.Value;
            if (Weight.HasValue) shared.m_weight = Weight.Value;
        }

        // The item's recipe, or null when the config names no ingredients.
        internal CustomRecipe GetRecipe(GameObject prefab)
        {
            if (prefab == null || Requirements == null || Requirements.Length == 0) return null;
            RecipeConfig recipe = new RecipeConfig
            {
                Name = "Recipe_" + prefab.name,
                Item = prefab.name,
                Amount = Amount,
                Enabled = Enabled,
                CraftingStation = CraftingStation,
                MinStationLevel = MinStationLevel,
                RequireOnlyOneIngredient = RequireOnlyOneIngredient,
                Requirements = Requirements
            };
            return new CustomRecipe(recipe);
        }
    }
}
