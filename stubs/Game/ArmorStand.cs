// The game's plain stand-in: ArmorStand.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ArmorStand : MonoBehaviour
{
    public EffectList m_effects = new EffectList();
    public List<ArmorStandSlot> m_slots = new List<ArmorStandSlot>();

    [NonSerialized]
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public string GetAttachedItem(int index)
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(index + "_item", "") : "";
    }

    public void UpdateSupports()
    {
    }

    /// <summary>
    /// Empty in this stub, so no attached item is shown on the stand.
    /// </summary>
    public void UpdateVisual()
    {
    }

    [Serializable]
    public partial class ArmorStandSlot
    {
        public VisSlot m_slot;
        public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>();
        [NonSerialized]
        public string m_visualName = "";
        [NonSerialized]
        public int m_visualHash;
        [NonSerialized]
        public int m_visualVariant;
    }
}
