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

        public string RepairStation { get; set; }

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

        public void AddRequirement(RequirementConfig requirement)
        {
            if (requirement == null) return;
            RequirementConfig[] list = Requirements ?? Array.Empty<RequirementConfig>();
            Array.Resize(ref list, list.Length + 1);
            list[list.Length - 1] = requirement;
            Requirements = list;
        }

        public Piece.Requirement[] GetRequirements()
        {
            return RequirementConfig.Resolve(Requirements, Name);
        }

        // Writes the names, icons, stack size and weight into the item's shared data.
        public void Apply(GameObject prefab)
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
        public CustomRecipe GetRecipe(GameObject prefab)
        {
            if (prefab == null || Requirements == null || Requirements.Length == 0) return null;
            RecipeConfig recipe = new RecipeConfig
            {
                Name = "Recipe_" + prefab.name,
                Item = prefab.name,
                Amount = Amount,
                Enabled = Enabled,
                CraftingStation = CraftingStation,
                RepairStation = RepairStation,
                MinStationLevel = MinStationLevel,
                RequireOnlyOneIngredient = RequireOnlyOneIngredient,
                Requirements = Requirements
            };
            return new CustomRecipe(recipe);
        }
    }
}
