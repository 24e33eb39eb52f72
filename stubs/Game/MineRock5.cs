// The game's plain stand-in: MineRock5, a large rock made of hit areas: health in its ZDO; destroyed, it drops its items.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class MineRock5 : MonoBehaviour, IDestructible, Hoverable
{
    public string m_name = "";
    public float m_health = 100f;
    public int m_minToolTier;
    public HitData.DamageModifiers m_damageModifiers;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public DropTable m_dropItems = new DropTable();

    [NonSerialized]
    public List<HitArea> m_hitAreas = new List<HitArea>();
    [NonSerialized]
    public ZNetView m_nview;

    public partial class HitArea
    {
        public Collider m_collider;
        public MeshFilter m_meshFilter;
        public float m_health;
        public bool m_supported;
    }

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register<HitData, int>("RPC_Damage", RPC_Damage);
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
            RPC_Damage(ZNet.GetUID(), hit, 0);
            return;
        }
        m_nview.InvokeRPC("RPC_Damage", hit, 0);
    }

    public void RPC_Damage(long sender, HitData hit, int hitAreaIndex)
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
        {
            return;
        }
        if (hit == null || hit.m_toolTier < m_minToolTier)
        {
            return;
        }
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
        
        foreach (ItemDrop.ItemData item in m_dropItems.GetDropListItems())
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

    /// <summary>
    /// The index reaches RPC_Damage, which ignores it, and true comes back even when the tool tier
    /// refuses the hit; the game damages only the indexed area.
    /// </summary>
    public bool DamageArea(int hitAreaIndex, HitData hit)
    {
        RPC_Damage(ZNet.GetUID(), hit, hitAreaIndex);
        return true;
    }

    /// <summary>
    /// Every area is simply marked supported here, while the game tests each area's support and
    /// breaks off the unsupported ones.
    /// </summary>
    public void UpdateSupport()
    {
        foreach (HitArea area in m_hitAreas)
        {
            area.m_supported = true;
        }
    }
}
