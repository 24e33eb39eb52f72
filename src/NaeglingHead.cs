using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Naegling's head as it comes apart — only the head.
///
/// One mesh, cut once (<see cref="NaeglingMesh"/>). Each chunk is a separate
/// object, posed where it was and drifted outward on a sine of time, so the head
/// is never still. Threads are drawn from every chunk to the core and to the next
/// chunk, and jump a little as they are redrawn. Before it has split, none of
/// them are drawn.
///
/// The head reads its state off the nearest network view above it; without one
/// it stays whole.
/// </summary>
internal sealed class NaeglingHead : MonoBehaviour
{
    internal const string ChunkName = "NaeglingChunk";
    internal const string HeartName = "NaeglingHeart";

    // Points along each thread.
    private const int Points = 7;
    private const float Gap = 0.09f;     // metres the chunks open by, at full
    /// <summary>
    /// Opening moves 5 per second toward 1, so 0 to 1 takes 0.2s before smoothing.
    /// </summary>
    private const float OpenRate = 5f;   // 1/s — about 0.2s

    internal Transform[] Chunks = new Transform[0];
    internal Vector3[] Rest = new Vector3[0];     // local (object rotation)
    internal Quaternion[] RestTurn = new Quaternion[0];
    internal Vector3[] Away = new Vector3[0];
    internal Vector3[] Spin = new Vector3[0];

    internal Vector3 Heart;
    internal Color Tone = new Color(1f, 0.86f, 0.55f, 1f);
    /// <summary>
    /// Static: Build sets it once per legend and every head made later takes it in Awake.
    /// </summary>
    internal static Color Shade = new Color(1f, 0.86f, 0.55f, 1f);

    private LineRenderer[] _threads;
    private Light _lamp;
    private float _flash;
    private float _born;
    /// <summary>
    /// -1 until the first LateUpdate, which sets it straight from the state, so a head loaded
    /// already broken shows open without an effect.
    /// </summary>
    private float _apart = -1f;          // where opening has got to, 0..1
    /// <summary>
    /// -1 marks that no state has been seen yet, so the first read fires no effects.
    /// </summary>
    private int _was = -1;
    private readonly Vector3[] _points = new Vector3[Points];
    private static Material _thread;

    private ZNetView _view;
    private bool _looked;

    private void Awake()
    {
        _born = Time.time;
        // Shade must be set by Build before this component is added, or the tone stays the
        // default.
        Tone = Shade;
        Transform heart = transform.Find(HeartName);
        Heart = heart != null ? heart.localPosition : Vector3.zero;

        // Transform.Find reads the name, so several chunks would all be found as
        // the first one. They are enumerated instead.
        List<Transform> chunks = new List<Transform>();
        List<int> serial = new List<int>();
        foreach (Transform child in transform)
        {
            int n;
            // Only children named ChunkName followed by a number count; the number is the piece id
            // passed to Lean and Turn.
            if (child.name.StartsWith(ChunkName, StringComparison.Ordinal)
                && int.TryParse(child.name.Substring(ChunkName.Length), out n))
            {
                chunks.Add(child);
                serial.Add(n);
            }
        }

        int count = chunks.Count;
        Chunks = chunks.ToArray();
        Rest = new Vector3[count];
        RestTurn = new Quaternion[count];
        Away = new Vector3[count];
        Spin = new Vector3[count];
        for (int i = 0; i < count; i++)
        {
            Rest[i] = Chunks[i].localPosition;
            RestTurn[i] = Chunks[i].localRotation;
            // The outward direction runs from the heart through the chunk's rest point, varied by
            // the piece id.
            Away[i] = NaeglingMesh.Lean(Rest[i] - Heart, serial[i]);
            Spin[i] = NaeglingMesh.Turn(serial[i]);
        }
    }

