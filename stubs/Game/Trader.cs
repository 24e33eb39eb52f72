// The game's plain stand-in: Trader.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Trader : MonoBehaviour, Hoverable, Interactable
{
    public List<Trader.TradeItem> GetAvailableItems()
    {
        List<Trader.TradeItem> available = new List<Trader.TradeItem>();
        foreach (Trader.TradeItem item in m_items)
        {
            if (string.IsNullOrEmpty(item.m_requiredGlobalKey) || ZoneSystem.instance == null || ZoneSystem.instance.GetGlobalKey(item.m_requiredGlobalKey))
            {
                available.Add(item);
            }
        }

        return available;
    }

    public string GetHoverText()
    {
        return m_name;
    }

    /// <summary>
    /// Returns false and opens nothing here; in the game, using a trader opens its store window.
    /// </summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        return false;
    }

    public List<Trader.TradeItem> m_items = new List<Trader.TradeItem>();
    public string m_name = "";
    public List<string> m_randomBuy = new List<string>();
    public EffectList m_randomBuyFX = new EffectList();
    public List<string> m_randomGiveItemNo = new List<string>();
    public List<string> m_randomGoodbye = new List<string>();
    public EffectList m_randomGoodbyeFX = new EffectList();
    public EffectList m_randomGreetFX = new EffectList();
    public List<string> m_randomGreets = new List<string>();
    public List<string> m_randomSell = new List<string>();
    public EffectList m_randomSellFX = new EffectList();
    public List<string> m_randomStartTrade = new List<string>();
    public EffectList m_randomStartTradeFX = new EffectList();
    public List<string> m_randomTalk = new List<string>();
    public List<Trader.ConditionalDialog> m_randomTalkConditionals = new List<Trader.ConditionalDialog>();
    public EffectList m_randomTalkFX = new EffectList();
    public List<string> m_randomUseItemAlreadyRecieved = new List<string>();
    public List<Trader.TraderUseItem> m_useItems = new List<Trader.TraderUseItem>();

    /// <summary>
    /// Empty in this stub, as OnSold is; in the game a purchase makes the trader say a line from
    /// m_randomBuy and play m_randomBuyFX, and a sale does the same with m_randomSell.
    /// </summary>
    public void OnBought(Trader.TradeItem item)
    {
    }

    public void OnSold()
    {
    }

    public void Start()
    {
    }

    public string GetHoverName()
    {
        return m_name;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    [Serializable]
    public partial class TradeItem
    {
        public string m_buyKey = "";
        public EffectList m_buyPlayerEffects = new EffectList();
        public Sprite m_icon;
        public int m_incrementAmount;
        public string m_incrementKey = "";
        public bool m_levelUpEffect;
        public string m_name = "";
        public ItemDrop m_prefab;
        public int m_price;
        public string m_requiredGlobalKey = "";
        public int m_stack;
        public string m_tooltip = "";
    }

    [Serializable]
    public partial class ConditionalDialog
    {
    }

    [Serializable]
    public partial class TraderUseItem
    {
    }
}
