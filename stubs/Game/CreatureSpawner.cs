// The game's plain stand-in: CreatureSpawner, a point that spawns one creature and remembers it (the creature's ZDO id in
// its ZDO) until it dies and the respawn time has passed.
using System;
using UnityEngine;

public partial class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
    public int m_maxLevel = 1;
    public int m_minLevel = 1;
    public float m_levelupChance = 10f;
    public float m_triggerDistance = 60f;
    public bool m_spawnAtNight = true;
    public bool m_spawnAtDay = true;
    public bool m_setPatrolSpawnPoint;
    public string m_requiredGlobalKey = "";
    public EffectList m_spawnEffects = new EffectList();

    [NonSerialized]
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void OnDestroy()
    {
    }

    public ZNetView Spawn()
    {
        if (m_creaturePrefab == null)
        {
            return null;
        }
        GameObject go = Instantiate(m_creaturePrefab, transform.position, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.IsValid() && m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set("spawn_id", view.GetZDO().m_uid);
            m_nview.GetZDO().SetConnection(ZDOExtraData.ConnectionType.Spawned, view.GetZDO().m_uid);
        }
        m_spawnEffects.Create(go.transform.position, Quaternion.identity);
        return view;
    }
}
