// The game's plain stand-in: TextViewer, the window that shows a text (a rune stone's, a sign's); the shown text is kept
// and printed.
using UnityEngine;

public partial class TextViewer : MonoBehaviour
{
    public enum Style
    {
        Rune
    }

    public static TextViewer instance;

    public Style m_style;
    public string m_topic = "";
    public string m_text = "";
    public bool m_visible;

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void ShowText(Style style, string topic, string text, bool autoHide)
    {
        m_style = style;
        m_topic = topic ?? "";
        m_text = text ?? "";
        m_visible = true;
        Localization words = Localization.instance;
        GameStandIn.Print("[text] " + (words != null ? words.Localize(m_topic) : m_topic) + ": " + (words != null ? words.Localize(m_text) : m_text));
    }

    public void Hide()
    {
        m_visible = false;
    }

    public bool IsVisible()
    {
        return m_visible;
    }
}
