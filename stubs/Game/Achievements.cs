// The game's plain stand-in: Achievements (the catalogue, Achievement, AchievementList) and whether they may be earned.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum RequirementOperator
{
    GreaterThanEquals,
    LessThanEquals,
    Equals,
    NotEquals
}

public enum KillModifiers
{
    Normal,
    Reach10
}

public partial class Achievement : ScriptableObject
{
    public class PlayerStatRequirement
    {
        public PlayerStatType m_stat;
        public float m_amountAboveEquals;
    }

    public class DictStatRequirement
    {
        public string m_stat = "";
        public float m_amount;
        public RequirementOperator m_operator;
    }

    public class EnemyStatRequirement
    {
        public string m_stat = "";
        public float m_amount;
        public RequirementOperator m_operator;
        public KillModifiers m_modifier;
    }

    public string m_id = "";
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public Sprite m_iconLocked;
    public bool m_isSecret;
    public bool m_unlocked;
    public DifficultyRequirement m_difficultyRequirement;
    public List<PlayerStatRequirement> m_statTrigger = new List<PlayerStatRequirement>();
    public List<DictStatRequirement> m_knownWorldTriggers = new List<DictStatRequirement>();
    public List<DictStatRequirement> m_knownWorldKeysTriggers = new List<DictStatRequirement>();
    public List<DictStatRequirement> m_knownCommandsTriggers = new List<DictStatRequirement>();
    public List<EnemyStatRequirement> m_enemyStatsTriggers = new List<EnemyStatRequirement>();
    public List<DictStatRequirement> m_itemPickupTriggers = new List<DictStatRequirement>();
    public List<DictStatRequirement> m_itemCraftTriggers = new List<DictStatRequirement>();
    public List<DictStatRequirement> m_pickableTriggers = new List<DictStatRequirement>();
    public List<DictStatRequirement> m_foodEatenTriggers = new List<DictStatRequirement>();
    public List<DictStatRequirement> m_piecePlacedTriggers = new List<DictStatRequirement>();
    public List<Achievement> m_otherAchievementTriggers = new List<Achievement>();
}

public partial class AchievementList : ScriptableObject
{
    public List<Achievement> m_achievements = new List<Achievement>();
}

public partial class Achievements : MonoBehaviour
{
    public static Achievements m_instance;
    public static bool m_cheated;

    public List<AchievementList> m_achievementLists = new List<AchievementList>();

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

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsCheatedAtAll()
    {
        return m_cheated || Terminal.m_cheat;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool CanGetAchievements(bool showMessage)
    {
        bool allowed = !IsCheatedAtAll();
        if (!allowed && showMessage)
        {
            GameStandIn.Print("[achievements] achievements are off for this character or world");
        }
        return allowed;
    }
}
