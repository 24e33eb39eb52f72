// The game's plain stand-in: Tutorial, the list of named tutorial texts the raven brings (Player.ShowTutorial).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Tutorial : MonoBehaviour
{
    [Serializable]
    public partial class TutorialText
    {
        public string m_name = "";
        public string m_topic = "";
        public string m_label = "";
        public string m_text = "";
    }

    public static Tutorial instance;

    public List<TutorialText> m_texts = new List<TutorialText>();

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

    // The named text goes to the raven (Raven.AddTempText, keyed by the name).
    public void ShowText(string name, bool force)
    {
        TutorialText text = m_texts.Find(entry => entry != null && entry.m_name == name);
        if (text == null)
        {
            return;
        }
        Raven.AddTempText(text.m_name, text.m_topic, text.m_text, text.m_label, false);
    }
}
