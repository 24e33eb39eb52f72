using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// In winter, while the player is alive and not swimming, flat walkable ice is
/// laid over shallow inland water around the player. A cell freezes when its
/// water is nowhere deeper than <see cref="MostDepth"/>, some of it lies under
/// water, it is not in the Ocean, Ashlands, Deep North or Mountains, and no
/// ocean lies within <see cref="SeaMargin"/> of its centre. Cells with a ship
/// in or near them are left open. Each cell's verdict is remembered for the
/// session; tiles are pooled and switched off rather than destroyed.
/// </summary>
[HarmonyLib.HarmonyPatch]
internal static class SeasonIce
{
    internal static Synced<bool> Enabled;

    /// <summary>The grid the ice is laid on, in meters.</summary>
    internal const float Cell = 16.0f;

    /// <summary>How many cells out from the player's cell the ice is laid.</summary>
    internal const int Reach = 5;

    /// <summary>Water deeper than this below the water level is never frozen.</summary>
    internal const float MostDepth = 10f;

    /// <summary>No ice is laid within this far of the ocean.</summary>
    internal const float SeaMargin = 40f;

    /// <summary>How far above the water level the ice surface sits.</summary>
    internal const float Top = 0.25f;

    /// <summary>How thick the ice collider is.</summary>
    internal const float Thick = 0.6f;

    /// <summary>How far beyond a cell a ship keeps that cell free of ice.</summary>
    private const float ShipRoom = 10f;

    private const float UvScale = 0.25f;

    /// <summary>
    /// Unknown is the dictionary's default, so a cell stored with it is judged again.
    /// </summary>
    private const byte Unknown = 0;
    private const byte Open = 1;
    private const byte Frozen = 2;

    /// <summary>Cells along one side of the area around the player.</summary>
    private const int Side = 2 * Reach + 1;

    internal const float IceGloss = 0.15f;
    internal const float IceMetal = 0.15f;
    internal const float IceBump = 1.3f;

    private static GameObject _root;
    private static Material _material;
    private static bool _looked;
    private static bool _toldLook;

    private static bool _shown;
    private static bool _held;
    private static float _recheckAt;

    /// <summary>Tiles in use for the current area; the rest of the pool is kept switched off.</summary>
    private static int _used;

    /// <summary>
    /// int.MinValue matches no real cell, so the next Tick always builds.
    /// </summary>
    private static int _cellX = int.MinValue;
    private static int _cellZ = int.MinValue;
    private static int _layer = -1;

    /// <summary>How many tiles are showing right now.</summary>
    internal static int ShownTiles => _shown ? _used : 0;

    /// <summary>Whether the season wants the lakes frozen.</summary>
    internal static bool Wanted => Seasons.Is(Enabled, Seasons.Season.Winter);

    /// <summary>The height of the ice surface: the water level plus <see cref="Top"/>.</summary>
    internal static float Surface
    {
        // 30 is used as the water level when no zone system exists.
        get { return (ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f) + Top; }
    }

    /// <summary>
    /// Two triangles over corners 0..3, wound so the face points up.
    /// </summary>
    private static readonly int[] Triangles = { 0, 3, 2, 0, 2, 1 };
    private static readonly Vector3[] Normals = { Vector3.up, Vector3.up, Vector3.up, Vector3.up };
    private static readonly Vector4[] Tangents = { new Vector4(1f, 0f, 0f, -1f), new Vector4(1f, 0f, 0f, -1f), new Vector4(1f, 0f, 0f, -1f), new Vector4(1f, 0f, 0f, -1f) };

    private sealed class Tile
    {
        public GameObject Root;
        public BoxCollider Box;
        public Mesh Mesh;
        public MeshRenderer Skin;
        public Bounds Area;
        public bool Shown;
        public readonly Vector3[] Corners = new Vector3[4];
        public readonly Vector2[] Uvs = new Vector2[4];
    }

    /// <summary>The remembered verdict for each cell judged so far.</summary>
    private static readonly Dictionary<long, byte> Known = new Dictionary<long, byte>();

    /// <summary>Which cells of the current area are frozen, row by row.</summary>
    private static readonly bool[] Grid = new bool[121];

    /// <summary>The pool of tiles.</summary>
    private static readonly List<Tile> Tiles = new List<Tile>();

