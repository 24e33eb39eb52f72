// The game's plain stand-in: CharacterDrop.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class CharacterDrop : MonoBehaviour
{
    public void Start()
    {
        Character character = GetComponent<Character>();
        if (character != null)
        {
            character.m_onDeath = (Action)Delegate.Combine(character.m_onDeath, new Action(OnDeath));
        }
    }

    // The drop list falls at the body's centre (plus m_spawnOffset in the creature's own space) when drops are enabled.
    public void OnDeath()
    {
        if (!m_dropsEnabled)
        {
            return;
        }
        Character character = GetComponent<Character>();
        Vector3 center = character != null ? character.GetCenterPoint() : transform.position;
        DropItems(GenerateDropList(), center + transform.TransformVector(m_spawnOffset), 0.5f, m_cheated);
    }

    // Fields the plug-in reaches by name.
    public bool m_dropsEnabled = true;

    // Each prefab is instantiated within dropArea of centerPos; items go in stacks of at most their maximum stack size.
    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea, bool cheated = false)
    {
        foreach (KeyValuePair<GameObject, int> drop in drops)
        {
            if (drop.Key == null)
            {
                continue;
            }
            ItemDrop prefabItem = drop.Key.GetComponent<ItemDrop>();
            int left = drop.Value;
            while (left > 0)
            {
                Vector2 offset = UnityEngine.Random.insideUnitCircle * dropArea;
                GameObject dropped = UnityEngine.Object.Instantiate(drop.Key, centerPos + new Vector3(offset.x, 0f, offset.y), Quaternion.identity);
                ItemDrop item = dropped.GetComponent<ItemDrop>();
                if (item == null || prefabItem == null)
                {
                    left--;
                    continue;
                }
                int stack = Math.Min(left, Math.Max(1, item.m_itemData.m_shared.m_maxStackSize));
                item.SetStack(stack);
                left -= stack;
            }
        }
    }

    // Every drop with its minimum amount (times the level when m_levelMultiplier); no chance is rolled.
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        List<KeyValuePair<GameObject, int>> drops = new List<KeyValuePair<GameObject, int>>();
        Character character = GetComponent<Character>();
        int level = character != null ? Math.Max(1, character.GetLevel()) : 1;
        foreach (CharacterDrop.Drop drop in m_drops)
        {
            if (drop.m_prefab == null)
            {
                continue;
            }

            // m_chance, m_amountMax and m_onePerPlayer are ignored here; the game rolls the chance
            // and picks a random amount between the minimum and the maximum.
            int amount = Math.Max(1, drop.m_amountMin);
            if (drop.m_levelMultiplier)
            {
                amount *= level;
            }

            drops.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
        }

        return drops;
    }

    public bool m_cheated;
    public List<CharacterDrop.Drop> m_drops = new List<CharacterDrop.Drop>();
    public Vector3 m_spawnOffset;

    public void SetDropsEnabled(bool enabled)
    {
        m_dropsEnabled = enabled;
    }

    [Serializable]
    public partial class Drop
    {
        public int m_amountMax;
        public int m_amountMin;
        public float m_chance;
        public bool m_dontScale;
        public bool m_levelMultiplier;
        public bool m_onePerPlayer;
        public GameObject m_prefab;
    }
}
