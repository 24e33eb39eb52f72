// The engine's plain stand-in: the scene's render settings (fog, ambient light); they hold their values.
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// These settings start from the fixed values below and only hold what is set on them, unlike
    /// Unity, where they come from the loaded scene's lighting settings.
    /// </summary>
    public static class RenderSettings
    {
        public static bool fog { get; set; }

        public static Color fogColor { get; set; } = Color.gray;

        public static float fogDensity { get; set; } = 0.01f;

        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;

        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;

        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);

        public static Color ambientSkyColor { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);

        public static Color ambientEquatorColor { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);

        public static Color ambientGroundColor { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);

        public static float ambientIntensity { get; set; } = 1f;
    }

    public enum FogMode
    {
        Linear = 1,
        Exponential = 2,
        ExponentialSquared = 3
    }
}