    /// <summary>Positions of the ships the ice is kept clear of.</summary>
    private static readonly List<Vector3> Ships = new List<Vector3>();

    /// <summary>
    /// Lays or clears the ice around the player. The area is rebuilt when the
    /// player enters another cell, or every three seconds while a ship is
    /// holding a cell open.
    /// </summary>
    internal static void Tick(bool seasonsActive)
    {
        Player player = Player.m_localPlayer;

        bool wanted = seasonsActive && Wanted
            && player != null && !player.IsDead()
            && WorldGenerator.instance != null && ZoneSystem.instance != null && ZNetScene.instance != null;

        if (wanted && player.IsSwimming())
        {
            wanted = false;
        }

        if (!wanted)
        {
            if (_shown)
            {
                HideAll();
            }

            return;
        }

        Vector3 at = player.transform.position;
        int cx = Mathf.FloorToInt(at.x / Cell);
        int cz = Mathf.FloorToInt(at.z / Cell);

        // In the same cell the area is kept, unless a ship holds a cell open and three seconds
        // have passed, since the ship may have moved.
        if (_shown && cx == _cellX && cz == _cellZ)
        {
            if (!_held || Time.time < _recheckAt)
            {
                return;
            }
        }

        Build(cx, cz);
    }

    /// <summary>
    /// Builds the area around a cell: Reach cells in every direction, each
    /// frozen run along a row laid as one tile.
    /// </summary>
    internal static void Build(int cx, int cz)
    {
        Material look = Look();

        if (look == null)
        {
            if (_shown)
            {
                HideAll();
            }

            return;
        }

        _cellX = cx;
        _cellZ = cz;

        // The verdict cache is dropped whole past 8192 cells to bound memory; cells are simply
        // judged again.
        if (Known.Count > 8192)
        {
            Known.Clear();
        }

        GatherShips();
        _held = false;

        for (int row = 0; row < Side; row++)
        {
            for (int column = 0; column < Side; column++)
            {
                int x = cx + column - Reach;
                int z = cz + row - Reach;

                // Ships are checked on every build, not remembered, because they move.
                bool frozen = StateOf(x, z) == Frozen;

                if (frozen && ShipIn(x, z))
                {
                    frozen = false;
                    _held = true;
                }

                Grid[row * Side + column] = frozen;
            }
        }

        // Ship-held cells are looked at again after this many seconds.
        _recheckAt = Time.time + 3.0f;

        // Neighbouring frozen cells along a row share one tile.
        _used = 0;

        for (int row = 0; row < Side; row++)
        {
            int column = 0;

            while (column < Side)
            {
                if (!Grid[row * Side + column])
                {
                    column++;

                    continue;
                }

                int from = column;

                while (column < Side && Grid[row * Side + column])
                {
                    column++;
                }

                // The tile spans columns from..column-1; column already stands past the run.
                Place(_used++, cx + from - Reach, cx + column - 1 - Reach, cz + row - Reach, look);
            }
        }

        // Tiles beyond this area's count stay pooled but hidden.
        for (int i = _used; i < Tiles.Count; i++)
        {
            Show(Tiles[i], false);
        }

        _shown = true;
    }

    private static void HideAll()
    {
        foreach (Tile tile in Tiles)
        {
            Show(tile, false);
        }

        _shown = false;
        _used = 0;
        // Clearing the cell forces a full build when the ice is next wanted.
        _cellX = int.MinValue;
        _cellZ = int.MinValue;
    }

    private static void Show(Tile tile, bool on)
    {
        // Only touch the object when its state actually changes.
        if (tile.Root != null && tile.Shown != on)
        {
            tile.Root.SetActive(on);
        }

        // The flag is set even without a root, so it tracks the wanted state.
        tile.Shown = on;
    }

    private static long Key(int x, int z)
    {
        // x in the high 32 bits; z is cast to uint so a negative z does not sign-extend over x.
        return ((long)x << 32) ^ (uint)z;
    }

    /// <summary>
    /// One cell's verdict, judged once and remembered whatever the answer.
    /// </summary>
    private static byte StateOf(int x, int z)
    {
        long key = Key(x, z);

        if (Known.TryGetValue(key, out byte kept) && kept != Unknown)
        {
            return kept;
        }

        byte given = Judge(x, z) ? Frozen : Open;
        Known[key] = given;

        return given;
    }

