// The game's plain stand-in: HotkeyBar, the bar of the first inventory row's items with one element per slot.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class HotkeyBar : MonoBehaviour
{
    public class ElementData
    {
        public bool m_used;
        public GameObject m_go;
        public Image m_icon;
        public GuiBar m_durability;
        public TMP_Text m_amount;
        public GameObject m_equiped;
        public GameObject m_queued;
    }

    public GameObject m_elementPrefab;
    public float m_elementSpace = 70f;
    public int m_selected;
    public List<ElementData> m_elements = new List<ElementData>();
    public List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();

    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (player != null && !player.IsDead())
        {
            UpdateIcons(player);
        }
    }

    /// <summary>
    /// Only marks which of the eight first-row slots hold an item in this stub; the game also
    /// builds each slot's element from the prefab and fills its icon, amount and durability bar.
    /// </summary>
    public void UpdateIcons(Player player)
    {
        m_items.Clear();
        int slots = 8;
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
        {
            if (item.m_gridPos.y == 0 && item.m_gridPos.x < slots)
            {
                m_items.Add(item);
            }
        }
        while (m_elements.Count < slots)
        {
            m_elements.Add(new ElementData());
        }
        foreach (ElementData element in m_elements)
        {
            element.m_used = false;
        }
        foreach (ItemDrop.ItemData item in m_items)
        {
            if (item.m_gridPos.x >= 0 && item.m_gridPos.x < m_elements.Count)
            {
                m_elements[item.m_gridPos.x].m_used = true;
            }
        }
    }
}
