// The game's plain stand-in: MonsterAI.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class MonsterAI : BaseAI
{
    /// <summary>
    /// Always null here, whatever the range; the game searches nearby item drops that the creature
    /// can eat.
    /// </summary>
    public ItemDrop FindClosestConsumableItem(float maxRange)
    {
        return null;
    }

    public ItemDrop.ItemData SelectBestAttack(Humanoid humanoid)
    {
        return default;
    }

    // Fields the plug-in reaches by name.
    public bool m_beenAtLastPos;
    public float m_consumeSearchTimer;
    public ItemDrop m_consumeTarget;
    public Vector3 m_lastKnownTargetPos;
    public Character m_targetCreature;
    public StaticTarget m_targetStatic;
    private GameObject m_follow;

    public bool CanSeeTarget(Character target)
    {
        return CanSenseTarget(target);
    }

    public bool DespawnInDay()
    {
        return default;
    }

    public bool DoAttack()
    {
        return default;
    }

    public GameObject GetFollowTarget()
    {
        return m_follow;
    }

    public StaticTarget GetStaticTarget()
    {
        return m_targetStatic;
    }

    public Character GetTargetCreature()
    {
        return m_targetCreature;
    }

    public bool HuntPlayer()
    {
        return m_huntPlayer;
    }

    public bool IsEventCreature()
    {
        return default;
    }

    public bool IsLookingAt(Vector3 point, float m_aiAttackMaxAngle, bool m_aiInvertAngleCheck = false)
    {
        return default;
    }

    public bool IsSleeping()
    {
        return m_sleeping;
    }

    public float m_airDuration;
    public EffectList m_alertedEffects = new EffectList();
    public string m_alertedMessage = "";
    public float m_alertRange;
    public bool m_attackPlayerObjects;
    public bool m_avoidFire;
    public bool m_avoidLand;
    public bool m_avoidWater;
    public float m_circleTargetDistance;
    public float m_circleTargetDuration;
    public float m_circleTargetInterval;
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeRange;
    public float m_consumeSearchInterval;
    public float m_consumeSearchRange;
    public string m_deathMessage = "";
    public bool m_enableHuntPlayer;
    public bool m_fleeIfHurtWhenTargetCantBeReached;
    public float m_fleeIfLowHealth;
    public bool m_fleeIfNotAlerted;
    public float m_flyAltitudeMax;
    public float m_flyAltitudeMin;
    public float m_groundDuration;
    public EffectList m_idleSound = new EffectList();
    public float m_idleSoundChance;
    public float m_maxChaseDistance;
    public float m_maxLandAltitude;
    public Action<ItemDrop> m_onConsumedItem;
    public Pathfinding.AgentType m_pathAgentType;
    public float m_randomCircleInterval;
    public bool m_randomFly;
    public float m_randomMoveInterval;
    public bool m_sleeping;
    public string m_spawnMessage = "";
    public float m_wakeUpDelayMax;
    public float m_wakeUpDelayMin;

    public void MakeTame()
    {
    }

    public void ResetPatrolPoint()
    {
    }

    public void SetEventCreature(bool eventCreature)
    {
    }

    public void SetFollowTarget(GameObject gameObject)
    {
        m_follow = gameObject;
    }

    public void SetPatrolPoint()
    {
    }

    /// <summary>
    /// Returns false and moves nothing; the game's version runs the creature's behaviour on each
    /// update.
    /// </summary>
    public override bool UpdateAI(float dt)
    {
        return default;
    }

    public bool UpdateConsumeItem(Humanoid humanoid, float dt)
    {
        return default;
    }

    /// <summary>
    /// Never finds or senses a target in this stub: both out flags and the result are always false.
    /// </summary>
    public bool UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        canHearTarget = false;
        canSeeTarget = false;
        return false;
    }
}
