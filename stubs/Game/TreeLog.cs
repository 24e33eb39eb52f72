// The game's plain stand-in: TreeLog, a felled log: health in its ZDO; destroyed, it drops its items and splits into its sub logs.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class TreeLog : MonoBehaviour, IDestructible, Hoverable
{
    public string m_name = "";
    public float m_health = 60f;
    public int m_minToolTier;
    public HitData.DamageModifiers m_damageModifiers;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_subLogPrefab;
    public Transform[] m_subLogPoints = new Transform[0];

    [NonSerialized]
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
            if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_health, -1f) < 0f)
            {
                m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
            }
        }
    }

    public string GetHoverText()
    {
        return Localization.instance.Localize(m_name);
    }

    public string GetHoverName()
    {
        return Localization.instance.Localize(m_name);
    }

    public DestructibleType GetDestructibleType()
    {
        return DestructibleType.Default;
    }

    public float GetHealth()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;
    }

    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            RPC_Damage(ZNet.GetUID(), hit);
            return;
        }
        m_nview.InvokeRPC("RPC_Damage", hit);
    }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
        {
            return;
        }
        // A hit below m_minToolTier is dropped silently here; the game also tells the attacker
        // that the log is too hard.
        if (hit == null || hit.m_toolTier < m_minToolTier)
        {
            return;
        }
        // This stub subtracts the raw total damage and never reads m_damageModifiers; the game
        // first applies the log's resistances to the hit.
        float health = GetHealth() - hit.GetTotalDamage();
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_health, health);
        }
        else
        {
            m_health = health;
        }
        m_hitEffect.Create(hit.m_point, Quaternion.identity);
        if (health <= 0f)
        {
            Destroy(hit);
        }
    }

    public void Destroy(HitData hit = null)
    {
        m_destroyedEffect.Create(transform.position, transform.rotation);
        if (m_subLogPrefab != null)
        {
            foreach (Transform point in m_subLogPoints)
            {
                Instantiate(m_subLogPrefab, point.position, point.rotation);
            }
        }
        foreach (ItemDrop.ItemData item in m_dropWhenDestroyed.GetDropListItems())
        {
            if (item != null && item.m_dropPrefab != null)
            {
                GameObject drop = Instantiate(item.m_dropPrefab, transform.position + Vector3.up, Quaternion.identity);
                ItemDrop itemDrop = drop.GetComponent<ItemDrop>();
                if (itemDrop != null)
                {
                    itemDrop.m_itemData.m_stack = item.m_stack;
                }
            }
        }
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            UnityEngine.Object.Destroy(gameObject);
        }
    }

    public void Destroy(HitData hitData, bool blockDrop)
    {
        Destroy(hitData);
    }
}
