// The game's plain stand-in: Vagon.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Vagon : MonoBehaviour, Hoverable, Interactable
{
    public Vector3 m_attachOffset;
    public Transform m_attachPoint;
    public float m_baseMass;
    public float m_breakForce;
    public Container m_container;
    public float m_detachDistance;
    public float m_itemWeightMassFactor;
    public List<Vagon.LoadData> m_loadVis = new List<Vagon.LoadData>();
    public string m_name = "Cart";
    public float m_playerExtraPullMass;
    public float m_spring;
    public float m_springDamping;
    public Rigidbody[] m_wheels;

    [NonSerialized]
    public ConfigurableJoint m_attachJoin;
    [NonSerialized]
    public GameObject m_attachedObject;

    public static List<Vagon> m_instances = new List<Vagon>();

    [NonSerialized]
    public ZNetView m_nview;
    [NonSerialized]
    public Rigidbody m_body;
    [NonSerialized]
    public Humanoid m_useRequester;

    [Serializable]
    public partial class LoadData
    {
    }

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_instances.Add(this);
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register("RequestOwn", RPC_RequestOwn);
            m_nview.Register<bool>("RequestDenied", RPC_RequestDenied);
        }
    }

    public void OnDestroy()
    {
        m_instances.Remove(this);
    }

    /// <summary>
    /// Empty here, so nothing updates the cart each physics step; the game's cart keeps its
    /// attachment and mass up to date in FixedUpdate.
    /// </summary>
    public void FixedUpdate()
    {
    }

    public void RPC_RequestOwn(long sender)
    {
        if (m_nview.IsOwner() && !InUse())
        {
            m_nview.GetZDO().SetOwner(sender);
        }
    }

    public void RPC_RequestDenied(long sender, bool denied)
    {
    }

    public bool CanAttach(GameObject go)
    {
        return go != null && m_attachPoint != null && Vector3.Distance(go.transform.position + m_attachOffset, m_attachPoint.position) < m_detachDistance;
    }

    /// <summary>
    /// Only records the object here; the game's cart also makes the ConfigurableJoint that ties it
    /// to the object, so m_attachJoin stays null in this stub.
    /// </summary>
    public void AttachTo(GameObject go)
    {
        m_attachedObject = go;
    }

    public void Detach()
    {
        m_attachedObject = null;
        m_attachJoin = null;
    }

    public string GetHoverText()
    {
        return Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_cart_use");
    }

    public bool InUse()
    {
        return m_container != null && m_container.IsInUse() || IsAttached();
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold)
        {
            return false;
        }
        m_useRequester = character;
        if (IsAttached())
        {
            Detach();
            return true;
        }
        if (CanAttach(character.gameObject))
        {
            AttachTo(character.gameObject);
            return true;
        }
        return false;
    }

    public bool IsAttached()
    {
        return m_attachedObject != null;
    }

    public bool IsAttached(Character character)
    {
        return character != null && m_attachedObject == character.gameObject;
    }

    public void SetMass(float mass)
    {
        if (m_body != null)
        {
            m_body.mass = mass;
        }
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public string GetHoverName()
    {
        return Localization.instance.Localize(m_name);
    }
}
