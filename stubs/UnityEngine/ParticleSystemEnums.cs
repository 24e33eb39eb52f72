// The engine's plain stand-in: the enums of particle systems.
namespace UnityEngine
{
    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear,
        StopEmitting
    }

    public enum ParticleSystemRenderMode
    {
        Billboard,
        Stretch,
        HorizontalBillboard,
        VerticalBillboard,
        Mesh,
        None
    }

    public enum ParticleSystemSimulationSpace
    {
        Local,
        World,
        Custom
    }

    /// <summary>
    /// Numbered 0 to 6 in this stub, whereas Unity leaves gaps (Hemisphere is 2 there), so stored
    /// or cast numbers map to other shapes.
    /// </summary>
    public enum ParticleSystemShapeType
    {
        Sphere,
        Hemisphere,
        Cone,
        Box,
        Mesh,
        Circle,
        Edge
    }

    public enum ParticleSystemScalingMode
    {
        Hierarchy,
        Local,
        Shape
    }

    public enum ParticleSystemCurveMode
    {
        Constant,
        Curve,
        TwoCurves,
        TwoConstants
    }

    public enum ParticleSystemGradientMode
    {
        Color,
        Gradient,
        TwoColors,
        TwoGradients,
        RandomColor
    }

    public enum ParticleSystemAnimationMode
    {
        Grid,
        Sprites
    }

    public enum ParticleSystemAnimationType
    {
        WholeSheet,
        SingleRow
    }

    public enum ParticleSystemCustomData
    {
        Custom1,
        Custom2
    }

    public enum ParticleSystemCustomDataMode
    {
        Disabled,
        Vector,
        Color
    }

    public enum ParticleSystemCullingMode
    {
        Automatic,
        PauseAndCatchup,
        Pause,
        AlwaysSimulate
    }
}
