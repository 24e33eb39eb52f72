// A small working replacement of the modding library Jotunn: a recipe described by names, turned into the game's Recipe.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Configs
{
    public class RecipeConfig
    {
        public string Name { get; set; }

        public string Item { get; set; }

        public int Amount { get; set; } = 1;

        public bool Enabled { get; set; } = true;

        public string CraftingStation { get; set; }

        public string RepairStation { get; set; }

        public int MinStationLevel { get; set; } = 1;

        internal bool RequireOnlyOneIngredient { get; set; }

        public RequirementConfig[] Requirements { get; set; } = Array.Empty<RequirementConfig>();

        internal Recipe GetRecipe()
        {
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = string.IsNullOrEmpty(Name) ? "Recipe_" + Item : Name;
            recipe.m_amount = Amount;
            recipe.m_enabled = Enabled;
            recipe.m_minStationLevel = MinStationLevel;
            recipe.m_requireOnlyOneIngredient = RequireOnlyOneIngredient;
            Fill(recipe);
            return recipe;
        }

        // Sets the item, stations and ingredients found by name; what is not known yet stays as it was and its name goes
        // into missing.
        internal void Fill(Recipe recipe, List<string> missing = null)
        {
            // Unlike Jotunn, which sets mock references for the item and stations and swaps them
            // for the real prefabs later, this stub looks each one up by name now and leaves one
            // not yet found unset.
            ItemDrop item = RequirementConfig.FindItem(Item);
            if (item != null) recipe.m_item = item;
            else if (missing != null) missing.Add(Item ?? "(no item)");
            CraftingStation station = RequirementConfig.FindStation(CraftingStation);
            if (station != null) recipe.m_craftingStation = station;
            else if (missing != null && !string.IsNullOrEmpty(CraftingStation)) missing.Add(CraftingStation);
            CraftingStation repair = RequirementConfig.FindStation(RepairStation);
            if (repair != null) recipe.m_repairStation = repair;
            else if (missing != null && !string.IsNullOrEmpty(RepairStation)) missing.Add(RepairStation);
            Piece.Requirement[] requirements = RequirementConfig.Resolve(Requirements, missing);
            if (recipe.m_resources == null || requirements.Length >= recipe.m_resources.Length) recipe.m_resources = requirements;
        }
    }
}
