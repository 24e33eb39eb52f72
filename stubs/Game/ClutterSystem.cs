// The game's plain stand-in: ClutterSystem.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;

    public float m_amountScale;
    public List<Clutter> m_clutter = new List<Clutter>();

    [Serializable]
    public partial class Clutter
    {
        public string m_name = "";
        public bool m_enabled = true;
        public Heightmap.Biome m_biome;
        public GameObject m_prefab;
        public int m_amount = 80;
        public float m_minVegetation;
        public float m_maxVegetation;
        public float m_scaleMin = 1f;
        public float m_scaleMax = 1f;
        public float m_maxTilt = 18f;
        public float m_minTilt;
        public bool m_snapToWater;
        public float m_minOceanDepth;
        public float m_maxOceanDepth;
        public bool m_inForest;
        public float m_forestTresholdMin;
        public float m_forestTresholdMax = 1f;
    }

    [NonSerialized]
    public List<KeyValuePair<Vector3, float>> m_resetGrass = new List<KeyValuePair<Vector3, float>>();
    public float m_distance;

    [NonSerialized]
    public bool m_forceRebuild;

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void ResetGrass(Vector3 center, float radius)
    {
        m_resetGrass.Add(new KeyValuePair<Vector3, float>(center, radius));
        m_forceRebuild = true;
    }

    /// <summary>
    /// Empty in this stub, so m_amountScale keeps its serialized value; the game's version sets it
    /// from the clutter quality setting.
    /// </summary>
    public void ApplySettings()
    {
    }
}
