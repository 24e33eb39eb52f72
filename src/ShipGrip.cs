using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// While a tentacle holds a ship, this pushes it down on the side facing the point the grip came from, so it rolls that way. A ship held as a trap also has its drift damped, is pulled back to where it was taken and is pressed down further.
/// </summary>
internal sealed class ShipGrip : MonoBehaviour
{
    private float _until;
    private Vector3 _from;
    private Vector3 _anchor;
    private bool _trap;
    private Rigidbody _body;
    private ZNetView _view;
    private float _creak;

    /// <summary>
    /// Every call restarts the hold from now and takes a fresh anchor where the ship is now, so a
    /// second grip replaces the first rather than adding to it.
    /// </summary>
    internal void Hold(float seconds, Vector3 from, bool trap = false)
    {
        _until = Time.time + seconds;
        _from = from;
        _trap = trap;
        _anchor = transform.position;
        _body = GetComponent<Rigidbody>();
        _view = GetComponent<ZNetView>();
    }

    internal bool Holding => Time.time < _until;

    internal void Let()
    {
        _until = 0;
        _trap = false;
    }

    private void Update()
    {
        if (Time.time >= _until)
        {
            return;
        }

        // A ship in its grip creaks as if it were coming apart, so that a player on deck knows the Kraken has them.
        if (Time.time >= _creak)
        {
            _creak = Time.time + 1.8f;
            LivingWater.Sound("sfx_tree_fall", transform.position, 0.35f);
            // And the camera shakes with it.
            if (GameCamera.instance != null)
            {
                GameCamera.instance.AddShake(transform.position, 25f, 0.2f, false);
            }
        }
    }

    private void FixedUpdate()
    {
        // Only on the instance that owns the ship, because that is where its body is being driven, and it uses a force rather than moving it so that the ship still behaves like a ship with everything aboard it.
        if (Time.time >= _until || _body == null || _view == null || !_view.IsValid() || !_view.IsOwner())
        {
            return;
        }
        // The push lands on whichever side of the beam faces the point the grip came from, so the ship rolls that way.
        Vector3 side = transform.right * (Vector3.Dot(transform.right, _from - transform.position) > 0f ? 1f : -1f);
        Vector3 beam = transform.position + side * 2f;
        // Scaled by mass so every hull rolls alike; a trapped ship gets 2.5 here plus the 0.8
        // pressed down below, 3.3 in all, against 3.5 for a plain hold.
        _body.AddForceAtPosition(Vector3.down * (_body.mass * (_trap ? 2.5f : 3.5f)), beam, ForceMode.Force);

        if (!_trap)
        {
            return;
        }
        // A trapped ship loses most of its sideways drift each step.
        Vector3 v = _body.linearVelocity;
        // At 0.86 per physics step, about 5% of the sideways speed is left after 20 steps, while
        // vertical speed is kept so it still bobs.
        _body.linearVelocity = new Vector3(v.x * 0.86f, v.y, v.z * 0.86f);
        // And it is pulled back to where it was taken and pressed down, so it cannot be dragged off.
        Vector3 pull = _anchor - transform.position;
        pull.y = 0f;
        // Acceleration mode ignores mass, so the pull back grows with distance alone: 5 m off
        // gives 10 m/s² toward the anchor.
        _body.AddForce(pull * 2f, ForceMode.Acceleration);
        _body.AddForce(Vector3.down * (_body.mass * 0.8f), ForceMode.Force);
    }
}
