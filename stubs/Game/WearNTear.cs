// The game's plain stand-in: WearNTear, a building piece's health (held in its ZDO), damage and repair, its material
// and support values as held numbers (no structural simulation: support is the material's maximum).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class WearNTear : MonoBehaviour, IDestructible
{
    public enum MaterialType
    {
        Wood,
        Stone,
        Iron,
        HardWood,
        Marble,
        Ashstone,
        Ancient,
        Ice,
        Ash,
        TimberWood,
        Wooden
    }

    public static List<WearNTear> s_allInstances = new List<WearNTear>();

    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject m_wet;
    public MeshRenderer m_snow;
    public MeshRenderer m_snowWorn;
    public MeshRenderer m_snowBroken;
    public bool m_noRoofWear = true;
    public bool m_noSupportWear = true;
    public MaterialType m_materialType;
    public bool m_supports = true;
    public float m_health = 100f;
    public HitData.DamageModifiers m_damages;
    public int m_minToolTier;
    public float m_hitNoise;
    public float m_roofCheckOffset;
    public float m_snowBuildup;
    public GameObject[] m_fragmentRoots;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();

    [NonSerialized]
    public Action m_onDestroyed;
    [NonSerialized]
    public Action m_onDamaged;
    [NonSerialized]
    public ZNetView m_nview;
    [NonSerialized]
    public Piece m_piece;
    [NonSerialized]
    public float m_support = 1000f;
    [NonSerialized]
    public List<WearNTear> m_supportWearNTear = new List<WearNTear>();
    [NonSerialized]
    public List<Collider> m_supportColliders = new List<Collider>();
    [NonSerialized]
    public bool m_haveRoof = true;
    [NonSerialized]
    public bool m_isWet;
    [NonSerialized]
    public Collider[] m_colliders = new Collider[0];
    [NonSerialized]
    public float m_lastRepair;
    [NonSerialized]
    public float m_rainTimer;
    [NonSerialized]
    public bool m_rainWet;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        s_allInstances.Add(this);
        GetMaterialProperties(out float maxSupport, out float _, out float _, out float _);
        m_support = maxSupport;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
            m_nview.Register("RPC_Remove", RPC_Remove);
            m_nview.Register("RPC_Repair", RPC_Repair);
            m_nview.Register<float>("RPC_HealthChanged", RPC_HealthChanged);
            if (m_nview.GetZDO().GetFloat(ZDOVars.s_health, -1f) < 0f && m_nview.IsOwner())
            {
                m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
            }
        }
    }

    public void OnDestroy()
    {
        s_allInstances.Remove(this);
    }

    public static List<WearNTear> GetAllInstances()
    {
        return s_allInstances;
    }

    public void OnPlaced()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
        }
    }

    public DestructibleType GetDestructibleType()
    {
        return DestructibleType.Default;
    }

    public float GetHealth()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return m_health;
        }
        return m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health);
    }

    public float GetHealthPercentage()
    {
        return m_health > 0f ? Mathf.Clamp01(GetHealth() / m_health) : 0f;
    }

    public void SetHealthVisual(float health, bool triggerEffects)
    {
        if (m_new != null)
        {
            m_new.SetActive(health > 0.75f);
        }
        if (m_worn != null)
        {
            m_worn.SetActive(health > 0.25f && health <= 0.75f);
        }
        if (m_broken != null)
        {
            m_broken.SetActive(health <= 0.25f);
        }
    }

    public bool IsWet()
    {
        return m_isWet;
    }

    public bool HaveRoof()
    {
        return m_haveRoof;
    }

    public bool HaveSupport()
    {
        GetMaterialProperties(out float _, out float minSupport, out float _, out float _);
        return GetSupport() >= minSupport;
    }

    public float GetSupport()
    {
        return m_support;
    }

    // The piece's centre of mass: the middle of its colliders, or its position when it has none.
    public Vector3 GetCOM()
    {
        bool any = false;
        Bounds all = new Bounds(transform.position, Vector3.zero);
        foreach (Collider collider in m_colliders)
        {
            if (collider == null)
            {
                continue;
            }
            if (!any)
            {
                all = collider.bounds;
                any = true;
            }
            else
            {
                all.Encapsulate(collider.bounds);
            }
        }
        return all.center;
    }

    // Where a piece whose centre of mass is at com rests on the supporting piece: the collider's point nearest to it.
    public static Vector3 FindSupportPoint(Vector3 com, WearNTear support, Collider supportCollider)
    {
        if (supportCollider != null)
        {
            return supportCollider.ClosestPoint(com);
        }
        return support != null ? support.GetCOM() : com;
    }

    public float GetMaxSupport()
    {
        GetMaterialProperties(out float maxSupport, out float _, out float _, out float _);
        return maxSupport;
    }

    public void ClearCachedSupport()
    {
        m_supportWearNTear.Clear();
        m_supportColliders.Clear();
    }

    /// <summary>
    /// Sets support to the material maximum here; the game's version works it out from the pieces
    /// holding this one up, so support never drops in this stub.
    /// </summary>
    public void UpdateSupport()
    {
        m_support = GetMaxSupport();
    }

    public void GetMaterialProperties(out float maxSupport, out float minSupport, out float horizontalLoss, out float verticalLoss)
    {
        switch (m_materialType)
        {
            case MaterialType.Stone:
            case MaterialType.Marble:
            case MaterialType.Ashstone:
                maxSupport = 1000f;
                minSupport = 100f;
                verticalLoss = 0.125f;
                horizontalLoss = 1f;
                break;
            case MaterialType.Iron:
                maxSupport = 1500f;
                minSupport = 20f;
                verticalLoss = 0.077f;
                horizontalLoss = 0.077f;
                break;
            case MaterialType.HardWood:
                maxSupport = 140f;
                minSupport = 10f;
                verticalLoss = 0.1f;
                horizontalLoss = 0.2f;
                break;
            default:
                maxSupport = 100f;
                minSupport = 10f;
                verticalLoss = 0.125f;
                horizontalLoss = 0.2f;
                break;
        }
    }

    /// <summary>
    /// Always marks the piece as roofed and dry here, ignoring dt; the game's version checks for a
    /// roof above it and for rain.
    /// </summary>
    public void UpdateCover(float dt)
    {
        m_haveRoof = true;
        m_isWet = false;
    }

    /// <summary>
    /// Only refreshes the health models here; the game's version also wears the piece down from
    /// weather and lack of support.
    /// </summary>
    public void UpdateWear(float time)
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        SetHealthVisual(GetHealthPercentage(), true);
    }

    public void UpdateSnowVisual()
    {
    }

    public void ResetHighlight()
    {
    }

    public void Highlight()
    {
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
        float damage = hit != null ? hit.GetTotalDamage() : 0f;
        if (damage <= 0f)
        {
            return;
        }
        ApplyDamage(damage, hit);
    }

    public bool ApplyDamage(float damage, HitData hitData = null)
    {
        float health = GetHealth();
        if (health <= 0f)
        {
            return false;
        }
        health -= damage;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_health, health);
        }
        else
        {
            m_health = health;
        }
        m_onDamaged?.Invoke();
        if (health <= 0f)
        {
            Destroy(hitData, false);
        }
        return true;
    }

    public bool Repair()
    {
        if (GetHealthPercentage() >= 1f)
        {
            return false;
        }
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.InvokeRPC("RPC_Repair");
        }
        else
        {
            RPC_Repair(ZNet.GetUID());
        }
        return true;
    }

    public void RPC_Repair(long sender)
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
        {
            m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
        }
        SetHealthVisual(1f, false);
    }

    public void RPC_HealthChanged(long peer, float health)
    {
        SetHealthVisual(m_health > 0f ? health / m_health : 0f, true);
    }

    public void Remove(bool repairMode = false)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.InvokeRPC("RPC_Remove");
        }
        else
        {
            RPC_Remove(ZNet.GetUID());
        }
    }

    public void RPC_Remove(long sender)
    {
        Destroy(null, true);
    }

    public void Destroy(HitData hitData = null, bool blockDrop = false)
    {
        m_onDestroyed?.Invoke();
        if (!blockDrop && m_piece != null)
        {
            m_piece.DropResources(hitData);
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
    /// Always reports no roof and a null roofObject here; the game's version casts upward from
    /// position to look for one.
    /// </summary>
    public static bool RoofCheck(Transform obj, Vector3 position, out GameObject roofObject, float heightOffset = 0f)
    {
        roofObject = null;
        return false;
    }
}
