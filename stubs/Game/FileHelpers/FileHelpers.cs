// The game's plain stand-in: FileHelpers, where the game's save files live.
namespace FileHelpers
{
    public enum FileSource
    {
        Auto,
        Local,
        Cloud,
        Legacy,
        SDK
    }
}
