// The game's plain stand-in: DropOnDestroyed, the items an object drops when it is destroyed.
using System;
using UnityEngine;

public partial class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public float m_spawnYOffset = 0.5f;
    public float m_spawnYStep = 0.3f;

    public void Awake()
    {
    }

    public void OnDestroyed()
    {
        Vector3 at = transform.position + Vector3.up * m_spawnYOffset;
        foreach (ItemDrop.ItemData item in m_dropWhenDestroyed.GetDropListItems())
        {
            if (item == null || item.m_dropPrefab == null)
            {
                continue;
            }
            GameObject drop = Instantiate(item.m_dropPrefab, at, Quaternion.identity);
            ItemDrop itemDrop = drop.GetComponent<ItemDrop>();
            if (itemDrop != null)
            {
                itemDrop.m_itemData.m_stack = item.m_stack;
            }
            at += Vector3.up * m_spawnYStep;
        }
    }
}
