// The game's plain stand-in: CharacterDrop.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class CharacterDrop : MonoBehaviour
{
    public void OnDeath()
    {
    }

    // Fields the plug-in reaches by name.
    public bool m_dropsEnabled;

    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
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
