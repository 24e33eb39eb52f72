using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// How a shaped legendary that is held in the left hand like a magic item
    /// is carried instead: as a two handed weapon in the game's staff pose,
    /// upright at the side in the right hand, with its own cast animation
    /// left as it was.
    /// </summary>
    internal static class LegendStaffHold
    {
        internal const ItemDrop.ItemData.ItemType Kind =
            ItemDrop.ItemData.ItemType.TwoHandedWeapon;

        // the game's staff pose
        internal const ItemDrop.ItemData.AnimationState Pose =
            ItemDrop.ItemData.AnimationState.Staves;

        /// <summary>
        /// Only a shaped legendary in slot 0 that is listed in Upright and still built as a
        /// left-hand magic item; once stood it no longer matches, so standing twice changes
        /// nothing.
        /// </summary>
        internal static bool Wants(Legend legend, ItemDrop.ItemData.SharedData shared) =>
            legend != null && shared != null && legend.Shaped && legend.Slot == 0
                && Upright.Contains(legend.Prefab ?? "")
                && shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                // only one still held the way it was built
                && shared.m_animationState ==
                    ItemDrop.ItemData.AnimationState.MagicItem;

        /// <summary>
        /// Whether a legendary has been stood upright by <see cref="Stand"/>.
        /// </summary>
        internal static bool Stands(Legend legend, ItemDrop.ItemData.SharedData shared) =>
            legend != null && shared != null && legend.Shaped
                && Upright.Contains(legend.Prefab ?? "")
                && shared.m_itemType == Kind && shared.m_animationState == Pose;

        /// <summary>
        /// Stands a legendary that wants it upright, and returns what that adds
        /// to its description, empty where nothing changed.
        /// </summary>
        internal static string Stand(ItemDrop.ItemData.SharedData shared, Legend legend)
        {
            if (!Wants(legend, shared))
            {
                return "";
            }
            // Read before the type changes so the description names the cast that is kept.
            string cast = shared.m_attack != null ? shared.m_attack.m_attackAnimation : "";
            shared.m_itemType = Kind;
            shared.m_animationState = Pose;
            return ", stood upright in the right hand at the side the way "
                + "the game's staves are held"
                + (string.IsNullOrEmpty(cast) ? "" : ", still casting with " + cast);
        }

        // The legendaries that are stood upright.
        internal static readonly System.Collections.Generic.HashSet<string> Upright =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
            {
                "MP_Legend_Draugadrottinn",
            };
    }
}
