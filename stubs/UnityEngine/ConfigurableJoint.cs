// The engine's plain stand-in: a configurable joint; it holds its settings.
namespace UnityEngine
{
    /// <summary>
    /// Only the joint's settings are kept; nothing constrains any body here, unlike Unity, whose
    /// physics engine enforces them.
    /// </summary>
    public class ConfigurableJoint : Joint
    {
        public Vector3 secondaryAxis { get; set; } = Vector3.up;

        public ConfigurableJointMotion xMotion { get; set; } = ConfigurableJointMotion.Free;

        public ConfigurableJointMotion yMotion { get; set; } = ConfigurableJointMotion.Free;

        public ConfigurableJointMotion zMotion { get; set; } = ConfigurableJointMotion.Free;

        public ConfigurableJointMotion angularXMotion { get; set; } = ConfigurableJointMotion.Free;

        public ConfigurableJointMotion angularYMotion { get; set; } = ConfigurableJointMotion.Free;

        public ConfigurableJointMotion angularZMotion { get; set; } = ConfigurableJointMotion.Free;

        public SoftJointLimit linearLimit { get; set; }

        public SoftJointLimitSpring linearLimitSpring { get; set; }
    }
}