    /// <summary>Broken is read off the sword's own view, the one the duplicates
    /// share, not per head, so they can never disagree.</summary>
    private int State()
    {
        // A missing view is looked for again only every 30 frames, so a head not yet under its
        // view finds it later without a search each frame.
        if (!_looked || (_view == null && Time.frameCount % 30 == 0))
        {
            _looked = true;
            _view = GetComponentInParent<ZNetView>();
        }
        // Without a valid view and ZDO the head reads 0, so it stays whole.
        return _view == null || !_view.IsValid() || _view.GetZDO() == null
            ? 0 : LegendStates.Seen(_view);
    }

    private void LateUpdate()
    {
        if (Chunks.Length == 0) return;
        int state = State();
        if (_was < 0)
        {
            _was = state;
            _apart = state == 1 ? 1f : 0f;
        }
        else if (state != _was)
        {
            Turned(_was, state);
            _was = state;
        }

        // Closing is instant; only opening is eased.
        if (state == 1) _apart = Mathf.MoveTowards(_apart, 1f, Time.deltaTime * OpenRate);
        else _apart = 0f;

        Place();
        Draw();
    }

    /// <summary>A gap that wakes with opening and shuts with it, so the chunks do
    /// not need to be parked.</summary>
    private void Place()
    {
        // Example: _apart 0.5 gives 0.5; eased ends mean the gap starts and stops gently.
        float open = _apart * _apart * (3f - 2f * _apart);   // smoothstep
        float phase = Time.time - _born;
        for (int i = 0; i < Chunks.Length; i++)
        {
            Transform chunk = Chunks[i];
            if (chunk == null) continue;
            // Fully shut, chunks snap back to rest, so no wander leaks into a whole head.
            if (open <= 0f)
            {
                chunk.localPosition = Rest[i];
                chunk.localRotation = RestTurn[i];
                continue;
            }
            // A different rate and offset per chunk keeps them out of step; 0.008 adds about a
            // centimetre either way.
            float wander = Mathf.Sin(phase * (1.3f + 0.21f * i) + i * 1.7f) * 0.008f;
            chunk.localPosition = Rest[i] + Away[i] * (Gap * open + wander);
            chunk.localRotation = RestTurn[i] * Quaternion.Euler(Spin[i] * (phase * open));
        }
    }

    private void Draw()
    {
        // Threads appear only past 5% open, so they do not flicker on at the first frame.
        bool any = _apart > 0.05f;
        if (!any)
        {
            if (_threads != null)
                foreach (LineRenderer line in _threads)
                    if (line != null && line.enabled) line.enabled = false;
            if (_lamp != null)
            {
                _lamp.enabled = _flash > Time.time;
                // The flash fades linearly from 6 to 0 over its 0.35s.
                if (_lamp.enabled) _lamp.intensity = 6f * (_flash - Time.time) / 0.35f;
            }
            return;
        }
        if (_threads == null) Build();

        Vector3 core = transform.TransformPoint(Heart);
        int n = 0;
        // Two threads per chunk: to the core, then to the next chunk, wrapping the last to the
        // first.
        for (int i = 0; i < Chunks.Length && n < _threads.Length; i++)
        {
            if (Chunks[i] == null) continue;
            Vector3 outer = Chunks[i].position;
            Thread(_threads[n++], core, outer);
            // and, once each, the thread from it to the next, so the ring stays
            // lit around the core as well
            Transform next = Chunks[(i + 1) % Chunks.Length];
            // The bounds check keeps n within the 2 per chunk Build made.
            if (next != null && n < _threads.Length) Thread(_threads[n++], outer, next.position);
        }
        if (_lamp != null)
        {
            _lamp.enabled = true;
            _lamp.intensity = 1.1f + Mathf.PerlinNoise(Time.time * 9f, 0.3f) * 1.6f
                              + (_flash > Time.time ? 5f : 0f);
        }
    }

