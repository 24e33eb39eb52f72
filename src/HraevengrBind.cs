using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Binds Hraevengr's mesh onto a creature's rig.
    /// </summary>
    internal static class HraevengrBind
    {
        internal static string Tag => Prefix;

        /// <summary>
        /// Name prefix that marks the bound objects as ours.
        /// </summary>
        private const string Prefix = "MosskinOn_";

        /// <summary>
        /// Retargets our mesh onto the creature's bones, pair by pair from
        /// <see cref="Joints"/>.
        /// </summary>
        internal static bool Retarget(GameObject creature, GameObject ours, out string why)
        {
            return GravejarlBind.Retarget(creature, ours, Joints, out why);
        }

        /// <summary>
        /// Bone name pairs matched between the creature's rig and ours.
        /// </summary>
        internal static readonly string[,] Joints = {
            { "Hips", "Hips" }, { "Spine", "Spine" },
            { "Spine1", "Spine1" }, { "Spine2", "Spine2" },
            { "Neck", "Neck" }, { "Head", "Head" },
            { "LeftShoulder", "LeftShoulder" }, { "LeftArm", "LeftArm" },
            { "LeftForeArm", "LeftForeArm" }, { "LeftHand", "LeftHand" },
            { "RightShoulder", "RightShoulder" }, { "RightArm", "RightArm" },
            { "RightForeArm", "RightForeArm" }, { "RightHand", "RightHand" },
            { "LeftUpLeg", "LeftUpLeg" }, { "LeftLeg", "LeftLeg" },
            { "LeftFoot", "LeftFoot" }, { "LeftToeBase", "LeftToeBase" },
            { "RightUpLeg", "RightUpLeg" }, { "RightLeg", "RightLeg" },
            { "RightFoot", "RightFoot" }, { "RightToeBase", "RightToeBase" }
        };
    }

    /// <summary>
    /// Lays Hraevengr's ragdoll when it wakes.
    /// </summary>
    internal sealed class HraevengrDeath : MonoBehaviour
    {
        private void Awake()
        {
            HraevengrPatches.Lay(GetComponent<Ragdoll>());
        }
    }

    /// <summary>
    /// Hraevengr's reward: his trophy, the power it grants, and the stat it works.
    /// </summary>
    internal static class HraevengrGift
    {
        internal const string Key = "hraevengr";
        internal const string TrophyName = "MP_HraevengrTrophy";

        internal const float PowerStaminaRegen = 1.5f;
        internal const float PowerRunStamina = -0.25f;
        internal const float PowerFallSpeed = 5f;
        internal const float PowerFallDamage = -0.8f;
        internal const HitData.DamageModifier PowerFrost = HitData.DamageModifier.Resistant;

        internal static string PowerName => "MP_BossPower_" + Key;

        /// <summary>
        /// The mark's gift: five more stamina.
        /// </summary>
        internal const BossRewards.Gift MarkGift = BossRewards.Gift.Stamina;
        internal const float MarkAmount = 5f;

        internal static void Shape(SE_Stats se)
        {
            se.m_staminaRegenMultiplier = PowerStaminaRegen;
            se.m_runStaminaDrainModifier = PowerRunStamina;
            se.m_maxMaxFallSpeed = PowerFallSpeed;
            se.m_fallDamageModifier = PowerFallDamage;

            /// <summary>
            /// Resistant to frost.
            /// </summary>
            se.m_mods = new System.Collections.Generic.List<HitData.DamageModPair>
            {
                new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = PowerFrost }
            };
        }

        private static bool _added;

        /// <summary>
        /// Registers him, his trophy and his power with BossRewards, once.
        /// </summary>
        internal static void Register()
        {
            if (_added)
                return;

            _added = true;

            BossRewards.Add(new BossRewards.Boss
            {
                Key = Key,
                Creature = "MP_Hraevengr",
                Trophy = TrophyName,
                Name = "hraevengr_name",
                Power = Shape,
                Mark = MarkGift,
                Amount = MarkAmount
            });
        }

    }
}
