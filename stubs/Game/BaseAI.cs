// The game's plain stand-in: BaseAI.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class BaseAI : MonoBehaviour
{
    public void Follow(GameObject go, float dt)
    {
    }

    public void IdleMovement(float dt)
    {
    }

    public void UpdateRegeneration()
    {
    }

    // Fields the plug-in reaches by name.
    public bool m_alerted;
    public ZSyncAnimation m_animator;
    public Character m_character;
    public Vector3 m_fleeTarget;
    public bool m_huntPlayer;
    public Vector3 m_lastFindPathTarget;
    public float m_lastFindPathTime;
    public ZNetView m_nview;
    public List<Vector3> m_path = new List<Vector3>();
    public Tameable m_tamable;

    public static void AggravateAllInArea(Vector3 point, float radius, BaseAI.AggravatedReason reason)
    {
        foreach (Character character in Character.GetAllCharacters())
        {
            BaseAI ai = character.GetBaseAI();
            if (ai != null && ai.IsAggravatable() && Vector3.Distance(character.transform.position, point) <= radius)
            {
                ai.m_aggravated = true;
                ai.SetAlerted(true);
            }
        }
    }

    public void Alert()
    {
    }

    public bool CanSenseTarget(Character target)
    {
        return target != null && Vector3.Distance(transform.position, target.transform.position) <= Math.Max(m_viewRange, m_hearRange);
    }

    public bool CanUseAttack(ItemDrop.ItemData item)
    {
        return item != null;
    }

    public static void DoProjectileHitNoise(Vector3 point, float range, Character owner)
    {
    }

    /// <summary>
    /// Always false in this stub.
    /// </summary>
    public bool HaveTarget()
    {
        return false;
    }

    public bool IsAggravatable()
    {
        return m_aggravatable;
    }

    public bool IsAlerted()
    {
        return m_alerted;
    }

    // Characters of different factions are enemies; tamed ones side with the players.
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b)
        {
            return false;
        }

        Character.Faction factionA = a.IsTamed() ? Character.Faction.Players : a.GetFaction();
        Character.Faction factionB = b.IsTamed() ? Character.Faction.Players : b.GetFaction();
        return factionA != factionB;
    }

    public bool m_afraidOfFire;
    public float m_fleeRange;
    public float m_hearRange;
    public float m_randomMoveRange;
    public float m_viewRange;

    public void MoveTowards(Vector3 stepDir, bool run)
    {
    }

    public void SetHuntPlayer(bool hunt)
    {
    }

    public void StopMoving()
    {
    }

    public virtual bool UpdateAI(float dt)
    {
        return m_nview == null || !m_nview.IsValid() || m_nview.IsOwner();
    }

    public DateTime m_spawnTime = DateTime.Now;

    public TimeSpan GetTimeSinceSpawned()
    {
        return DateTime.Now - m_spawnTime;
    }

    public Vector3 m_patrolPoint;
    public bool m_patrol;
    public ZDOID m_targetInfo;

    public bool AvoidFire(float dt, Character moveToTarget, bool superAfraid)
    {
        return false;
    }

    /// <summary>
    /// Always null in this stub, so no enemy is ever found.
    /// </summary>
    public Character FindEnemy()
    {
        return null;
    }

    public bool Flee(float dt, Vector3 from)
    {
        return false;
    }

    /// <summary>
    /// Always true in this stub; no path is searched.
    /// </summary>
    public bool HavePath(Vector3 target)
    {
        return true;
    }

    public void LookAt(Vector3 point)
    {
        m_lookAtPoint = point;
    }

    public Vector3 m_lookAtPoint;

    /// <summary>
    /// Only reports whether the point is already within dist; nothing is moved, unlike the game.
    /// </summary>
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        return Vector3.Distance(transform.position, point) <= dist;
    }

    public void SetAlerted(bool alert)
    {
        m_alerted = alert;
    }

    public void SetPatrolPoint(Vector3 point)
    {
        m_patrol = true;
        m_patrolPoint = point;
    }

    public void SetTargetInfo(ZDOID targetID)
    {
        m_targetInfo = targetID;
    }

    public bool m_aggravatable;
    public bool m_aggravated;

    public float m_timeSinceHurt = 99999f;

    public enum AggravatedReason
    {
        Theif,
    }
}
