using System;
using UnityEngine;

namespace CysaRa.Content;

// Self-cleaning surface effects for the aquatic layer.
//
// Each effect is an unlit Sprites/Default alpha plane (or dome) placed just
// above the water, fading in, holding and fading out over its lifetime before
// destroying itself.
internal sealed class SeaFx : MonoBehaviour
{
    // Shapes; meshes are unit-sized and built on first use - no bundled prefabs needed.
    private const int Disc = 0;   // flat disc: ink, shadow

    private const int RingKind = 1;   // flat ring: brightest near its edge, widens slightly
    private const int Dome = 2;       // dome: a swell rising from the surface

    private static Texture2D _soft;
    private static Texture2D _ring;
    private static Material _template;
    private static Mesh _quad;
    private static Mesh _dome;

    private int _kind;
    private float _start;
    private float _life;
    private float _radius;
    private Color _colour;
    private Material _mat;

    // Ink is the one effect that applies a status effect to the local player.
    private bool _inks;

    private int _inkedHash;

    internal static void Ink(Vector3 at, float radius, float seconds)
    {
        var fx = Make("MP_KrakenInk", at, radius, seconds,
            new Color(0.010f, 0.012f, 0.020f, 0.86f), Disc, Soft());
        if (fx != null)
        {
            fx._inks = true;
            // The status effect is looked up by the hash of this name every frame in Update.
            fx._inkedHash = "MP_Inked".GetStableHashCode();
        }
    }

    internal static void Ring(Vector3 at, float radius, float seconds)
    {
        // A dark ring on the water around the spot.
        Make("MP_KrakenRing", at, radius, seconds,
            new Color(0.020f, 0.030f, 0.050f, 0.75f), RingKind, RingTex());
    }

    internal static void Foam(Vector3 at, float radius, float seconds)
    {
        Make("MP_ShipLeakFoam", at, radius, seconds,
            new Color(0.82f, 0.86f, 0.88f, 0.40f), RingKind, RingTex());
    }

    // A swell of dark water with a ring of foam at its edge.
    internal static void Bulge(Vector3 at, float radius, float seconds)
    {
        Make("MP_KrakenBulge", at, radius, seconds,
            new Color(0.05f, 0.16f, 0.24f, 0.55f), Dome, Soft());
        // The foam ring is 1.3 times wider and shares the same lifetime, so it frames the swell.
        Make("MP_KrakenFoam", at, radius * 1.3f, seconds,
            new Color(0.75f, 0.80f, 0.82f, 0.35f), RingKind, RingTex());
    }

    // For an effect that does NOT self-clean, so there is no FX object's lifetime
    // to borrow: the caller owns this one and destroys it. Same shader as
    // everything else.
    internal static GameObject Lasting(string name, float alpha)
    {
        Shader shader = Shader.Find("Sprites/Default");
        if (shader == null)
        {
            return null;
        }

        // Nothing in this class destroys the object or its own material, so both belong to the
        // caller.
        GameObject go = new GameObject(name);
        go.AddComponent<MeshFilter>().sharedMesh = Quad();
        MeshRenderer r = go.AddComponent<MeshRenderer>();
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        Material m = new Material(shader);
        m.mainTexture = RingTex();
        m.color = new Color(0.75f, 0.85f, 0.9f, alpha);
        // Queue 3100 draws after the default transparent queue of 3000, so the effect layers over
        // the water.
        m.renderQueue = 3100;
        r.sharedMaterial = m;
        return go;
    }

    internal static void Shadow(Vector3 at, float radius, float seconds)
    {
        // A dark shadow on the water.
        Make("MP_KrakenShadow", at, radius, seconds,
            new Color(0.010f, 0.020f, 0.040f, 0.60f), Disc, Soft());
    }

