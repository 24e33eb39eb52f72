// The game's plain stand-in: TextsDialog, the compendium window listing the texts the player has read (m_texts).
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public partial class TextsDialog : MonoBehaviour
{
    public class TextInfo
    {
        public string m_topic;
        public string m_text;
        public GameObject m_listElement;
        public GameObject m_selected;

        public TextInfo(string topic, string text)
        {
            m_topic = topic;
            m_text = text;
        }
    }

    public RectTransform m_listRoot;
    public GameObject m_elementPrefab;
    public TMP_Text m_topic;
    public TMP_Text m_textArea;
    public List<TextInfo> m_texts = new List<TextInfo>();

    public void Setup(Player player)
    {
        gameObject.SetActive(true);
        FillTextList();
        if (m_texts.Count > 0)
        {
            ShowText(m_texts[0]);
        }
    }

    /// <summary>
    /// The game refills the list from the player's known texts; here m_texts is only cleaned of
    /// nulls and sorted by topic.
    /// </summary>
    public void FillTextList()
    {
        UpdateTextsList();
    }

    public void UpdateTextsList()
    {
        m_texts.RemoveAll(text => text == null);
        m_texts.Sort((first, second) => string.CompareOrdinal(first.m_topic, second.m_topic));
    }

    public void ShowText(TextInfo text)
    {
        if (m_topic != null)
        {
            m_topic.text = text.m_topic;
        }
        if (m_textArea != null)
        {
            m_textArea.text = text.m_text;
        }
    }
}
