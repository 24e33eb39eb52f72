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

        // Recipes that name something not known yet (their item, a station or an ingredient), with those names. They are
        // filled in again whenever an item comes later, so a recipe finds items added at any point of the start.
        private readonly Dictionary<CustomRecipe, List<string>> _unresolved = new Dictionary<CustomRecipe, List<string>>();

        // Conversions whose station or items are not known yet.
        private readonly List<CustomItemConversion> _unplaced = new List<CustomItemConversion>();

        // What was already said to be missing, so that each is said once.
        private readonly HashSet<string> _reported = new HashSet<string>(StringComparer.Ordinal);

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
            PrefabManager.Cache.Add(customItem.ItemPrefab);
            if (ObjectDB.instance != null && GameHooks.ObjectDBRegistered) RegisterItem(ObjectDB.instance, customItem);
            if (ZNetScene.instance != null) PrefabManager.Instance.RegisterToZNetScene(customItem.ItemPrefab);
            if (customItem.Recipe != null) AddRecipe(customItem.Recipe);
            // Recipes and pieces added before this item that name it find it now.
            if (GameHooks.ObjectDBRegistered) GameHooks.ItemArrived();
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
            if (ObjectDB.instance != null && GameHooks.ObjectDBRegistered)
            {
                RegisterRecipe(ObjectDB.instance, customRecipe);
                if (GameHooks.Settled) ReportUnresolved();
            }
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
            if (ObjectDB.instance != null && GameHooks.ObjectDBRegistered && !RegisterConversion(customItemConversion))
            {
                _unplaced.Add(customItemConversion);
                if (GameHooks.Settled) ReportUnresolved();
            }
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
            _unplaced.Clear();
            foreach (CustomItemConversion conversion in ItemConversions)
            {
                if (!RegisterConversion(conversion)) _unplaced.Add(conversion);
            }
        }

        // Fills in again the recipes and conversions that named something unknown, now that more is known.
        internal void RetryUnresolved(ObjectDB database)
        {
            if (database == null) return;
            foreach (CustomRecipe recipe in new List<CustomRecipe>(_unresolved.Keys))
            {
                RegisterRecipe(database, recipe);
                if (!_unresolved.ContainsKey(recipe) && _reported.Contains(recipe.ToString()))
                {
                    Jotunn.Logger.LogInfo("The recipe " + recipe + " found what it waited for and is complete now.");
                }
            }
            foreach (CustomItemConversion conversion in _unplaced.ToArray())
            {
                if (RegisterConversion(conversion)) _unplaced.Remove(conversion);
            }
        }

        // Says once for each recipe and conversion what it still lacks (called when the world's object database is filled
        // and its events have run).
        internal void ReportUnresolved()
        {
            foreach (KeyValuePair<CustomRecipe, List<string>> pending in _unresolved)
            {
                CustomRecipe recipe = pending.Key;
                if (!_reported.Add(recipe.ToString())) continue;
                string names = string.Join(", ", pending.Value);
                if (recipe.Recipe.m_item == null)
                {
                    Jotunn.Logger.LogWarning("The recipe " + recipe + " makes " + recipe.Config.Item + ", which neither the game nor a plug-in has added, so it is left out (unknown: " + names + ").");
                }
                else
                {
                    Jotunn.Logger.LogWarning("The recipe " + recipe + " names " + names + ", which neither the game nor a plug-in has added, so that part of it is left out.");
                }
            }
            foreach (CustomItemConversion conversion in _unplaced)
            {
                if (!_reported.Add("conversion " + conversion)) continue;
                ConversionConfig config = conversion.Config;
                Jotunn.Logger.LogWarning("The conversion " + config.FromItem + " to " + config.ToItem + " at " + config.Station + " names something unknown, so it is left out.");
            }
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

        // Puts the recipe into the database once its item is known; what it names that is not known yet is noted, so that
        // it is filled in when that comes.
        private void RegisterRecipe(ObjectDB database, CustomRecipe recipe)
        {
            if (recipe.Recipe == null) return;
            List<string> missing = new List<string>();
            recipe.Resolve(missing);
            if (missing.Count > 0) _unresolved[recipe] = missing;
            else _unresolved.Remove(recipe);
            if (recipe.Recipe.m_item == null) return;
            if (database.m_recipes == null) database.m_recipes = new List<Recipe>();
            if (!database.m_recipes.Exists(r => r != null && r.name == recipe.Recipe.name)) database.m_recipes.Add(recipe.Recipe);
        }

        private static void RegisterStatusEffect(ObjectDB database, CustomStatusEffect effect)
        {
            if (effect.StatusEffect == null) return;
            if (database.m_StatusEffects == null) database.m_StatusEffects = new List<StatusEffect>();
            if (!database.m_StatusEffects.Exists(s => s != null && s.name == effect.StatusEffect.name)) database.m_StatusEffects.Add(effect.StatusEffect);
        }

        // Places the conversion in the station it names; false while the station or an item is not known.
        private static bool RegisterConversion(CustomItemConversion conversion)
        {
            ConversionConfig config = conversion.Config;
            GameObject stationPrefab = PrefabManager.Instance.GetPrefab(config.Station);
            ItemDrop from = RequirementConfig.FindItem(config.FromItem);
            ItemDrop to = RequirementConfig.FindItem(config.ToItem);
            if (stationPrefab == null || from == null || to == null) return false;
            // Only fermenter conversions are placed in this stub. Smelter, cooking station and
            // incinerator conversions fall through to the warning below and are still reported as
            // placed. Jotunn adds those kinds to their stations as well.
            if (conversion.Type == ConversionKind.Fermenter && config is FermenterConversionConfig fermenting)
            {
                Fermenter fermenter = stationPrefab.GetComponent<Fermenter>();
                if (fermenter == null)
                {
                    Jotunn.Logger.LogWarning("The conversion " + conversion + " names " + config.Station + ", which is no fermenter, so it is left out.");
                    return true;
                }
                if (fermenter.m_conversion == null) fermenter.m_conversion = new List<Fermenter.ItemConversion>();
                if (fermenter.m_conversion.Exists(c => c != null && c.m_from == from)) return true;
                Fermenter.ItemConversion made = new Fermenter.ItemConversion();
                made.m_from = from;
                made.m_to = to;
                made.m_producedItems = fermenting.ProducedItems;
                fermenter.m_conversion.Add(made);
                return true;
            }
            Jotunn.Logger.LogWarning("The conversion " + conversion + " is of a kind this Jotunn does not place.");
            return true;
        }
    }
}
