/*
 * Declares an empty MonoBehaviour type with no fields or behaviour of its own.
 */
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class MagicGlovesVisual : MonoBehaviour
    {
    }
}
