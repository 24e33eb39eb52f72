// The engine's plain stand-in: GraphicsFormat, the pixel layout a texture reports.
namespace UnityEngine.Experimental.Rendering
{
    /// <summary>
    /// Only some of Unity's GraphicsFormat members are declared here.
    /// </summary>
    public enum GraphicsFormat
    {
        None = 0,
        R8_SRGB = 1,
        R8G8_SRGB = 2,
        R8G8B8_SRGB = 3,
        R8G8B8A8_SRGB = 4,
        R8_UNorm = 5,
        R8G8_UNorm = 6,
        R8G8B8_UNorm = 7,
        R8G8B8A8_UNorm = 8,
        R16_SFloat = 45,
        R16G16B16A16_SFloat = 48,
        R32_SFloat = 49,
        R32G32B32A32_SFloat = 52,
        B8G8R8A8_SRGB = 58,
        B8G8R8A8_UNorm = 59,
        RGBA_DXT1_SRGB = 96,
        RGBA_DXT1_UNorm = 97,
        RGBA_DXT5_SRGB = 100,
        RGBA_DXT5_UNorm = 101,
        RGBA_BC7_SRGB = 104,
        RGBA_BC7_UNorm = 105
    }
}
