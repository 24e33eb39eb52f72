// The game's plain stand-in: Switch, a usable part of a station (add fuel, add ore, read a map) that calls back its owner.
using System;
using UnityEngine;

public partial class Switch : MonoBehaviour, Hoverable, Interactable
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);

    public delegate string TooltipCallback();

    public Callback m_onUse;
    public TooltipCallback m_onHover;
    public string m_hoverText = "";
    public string m_name = "";
    public float m_holdRepeatInterval = -1f;

    [NonSerialized]
    public float m_lastUseTime;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold && m_holdRepeatInterval <= 0f)
        {
            return false;
        }
        m_lastUseTime = Time.time;
        return m_onUse != null && m_onUse(this, character, null);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return m_onUse != null && m_onUse(this, user, item);
    }

    public string GetHoverText()
    {
        if (m_onHover != null)
        {
            return m_onHover();
        }
        return Localization.instance.Localize(m_hoverText);
    }

    public string GetHoverName()
    {
        return m_name;
    }
}
