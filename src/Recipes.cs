// The recipe settings: "Stone and antler pickaxes" switches on the stone pickaxe and its limits (StonePickaxeLimit).
namespace CysaRa.Content
{
    /// <summary>
    /// Settings that change what can be crafted. Each is a synced server setting; one that is not
    /// bound yet reads as off.
    /// </summary>
    internal static class Recipes
    {
        internal static Synced<bool> StoneAndAntlerPickaxes;
    }
}
