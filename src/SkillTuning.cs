// ---------------------------------------------------------------------------
// The shared tuning layer: every skill effect reads the overall skill strength
// times its skill's own setting, and optionally times the effect's setting.
// Each setting is clamped to 0..Most; a missing one counts as 1.
// ---------------------------------------------------------------------------
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Every effect strength is the overall strength times clamped multipliers. With the overall
    /// strength at 1, a skill setting of 2 and an effect setting of 0.5, the effect runs at 1.
    /// </summary>
    internal static class SkillTuning
    {
        /// <summary>
        /// The highest multiplier any one setting can give.
        /// </summary>
        internal const float Most = 3.0f;

        internal static Synced<float> Mining;
        internal static Synced<float> Foraging;
        internal static Synced<float> ForagingPick;
        internal static Synced<float> ForagingRegrow;
        internal static Synced<float> Sailing;
        internal static Synced<float> Packhorse;
        internal static Synced<float> Breathing;
        internal static Synced<float> Farming;
        internal static Synced<float> FarmingCrop;
        internal static Synced<float> FarmingStamina;
        internal static Synced<float> FarmingRows;
        internal static Synced<float> FarmingReach;
        internal static Synced<float> FarmingGrowth;
        internal static Synced<float> Cooking;
        internal static Synced<float> CookingStats;
        internal static Synced<float> CookingRegen;
        internal static Synced<float> CookingLength;
        internal static Synced<float> CookingBrewSpeed;
        internal static Synced<float> CookingBrewYield;
        internal static Synced<float> Ranching;
        internal static Synced<float> RanchingTaming;
        internal static Synced<float> RanchingYield;
        internal static Synced<float> RanchingPantry;
        internal static Synced<float> RanchingBreeding;
        internal static Synced<float> RanchingTames;
        internal static Synced<float> Lumberjacking;
        internal static Synced<float> LumberjackingChop;
        internal static Synced<float> LumberjackingYield;
        internal static Synced<float> LumberjackingFalling;
        internal static Synced<float> LumberjackingSpeed;
        internal static Synced<float> Building;
        internal static Synced<float> BuildingHealth;
        internal static Synced<float> BuildingStamina;
        internal static Synced<float> BuildingReach;
        internal static Synced<float> Tenacity;
        internal static Synced<float> TenacityDamage;
        internal static Synced<float> TenacityStagger;
        internal static Synced<float> Endurance;
        internal static Synced<float> EnduranceStamina;
        internal static Synced<float> EnduranceRegen;
        internal static Synced<float> Vitality;
        internal static Synced<float> VitalityHealth;
        internal static Synced<float> VitalityRegen;
        internal static Synced<float> Eitr;
        internal static Synced<float> EitrPool;
        internal static Synced<float> EitrRegen;
        internal static Synced<float> Exploration;
        internal static Synced<float> ExplorationSight;
        internal static Synced<float> ExplorationSpeed;
        internal static Synced<float> Herbalist;
        internal static Synced<float> HerbalistHerb;
        internal static Synced<float> HerbalistMead;
        internal static Synced<float> Dodge;
        internal static Synced<float> Sneak;
        internal static Synced<float> Hunting;
        internal static Synced<float> HuntingBow;
        internal static Synced<float> HuntingStalk;
        internal static Synced<float> HuntingYield;
        internal static Synced<float> Strength;

        internal static float Part(Synced<float> setting)
        {
            // A setting of 0 turns its part off entirely. Values above Most are cut to Most, and a
            // missing setting counts as 1.
            return setting != null ? Mathf.Clamp(setting.Value, 0f, Most) : 1f;
        }

        internal static float Of(Synced<float> skill)
        {
            return MidgardSkills.Strength * Part(skill);
        }

        internal static float Of(Synced<float> skill, Synced<float> effect)
        {
            return MidgardSkills.Strength * Part(skill) * Part(effect);
        }
    }
}
