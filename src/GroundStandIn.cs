// The plug-in's own GroundStandIn, written from its users: marks the crest copy a piece shows on the ground.
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Marks the copy of a crest that AllarixUlfhednar.GroundStand puts under a dropped or standing
    /// piece whose base model is hidden, so it is found and reused rather than stacked, and its
    /// renderers are told apart from the base model's.
    /// </summary>
    public sealed class GroundStandIn : MonoBehaviour
    {
    }
}
