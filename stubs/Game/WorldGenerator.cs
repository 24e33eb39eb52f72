// The game's plain stand-in: WorldGenerator, which answers a world's ground height and biome. No world generation:
// the ground is at the held base height and the biome is the held one, unless a Heightmap covers the point.
using UnityEngine;

public partial class WorldGenerator
{
    public static WorldGenerator m_instance;
    public static float waterLevel = 30f;

    public World m_world;
    public int m_seed;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public float m_baseHeight;

    public static WorldGenerator instance => m_instance;

    public WorldGenerator(World world)
    {
        m_world = world;
        m_seed = world != null ? world.m_seed : 0;
    }

    public static void Initialize(World world)
    {
        m_instance = new WorldGenerator(world);
    }

    public int GetSeed()
    {
        return m_seed;
    }

    public Heightmap.Biome GetBiome(Vector3 point)
    {
        return GetBiome(point.x, point.z);
    }

    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        Heightmap heightmap = Heightmap.FindHeightmap(new Vector3(wx, 0f, wy));
        return heightmap != null ? heightmap.m_biome : m_biome;
    }

    public Heightmap.BiomeArea GetBiomeArea(Vector3 point)
    {
        return Heightmap.BiomeArea.Median;
    }

    public float GetHeight(float wx, float wy)
    {
        Heightmap heightmap = Heightmap.FindHeightmap(new Vector3(wx, 0f, wy));
        if (heightmap != null && heightmap.GetWorldHeight(new Vector3(wx, 0f, wy), out float height))
        {
            return height;
        }
        return m_baseHeight;
    }

    public float GetHeight(float wx, float wy, out Color mask)
    {
        mask = Color.black;
        return GetHeight(wx, wy);
    }

    /// <summary>
    /// Always zero delta and zero slope here; the game's generator samples ground heights around
    /// the center.
    /// </summary>
    public void GetTerrainDelta(Vector3 center, float radius, out float delta, out Vector3 slopeDirection)
    {
        delta = 0f;
        slopeDirection = Vector3.zero;
    }

    /// <summary>
    /// A fixed 1 in this stub, so InForest is always true; the game derives the factor from noise
    /// at the position.
    /// </summary>
    public static float GetForestFactor(Vector3 pos)
    {
        return 1f;
    }

    public static bool InForest(Vector3 pos)
    {
        return GetForestFactor(pos) < 1.15f;
    }

    public static bool IsAshlands(float x, float y)
    {
        return m_instance != null && m_instance.GetBiome(x, y) == Heightmap.Biome.AshLands;
    }
}
