// The game's plain stand-in: Chat, the chat window (a Terminal) keeping the lines said, pings and the texts shown above heads.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Splatform;
using UnityEngine;

public partial class Chat : Terminal
{
    public class WorldTextInstance
    {
        public UserInfo m_userInfo;
        public long m_talkerID;
        public GameObject m_go;
        public Vector3 m_position;
        public float m_timer;
        public GameObject m_gui;
        public Talker.Type m_type;
        public string m_name = "";
        public string m_text = "";
    }

    public class NpcText
    {
        public string m_topic;
        public string m_text;
        public GameObject m_go;
        public Vector3 m_offset;
        public float m_cullDistance;
        public float m_ttl;
        public bool m_timeout;
    }

    public static Chat m_instance;

    public RectTransform m_chatWindow;
    public float m_hideTimer = 10f;
    public float m_worldTextTTL = 5f;
    public List<WorldTextInstance> m_worldTexts = new List<WorldTextInstance>();
    public List<NpcText> m_npcTexts = new List<NpcText>();

    public static Chat instance => m_instance;

    public override void Awake()
    {
        m_instance = this;
        base.Awake();
    }

    public void OnDestroy()
    {
        if (m_instance == this)
        {
            m_instance = null;
        }
    }

    public override void Update()
    {
        if (!m_focused && ZInput.GetButtonDown("Chat") && !Console.IsVisible())
        {
            m_focused = true;
            m_lastInput = "";
        }
        else
        {
            base.Update();
        }
        // This stub only ages the timers and drops expired entries; it never places or draws a
        // label for a world text the way the game does.
        float deltaTime = Time.deltaTime;
        m_hideTimer += deltaTime;
        for (int index = m_worldTexts.Count - 1; index >= 0; index--)
        {
            m_worldTexts[index].m_timer += deltaTime;
            if (m_worldTexts[index].m_timer > m_worldTextTTL)
            {
                m_worldTexts.RemoveAt(index);
            }
        }
        for (int index = m_npcTexts.Count - 1; index >= 0; index--)
        {
            NpcText npcText = m_npcTexts[index];
            npcText.m_ttl -= deltaTime;
            if ((npcText.m_timeout && npcText.m_ttl <= 0f) || npcText.m_go == null)
            {
                m_npcTexts.RemoveAt(index);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HasFocus()
    {
        return m_focused;
    }

    public override void InputText()
    {
        string text = m_input != null && !string.IsNullOrEmpty(m_input.text) ? m_input.text : m_lastInput;
        m_lastInput = "";
        m_focused = false;
        if (string.IsNullOrEmpty(text))
        {
            return;
        }
        if (text.StartsWith("/"))
        {
            TryRunCommand(text.Substring(1));
            return;
        }
        SendText(Talker.Type.Normal, text);
    }

    public void SendText(Talker.Type type, string text)
    {
        Player player = Player.m_localPlayer;
        Vector3 position = player != null ? player.transform.position : Vector3.zero;
        // The message reaches only this local chat; in the game, it is sent through ZRoutedRpc so
        // every peer receives it.
        RPC_ChatMessage(ZNet.GetUID(), position, (int)type, UserInfo.GetLocalUser(), text);
    }

    public void SendPing(Vector3 position)
    {
        // Like SendText, this stays local; a ping carries an empty text.
        RPC_ChatMessage(ZNet.GetUID(), position, (int)Talker.Type.Ping, UserInfo.GetLocalUser(), "");
    }

    public void RPC_ChatMessage(long sender, Vector3 position, int type, UserInfo userInfo, string text)
    {
        OnNewChatMessage(null, sender, position, (Talker.Type)type, userInfo, text);
    }

    public void OnNewChatMessage(GameObject go, long senderID, Vector3 position, Talker.Type type, UserInfo user, string text)
    {
        text = text ?? "";
        AddInworldText(go, senderID, position, type, user, text);
        if (type != Talker.Type.Ping)
        {
            AddString(user != null ? user.UserId : PlatformUserID.None, text, type);
            m_hideTimer = 0f;
        }
    }

    public void AddInworldText(GameObject go, long senderID, Vector3 position, Talker.Type type, UserInfo user, string text)
    {
        WorldTextInstance worldText = FindExistingWorldText(senderID);
        if (worldText == null)
        {
            worldText = new WorldTextInstance();
            m_worldTexts.Add(worldText);
        }
        worldText.m_userInfo = user;
        worldText.m_talkerID = senderID;
        worldText.m_go = go;
        worldText.m_position = position;
        worldText.m_timer = 0f;
        worldText.m_type = type;
        worldText.m_name = user != null ? user.Name : "";
        worldText.m_text = text;
    }

    public WorldTextInstance FindExistingWorldText(long senderID)
    {
        foreach (WorldTextInstance worldText in m_worldTexts)
        {
            if (worldText.m_talkerID == senderID)
            {
                return worldText;
            }
        }
        return null;
    }

    public void GetPingWorldTexts(List<WorldTextInstance> texts)
    {
        foreach (WorldTextInstance worldText in m_worldTexts)
        {
            if (worldText.m_type == Talker.Type.Ping)
            {
                texts.Add(worldText);
            }
        }
    }

    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        ClearNpcText(talker);
        m_npcTexts.Add(new NpcText
        {
            m_go = talker,
            m_offset = offset,
            m_cullDistance = cullDistance,
            m_ttl = ttl,
            m_timeout = true,
            m_topic = topic,
            m_text = text
        });
        // The large flag is ignored, and the line is printed instead of being drawn above the
        // talker as the game does.
        string shown = Localization.instance != null ? Localization.instance.Localize(text) : text;
        GameStandIn.Print("[npc] " + (string.IsNullOrEmpty(topic) ? "" : topic + ": ") + shown);
    }

    public void ClearNpcText(GameObject talker)
    {
        m_npcTexts.RemoveAll(npcText => npcText.m_go == talker);
    }
}
