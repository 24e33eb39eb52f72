// The game's plain stand-in: DifficultyRequirement, which world difficulties something applies to.
public enum DifficultyRequirement
{
    Always,
    Easy,
    Normal,
    NormalOrHigher,
    Hard,
    HardOrHigher,
    VeryHard
}
