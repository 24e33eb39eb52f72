// The game's plain stand-in: UnifiedPopup, the stack of popup boxes (warning, yes/no) shown over the GUI; a pushed
// popup is printed and kept until popped. Nothing is clicked here: a driver answers through the popup's callbacks.
using System;
using System.Collections.Generic;

public abstract class PopupBase
{
    public string m_header = "";
    public string m_text = "";
}

public class WarningPopup : PopupBase
{
    public Action m_okCallback;

    public WarningPopup(string header, string text, Action okCallback, bool localizeText = true)
    {
        m_header = localizeText && Localization.instance != null ? Localization.instance.Localize(header) : header;
        m_text = localizeText && Localization.instance != null ? Localization.instance.Localize(text) : text;
        m_okCallback = okCallback;
    }
}

public class YesNoPopup : PopupBase
{
    public Action m_yesCallback;
    public Action m_noCallback;

    public YesNoPopup(string header, string text, Action yesCallback, Action noCallback, bool localizeHeader = true, bool localizeText = true)
    {
        m_header = localizeHeader && Localization.instance != null ? Localization.instance.Localize(header) : header;
        m_text = localizeText && Localization.instance != null ? Localization.instance.Localize(text) : text;
        m_yesCallback = yesCallback;
        m_noCallback = noCallback;
    }
}

public static class UnifiedPopup
{
    public static List<PopupBase> s_popups = new List<PopupBase>();

    public static void Push(PopupBase popup)
    {
        if (popup == null)
        {
            return;
        }
        s_popups.Add(popup);
        GameStandIn.Print("[popup] " + popup.m_header + ": " + popup.m_text);
    }

    public static void Pop()
    {
        if (s_popups.Count > 0)
        {
            s_popups.RemoveAt(s_popups.Count - 1);
        }
    }
}
