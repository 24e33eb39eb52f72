// The game's plain stand-in: TeleportWorld, a portal: its tag (text) in the ZDO, its partner found through the ZDO's
// portal connection, and teleporting a player to the partner's position.
using System;
using UnityEngine;

public partial class TeleportWorld : MonoBehaviour, Hoverable, Interactable, TextReceiver
{
    public float m_activationRange = 5f;
    public float m_exitDistance = 1f;
    public Transform m_proximityRoot;
    public Color m_colorUnconnected = Color.white;
    public Color m_colorTargetfound = Color.white;
    public EffectFade m_target_found;
    public MeshRenderer m_model;
    public EffectList m_connected = new EffectList();
    public bool m_allowAllItems;

    [NonSerialized]
    public ZNetView m_nview;
    [NonSerialized]
    public bool m_hadTarget;
    [NonSerialized]
    public float m_colorAlpha;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register<string, string>("SetTag", RPC_SetTag);
        }
    }

    public void Update()
    {
        UpdatePortal();
    }

    public void UpdatePortal()
    {
        bool target = HaveTarget();
        if (target != m_hadTarget && target)
        {
            m_connected.Create(transform.position, transform.rotation);
        }
        m_hadTarget = target;
        m_colorAlpha = target ? 1f : 0f;
        if (m_target_found != null)
        {
            m_target_found.SetActive(target);
        }
    }

    public bool HaveTarget()
    {
        return m_nview != null && m_nview.IsValid() && !m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone();
    }

    public bool TargetFound()
    {
        if (!HaveTarget())
        {
            return false;
        }
        ZDOID target = m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
        return ZDOMan.instance != null && ZDOMan.instance.GetZDO(target) != null;
    }

    public string GetHoverText()
    {
        string text = GetText();
        string state = HaveTarget() ? "$piece_portal_connected" : "$piece_portal_unconnected";
        return Localization.instance.Localize("$piece_portal $piece_portal_tag:\"" + text + "\"  [" + state + "]\n[<color=yellow><b>$KEY_Use</b></color>] $piece_portal_settag");
    }

    public string GetHoverName()
    {
        return "Teleport";
    }

    /// <summary>
    /// Opens the tag prompt without the ward access check the game makes before letting a player
    /// change a portal's tag.
    /// </summary>
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold)
        {
            return false;
        }
        if (TextInput.instance != null)
        {
            TextInput.instance.RequestText(this, "$piece_portal_tag", 10);
        }
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public string GetText()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tag, "") : "";
    }

    public void SetText(string text)
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        string author = Game.instance != null && Game.instance.GetPlayerProfile() != null ? Game.instance.GetPlayerProfile().GetPlayerID().ToString() : "";
        m_nview.InvokeRPC("SetTag", text, author);
    }

    public void RPC_SetTag(long sender, string tag, string authorId)
    {
        if (!m_nview.IsOwner() || GetText() == tag)
        {
            return;
        }
        m_nview.GetZDO().Set(ZDOVars.s_tag, tag);
        m_nview.GetZDO().Set(ZDOVars.s_tagauthor, authorId);
        if (ZDOMan.instance != null)
        {
            ZDOMan.instance.SetDirtyPortals();
        }
        if (Game.instance != null)
        {
            Game.instance.ConnectPortals();
        }
    }

    public void Teleport(Player player)
    {
        if (!TargetFound())
        {
            return;
        }
        if (!m_allowAllItems && !player.GetInventory().IsTeleportable())
        {
            player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
            return;
        }
        ZDO target = ZDOMan.instance.GetZDO(m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
        Vector3 exit = target.GetRotation() * Vector3.forward;
        Vector3 position = target.GetPosition() + exit * m_exitDistance + Vector3.up;
        player.TeleportTo(position, target.GetRotation(), true);
    }
}
