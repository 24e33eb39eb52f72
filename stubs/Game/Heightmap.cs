// The game's plain stand-in: Heightmap, a square of ground (m_width x m_width cells of m_scale metres) centred on its
// object, holding its biome, its vertex heights, paint mask and cultivation; lookups find the one covering a point.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
        All = 895,
        AllBiomes = 895
    }

    [Flags]
    public enum BiomeArea
    {
        Edge = 1,
        Median = 2,
        Center = 4,
        Everything = 7
    }

    public static List<Heightmap> s_heightmaps = new List<Heightmap>();
    public static Color m_paintMaskDirt = new Color(1f, 0f, 0f, 1f);
    public static Color m_paintMaskCultivated = new Color(0f, 1f, 0f, 1f);
    public static Color m_paintMaskPaved = new Color(0f, 0f, 1f, 1f);
    public static Color m_paintMaskNothing = new Color(0f, 0f, 0f, 1f);

    public int m_width = 32;
    public float m_scale = 1f;
    public Material m_material;
    public bool m_isDistantLod;
    public Biome m_biome = Biome.Meadows;

    [NonSerialized]
    public List<float> m_heights = new List<float>();
    [NonSerialized]
    public Color[] m_paintMask;
    [NonSerialized]
    public bool[] m_cultivated;
    [NonSerialized]
    public int m_doLateUpdate;
    [NonSerialized]
    public TerrainComp m_terrainCompiler;
    [NonSerialized]
    public Mesh m_renderMesh;

    public bool IsDistantLod => m_isDistantLod;

    public void Awake()
    {
        if (!m_isDistantLod)
        {
            s_heightmaps.Add(this);
        }
        Initialize();
    }

    public void OnDestroy()
    {
        s_heightmaps.Remove(this);
    }

    private void Initialize()
    {
        int vertices = (m_width + 1) * (m_width + 1);
        if (m_heights == null || m_heights.Count != vertices)
        {
            m_heights = new List<float>(new float[vertices]);
        }
        if (m_paintMask == null || m_paintMask.Length != m_width * m_width)
        {
            m_paintMask = new Color[m_width * m_width];
            for (int i = 0; i < m_paintMask.Length; i++)
            {
                m_paintMask[i] = m_paintMaskNothing;
            }
        }
        if (m_cultivated == null || m_cultivated.Length != m_width * m_width)
        {
            m_cultivated = new bool[m_width * m_width];
        }
    }

    public static List<Heightmap> GetAllHeightmaps()
    {
        return s_heightmaps;
    }

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap heightmap in s_heightmaps)
        {
            if (heightmap != null && heightmap.IsPointInside(point))
            {
                return heightmap;
            }
        }
        return null;
    }

    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        foreach (Heightmap heightmap in s_heightmaps)
        {
            if (heightmap != null && heightmap.IsPointInside(point, radius))
            {
                heightmaps.Add(heightmap);
            }
        }
    }

    public static Biome FindBiome(Vector3 point)
    {
        Heightmap heightmap = FindHeightmap(point);
        if (heightmap != null)
        {
            return heightmap.GetBiome(point);
        }
        return WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : Biome.None;
    }

    public static bool GetHeight(Vector3 worldPos, out float height)
    {
        Heightmap heightmap = FindHeightmap(worldPos);
        if (heightmap != null && heightmap.GetWorldHeight(worldPos, out height))
        {
            return true;
        }
        height = 0f;
        return false;
    }

    public static Color32 GetBiomeColor(Biome biome)
    {
        switch (biome)
        {
            case Biome.Meadows: return new Color32(0, 255, 0, 255);
            case Biome.Swamp: return new Color32(128, 96, 0, 255);
            case Biome.Mountain: return new Color32(255, 255, 255, 255);
            case Biome.BlackForest: return new Color32(0, 96, 0, 255);
            case Biome.Plains: return new Color32(255, 255, 0, 255);
            case Biome.AshLands: return new Color32(255, 0, 0, 255);
            case Biome.DeepNorth: return new Color32(160, 200, 255, 255);
            case Biome.Ocean: return new Color32(0, 0, 255, 255);
            case Biome.Mistlands: return new Color32(128, 128, 128, 255);
        }
        return new Color32(0, 0, 0, 255);
    }

    /// <summary>
    /// The point and both flags are ignored here, so every point inside gives the object's one
    /// m_biome. The real class works the biome out from where the point lies on the tile.
    /// </summary>
    public Biome GetBiome(Vector3 point, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        return m_biome;
    }

    /// <summary>
    /// This stub always gives Median and never Edge or Center.
    /// </summary>
    public BiomeArea GetBiomeArea()
    {
        return BiomeArea.Median;
    }

    public bool IsPointInside(Vector3 point, float radius = 0f)
    {
        float half = m_width * m_scale * 0.5f;
        Vector3 center = transform.position;
        return point.x + radius >= center.x - half && point.x - radius <= center.x + half
            && point.z + radius >= center.z - half && point.z - radius <= center.z + half;
    }

    public void WorldToVertex(Vector3 worldPos, out int x, out int y)
    {
        Vector3 local = worldPos - transform.position;
        x = Mathf.FloorToInt(local.x / m_scale + 0.5f) + m_width / 2;
        y = Mathf.FloorToInt(local.z / m_scale + 0.5f) + m_width / 2;
    }

    public void WorldToVertexMask(Vector3 worldPos, out int x, out int y)
    {
        Vector3 local = worldPos - transform.position;
        x = Mathf.FloorToInt(local.x / m_scale) + m_width / 2;
        y = Mathf.FloorToInt(local.z / m_scale) + m_width / 2;
    }

    public float GetHeight(int x, int y)
    {
        Initialize();
        x = Mathf.Clamp(x, 0, m_width);
        y = Mathf.Clamp(y, 0, m_width);
        return m_heights[y * (m_width + 1) + x];
    }

    public void SetHeight(int x, int y, float h)
    {
        Initialize();
        if (x < 0 || y < 0 || x > m_width || y > m_width)
        {
            return;
        }
        m_heights[y * (m_width + 1) + x] = h;
    }

    public bool GetWorldHeight(Vector3 worldPos, out float height)
    {
        if (!IsPointInside(worldPos))
        {
            height = 0f;
            return false;
        }
        WorldToVertex(worldPos, out int x, out int y);
        height = transform.position.y + GetHeight(x, y);
        return true;
    }

    /// <summary>
    /// This stub gives 1 for every position. The real class reads the mask from the terrain at that
    /// place.
    /// </summary>
    public float GetVegetationMask(Vector3 worldPos)
    {
        return 1f;
    }

    public Color GetPaintMask(int x, int y)
    {
        Initialize();
        if (x < 0 || y < 0 || x >= m_width || y >= m_width)
        {
            return m_paintMaskNothing;
        }
        return m_paintMask[y * m_width + x];
    }

    public Color GetPaintMask(Vector3 worldPos)
    {
        WorldToVertexMask(worldPos, out int x, out int y);
        return GetPaintMask(x, y);
    }

    public void SetPaintMask(int x, int y, Color color)
    {
        Initialize();
        if (x < 0 || y < 0 || x >= m_width || y >= m_width)
        {
            return;
        }
        m_paintMask[y * m_width + x] = color;
    }

    public bool IsCultivated(Vector3 worldPos)
    {
        WorldToVertexMask(worldPos, out int x, out int y);
        if (x < 0 || y < 0 || x >= m_width || y >= m_width)
        {
            return false;
        }
        Initialize();
        return m_cultivated[y * m_width + x] || GetPaintMask(x, y).g > 0.5f;
    }

    /// <summary>
    /// This stub always gives Default, whatever the normal, point and lava value.
    /// </summary>
    public FootStep.GroundMaterial GetGroundMaterial(Vector3 groundNormal, Vector3 point, float lava = 0.6f)
    {
        return FootStep.GroundMaterial.Default;
    }

    public TerrainComp GetAndCreateTerrainCompiler()
    {
        if (m_terrainCompiler != null)
        {
            return m_terrainCompiler;
        }
        TerrainComp found = TerrainComp.FindTerrainCompiler(transform.position);
        if (found != null)
        {
            m_terrainCompiler = found;
            return found;
        }
        GameObject go = new GameObject("_TerrainCompiler");
        go.transform.position = transform.position;
        m_terrainCompiler = go.AddComponent<TerrainComp>();
        m_terrainCompiler.m_hmap = this;
        return m_terrainCompiler;
    }

    public void Poke(bool delayed)
    {
        m_doLateUpdate = delayed ? 1 : 0;
        if (!delayed)
        {
            Regenerate();
        }
    }

    public void Poke(bool delayed, bool rebuildCollision)
    {
        Poke(delayed);
    }

    public void Poke(int delayFrames, bool rebuildCollision)
    {
        Poke(delayFrames > 0);
    }

    public void Regenerate()
    {
        m_doLateUpdate = 0;
        RebuildRenderMesh();
    }

    /// <summary>
    /// The body is empty, so no mesh is built. Regenerate and LateUpdate here only clear
    /// m_doLateUpdate, while the real class rebuilds the ground mesh.
    /// </summary>
    public void RebuildRenderMesh()
    {
    }

    public void LateUpdate()
    {
        if (m_doLateUpdate > 0)
        {
            Regenerate();
        }
    }
}
