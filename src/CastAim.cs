// The plug-in's own enum CastAim, written from its users.
namespace CysaRa.Api
{
    /// <summary>
    /// Where a cast goes: at a chosen target, as a splash around the caster, or where the caster aims.
    /// </summary>
    public enum CastAim
    {
        Target,
        Splash,
        Aim
    }
}
