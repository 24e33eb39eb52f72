using UnityEngine;

namespace CysaRa.Content;

// Two rings laid over the ground around a spot: a wide, bright outer one and a
// paler inner one. They grow out of the spot, ripple, and fade at the end.
internal sealed class MistilGrove : MonoBehaviour
{
    /// <summary>
    /// Both rings use this many points; the height tables and the shared position buffer are all
    /// sized by it.
    /// </summary>
    private const int Points = 56;

    private LineRenderer _outer;
    private LineRenderer _inner;

    private Vector3 _at;
    private float _wide;
    private float _born;
    private float _until;

    private readonly float[] _outerY = new float[Points];
    private readonly float[] _innerY = new float[Points];
    /// <summary>
    /// One buffer serves both rings, which works because SetPositions is called on the outer before
    /// the inner overwrites it.
    /// </summary>
    private readonly Vector3[] _spots = new Vector3[Points];

    private Color _tone;
    private Color _pale;

    // Raise a fresh set of rings: the spot, how wide they reach, and how long
    // they last; then they come apart on their own.
    internal static void Raise(Vector3 at, float wide, float lasts, Color tone, Color pale)
    {
        // Every call makes a new holder, and each holder destroys itself once its time runs out.
        var holder = new GameObject("MP_MistilteinnGrove");
        holder.transform.position = at;
        holder.AddComponent<MistilGrove>().Begin(at, wide, lasts, tone, pale);
    }

    // Find the ground for every point, then build the two rings over it.
    private void Begin(Vector3 at, float wide, float lasts, Color tone, Color pale)
    {
        _at = at;
        _wide = wide;
        _born = Time.time;
        _until = Time.time + lasts;
        _tone = tone;
        _pale = pale;

        for (int i = 0; i < Points; i++)
        {
            float angle = Mathf.PI * 2f * i / Points;
            var rim = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));

            // The ground is sampled once, at full size, just above it. The rings do not follow
            // terrain that changes later.
            _outerY[i] = LegendKit.Ground(at + rim * wide).y + 0.12f;
            // The inner ring's ground is sampled at 0.62 of the width, matching the mean radius of
            // its ripple in Draw.
            _innerY[i] = LegendKit.Ground(at + rim * wide * 0.62f).y + 0.1f;
        }

        _outer = Line("outer", 0.16f, tone);
        _inner = Line("inner", 0.07f, pale);

        Draw();
    }

    // One closed loop, set down flat over the ground.
    private LineRenderer Line(string name, float width, Color tone)
    {
        var baby = new GameObject(name);
        baby.transform.SetParent(transform, false);

        var line = baby.AddComponent<LineRenderer>();
        line.useWorldSpace = true;
        line.loop = true;
        line.positionCount = Points;
        line.widthMultiplier = width;
        line.numCornerVertices = 2;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
        // Each ring gets its own material from Energy; OnDestroy destroys these with the rings.
        line.sharedMaterial = LegendKit.Energy(tone);
        line.startColor = tone;
        line.endColor = tone;

        return line;
    }

    // Redraw the rings, and put them out at the end of their time.
    private void Update()
    {
        if (Time.time >= _until)
        {
            Destroy(gameObject);
            return;
        }

        Draw();
    }

    // Rise out of the ground over the first part of the time, then settle, giving
    // both rings a small slow ripple.
    private void Draw()
    {
        float age = Time.time - _born;
        float grown = Mathf.Clamp01(age / 0.9f);
        // An ease out over the first 0.9 seconds. Halfway through, at 0.45 seconds, the rings have
        // grown to 0.75.
        grown = 1f - (1f - grown) * (1f - grown);

        // The fade is full until the last 1.2 seconds, then falls to zero. A life under 1.2
        // seconds starts already dimmed.
        float fade = Mathf.Clamp01((_until - Time.time) / 1.2f);

        Paint(_outer, _tone, fade);
        Paint(_inner, _pale, fade * 0.8f);

        for (int i = 0; i < Points; i++)
        {
            float angle = Mathf.PI * 2f * i / Points;
            // Seven bumps of 3.5% run around the outer ring; the ring itself does not turn.
            float ripple = 1f + 0.035f * Mathf.Sin(angle * 7f + age * 1.3f);
            var rim = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));

            _spots[i] = new Vector3(_at.x,
                    Mathf.Lerp(_at.y, _outerY[i], grown), _at.z)
                + rim * _wide * grown * ripple;
        }

        if (_outer != null)
        {
            _outer.SetPositions(_spots);
        }

        for (int i = 0; i < Points; i++)
        {
            // The inner ring turns slowly and has five bumps, swinging its radius between 0.53 and
            // 0.71 of the width.
            float angle = Mathf.PI * 2f * i / Points + age * 0.35f;
            float ripple = 0.62f + 0.09f * Mathf.Sin(angle * 5f - age * 2.1f);
            var rim = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));

            _spots[i] = new Vector3(_at.x,
                    Mathf.Lerp(_at.y, InnerHeight(angle), grown), _at.z)
                + rim * _wide * ripple * grown;
        }

        if (_inner != null)
        {
            _inner.SetPositions(_spots);
        }
    }

    // The inner ring's ground height at a given angle, blended between the two nearest samples.
    private float InnerHeight(float angle)
    {
        float t = Mathf.Repeat(angle / (Mathf.PI * 2f), 1f) * Points;
        int a = (int)t % Points;
        int b = (a + 1) % Points;
        return Mathf.Lerp(_innerY[a], _innerY[b], t - (int)t);
    }

    // Hold one ring's colour, dimmed by how far through it all is.
    private static void Paint(LineRenderer line, Color tone, float fade)
    {
        if (line == null)
        {
            return;
        }

        Color faded = new Color(tone.r, tone.g, tone.b, Mathf.Clamp01(fade));
        line.startColor = faded;
        line.endColor = faded;
    }

    private void OnDestroy()
    {
        foreach (LineRenderer line in new[] { _outer, _inner })
        {
            if (line != null && line.sharedMaterial != null)
            {
                Destroy(line.sharedMaterial);
            }
        }
    }
}
