// The game's plain stand-in: HeightmapBuilder, the background builder of ground meshes; with no generation every
// terrain is ready at once.
using UnityEngine;

public partial class HeightmapBuilder
{
    private static HeightmapBuilder s_instance;

    public static HeightmapBuilder instance => s_instance ?? (s_instance = new HeightmapBuilder());

    public bool IsTerrainReady(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen)
    {
        return true;
    }
}
