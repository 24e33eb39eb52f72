/*
 * Empty marker: AudulfrLook.Hide leaves every renderer beneath it drawn.
 */
using UnityEngine;
namespace CysaRa.Content
{
    internal sealed class AudulfrSpark : MonoBehaviour
    {
        public AudulfrSpark() { }
    }
}
