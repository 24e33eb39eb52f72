// The game's plain stand-in: CensorShittyWords, the platform's word filter. No word list ships here, so nothing is
// censored: Filter answers false and hands the text back unchanged.
public static class CensorShittyWords
{
    public static bool Filter(string input, out string output)
    {
        output = input;
        return false;
    }
}
