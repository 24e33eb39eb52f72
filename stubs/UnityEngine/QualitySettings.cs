// The engine's plain stand-in: the quality settings; they hold their values.
namespace UnityEngine
{
    public static class QualitySettings
    {
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;

        public static ShadowResolution shadowResolution { get; set; } = ShadowResolution.Medium;

        public static ShadowProjection shadowProjection { get; set; } = ShadowProjection.StableFit;

        public static float shadowDistance { get; set; } = 150f;

        public static int shadowCascades { get; set; } = 4;

        public static float lodBias { get; set; } = 1f;

        public static int maximumLODLevel { get; set; }

        public static int particleRaycastBudget { get; set; } = 256;

        public static int pixelLightCount { get; set; } = 4;

        public static bool softParticles { get; set; } = true;

        public static int globalTextureMipmapLimit { get; set; }

        public static bool streamingMipmapsActive { get; set; }

        public static int vSyncCount { get; set; } = 1;

        public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.Enable;

        /// <summary>
        /// Always Linear in this stub; Unity reports the project's colour space.
        /// </summary>
        public static ColorSpace activeColorSpace => ColorSpace.Linear;

        private static int _qualityLevel;

        /// <summary>
        /// Only stores the index; Unity also applies that level's settings to the properties above.
        /// </summary>
        public static void SetQualityLevel(int index)
        {
            _qualityLevel = index;
        }
    }

    public enum ShadowQuality
    {
        Disable,
        HardOnly,
        All
    }

    public enum ShadowResolution
    {
        Low,
        Medium,
        High,
        VeryHigh
    }

    public enum ShadowProjection
    {
        CloseFit,
        StableFit
    }

    public enum AnisotropicFiltering
    {
        Disable,
        Enable,
        ForceEnable
    }

    public enum ColorSpace
    {
        Uninitialized = -1,
        Gamma = 0,
        Linear = 1
    }
}
