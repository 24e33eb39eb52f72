/*
 * Empty marker: ThognLife's tidying never hides renderers beneath one.
 */
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class ThognWard : MonoBehaviour
    {
    }
}
