// The game's plain stand-in: Version (the game build this stand-in answers as, and the item save formats).
// The game's global Version hides System.Version in src files that say `Version` for System.Version
// (JoinHelp.cs, PilotSpellcraft.cs), so it also carries the System.Version members those files use.
public partial class Version : System.IComparable<Version>
{
    public static GameVersion CurrentVersion = new GameVersion(1, 0, 32);

    private readonly System.Version m_value;

    public Version(string version)
    {
        m_value = new System.Version(version);
    }

    public Version(int major, int minor)
    {
        m_value = new System.Version(major, minor);
    }

    public Version(int major, int minor, int build)
    {
        m_value = new System.Version(major, minor, build);
    }

    public int Major => m_value.Major;

    public int Minor => m_value.Minor;

    public int Build => m_value.Build;

    public static string GetVersionString(bool includeMercurialHash = false)
    {
        return CurrentVersion.ToString();
    }

    public int CompareTo(Version other)
    {
        return other == null ? 1 : m_value.CompareTo(other.m_value);
    }

    public override string ToString()
    {
        return m_value.ToString();
    }

    public static implicit operator System.Version(Version version)
    {
        return version?.m_value;
    }

    public static bool operator <(Version a, Version b) => a.CompareTo(b) < 0;

    public static bool operator >(Version a, Version b) => a.CompareTo(b) > 0;

    public static bool operator <=(Version a, Version b) => a.CompareTo(b) <= 0;

    public static bool operator >=(Version a, Version b) => a.CompareTo(b) >= 0;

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
