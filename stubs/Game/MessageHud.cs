// The game's plain stand-in: MessageHud, the on-screen messages (centre, top left, unlock pop-ups, biome banners), kept and printed.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public class MsgData
    {
        public Sprite m_icon;
        public string m_text;
        public int m_amount;
    }

    public class UnlockMsg
    {
        public Sprite m_icon;
        public string m_topic;
        public string m_description;
    }

    public class CrossFadeText
    {
        public TMP_Text text;
        public float time;
    }

    public static MessageHud m_instance;

    public TMP_Text m_messageText;
    public TMP_Text m_messageCenterText;
    public Image m_messageIcon;
    public GameObject m_biomeFoundPrefab;
    public GameObject m_biomeFoundStinger;
    public int m_maxLogMessages = 50;
    public Queue<MsgData> m_msgQeue = new Queue<MsgData>();
    public Queue<UnlockMsg> m_unlockMsgQueue = new Queue<UnlockMsg>();
    public List<string> m_messageLog = new List<string>();
    public List<GameObject> m_unlockMessages = new List<GameObject>();
    public int m_unlockMsgCount;
    public float m_msgQueueTimer = -1f;
    public CrossFadeText m_centerFade = new CrossFadeText();
    public CrossFadeText m_cornerFade = new CrossFadeText();

    public static MessageHud instance => m_instance;

    public void Awake()
    {
        m_instance = this;
    }

    // A broadcast message: the game registers "ShowMessage" (type, text) so any peer can put a line on every screen.
    public void Start()
    {
        if (ZRoutedRpc.instance != null)
        {
            ZRoutedRpc.instance.Register<int, string>("ShowMessage", RPC_ShowMessage);
        }
    }

    public void RPC_ShowMessage(long sender, int type, string text)
    {
        ShowMessage((MessageType)type, text);
    }

    public void OnDestroy()
    {
        if (m_instance == this)
        {
            m_instance = null;
        }
    }

    public void Update()
    {
        UpdateUnlockMsg(Time.deltaTime);
        UpdateMessage(Time.deltaTime);
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool insertFirst = false, bool skipLog = false)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }
        string shown = Localization.instance.Localize(text);
        if (amount > 1)
        {
            shown = shown + " x" + amount;
        }
        if (type == MessageType.TopLeft)
        {
            var message = new MsgData { m_icon = icon, m_text = text, m_amount = amount };
            if (insertFirst)
            {
                var rest = new List<MsgData>(m_msgQeue);
                m_msgQeue.Clear();
                m_msgQeue.Enqueue(message);
                foreach (MsgData queued in rest)
                {
                    m_msgQeue.Enqueue(queued);
                }
            }
            else
            {
                m_msgQeue.Enqueue(message);
            }
        }
        else
        {
            if (m_messageCenterText != null)
            {
                m_messageCenterText.text = shown;
            }
            m_centerFade.text = m_messageCenterText;
            m_centerFade.time = 4f;
        }
        if (!skipLog)
        {
            AddLog(shown);
        }
        GameStandIn.Print("[message " + type + "] " + shown);
    }

    public void UpdateMessage(float dt)
    {
        m_msgQueueTimer -= dt;
        if (m_msgQueueTimer > 0f || m_msgQeue.Count == 0)
        {
            return;
        }
        MsgData message = m_msgQeue.Dequeue();
        if (m_messageText != null)
        {
            m_messageText.text = Localization.instance.Localize(message.m_text);
        }
        m_cornerFade.text = m_messageText;
        m_cornerFade.time = 4f;
        m_msgQueueTimer = 1f;
    }

    public void QueueUnlockMsg(Sprite icon, string topic, string description)
    {
        m_unlockMsgQueue.Enqueue(new UnlockMsg { m_icon = icon, m_topic = topic, m_description = description });
        m_unlockMsgCount++;
        string shown = Localization.instance.Localize(topic) + ": " + Localization.instance.Localize(description);
        AddLog(shown);
        GameStandIn.Print("[unlock] " + shown);
    }

    public void UpdateUnlockMsg(float dt)
    {
        if (m_unlockMsgQueue.Count > 0)
        {
            // This stub drops one queued unlock message each frame without showing it. The game
            // shows each one as an on-screen pop-up.
            m_unlockMsgQueue.Dequeue();
        }
    }

    /// <summary>
    /// This stub only logs and prints the text, ignoring playStinger. The game shows the banner
    /// prefab and can play the stinger.
    /// </summary>
    public void ShowBiomeFoundMsg(string text, bool playStinger)
    {
        string shown = Localization.instance.Localize(text);
        AddLog(shown);
        GameStandIn.Print("[banner] " + shown);
    }

    public void AddLog(string logText)
    {
        m_messageLog.Add(logText);
        while (m_messageLog.Count > m_maxLogMessages)
        {
            m_messageLog.RemoveAt(0);
        }
    }
}