    /// <summary>
    /// Whether a cell's water freezes: nine samples across the cell must all
    /// be no deeper than <see cref="MostDepth"/> below the water level and at
    /// least one must lie under water; the cell's biome must not be Ocean,
    /// Ashlands, Deep North or Mountain; and no ocean may lie within
    /// <see cref="SeaMargin"/> of the cell's centre in any of the four
    /// directions.
    /// </summary>
    internal static bool Judge(int x, int z)
    {
        WorldGenerator world = WorldGenerator.instance;

        if (world == null || ZoneSystem.instance == null)
        {
            return false;
        }

        float level = ZoneSystem.instance.m_waterLevel;
        float cornerX = x * Cell;
        float cornerZ = z * Cell;

        bool carriable = false;

        for (int i = 0; i < 3; i++)
        {
            for (int j = 0; j < 3; j++)
            {
                // Samples at 1, 8 and 15 m into the cell on each axis, keeping a meter from both
                // edges.
                float height = world.GetHeight(
                    cornerX + 1f + i * (Cell - 2f) * 0.5f,
                    cornerZ + 1f + j * (Cell - 2f) * 0.5f);

                if (height < level - MostDepth)
                {
                    return false;
                }

                // At least one sample must lie 0.3 below the water, so dry land is never iced.
                if (height < level - 0.3f)
                {
                    carriable = true;
                }
            }
        }

        if (!carriable)
        {
            return false;
        }

        float midX = cornerX + Cell * 0.5f;
        float midZ = cornerZ + Cell * 0.5f;

        Heightmap.Biome biome = world.GetBiome(
            midX, midZ, 0.02f, false);

        if (biome == Heightmap.Biome.Ocean || biome == Heightmap.Biome.AshLands
            || biome == Heightmap.Biome.DeepNorth || biome == Heightmap.Biome.Mountain
            || WorldGenerator.IsAshlands(midX, midZ))
        {
            return false;
        }

        // Four probes SeaMargin out along the axes; ocean between them, off the axes, is not seen.
        return world.GetBiome(midX + SeaMargin, midZ, 0.02f, false) != Heightmap.Biome.Ocean
            && world.GetBiome(midX - SeaMargin, midZ, 0.02f, false) != Heightmap.Biome.Ocean
            && world.GetBiome(midX, midZ + SeaMargin, 0.02f, false) != Heightmap.Biome.Ocean
            && world.GetBiome(midX, midZ - SeaMargin, 0.02f, false) != Heightmap.Biome.Ocean;
    }

    /// <summary>Whether the cell under a position freezes.</summary>
    internal static bool Freezes(Vector3 at)
    {
        return Judge(Mathf.FloorToInt(at.x / Cell), Mathf.FloorToInt(at.z / Cell));
    }

    /// <summary>
    /// Collects the positions of all ships, so the ice is not laid under or
    /// around them.
    /// </summary>
    private static void GatherShips()
    {
        Ships.Clear();

        List<IMonoUpdater> all = Ship.Instances;

        if (all == null)
        {
            return;
        }

        for (int i = 0; i < all.Count; i++)
        {
            // The instances are typed as updaters; only ships are taken, and destroyed ones are
            // skipped by Unity's null check.
            if (all[i] is Ship ship && ship != null)
            {
                Ships.Add(ship.transform.position);
            }
        }
    }

