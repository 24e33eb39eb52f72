// The game's plain stand-in: Interactable, an object the player can use or put an item into.
public partial interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}
