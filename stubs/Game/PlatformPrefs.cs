// The game's plain stand-in: PlatformPrefs, the platform's saved preferences (here the engine's PlayerPrefs).
using UnityEngine;

public static class PlatformPrefs
{
    public static string GetString(string key, string defaultValue = "")
    {
        return PlayerPrefs.GetString(key, defaultValue);
    }

    public static void SetString(string key, string value)
    {
        PlayerPrefs.SetString(key, value);
    }
}
