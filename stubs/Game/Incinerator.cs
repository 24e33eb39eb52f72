// The game's plain stand-in: Incinerator.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public partial class Incinerator : MonoBehaviour
{
    /// <summary>
    /// m_requireOnlyOneIngredient is never read in this stub, so AttemptCraft needs every listed
    /// requirement, whereas the game's conversion with that flag set is satisfied by any one of its
    /// ingredients.
    /// </summary>
    public Container m_container;
    public ItemDrop m_defaultResult;
    public int m_defaultCost = 1;
    public List<IncineratorConversion> m_conversions = new List<IncineratorConversion>();

    [NonSerialized]
    public bool isInUse;

    [NonSerialized]
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register<long>("RPC_RequestIncinerate", RPC_RequestIncinerate);
        }
    }

    public string GetLeverHoverText()
    {
        return Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] $piece_pull");
    }

    // The lever pull: the coroutine waits one step (the lever's swing), then burns what the basket holds into the
    // conversions' results and the default result, and frees the lever.
    public IEnumerator Incinerate(long uid)
    {
        isInUse = true;
        yield return null;
        if (m_container != null)
        {
            Inventory inventory = m_container.GetInventory();
            List<ItemDrop> toAdd = new List<ItemDrop>();
            List<IncineratorConversion> conversions = new List<IncineratorConversion>(m_conversions);
            conversions.Sort((a, b) => b.m_priority.CompareTo(a.m_priority));
            foreach (IncineratorConversion conversion in conversions)
            {
                conversion.AttemptCraft(inventory, toAdd);
            }
            if (m_defaultResult != null && m_defaultCost > 0)
            {
                int left = inventory.NrOfItemsIncludingStacks();
                for (int i = 0; i < left / m_defaultCost; i++)
                {
                    toAdd.Add(m_defaultResult);
                }
            }
            inventory.RemoveAll();
            foreach (ItemDrop drop in toAdd)
            {
                inventory.AddItem(drop.gameObject, 1);
            }
        }
        isInUse = false;
    }

    public void RPC_RequestIncinerate(long uid, long playerID)
    {
        if (isInUse || (m_container != null && m_container.IsInUse()))
        {
            return;
        }
        // No answer is sent back to the requesting player in this stub, unlike the game's
        // incinerator, which replies to the request over RPC.
        StartCoroutine(Incinerate(uid));
    }

    [Serializable]
    public partial class IncineratorConversion
    {
        public List<Requirement> m_requirements = new List<Requirement>();
        public ItemDrop m_result;
        public int m_resultAmount = 1;
        public int m_priority;
        public bool m_requireOnlyOneIngredient;

        public int AttemptCraft(Inventory inv, List<ItemDrop> toAdd)
        {
            int crafts = int.MaxValue;
            foreach (Requirement requirement in m_requirements)
            {
                if (requirement.m_resItem == null || requirement.m_amount <= 0)
                {
                    continue;
                }
                crafts = Mathf.Min(crafts, inv.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) / requirement.m_amount);
            }
            if (crafts == int.MaxValue || crafts <= 0)
            {
                return 0;
            }
            foreach (Requirement requirement in m_requirements)
            {
                if (requirement.m_resItem != null)
                {
                    inv.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.m_amount * crafts);
                }
            }
            for (int i = 0; i < crafts * m_resultAmount; i++)
            {
                toAdd.Add(m_result);
            }
            return crafts;
        }
    }

    [Serializable]
    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }
}
