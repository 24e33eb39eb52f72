// The game's plain stand-in: Container, a chest holding an Inventory saved into its ZDO, with its privacy, in-use flag
// and the open/take-all/stack requests answered locally.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting
    {
        Private,
        Group,
        Public
    }

    public static List<Container> s_allContainers = new List<Container>();

    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public bool m_autoDestroyEmpty;
    public DropTable m_defaultItems = new DropTable();
    public GameObject m_open;
    public GameObject m_closed;
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
    public ZNetView m_rootObjectOverride;
    public Vagon m_wagon;
    public GameObject m_destroyedLootPrefab;

    [NonSerialized]
    public Inventory m_inventory;
    [NonSerialized]
    public ZNetView m_nview;
    [NonSerialized]
    public Piece m_piece;
    [NonSerialized]
    public bool m_inUse;
    [NonSerialized]
    public bool m_loading;
    [NonSerialized]
    public uint m_lastRevision = uint.MaxValue;
    [NonSerialized]
    public string m_lastDataString = "";

    public void Awake()
    {
        m_nview = m_rootObjectOverride != null ? m_rootObjectOverride : GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged = (Action)Delegate.Combine(m_inventory.m_onChanged, new Action(OnContainerChanged));
        s_allContainers.Add(this);
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            return;
        }
        if (m_nview.IsOwner() && !m_nview.GetZDO().GetBool(ZDOVars.s_addedDefaultItems, false))
        {
            AddDefaultItems();
            m_nview.GetZDO().Set(ZDOVars.s_addedDefaultItems, true);
        }
        m_nview.Register<long>("RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("OpenRespons", RPC_OpenResponse);
        m_nview.Register<long>("RPC_RequestStack", RPC_RequestStack);
        m_nview.Register<bool>("RPC_StackResponse", RPC_StackResponse);
        m_nview.Register<long>("RequestTakeAll", RPC_RequestTakeAll);
        m_nview.Register<bool>("TakeAllRespons", RPC_TakeAllRespons);
        Load();
    }

    public void OnDestroy()
    {
        s_allContainers.Remove(this);
    }

    public void AddDefaultItems()
    {
        if (m_defaultItems == null)
        {
            return;
        }
        foreach (ItemDrop.ItemData item in m_defaultItems.GetDropListItems())
        {
            if (item != null)
            {
                m_inventory.AddItem(item);
            }
        }
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public string GetHoverText()
    {
        string text = m_inventory != null && m_inventory.NrOfItems() == 0 ? m_name + " ( $piece_container_empty )" : m_name;
        text += "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open";
        return Localization.instance.Localize(text);
    }

    public string GetHoverName()
    {
        return m_name;
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold)
        {
            return false;
        }
        Player player = character as Player;
        long playerID = player != null ? player.GetPlayerID() : 0L;
        // m_checkGuardStone is never read in this stub; the game's version also refuses to open a
        // chest inside a ward that the player has no access to.
        if (!CheckAccess(playerID))
        {
            character.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return true;
        }
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.InvokeRPC("RequestOpen", playerID);
        }
        else
        {
            Open(character);
        }
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    private void Open(Humanoid character)
    {
        if (character == Player.m_localPlayer && InventoryGui.instance != null)
        {
            InventoryGui.instance.Show(this);
        }
    }

    public bool CanBeRemoved()
    {
        if (m_privacy == PrivacySetting.Private && m_piece != null && m_piece.GetCreator() != 0L
            && Game.instance != null && Game.instance.GetPlayerProfile() != null
            && m_piece.GetCreator() != Game.instance.GetPlayerProfile().GetPlayerID())
        {
            return false;
        }
        return m_inventory == null || m_inventory.NrOfItems() == 0;
    }

    public bool CheckAccess(long playerID)
    {
        switch (m_privacy)
        {
            case PrivacySetting.Public:
                return true;
            case PrivacySetting.Private:
                return m_piece == null || m_piece.GetCreator() == playerID || m_piece.GetCreator() == 0L;
            default:
                return true;
        }
    }

    public bool IsOwner()
    {
        return m_nview == null || m_nview.IsOwner();
    }

    public bool IsInUse()
    {
        return m_inUse;
    }

    public void SetInUse(bool inUse)
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && m_inUse != inUse)
        {
            m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
        }
        m_inUse = inUse;
        if (m_open != null)
        {
            m_open.SetActive(inUse);
        }
        if (m_closed != null)
        {
            m_closed.SetActive(!inUse);
        }
    }

    public bool TakeAll(Humanoid character)
    {
        if (m_inventory == null || character == null)
        {
            return false;
        }
        List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>(m_inventory.GetAllItems());
        bool took = false;
        foreach (ItemDrop.ItemData item in items)
        {
            if (character.GetInventory().AddItem(item))
            {
                m_inventory.RemoveItem(item);
                took = true;
            }
        }
        return took;
    }

    public void StackAll()
    {
        if (Player.m_localPlayer == null || m_inventory == null)
        {
            return;
        }
        m_inventory.StackAll(Player.m_localPlayer.GetInventory(), true);
    }

    public void RPC_RequestOpen(long uid, long playerID)
    {
        bool granted = CheckAccess(playerID) && (!m_inUse || uid == ZNet.GetUID());
        if (granted)
        {
            SetInUse(true);
        }
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.InvokeRPC(uid, "OpenRespons", granted);
        }
    }

    public void RPC_OpenResponse(long uid, bool granted)
    {
        if (Player.m_localPlayer == null)
        {
            return;
        }
        if (granted)
        {
            Open(Player.m_localPlayer);
        }
        else
        {
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse");
        }
    }

    public void RPC_RequestStack(long uid, long playerID)
    {
        bool granted = CheckAccess(playerID) && !m_inUse;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.InvokeRPC(uid, "RPC_StackResponse", granted);
        }
    }

    public void RPC_StackResponse(long uid, bool granted)
    {
        if (granted)
        {
            StackAll();
        }
    }

    public void RPC_RequestTakeAll(long uid, long playerID)
    {
        bool granted = CheckAccess(playerID) && !m_inUse;
        if (granted)
        {
            SetInUse(true);
        }
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.InvokeRPC(uid, "TakeAllRespons", granted);
        }
    }

    public void RPC_TakeAllRespons(long uid, bool granted)
    {
        if (granted && Player.m_localPlayer != null)
        {
            TakeAll(Player.m_localPlayer);
            SetInUse(false);
        }
    }

    public void OnContainerChanged()
    {
        if (m_loading || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        Save();
    }

    public void CheckForChanges()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        m_inUse = m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1;
        if (m_nview.GetZDO().DataRevision != m_lastRevision)
        {
            Load();
        }
    }

    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        string data = pkg.GetBase64();
        m_nview.GetZDO().Set(ZDOVars.s_items, data);
        m_lastRevision = m_nview.GetZDO().DataRevision;
        m_lastDataString = data;
    }

    public bool Load()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return false;
        }
        string data = m_nview.GetZDO().GetString(ZDOVars.s_items, "");
        m_lastRevision = m_nview.GetZDO().DataRevision;
        if (string.IsNullOrEmpty(data) || data == m_lastDataString)
        {
            return false;
        }
        m_loading = true;
        m_inventory.Load(new ZPackage(data));
        m_loading = false;
        m_lastDataString = data;
        return true;
    }

    public void UpdateRows()
    {
        if (m_inventory != null)
        {
            m_inventory.SetHeight(m_height);
        }
    }

    public void OnDestroyed()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
        {
            DropAllItems();
        }
    }

    public void DropAllItems()
    {
        if (m_inventory == null)
        {
            return;
        }
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(m_inventory.GetAllItems()))
        {
            ItemDrop.DropItem(item, item.m_stack, transform.position + Vector3.up * 0.5f, Quaternion.identity);
        }
        m_inventory.RemoveAll();
    }
}
