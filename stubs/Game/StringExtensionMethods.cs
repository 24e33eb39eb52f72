// The game's plain stand-in: StringExtensionMethods (the game's deterministic string hash).
using System;

public static class StringExtensionMethods
{
    // 32-bit FNV-1a over the UTF-16 code units; the same string always gives the same value, on every run.
    public static int GetStableHashCode(this string text)
    {
        if (text == null)
        {
            return 0;
        }
        unchecked
        {
            uint hash = 2166136261;
            foreach (char character in text)
            {
                hash ^= (byte)character;
                hash *= 16777619;
                hash ^= (byte)(character >> 8);
                hash *= 16777619;
            }
            return (int)hash;
        }
    }
}
