// The game's plain stand-in: DropTable.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class DropTable
{
    public List<GameObject> GetDropList()
    {
        return default;
    }

    public bool IsEmpty()
    {
        return default;
    }
    public List<ItemDrop.ItemData> GetDropListItems()
    {
        return default;
    }
    public float m_dropChance;
    public int m_dropMax;
    public int m_dropMin;
    public List<DropTable.DropData> m_drops = new List<DropTable.DropData>();
    public bool m_oneOfEach;
    public partial struct DropData
    {
        public bool m_dontScale;
        public GameObject m_item;
        public int m_stackMax;
        public int m_stackMin;
        public float m_weight;
    }
}
