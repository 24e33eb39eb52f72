// The plug-in's own enum Role, written from its users.

namespace CysaRa.Content
{
    /// <summary>
    /// What a companion is summoned for. Guard is the warrior's horn name for the same role.
    /// </summary>
    internal enum Role
    {
        Warrior = 0,
        Gatherer = 1,
        Builder = 2,
        Gardener = 3,
        Healer = 4,
        Guard = Warrior
    }
}
