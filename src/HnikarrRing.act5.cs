// A flat ring of the legend's copper laid on the ground where the effect began,
// with an inward ripple, fading out when its window ends.

using UnityEngine;

namespace CysaRa.Content
{
 /// <summary>
 /// The ring and its ripple share the one tone and material.
 /// </summary>
 internal sealed class HnikarrRing : MonoBehaviour
 {
  private const int Points = 72;

  private LineRenderer _edge;
  private LineRenderer _ripple;
  private Material _mat;
  private Vector3 _at;
  private float _wide;
  private float _until;
  private float _born;
  private Color _tone;

  /// <summary>Leave the window behind on the ground, to fade when it ends.</summary>
  internal static void Lay(Vector3 at, float wide, float until, Color tone)
  {
   // The ring is a root object, not parented, so it outlives whoever laid it. Update destroys it.
   GameObject go = new GameObject("MP_HnikarrCalm");
   HnikarrRing ring = go.AddComponent<HnikarrRing>();
   ring._at = at;
   ring._wide = wide;
   ring._until = until;
   ring._born = Time.time;
   ring._tone = tone;
   ring.Build();
  }

  private void Build()
  {
   // Both lines share this one material, which OnDestroy frees.
   _mat = LegendKit.Energy(_tone);
   _edge = Line("edge", 0.09f);
   _ripple = Line("ripple", 0.05f);
   Vector3[] pts = new Vector3[Points];
   for (int i = 0; i < Points; i++)
   {
    float a = 2f * Mathf.PI * i / Points;
    Vector3 p = _at + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * _wide;
    // Each edge point sits on the ground, but never more than 3 below the centre, so a cliff edge
    // does not drag the ring down. It is lifted 0.15 to avoid clipping.
    p.y = Mathf.Max(LegendKit.Ground(p).y, _at.y - 3f) + 0.15f;
    pts[i] = p;
   }
   _edge.SetPositions(pts);
  }

  private LineRenderer Line(string name, float width)
  {
   GameObject go = new GameObject(name);
   go.transform.SetParent(transform, false);
   LineRenderer lr = go.AddComponent<LineRenderer>();
   lr.useWorldSpace = true;
   lr.loop = true;
   lr.positionCount = Points;
   lr.widthMultiplier = width;
   lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
   lr.receiveShadows = false;
   lr.sharedMaterial = _mat;
   lr.startColor = _tone;
   lr.endColor = _tone;
   return lr;
  }

  private void Update()
  {
   float now = Time.time;
   // The ring is kept 0.6 s past the window for the fade-out.
   if (now > _until + 0.6f)
   {
    Destroy(gameObject);
    return;
   }

   // Swell into place over the first 0.4 seconds and fade over the last 0.6.
   float up = Mathf.Clamp01((now - _born) / 0.4f);
   float down = Mathf.Clamp01((_until + 0.6f - now) / 0.6f);
   float vis = up * down;

   // A slow pulse on the edge's brightness.
   Color c = new Color(_tone.r, _tone.g, _tone.b,
    vis * (0.7f + 0.3f * Mathf.Sin(now * 3f)));
   _edge.startColor = c;
   _edge.endColor = c;

   // A repeating ripple shrinking from the edge toward the centre, fading as it goes.
   float phase = ((now - _born) * 0.55f) % 1f;
   float r = _wide * (1f - phase);
   for (int i = 0; i < Points; i++)
   {
    float a = 2f * Mathf.PI * i / Points;
    // The ripple is flat at the centre's height plus 0.12, not fitted to the ground like the edge.
    _ripple.SetPosition(i, _at + new Vector3(Mathf.Cos(a) * r, 0.12f, Mathf.Sin(a) * r));
   }
   // The ripple fades as it shrinks, reaching 0 at the centre.
   Color rc = new Color(_tone.r, _tone.g, _tone.b, vis * 0.55f * (1f - phase));
   _ripple.startColor = rc;
   _ripple.endColor = rc;
  }

  private void OnDestroy()
  {
   if (_mat != null) Destroy(_mat);
  }
 }
}
