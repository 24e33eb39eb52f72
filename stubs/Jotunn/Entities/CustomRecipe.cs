// A small working replacement of the modding library Jotunn: a recipe a plug-in adds to the object database.
using System.Collections.Generic;
using Jotunn.Configs;

namespace Jotunn.Entities
{
    public class CustomRecipe : CustomEntity
    {
        public Recipe Recipe { get; }

        internal RecipeConfig Config { get; private set; }

        public CustomRecipe(RecipeConfig recipeConfig)
        {
            Config = recipeConfig;
            Recipe = recipeConfig != null ? recipeConfig.GetRecipe() : null;
        }

        // Fills in the item, stations and requirements from the names the config gave, once the game's prefabs are there;
        // the names still unknown go into missing.
        internal void Resolve(List<string> missing = null)
        {
            if (Config != null && Recipe != null) Config.Fill(Recipe, missing);
        }

        public override string ToString()
        {
            return Recipe != null ? Recipe.name : base.ToString();
        }
    }
}
