/*
 * Spawns a short-lived, self-animating lightning bolt between two points. Strike builds one
 * GameObject with a core line, a wider glow line on a child and an optional point light, then
 * draws the first frame. Update turns elapsed time into t from 0 to 1 and redraws about every
 * 0.035 seconds. Once t reaches 1 it destroys the object, and OnDestroy hands both lines to
 * VegtamrLooks.Drop.
 */
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// One crack of Thrudhendr's lightning: a jagged white-blue bolt, a wider
/// deeper glow behind it, all of it dying together. The cloak leaves these
/// behind a moving wielder.
/// </summary>
internal sealed class ThrudhendrArc : MonoBehaviour
{
    private LineRenderer _core;
    private LineRenderer _glow;
    private Light _lamp;
    private Vector3 _from;
    private Vector3 _to;
    private float _born;
    private float _life;
    private float _width;
    private float _jag;
    private float _lampAt;
    private int _points;
    private float _next;

    internal static ThrudhendrArc Strike(Vector3 from, Vector3 to, float life, float width, float jag, float lamp = 0f)
    {
        // Returns null when LegendFx refuses the effect, so callers must cope with getting no arc.
        if (!LegendFx.Allow())
        {
            return null;
        }

        GameObject made = new GameObject("MP_ThrudhendrArc");
        made.transform.position = to;
        ThrudhendrArc arc = made.AddComponent<ThrudhendrArc>();
        arc._from = from;
        arc._to = to;
        arc._born = Time.time;
        // The 0.05 second floor keeps Update's division by _life away from zero and negatives.
        arc._life = Mathf.Max(0.05f, life);
        arc._width = width;
        arc._jag = jag;
        // Three points per metre plus six, clamped to 6..48; a 4 m bolt gets 12 + 6 = 18 points.
        arc._points = Mathf.Clamp(Mathf.RoundToInt(Vector3.Distance(from, to) * 3f) + 6, 6, 48);

        arc._core = VegtamrLooks.Line(made, ThrudhendrLooks.Hot, width, arc._points);
        GameObject wide = new GameObject("glow");
        wide.transform.SetParent(made.transform, false);
        arc._glow = VegtamrLooks.Line(wide, ThrudhendrLooks.Bolt, width * 3.2f, arc._points);

        if (lamp > 0f)
        {
            arc._lampAt = lamp;
            // Light range is distance * 0.6 + 4, clamped to 4..30, so a 10 m bolt lights a 10 m
            // radius.
            arc._lamp = ThrudhendrLooks.Lamp(made, ThrudhendrLooks.Bolt,
                Mathf.Clamp(Vector3.Distance(from, to) * 0.6f + 4f, 4f, 30f), lamp);
        }

        arc.Draw(0f);
        return arc;
    }

    private void Draw(float t)
    {
        // Jag returns a shared buffer, so both lines take their positions before any other Jag
        // call. The sideways wobble shrinks to 60% by the end of life.
        Vector3[] points = ThrudhendrLooks.Jag(_from, _to, _points, _jag * (1f - 0.4f * t));
        _core.SetPositions(points);
        _glow.SetPositions(points);
        // Alpha falls with t squared: at t = 0.5 it is still 0.75, so the bolt stays bright early
        // and drops fast late.
        float fade = Mathf.Clamp01(1f - t * t);
        _core.startColor = new Color(ThrudhendrLooks.Hot.r, ThrudhendrLooks.Hot.g, ThrudhendrLooks.Hot.b, fade);
        _core.endColor = new Color(1f, 1f, 1f, fade);
        _glow.startColor = new Color(ThrudhendrLooks.Bolt.r, ThrudhendrLooks.Bolt.g, ThrudhendrLooks.Bolt.b, fade * 0.45f);
        _glow.endColor = new Color(ThrudhendrLooks.Deep.r, ThrudhendrLooks.Deep.g, ThrudhendrLooks.Deep.b, fade * 0.35f);
        _core.widthMultiplier = _width * (1f - 0.5f * t);
        _glow.widthMultiplier = _width * 3.2f * (1f - 0.6f * t);
        if (_lamp != null)
        {
            _lamp.intensity = _lampAt * fade * Random.Range(0.6f, 1f);
        }
    }

    private void Update()
    {
        float t = (Time.time - _born) / _life;
        // If either line is already gone, the arc ends as well.
        if (t >= 1f || _core == null || _glow == null)
        {
            Destroy(gameObject);
            return;
        }

        if (Time.time >= _next)
        {
            _next = Time.time + 0.035f;
            Draw(t);
        }
    }

    private void OnDestroy()
    {
        VegtamrLooks.Drop(_core);
        VegtamrLooks.Drop(_glow);
    }
}