    private static SeaFx Make(string name, Vector3 at, float radius, float seconds,
                              Color colour, int kind, Texture2D tex)
    {
        // Sprites/Default unlit alpha plane.
        Shader shader = Shader.Find("Sprites/Default");
        // Without the shader no effect is made and null is returned. Ink checks for this, and the
        // other makers drop the result.
        if (shader == null)
        {
            return null;
        }
        // The template is built once and copied for each effect, so every effect gets its own
        // colour while the shader is found only once.
        if (_template == null)
        {
            _template = new Material(shader);
        }

        GameObject go = new GameObject(name);
        // Float a small distance above the water surface.
        at.y = LivingWater.Water(at) + 0.12f;
        go.transform.position = at;
        // A ring or a disc on the surface, or a squat dome for the swell. Mesh
        // is UNIT-sized and the magnitude rides on the transform, so the one
        // maker serves all.
        go.AddComponent<MeshFilter>().sharedMesh = kind == Dome ? DomeMesh() : Quad();
        MeshRenderer r = go.AddComponent<MeshRenderer>();
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        Material m = new Material(_template);
        m.mainTexture = tex;
        // Alpha starts at zero and Update raises it, so nothing flashes at full opacity before the
        // first frame.
        m.color = new Color(colour.r, colour.g, colour.b, 0f);
        m.renderQueue = 3100;
        r.sharedMaterial = m;
        // A flat effect keeps a Y scale of 1, and a dome starts almost flat, at 0.01, before
        // rising.
        go.transform.localScale = new Vector3(radius * 2f, kind == Dome ? 0.01f : 1f, radius * 2f);

        SeaFx fx = go.AddComponent<SeaFx>();
        fx._kind = kind;
        fx._start = Time.time;
        fx._life = seconds;
        fx._radius = radius;
        fx._colour = colour;
        fx._mat = m;
        return fx;
    }

    private void Update()
    {
        float age = Time.time - _start;
        if (age >= _life)
        {
            // The material was built per effect, so it is destroyed along with the object.
            Destroy(_mat);
            Destroy(gameObject);
            return;
        }

        // Fade in fast, hold, fade out over the tail so nothing ends abruptly.
        float fadeIn = Mathf.Clamp01(age / Mathf.Min(1.2f, _life * 0.3f));
        // Both fades are capped at 30% of the life, so on short effects they never overlap. At 10
        // s this gives a 1.2 s fade-in and a 3 s fade-out, and at 2 s each takes 0.6 s.
        float fadeOut = Mathf.Clamp01((_life - age) / Mathf.Min(3f, _life * 0.3f));
        float a = _colour.a * fadeIn * fadeOut;
        _mat.color = new Color(_colour.r, _colour.g, _colour.b, a);

        if (_kind == Dome)
        {
            // Rises and settles over the lifetime - the swell of something
            // coming up, not a burst. Height is what makes it a dome rather
            // than a lens.
            float up = Mathf.Sin(Mathf.Clamp01(age / _life) * Mathf.PI);
            // Sine of the age fraction peaks mid-life. The width runs from 60% to 100% of the
            // diameter and the height up to 5, and the floor of 0.01 avoids a zero scale at the
            // start and end.
            transform.localScale = new Vector3(
                _radius * 2f * (0.6f + 0.4f * up), Mathf.Max(0.01f, 5f * up),
                _radius * 2f * (0.6f + 0.4f * up));
        }
        else if (_kind == RingKind)
        {
            // A ring that widens slightly over its lifetime.
            float widen = 0.85f + 0.15f * Mathf.Clamp01(age / _life);
            transform.localScale = new Vector3(
                _radius * 2f * widen, 1f, _radius * 2f * widen);
        }

        // Checked every frame rather than on enter, so a player who drifts
        // into the cloud later is still affected. The effect ends on its own
        // timer, so the checks stop with it.
        if (_inks)
        {
            Player me = Player.m_localPlayer;
            // The cloud covers a cylinder from XZ distance under the radius to 6 above the
            // effect's height.
            if (me != null
                && Utils.DistanceXZ(me.transform.position, transform.position) < _radius
                && me.transform.position.y < transform.position.y + 6f)
            {
                SEMan sem = me.GetSEMan();
                // The hash is checked first so an already inked player is not given the effect
                // again every frame.
                if (sem != null && !sem.HaveStatusEffect(_inkedHash))
                {
                    sem.AddStatusEffect(_inkedHash, true);
                }
            }
        }
    }

