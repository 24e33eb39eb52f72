// The game's plain stand-in: InventoryGrid, the grid of slots that shows an Inventory, with its elements and selection.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public partial class InventoryGrid : MonoBehaviour
{
    public enum Modifier
    {
        Select,
        Split,
        Move,
        Drop
    }

    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot;
    public RectTransform m_tooltipAnchor;
    public UIGroupHandler m_uiGroup;
    public float m_elementSpace = 70f;
    public int m_width = 4;
    public int m_height = 4;
    public Vector2i m_selected = new Vector2i(0, 0);
    public Inventory m_inventory;
    public List<InventoryElement> m_elements = new List<InventoryElement>();
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGamepad();
        UpdateGui(player, dragItem);
    }

    /// <summary>
    /// Empty in this stub, so gamepad input never moves m_selected; the game's grid reads the
    /// gamepad here to move the selection between slots.
    /// </summary>
    public void UpdateGamepad()
    {
    }

    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        if (m_inventory == null)
        {
            return;
        }
        int width = m_inventory.GetWidth();
        int height = m_inventory.GetHeight();
        if (m_elements.Count != width * height)
        {
            foreach (InventoryElement element in m_elements)
            {
                if (element != null)
                {
                    Destroy(element.gameObject);
                }
            }
            m_elements.Clear();
            Transform root = m_gridRoot != null ? m_gridRoot : transform;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    GameObject slot = m_elementPrefab != null ? Instantiate(m_elementPrefab, root) : new GameObject("Element", typeof(RectTransform));
                    slot.transform.SetParent(root, false);
                    InventoryElement element = slot.GetComponent<InventoryElement>();
                    if (element == null)
                    {
                        element = slot.AddComponent<InventoryElement>();
                    }
                    element.Initialize(x, y);
                    m_elements.Add(element);
                }
            }
        }
        foreach (InventoryElement element in m_elements)
        {
            element.m_used = m_inventory.GetItemAt(element.m_pos.x, element.m_pos.y) != null;
        }
    }

    public InventoryElement GetElement(int x, int y, int width)
    {
        int index = y * width + x;
        return index >= 0 && index < m_elements.Count ? m_elements[index] : null;
    }

    public InventoryElement GetHoveredElement()
    {
        // Always null in this stub, so nothing counts as hovered; the game's grid returns the slot
        // under the mouse pointer.
        return null;
    }

    public Vector2i GetElementPos(InventoryElement element)
    {
        return element != null ? element.m_pos : new Vector2i(-1, -1);
    }

    public RectTransform GetGamepadSelectedElement()
    {
        InventoryElement element = m_inventory != null ? GetElement(m_selected.x, m_selected.y, m_inventory.GetWidth()) : null;
        return element != null ? element.transform as RectTransform : null;
    }

    public void SetGamepadSelection(Vector2i pos)
    {
        m_selected = pos;
    }

    public void ResetView()
    {
        m_selected = new Vector2i(0, 0);
        if (m_gridRoot != null)
        {
            m_gridRoot.anchoredPosition = Vector2.zero;
        }
    }

    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        if (m_inventory == null || item == null)
        {
            return false;
        }
        ItemDrop.ItemData existing = m_inventory.GetItemAt(pos.x, pos.y);
        if (existing == item)
        {
            return true;
        }
        return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
    }
}
