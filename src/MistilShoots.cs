using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content;

// Sprigs of mistletoe grown on the weapon's model, one for each graft its owner
// has earned, with a lamp that flashes when the weapon does.
internal sealed class MistilShoots : MonoBehaviour
{
    // Heights along the bole where the offshoots sit.
    private static readonly float[] Heights =
        { 0.56f, 0.49f, 0.42f, 0.35f, 0.28f, 0.22f, -0.26f, -0.33f, -0.4f, -0.47f, -0.54f, -0.61f, 0.6f, 0.45f, -0.37f, -0.68f };

    // Leaf and berry part of the grafts sit in the far corner of the leaves
    // map, where nothing else on the model stands, so those dabs read as what
    // they are meant to be; the grafted wood rides the usual stem columns.
    internal static readonly Rect LeafUv = new Rect(0.754f, 0.754f, 0.242f, 0.242f);

    internal static readonly Rect BerryUv = new Rect(0.754f, 0.629f, 0.117f, 0.117f);

    internal static readonly Rect StemUv = new Rect(0.879f, 0.629f, 0.117f, 0.117f);

    // The bole's girth where the mesh gives none, the height band searched around
    // each seat (and the bow of the sprig), and how far up the lamp sits.
    private const float Bark = 0.028f;
    private const float Band = 0.012f;
    private const float HeadAt = 1f;

    // The graft seats, found from the model mesh once per mesh.
    private static readonly Dictionary<Mesh, Vector4[]> Anchors = new Dictionary<Mesh, Vector4[]>();

    // The single shoot mesh every graft wears.
    private static Mesh _shoot;

    private readonly List<Quaternion> _turns = new List<Quaternion>(16);
    private readonly List<Transform> _parts = new List<Transform>(16);
    private readonly List<float> _grown = new List<float>(16);

    private ZNetView _owner;
    /// <summary>
    /// Only the local player's own weapon flashes; other players' copies grow grafts but keep the
    /// lamp dark.
    /// </summary>
    private bool _mine;
    private Light _lamp;
    private float _flashSeen;
    private float _flash;
    private bool _built;

    // Give the model the grafts, once.
    internal static void Dress(Transform model)
    {
        if (model == null || model.GetComponent<MistilShoots>() != null)
        {
            return;
        }

        model.gameObject.AddComponent<MistilShoots>();
    }

    // Find the owner and the bole, and put the grafts up, hidden, where they go.
    private void Start()
    {
        var owner = GetComponentInParent<Player>();
        _owner = owner != null ? owner.GetComponent<ZNetView>() : null;
        _mine = owner != null && owner == Player.m_localPlayer;
        // The current stamp is taken as seen, so an equip right after a flash does not replay it.
        _flashSeen = Mistilteinn.FlashedAt;

        Build();
    }

    // Raise the grafts on the sides, dressing them in the model's own material.
    private void Build()
    {
        // Build runs at most once, even when it gives up early because there is no material. In
        // that case no parts exist, and Update does nothing.
        if (_built)
        {
            return;
        }

        _built = true;

        Transform model = transform.Find("model");
        MeshRenderer bole = model != null ? model.GetComponent<MeshRenderer>() : GetComponentInChildren<MeshRenderer>(true);
        Material skin = bole != null ? bole.sharedMaterial : null;
        if (skin == null)
        {
            return;
        }

        Mesh shoot = Shoot();
        // One seat is returned for each entry in Heights, so seats[i] below stays in range.
        Vector4[] seats = Anchor(bole.GetComponent<MeshFilter>());

        // Turn by the golden angle so no two have the same face, and lean each
        // out along the bole.
        float golden = 137.508f;

        for (int i = 0; i < Heights.Length; i++)
        {
            Vector4 seat = seats[i];
            float heading = (i * golden + 20f) * Mathf.Deg2Rad;
            var across = new Vector3(Mathf.Cos(heading), Mathf.Sin(heading), 0f);
            Vector3 lean = (across * 0.85f + Vector3.forward * (0.55f + 0.1f * (i % 3))).normalized;

            var holder = new GameObject("MP_Graft_" + i.ToString(CultureInfo.InvariantCulture));
            holder.layer = gameObject.layer;
            holder.transform.SetParent(transform, false);
            // The graft is pushed out to 0.9 of the bole's girth, so its base sits just inside the
            // bark.
            holder.transform.localPosition = new Vector3(seat.x, seat.y, seat.z) + across * (seat.w * 0.9f);
            holder.transform.localRotation = Quaternion.LookRotation(lean, across);
            _turns.Add(holder.transform.localRotation);
            // Every graft starts at zero scale and inactive; Update grows them as they are earned.
            holder.transform.localScale = Vector3.zero;

            holder.AddComponent<MeshFilter>().sharedMesh = shoot;
            var shown = holder.AddComponent<MeshRenderer>();
            shown.sharedMaterial = skin;
            shown.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            holder.SetActive(false);

            _parts.Add(holder.transform);
            _grown.Add(0f);
        }

        var glow = new GameObject("MP_GraftLamp");
        glow.layer = gameObject.layer;
        glow.transform.SetParent(transform, false);
        glow.transform.localPosition = Vector3.forward * HeadAt;

        _lamp = FxCalm.Calm(glow.AddComponent<Light>());
        _lamp.type = LightType.Point;
        _lamp.color = new Color(0.9f, 1f, 0.78f);
        _lamp.range = 2.4f;
        _lamp.intensity = 0f;
        _lamp.shadows = LightShadows.None;
        _lamp.enabled = false;
    }