    private static Mesh Quad()
    {
        if (_quad != null)
        {
            return _quad;
        }

        _quad = new Mesh();
        _quad.name = "MP_SeaQuad";
        _quad.vertices = new[]
        {
            new Vector3(-0.5f, 0f, -0.5f),
            new Vector3( 0.5f, 0f, -0.5f),
            new Vector3( 0.5f, 0f,  0.5f),
            new Vector3(-0.5f, 0f,  0.5f)
        };
        _quad.uv = new[]
        {
            new Vector2(0f, 0f), new Vector2(1f, 0f),
            new Vector2(1f, 1f), new Vector2(0f, 1f)
        };
        // Each triangle is listed in both windings, so the plane stays visible from above and
        // below with no culling settings.
        _quad.triangles = new[] { 0, 2, 1, 0, 3, 2, 0, 1, 2, 0, 2, 3 };
        _quad.RecalculateNormals();
        _quad.RecalculateBounds();
        return _quad;
    }

    // Upper half of a unit sphere, UV over a flat projection so the existing
    // radial alpha textures read as concentric rings/falloff across it.
    private static Mesh DomeMesh()
    {
        if (_dome != null)
        {
            return _dome;
        }

        const int rings = 8;
        const int segs = 24;
        Vector3[] v = new Vector3[(rings + 1) * (segs + 1)];
        Vector2[] uv = new Vector2[v.Length];
        int[] tris = new int[rings * segs * 6];

        int k = 0;
        for (int ri = 0; ri <= rings; ri++)
        {
            float phi = ri / (float)rings * Mathf.PI * 0.5f;
            for (int si = 0; si <= segs; si++)
            {
                float th = si / (float)segs * Mathf.PI * 2f;
                // The radius is halved so the dome spans unit width like the quad, but the height
                // stays at 1, which the transform then scales.
                v[k] = new Vector3(
                    Mathf.Sin(phi) * Mathf.Cos(th) * 0.5f,
                    Mathf.Cos(phi),
                    Mathf.Sin(phi) * Mathf.Sin(th) * 0.5f);
                // UVs use the flat XZ position, so the dome's rim meets the texture edge at d = 1
                // and its top sits at the centre.
                uv[k] = new Vector2(
                    0.5f + Mathf.Sin(phi) * Mathf.Cos(th) * 0.5f,
                    0.5f + Mathf.Sin(phi) * Mathf.Sin(th) * 0.5f);
                k++;
            }
        }

        int t = 0;
        for (int ri = 0; ri < rings; ri++)
        {
            for (int si = 0; si < segs; si++)
            {
                // Rows hold segs + 1 vertices because the seam column is duplicated, which lets
                // the UVs stay continuous across it.
                int a = ri * (segs + 1) + si;
                int b = a + segs + 1;
                tris[t++] = a;
                tris[t++] = a + 1;
                tris[t++] = b;
                tris[t++] = a + 1;
                tris[t++] = b + 1;
                tris[t++] = b;
            }
        }

        _dome = new Mesh();
        _dome.name = "MP_SeaDome";
        _dome.vertices = v;
        _dome.uv = uv;
        _dome.triangles = tris;
        _dome.RecalculateNormals();
        _dome.RecalculateBounds();
        return _dome;
    }

    private static Texture2D Soft()
    {
        if (_soft != null)
        {
            return _soft;
        }

        // Radial falloff: opaque centre, transparent at edge.
        _soft = Radial(64, d => Mathf.Clamp01(1f - Mathf.Pow(d, 3f)));
        return _soft;
    }

    private static Texture2D RingTex()
    {
        if (_ring != null)
        {
            return _ring;
        }

        // Transparent centre and outside, opaque band at ~0.85 of the radius.
        _ring = Radial(64, d => Mathf.Clamp01(1f - Mathf.Abs(d - 0.85f) / 0.12f));
        return _ring;
    }

    private static Texture2D Radial(int size, Func<float, float> alpha)
    {
        Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, false);
        // Clamped so edge alpha does not wrap onto the opposite side.
        t.wrapMode = TextureWrapMode.Clamp;
        Color[] px = new Color[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Pixel centres map to -1..1 and the corners, where d exceeds 1, are left fully
                // transparent.
                float dx = (x + 0.5f) / size * 2f - 1f;
                float dy = (y + 0.5f) / size * 2f - 1f;
                float d = Mathf.Sqrt(dx * dx + dy * dy);
                px[y * size + x] = new Color(1f, 1f, 1f, d > 1f ? 0f : alpha(d));
            }
        }
        t.SetPixels(px);
        t.Apply();
        return t;
    }
}
