// The game's plain stand-in: Door, open state in the ZDO (0 closed, 1 opened forward, -1 opened backward); a key item
// can be required.
using System;
using UnityEngine;

public partial class Door : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "door";
    public bool m_checkGuardStone = true;
    public bool m_canNotBeClosed;
    public bool m_consumeKey;
    public ItemDrop m_keyItem;
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
    public EffectList m_lockedEffects = new EffectList();

    [NonSerialized]
    public ZNetView m_nview;

    /// <summary>
    /// Awake only registers the RPC, while the game's door also turns the stored state into its
    /// swinging animation. Nothing here moves the door.
    /// </summary>
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register<bool>("UseDoor", RPC_UseDoor);
        }
    }

    public int GetState()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_state, 0) : 0;
    }

    public bool CanInteract()
    {
        return !(m_canNotBeClosed && GetState() != 0);
    }

    public string GetHoverText()
    {
        string action = GetState() != 0 ? "$piece_door_close" : "$piece_door_open";
        return Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] " + action);
    }

    public string GetHoverName()
    {
        return m_name;
    }

    /// <summary>
    /// m_checkGuardStone is never read here, while the game's door also refuses a user who has no
    /// access to a guard stone covering it.
    /// </summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !CanInteract())
        {
            return false;
        }
        if (m_keyItem != null && !HaveKey(character))
        {
            m_lockedEffects.Create(transform.position, transform.rotation);
            character.Message(MessageHud.MessageType.Center, "$msg_door_needkey " + m_keyItem.m_itemData.m_shared.m_name);
            return true;
        }
        if (m_keyItem != null && m_consumeKey)
        {
            character.GetInventory().RemoveItem(m_keyItem.m_itemData.m_shared.m_name, 1);
        }
        Vector3 userDir = (character.transform.position - transform.position).normalized;
        Open(userDir);
        return true;
    }

    public bool HaveKey(Humanoid player)
    {
        return m_keyItem == null || player.GetInventory().HaveItem(m_keyItem.m_itemData.m_shared.m_name);
    }

    public void Open(Vector3 userDir)
    {
        bool forward = Vector3.Dot(transform.forward, userDir) < 0f;
        m_nview?.InvokeRPC("UseDoor", forward);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_keyItem != null && item != null && item.m_shared.m_name == m_keyItem.m_itemData.m_shared.m_name)
        {
            return Interact(user, false, false);
        }
        return false;
    }

    public void RPC_UseDoor(long uid, bool forward)
    {
        if (m_nview == null || !m_nview.IsOwner())
        {
            return;
        }
        if (GetState() == 0)
        {
            m_nview.GetZDO().Set(ZDOVars.s_state, forward ? 1 : -1);
            m_openEffects.Create(transform.position, transform.rotation);
        }
        else
        {
            m_nview.GetZDO().Set(ZDOVars.s_state, 0);
            m_closeEffects.Create(transform.position, transform.rotation);
        }
    }
}
