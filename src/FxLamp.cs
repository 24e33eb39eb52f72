namespace CysaRa.Content;

using UnityEngine;

/// <summary>
/// <para><b>Which lamps are lit at all, at one time.</b></para>
/// <para>
/// Holds one light to its calmed intensity and reach. Every calm lamp still
/// stands; what is decided is whether it is lit this frame, and coming and going
/// is eased rather than snapped, because the ranking moves when the player does.
/// </para>
/// </summary>
internal sealed class FxLamp : MonoBehaviour
{
    private Light _lamp;
    private const float Ease = 6.0f;

    [SerializeField] private float _rawI;   // the intensity as its author set it
    [SerializeField] private float _rawR;
    [SerializeField] private float _setI = -1.0f;   // last value set, so an author's later change is accepted as new
    [SerializeField] private float _setR = -1.0f;
    [SerializeField] private float _gate;
    [SerializeField] private bool _first = true;

    // The light's own numbers, not what the calm has made of them.
    internal float RawIntensity => _first ? (_lamp != null ? _lamp.intensity : 0.0f) : _rawI;
    internal float RawRange => _first ? (_lamp != null ? _lamp.range : 0.0f) : _rawR;

    /// <summary>Asked by <see cref="FxCalm.Rank"/>: would this lamp be lit if there were room?</summary>
    internal bool Wants => !Mute && _lamp != null && _lamp.enabled && (_first ? _lamp.intensity : _rawI) > 0.01f;

    internal bool Mute;
    internal bool Lit;
    private bool _held;
    internal float Far;

    private void Awake()
    {
        _lamp = GetComponent<Light>();
    }

    private void OnEnable()
    {
        // Every enabled lamp joins, and joining marks the ranking dirty so the new lamp is ranked
        // right away.
        FxCalm.Join(this);
        _held = FxCalm.Carried(transform);
    }

    private void OnTransformParentChanged()
    {
        _held = FxCalm.Carried(transform);
    }

    private void OnDisable()
    {
        FxCalm.Leave(this);
    }

    private void LateUpdate()
    {
        if (_lamp == null)
        {
            _lamp = GetComponent<Light>();
            if (_lamp == null)
            {
                enabled = false;
                return;
            }
        }
        // The light's number is taken as the author's unless it is the one set here last.
        float i = _lamp.intensity, r = _lamp.range;
        if (_first || !Mathf.Approximately(i, _setI))
        {
            _rawI = i;
        }
        if (_first || !Mathf.Approximately(r, _setR))
        {
            _rawR = r;
        }
        _first = false;
        FxCalm.Rank();
        // The gate moves at most Ease per second, so switching on or off takes about 1/6 s instead
        // of snapping.
        _gate = Mathf.MoveTowards(_gate, Mute || !Lit ? 0.0f : 1.0f, Ease * Time.deltaTime);
        // Reach first and independent of the ranking; the intensity is then eased by
        // the ranking and held down near a body within that reach.
        _setR = FxCalm.Reach(_rawR, _held);
        // The reach is set first because Skin needs it to judge how near a body is.
        _setI = FxCalm.Skin(FxCalm.Intensity(_rawI, transform.position, _held) * _gate, _setR, transform.position);
        _lamp.intensity = _setI;
        _lamp.range = _setR;
    }
}
