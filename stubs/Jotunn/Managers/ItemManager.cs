// A small working replacement of the modding library Jotunn: puts added items, recipes, status effects and conversions into the game's object database when it wakes.
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Enums;
using UnityEngine;

namespace Jotunn.Managers
{
    public class ItemManager
    {
        private static ItemManager _instance;

        public static ItemManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new ItemManager();
                    GameHooks.Apply();
                }
                return _instance;
            }
        }

        public static event Action OnItemsRegistered;

        internal readonly Dictionary<string, CustomItem> Items = new Dictionary<string, CustomItem>(StringComparer.Ordinal);

        internal readonly List<CustomItem> Waiting = new List<CustomItem>();

        internal readonly List<CustomRecipe> Recipes = new List<CustomRecipe>();

        internal readonly List<CustomStatusEffect> StatusEffects = new List<CustomStatusEffect>();

        internal readonly List<CustomItemConversion> ItemConversions = new List<CustomItemConversion>();

        public bool AddItem(CustomItem customItem)
        {
            if (customItem == null) return false;
            if (customItem.ItemPrefab == null && !customItem.Resolve())
            {
                if (!string.IsNullOrEmpty(customItem.BasePrefabName) && !PrefabManager.Instance.VanillaPrefabsFired)
                {
                    // Made before the game's prefabs were there: copied from its base once they are.
                    Waiting.Add(customItem);
                    return true;
                }
                Jotunn.Logger.LogWarning("The item " + customItem + " has no prefab, so it was not added.");
                return false;
            }
            if (!customItem.IsValid())
            {
                Jotunn.Logger.LogWarning("The item " + customItem.ItemPrefab.name + " has no ItemDrop, so it was not added.");
                return false;
            }
            string name = customItem.ItemPrefab.name;
            if (Items.ContainsKey(name))
            {
                Jotunn.Logger.LogWarning("An item named " + name + " is already added.");
                return false;
            }
            Items.Add(name, customItem);
            if (customItem.Recipe != null) AddRecipe(customItem.Recipe);
            PrefabManager.Cache.Add(customItem.ItemPrefab);
            if (ObjectDB.instance != null && GameHooks.ObjectDBRegistered) RegisterItem(ObjectDB.instance, customItem);
            if (ZNetScene.instance != null) PrefabManager.Instance.RegisterToZNetScene(customItem.ItemPrefab);
            return true;
        }

        public CustomItem GetItem(string itemName)
        {
            if (string.IsNullOrEmpty(itemName)) return null;
            return Items.TryGetValue(itemName, out CustomItem item) ? item : null;
        }

        public bool AddRecipe(CustomRecipe customRecipe)
        {
            if (customRecipe == null || customRecipe.Recipe == null) return false;
            if (Recipes.Exists(r => r.Recipe != null && r.Recipe.name == customRecipe.Recipe.name))
            {
                Jotunn.Logger.LogWarning("A recipe named " + customRecipe.Recipe.name + " is already added.");
                return false;
            }
            Recipes.Add(customRecipe);
            if (ObjectDB.instance != null && GameHooks.ObjectDBRegistered) RegisterRecipe(ObjectDB.instance, customRecipe);
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            if (customStatusEffect == null || !customStatusEffect.IsValid())
            {
                Jotunn.Logger.LogWarning("A status effect without an object or name was not added.");
                return false;
            }
            string name = customStatusEffect.StatusEffect.name;
            if (StatusEffects.Exists(s => s.StatusEffect != null && s.StatusEffect.name == name))
            {
                Jotunn.Logger.LogWarning("A status effect named " + name + " is already added.");
                return false;
            }
            StatusEffects.Add(customStatusEffect);
            PrefabManager.Cache.Add(customStatusEffect.StatusEffect);
            if (ObjectDB.instance != null && GameHooks.ObjectDBRegistered)
            {
                RegisterStatusEffect(ObjectDB.instance, customStatusEffect);
                GameHooks.UpdateObjectDB(ObjectDB.instance);
            }
            return true;
        }

        public bool AddItemConversion(CustomItemConversion customItemConversion)
        {
            if (customItemConversion == null || customItemConversion.Config == null) return false;
            ItemConversions.Add(customItemConversion);
            if (ObjectDB.instance != null && GameHooks.ObjectDBRegistered) RegisterConversion(customItemConversion);
            return true;
        }

        // Copies the items that waited for the game's prefabs from their bases.
        internal void ResolveWaiting()
        {
            foreach (CustomItem item in Waiting.ToArray())
            {
                Waiting.Remove(item);
                AddItem(item);
            }
        }

        // Called after ObjectDB wakes in a world: every added thing goes into it.
        internal void RegisterAll(ObjectDB database)
        {
            ResolveWaiting();
            foreach (CustomItem item in Items.Values) RegisterItem(database, item);
            foreach (CustomStatusEffect effect in StatusEffects) RegisterStatusEffect(database, effect);
            GameHooks.UpdateObjectDB(database);
            foreach (CustomRecipe recipe in Recipes) RegisterRecipe(database, recipe);
            foreach (CustomItemConversion conversion in ItemConversions) RegisterConversion(conversion);
        }

        internal void FireItemsRegistered()
        {
            GameHooks.Fire(OnItemsRegistered, "ItemManager.OnItemsRegistered");
        }

        internal void RegisterToZNetScene()
        {
            ResolveWaiting();
            foreach (CustomItem item in Items.Values)
            {
                if (item.ItemPrefab != null) PrefabManager.Instance.RegisterToZNetScene(item.ItemPrefab);
            }
        }

        private static void RegisterItem(ObjectDB database, CustomItem item)
        {
            if (item.ItemPrefab == null) return;
            // An item's drop prefab is the prefab it was registered with, so dropped and saved copies find it again.
            if (item.ItemDrop != null && item.ItemDrop.m_itemData != null && item.ItemDrop.m_itemData.m_dropPrefab == null)
            {
                item.ItemDrop.m_itemData.m_dropPrefab = item.ItemPrefab;
            }
            if (database.m_items == null) database.m_items = new List<GameObject>();
            GameObject present = database.m_items.Find(p => p != null && p.name == item.ItemPrefab.name);
            if (present == null)
            {
                database.m_items.Add(item.ItemPrefab);
                GameHooks.UpdateObjectDB(database);
            }
        }

        private static void RegisterRecipe(ObjectDB database, CustomRecipe recipe)
        {
            if (recipe.Recipe == null) return;
            recipe.Resolve();
            if (recipe.Recipe.m_item == null)
            {
                Jotunn.Logger.LogWarning("The recipe " + recipe.Recipe.name + " names no known item, so it is left out.");
                return;
            }
            if (database.m_recipes == null) database.m_recipes = new List<Recipe>();
            if (!database.m_recipes.Exists(r => r != null && r.name == recipe.Recipe.name)) database.m_recipes.Add(recipe.Recipe);
        }

        private static void RegisterStatusEffect(ObjectDB database, CustomStatusEffect effect)
        {
            if (effect.StatusEffect == null) return;
            if (database.m_StatusEffects == null) database.m_StatusEffects = new List<StatusEffect>();
            if (!database.m_StatusEffects.Exists(s => s != null && s.name == effect.StatusEffect.name)) database.m_StatusEffects.Add(effect.StatusEffect);
        }

        private static void RegisterConversion(CustomItemConversion conversion)
        {
            ConversionConfig config = conversion.Config;
            GameObject stationPrefab = PrefabManager.Instance.GetPrefab(config.Station);
            ItemDrop from = RequirementConfig.FindItem(config.FromItem);
            ItemDrop to = RequirementConfig.FindItem(config.ToItem);
            if (stationPrefab == null || from == null || to == null)
            {
                Jotunn.Logger.LogWarning("The conversion " + conversion + " at " + config.Station + " names something unknown, so it is left out.");
                return;
            }
            if (conversion.Type == ConversionKind.Fermenter && config is FermenterConversionConfig fermenting)
            {
                Fermenter fermenter = stationPrefab.GetComponent<Fermenter>();
                if (fermenter == null) return;
                if (fermenter.m_conversion == null) fermenter.m_conversion = new List<Fermenter.ItemConversion>();
                if (fermenter.m_conversion.Exists(c => c != null && c.m_from == from)) return;
                Fermenter.ItemConversion made = new Fermenter.ItemConversion();
                made.m_from = from;
                made.m_to = to;
                made.m_producedItems = fermenting.ProducedItems;
                fermenter.m_conversion.Add(made);
                return;
            }
            Jotunn.Logger.LogWarning("The conversion " + conversion + " is of a kind this Jotunn does not place.");
        }
    }
}
