/*
 * Gives a bare post its hover text and use by handing its rig to the shared ShipKit routines, with
 * a fixed title and a hover offset of zero.
 */
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The bare post's own hover and use.
    /// </summary>
    internal sealed class ShipKitPost : MonoBehaviour, Hoverable, Interactable
    {
        internal ShipKitRig Rig;

        public string GetHoverText()
        {
            return ShipKit.HoverText(Rig);
        }

        public string GetHoverName()
        {
            return Loc.T("shipkit_title");
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            return ShipKit.Interact(Rig, user, hold, alt);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // Only an item whose drop prefab is named SurtlingCore is taken; any other item, or
            // one without a drop prefab, is refused with false. For a user who is not a Player,
            // the cast passes null on to ShipKit.Feed.
            if (item == null || item.m_dropPrefab == null || item.m_dropPrefab.name != "SurtlingCore")
            {
                return false;
            }

            return ShipKit.Feed(Rig, user as Player);
        }
    }
}
