/*
 * Draws a flat lightning ring that grows across the ground and fades over a set life. Burst fixes
 * the centre, radii, tone and width and draws once. Update redraws every frame, growing the radius
 * on an ease-out curve while alpha and width shrink. At t = 1 it destroys the object, and
 * OnDestroy drops the line.
 */
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// A flat surge of lightning racing across the ground: a circle between two
/// radii that opens out and dies.
/// </summary>
internal sealed class ThrudhendrRing : MonoBehaviour
{
    private LineRenderer _line;
    private Vector3 _at;
    private float _from;
    private float _to;
    private float _born;
    private float _life;
    private float _width;
    private Color _tone;

    internal static void Burst(Vector3 at, float from, float to, float life, Color tone, float width)
    {
        if (!LegendFx.Allow())
        {
            return;
        }

        GameObject made = new GameObject("MP_ThrudhendrRing");
        made.transform.position = at;
        ThrudhendrRing ring = made.AddComponent<ThrudhendrRing>();
        ring._at = at;
        ring._from = Mathf.Max(0.1f, from);
        // The outer radius is never below the inner one, so the ring only grows or holds its size.
        ring._to = Mathf.Max(ring._from, to);
        ring._born = Time.time;
        ring._life = Mathf.Max(0.1f, life);
        ring._width = width;
        ring._tone = tone;
        ring._line = VegtamrLooks.Line(made, tone, width, LegendFx.Many(40, 72), true);
        ring.Draw(0f);
    }

    private void Draw(float t)
    {
        // At t = 0.5 the swell is 1 - 0.125 = 0.875, so most of the growth happens early.
        float swell = 1f - (1f - t) * (1f - t) * (1f - t); // ease-out
        VegtamrLooks.Circle(_line, _at, Mathf.Lerp(_from, _to, swell), 0.09f, t * 2.1f, true);
        Color fade = new Color(_tone.r, _tone.g, _tone.b, Mathf.Clamp01(1f - t));
        _line.startColor = fade;
        _line.endColor = fade;
        // Width narrows to 45% of its start by the end of life.
        _line.widthMultiplier = _width * (1f - 0.55f * t);
    }

    private void Update()
    {
        float t = (Time.time - _born) / _life;
        if (t >= 1f || _line == null)
        {
            Destroy(gameObject);
            return;
        }

        Draw(t);
    }

    private void OnDestroy()
    {
        VegtamrLooks.Drop(_line);
    }
}
