// The engine's plain stand-in: a force field for particles.
namespace UnityEngine
{
    public class ParticleSystemForceField : Behaviour
    {
    }
}
