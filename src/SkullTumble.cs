using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Turns a skull over as it hangs in the air. Whatever it is parented to carries it; this only
/// adds the tumble, as a spin about its own local axes.
/// </summary>
internal sealed class SkullTumble : MonoBehaviour
{
    /// <summary>
    /// Degrees per second about the skull's own axes, so at 420 on x it turns over a little more
    /// than once a second.
    /// </summary>
    internal Vector3 Spin = new Vector3(420, 90, 30);
    void Update() { transform.Rotate(Spin * Time.deltaTime, Space.Self); }
}
