// The game's plain stand-in: Fireplace, a fire burning its fuel (held in its ZDO) down over the net time; fuel is added
// by using the fuel item on it, and it can be turned off when allowed.
using System;
using UnityEngine;

public partial class Fireplace : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public partial class FireworkItem
    {
    }

    public string m_name = "Fire";
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3f;
    public bool m_infiniteFuel;
    public bool m_disableCoverCheck;
    public float m_checkTerrainOffset = 0.2f;
    public float m_coverCheckOffset = 0.5f;
    public float m_holdRepeatInterval = 0.2f;
    public bool m_canTurnOff;
    public bool m_canRefill = true;
    public GameObject m_enabledObject;
    public GameObject m_enabledObjectLow;
    public ItemDrop m_fuelItem;
    public FireworkItem[] m_fireworkItemList = new FireworkItem[0];
    public EffectList m_fuelAddedEffects = new EffectList();
    public EffectList m_toggleOnEffects = new EffectList();
    public float m_igniteInterval;
    public float m_igniteChance;
    public SmokeSpawner m_smokeSpawner;

    [NonSerialized]
    public ZNetView m_nview;
    [NonSerialized]
    public Piece m_piece;
    [NonSerialized]
    public bool m_blocked;
    [NonSerialized]
    public bool m_wet;
    [NonSerialized]
    public float m_lastUseTime;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            return;
        }
        if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f)
        {
            m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
            if (m_startFuel > 0f)
            {
                m_nview.GetZDO().Set(ZDOVars.s_state, 1);
            }
        }
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register<float>("RPC_AddFuelAmount", RPC_AddFuelAmount);
        m_nview.Register<float>("RPC_SetFuelAmount", RPC_SetFuelAmount);
        m_nview.Register("RPC_ToggleOn", RPC_ToggleOn);
        InvokeRepeating("UpdateFireplace", 0f, 2f);
        InvokeRepeating("CheckEnv", 4f, 4f);
    }

    public void Start()
    {
    }

    private ZDO Zdo => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;

    public float GetFuel()
    {
        return Zdo != null ? Zdo.GetFloat(ZDOVars.s_fuel, 0f) : 0f;
    }

    public void SetFuel(float fuel)
    {
        if (Zdo != null && m_nview.IsOwner())
        {
            Zdo.Set(ZDOVars.s_fuel, Mathf.Clamp(fuel, 0f, m_maxFuel));
        }
    }

    public void AddFuel(float fuel)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.InvokeRPC("RPC_AddFuelAmount", fuel);
        }
    }

    public bool IsBurning()
    {
        if (m_blocked || m_wet)
        {
            return false;
        }
        if (m_canTurnOff && Zdo != null && Zdo.GetInt(ZDOVars.s_state, 1) == 0)
        {
            return false;
        }
        return m_infiniteFuel || GetFuel() > 0f;
    }

    public void CheckEnv()
    {
        CheckUnderTerrain();
        CheckWet();
    }

    /// <summary>
    /// Never marks the fire blocked here, unlike the game, which checks whether the fire is buried
    /// under terrain.
    /// </summary>
    public void CheckUnderTerrain()
    {
        m_blocked = false;
    }

    /// <summary>
    /// Never marks the fire wet here, unlike the game, which puts the fire out in wet weather
    /// unless it is covered or the cover check is disabled.
    /// </summary>
    public void CheckWet()
    {
        m_wet = false;
    }

    public void UpdateFireplace()
    {
        if (Zdo == null)
        {
            return;
        }
        if (m_nview.IsOwner() && !m_infiniteFuel && m_secPerFuel > 0f)
        {
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
            double last = Zdo.GetFloat(ZDOVars.s_lastTime, (float)now);
            Zdo.Set(ZDOVars.s_lastTime, (float)now);
            if (IsBurning())
            {
                SetFuel(GetFuel() - (float)(now - last) / m_secPerFuel);
            }
        }
        UpdateState();
    }

    /// <summary>
    /// Only the main enabled object is switched here; the game also switches its low and high fire
    /// objects by fuel level.
    /// </summary>
    public void UpdateState()
    {
        bool burning = IsBurning();
        if (m_enabledObject != null)
        {
            m_enabledObject.SetActive(burning);
        }
    }

    public string GetHoverText()
    {
        if (m_infiniteFuel)
        {
            return Localization.instance.Localize(m_name);
        }
        string fuel = m_fuelItem != null ? m_fuelItem.m_itemData.m_shared.m_name : "";
        return Localization.instance.Localize(m_name + " ( $piece_fire_fuel " + Mathf.Ceil(GetFuel()) + "/" + (int)m_maxFuel + " )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use " + fuel);
    }

    public string GetHoverName()
    {
        return m_name;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold)
        {
            if (m_holdRepeatInterval <= 0f || Time.time - m_lastUseTime < m_holdRepeatInterval)
            {
                return false;
            }
        }
        m_lastUseTime = Time.time;
        if (m_canTurnOff && alt)
        {
            m_nview?.InvokeRPC("RPC_ToggleOn");
            return true;
        }
        if (!m_canRefill || m_infiniteFuel || m_fuelItem == null)
        {
            return false;
        }
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (GetFuel() > m_maxFuel - 1f)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_cantaddmore");
            return false;
        }
        if (!user.GetInventory().HaveItem(fuel))
        {
            user.Message(MessageHud.MessageType.Center, "$msg_outof " + fuel);
            return false;
        }
        user.GetInventory().RemoveItem(fuel, 1);
        m_nview?.InvokeRPC("RPC_AddFuel");
        return true;
    }

    /// <summary>
    /// Firework items are ignored here, unlike the game, which also accepts items from the firework
    /// list.
    /// </summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null || m_fuelItem == null || item.m_shared.m_name != m_fuelItem.m_itemData.m_shared.m_name || !m_canRefill || m_infiniteFuel)
        {
            return false;
        }
        if (GetFuel() > m_maxFuel - 1f)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_cantaddmore");
            return true;
        }
        user.GetInventory().RemoveItem(item, 1);
        m_nview?.InvokeRPC("RPC_AddFuel");
        return true;
    }

    public void RPC_AddFuel(long sender)
    {
        RPC_AddFuelAmount(sender, 1f);
    }

    public void RPC_AddFuelAmount(long sender, float amount)
    {
        if (m_nview.IsOwner())
        {
            SetFuel(GetFuel() + amount);
            Zdo.Set(ZDOVars.s_state, 1);
            m_fuelAddedEffects.Create(transform.position, transform.rotation);
            UpdateState();
        }
    }

    public void RPC_SetFuelAmount(long sender, float fuel)
    {
        SetFuel(fuel);
        UpdateState();
    }

    public void RPC_ToggleOn(long sender)
    {
        if (m_nview.IsOwner())
        {
            Zdo.Set(ZDOVars.s_state, Zdo.GetInt(ZDOVars.s_state, 1) == 0 ? 1 : 0);
            m_toggleOnEffects.Create(transform.position, transform.rotation);
            UpdateState();
        }
    }
}
