// The game's plain stand-in: TimedDestruction, an object destroying itself (and its ZDO) after m_timeout seconds.
using System;
using UnityEngine;

public partial class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    public bool m_triggerOnAwake;
    public bool m_forceTakeOwnershipAndDestroy;

    [NonSerialized]
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_triggerOnAwake)
        {
            Trigger();
        }
    }

    public void Trigger()
    {
        Invoke("DestroyNow", m_timeout);
    }

    public void Trigger(float timeout)
    {
        Invoke("DestroyNow", timeout);
    }

    public void DestroyNow()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            if (!m_nview.IsOwner() && !m_forceTakeOwnershipAndDestroy)
            {
                return;
            }
            m_nview.ClaimOwnership();
            if (ZNetScene.instance != null)
            {
                ZNetScene.instance.Destroy(gameObject);
                return;
            }
        }
        Destroy(gameObject);
    }
}