    private void Thread(LineRenderer line, Vector3 from, Vector3 to)
    {
        if (line == null) return;
        if (!line.enabled) line.enabled = true;
        float span = (to - from).magnitude;
        for (int i = 0; i < Points; i++)
        {
            // Seven points give f 0, 1/6 … 1; the ends stay on the chunks and only the five
            // between jitter.
            float f = i / (float)(Points - 1);
            Vector3 point = Vector3.Lerp(from, to, f);
            if (i > 0 && i < Points - 1)
                point += UnityEngine.Random.insideUnitSphere * (0.012f + span * 0.08f);
            _points[i] = point;
        }
        line.SetPositions(_points);
        // Width is redrawn between 0.006 and 0.012 each frame to flicker.
        line.widthMultiplier = 0.006f + UnityEngine.Random.value * 0.006f;
    }

    private void Build()
    {
        // Sized for two threads per chunk, matching Draw.
        int lines = Chunks.Length * 2;
        _threads = new LineRenderer[lines];
        Material mat = Wire(Tone);
        for (int i = 0; i < lines; i++)
        {
            GameObject seg = new GameObject("MP_NaeglingThread");
            seg.transform.SetParent(transform, false);
            seg.layer = gameObject.layer;
            LineRenderer line = seg.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = Points;
            line.numCapVertices = 1;
            // A thread is light, not a thing — it does not shade the chunks.
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.sharedMaterial = mat;
            line.startColor = Tone;
            line.endColor = new Color(1f, 1f, 1f, 1f);
            line.enabled = false;
            _threads[i] = line;
        }
        if (_lamp == null) Lamp();
    }

    private void Lamp()
    {
        GameObject seg = new GameObject("MP_NaeglingLamp");
        seg.transform.SetParent(transform, false);
        seg.transform.localPosition = Heart;
        _lamp = FxCalm.Calm(seg.AddComponent<Light>());
        _lamp.type = LightType.Point;
        _lamp.color = Tone;
        _lamp.range = 3.2f;
        _lamp.intensity = 0f;
        _lamp.shadows = LightShadows.None;
        _lamp.enabled = false;
    }

    /// <summary>One shared material for every thread of this kind.</summary>
    private static Material Wire(Color tone)
    {
        // Made once from the first tone seen; later heads share it even if their tone differs.
        if (_thread == null) { _thread = LegendKit.Energy(tone); _thread.name = "MP_NaeglingThread"; }
        return _thread;
    }

    /// <summary>Effects fire once, off the corner of observed state.</summary>
    private void Turned(int was, int now)
    {
        Vector3 at = transform.TransformPoint(Heart);
        if (_lamp == null) Lamp();
        // Opens the 0.35s window Draw uses to brighten the lamp.
        _flash = Time.time + 0.35f;
        // State 1 is broken: breaking and mending each have their own effects.
        if (now == 1)
        {
            NaeglingLook.Show("vfx_troll_rock_destroyed", at, 0.7f, NaeglingLook.Iron);
            NaeglingLook.Show("fx_frozenking_chain_sparks", at, 1f, Tone);
            NaeglingLook.Sound("sfx_troll_rock_destroyed", at);
        }
        else
        {
            NaeglingLook.Show("fx_lightningweapon_hit", at, 0.8f, Tone);
            NaeglingLook.Sound("sfx_metal_blocked", at);
        }
    }

