// The game's plain stand-in: ZLog, the game's log, written to the engine's Debug log.
using System.Runtime.CompilerServices;
using UnityEngine;

public static class ZLog
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Log(object o)
    {
        Debug.Log(o);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LogWarning(object o)
    {
        Debug.LogWarning(o);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LogError(object o)
    {
        Debug.LogError(o);
    }
}
