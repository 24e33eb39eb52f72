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
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        return default;
    }
    public bool m_cheated;
    public List<CharacterDrop.Drop> m_drops = new List<CharacterDrop.Drop>();
    public Vector3 m_spawnOffset;
    public void SetDropsEnabled(bool arg0)
    {
    }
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
