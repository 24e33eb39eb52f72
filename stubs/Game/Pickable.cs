// The game's plain stand-in: Pickable.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public void Awake()
    {
    }

    public void RPC_Pick(int bonus)
    {
    }

    public bool ShouldRespawn()
    {
        return default;
    }

    // Fields the plug-in reaches by name.
    public int m_enabled;
    public ZNetView m_nview;
    public bool m_pickedLocal;
    public bool m_picked;

    public bool CanBePicked()
    {
        return !m_picked;
    }

    public string GetHoverName()
    {
        if (!string.IsNullOrEmpty(m_overrideName))
        {
            return m_overrideName;
        }

        ItemDrop drop = m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>() : null;
        return drop != null ? drop.m_itemData.m_shared.m_name : "";
    }

    public string GetHoverText()
    {
        return GetHoverName();
    }

    public bool GetPicked()
    {
        return m_picked;
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        // Always false here, and nothing is picked. In the game, interacting picks the item
        // through the owner.
        return default;
    }

    public float m_aggravateRange;
    public int m_amount;
    public bool m_dontScale;
    public DropTable m_extraDrops = new DropTable();
    public GameObject m_hideWhenPicked;
    public GameObject m_itemPrefab;
    public int m_minAmountScaled;
    public string m_overrideName = "";
    public bool m_pickEffectAtSpawnPoint;
    public EffectList m_pickEffector = new EffectList();
    public Skills.SkillType m_pickRaiseSkill;
    public float m_respawnTimeMinutes;

    public void Drop(GameObject prefab, int offset, int stack)
    {
        if (prefab == null)
        {
            return;
        }

        // offset is ignored here, so every drop starts at one point. The game raises each drop by
        // it.
        GameObject dropped = UnityEngine.Object.Instantiate(prefab, transform.position + GetSpawnOffset(), Quaternion.identity);
        ItemDrop drop = dropped.GetComponent<ItemDrop>();
        if (drop != null)
        {
            drop.SetStack(stack);
        }
    }

    public Vector3 GetSpawnOffset()
    {
        return m_pickItemSpawnOffset;
    }

    public Vector3 m_pickItemSpawnOffset = Vector3.up * 0.2f;

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }
}
