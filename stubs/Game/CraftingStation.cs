// The game's plain stand-in: CraftingStation, a workbench-like piece: its name, level (1 + extensions in range), ranges,
// and the bookkeeping of all stations to find those in range.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    public static List<CraftingStation> m_allStations = new List<CraftingStation>();

    public string m_name = "";
    public Sprite m_icon;
    public float m_discoverRange = 4f;
    public float m_rangeBuild = 10f;
    public float m_extraRangePerLevel;
    public bool m_craftRequireRoof = true;
    public bool m_craftRequireFire = true;
    public Transform m_roofCheckPoint;
    public Transform m_connectionPoint;
    public bool m_showBasicRecipies;
    public float m_useDistance = 2f;
    public int m_useAnimation;
    public Skills.SkillType m_craftingSkill = Skills.SkillType.None;
    public GameObject m_areaMarker;
    public GameObject m_inUseObject;
    public GameObject m_haveFireObject;
    public EffectList m_craftItemEffects = new EffectList();
    public EffectList m_craftItemDoneEffects = new EffectList();
    public EffectList m_craftItemDoneFailEffects = new EffectList();
    public EffectList m_repairItemDoneEffects = new EffectList();
    public bool m_canRepair = true;
    public bool m_upgrader;
    public bool m_hasCraftTab = true;
    public Vector3 m_hoverOffset;
    public Collider m_effectAreaCollider;

    [NonSerialized]
    public List<StationExtension> m_attachedExtensions = new List<StationExtension>();
    [NonSerialized]
    public ZNetView m_nview;
    [NonSerialized]
    public bool m_haveFire;
    [NonSerialized]
    public bool m_areaMarkerShown;
    [NonSerialized]
    public float m_updateExtensionTimer;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_allStations.Add(this);
    }

    public void Start()
    {
    }

    public void OnDestroy()
    {
        m_allStations.Remove(this);
    }

    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (repeat)
        {
            return false;
        }
        Player player = user as Player;
        if (player == null || !CheckUsable(player, true))
        {
            return false;
        }
        if (InventoryGui.instance != null)
        {
            InventoryGui.instance.Show(null);
        }
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public bool CheckUsable(Player player, bool showMessage)
    {
        // m_craftRequireRoof is never read and m_haveFire is never set in this stub, so a station
        // with a fire object always fails this check; the game's version also tests the roof
        // through Cover and updates the fire flag itself.
        if (m_craftRequireFire && !m_haveFire && m_haveFireObject != null)
        {
            if (showMessage)
            {
                player.Message(MessageHud.MessageType.Center, "$msg_needfire");
            }
            return false;
        }
        return true;
    }

    public string GetHoverText()
    {
        return Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");
    }

    public string GetHoverName()
    {
        return m_name;
    }

    public void ShowAreaMarker()
    {
        m_areaMarkerShown = true;
        if (m_areaMarker != null)
        {
            m_areaMarker.SetActive(true);
        }
    }

    public void HideMarker()
    {
        m_areaMarkerShown = false;
        if (m_areaMarker != null)
        {
            m_areaMarker.SetActive(false);
        }
    }

    public bool InUseDistance(Humanoid human)
    {
        return Vector3.Distance(human.transform.position, transform.position) < m_useDistance;
    }

    public int GetExtentionCount(bool checkExtensions = true)
    {
        int count = 0;
        // Every matching extension within its own reach counts here, duplicates included; in the
        // game only one extension of each kind raises the level.
        foreach (StationExtension extension in StationExtension.m_allExtensions)
        {
            if (extension != null && extension.m_craftingStation != null && extension.m_craftingStation.m_name == m_name
                && Vector3.Distance(extension.transform.position, transform.position) <= extension.m_maxStationDistance)
            {
                count++;
            }
        }
        return count;
    }

    public int GetLevel(bool checkExtensions = true)
    {
        return 1 + (checkExtensions ? GetExtentionCount() : 0);
    }

    public float GetStationBuildRange()
    {
        return m_rangeBuild + m_extraRangePerLevel * (GetLevel() - 1);
    }

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation station in m_allStations)
        {
            if (station != null && station.m_name == name && Vector3.Distance(station.transform.position, point) < station.GetStationBuildRange())
            {
                return station;
            }
        }
        return null;
    }

    public static CraftingStation FindClosestStationInRange(string name, Vector3 point, float range)
    {
        CraftingStation closest = null;
        float best = float.MaxValue;
        foreach (CraftingStation station in m_allStations)
        {
            if (station == null || station.m_name != name)
            {
                continue;
            }
            float distance = Vector3.Distance(station.transform.position, point);
            if (distance < range && distance < best)
            {
                best = distance;
                closest = station;
            }
        }
        return closest;
    }
}
