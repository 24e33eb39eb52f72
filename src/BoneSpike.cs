using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace CysaRa.Content;

/// <summary>
/// A cluster of bone spurs pushing up through the ground, grown at runtime and left to fade.
/// One tall centre spur and five shorter ones leaning outwards, rooted just below the ground,
/// rising quickly with a small overshoot and sinking back before the object is destroyed.
/// </summary>
internal sealed class BoneSpike : MonoBehaviour
{
    static Mesh _mesh;
    static Material _bone;
    static bool _looked;

    float _born;
    float _life;
    float _tall;
    float _wide;

    internal static void Make(Vector3 at, float tall, float wide, float life)
    {
        var mesh = Shape();
        if (mesh == null)
            return;

        var go = new GameObject("MP_DraugaSpike")
        {
            transform =
            {
                // Root a touch below the ground so the spurs read as breaking through it.
                position = at + Vector3.down * 0.15f,
                rotation = Quaternion.Euler(
                    UnityEngine.Random.Range(-6f, 6f),
                    UnityEngine.Random.Range(0f, 360f),
                    UnityEngine.Random.Range(-6f, 6f)),
            },
        };
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = Bone();
        mr.shadowCastingMode = ShadowCastingMode.On;

        var spike = go.AddComponent<BoneSpike>();
        spike._born = Time.time;
        // Clamped to at least 0.6 s so the 0.12 s rise, 0.1 s settle and 0.45 s fade all fit in
        // one lifetime.
        spike._life = Mathf.Max(0.6f, life);
        spike._tall = tall;
        spike._wide = wide;
        // Starts flat; Update drives the y-scale while x/z stay at the given width.
        go.transform.localScale = new Vector3(wide, 0.01f, wide);
    }

    /// <summary>
    /// The bone material, shared by every spike. Copied from the first skull prop that has a
    /// mesh material, with its emission damped; falls back to a plain energy material.
    /// </summary>
    static Material Bone()
    {
        // Only the first call searches; later calls return whatever it settled on, even null, so a
        // failed lookup is never repeated per spawn.
        if (_looked)
            return _bone; // clone is 'bone' or null; never retry every spawn
        _looked = true;

        foreach (var name in new[] { "Skull1", "Skull2", "skull_pile", "TrophySkeleton" })
        {
            var prefab = LegendKit.Prefab(name);
            var mr = prefab != null ? prefab.GetComponentInChildren<MeshRenderer>(true) : null;
            if (mr != null && mr.sharedMaterial != null)
            {
                // A copy, so damping its emission leaves the skull props' own material untouched.
                _bone = new Material(mr.sharedMaterial);
                _bone.name = "MP_DraugaBone";
                // Keep only a faint glow in the grave colour.
                if (_bone.HasProperty("_EmissionColor"))
                {
                    _bone.EnableKeyword("_EMISSION");
                    _bone.SetColor("_EmissionColor", DraugaLooks.Grave * 0.18f);
                }
                return _bone;
            }
        }

        _bone = LegendKit.Energy(DraugaLooks.BoneTone);
        return _bone;
    }

    /// <summary>
    /// One tall centre spur and five shorter spurs of uneven length around it.
    /// Built once and shared by every spike.
    /// </summary>
    static Mesh Shape()
    {
        if (_mesh != null)
            return _mesh;

        var verts = new List<Vector3>();
        var uvs = new List<Vector2>();
        var tris = new List<int>();
        // Fixed seed: every spike gets the same spur layout and jitter, which the shared mesh
        // relies on.
        var rng = new System.Random(4071);

        // Centre stands tallest, the five around lean out and stay low, so the group fans like
        // ribs flung up out of a grave rather than six copies of one prop.
        Spur(verts, uvs, tris, rng, Vector3.zero, Vector3.up,
            length: 1f, radius: 0.26f, sides: 7, bend: 0.14f);
        const int ROUND = 5;
        for (int i = 0; i < ROUND; i++)
        {
            // Spurs sit 72 degrees apart, each nudged up to 30 degrees further so the ring looks
            // uneven.
            float spin = i * (360f / ROUND) + (float)rng.NextDouble() * 30f;
            Vector3 dir = Quaternion.Euler(0f, spin, 0f) * Vector3.forward;
            // Horizontal lean of 0.55 to 0.95 against a vertical of 1, roughly 29 to 44 degrees
            // off upright once normalized.
            Vector3 way = (Vector3.up + dir * (0.55f + (float)rng.NextDouble() * 0.4f)).normalized;
            Spur(verts, uvs, tris, rng, dir * 0.22f, way,
                length: 0.34f + (float)rng.NextDouble() * 0.22f,
                radius: 0.09f + (float)rng.NextDouble() * 0.04f,
                sides: 5, bend: 0.25f);
        }

        var mesh = new Mesh { name = "MP_DraugaSpike" };
        mesh.SetVertices(verts);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        _mesh = mesh;
        return _mesh;
    }

