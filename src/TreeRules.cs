// The plug-in's own TreeRules, written from its users: the server's rules for earning tree points.
namespace CysaRa.Content
{
    /// <summary>
    /// How upgrade tree points are earned, as GreatTree reads them from the settings and
    /// TreeModel.Tally counts them: per boss, per CysaRa boss, per so many deeds and floors,
    /// how many free points a character may hold, how fast levels come, and the point ceilings.
    /// </summary>
    internal sealed class TreeRules
    {
        internal int PerBoss;
        internal int PerMidgardBoss;
        internal int DeedsPerPoint;
        internal int FloorsPerPoint;
        internal int FreeCap;
        internal float LevelSpeed = 1f;
        // Empty or null means the tree's own ceilings.
        internal int[] PointCeilings;
    }
}
