// The game's plain stand-in: Sign, a piece with a text the player writes (kept in the ZDO with its author).
using System;
using UnityEngine;

public partial class Sign : MonoBehaviour, Hoverable, Interactable, TextReceiver
{
    public TMPro.TextMeshProUGUI m_textWidget;
    public string m_name = "Sign";
    public string m_defaultText = "Sign";
    public int m_characterLimit = 50;

    [NonSerialized]
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        UpdateText();
    }

    public string GetHoverText()
    {
        return Localization.instance.Localize("\"" + GetText() + "\"\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");
    }

    public string GetHoverName()
    {
        return Localization.instance.Localize(m_name);
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold)
        {
            return false;
        }
        if (TextInput.instance != null)
        {
            TextInput.instance.RequestText(this, "$piece_sign_input", m_characterLimit);
        }
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public string GetText()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_text, m_defaultText) : m_defaultText;
    }

    public void SetText(string text)
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        m_nview.ClaimOwnership();
        m_nview.GetZDO().Set(ZDOVars.s_text, text);
        m_nview.GetZDO().Set(ZDOVars.s_author, Game.instance != null && Game.instance.GetPlayerProfile() != null ? Game.instance.GetPlayerProfile().GetPlayerID().ToString() : "");
        UpdateText();
    }

    public void UpdateText()
    {
        if (m_textWidget != null)
        {
            m_textWidget.text = GetText();
        }
    }
}