    // Where each offshoot grows from: the centre and girth of the bole at each
    // height, measured from the mesh once and kept.
    private Vector4[] Anchor(MeshFilter filter)
    {
        Mesh baked = filter != null ? filter.sharedMesh : null;
        if (baked != null && Anchors.TryGetValue(baked, out Vector4[] seats))
        {
            return seats;
        }

        // A plain bole, used wherever the mesh gives no answer.
        var boleline = new Vector4[Heights.Length];
        for (int i = 0; i < Heights.Length; i++)
        {
            boleline[i] = new Vector4(0f, 0f, Heights[i], Bark);
        }

        if (baked == null || !baked.isReadable)
        {
            return boleline;
        }

        Vector3[] verts = baked.vertices;
        // Vertices are moved into this object's local space so the heights line up with its z
        // axis, whatever lies between here and the mesh.
        Matrix4x4 basis = transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
        var here = new Vector3[verts.Length];
        for (int i = 0; i < verts.Length; i++)
        {
            here[i] = basis.MultiplyPoint3x4(verts[i]);
        }

        for (int i = 0; i < Heights.Length; i++)
        {
            float level = Heights[i];

            // Centre of the ring at this height, in local space.
            Vector2 avg = Vector2.zero;
            int found = 0;
            foreach (Vector3 point in here)
            {
                if (Mathf.Abs(point.z - level) >= Band)
                {
                    continue;
                }

                avg += new Vector2(point.x, point.y);
                found++;
            }

            // A height with fewer than four vertices in the band keeps the plain bole entry.
            if (found < 4)
            {
                continue;
            }

            avg /= found;

            // Take the points close to that centre, measure the ring there and
            // centre on it; the bole is not circular and leans.
            Vector2 nave = Vector2.zero;
            int core = 0;
            foreach (Vector3 point in here)
            {
                var across = new Vector2(point.x, point.y);
                if (Mathf.Abs(point.z - level) < Band && (across - avg).magnitude < 0.045f)
                {
                    nave += across;
                    core++;
                }
            }

            if (core < 4)
            {
                continue;
            }

            nave /= core;

            float girth = 0f;
            foreach (Vector3 point in here)
            {
                var across = new Vector2(point.x, point.y);
                if (Mathf.Abs(point.z - level) < Band && (across - nave).magnitude < 0.045f)
                {
                    girth += (across - nave).magnitude;
                }
            }

            // The girth is the mean distance of the core points from the new centre, held between
            // 0.018 and 0.04.
            boleline[i] = new Vector4(nave.x, nave.y, level,
                Mathf.Clamp(girth / core, 0.018f, 0.04f));
        }

        Anchors[baked] = boleline;
        return boleline;
    }

    // How many grafts show, as stored on the owner.
    private int Want()
    {
        if (_owner == null || !_owner.IsValid())
        {
            return 0;
        }

        // The stored count is clamped to the grafts that were built, so a high or negative value
        // cannot index past them.
        return Mathf.Clamp(_owner.GetZDO().GetInt("MP_mistilteinn_grafts", 0), 0, _parts.Count);
    }

