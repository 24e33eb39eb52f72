// The game's plain stand-in: Ragdoll.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Ragdoll : MonoBehaviour
{
    public void DestroyNow()
    {
        if (m_dropItems)
        {
            SpawnLoot(GetAverageBodyPosition());
        }
        UnityEngine.Object.Destroy(gameObject);
    }

    // The body's loot, taken from its creature at Setup, falls where the body lies when it goes.
    public void SpawnLoot(Vector3 center)
    {
        List<KeyValuePair<GameObject, int>> drops = m_loot;
        m_loot = null;
        if (drops != null && drops.Count > 0)
        {
            CharacterDrop.DropItems(drops, center, 0.5f);
        }
    }

    public List<KeyValuePair<GameObject, int>> m_loot;

    public Vector3 GetAverageBodyPosition()
    {
        return default;
    }

    public bool m_dropItems;
    public EffectList m_removeEffect = new EffectList();
    public float m_ttl;

    public void Setup(CharacterDrop characterDrop)
    {
        if (m_dropItems && characterDrop != null)
        {
            m_loot = characterDrop.GenerateDropList();
        }
    }

    public void Start()
    {
    }
}
