// The engine's plain stand-in: a physics material; it holds its friction and bounce.
namespace UnityEngine
{
    public class PhysicsMaterial : Object
    {
        public PhysicsMaterial()
        {
        }

        public PhysicsMaterial(string name)
        {
            this.name = name;
        }

        public float dynamicFriction { get; set; } = 0.6f;

        public float staticFriction { get; set; } = 0.6f;

        public PhysicsMaterialCombine frictionCombine { get; set; }
    }

    public enum PhysicsMaterialCombine
    {
        Average,
        Minimum,
        Multiply,
        Maximum
    }
}