    // Grow or wither each graft toward what is wanted, sway them, size the model,
    // and flash the lamp.
    private void Update()
    {
        if (!_built || _parts.Count == 0)
        {
            return;
        }

        int want = Want();

        for (int i = 0; i < _parts.Count; i++)
        {
            float target = i < want ? 1f : 0f;

            // Quick to grow, slow to wither.
            float blend = Mathf.MoveTowards(_grown[i], target,
                Time.deltaTime * (target > _grown[i] ? 2.6f : 0.9f));

            // Grafts already settled at zero or full size are skipped, so there is no per frame
            // work for them.
            if (Mathf.Approximately(blend, _grown[i]) && (blend <= 0f || blend >= 1f))
            {
                continue;
            }

            _grown[i] = blend;

            Transform part = _parts[i];
            bool active = blend > 0.01f;
            if (part.gameObject.activeSelf != active)
            {
                part.gameObject.SetActive(active);
            }

            // Swell at the base out first, the way new wood rises, then lengthen.
            float rise = blend * blend * (3f - 2f * blend);
            part.localScale = new Vector3(rise, rise, Mathf.Clamp01(blend * 1.4f));
        }

        // A soft breeze, the offshoots each to their own phase.
        float now = Time.time;
        for (int i = 0; i < _parts.Count && i < _turns.Count; i++)
        {
            if (_grown[i] <= 0.01f)
            {
                continue;
            }

            // The sway is applied on top of the stored rest turn, never accumulated, so it cannot
            // drift.
            _parts[i].localRotation = _turns[i]
                * Quaternion.Euler(
                    4f * Mathf.Sin(now * 1.6f + i * 1.3f),
                    3f * Mathf.Sin(now * 1.1f + i * 0.7f),
                    0f);
        }

        // The model grows a little with each graft.
        float taller = 1f + Mistilteinn.Taller * want;
        if (Mathf.Abs(transform.localScale.x - taller) > 0.0005f)
        {
            // Scale moves at 0.08 a second; the threshold stops it chasing the target forever in
            // tiny steps.
            transform.localScale = Vector3.one *
                Mathf.MoveTowards(transform.localScale.x, taller, Time.deltaTime * 0.08f);
        }

        if (_lamp == null)
        {
            return;
        }

        // A new flash comes from the stamp, for the local player only.
        if (_mine && Mistilteinn.FlashedAt > _flashSeen)
        {
            _flashSeen = Mistilteinn.FlashedAt;
            _flash = 1f;
        }

        // A flash dies away in about 0.56 seconds, after which the lamp is switched off
        // altogether.
        _flash = Mathf.MoveTowards(_flash, 0f, Time.deltaTime * 1.8f);

        bool lit = _flash > 0.01f;
        if (_lamp.enabled != lit)
        {
            _lamp.enabled = lit;
        }

        _lamp.intensity = 3.2f * _flash;
    }

    // One sprig, thinnest at the tip, with leaves and berries at the end.
    private static Mesh Shoot()
    {
        // The mesh is built once and shared by every graft on every weapon, so it must not be
        // changed per instance.
        if (_shoot != null)
        {
            return _shoot;
        }

        var spots = new List<Vector3>(160);
        var uvs = new List<Vector2>(160);
        var tris = new List<int>(400);

        // The bark on the spine, thinning and bending toward the tip.
        Stem(spots, uvs, tris);

        // Two leaves fanning out and slightly up from the tip.
        Leaf(spots, uvs, tris, 1f);
        Leaf(spots, uvs, tris, -1f);

        // Two berries at the tip.
        Berry(spots, uvs, tris, new Vector3(0.006f, 0.004f, 0.086f), 0.0075f);
        Berry(spots, uvs, tris, new Vector3(-0.005f, -0.003f, 0.083f), 0.0065f);

        var mesh = new Mesh { name = "MP_MistilteinnShoot" };
        mesh.SetVertices(spots);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(tris, 0);

        // Lit and shaded like the wood everywhere else.
        mesh.RecalculateNormals();
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();

        _shoot = mesh;
        return mesh;
    }

    // A point on a dab by two fractions, so a dab can be hung off a corner of
    // a map with nothing else on it.
    private static Vector2 At(Rect region, float u, float v)
    {
        // Fractions are clamped, so a point can never stray off its own region of the map.
        return new Vector2(
            region.x + region.width * Mathf.Clamp01(u),
            region.y + region.height * Mathf.Clamp01(v));
    }

    // The spine of the twig at a fraction along it, with a little bow to it.
    private static Vector3 Spine(float t)
    {
        return new Vector3(Band * Mathf.Sin(t * 2.4f), 0.008f * t * t, 0.085f * t);
    }

