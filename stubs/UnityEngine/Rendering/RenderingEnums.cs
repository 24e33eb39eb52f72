// The engine's plain stand-in: the enums of UnityEngine.Rendering.
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On,
        TwoSided,
        ShadowsOnly
    }

    /// <summary>
    /// Only the first four texture coordinate channels are here, while Unity also has TexCoord4 to
    /// TexCoord7, BlendWeight and BlendIndices.
    /// </summary>
    public enum VertexAttribute
    {
        Position,
        Normal,
        Tangent,
        Color,
        TexCoord0,
        TexCoord1,
        TexCoord2,
        TexCoord3
    }

    public enum VertexAttributeFormat
    {
        Float32,
        Float16,
        UNorm8,
        SNorm8,
        UNorm16,
        SNorm16,
        UInt8,
        SInt8,
        UInt16,
        SInt16,
        UInt32,
        SInt32
    }

    public enum IndexFormat
    {
        UInt16,
        UInt32
    }

    /// <summary>
    /// Only two of Unity's many graphics device types are here.
    /// </summary>
    public enum GraphicsDeviceType
    {
        Null = 4,
        Vulkan = 21
    }

    public enum ShaderPropertyType
    {
        Color,
        Vector,
        Float,
        Range,
        Texture,
        Int
    }

    public enum AmbientMode
    {
        Skybox = 0,
        Trilight = 1,
        Flat = 3,
        Custom = 4
    }

    public enum CullMode
    {
        Off,
        Front,
        Back
    }

    public enum CompareFunction
    {
        Disabled,
        Never,
        Less,
        Equal,
        LessEqual,
        Greater,
        NotEqual,
        GreaterEqual,
        Always
    }

    public enum BlendMode
    {
        Zero,
        One,
        DstColor,
        SrcColor,
        OneMinusDstColor,
        SrcAlpha,
        OneMinusSrcColor,
        DstAlpha,
        OneMinusDstAlpha,
        SrcAlphaSaturate,
        OneMinusSrcAlpha
    }

    public enum RenderQueue
    {
        Background = 1000,
        Geometry = 2000,
        AlphaTest = 2450,
        GeometryLast = 2500,
        Transparent = 3000,
        Overlay = 4000
    }

    public enum LightProbeUsage
    {
        Off,
        BlendProbes,
        UseProxyVolume,
        CustomProvided
    }

    public enum ReflectionProbeUsage
    {
        Off,
        BlendProbes,
        BlendProbesAndSkybox,
        Simple
    }
}
