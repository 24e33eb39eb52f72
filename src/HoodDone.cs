// The plug-in's own HoodDone, written from its users: marks a helm instance whose skin parts are already on the wearer.
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Rides a shown helm instance once AllarixUlfhednar.Hood has put its bone-seated skin parts on
    /// the wearer, so each instance is dressed only once.
    /// </summary>
    public sealed class HoodDone : MonoBehaviour
    {
    }
}