    /// <summary>
    /// One tapering spur from root to tip along <paramref name="way"/>, bent sideways a little,
    /// with jittered ring radii and a closed tip.
    /// </summary>
    static void Spur(List<Vector3> verts, List<Vector2> uvs, List<int> tris, System.Random rng,
        Vector3 root, Vector3 way, float length, float radius, int sides, float bend)
    {
        float[] along    = { 0f, 0.18f, 0.4f, 0.62f, 0.82f, 0.95f };
        float[] taper    = { 1f, 0.86f, 0.64f, 0.42f, 0.2f, 0.07f };

        // The side axis needs a vector not parallel to the spur; a near-forward spur falls back to
        // crossing with right.
        Vector3 side = Vector3.Cross(way, Vector3.forward);
        if (side.sqrMagnitude < 0.01f)
            side = Vector3.Cross(way, Vector3.right);
        side.Normalize();
        Vector3 across = Vector3.Cross(way, side).normalized;

        int root0 = verts.Count;
        for (int i = 0; i < along.Length; i++)
        {
            float t = along[i];
            Vector3 ring = root + way * (length * t)
                                + side * (Mathf.Sin(t * Mathf.PI * 0.8f) * bend * length);
            // One extra vertex per ring (s == sides) repeats angle zero so the seam can carry u =
            // 1 instead of wrapping to 0.
            for (int s = 0; s <= sides; s++)
            {
                float theta = 2f * Mathf.PI * (s % sides) / sides;
                float jitter = 1f + ((float)rng.NextDouble() - 0.5f) * 0.28f;
                float r = radius * taper[i] * jitter;
                verts.Add(ring + (side * Mathf.Cos(theta) + across * Mathf.Sin(theta)) * r);
                uvs.Add(new Vector2((float)s / sides, t));
            }
        }

        // Placed at the same bent position as t = 1 so the cap closes onto the spur's own curve.
        int tip = verts.Count;
        verts.Add(root + way * length + side * (Mathf.Sin(Mathf.PI * 0.8f) * bend * length));
        uvs.Add(new Vector2(0.5f, 1f));

        // Each ring has sides + 1 vertices, so stepping one ring up adds ring2 to the index.
        int ring2 = sides + 1;
        for (int r = 0; r < along.Length - 1; r++)
        for (int s = 0; s < sides; s++)
        {
            int a = root0 + r * ring2 + s, b = a + 1;
            int c = a + ring2,             d = c + 1;
            tris.Add(a); tris.Add(c); tris.Add(b);
            tris.Add(b); tris.Add(c); tris.Add(d);
        }
        int last = root0 + (along.Length - 1) * ring2;
        // Fan from the last ring to the tip; the last ring sits at t = 0.95, taper 0.07, so the
        // cap is short and sharp.
        for (int s = 0; s < sides; s++)
        {
            tris.Add(last + s);
            tris.Add(tip);
            tris.Add(last + s + 1);
        }
    }

    void Update()
    {
        float age = Time.time - _born;
        // Past its life the object removes itself; the shared mesh and material stay for other
        // spikes.
        if (age > _life)
        {
            Destroy(gameObject);
            return;
        }

        // Rise over the first 0.12 s with a cubic ease-out, fast at first then slowing.
        float up = Mathf.Clamp01(age / 0.12f);
        float grow = 1f - Mathf.Pow(1f - up, 3f);
        // After the rise, a 0.1 s bump peaks at 8% overshoot at 0.05 s and returns to 1.
        float settle = up < 1f ? 0f : Mathf.Clamp01((age - 0.12f) / 0.1f);
        float pop = 1f + 0.08f * Mathf.Sin(settle * Mathf.PI);
        // Sinks over the last 0.45 s; with life 1 s, at age 0.775 the height is half.
        float fade = Mathf.Clamp01((_life - age) / 0.45f);

        float y = _tall * grow * pop * fade;
        // Y never reaches zero, since a zero scale would leave the transform degenerate.
        transform.localScale = new Vector3(_wide, Mathf.Max(0.01f, y), _wide);
    }
}
