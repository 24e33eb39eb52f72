// The game's plain stand-in: SaveSystem, the session's save flags, the save number and its cached file lists.
using System;

[Flags]
public enum SaveSystemSessionFlags
{
    None = 0,
    FilesystemDisabled = 1
}

public enum SaveDataType
{
    World
}

public static class SaveSystem
{
    public static SaveSystemSessionFlags s_sessionFlags;
    public static uint s_saveNumber;

    public static bool HasSessionFlag(SaveSystemSessionFlags flag)
    {
        return (s_sessionFlags & flag) == flag && flag != SaveSystemSessionFlags.None;
    }

    public static void SetSaveNumber(uint number)
    {
        s_saveNumber = number;
    }

    // No file list is cached here, so there is nothing to forget.
    public static void InvalidateCache(SaveDataType dataType)
    {
    }
}
