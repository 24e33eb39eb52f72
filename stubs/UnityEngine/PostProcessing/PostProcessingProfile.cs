// The engine's plain stand-in: a post-processing profile and the models it holds (bloom, colour grading, vignette, eye adaptation).
using System;
using UnityEngine;

namespace UnityEngine.PostProcessing
{
    public class PostProcessingProfile : ScriptableObject
    {
        public BloomModel bloom = new BloomModel();
        public ColorGradingModel colorGrading = new ColorGradingModel();
        public VignetteModel vignette = new VignetteModel();
        public EyeAdaptationModel eyeAdaptation = new EyeAdaptationModel();
    }

    [Serializable]
    public abstract class PostProcessingModel
    {
        public bool enabled { get; set; }
    }

    [Serializable]
    public class BloomModel : PostProcessingModel
    {
        /// <summary>
        /// Carries only intensity, threshold and soft knee here; the post-processing stack's bloom
        /// settings also hold radius and anti-flicker.
        /// </summary>
        [Serializable]
        public struct BloomSettings
        {
            public float intensity;
            public float threshold;
            public float softKnee;
        }

        [Serializable]
        public struct Settings
        {
            public BloomSettings bloom;
        }

        public Settings settings { get; set; } = new Settings { bloom = new BloomSettings { intensity = 0.5f, threshold = 1.1f, softKnee = 0.5f } };
    }

    [Serializable]
    public class ColorGradingModel : PostProcessingModel
    {
        public enum Tonemapper
        {
            None,
            ACES,
            Neutral
        }

        [Serializable]
        public struct TonemappingSettings
        {
            public Tonemapper tonemapper;
        }

        [Serializable]
        public struct BasicSettings
        {
            public float postExposure;
            public float temperature;
            public float saturation;
            public float contrast;
        }

        [Serializable]
        public struct Settings
        {
            public TonemappingSettings tonemapping;
            public BasicSettings basic;
        }

        public Settings settings { get; set; } = new Settings
        {
            tonemapping = new TonemappingSettings { tonemapper = Tonemapper.Neutral },
            basic = new BasicSettings { postExposure = 0f, temperature = 0f, saturation = 1f, contrast = 1f }
        };
    }

    [Serializable]
    public class VignetteModel : PostProcessingModel
    {
        [Serializable]
        public struct Settings
        {
            public Color color;
            public float intensity;
            public float smoothness;
        }

        public Settings settings { get; set; } = new Settings { color = Color.black, intensity = 0.45f, smoothness = 0.2f };
    }

    /// <summary>
    /// Holds only the enabled flag in this stub, unlike the stack's model, which carries adaptation
    /// settings.
    /// </summary>
    [Serializable]
    public class EyeAdaptationModel : PostProcessingModel
    {
    }
}
