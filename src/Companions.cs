// The companions' bodies, one for each body and role, and the horns that call them, made once the game's prefabs are there.
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Builds every prefab a companion can be (CompanionDismiss.Prefabs: each body in each role) and the horn of
    /// each role that calls one (CompanionPatches), and registers them through Jotunn. The viking is the player's
    /// own body (VikingBody), with a Dverger in its place when that cannot be built; the dvergr and the fuling are
    /// clones of the game's Dverger and Fuling. The horns can be made while companions are on.
    /// </summary>
    internal static class Companions
    {
        private const string DvergerBase = "Dverger";
        private const string FulingBase = "Goblin";
        private const string HornBase = "HardAntler";

        private static readonly Role[] Roles = { Role.Warrior, Role.Gatherer, Role.Builder, Role.Gardener, Role.Healer };
        private static readonly string[] Horns =
        {
            CompanionRole.WarriorHorn, CompanionRole.GathererHorn, CompanionRole.BuilderHorn,
            CompanionRole.GardenerHorn, CompanionRole.HealerHorn
        };
        private static readonly string[] Words = { "warrior", "gatherer", "builder", "gardener", "healer" };

        private static readonly List<Recipe> Recipes = new List<Recipe>();

        internal static void Register()
        {
            for (int i = 0; i < Roles.Length; i++)
            {
                Horn(Horns[i], Words[i]);
            }
            foreach (string body in CompanionRole.Bodies)
            {
                foreach (Role role in Roles)
                {
                    Body(body, role);
                }
            }
            ConfigSync.Changed += Apply;
            ItemManager.OnItemsRegistered += Apply;
            Apply();
        }

        internal static void Apply()
        {
            foreach (Recipe recipe in Recipes)
            {
                if (recipe != null)
                {
                    recipe.m_enabled = Companion.On;
                }
            }
        }

        private static void Horn(string name, string word)
        {
            var item = new CustomItem(name, HornBase, new ItemConfig
            {
                Name = Loc.Token("comp_horn_" + word + "_name"),
                Description = Loc.Token("comp_horn_" + word + "_desc"),
                CraftingStation = CraftingStations.Workbench,
                Requirements = new[]
                {
                    new RequirementConfig { Item = "HardAntler", Amount = 1 },
                    new RequirementConfig { Item = "LeatherScraps", Amount = 4 }
                }
            });
            if (!ItemManager.Instance.AddItem(item))
            {
                Plugin.Log.LogWarning("The " + name + " could not be added to the game, so its companions cannot be called.");
                return;
            }
            Recipes.Add(item.Recipe?.Recipe);
        }

        private static void Body(string body, Role role)
        {
            string name = CompanionRole.PrefabFor(role, body);
            GameObject prefab = body == CompanionRole.Viking ? VikingBody.Build(name) : null;
            if (prefab == null)
            {
                prefab = PrefabManager.Instance.CreateClonedPrefab(name, body == CompanionRole.Fuling ? FulingBase : DvergerBase);
            }
            Humanoid humanoid = prefab != null ? prefab.GetComponent<Humanoid>() : null;
            if (humanoid == null)
            {
                Plugin.Log.LogWarning("Could not build the companion body " + name + ", so it cannot be called.");
                return;
            }

            humanoid.m_faction = Character.Faction.Players;
            humanoid.m_group = Companion.Group;
            if (prefab.GetComponent<CompanionBehaviour>() == null)
            {
                prefab.AddComponent<CompanionBehaviour>();
            }
            Tameable tame = prefab.GetComponent<Tameable>();
            if (tame == null)
            {
                tame = prefab.AddComponent<Tameable>();
            }
            tame.m_commandable = true;
            CompanionGear.AddBag(prefab);
            CompanionKeep.MakePersistent(prefab, name);
            // Only the dvergr wears the robes a role dyes.
            if (body == CompanionRole.Dverger)
            {
                CompanionLook.Apply(prefab, role);
            }
            PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
        }
    }
}
