// A small working replacement of the modding library Jotunn: gives added skills a value of the game's SkillType and puts their definitions into every Skills the game makes.
using System;
using System.Collections.Generic;
using Jotunn.Configs;

namespace Jotunn.Managers
{
    public class SkillManager
    {
        private static SkillManager _instance;

        public static SkillManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new SkillManager();
                    GameHooks.Apply();
                }
                return _instance;
            }
        }

        internal readonly Dictionary<Skills.SkillType, SkillConfig> CustomSkills = new Dictionary<Skills.SkillType, SkillConfig>();

        internal readonly Dictionary<Skills.SkillType, Skills.SkillDef> Definitions = new Dictionary<Skills.SkillType, Skills.SkillDef>();

        public Skills.SkillType AddSkill(SkillConfig skillConfig)
        {
            if (skillConfig == null || string.IsNullOrEmpty(skillConfig.Identifier))
            {
                Jotunn.Logger.LogWarning("A skill without an identifier was not added.");
                return Skills.SkillType.None;
            }
            Skills.SkillType type = skillConfig.UID;
            if (CustomSkills.ContainsKey(type))
            {
                Jotunn.Logger.LogWarning("The skill " + skillConfig.Identifier + " is already added.");
                return type;
            }
            CustomSkills.Add(type, skillConfig);
            Definitions.Add(type, skillConfig.ToSkillDef());
            if (!string.IsNullOrEmpty(skillConfig.Name))
            {
                // The game names a skill by the token "$skill_" and its value in lower case.
                string token = "skill_" + ((int)type).ToString();
                LocalizationManager.Instance.JotunnLocalization.AddTranslation("English", new Dictionary<string, string> { { token, skillConfig.Name } });
            }
            return type;
        }

        public Skills.SkillDef GetSkill(Skills.SkillType skillType)
        {
            if (Definitions.TryGetValue(skillType, out Skills.SkillDef def)) return def;
            return null;
        }

        public Skills.SkillDef GetSkill(string identifier)
        {
            return GetSkill(SkillConfig.FromIdentifier(identifier));
        }

        // Adds the definitions of the added skills to a Skills that does not list them yet.
        internal void AddTo(Skills skills)
        {
            if (skills == null) return;
            if (skills.m_skills == null) skills.m_skills = new List<Skills.SkillDef>();
            foreach (Skills.SkillDef def in Definitions.Values)
            {
                if (!skills.m_skills.Exists(d => d != null && d.m_skill == def.m_skill)) skills.m_skills.Add(def);
            }
        }
    }
}
