// The game's plain stand-in: ZSyncTransform, the component copying an object's position, rotation and scale into its ZDO
// (owner) or from it (others).
using System;
using UnityEngine;

public partial class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true;
    public bool m_syncRotation = true;
    public bool m_syncScale;
    public bool m_syncBodyVelocity;

    [NonSerialized]
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void LateUpdate()
    {
        SyncNow();
    }

    /// <summary>
    /// Non-owners copy only position and rotation; unlike the game, this stub never reads the scale
    /// back and never uses m_syncBodyVelocity.
    /// </summary>
    public void SyncNow()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        if (m_nview.IsOwner())
        {
            if (m_syncPosition)
            {
                zdo.SetPosition(transform.position);
            }
            if (m_syncRotation)
            {
                zdo.SetRotation(transform.rotation);
            }
            if (m_syncScale)
            {
                zdo.Set(ZDOVars.s_scaleHash, transform.localScale);
            }
        }
        else
        {
            if (m_syncPosition)
            {
                transform.position = zdo.GetPosition();
            }
            if (m_syncRotation)
            {
                transform.rotation = zdo.GetRotation();
            }
        }
    }
}
