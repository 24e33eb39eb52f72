// The plug-in's own SparkleguardSetPower, written from its users: the base of Melbelio's Sparkleguard set powers.
namespace CysaRa.Content
{
    /// <summary>
    /// What every Sparkleguard set power shares, as the other sets' powers do (SkollHatiSetPower):
    /// the set its pieces count toward, how many worn pieces wake it, and the share of its damage
    /// that lands on players.
    /// </summary>
    internal abstract class SparkleguardSetPower
    {
        /// <summary>Pieces only count together when their Set strings match exactly, ordinal.</summary>
        internal string Set = "sparkleguard";
        internal int Pieces = 2;
        internal float Pvp = 0.5f;
    }
}
