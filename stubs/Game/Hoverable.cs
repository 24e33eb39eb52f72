// The game's plain stand-in: Hoverable, what an object shows when looked at.
public partial interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}
