// The game's plain stand-in: the DungeonGen namespace the game ships (src imports it and uses none of its types).
namespace DungeonGen
{
}
