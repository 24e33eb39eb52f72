// The game's plain stand-in: Version (the game build this stand-in answers as, and the item save formats).
public static partial class Version
{
    public static GameVersion CurrentVersion = new GameVersion(1, 0, 32);

    public static string GetVersionString(bool includeMercurialHash = false)
    {
        return CurrentVersion.ToString();
    }

    public enum Item
    {
        Current = 106
    }
}

// The game's plain stand-in: a major.minor.patch game version.
public partial struct GameVersion
{
    public int m_major;
    public int m_minor;
    public int m_patch;

    public GameVersion(int major, int minor, int patch)
    {
        m_major = major;
        m_minor = minor;
        m_patch = patch;
    }

    public override string ToString()
    {
        return m_major + "." + m_minor + "." + m_patch;
    }
}
