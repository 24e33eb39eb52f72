// A small working replacement of the modding library Jotunn: a skill a plug-in adds, known to the game by a value made from its identifier.
using UnityEngine;

namespace Jotunn.Configs
{
    public class SkillConfig
    {
        public string Identifier { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public float IncreaseStep { get; set; } = 1f;

        public Sprite Icon { get; set; }

        internal Skills.SkillType UID
        {
            get { return FromIdentifier(Identifier); }
        }

        // A stable value above the game's own skills, the same on every machine for the same identifier.
        internal static Skills.SkillType FromIdentifier(string identifier)
        {
            if (string.IsNullOrEmpty(identifier)) return Skills.SkillType.None;
            unchecked
            {
                int hash = 5381;
                foreach (char c in identifier) hash = hash * 33 + c;
                int value = (hash & 0x7fffffff) % 900000 + 1000;
                return (Skills.SkillType)value;
            }
        }

        internal Skills.SkillDef ToSkillDef()
        {
            Skills.SkillDef def = new Skills.SkillDef();
            def.m_skill = UID;
            def.m_icon = Icon;
            return def;
        }
    }
}
