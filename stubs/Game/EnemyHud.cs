// The game's plain stand-in: EnemyHud, the health bars above creatures: one HudData per character shown, kept in m_huds.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class EnemyHud : MonoBehaviour
{
    public class HudData
    {
        public Character m_character;
        public BaseAI m_ai;
        public GameObject m_gui;
        public GameObject m_alerted;
        public GameObject m_aware;
        public GameObject m_level3;
        public TMP_Text m_name;
        public float m_hoverTimer = 99999f;
    }

    public static EnemyHud m_instance;

    public float m_maxShowDistance = 10f;
    public float m_maxShowDistanceBoss = 100f;
    public Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    public static EnemyHud instance => m_instance;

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

    public void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }
        foreach (Character character in Character.GetAllCharacters())
        {
            if (character != player && TestShow(character, false))
            {
                ShowHud(character, false);
            }
        }
        UpdateHuds(player, Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TestShow(Character c, bool isVisible)
    {
        Player player = Player.m_localPlayer;
        if (c == null || player == null || c.IsDead())
        {
            return false;
        }
        float distance = Vector3.Distance(player.transform.position, c.transform.position);
        return distance < (c.IsBoss() ? m_maxShowDistanceBoss : m_maxShowDistance);
    }

    public void ShowHud(Character c, bool isMount)
    {
        if (c == null || m_huds.ContainsKey(c))
        {
            return;
        }
        // No GUI object is made, so m_gui and the other view fields stay null, while the game
        // builds a health bar for each hud.
        m_huds.Add(c, new HudData { m_character = c, m_ai = c.GetBaseAI() });
    }

    /// <summary>
    /// Only ages m_hoverTimer and drops huds that no longer pass TestShow, while the game also
    /// moves and fills each bar.
    /// </summary>
    public void UpdateHuds(Player player, float dt)
    {
        var removed = new List<Character>();
        foreach (KeyValuePair<Character, HudData> hud in m_huds)
        {
            hud.Value.m_hoverTimer += dt;
            if (hud.Key == null || hud.Key.IsDead() || !TestShow(hud.Key, true))
            {
                removed.Add(hud.Key);
            }
        }
        foreach (Character character in removed)
        {
            HudData data = m_huds[character];
            if (data.m_gui != null)
            {
                Destroy(data.m_gui);
            }
            m_huds.Remove(character);
        }
    }
}
