// The game's plain stand-in: Attack.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public partial class Attack
{
    public void AddHitPoint(GameObject go)
    {
    }

    public void DoAreaAttack()
    {
    }

    /// <summary>
    /// Empty in this stub: no projectile is spawned, unlike the game.
    /// </summary>
    public void FireProjectileBurst()
    {
    }

    public void GetMeleeAttackDir(out Transform originJoint, out Vector3 attackDir)
    {
        originJoint = m_character != null ? m_character.transform : null;
        attackDir = m_character != null ? m_character.transform.forward : Vector3.forward;
    }

    public void GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir)
    {
        spawnPoint = m_character != null ? m_character.transform.position + Vector3.up * m_attackHeight : Vector3.zero;
        aimDir = m_character != null ? m_character.transform.forward : Vector3.forward;
    }

    public bool UseAmmo()
    {
        m_ammoItem = null;
        if (m_character == null || m_weapon == null || string.IsNullOrEmpty(m_weapon.m_shared.m_ammoType))
        {
            return true;
        }

        ItemDrop.ItemData ammo = m_character.GetAmmoItem() ?? m_character.GetInventory().GetAmmoItem(m_weapon.m_shared.m_ammoType);
        if (ammo == null)
        {
            return false;
        }

        m_ammoItem = ammo;
        m_character.GetInventory().RemoveItem(ammo, 1);
        return true;
    }

    public string m_drawAnimationState = "";
    public float m_drawStaminaDrain;
    public bool m_hitFriendly;
    public float m_reloadTime;
    public string m_reloadAnimation = "";
    public EffectList m_startEffect = new EffectList();
    public EffectList m_triggerEffect = new EffectList();

    // Fields the plug-in reaches by name.
    public Humanoid m_character;
    public int m_currentAttackCainLevel;
    public bool m_wasInAttack;
    public ItemDrop.ItemData m_weapon;
    public static Collider[] s_hits;

    public Attack Clone()
    {
        return (Attack)MemberwiseClone();
    }

    /// <summary>
    /// Empty in this stub, so no melee hit is searched for or damaged, unlike the game.
    /// </summary>
    public void DoMeleeAttack()
    {
    }

    /// <summary>
    /// Returns the field as set and ignores both arguments; the game's version also weighs in the
    /// character's skill.
    /// </summary>
    public float GetAttackEitr(Character character, ItemDrop.ItemData weapon)
    {
        return m_attackEitr;
    }

    public ItemDrop.ItemData GetWeapon()
    {
        return m_weapon;
    }

    public float m_attackAngle;
    public string m_attackAnimation = "";
    public float m_attackChainLevels;
    public float m_attackEitr;
    public ItemDrop.ItemData m_ammoItem;
    public float m_attackHealth;
    public float m_attackHealthPercentage;
    public float m_attackHeight;
    public float m_attackHeightChar1;
    public float m_attackHeightChar2;
    public float m_attackHitNoise;
    public bool m_attackKillsSelf;
    public float m_attackOffset;
    public string m_attackOriginJoint = "";
    public GameObject m_attackProjectile;
    public int m_attackRandomAnimations;
    public float m_attackRange;
    public float m_attackRayWidth;
    public float m_attackRayWidthCharExtra;
    public float m_attackStamina;
    public Attack.AttackType m_attackType;
    public bool m_bowDraw;
    public float m_burstInterval;
    public bool m_consumeItem;
    public float m_damageMultiplier;
    public float m_drawEitrDrain;
    public AnimationCurve m_drawVelocityCurve;
    public bool m_hitTerrain;
    public bool m_hitThroughWalls;
    public bool m_isHomeItem;
    public float m_launchAngle;
    public float m_maxYAngle;
    public bool m_multiHit;
    public float m_projectileAccuracy;
    public float m_projectileAccuracyMin;
    public int m_projectileBursts;
    public int m_projectiles;
    public float m_projectileVel;
    public float m_projectileVelMin;
    public float m_raiseSkillAmount;
    public float m_recoilPushback;
    public float m_reloadEitrDrain;
    public bool m_requiresReload;
    public DestructibleType m_resetChainIfHit;
    public int m_selfDamage;
    public GameObject m_spawnOnHit;
    public float m_spawnOnHitChance;
    public GameObject m_spawnOnTrigger;
    public float m_staggerMultiplier;
    public float m_staminaReturnPerMissingHP;
    public bool m_useCharacterFacing;
    public bool m_useCharacterFacingYAim;

    public void OnAttackTrigger()
    {
    }

    public void Stop()
    {
        m_wasInAttack = false;
    }

    // Records who attacks with what; no animation, hit detection or damage is played out.
    public bool Start(Humanoid character, ItemDrop.ItemData weapon, float attackDrawPercentage)
    {
        m_character = character;
        m_weapon = weapon;
        m_wasInAttack = true;
        if (character != null && m_attackStamina > 0f)
        {
            character.UseStamina(m_attackStamina);
        }

        if (character != null && m_attackEitr > 0f)
        {
            character.UseEitr(m_attackEitr);
        }

        return true;
    }

    public float GetAttackStamina()
    {
        return m_attackStamina;
    }

    public enum AttackType
    {
        Horizontal,
        Vertical,
        Projectile,
        None,
        Area,
        TriggerProjectile,
    }
}
