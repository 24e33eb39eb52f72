// The game's plain stand-in: PickableItem, an item lying in the world to pick up (a fixed item or one of random ones).
using System;
using UnityEngine;

public partial class PickableItem : MonoBehaviour
{
    [Serializable]
    public partial struct RandomItem
    {
        public ItemDrop m_itemPrefab;
        public int m_stackMin;
        public int m_stackMax;
    }

    public ItemDrop m_itemPrefab;
    public int m_stack;
    public RandomItem[] m_randomItemPrefabs = new RandomItem[0];
}
