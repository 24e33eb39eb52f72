using UnityEngine;

namespace CysaRa.Content;

// Forwards hover text and interaction from this object to the owning sea marker.
// Without an owner it shows nothing and refuses interaction.
internal sealed class SeaMarkerProxy : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// Left unset, every hover and interaction call falls through to the empty or refusing branch.
    /// </summary>
    internal SeaMarker Owner;

    public string GetHoverText()
    {
        return Owner != null ? Owner.GetHoverText() : "";
    }

    public string GetHoverName()
    {
        return Owner != null ? Owner.GetHoverName() : "";
    }

    public float GetHoverOffset()
    {
        return 0f;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        return Owner != null && Owner.Interact(user, hold, alt);
    }

    /// <summary>
    /// Items cannot be used on the marker through this proxy.
    /// </summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }
}
