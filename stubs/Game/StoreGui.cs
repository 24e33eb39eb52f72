// The game's plain stand-in: StoreGui, the trader's shop window: the trader shown, items listed and selected, buying and selling.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class StoreGui : MonoBehaviour
{
    public static StoreGui m_instance;

    public GameObject m_rootPanel;
    public Button m_buyButton;
    public Button m_sellButton;
    public RectTransform m_listRoot;
    public GameObject m_listElement;
    public EffectList m_buyEffects = new EffectList();
    public EffectList m_sellEffects = new EffectList();
    public float m_hideDistance = 5f;
    public ItemDrop m_coinPrefab;
    public List<GameObject> m_itemList = new List<GameObject>();
    public Trader.TradeItem m_selectedItem;
    public Trader m_trader;
    public int m_hiddenFrames;
    public bool m_visible;

    public static StoreGui instance => m_instance;

    public void Awake()
    {
        m_instance = this;
    }

    public void OnDestroy()
    {
        if (m_instance == this)
        {
            m_instance = null;
        }
    }

    public static bool IsVisible()
    {
        return m_instance != null && m_instance.m_visible;
    }

    public void Update()
    {
        if (!m_visible)
        {
            m_hiddenFrames++;
            return;
        }
        m_hiddenFrames = 0;
        Player player = Player.m_localPlayer;
        if (m_trader == null || player == null || player.IsDead()
            || Vector3.Distance(m_trader.transform.position, player.transform.position) > m_hideDistance)
        {
            Hide();
            return;
        }
        UpdateBuyButton();
        UpdateSellButton();
    }

    public void Show(Trader trader)
    {
        if (m_trader == trader && m_visible)
        {
            return;
        }
        m_trader = trader;
        m_visible = true;
        if (m_rootPanel != null)
        {
            m_rootPanel.SetActive(true);
        }
        FillList();
    }

    public void Hide()
    {
        m_trader = null;
        m_visible = false;
        if (m_rootPanel != null)
        {
            m_rootPanel.SetActive(false);
        }
    }

    public List<Trader.TradeItem> GetAvailableItems()
    {
        return m_trader != null ? m_trader.GetAvailableItems() : new List<Trader.TradeItem>();
    }

    public void FillList()
    {
        foreach (GameObject element in m_itemList)
        {
            Destroy(element);
        }
        m_itemList.Clear();
        List<Trader.TradeItem> items = GetAvailableItems();
        if (m_listElement != null && m_listRoot != null)
        {
            foreach (Trader.TradeItem item in items)
            {
                GameObject element = Instantiate(m_listElement, m_listRoot);
                element.SetActive(true);
                m_itemList.Add(element);
            }
        }
        if (m_selectedItem == null || !items.Contains(m_selectedItem))
        {
            SelectItem(items.Count > 0 ? 0 : -1, false);
        }
    }

    public void SelectItem(int index, bool center)
    {
        List<Trader.TradeItem> items = GetAvailableItems();
        m_selectedItem = index >= 0 && index < items.Count ? items[index] : null;
    }

    public void OnBuyItem()
    {
        BuySelectedItem();
    }

    public void BuySelectedItem()
    {
        Player player = Player.m_localPlayer;
        if (m_selectedItem == null || player == null || !CanAfford(m_selectedItem))
        {
            return;
        }
        int stack = Mathf.Min(m_selectedItem.m_stack, m_selectedItem.m_prefab.m_itemData.m_shared.m_maxStackSize);
        int quality = m_selectedItem.m_prefab.m_itemData.m_quality;
        int variant = m_selectedItem.m_prefab.m_itemData.m_variant;
        if (player.GetInventory().AddItem(m_selectedItem.m_prefab.name, stack, quality, variant, 0L, "", false, false) != null)
        {
            player.GetInventory().RemoveItem(m_coinPrefab.m_itemData.m_shared.m_name, m_selectedItem.m_price);
            m_buyEffects.Create(transform.position, Quaternion.identity);
            player.ShowPickupMessage(m_selectedItem.m_prefab.m_itemData, m_selectedItem.m_stack);
            FillList();
        }
    }

    public ItemDrop.ItemData GetSellableItem()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return null;
        }
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
        {
            if (item.m_shared.m_value > 0)
            {
                return item;
            }
        }
        return null;
    }

    public void SellItem()
    {
        Player player = Player.m_localPlayer;
        ItemDrop.ItemData item = GetSellableItem();
        if (player == null || item == null || m_coinPrefab == null)
        {
            return;
        }
        int value = item.m_shared.m_value * item.m_stack;
        player.GetInventory().RemoveItem(item);
        player.GetInventory().AddItem(m_coinPrefab.gameObject.name, value, 1, 0, 0L, "", false, false);
        m_sellEffects.Create(transform.position, Quaternion.identity);
        FillList();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAfford(Trader.TradeItem item)
    {
        return item != null && GetPlayerCoins() >= item.m_price;
    }

    public int GetPlayerCoins()
    {
        Player player = Player.m_localPlayer;
        return player != null && m_coinPrefab != null ? player.GetInventory().CountItems(m_coinPrefab.m_itemData.m_shared.m_name) : 0;
    }

    public void UpdateBuyButton()
    {
        if (m_buyButton != null)
        {
            m_buyButton.interactable = m_selectedItem != null && CanAfford(m_selectedItem);
        }
    }

    /// <summary>
    /// Empty here, so the sell button's interactable state is never updated, while the game enables
    /// it only when something can be sold.
    /// </summary>
    public void UpdateSellButton()
    {
    }
}
