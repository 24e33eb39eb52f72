// The game's plain stand-in: Character.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class Character : MonoBehaviour, IDestructible, Hoverable
{
    /// <summary>
    /// This body is empty, so nothing is pushed; in the game, a hit with a push force moves the
    /// character's body.
    /// </summary>
    public void ApplyPushback(Vector3 dir, float pushForce)
    {
    }

    /// <summary>
    /// This and Stagger below are empty in this stub, so no stagger ever starts, unlike the game,
    /// where a stagger interrupts the character.
    /// </summary>
    public void RPC_Stagger()
    {
    }

    public void UpdateGroundContact()
    {
    }

    public void UpdateGroundTilt()
    {
    }

    // Fields the plug-in reaches by name.
    public CharacterAnimEvent m_animEvent;
    public Animator m_animator;
    public bool m_attackHold;
    public bool m_attack;
    public float m_backstabTime;
    public bool m_blocking;
    public Rigidbody m_body;
    public CapsuleCollider m_collider;
    public float m_groundForceTimer;
    public Vector3 m_groundTiltNormal;
    public Transform m_head;
    public float m_jumpTimer;
    public Rigidbody m_lastAttachBody;
    public float m_lastAutoJumpTime;
    public Rigidbody m_lastGroundBody;
    public Collider m_lastGroundCollider;
    public float m_lastGroundTouch;
    public HitData m_lastHit;
    public int m_level;
    public LODGroup m_lodGroup;
    public bool m_lodVisible;
    public Vector3 m_lookDir;
    public float m_maxAirAltitude;
    public Vector3 m_moveDir;
    public ZNetView m_nview;
    public Vector3 m_originalLocalRef;
    public bool m_secondaryAttackHold;
    public bool m_secondaryAttack;
    public float m_swimTimer;
    public float m_tarLevel;
    public GameObject m_visual;
    public float m_waterLevel;
    public ZSyncAnimation m_zanim;

    public void AddNoise(float range)
    {
    }

    public bool AddStaggerDamage(float damage, Vector3 forceDirection)
    {
        return default;
    }

    public void ApplyGroundForce(ref Vector3 vel, Vector3 targetVel)
    {
    }

    /// <summary>
    /// This returns false, so any character that does not override it reports that it cannot move;
    /// in the game, it is true unless the character is busy, such as when staggering.
    /// </summary>
    public virtual bool CanMove()
    {
        return default;
    }

    public void ForceJump(Vector3 impulse, bool resetVelocity = true)
    {
        if (m_body != null)
        {
            m_body.linearVelocity = resetVelocity ? impulse : m_body.linearVelocity + impulse;
        }
    }

    public virtual float GetBodyArmor()
    {
        return 0f;
    }

    public Collider GetLastGroundCollider()
    {
        return default;
    }

    public Ship GetStandingOnShip()
    {
        return default;
    }

    public bool InAttack()
    {
        return default;
    }

    public bool InDodge()
    {
        return default;
    }

    public bool InEmote()
    {
        return default;
    }

    public virtual bool InGodMode()
    {
        return false;
    }

    /// <summary>
    /// This always returns false here, so no point ever counts as inside an interior; the game
    /// decides this from the point's height.
    /// </summary>
    public static bool InInterior(Vector3 point)
    {
        return false;
    }

    public bool InInterior()
    {
        return InInterior(transform.position);
    }

    public bool InMinorAction()
    {
        return default;
    }

    public int InNumShipVolumes;

    public bool InWater()
    {
        return default;
    }

    public virtual bool IsAttached()
    {
        return false;
    }

    public bool IsBlocking()
    {
        return default;
    }

    public virtual bool IsCrouching()
    {
        return false;
    }

    public bool IsDodgeInvincible()
    {
        return default;
    }

    public bool IsDrawingBow()
    {
        return default;
    }

    public bool IsFlying()
    {
        return m_flying;
    }

    public bool IsKnockedBack()
    {
        return default;
    }

    /// <summary>
    /// This stub decides it from m_flying alone, so a character that is not flying counts as
    /// grounded even in mid-air, whereas the game looks at recent ground contact.
    /// </summary>
    public bool IsOnGround()
    {
        return !m_flying;
    }

    public virtual bool IsPVPEnabled()
    {
        return false;
    }

    public bool IsRunning()
    {
        return m_run;
    }

    public bool IsStaggering()
    {
        return default;
    }

    public bool IsSwimming()
    {
        return default;
    }

    public bool IsTeleporting()
    {
        return default;
    }

    /// <summary>
    /// This body is empty, so no jump force is applied; in the game, a character on the ground
    /// jumps.
    /// </summary>
    public void Jump(bool force = false)
    {
    }

    public void Land()
    {
    }

    public float m_acceleration;
    public float m_airControl;
    public bool m_boss;
    public string m_bossEvent = "";
    public int m_bossOrder;
    public bool m_canSwim;
    public EffectList m_critHitEffects = new EffectList();
    public float m_crouchSpeed;
    public HitData.DamageModifiers m_damageModifiers;
    public EffectList m_deathEffects = new EffectList();
    public string m_defeatSetGlobalKey = "";
    public Transform m_eye;
    public Character.Faction m_faction;
    public float m_flyFastSpeed;
    public bool m_flying;
    public float m_flySlowSpeed;
    public Character.GroundTiltType m_groundTilt;
    public string m_group = "";
    public float m_health = 10f;
    public EffectList m_jumpEffects = new EffectList();
    public float m_jumpForce;
    public float m_jumpForceForward;
    public string m_name = "";
    public Action<float, Character> m_onDamaged;
    public Action m_onDeath;
    public Action<int> m_onLevelSet;
    public float m_regenAllHPTime;
    public float m_runSpeed;
    public float m_runTurnSpeed;
    public float m_speed;
    public float m_staggerDamageFactor;
    public float m_swimDepth;
    public float m_swimSpeed;
    public bool m_tolerateFire;
    public bool m_tolerateWater;
    public float m_turnSpeed;
    public float m_walkSpeed;
    public WeakSpot[] m_weakSpots = new WeakSpot[0];

    public void OnTargeted(bool sensed, bool alerted)
    {
    }

    public void SetRun(bool run)
    {
        m_run = run;
    }

    public void SetWalk(bool walk)
    {
        m_walk = walk;
    }

    public void Stagger(Vector3 away)
    {
    }

    public virtual bool StartAttack(Character target, bool secondaryAttack)
    {
        return false;
    }

    public void TakeOff()
    {
    }

    public void UpdateSmoke()
    {
    }

    public void UpdateSwimming(float dt)
    {
    }

    public static List<Character> s_characters = new List<Character>();
    public SEMan m_seman;
    public float m_currentHealth = -1f;
    public float m_maxHealth;
    public bool m_tamed;
    public bool m_dead;
    public bool m_walk;
    public bool m_run;
    public List<string> m_messages = new List<string>();

    public virtual void Awake()
    {
        if (!s_characters.Contains(this))
        {
            s_characters.Add(this);
        }

        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_animator = GetComponentInChildren<Animator>();
        m_seman = new SEMan(this, m_nview);
        if (m_level <= 0)
        {
            m_level = 1;
        }

        SetupMaxHealth();
    }

    public virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public virtual void CustomFixedUpdate()
    {
        m_seman?.Update(Time.fixedDeltaTime);
    }

    public static List<Character> GetAllCharacters()
    {
        s_characters.RemoveAll(character => character == null);
        return s_characters;
    }

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (Character character in GetAllCharacters())
        {
            if (Vector3.Distance(character.transform.position, point) < radius)
            {
                characters.Add(character);
            }
        }
    }

    public static bool IsCharacterInRange(Vector3 point, float range)
    {
        foreach (Character character in GetAllCharacters())
        {
            if (Vector3.Distance(character.transform.position, point) < range)
            {
                return true;
            }
        }

        return false;
    }

    public SEMan GetSEMan()
    {
        return m_seman;
    }

    public virtual bool IsPlayer()
    {
        return false;
    }

    public bool IsBoss()
    {
        return m_boss;
    }

    public Character.Faction GetFaction()
    {
        return m_faction;
    }

    public int GetLevel()
    {
        return m_level;
    }

    public void SetLevel(int level)
    {
        m_level = Math.Max(1, level);
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_level, m_level);
        }

        SetupMaxHealth();
        m_onLevelSet?.Invoke(m_level);
    }

    public bool IsTamed()
    {
        return m_tamed;
    }

    public void SetTamed(bool tamed)
    {
        m_tamed = tamed;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);
        }
    }

    public ZDOID GetZDOID()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    }

    public bool IsOwner()
    {
        return m_nview == null || !m_nview.IsValid() || m_nview.IsOwner();
    }

    public virtual string GetHoverName()
    {
        return Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    }

    public virtual string GetHoverText()
    {
        return "";
    }

    /// <summary>
    /// The level is ignored here: max health is the base m_health at every level, whereas the game
    /// multiplies the base health by the level.
    /// </summary>
    public virtual void SetupMaxHealth()
    {
        SetMaxHealth(m_health);
    }

    public virtual void SetMaxHealth(float health)
    {
        m_maxHealth = health;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_maxHealth, health);
        }

        if (m_currentHealth > health)
        {
            SetHealth(health);
        }
    }

    public float GetMaxHealth()
    {
        return m_maxHealth > 0f ? m_maxHealth : m_health;
    }

    public float GetMaxHealthBase()
    {
        return m_health;
    }

    public virtual float GetHealth()
    {
        return m_currentHealth < 0f ? GetMaxHealth() : m_currentHealth;
    }

    public virtual void SetHealth(float health)
    {
        m_currentHealth = Mathf.Clamp(health, 0f, Math.Max(GetMaxHealth(), health));
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_health, m_currentHealth);
        }
    }

    public float GetHealthPercentage()
    {
        float max = GetMaxHealth();
        return max > 0f ? GetHealth() / max : 0f;
    }

    public virtual bool IsDead()
    {
        return m_dead;
    }

    public void Heal(float hp, bool showText = true)
    {
        RPC_Heal(0L, hp, showText);
    }

    public void RPC_Heal(long sender, float hp, bool showText)
    {
        if (IsDead() || hp <= 0f)
        {
            return;
        }

        SetHealth(Math.Min(GetHealth() + hp, GetMaxHealth()));
    }

    // The plainest damage: the hit's total comes off the health; no resistances, blocking or stagger.
    public virtual void Damage(HitData hit)
    {
        RPC_Damage(0L, hit);
    }

    public virtual void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null || IsDead())
        {
            return;
        }

        m_lastHit = hit;
        ApplyDamage(hit, true, true);
    }

    public virtual void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        float total = hit.GetTotalDamage();
        if (total <= 0f)
        {
            return;
        }

        SetHealth(GetHealth() - total);
        m_onDamaged?.Invoke(total, hit.GetAttacker());
        CheckDeath();
    }

    public virtual void CheckDeath()
    {
        if (!m_dead && GetHealth() <= 0f)
        {
            m_dead = true;
            OnDeath();
        }
    }

    /// <summary>
    /// Only the callbacks run and the owner destroys the object; the game also plays
    /// m_deathEffects, which nothing here uses.
    /// </summary>
    public virtual void OnDeath()
    {
        m_onDeath?.Invoke();
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
        {
            m_nview.Destroy();
        }
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool insertFirst = false)
    {
        m_messages.Add(msg);
    }

    public virtual void UseStamina(float stamina)
    {
    }

    public virtual bool HaveStamina(float amount = 0f)
    {
        return true;
    }

    public virtual void UseEitr(float eitr)
    {
    }

    public virtual bool HaveEitr(float amount = 0f)
    {
        return true;
    }

    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
    }

    public virtual float GetSkillFactor(Skills.SkillType skill)
    {
        return 0f;
    }

    public virtual Skills GetSkills()
    {
        return null;
    }

    public float GetRandomSkillFactor(Skills.SkillType skill)
    {
        return GetSkillFactor(skill);
    }

    public Vector3 GetCenterPoint()
    {
        return m_collider != null ? m_collider.bounds.center : transform.position + Vector3.up * GetHeight() * 0.5f;
    }

    public Vector3 GetTopPoint()
    {
        return transform.position + Vector3.up * GetHeight();
    }

    public Vector3 GetHeadPoint()
    {
        return m_head != null ? m_head.position : GetTopPoint();
    }

    public float GetRadius()
    {
        return m_collider != null ? m_collider.radius : 0.5f;
    }

    public float GetHeight()
    {
        return m_collider != null ? m_collider.height : 1.8f;
    }

    public CapsuleCollider GetCollider()
    {
        return m_collider;
    }

    public ZSyncAnimation GetZAnim()
    {
        return m_zanim;
    }

    public GameObject GetVisual()
    {
        return m_visual;
    }

    public BaseAI GetBaseAI()
    {
        return GetComponent<BaseAI>();
    }

    public Vector3 GetMoveDir()
    {
        return m_moveDir;
    }

    public void SetMoveDir(Vector3 dir)
    {
        m_moveDir = dir;
    }

    public Vector3 GetLookDir()
    {
        return m_lookDir;
    }

    /// <summary>
    /// transitionTime is ignored, so the new direction applies at once instead of turning over time
    /// as it does in the game.
    /// </summary>
    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        m_lookDir = dir;
    }

    public Vector3 GetVelocity()
    {
        return m_body != null ? m_body.linearVelocity : Vector3.zero;
    }

    /// <summary>
    /// weakspot is ignored in this stub; in the game, a weak spot that is hit adds its own damage
    /// modifiers.
    /// </summary>
    public HitData.DamageModifiers GetDamageModifiers(WeakSpot weakspot = null)
    {
        HitData.DamageModifiers modifiers = m_damageModifiers.Clone();
        m_seman?.ApplyDamageMods(ref modifiers);
        return modifiers;
    }

    public virtual float GetMaxEitr()
    {
        return 0f;
    }

    public virtual void Update()
    {
        m_seman?.Update(Time.deltaTime);
    }

    public DestructibleType GetDestructibleType()
    {
        return DestructibleType.Character;
    }

    public Vector3 m_currentVel;
    public Vector3 m_lastGroundNormal = Vector3.up;

    public Vector3 GetLastGroundNormal()
    {
        return m_lastGroundNormal;
    }

    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        Undead,
        SeaMonsters,
        PlainsMonsters,
        Boss,
        Dverger,
        TrainingDummy,
    }

    public enum GroundTiltType
    {
        None,
    }
}
