// The game's plain stand-in: ObjectDB (the item prefabs, recipes, status effects and terrain operations, found by name and hash).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<TerrainOp> m_terrainOps = new List<TerrainOp>();
    public Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();
    public Dictionary<int, StatusEffect> m_statusEffectByHash = new Dictionary<int, StatusEffect>();
    public Dictionary<string, TerrainOp> m_terrainOpByName = new Dictionary<string, TerrainOp>();

    public virtual void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    public virtual void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public bool IsValid()
    {
        return m_items.Count > 0;
    }

    // Rebuilds the hash lookups from the lists, so both always agree.
    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
        {
            if (item != null)
            {
                m_itemByHash[item.name.GetStableHashCode()] = item;
            }
        }

        m_statusEffectByHash.Clear();
        foreach (StatusEffect effect in m_StatusEffects)
        {
            if (effect != null)
            {
                m_statusEffectByHash[effect.NameHash()] = effect;
            }
        }

        m_terrainOpByName.Clear();
        foreach (TerrainOp op in m_terrainOps)
        {
            if (op != null)
            {
                m_terrainOpByName[op.gameObject.name] = op;
            }
        }
    }

    public void CopyOtherDB(ObjectDB other)
    {
        m_items = other.m_items;
        m_recipes = other.m_recipes;
        m_StatusEffects = other.m_StatusEffects;
        m_terrainOps = other.m_terrainOps;
        UpdateRegisters();
    }

    public GameObject GetItemPrefab(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }

        return GetItemPrefab(name.GetStableHashCode());
    }

    public GameObject GetItemPrefab(int hash)
    {
        // The game's lookup ends here and gives null on a miss. The scan of m_items below, which
        // also fills the table, belongs to this stub only.
        if (m_itemByHash.TryGetValue(hash, out GameObject item) && item != null)
        {
            return item;
        }

        // Items added to m_items without UpdateRegisters are still found.
        foreach (GameObject candidate in m_items)
        {
            if (candidate != null && candidate.name.GetStableHashCode() == hash)
            {
                m_itemByHash[hash] = candidate;
                return candidate;
            }
        }

        return null;
    }

    public List<ItemDrop> GetAllItems(ItemDrop.ItemData.ItemType type, string startWith)
    {
        List<ItemDrop> items = new List<ItemDrop>();
        foreach (GameObject item in m_items)
        {
            ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
            if (drop != null && drop.m_itemData.m_shared.m_itemType == type && item.name.StartsWith(startWith ?? ""))
            {
                items.Add(drop);
            }
        }

        return items;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        // As with items, the game answers from m_statusEffectByHash alone. The list scan after a
        // miss belongs to this stub only.
        if (m_statusEffectByHash.TryGetValue(nameHash, out StatusEffect effect) && effect != null)
        {
            return effect;
        }

        foreach (StatusEffect candidate in m_StatusEffects)
        {
            if (candidate != null && candidate.NameHash() == nameHash)
            {
                m_statusEffectByHash[nameHash] = candidate;
                return candidate;
            }
        }

        return null;
    }

    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        if (item == null)
        {
            return null;
        }

        foreach (Recipe recipe in m_recipes)
        {
            if (recipe != null && recipe.m_item != null && recipe.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name)
            {
                return recipe;
            }
        }

        return null;
    }

    public bool TryGetTerrainOp(string name, out TerrainOp prefab)
    {
        if (m_terrainOpByName.TryGetValue(name, out prefab) && prefab != null)
        {
            return true;
        }

        foreach (TerrainOp op in m_terrainOps)
        {
            if (op != null && op.gameObject.name == name)
            {
                prefab = op;
                return true;
            }
        }

        prefab = null;
        return false;
    }

    // By the hash of the op prefab's name (what a stroke carries); an op prefab only in ZNetScene is found too.
    public bool TryGetTerrainOp(int hash, out TerrainOp prefab)
    {
        foreach (TerrainOp op in m_terrainOps)
        {
            if (op != null && Utils.GetPrefabName(op.gameObject).GetStableHashCode() == hash)
            {
                prefab = op;
                return true;
            }
        }

        GameObject scenePrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;
        prefab = scenePrefab != null ? scenePrefab.GetComponent<TerrainOp>() : null;
        return prefab != null;
    }
}
