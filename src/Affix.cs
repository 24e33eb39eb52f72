// The plug-in's own enum Affix, written from its users.

namespace CysaRa.Content
{
    /// <summary>
    /// A trait a rare creature can carry, numbered 0 (none) to 20 in the order TraitPool's tables
    /// and the tier steps list them.
    /// </summary>
    internal enum Affix
    {
        None,
        Shielded,
        Enraged,
        Reflective,
        Hardy,
        Swift,
        Regenerating,
        Burning,
        Venomous,
        Vampiric,
        Thorned,
        Frostbound,
        Ironhide,
        Draining,
        Warder,
        Berserk,
        Plaguebearer,
        Summoner,
        Splitting,
        Blinking,
        Mirrored
    }
}