    private static bool ShipIn(int x, int z)
    {
        float left = x * Cell - ShipRoom;
        // The box grows by ShipRoom on each side: a 16 m cell is kept clear by ships within a 36 m
        // square.
        float right = (x + 1) * Cell + ShipRoom;
        float low = z * Cell - ShipRoom;
        float high = (z + 1) * Cell + ShipRoom;

        for (int i = 0; i < Ships.Count; i++)
        {
            Vector3 at = Ships[i];

            if (at.x >= left && at.x <= right && at.z >= low && at.z <= high)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The game's prefabs whose material the ice copies, tried in this order.
    /// </summary>
    private static readonly string[] Looks =
    {
        "ice_rock1", "IceBlocker", "ice1", "IcePond_rock", "IceSheet"
    };

    private static readonly Color IceColor = new Color(0.25f, 0.34f, 0.40f, 1.0f);
    private static readonly Color IceRim = new Color(0.12f, 0.15f, 0.18f, 1.0f);

    private static Material Look()
    {
        if (_material != null)
        {
            return _material;
        }

        // Only one search per session; after a failure, Build keeps hiding the ice.
        if (_looked || ZNetScene.instance == null)
        {
            return null;
        }

        _looked = true;

        foreach (string name in Looks)
        {
            GameObject piece = ZNetScene.instance.GetPrefab(name);

            if (piece == null)
            {
                continue;
            }

            MeshRenderer renderer = piece.GetComponentInChildren<MeshRenderer>(true);

            if (renderer == null || renderer.sharedMaterial == null)
            {
                continue;
            }

            // A copy, so tinting it leaves the game's own ice untouched.
            _material = new Material(renderer.sharedMaterial)
            {
                name = "MP_LakeIce"
            };

            Calm(_material);

            Plugin.Log.LogInfo(
                "Lakes freeze in winter: the ice wears the look of " + name
                + " (" + renderer.sharedMaterial.name + ").");

            return _material;
        }

        if (!_toldLook)
        {
            _toldLook = true;

            Plugin.Log.LogWarning(
                "Lakes freeze in winter found none of the game's own ice to dress the lakes in, "
                + "so no ice is laid this session.");
        }

        return null;
    }

    /// <summary>The material the ice wears - null until one has been built.</summary>
    internal static Material IceMaterial => _material;

    private static void Calm(Material material)
    {
        if (material.HasProperty("_Color"))
        {
            material.color = IceColor;
        }

        SetFloat(material, "_AddSnow", 0f);
        SetFloat(material, "_AddRain", 0f);
        SetFloat(material, "_Glossiness", 0.15f);
        SetFloat(material, "_Metallic", 0.15f);
        SetFloat(material, "_BumpScale", IceBump);
        SetFloat(material, "_MossAlpha", 0f);
        SetFloat(material, "_GlossyReflections", 0f);
        material.EnableKeyword("_GLOSSYREFLECTIONS_OFF");

        if (material.HasProperty("_FresnelColor"))
        {
            material.SetColor("_FresnelColor", IceRim);
        }

        if (material.HasProperty("_EmissionColor"))
        {
            material.SetColor("_EmissionColor", Color.black);
        }

        // With emission off and black, the ice does not glow at night.
        material.DisableKeyword("_EMISSION");
    }

    private static void SetFloat(Material material, string name, float value)
    {
        if (material.HasProperty(name))
        {
            material.SetFloat(name, value);
        }
    }

    /// <summary>
    /// The tile in the pool at an index, making tiles as needed. The pool is
    /// started afresh when its root object is gone.
    /// </summary>
    private static Tile TileAt(int index)
    {
        if (_root == null)
        {
            // Tiles under a destroyed root are gone too, so the pool starts empty.
            Tiles.Clear();
            _root = new GameObject("MP_LakeIce");
        }

        while (Tiles.Count <= index)
        {
            Tiles.Add(Make(Tiles.Count));
        }

        return Tiles[index];
    }

    private static Tile Make(int index)
    {
        if (_layer < 0)
        {
            // The solid static layer, so the tile is walked on as ground.
            _layer = LayerMask.NameToLayer("static_solid");

            if (_layer < 0)
            {
                // Falls back to the default layer when the named layer does not exist.
                _layer = 0;
            }
        }

        Tile tile = new Tile();

        tile.Root = new GameObject("MP_LakeIce_" + index);
        tile.Root.layer = _layer;
        tile.Root.transform.SetParent(_root.transform, false);

        tile.Box = tile.Root.AddComponent<BoxCollider>();

        // The mesh sits on a child lifted 0.3 above the collider's centre.
        GameObject skin = new GameObject("skin");
        skin.layer = _layer;
        skin.transform.SetParent(tile.Root.transform, false);
        // With the root 0.3 below the surface, the quad sits at the ice surface and the collider's
        // top at surface, as the half thickness is 0.3.
        skin.transform.localPosition = new Vector3(0f, 0.30f, 0f);

        tile.Mesh = new Mesh { name = "MP_LakeIce_" + index };
        tile.Mesh.MarkDynamic();
        tile.Mesh.vertices = tile.Corners;
        tile.Mesh.uv = tile.Uvs;
        tile.Mesh.normals = Normals;
        tile.Mesh.tangents = Tangents;
        tile.Mesh.triangles = Triangles;

        skin.AddComponent<MeshFilter>().sharedMesh = tile.Mesh;

        tile.Skin = skin.AddComponent<MeshRenderer>();
        tile.Skin.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        tile.Skin.receiveShadows = true;
        tile.Skin.sharedMaterial = _material;

        tile.Root.SetActive(false);
        tile.Shown = false;

        return tile;
    }

    /// <summary>
    /// Lays one tile over a run of cells in a row, flat at the ice surface:
    /// a box collider of <see cref="Thick"/> and a single quad whose UVs follow
    /// world position, so neighbouring tiles line up.
    /// </summary>
    private static void Place(int index, int fromX, int toX, int z, Material look)
    {
        Tile tile = TileAt(index);

        // 0.05 m overlap on each tile closes seams; a run of three cells is 48.05 m wide.
        float width = (toX - fromX + 1) * Cell + 0.05f;
        float depth = Cell + 0.05f;
        float centerX = (fromX * Cell + (toX + 1) * Cell) * 0.5f;
        float centerZ = (z + 0.5f) * Cell;
        // The collider centre, half of Thick below the surface, so its top is at Surface.
        float surface = Surface - 0.30f;

        tile.Root.transform.position = new Vector3(centerX, surface, centerZ);
        tile.Box.size = new Vector3(width, Thick, depth);
        tile.Box.center = Vector3.zero;

        // A quad lying flat, with 0.05 of overlap so neighbouring tiles meet.
        float halfWidth = width * 0.5f;
        float halfDepth = depth * 0.5f;
        tile.Corners[0] = new Vector3(-halfWidth, 0f, -halfDepth);
        tile.Corners[1] = new Vector3(halfWidth, 0f, -halfDepth);
        tile.Corners[2] = new Vector3(halfWidth, 0f, halfDepth);
        tile.Corners[3] = new Vector3(-halfWidth, 0f, halfDepth);

        // Texture coordinates from world position, a quarter unit per meter.
        float uOrigin = Mathf.Repeat(centerX, 256f);
        float vOrigin = Mathf.Repeat(centerZ, 256f);

        for (int i = 0; i < 4; i++)
        {
            tile.Uvs[i] = new Vector2(
                (uOrigin + tile.Corners[i].x) * UvScale,
                (vOrigin + tile.Corners[i].z) * UvScale);
        }

        tile.Mesh.vertices = tile.Corners;
        tile.Mesh.uv = tile.Uvs;
        tile.Mesh.RecalculateBounds();

        if (tile.Skin != null && tile.Skin.sharedMaterial != look)
        {
            tile.Skin.sharedMaterial = look;
        }

        // Area spans 0.4 above and below the surface, the band OnIce tests.
        tile.Area = new Bounds(new Vector3(centerX, Surface, centerZ), new Vector3(width, 0.8f, depth));

        Show(tile, true);
    }

    /// <summary>
    /// Whether a point lies within one of the shown tiles.
    /// </summary>
    internal static bool OnIce(Vector3 point)
    {
        if (!_shown)
        {
            return false;
        }

        // Only this area's tiles are searched; pooled ones past _used are hidden.
        for (int i = 0; i < _used && i < Tiles.Count; i++)
        {
            Tile tile = Tiles[i];

            if (tile.Shown && tile.Area.Contains(point))
            {
                return true;
            }
        }

        return false;
    }

    internal static void Reset()
    {
        Known.Clear();
        HideAll();
    }

    /// <summary>
    /// Nothing is built on the ice: a placement ray that lands on a tile is
    /// reported as finding no ground.
    /// </summary>
    [HarmonyLib.HarmonyPostfix]
    [HarmonyLib.HarmonyPatch(typeof(Player), "PieceRayTest")]
    private static void NoBuildingOnIce(ref bool __result, ref Vector3 point)
    {
        if (__result && _shown && OnIce(point))
        {
            __result = false;
        }
    }

    /// <summary>
    /// A new game forgets the remembered verdicts and the current area.
    /// </summary>
    [HarmonyLib.HarmonyPostfix]
    [HarmonyLib.HarmonyPatch(typeof(Game), "Start")]
    private static void NewWorld()
    {
        // Tiles are left to the new scene; a gone root makes TileAt build a fresh pool.
        Known.Clear();
        _shown = false;
        _used = 0;
        _cellX = int.MinValue;
        _cellZ = int.MinValue;
    }
}
