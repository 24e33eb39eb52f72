/*
 * An empty component with no fields or behaviour of its own.
 */
using UnityEngine;

namespace CysaRa.Content;

internal sealed class ThrymludrQuiet : MonoBehaviour
{
}
