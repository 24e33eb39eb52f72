// The game's plain stand-in: LiquidType, what a liquid volume holds.
public enum LiquidType
{
    Water,
    Tar,
    All = 10
}
