// The game's plain stand-in: TerrainComp, a heightmap's record of ground edits (height deltas and paint per vertex),
// applying TerrainOp settings arithmetically and writing them into its Heightmap.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class TerrainComp : MonoBehaviour
{
    public static List<TerrainComp> s_instances = new List<TerrainComp>();

    public int m_width = 32;
    public float m_size = 32f;

    [NonSerialized]
    public Heightmap m_hmap;
    [NonSerialized]
    public ZNetView m_nview;
    [NonSerialized]
    public bool m_initialized;
    [NonSerialized]
    public int m_operations;
    [NonSerialized]
    public bool[] m_modifiedHeight;
    [NonSerialized]
    public float[] m_levelDelta;
    [NonSerialized]
    public float[] m_smoothDelta;
    [NonSerialized]
    public bool[] m_modifiedPaint;
    [NonSerialized]
    public Color[] m_paintMask;
    [NonSerialized]
    public float[] m_baseHeights;

    public void Awake()
    {
        s_instances.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register<ZPackage>("RPC_ApplyOperation", RPC_ApplyOperation);
        }
        Initialize();
        if (m_hmap == null)
        {
            m_hmap = Heightmap.FindHeightmap(transform.position);
        }
        Load();
    }

    public bool Load()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return false;
        }
        byte[] data = m_nview.GetZDO().GetByteArray(ZDOVars.s_TCData);
        if (data == null)
        {
            return false;
        }
        ZPackage pkg = new ZPackage(Utils.Decompress(data));
        m_operations = pkg.ReadInt();
        int count = pkg.ReadInt();
        for (int i = 0; i < count && i < m_levelDelta.Length; i++)
        {
            m_modifiedHeight[i] = pkg.ReadBool();
            m_levelDelta[i] = pkg.ReadSingle();
            m_smoothDelta[i] = pkg.ReadSingle();
        }
        return true;
    }

    public void OnDestroy()
    {
        s_instances.Remove(this);
    }

    private void Initialize()
    {
        if (m_initialized)
        {
            return;
        }
        int vertices = (m_width + 1) * (m_width + 1);
        m_modifiedHeight = new bool[vertices];
        m_levelDelta = new float[vertices];
        m_smoothDelta = new float[vertices];
        m_modifiedPaint = new bool[m_width * m_width];
        m_paintMask = new Color[m_width * m_width];
        m_initialized = true;
    }

    public static TerrainComp FindTerrainCompiler(Vector3 pos)
    {
        foreach (TerrainComp compiler in s_instances)
        {
            if (compiler == null)
            {
                continue;
            }
            float half = compiler.m_size * 0.5f;
            Vector3 center = compiler.transform.position;
            if (pos.x >= center.x - half && pos.x <= center.x + half && pos.z >= center.z - half && pos.z <= center.z + half)
            {
                return compiler;
            }
        }
        return null;
    }

    public bool IsOwner()
    {
        return m_nview == null || m_nview.IsOwner();
    }

    // The stroke goes to the terrain's owner as: position, rotation flag (and the op's forward when set), then the op
    // prefab's name hash (TerrainOp.Settings.Serialize); the owner finds the op's settings in ObjectDB by that hash.
    public void ApplyOperation(TerrainOp modifier)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(modifier.transform.position);
        pkg.Write(modifier.m_settings.m_rotation);
        if (modifier.m_settings.m_rotation)
        {
            pkg.Write(modifier.transform.forward);
        }
        modifier.m_settings.Serialize(pkg, modifier.gameObject);
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.InvokeRPC("RPC_ApplyOperation", pkg);
        }
        else
        {
            RPC_ApplyOperation(ZNet.GetUID(), new ZPackage(pkg.GetArray()));
        }
    }

    public void RPC_ApplyOperation(long sender, ZPackage pkg)
    {
        Vector3 pos = pkg.ReadVector3();
        Vector3 forward = Vector3.forward;
        if (pkg.ReadBool())
        {
            forward = pkg.ReadVector3();
        }
        int hash = pkg.ReadInt();
        if (ObjectDB.instance == null || !ObjectDB.instance.TryGetTerrainOp(hash, out TerrainOp op) || op == null || op.m_settings == null)
        {
            ZLog.LogWarning("Missing terrain op with hash " + hash);
            return;
        }
        DoOperation(pos, forward, op.m_settings);
    }

    public void DoOperation(Vector3 pos, Vector3 normal, TerrainOp.Settings modifier)
    {
        InternalDoOperation(pos, modifier);
        Save(true);
        ApplyToHeightmap();
    }

    public bool InternalDoOperation(Vector3 pos, TerrainOp.Settings modifier)
    {
        Initialize();
        if (modifier.m_level)
        {
            LevelTerrain(pos + Vector3.up * modifier.m_levelOffset, modifier.m_levelRadius, modifier.m_square);
        }
        if (modifier.m_raise)
        {
            RaiseTerrain(pos, modifier.m_raiseRadius, modifier.m_raiseDelta, modifier.m_square, modifier.m_raisePower);
        }
        if (modifier.m_smooth)
        {
            SmoothTerrain(pos + Vector3.up * modifier.m_levelOffset, modifier.m_smoothRadius, modifier.m_square, modifier.m_smoothPower);
        }
        if (modifier.m_paintCleared)
        {
            PaintCleared(pos, modifier.m_paintRadius, modifier.m_paintType, modifier.m_paintHeightCheck, false);
        }
        m_operations++;
        return true;
    }

    private IEnumerable<int> Vertices(Vector3 worldPos, float radius, bool square)
    {
        Vector3 center = transform.position;
        float cell = m_size / m_width;
        for (int y = 0; y <= m_width; y++)
        {
            for (int x = 0; x <= m_width; x++)
            {
                Vector3 vertex = new Vector3(center.x + (x - m_width * 0.5f) * cell, 0f, center.z + (y - m_width * 0.5f) * cell);
                float dx = Mathf.Abs(vertex.x - worldPos.x);
                float dz = Mathf.Abs(vertex.z - worldPos.z);
                bool inside = square ? dx <= radius && dz <= radius : dx * dx + dz * dz <= radius * radius;
                if (inside)
                {
                    yield return y * (m_width + 1) + x;
                }
            }
        }
    }

    private float BaseHeight(int index)
    {
        if (m_hmap == null)
        {
            return 0f;
        }
        if (m_baseHeights == null || m_baseHeights.Length != m_levelDelta.Length)
        {
            m_baseHeights = new float[m_levelDelta.Length];
            for (int i = 0; i < m_baseHeights.Length; i++)
            {
                m_baseHeights[i] = m_hmap.GetHeight(i % (m_width + 1), i / (m_width + 1));
            }
        }
        return m_hmap.transform.position.y + m_baseHeights[index];
    }

    public void LevelTerrain(Vector3 worldPos, float radius, bool square)
    {
        foreach (int index in Vertices(worldPos, radius, square))
        {
            m_levelDelta[index] = worldPos.y - BaseHeight(index);
            m_smoothDelta[index] = 0f;
            m_modifiedHeight[index] = true;
        }
    }

    /// <summary>
    /// The power argument is ignored in this stub, so every vertex in range rises by the full
    /// delta; the game scales the raise with distance from the centre.
    /// </summary>
    public void RaiseTerrain(Vector3 worldPos, float radius, float delta, bool square, float power)
    {
        foreach (int index in Vertices(worldPos, radius, square))
        {
            m_levelDelta[index] += delta;
            m_modifiedHeight[index] = true;
        }
    }

    public void SmoothTerrain(Vector3 worldPos, float radius, bool square, float power)
    {
        foreach (int index in Vertices(worldPos, radius, square))
        {
            float height = BaseHeight(index) + m_levelDelta[index];
            m_smoothDelta[index] = (worldPos.y - height) * Mathf.Clamp01(1f / Mathf.Max(1f, power));
            m_modifiedHeight[index] = true;
        }
    }

    /// <summary>
    /// Only the paint type and radius are used in this stub; heightCheck, apply, settings and the
    /// op's paint strength have no effect, unlike in the game.
    /// </summary>
    public void PaintCleared(Vector3 worldPos, float radius, TerrainModifier.PaintType paintType, bool heightCheck, bool apply, TerrainOp.Settings settings = null)
    {
        Color color = paintType == TerrainModifier.PaintType.Cultivate ? Heightmap.m_paintMaskCultivated
            : paintType == TerrainModifier.PaintType.Paved ? Heightmap.m_paintMaskPaved
            : paintType == TerrainModifier.PaintType.Reset ? Heightmap.m_paintMaskNothing
            : Heightmap.m_paintMaskDirt;
        Vector3 center = transform.position;
        float cell = m_size / m_width;
        for (int y = 0; y < m_width; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                float px = center.x + (x + 0.5f - m_width * 0.5f) * cell;
                float pz = center.z + (y + 0.5f - m_width * 0.5f) * cell;
                if ((px - worldPos.x) * (px - worldPos.x) + (pz - worldPos.z) * (pz - worldPos.z) <= radius * radius)
                {
                    m_paintMask[y * m_width + x] = color;
                    m_modifiedPaint[y * m_width + x] = true;
                }
            }
        }
    }

    public void ApplyToHeightmap()
    {
        if (m_hmap == null)
        {
            return;
        }
        for (int index = 0; index < m_modifiedHeight.Length; index++)
        {
            if (m_modifiedHeight[index])
            {
                int x = index % (m_width + 1);
                int y = index / (m_width + 1);
                m_hmap.SetHeight(x, y, BaseHeight(index) - m_hmap.transform.position.y + m_levelDelta[index] + m_smoothDelta[index]);
            }
        }
        for (int index = 0; index < m_modifiedPaint.Length; index++)
        {
            if (m_modifiedPaint[index])
            {
                m_hmap.SetPaintMask(index % m_width, index / m_width, m_paintMask[index]);
            }
        }
        m_hmap.Poke(false);
    }

    /// <summary>
    /// Only the height arrays are written in this stub, so paint edits are not persisted and Load
    /// restores heights only; the game's save also stores the painted cells and their masks.
    /// </summary>
    public void Save(bool applyToHeightmap = false)
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        ZPackage pkg = new ZPackage();
        pkg.Write(m_operations);
        pkg.Write(m_levelDelta.Length);
        for (int i = 0; i < m_levelDelta.Length; i++)
        {
            pkg.Write(m_modifiedHeight[i]);
            pkg.Write(m_levelDelta[i]);
            pkg.Write(m_smoothDelta[i]);
        }
        m_nview.GetZDO().Set(ZDOVars.s_TCData, Utils.Compress(pkg.GetArray()));
        if (applyToHeightmap)
        {
            ApplyToHeightmap();
        }
    }
}
