// The game's plain stand-in: Raven, the tutorial ravens Hugin and Munin and the texts they wait to tell.
using System.Collections.Generic;
using UnityEngine;

public partial class Raven : MonoBehaviour
{
    public class RavenText
    {
        public bool m_alwaysSpawn = true;
        public bool m_munin;
        public int m_priority;
        public string m_key = "";
        public string m_topic = "";
        public string m_label = "";
        public string m_text = "";
    }

    public static bool m_tutorialsEnabled = true;
    public static List<RavenText> m_tempTexts = new List<RavenText>();

    public bool m_isMunin;
    public GameObject m_visual;
    public float m_enemyCheckDistance = 10f;
    public bool m_away = true;
    public bool m_flying;

    public bool IsSpawned()
    {
        return !m_away;
    }

    /// <summary>
    /// Only the two flags change here, and no flight or teleport happens, unlike the game, where
    /// the raven actually leaves.
    /// </summary>
    public void FlyAway(bool forceTeleport = false)
    {
        m_away = true;
        m_flying = !forceTeleport;
    }

    public bool IsAway()
    {
        return m_away;
    }

    public bool IsFlying()
    {
        return m_flying;
    }

    public static void AddTempText(string key, string topic, string text, string label, bool munin)
    {
        if (key.Length > 0)
        {
            foreach (RavenText existing in m_tempTexts)
            {
                if (existing.m_key == key)
                {
                    return;
                }
            }
        }
        var ravenText = new RavenText { m_key = key, m_topic = topic, m_text = text, m_label = label, m_munin = munin };
        m_tempTexts.Add(ravenText);
        GameStandIn.Print("[raven] " + Localization.instance.Localize(topic) + ": " + Localization.instance.Localize(text));
    }
}
