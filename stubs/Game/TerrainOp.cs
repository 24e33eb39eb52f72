// The game's plain stand-in: TerrainOp, a one-shot ground edit (level, raise, smooth, paint) handed to the terrain compilers
// around it when placed.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class TerrainOp : MonoBehaviour
{
    [Serializable]
    public partial class Settings
    {
        public float m_levelOffset;
        public bool m_level;
        public float m_levelRadius = 2f;
        public bool m_square = true;
        public bool m_raise;
        public float m_raiseRadius = 2f;
        public float m_raisePower;
        public float m_raiseDelta;
        public bool m_smooth;
        public float m_smoothRadius = 2f;
        public float m_smoothPower = 3f;
        public bool m_paintCleared = true;
        public bool m_paintHeightCheck;
        public TerrainModifier.PaintType m_paintType;
        public float m_paintRadius = 2f;
        public bool m_halfOffset;
        public bool m_rotation;

        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_levelOffset);
            pkg.Write(m_level);
            pkg.Write(m_levelRadius);
            pkg.Write(m_square);
            pkg.Write(m_raise);
            pkg.Write(m_raiseRadius);
            pkg.Write(m_raisePower);
            pkg.Write(m_raiseDelta);
            pkg.Write(m_smooth);
            pkg.Write(m_smoothRadius);
            pkg.Write(m_smoothPower);
            pkg.Write(m_paintCleared);
            pkg.Write(m_paintHeightCheck);
            pkg.Write((int)m_paintType);
            pkg.Write(m_paintRadius);
        }

        // What travels with a stroke: the hash of the terrain op prefab's name, which the terrain's owner looks up in
        // ObjectDB (TryGetTerrainOp) for the settings.
        public void Serialize(ZPackage pkg, GameObject prefab)
        {
            pkg.Write(Utils.GetPrefabName(prefab).GetStableHashCode());
        }

        public void Deserialize(ZPackage pkg)
        {
            m_levelOffset = pkg.ReadSingle();
            m_level = pkg.ReadBool();
            m_levelRadius = pkg.ReadSingle();
            m_square = pkg.ReadBool();
            m_raise = pkg.ReadBool();
            m_raiseRadius = pkg.ReadSingle();
            m_raisePower = pkg.ReadSingle();
            m_raiseDelta = pkg.ReadSingle();
            m_smooth = pkg.ReadBool();
            m_smoothRadius = pkg.ReadSingle();
            m_smoothPower = pkg.ReadSingle();
            m_paintCleared = pkg.ReadBool();
            m_paintHeightCheck = pkg.ReadBool();
            m_paintType = (TerrainModifier.PaintType)pkg.ReadInt();
            m_paintRadius = pkg.ReadSingle();
        }

        public float GetRadius()
        {
            float radius = 0f;
            if (m_level && m_levelRadius > radius)
            {
                radius = m_levelRadius;
            }
            if (m_raise && m_raiseRadius > radius)
            {
                radius = m_raiseRadius;
            }
            if (m_smooth && m_smoothRadius > radius)
            {
                radius = m_smoothRadius;
            }
            if (m_paintCleared && m_paintRadius > radius)
            {
                radius = m_paintRadius;
            }
            return radius;
        }
    }

    public static bool m_forceDisableTerrainOps;

    public Settings m_settings = new Settings();
    public GameObject m_spawnOnPlaced;
    public float m_chanceToSpawn = 1f;
    public int m_maxSpawned = 1;
    public bool m_spawnAtMaxLevelDepth = true;

    public void Awake()
    {
        if (m_forceDisableTerrainOps)
        {
            return;
        }
        OnPlaced();
        Destroy(gameObject);
    }

    public void OnPlaced()
    {
        List<Heightmap> heightmaps = new List<Heightmap>();
        Heightmap.FindHeightmap(transform.position, GetRadius(), heightmaps);
        foreach (Heightmap heightmap in heightmaps)
        {
            TerrainComp compiler = heightmap.GetAndCreateTerrainCompiler();
            if (compiler != null)
            {
                compiler.ApplyOperation(this);
            }
        }
        // This stub spawns at most one object, at the op's own position, and never reads
        // m_maxSpawned or m_spawnAtMaxLevelDepth; the game's terrain op uses both when it spawns
        // m_spawnOnPlaced.
        if (m_spawnOnPlaced != null && UnityEngine.Random.value <= m_chanceToSpawn)
        {
            Instantiate(m_spawnOnPlaced, transform.position, Quaternion.identity);
        }
    }

    public float GetRadius()
    {
        return m_settings.GetRadius();
    }
}
