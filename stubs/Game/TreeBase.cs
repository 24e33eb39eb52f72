// The game's plain stand-in: TreeBase, a standing tree: health in its ZDO; destroyed, it drops its items and spawns its log and stub.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class TreeBase : MonoBehaviour, IDestructible, Hoverable
{
    public string m_name = "";
    public float m_health = 100f;
    public int m_minToolTier;
    public HitData.DamageModifiers m_damageModifiers;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_logPrefab;
    public GameObject m_stubPrefab;
    public Transform m_spawnPoint;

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
        // that the tree is too hard.
        if (hit == null || hit.m_toolTier < m_minToolTier)
        {
            return;
        }
        // This stub subtracts the raw total damage and never applies m_damageModifiers; the game
        // first applies the tree's resistances to the hit.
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
        SpawnLog();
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

    public void SpawnLog()
    {
        if (m_logPrefab != null)
        {
            Instantiate(m_logPrefab, transform.position + Vector3.up, transform.rotation);
        }
        if (m_stubPrefab != null)
        {
            Instantiate(m_stubPrefab, transform.position, transform.rotation);
        }
    }
}