    // The running bark: four rings of five sides, thinning as they go.
    private static void Stem(List<Vector3> spots, List<Vector2> uvs, List<int> tris)
    {
        int first = spots.Count;
        int sides = 5;
        for (int ring = 0; ring < 4; ring++)
        {
            float t = ring / 3f;
            Vector3 seat = Spine(t);
            float reach = Mathf.Lerp(0.0055f, 0.0028f, t);
            for (int side = 0; side <= sides; side++)
            {
                float angle = Mathf.PI * 2f * side / sides;
                spots.Add(seat + new Vector3(Mathf.Cos(angle) * reach, Mathf.Sin(angle) * reach, 0f));
                // Each ring has six vertices for five sides; the last one repeats the first so the
                // UVs can wrap from 0 to 1 without a seam.
                uvs.Add(At(StemUv, (float)side / sides, t));
            }
        }

        // The front side only, the small wood counts as one sided.
        for (int ring = 0; ring < 3; ring++)
        {
            for (int side = 0; side < sides; side++)
            {
                int a = first + ring * (sides + 1) + side;
                int b = a + 1;
                int c = a + sides + 1;
                int d = c + 1;
                tris.Add(a); tris.Add(c); tris.Add(b);
                tris.Add(b); tris.Add(c); tris.Add(d);
            }
        }
    }

    // One leaf: a ribbon from the tip, paired strips for the shaded side too.
    private static void Leaf(List<Vector3> spots, List<Vector2> uvs, List<int> tris, float side)
    {
        Vector3 rootAt = Spine(1f);
        var reach = new Vector3(side * 0.78f, 0.12f, 0.62f).normalized;
        Vector3 broad = Vector3.Cross(reach, Vector3.up).normalized;
        if (broad.sqrMagnitude < 0.01f)
        {
            broad = Vector3.right;
        }

        Vector3 lift = Vector3.Cross(broad, reach).normalized;
        float run = 0.058f;

        // The leaf's own card: the dab on the leaves map's spare corner, with a
        // slight ridge up the middle, once for each face.
        for (int side2 = 0; side2 < 2; side2++)
        {
            int first = spots.Count;
            for (int step = 0; step <= 5; step++)
            {
                float f = step / 5f;
                // The width follows a half sine, kept above 0.002 so the tip never collapses; 0.08
                // keeps the base from starting at zero width.
                float width = 0.0105f * Mathf.Sin(Mathf.PI * Mathf.Lerp(0.08f, 1f, f)) + 0.002f;
                Vector3 middle = rootAt
                    + reach * run * f
                    + lift * (0.006f * Mathf.Sin(Mathf.PI * f) + (side2 == 0 ? 0.0012f : -0.0012f));
                for (int across = 0; across < 3; across++)
                {
                    spots.Add(middle
                        + broad * ((across - 1) * width)
                        + lift * (0.0025f * (1f - Mathf.Abs(across - 1))));
                    uvs.Add(At(LeafUv, across * 0.5f, f));
                }
            }

            for (int step = 0; step < 5; step++)
            {
                for (int strip = 0; strip < 2; strip++)
                {
                    int a = first + step * 3 + strip;
                    int b = a + 1;
                    int c = a + 3;
                    int d = c + 1;
                    if (side2 == 0)
                    {
                        tris.Add(a); tris.Add(c); tris.Add(b);
                        tris.Add(b); tris.Add(c); tris.Add(d);
                    }
                    else
                    {
                        // The back face uses the opposite winding, so it faces the other way, and
                        // the leaf shows from both sides.
                        tris.Add(a); tris.Add(b); tris.Add(c);
                        tris.Add(b); tris.Add(d); tris.Add(c);
                    }
                }
            }
        }
    }

    // A berry: an octahedron of the berry dab, small as the tip it sits at.
    private static void Berry(List<Vector3> spots, List<Vector2> uvs, List<int> tris, Vector3 centre, float radius)
    {
        int first = spots.Count;
        Vector3[] poles = { Vector3.up, Vector3.down, Vector3.left, Vector3.right, Vector3.forward, Vector3.back };
        foreach (Vector3 pole in poles)
        {
            spots.Add(centre + pole * radius);
            // Only x and y pick the UV, so the front and back poles both map to the centre of the
            // berry region.
            uvs.Add(At(BerryUv, 0.5f + pole.x * 0.3f, 0.5f + pole.y * 0.3f));
        }

        int[,] faces =
        {
            { 0, 4, 3 }, { 0, 3, 5 }, { 0, 5, 2 }, { 0, 2, 4 },
            { 1, 3, 4 }, { 1, 5, 3 }, { 1, 2, 5 }, { 1, 4, 2 }
        };
        for (int face = 0; face < 8; face++)
        {
            tris.Add(first + faces[face, 0]);
            tris.Add(first + faces[face, 1]);
            tris.Add(first + faces[face, 2]);
        }
    }
}
