// The game's plain stand-in: Beehive, a hive whose honey level (in its ZDO) grows by one every m_secPerUnit of net time
// up to m_maxHoney, in its biomes; interacting extracts the honey.
using System;
using UnityEngine;

public partial class Beehive : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "";
    public Transform m_coverPoint;
    public Transform m_spawnPoint;
    public float m_maxCover = 0.25f;
    public Heightmap.Biome m_biome;
    public float m_secPerUnit = 10f;
    public int m_maxHoney = 4;
    public ItemDrop m_honeyItem;
    public EffectList m_spawnEffect = new EffectList();
    public string m_extractText = "$piece_beehive_extract";
    public string m_checkText = "$piece_beehive_check";
    public string m_areaText = "$piece_beehive_area";
    public string m_happyText = "$piece_beehive_happy";

    [NonSerialized]
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid())
        {
            if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_lastTime, -1f) < 0f)
            {
                m_nview.GetZDO().Set(ZDOVars.s_lastTime, (float)(ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0));
            }
            m_nview.Register("RPC_Extract", RPC_Extract);
        }
        InvokeRepeating("UpdateBees", 0f, 10f);
    }

    private ZDO Zdo => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;

    public int GetHoneyLevel()
    {
        return Zdo != null ? Zdo.GetInt(ZDOVars.s_level, 0) : 0;
    }

    public void IncreseLevel(int i)
    {
        if (Zdo != null)
        {
            Zdo.Set(ZDOVars.s_level, Mathf.Clamp(GetHoneyLevel() + i, 0, m_maxHoney));
        }
    }

    /// <summary>
    /// Always true in this stub, so m_maxCover and m_coverPoint are never checked.
    /// </summary>
    public bool HaveFreeSpace()
    {
        return true;
    }

    public bool CheckBiome()
    {
        return m_biome == Heightmap.Biome.None || (Heightmap.FindBiome(transform.position) & m_biome) != 0;
    }

    public bool CanBeRemoved()
    {
        return true;
    }

    public string GetHoverText()
    {
        int level = GetHoneyLevel();
        string honey = m_honeyItem != null ? m_honeyItem.m_itemData.m_shared.m_name : "";
        if (level > 0)
        {
            return Localization.instance.Localize(m_name + " ( " + honey + " x " + level + " )\n[<color=yellow><b>$KEY_Use</b></color>] " + m_extractText);
        }
        return Localization.instance.Localize(m_name + " ( $piece_container_empty )\n[<color=yellow><b>$KEY_Use</b></color>] " + m_checkText);
    }

    public string GetHoverName()
    {
        return m_name;
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat)
        {
            return false;
        }
        if (GetHoneyLevel() > 0)
        {
            Extract();
        }
        else if (!CheckBiome())
        {
            character.Message(MessageHud.MessageType.Center, m_areaText);
        }
        else
        {
            character.Message(MessageHud.MessageType.Center, m_happyText);
        }
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public void Extract()
    {
        m_nview?.InvokeRPC("RPC_Extract");
    }

    public void RPC_Extract(long caller)
    {
        int level = GetHoneyLevel();
        if (level <= 0 || m_honeyItem == null)
        {
            return;
        }
        m_spawnEffect.Create(m_spawnPoint != null ? m_spawnPoint.position : transform.position, Quaternion.identity);
        Vector3 at = m_spawnPoint != null ? m_spawnPoint.position : transform.position + Vector3.up;
        GameObject go = Instantiate(m_honeyItem.gameObject, at, Quaternion.identity);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop != null)
        {
            drop.m_itemData.m_stack = level;
        }
        Zdo.Set(ZDOVars.s_level, 0);
    }

    public void UpdateBees()
    {
        if (Zdo == null || !m_nview.IsOwner() || !CheckBiome() || !HaveFreeSpace())
        {
            return;
        }
        double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
        float last = Zdo.GetFloat(ZDOVars.s_lastTime, (float)now);
        float product = Zdo.GetFloat(ZDOVars.s_product, 0f) + (float)(now - last);
        Zdo.Set(ZDOVars.s_lastTime, (float)now);
        if (m_secPerUnit > 0f && product >= m_secPerUnit)
        {
            int units = (int)(product / m_secPerUnit);
            IncreseLevel(units);
            product -= units * m_secPerUnit;
        }
        Zdo.Set(ZDOVars.s_product, product);
    }
}
