using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace CysaRa.Content;

/// <summary>
/// One Recall of one thing: a run of where it has been, and running that back.
///
/// It records position and rotation at a steady interval into a ring, noting when it last moved, and rewinds by
/// placing a kinematic body along the recorded samples. Only the owner's machine moves the body; any other asks
/// for ownership for a while and gives up if it never comes.
/// </summary>
internal sealed class UltrahandTrail : MonoBehaviour
{
    internal bool Rewinding { get; private set; }

    /// <summary>Whether the rewind on this one was started from this machine.</summary>
    internal bool Mine;

    /// <summary>How many seconds into the run this one is.</summary>
    internal float RewoundFor { get; private set; }

    private float _next;
    private float _cursor;
    private float _waitUntil;
    private float _nextAsk;
    private bool _wasKinematic;
    private bool _frozen;
    private Rigidbody _body;
    private ZNetView _view;
    private LineRenderer _line;
    private Light _glow;
    private static Material _lineMaterial;

    /// <summary>When something last moved this one, in <c>Time.time</c> terms.</summary>
    internal float LastMoved = -999f;

    internal int Count => _count;
    private int _count;
    private int _head = -1;
    /// <summary>
    /// 80 samples, one every 0.1 s, hold roughly the last 8 seconds.
    /// </summary>
    private readonly Vector3[] _at = new Vector3[80];
    private readonly Quaternion[] _turn = new Quaternion[80];

    private void Awake()
    {
        _view = GetComponent<ZNetView>();
        _body = GetComponent<Rigidbody>();
    }

    private void Update()
    {
        if (_view == null || !_view.IsValid())
        {
            return;
        }

        if (Rewinding)
        {
            Step(Time.deltaTime);

            return;
        }

        if (Time.time < _next)
        {
            return;
        }

        // The next sample is timed from now, so a slow frame delays recording rather than bunching
        // samples together.
        _next = Time.time + 0.1f;
        Record();
    }

    private void Record()
    {
        Vector3 at = transform.position;

        // Compares against the previous sample before the head moves on and that sample is
        // overwritten.
        if (_count > 0 && _head >= 0 && UltrahandMath.Moved(Vector3.Distance(at, _at[_head])))
        {
            LastMoved = Time.time;
        }

        _head = UltrahandMath.Next(_head);
        _at[_head] = at;
        _turn[_head] = transform.rotation;
        _count = UltrahandMath.Grow(_count);
    }

    /// <summary>Begin the run, starting at the end of what was recorded.</summary>
    internal void Begin()
    {
        Rewinding = true;
        _cursor = 0f;
        RewoundFor = 0f;
        _frozen = false;
        // A machine without ownership has 1.5 s to get it before the run is dropped.
        _waitUntil = Time.time + 1.5f;
        Show(true);
    }

    /// <summary>End the run, and let the game move it again.</summary>
    internal void Stop(bool lost = false)
    {
        if (_frozen && _body != null)
        {
            _body.isKinematic = _wasKinematic;

            if (!_body.isKinematic)
            {
                // A released body starts at rest.
                _body.linearVelocity = Vector3.zero;
                _body.angularVelocity = Vector3.zero;
            }
        }

        _frozen = false;
        bool was = Rewinding;
        Rewinding = false;
        // History is cleared on every stop, so the next recall uses only what is recorded
        // afterwards.
        _count = 0;
        _head = -1;
        LastMoved = -999f;
        Show(false);

        // A run started here and lost for want of ownership is reported.
        if (was && lost && Mine)
        {
            Ultrahand.Lost(this);
        }

        Mine = false;
    }

    private void OnDestroy()
    {
        // A rewind interrupted by the object going away must not leave the body frozen.
        if (_frozen && _body != null)
        {
            _body.isKinematic = _wasKinematic;
        }
    }

