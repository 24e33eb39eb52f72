// The game's plain stand-in: Skills (a player's skill levels, raised by progress, with skill types added at run time).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class Skills : MonoBehaviour
{
    public const float c_maxSkillLevel = 100f;

    public List<Skills.SkillDef> m_skills = new List<Skills.SkillDef>();
    public float m_DeathLowerFactor = 0.25f;
    public EffectList m_skillLevelupEffects = new EffectList();
    public Player m_player;
    public Dictionary<Skills.SkillType, Skills.Skill> m_skillData = new Dictionary<Skills.SkillType, Skills.Skill>();

    public virtual void Awake()
    {
        m_player = GetComponent<Player>();
    }

    private Skills.SkillDef GetSkillDef(Skills.SkillType type)
    {
        foreach (Skills.SkillDef def in m_skills)
        {
            if (def.m_skill == type)
            {
                return def;
            }
        }

        return null;
    }

    // The skill's record, made on first use; a type with no definition gets a blank one.
    public Skills.Skill GetSkill(Skills.SkillType skillType)
    {
        if (m_skillData.TryGetValue(skillType, out Skills.Skill skill))
        {
            return skill;
        }

        Skills.SkillDef def = GetSkillDef(skillType);
        if (def == null)
        {
            def = new Skills.SkillDef { m_skill = skillType };
        }

        skill = new Skills.Skill(def);
        m_skillData.Add(skillType, skill);
        return skill;
    }

    public List<Skills.Skill> GetSkillList()
    {
        return m_skillData.Values.ToList();
    }

    public float GetSkillLevel(Skills.SkillType skillType)
    {
        if (skillType == Skills.SkillType.None)
        {
            return 0f;
        }

        return GetSkill(skillType).m_level;
    }

    public float GetSkillFactor(Skills.SkillType skillType)
    {
        return Mathf.Clamp01(GetSkillLevel(skillType) / c_maxSkillLevel);
    }

    public float GetRandomSkillFactor(Skills.SkillType skillType)
    {
        // This stub returns the plain skill factor with no random spread, unlike the game, which
        // draws a random value around that factor.
        return GetSkillFactor(skillType);
    }

    public void RaiseSkill(Skills.SkillType skillType, float factor = 1f)
    {
        if (skillType == Skills.SkillType.None)
        {
            return;
        }

        Skills.Skill skill = GetSkill(skillType);
        float before = skill.m_level;
        if (skill.Raise(factor) && m_player != null)
        {
            m_player.OnSkillLevelup(skillType, skill.m_level);
        }
    }

    public void LowerAllSkills(float factor)
    {
        foreach (Skills.Skill skill in m_skillData.Values)
        {
            skill.m_level -= skill.m_level * factor;
            skill.m_accumulator = 0f;
        }
    }

    public void OnDeath()
    {
        LowerAllSkills(m_DeathLowerFactor);
    }

    public void Clear()
    {
        m_skillData.Clear();
    }

    public void ResetSkill(Skills.SkillType skillType)
    {
        m_skillData.Remove(skillType);
    }

    private bool TryFindSkill(string name, out Skills.SkillType type)
    {
        foreach (Skills.SkillDef def in m_skills)
        {
            if (string.Equals(def.m_skill.ToString(), name, StringComparison.OrdinalIgnoreCase))
            {
                type = def.m_skill;
                return true;
            }
        }

        foreach (Skills.SkillType value in Enum.GetValues(typeof(Skills.SkillType)))
        {
            if (string.Equals(value.ToString(), name, StringComparison.OrdinalIgnoreCase))
            {
                type = value;
                return true;
            }
        }

        type = Skills.SkillType.None;
        return false;
    }

    public void CheatRaiseSkill(string name, float value, bool showMessage = true)
    {
        if (string.Equals(name, "all", StringComparison.OrdinalIgnoreCase))
        {
            foreach (Skills.SkillDef def in m_skills)
            {
                Skills.Skill each = GetSkill(def.m_skill);
                each.m_level = Mathf.Clamp(each.m_level + value, 0f, c_maxSkillLevel);
            }

            return;
        }

        if (!TryFindSkill(name, out Skills.SkillType type))
        {
            return;
        }

        Skills.Skill skill = GetSkill(type);
        skill.m_level = Mathf.Clamp(skill.m_level + value, 0f, c_maxSkillLevel);
        if (showMessage && m_player != null)
        {
            m_player.Message(MessageHud.MessageType.TopLeft, "Skill increased " + type + ": " + (int)skill.m_level, 0, null);
        }
    }

    public void CheatResetSkill(string name)
    {
        if (string.Equals(name, "all", StringComparison.OrdinalIgnoreCase))
        {
            m_skillData.Clear();
            return;
        }

        if (TryFindSkill(name, out Skills.SkillType type))
        {
            ResetSkill(type);
        }
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(2);
        pkg.Write(m_skillData.Count);
        foreach (KeyValuePair<Skills.SkillType, Skills.Skill> pair in m_skillData)
        {
            pkg.Write((int)pair.Key);
            pkg.Write(pair.Value.m_level);
            pkg.Write(pair.Value.m_accumulator);
        }
    }

    public void Load(ZPackage pkg)
    {
        int version = pkg.ReadInt();
        m_skillData.Clear();
        int count = pkg.ReadInt();
        for (int index = 0; index < count; index++)
        {
            Skills.SkillType type = (Skills.SkillType)pkg.ReadInt();
            float level = pkg.ReadSingle();
            float accumulator = version >= 2 ? pkg.ReadSingle() : 0f;
            Skills.Skill skill = GetSkill(type);
            skill.m_level = level;
            skill.m_accumulator = accumulator;
        }
    }

    public enum SkillType
    {
        None = 0,
        Swords = 1,
        Knives = 2,
        Clubs = 3,
        Polearms = 4,
        Spears = 5,
        Blocking = 6,
        Axes = 7,
        Bows = 8,
        ElementalMagic = 9,
        BloodMagic = 10,
        Unarmed = 11,
        Pickaxes = 12,
        WoodCutting = 13,
        Crossbows = 14,
        Jump = 15,
        Sneak = 16,
        Run = 17,
        Swim = 18,
        Fishing = 19,
        Cooking = 20,
        Farming = 21,
        Crafting = 22,
        Dodge = 23,
        Ride = 24,
        All = 999
    }

    [Serializable]
    public partial class SkillDef
    {
        public Skills.SkillType m_skill = Skills.SkillType.Swords;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    // A skill's level and the progress towards the next one.
    public partial class Skill
    {
        public Skills.SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(Skills.SkillDef info)
        {
            m_info = info;
        }

        public bool Raise(float factor)
        {
            if (m_level >= c_maxSkillLevel)
            {
                return false;
            }

            m_accumulator += (m_info != null ? m_info.m_increseStep : 1f) * factor;
            float needed = GetNextLevelRequirement();
            if (m_accumulator >= needed)
            {
                m_level = Mathf.Min(m_level + 1f, c_maxSkillLevel);
                m_accumulator = 0f;
                return true;
            }

            return false;
        }

        public float GetNextLevelRequirement()
        {
            return Mathf.Pow(Mathf.Floor(m_level + 1f), 1.5f) * 0.5f + 0.5f;
        }
    }
}
