// The game's plain stand-in: DropTable.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public partial class DropTable
{
    public List<GameObject> GetDropList()
    {
        return GetDropList(-1);
    }

    // The plainest drop: the first m_dropMin..m_dropMax entries in order, each taken once, no weights or chance.
    public List<GameObject> GetDropList(int amount)
    {
        if (amount < 0)
        {
            // With no amount given, this stub takes m_dropMin (at least one when there are drops)
            // and never reads m_dropMax, while the game rolls an amount between the two.
            amount = Math.Max(m_dropMin, m_drops.Count > 0 ? 1 : 0);
        }

        List<GameObject> drops = new List<GameObject>();
        if (m_drops.Count == 0)
        {
            return drops;
        }

        for (int index = 0; index < amount; index++)
        {
            DropTable.DropData data = m_drops[index % m_drops.Count];
            if (data.m_item == null)
            {
                continue;
            }

            // Each pick adds m_stackMin copies (at least one), while the game rolls a stack size
            // between m_stackMin and m_stackMax.
            for (int stack = 0; stack < Math.Max(1, data.m_stackMin); stack++)
            {
                drops.Add(data.m_item);
            }

            if (m_oneOfEach && index + 1 >= m_drops.Count)
            {
                break;
            }
        }

        return drops;
    }

    public bool IsEmpty()
    {
        return m_drops.Count == 0;
    }

    public List<ItemDrop.ItemData> GetDropListItems()
    {
        List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
        foreach (GameObject prefab in GetDropList())
        {
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (drop != null)
            {
                ItemDrop.ItemData item = drop.m_itemData.Clone();
                item.m_dropPrefab = prefab;
                items.Add(item);
            }
        }

        return items;
    }

    public float m_dropChance;
    public int m_dropMax;
    public int m_dropMin;
    public List<DropTable.DropData> m_drops = new List<DropTable.DropData>();
    public bool m_oneOfEach;

    [Serializable]
    public partial struct DropData
    {
        public bool m_dontScale;
        public GameObject m_item;
        public int m_stackMax;
        public int m_stackMin;
        public float m_weight;
    }
}
