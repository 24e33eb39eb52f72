// The game's plain stand-in: SkillsDialog, the window listing the player's skills and their levels.
using System.Collections.Generic;
using UnityEngine;

public partial class SkillsDialog : MonoBehaviour
{
    public RectTransform m_listRoot;
    public GameObject m_elementPrefab;
    public List<string> m_lines = new List<string>();

    public void Setup(Player player)
    {
        gameObject.SetActive(true);
        m_lines.Clear();
        foreach (Skills.Skill skill in player.GetSkills().GetSkillList())
        {
            m_lines.Add(skill.m_info.m_skill + " " + Mathf.FloorToInt(skill.m_level));
        }
    }
}
