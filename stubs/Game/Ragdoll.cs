// The game's plain stand-in: Ragdoll.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Ragdoll : MonoBehaviour
{
    public void DestroyNow()
    {
        UnityEngine.Object.Destroy(gameObject);
    }

    public Vector3 GetAverageBodyPosition()
    {
        return default;
    }

    public bool m_dropItems;
    public EffectList m_removeEffect = new EffectList();
    public float m_ttl;

    public void Setup(CharacterDrop characterDrop)
    {
    }

    public void Start()
    {
    }
}
