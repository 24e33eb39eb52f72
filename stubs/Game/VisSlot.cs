// The game's plain stand-in: VisSlot, the places a character shows equipment (used by armor stands).
public enum VisSlot
{
    HandLeft,
    HandRight,
    BackLeft,
    BackRight,
    Chest,
    Legs,
    Helmet,
    Shoulder,
    Utility,
    Beard,
    Hair,
    Trinket
}
