// The game's plain stand-in: TextInput, the text box that asks the player for a text and hands it to a TextReceiver.
using TMPro;
using UnityEngine;

public partial class TextInput : MonoBehaviour
{
    public static TextInput m_instance;

    public GameObject m_panel;
    public TMP_InputField m_inputField;
    public TMP_Text m_topic;
    public TextReceiver m_queuedSign;
    public bool m_visibleFrame;

    public static TextInput instance => m_instance;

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
        return m_instance != null && m_instance.m_visibleFrame;
    }

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_visibleFrame = true;
        if (m_topic != null)
        {
            m_topic.text = Localization.instance.Localize(topic);
        }
        if (m_inputField != null)
        {
            m_inputField.characterLimit = charLimit;
            m_inputField.text = sign != null ? sign.GetText() : "";
        }
        if (m_panel != null)
        {
            m_panel.SetActive(true);
        }
    }

    // Submits the text typed (or the text given) to the waiting receiver.
    public void OnEnter(string text)
    {
        if (m_inputField != null && text == null)
        {
            text = m_inputField.text;
        }
        TextReceiver sign = m_queuedSign;
        Hide();
        sign?.SetText(text ?? "");
    }

    public void OnEnter()
    {
        OnEnter(null);
    }

    public void Hide()
    {
        m_queuedSign = null;
        m_visibleFrame = false;
        if (m_panel != null)
        {
            m_panel.SetActive(false);
        }
    }
}
