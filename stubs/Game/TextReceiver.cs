// The game's plain stand-in: TextReceiver, an object whose text the player can edit (signs, portals, chests).
public partial interface TextReceiver
{
    string GetText();
    void SetText(string text);
}
