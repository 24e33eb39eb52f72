// The game's plain stand-in: the DungeonGen namespace the game ships (src imports it and uses none of its types).
namespace DungeonGen
{
    // A namespace without a type is not written into the assembly, so "using DungeonGen;" would not find it.
    internal static class NamespaceMarker
    {
    }
}