    private void Step(float dt)
    {
        // Only the owner moves a body. Any other machine asks for ownership until the wait runs out.
        if (_body == null || _count < 2)
        {
            // Interpolating needs at least two samples.
            Stop();

            return;
        }

        if (!_view.IsOwner())
        {
            if (Time.time > _waitUntil)
            {
                Stop(true);

                return;
            }

            if (Time.time >= _nextAsk)
            {
                // Asks again every 0.5 s, so there are about three asks within the wait.
                _nextAsk = Time.time + 0.5f;
                Ultrahand.AskOwn(_view);
            }

            return;
        }

        if (!_frozen)
        {
            // Kinematic, so the recorded samples are followed exactly.
            _wasKinematic = _body.isKinematic;
            _body.isKinematic = true;
            _frozen = true;
        }

        _cursor = UltrahandMath.Cursor(_cursor, dt, _count);
        RewoundFor += dt;

        // For example, a cursor of 2.25 gives whole 2 and frac 0.25: a quarter of the way from the
        // third-newest sample to the fourth.
        int whole = (int)_cursor;
        float frac = _cursor - whole;

        // The two samples either side of the cursor, counted back from the head.
        int a = UltrahandMath.Back(_head, _count, whole);
        int b = UltrahandMath.Back(_head, _count, whole + 1);

        if (a < 0 || b < 0)
        {
            Stop();

            return;
        }

        Vector3 at = Vector3.Lerp(_at[a], _at[b], frac);
        Quaternion turn = Quaternion.Slerp(_turn[a], _turn[b], frac);
        // Both the body and the transform are set, so the physics state and the visible object
        // stay in step.
        _body.position = at;
        _body.rotation = turn;
        transform.SetPositionAndRotation(at, turn);
        Draw(whole);

        // The run is over once the cursor reaches the oldest sample.
        if (_cursor >= _count - 1)
        {
            Stop();
        }
    }

    /// <summary>What is left of the run, drawn as a line: the rest of it, and nothing of what already has been.</summary>
    private void Draw(int from)
    {
        if (_line == null)
        {
            return;
        }

        // A starting point at or beyond the count gives an empty line.
        int left = Mathf.Max(0, _count - from);
        _line.positionCount = left;

        for (int i = 0; i < left; i++)
        {
            int at = UltrahandMath.Back(_head, _count, from + i);

            if (at >= 0)
            {
                _line.SetPosition(i, _at[at]);
            }
        }
    }

    private void Show(bool on)
    {
        if (GUIManager.IsHeadless())
        {
            return;
        }

        if (on && _line == null)
        {
            GameObject go = new GameObject("MP_RecallTrail");
            // Parented to this object, so the trail and its light go away with it.
            go.transform.SetParent(transform, false);
            _line = go.AddComponent<LineRenderer>();
            _line.useWorldSpace = true;

            // Narrow and soft rather than a hairline. Width is in metres at the point it is drawn.
            _line.startWidth = 0.08f;
            _line.endWidth = 0.03f;
            _line.numCapVertices = 2;
            _line.shadowCastingMode = ShadowCastingMode.Off;
            _line.receiveShadows = false;

            Material line = LineMaterial();

            if (line != null)
            {
                _line.sharedMaterial = line;
            }

            _line.startColor = new Color(0.4f, 0.7f, 1f, 0.7f);
            _line.endColor = new Color(0.4f, 0.7f, 1f, 0.1f);

            _glow = Ultrahand.MakeLight(go.transform, new Color(0.4f, 0.7f, 1f, 1f), 0.9f, 3f);
        }

        if (_line != null)
        {
            _line.enabled = on;

            if (on)
            {
                Draw(0);
            }
        }

        if (_glow != null)
        {
            _glow.enabled = on;
            // The light is placed only when shown, at wherever the object is at that moment.
            _glow.transform.position = transform.position;
        }
    }

    /// <summary>
    /// An unlit material for the trail. Found by name, falling back to an unlit particle shader and then to
    /// Standard, because a shader that is missing would make the line render nothing at all.
    /// </summary>
    private static Material LineMaterial()
    {
        if (_lineMaterial == null)
        {
            Shader s = Shader.Find("Sprites/Default")
                       ?? Shader.Find("Particles/Standard Unlit")
                       ?? Shader.Find("Standard");

            if (s != null)
            {
                _lineMaterial = new Material(s);
            }
        }

        return _lineMaterial;
    }
}
