// The plug-in's own UlfhednarSetPower, written from its users: the base of Allarix's Ulfhednar set powers.
namespace CysaRa.Content
{
    /// <summary>
    /// What every Ulfhednar set power shares, as the other sets' powers do (SkollHatiSetPower):
    /// the set its pieces count toward, how many worn pieces wake it, and the share of its damage
    /// that lands on players.
    /// </summary>
    internal abstract class UlfhednarSetPower
    {
        /// <summary>Pieces only count together when their Set strings match exactly, ordinal.</summary>
        internal string Set = "ulfhednar";
        internal int Pieces = 2;
        internal float Pvp = 0.5f;
    }
}
