// The game's plain stand-in: SapCollector, a tap whose level (in its ZDO) grows every m_secPerUnit of net time up to
// m_maxLevel; interacting collects it as m_spawnItem.
using System;
using UnityEngine;

public partial class SapCollector : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "";
    public float m_secPerUnit = 10f;
    public int m_maxLevel = 4;
    public ItemDrop m_spawnItem;
    public EffectList m_spawnEffect = new EffectList();
    public Transform m_spawnPoint;
    public string m_extractText = "$piece_sapcollector_extract";

    [NonSerialized]
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register("RPC_Extract", RPC_Extract);
        }
        InvokeRepeating("UpdateTick", 0f, 5f);
    }

    private ZDO Zdo => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;

    public int GetLevel()
    {
        return Zdo != null ? Zdo.GetInt(ZDOVars.s_level, 0) : 0;
    }

    public void UpdateTick()
    {
        if (Zdo == null || !m_nview.IsOwner())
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
            Zdo.Set(ZDOVars.s_level, Mathf.Clamp(GetLevel() + units, 0, m_maxLevel));
            product -= units * m_secPerUnit;
        }
        Zdo.Set(ZDOVars.s_product, product);
    }

    public string GetHoverText()
    {
        return Localization.instance.Localize(m_name + " ( " + GetLevel() + "/" + m_maxLevel + " )\n[<color=yellow><b>$KEY_Use</b></color>] " + m_extractText);
    }

    public string GetHoverName()
    {
        return m_name;
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || GetLevel() <= 0)
        {
            return false;
        }
        m_nview?.InvokeRPC("RPC_Extract");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public void RPC_Extract(long caller)
    {
        int level = GetLevel();
        if (level <= 0 || m_spawnItem == null)
        {
            return;
        }
        Vector3 at = m_spawnPoint != null ? m_spawnPoint.position : transform.position + Vector3.up;
        GameObject go = Instantiate(m_spawnItem.gameObject, at, Quaternion.identity);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop != null)
        {
            drop.m_itemData.m_stack = level;
        }
        m_spawnEffect.Create(at, Quaternion.identity);
        Zdo.Set(ZDOVars.s_level, 0);
    }
}
