// The game's plain stand-in: HoverText, the plain text shown when hovering an object that has nothing else to say.
using UnityEngine;

public partial class HoverText : MonoBehaviour, Hoverable
{
    public string m_text = "";

    public string GetHoverText()
    {
        return Localization.instance != null ? Localization.instance.Localize(m_text) : m_text;
    }

    public string GetHoverName()
    {
        return Localization.instance != null ? Localization.instance.Localize(m_text) : m_text;
    }
}