    /// <summary>
    /// Build the apart copy of the head from the model mesh under the legend's
    /// model in this prefab's attach. Returns null where there is nothing to
    /// break, and the head stays whole and unseen.
    /// </summary>
    internal static NaeglingHead Build(GameObject prefab, Legend legend)
    {
        Transform attach0 = prefab == null ? null : prefab.transform.Find("attach");
        Transform found = attach0 == null || string.IsNullOrEmpty(legend.Model) ? null
                          : attach0.Find(legend.Model);
        if (found == null) return null;
        NaeglingHead existing = found.GetComponent<NaeglingHead>();
        // A prefab already given a head is reused, so building twice does not cut the mesh again.
        if (existing != null) return existing;

        MeshFilter filter = null;
        foreach (MeshFilter mf in found.GetComponentsInChildren<MeshFilter>(true))
            if (mf != null && mf.sharedMesh != null && mf.gameObject.name == "model")
            { filter = mf; break; }
        if (filter == null)
        {
            Plugin.Log.LogWarning("Supporter legendaries: " + legend.Prefab
                + " has no model mesh to break, so it breaks unseen.");
            return null;
        }

        Mesh mesh = filter.sharedMesh;
        NaeglingSplit split = NaeglingMesh.Cut(mesh);
        if (split == null)
        {
            Plugin.Log.LogWarning("Supporter legendaries: " + legend.Prefab
                + " model " + mesh.name + " cannot be read or has no chunk marks, so it breaks unseen.");
            return null;
        }

        // The whole haft keeps its renderer — only the mesh goes — and the head
        // comes apart on top of it.
        Transform self = filter.transform;
        MeshRenderer skin = filter.GetComponent<MeshRenderer>();
        // The haft keeps only the core; the head geometry now lives in the chunks.
        filter.sharedMesh = split.Core;

        // The rarity shell is the same geometry on its own renderer. It is cut
        // the same way, or the copies would still carry it whole.
        Transform overlayT = self.Find("MP_RarityShell");
        MeshFilter overlayFilter = overlayT == null ? null : overlayT.GetComponent<MeshFilter>();
        if (overlayFilter != null) overlayFilter.sharedMesh = split.Core;

        // A zero alpha in Lit means none is set, and the halo colour is used.
        Shade = legend.Lit.a > 0f ? legend.Lit : legend.HaloColour;
        Vector3 heart = split.Heart;

        GameObject marker = new GameObject(HeartName);
        marker.transform.SetParent(found, false);
        // The heart is stored in the legend model's space, which is where Awake reads it back.
        marker.transform.localPosition = found.InverseTransformPoint(self.TransformPoint(heart));

        // One GameObject per piece, sharing the haft's rotation and scale. The
        // rarity shell rides along as a child of each chunk, on that chunk's own
        // mesh, so it breaks off with it.
        int count = split.Pieces.Count;
        for (int i = 0; i < count; i++)
        {
            NaeglingMesh.Piece piece = split.Pieces[i];
            // The piece id in the name is what Awake parses to pair each chunk with its lean and
            // turn.
            GameObject segment = new GameObject(ChunkName + piece.Id);
            segment.layer = self.gameObject.layer;
            segment.transform.SetParent(found, false);
            // Chunks start where their geometry sat on the haft, so at rest the head looks whole.
            segment.transform.position = self.TransformPoint(piece.Centre);
            segment.transform.rotation = self.rotation;
            segment.transform.localScale = self.localScale;
            segment.AddComponent<MeshFilter>().sharedMesh = piece.Mesh;
            MeshRenderer segmentRenderer = segment.AddComponent<MeshRenderer>();
            if (skin != null)
            {
                segmentRenderer.sharedMaterials = skin.sharedMaterials;
                segmentRenderer.shadowCastingMode = skin.shadowCastingMode;
            }

            if (overlayT != null)
            {
                GameObject shell = UnityEngine.Object.Instantiate(
                    overlayT.gameObject, segment.transform, false);
                shell.name = "MP_RarityShell";
                // The shell copy is zeroed on its chunk so it lies exactly over the chunk's mesh.
                shell.transform.localPosition = Vector3.zero;
                shell.transform.localRotation = Quaternion.identity;
                shell.transform.localScale = Vector3.one;
                MeshFilter f = shell.GetComponent<MeshFilter>();
                if (f != null) f.sharedMesh = piece.Mesh;
            }
        }

        // Adding the component runs Awake now, after the heart and chunks exist and Shade is set.
        NaeglingHead head = found.gameObject.AddComponent<NaeglingHead>();

        // One set shared by every head.
        NaeglingShards.Pieces = split.Pieces;
        NaeglingShards.Skin = skin != null ? skin.sharedMaterials : null;

        return head;
    }
}

internal sealed class NaeglingSplit
{
    internal Mesh Core;
    internal Vector3 Heart;
    internal readonly List<NaeglingMesh.Piece> Pieces = new List<NaeglingMesh.Piece>();
}
