using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Drives a held body towards a target every physics step while the grip lasts, on the owner's machine only.
/// </summary>
internal sealed class UltrahandGrip : MonoBehaviour
{
    /// <summary>Where the body should be, in the world.</summary>
    internal Vector3 Target;

    /// <summary>A facing to turn the whole body towards, or identity for nothing.</summary>
    internal Quaternion Turn = Quaternion.identity;

    /// <summary>When the grip stops, in <c>Time.time</c> terms.</summary>
    internal float Until;

    private Rigidbody _body;
    private ZNetView _view;

    /// <summary>
    /// Until starts at 0, so a grip is inactive until it is given a time in the future.
    /// </summary>
    internal bool Active => Time.time < Until;

    private void Awake()
    {
        _view = GetComponent<ZNetView>();
        _body = GetComponent<Rigidbody>();
    }

    private void FixedUpdate()
    {
        // Kinematic bodies are skipped, because driving them through physics would have no effect.
        if (_body == null || _view == null || !_view.IsValid() || !Active || !Ultrahand.On || !_view.IsOwner() || _body.isKinematic)
        {
            return;
        }

        Ultrahand.Drive(_body, Target, Turn);
    }
}
