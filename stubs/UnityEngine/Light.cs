// The engine's plain stand-in: a light; it holds its values and lights nothing.
namespace UnityEngine
{
    /// <summary>
    /// Stores each setting as a plain property with a starting value, such as a point light of
    /// intensity 1 and range 10.
    /// </summary>
    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;

        public Color color { get; set; } = Color.white;

        public float intensity { get; set; } = 1f;

        public float range { get; set; } = 10f;

        public LightShadows shadows { get; set; }

        public LightRenderMode renderMode { get; set; }

        public int cullingMask { get; set; } = -1;

        public Texture cookie { get; set; }

        public float cookieSize { get; set; } = 10f;

        public float shadowBias { get; set; } = 0.05f;

        public float shadowNormalBias { get; set; } = 0.4f;

        public float shadowNearPlane { get; set; } = 0.2f;

        public LightShadowResolution shadowResolution { get; set; } = LightShadowResolution.FromQualitySettings;

        public int shadowCustomResolution { get; set; } = -1;
    }

    public enum LightType
    {
        Spot,
        Directional,
        Point,
        Area
    }

    public enum LightShadows
    {
        None,
        Hard,
        Soft
    }

    public enum LightShadowResolution
    {
        FromQualitySettings = -1,
        Low = 0,
        Medium = 1,
        High = 2,
        VeryHigh = 3
    }

    public enum LightRenderMode
    {
        Auto,
        ForcePixel,
        ForceVertex
    }
}
