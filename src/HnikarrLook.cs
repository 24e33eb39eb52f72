// Hnikarr's Crank. The crossbow gets a copper coil along its top and a fitted
// windlass crank beside the tiller, both built at run time under the prefab's
// attach child.

using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace CysaRa.Content {

 /// <summary>
 /// The look given to the supporter's crossbow: a coil part under the attach child,
 /// and the crank mesh it turns while the bow is reloaded.
 /// </summary>
 internal static class HnikarrLook {
  internal const string Part = "MP_HnikarrCoil";

  /// <summary>The length of the crank's bar, in metres.</summary>
  internal const float CrankBar = 0.12f;

  /// <summary>The bar's depth across the arm.</summary>
  internal const float CrankWide = 0.02f;

  /// <summary>The bar's thickness.</summary>
  internal const float CrankThick = 0.008f;

  /// <summary>The length of the grip at the end of the bar.</summary>
  internal const float KnobLength = 0.05f;

  /// <summary>The grip's radius.</summary>
  internal const float KnobRadius = 0.011f;

  /// <summary>The crank's resting angle, in degrees.</summary>
  internal const float CrankRest = 35f;

  // One crank, so the mesh is made once and kept.
  private static Mesh _crank;

  /// <summary>
  /// Dresses a copy of the crossbow for Hnikarr. A missing attach child, or one that
  /// already carries the part, leaves the prefab as it is.
  /// </summary>
  internal static void Fit(GameObject prefab, Legend legend) {
   if (prefab == null) return;
   // Everything is built under "attach". A prefab without that child is left untouched.
   Transform mount = prefab.transform.Find("attach");
   // Already dressed.
   if (mount == null || mount.Find(Part) != null) return;
   // Read the track the item asks for rather than assuming the vanilla one, in case
   // a legend ships under a bow that draws on its own track.
   string event_ = prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack?.m_reloadAnimation;
   // ReloadAnimation is static, so the last bow fitted sets the track that every coil started
   // afterwards reads. An item without a reload animation keeps the earlier value.
   if (!string.IsNullOrEmpty(event_)) ReloadAnimation = event_;
   // The coil reads Hnikarr.Copper, so it has to agree with the guard ring.
   Hnikarr.Copper = legend.HaloColour;
   // The part shares the mount's layer, so it renders and culls together with the bow.
   GameObject go = new GameObject(Part) { layer = mount.gameObject.layer };
   go.transform.SetParent(mount, false);
   go.transform.localPosition = Vector3.zero;
   go.transform.localRotation = Quaternion.identity;
   go.transform.localScale = Vector3.one;
   go.AddComponent<HnikarrCoil>();
   Plugin.Detail("Supporter legendaries: " + legend.Prefab + " carries its copper coil and its windlass crank.");
  }

  /// <summary>
  /// The fitted crank: a bar, a hub block and a grip, with its bearing at the origin
  /// so it rotates about where it is placed.
  /// </summary>
  internal static Mesh Crank() {
   // The crank mesh is built once and shared by every crank renderer. It is never destroyed, and
   // no coil owns it.
   if (_crank != null) return _crank;
   List<Vector3> spots = new List<Vector3>();
   List<Vector2> coords = new List<Vector2>();
   List<int> tris = new List<int>();
   // The bar, running down from the bearing.
   Box(spots, coords, tris, new Vector3(0f, -CrankBar / 2f, 0f),
    new Vector3(CrankThick, 0.14f, CrankWide), SteelUv);
   // The hub block at the bearing.
   Box(spots, coords, tris, new Vector3(-0.0016f, 0f, 0f),
    new Vector3(0.0128f, CrankBar * 0.25f, CrankWide * 1.5f), SteelUv);
   // The grip at its end.
   Knob(spots, coords, tris, new Vector3(0.004f, -CrankBar, 0f), KnobLength, KnobRadius, 10, WoodUv);
   // The crank is built from two boxes and a 10-sided knob: 24 box vertices, 40 ring vertices and
   // one tip, for 65 in all.
   Mesh mesh = new Mesh { name = "MP_HnikarrCrank" };
   mesh.SetVertices(spots);
   mesh.SetUVs(0, coords);
   mesh.SetTriangles(tris, 0);
   // The normals are recalculated from the shared vertices. Each box face has its own four
   // vertices, so box edges stay hard.
   mesh.RecalculateNormals();
   mesh.RecalculateBounds();
   _crank = mesh;
   return _crank;
  }

  /// <summary>Appended to the crank mesh, as one box with flat faces (six quads).</summary>
  private static void Box(List<Vector3> spots, List<Vector2> coords, List<int> tris,
                          Vector3 centre, Vector3 size, Vector2 uv) {
   Vector3 half = size * 0.5f;
   foreach (Vector3 normal in new[] {
    Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back }) {
    // An axis that is not the normal, for first and second along the face.
    Vector3 first = Mathf.Abs(normal.y) > 0.5f ? Vector3.right : Vector3.up;
    // Cross(normal, first) fixes the face winding. Both triangles below go a, b, c and a, c, d
    // around the quad.
    Vector3 second = Vector3.Cross(normal, first);
    int at = spots.Count;
    Vector3 face = centre + Vector3.Scale(normal, half);
    Vector3 a = Vector3.Scale(first, half);
    Vector3 b = Vector3.Scale(second, half);
    spots.Add(face - a - b);
    spots.Add(face + a - b);
    spots.Add(face + a + b);
    spots.Add(face - a + b);
    // Every vertex samples one texel, so the part takes a flat colour from the bow's own texture.
    for (int i = 0; i < 4; i++) coords.Add(uv);
    tris.Add(at);     tris.Add(at + 1); tris.Add(at + 2);
    tris.Add(at);     tris.Add(at + 2); tris.Add(at + 3);
   }
  }

  /// <summary>
  /// Appended to the crank mesh, as one rounded knob of rings along +X, closed at
  /// its far end.
  /// </summary>
  private static void Knob(List<Vector3> spots, List<Vector2> coords, List<int> tris,
                           Vector3 root, float length, float radius, int sides, Vector2 uv) {
   int first = spots.Count;
   // The four rings sit at these fractions of the length. Across scales the radius, to swell
   // toward the far end and narrow at the tip.
   float[] along = { 0f, 0.15f, 0.7f, 1f };
   float[] across = { 0.75f, 1f, 1.1f, 0.85f };
   int ring = along.Length;
   for (int step = 0; step < ring; step++)
    for (int side = 0; side < sides; side++) {
     float round = Mathf.PI * 2f * side / sides;
     spots.Add(root + new Vector3(along[step] * length,
      Mathf.Cos(round) * radius * across[step], Mathf.Sin(round) * radius * across[step]));
     coords.Add(uv);
    }
   for (int step = 0; step < ring - 1; step++)
    for (int side = 0; side < sides; side++) {
     int a = first + step * sides + side;
     // The modulo wraps the last side back to side 0, closing the tube without a seam vertex.
     int b = first + step * sides + (side + 1) % sides;
     int c = first + (step + 1) * sides + (side + 1) % sides;
     int d = first + (step + 1) * sides + side;
     tris.Add(a); tris.Add(b); tris.Add(c);
     tris.Add(a); tris.Add(c); tris.Add(d);
    }
   // A fan closing the far end.
   int tip = spots.Count;
   spots.Add(root + new Vector3(length, 0f, 0f));
   coords.Add(uv);
   // The first vertex of the last ring, which the fan closes onto the tip.
   int end = first + (ring - 1) * sides;
   for (int side = 0; side < sides; side++) {
    tris.Add(end + side);
    tris.Add(end + (side + 1) % sides);
    tris.Add(tip);
   }
  }

  // Where the coil runs, in the attach child's local space.
  internal static readonly Vector3 CoilStart = new Vector3(0f, 0.047f, -0.15f);
  internal static readonly Vector3 CoilEnd = new Vector3(0f, 0.047f, 0.566f);

  // Where the discharge ends, and the bow's two tips the sparks show at.
  internal static readonly Vector3 Nose = new Vector3(0f, -0.033f, 0.902f);
  /// <summary>
  /// The sparks pick between these two points at random.
  /// </summary>
  internal static readonly Vector3[] Tips = {
   new Vector3(-0.7097f, 0.012f, 0.225f), new Vector3(0.7097f, 0.012f, 0.225f) };

  /// <summary>The crank's pivot, in the attach child's local space.</summary>
  internal static readonly Vector3 CrankPivot = new Vector3(0.112f, -0.01f, -0.64f);

  /// <summary>Where the crank's metal samples the crossbow's texture.</summary>
  internal static readonly Vector2 SteelUv = new Vector2(0.965f, 0.975f);

  /// <summary>Wood for the knob, from the same texture.</summary>
  internal static readonly Vector2 WoodUv = new Vector2(0.985f, 0.975f);

  // The animation the crossbow draws to. "reload_crossbow" is vanilla. A supporter
  // bow that uses its own track is taken from the prefab in Fit.
  internal static string ReloadAnimation = "reload_crossbow";
 }

 /// <summary>
 /// The arcing coil and its winding crank on Hnikarr's crossbow, under the attach
 /// child: two flickering arcs along the top, a lamp, a discharge flash, sparks at
 /// the tips once fully grown, and a crank that turns while the bow is reloaded.
 /// </summary>
 internal sealed class HnikarrCoil : MonoBehaviour {
  /// <summary>
  /// Arcs and the flash share one 14-point buffer. SetPositions copies it, so reusing the buffer is
  /// fine.
  /// </summary>
  private const int Points = 14;

  // Two arcs, each its own line, refreshed together.
  private readonly LineRenderer[] _arcs = new LineRenderer[2];
  // The discharge.
  private LineRenderer _flash;
  // The lamp over the coil. Off while the charge is low.
  private Light _lamp;
  private float _angle = HnikarrLook.CrankRest;
  // Shared position buffer for the lines.
  private readonly Vector3[] _points = new Vector3[Points];
  private readonly List<Material> _made = new List<Material>(4);
  // The crank. On the local player it spins with the charge; on another holder it
  // spins while that holder's animator is in the reload.
  private Transform _crank;
  private Humanoid _holder;
  private Animator _animator;
  private int _reloadHash;
  private bool _hasReload;
  private float _jitterAt;
  private float _sparkAt;

  private void Start() {
   // A null holder, for a dropped or displayed bow, leaves the coil dark and the crank still.
   _holder = GetComponentInParent<Humanoid>();
   // Two arcs, so the coil never sits still while it is charged.
   for (int i = 0; i < _arcs.Length; i++) _arcs[i] = Line("arc" + i, 0.006f);
   _flash = Line("flash", 0.02f);
   GameObject lamp = new GameObject("lamp");
   lamp.transform.SetParent(transform, false);
   lamp.transform.localPosition = Vector3.Lerp(HnikarrLook.CoilStart, HnikarrLook.CoilEnd, 0.5f) + Vector3.up * 0.04f;
   _lamp = FxCalm.Calm(lamp.AddComponent<Light>());
   _lamp.type = LightType.Point;
   _lamp.color = Hnikarr.Copper;
   _lamp.shadows = LightShadows.None;
   _lamp.range = 1.2f;
   _lamp.intensity = 0f;
   _lamp.enabled = false;
   // Another holder's crank is turned by their reload parameter, when their
   // animator has one.
   Crank();
   if (_holder == null) return;
   Player player = _holder as Player;
   // The local player's crank follows Hnikarr.Spin, so it needs no animator lookup.
   if (player != null && player == Player.m_localPlayer) return;
   _animator = _holder.GetComponentInChildren<Animator>();
   _reloadHash = Animator.StringToHash(HnikarrLook.ReloadAnimation);
   if (_animator == null) return;
   foreach (AnimatorControllerParameter p in _animator.parameters) {
    // The animator parameter must be a Bool, because Update reads it with GetBool.
    if (p.nameHash == _reloadHash && p.type == AnimatorControllerParameterType.Bool) {
     _hasReload = true; break;
    }
   }
  }

  private LineRenderer Line(string name, float width) {
   GameObject go = new GameObject(name) { layer = gameObject.layer };
   go.transform.SetParent(transform, false);
   LineRenderer line = go.AddComponent<LineRenderer>();
   line.useWorldSpace = false;
   line.positionCount = Points;
   line.widthMultiplier = width;
   line.numCapVertices = 2;
   line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
   line.receiveShadows = false;
   Material material = LegendKit.Energy(Hnikarr.Copper);
   // Each line gets its own material, recorded so that OnDestroy can free it.
   _made.Add(material);
   line.sharedMaterial = material;
   line.startColor = Hnikarr.Copper;
   line.endColor = Hnikarr.Copper;
   line.enabled = false;
   return line;
  }

  /// <summary>
  /// Builds the crank at its pivot, with the material of the first textured mesh
  /// renderer on the bow that is not part of this coil and not the sash.
  /// </summary>
  private void Crank() {
   MeshRenderer source = null;
   // Fit parents this object directly under "attach", so the parent is the mount.
   Transform attach = transform.parent; // this child is the attach pivot
   foreach (MeshRenderer mr in attach.GetComponentsInChildren<MeshRenderer>(true)) {
    // Skip the coil's own renderers, or the crank would borrow the energy material.
    if (mr == null || mr.transform.IsChildOf(transform)) continue;
    if (mr.sharedMaterial == null || !mr.sharedMaterial.HasProperty("_MainTex")) continue;
    if (mr.gameObject.name == "sash") continue;
    source = mr; break;
   }
   // No textured renderer means no material to give it.
   if (source == null) return;
   GameObject go = new GameObject("crank");
   go.layer = gameObject.layer;
   go.transform.SetParent(transform, false);
   go.transform.localPosition = HnikarrLook.CrankPivot;
   go.transform.localRotation = Quaternion.AngleAxis(_angle, Vector3.right);
   go.AddComponent<MeshFilter>().sharedMesh = HnikarrLook.Crank();
   go.AddComponent<MeshRenderer>().sharedMaterial = source.sharedMaterial;
   _crank = go.transform;
  }

  /// <summary>True while the crossbow is in the local player's hand.</summary>
  private bool Mine {
   get { return _holder != null && _holder == Player.m_localPlayer; }
  }

  private void Update() {
   float level;
   float spin;
   float grown = 0f;
   float fired = -10f;
   // Fired defaults to -10, so for other holders the flash age is always over 0.2 and it stays
   // off.
   if (Mine) {
    level = Hnikarr.Glow;
    spin = Hnikarr.Spin;
    grown = Hnikarr.Grown;
    fired = Hnikarr.DischargedAt;
   } else if (_holder != null) {
    // Somebody else's bow. A faint coil, and the crank turns while they reload.
    level = 0.18f;
    // A faint 0.18 is above the 0.04 threshold, so other holders' coils still flicker.
    spin = _hasReload && _animator != null && _animator.GetBool(_reloadHash) ? 1f : 0f;
   } else {
    level = 0f;
    spin = 0f;
   }
   Turn(spin);
   Arc(level);
   Flash(fired);
   Sparks(grown);
  }

  /// <summary>Turns the crank about its pivot while spin is above zero.</summary>
  private void Turn(float spin) {
   if (_crank == null || spin <= 0f) return;
   // At spin 1 the crank turns 420 degrees per second. The modulo keeps the angle within 0 to 360.
   _angle = (_angle + Time.deltaTime * 420f * spin) % 360f;
   _crank.localRotation = Quaternion.AngleAxis(_angle, Vector3.right);
  }

  private void Arc(float level) {
   // Below 0.04 the lamp and both arcs are switched off rather than left dim.
   bool lit = level > 0.04f;
   if (_lamp != null) {
    _lamp.enabled = lit;
    _lamp.intensity = lit ? (0.2f + 0.8f * level) * (0.8f + 0.2f * Mathf.PerlinNoise(Time.time * 9f, 0.3f)) : 0f;
    _lamp.range = 0.8f + 1.4f * level;
   }
   if (!lit) {
    foreach (LineRenderer line in _arcs) if (line != null) line.enabled = false;
    return;
   }
   // The lamp still updates every frame. Only the arc shapes wait for their next jitter time.
   if (Time.time < _jitterAt) return;
   // Paced against the clock rather than per frame.
   _jitterAt = Time.time + Mathf.Lerp(0.09f, 0.04f, level);
   // From the copper toward a hot white as the charge comes up, so a
   // fully held arc reads as energised rather than coloured.
   Color tone = Color.Lerp(Hnikarr.Copper, new Color(1f, 0.92f, 0.74f, 1f), level * level);
   for (int j = 0; j < _arcs.Length; j++) {
    LineRenderer line = _arcs[j];
    if (line == null) continue;
    // Some arcs in, some out, more of them as the level rises.
    bool on = Random.value < 0.25f + level * 0.9f;
    line.enabled = on;
    if (!on) continue;
    float width = 0.004f + 0.022f * level * (0.4f + Random.value);
    // Along the coil, with the offset falling to nothing at each end.
    for (int i = 0; i < Points; i++) {
     float t = i / (float)(Points - 1);
     Vector3 p = Vector3.Lerp(HnikarrLook.CoilStart, HnikarrLook.CoilEnd, t);
     // The sine is 0 at both ends, so each arc stays pinned to CoilStart and CoilEnd.
     float falloff = Mathf.Sin(t * Mathf.PI);
     p += new Vector3((Random.value - 0.5f) * width * falloff,
                      (Random.value * 0.8f + 0.2f) * width * falloff, 0f);
     _points[i] = p;
    }
    line.SetPositions(_points);
    line.widthMultiplier = 0.003f + 0.008f * level;
    line.startColor = tone;
    line.endColor = tone;
   }
  }

  /// <summary>
  /// The discharge: a hot line from the coil's start out toward the nose, shown for
  /// a fifth of a second after the charge is released.
  /// </summary>
  private void Flash(float fired) {
   if (_flash == null) return;
   float age = Time.time - fired;
   // A negative age, from a discharge time ahead of the clock, also hides the flash.
   if (age < 0f || age > 0.2f) { _flash.enabled = false; return; }
   _flash.enabled = true;
   // The line reaches its full length over the first 0.12 seconds.
   float extent = Mathf.Clamp01(age / 0.12f);
   for (int i = 0; i < Points; i++) {
    // Extent compresses all 14 points into the part already drawn. At 0.06 s the line reaches
    // halfway to the Nose.
    float t = i / (float)(Points - 1) * extent;
    Vector3 p = Vector3.Lerp(HnikarrLook.CoilStart, HnikarrLook.Nose, t);
    p += new Vector3((Random.value - 0.5f) * 0.012f, (Random.value - 0.5f) * 0.012f, 0f);
    _points[i] = p;
   }
   _flash.SetPositions(_points);
   // The width narrows from 0.03 to 0.004 across the 0.2 s lifetime.
   _flash.widthMultiplier = Mathf.Lerp(0.03f, 0.004f, age / 0.2f);
   Color white = new Color(1f, 0.95f, 0.85f, 1f);
   _flash.startColor = white;
   _flash.endColor = Hnikarr.Copper;
  }

  /// <summary>
  /// Little sparks at one of the bow's two tips once the coil is fully grown, using
  /// the fx_lightningweapon_hit effect.
  /// </summary>
  private void Sparks(float grown) {
   // Sparks only show once fully grown, which allows for float error just under 1. Each spark is
   // spaced 0.35 to 0.8 s from the last.
   if (grown < 0.999f || Time.time < _sparkAt) return;
   _sparkAt = Time.time + Random.Range(0.35f, 0.8f);
   Vector3 tip = HnikarrLook.Tips[Random.Range(0, HnikarrLook.Tips.Length)];
   LegendFx.Show("fx_lightningweapon_hit", transform.TransformPoint(tip),
                 Quaternion.identity, 0.3f, 0.6f, FxNear.Hand);
  }

  private void OnDestroy() {
   // Only the per-line materials are freed. The crank mesh and the borrowed bow material are
   // shared.
   foreach (Material material in _made) if (material != null) Destroy(material);
   _made.Clear();
  }
 }
}
