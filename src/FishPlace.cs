// The plug-in's own FishPlace, written from its users: where and when a line is cast.
namespace CysaRa.Content
{
    /// <summary>
    /// Where a cast lands and what is true there now: the biome, sea and depth, a fishing spot or
    /// shoal, the bait, the angler's skill, the season, the time of day and the weather.
    /// </summary>
    internal sealed class FishPlace
    {
        internal Heightmap.Biome Biome;
        internal bool Sea;
        internal bool Deep;
        internal bool Coast;
        internal bool Spot;
        internal bool Shoal;
        internal bool Lure;
        // A live creature on the hook as bait.
        internal bool Live;
        internal bool Spear;
        // The fishing skill, from 0 to 1.
        internal float Skill;
        internal FishSeason Season;
        internal FishWhen When;
        internal FishSky Sky;
    }
}
