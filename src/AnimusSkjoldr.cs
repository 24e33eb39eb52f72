using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace CysaRa.Content;

/// <summary>
/// Animus Skjoldr's wolf eyes. The two eyes found in the figurine's model become glowing
/// spheres, with a lamp between them. A rim glow is cut from the model's vertex colours.
/// All of them brighten as the item grows.
/// </summary>
internal static partial class AnimusSkjoldr
{
    /// <summary>The prefix of the model mesh's name.</summary>
    internal const string Model = "MP_LegendModel_AnimusSkjoldr";
    /// <summary>
    /// The name of the host object that holds the eyes, the lamp and the rim; an old host of this
    /// name is destroyed before each rebuild.
    /// </summary>
    internal const string EyesName = "MP_SkjoldrEyes";
    /// <summary>The key the growth is published under.</summary>
    internal const string Key = "MP_SkjoldrEyes";
    /// <summary>Eye glow at no growth and at full growth.</summary>
    internal const float DullGlow = 0.35f;
    /// <summary>
    /// Glow follows the square of growth, so at half growth it is only a quarter of the way: 0.35 +
    /// 3.05 × 0.25 ≈ 1.11.
    /// </summary>
    internal const float BrightGlow = 3.4f;
    /// <summary>Eye size factor at no growth and at full growth.</summary>
    internal const float DullSize = 0.9f;
    /// <summary>
    /// Size grows in a straight line, so at half growth the factor is 1.4.
    /// </summary>
    internal const float BrightSize = 1.9f;
    /// <summary>The lamp's intensity at full growth.</summary>
    internal const float BrightLamp = 1.1f;
    internal const float MostReach = 0.035f;
    /// <summary>The name of the rim glow object.</summary>
    internal const string RimName = "rim";
    /// <summary>The growth from which the rim starts to glow.</summary>
    internal const float RimFrom = 0.75f;
    /// <summary>
    /// The rim's full brightness, multiplied into its tint; Heat scales it from zero above RimFrom.
    /// </summary>
    internal const float RimBright = 1.6f;
    /// <summary>How far the rim shell stands off the surface, as a share of the mesh's size.</summary>
    internal const float RimLift = 0.0006f;
    /// <summary>A corner whose red channel is above this marks a rim triangle.</summary>
    internal const float RimLit = 0.02f;

    /// <summary>
    /// Counts the visuals that got their eyes; a model without eyes and a failed build do not add
    /// to it.
    /// </summary>
    internal static int Built { get; private set; }

    internal static readonly Rect EyeUv = new(0.5f, 0.75f, 0.0625f, 0.0625f);

    private static readonly string[] RimShaders = new[]
    {
        "Legacy Shaders/Particles/Additive",
        "Particles/Standard Unlit",
        "Legacy Shaders/Particles/Alpha Blended",
        "Sprites/Default",
    };

    /// <summary>
    /// Used when the legend's glow colour has zero alpha.
    /// </summary>
    private static readonly Color Fallback = new(0.38f, 0.95f, 0.8f, 1f);
    private static Material _rimSkin;
    /// <summary>Each mesh's cut rim, built once.</summary>
    private static readonly Dictionary<Mesh, Mesh> RimMeshes = new();
    /// <summary>A template primitive sphere, built once and shared.</summary>
    private static Mesh _ball;
    /// <summary>The glowing skin, shared by both eyes.</summary>
    private static Material _skin;
    /// <summary>Each model mesh's eyes, found once (null where the mesh cannot be read).</summary>
    private static readonly Dictionary<Mesh, Vector4[]> Found = new();

    /// <summary>
    /// Gives a built Skjoldr visual its eyes, lamp and rim glow. A model without eyes is
    /// reported and left unchanged.
    /// </summary>
    internal static void Dress(Legend legend, GameObject made)
    {
        // Only this one legendary is dressed, and nothing is built on a headless server because
        // nothing would be drawn.
        if (legend == null || made == null || legend.Prefab != "MP_Legend_AnimusSkjoldr" || GUIManager.IsHeadless())
        {
            return;
        }
        try
        {
            var filter = Face(made);
            var eyes = Eyes(filter);
            if (eyes == null)
            {
                Plugin.Log.LogWarning($"Supporter legendaries: {legend.Prefab} found no wolf eyes in its model, so they do not wake with it. Everything else is unaffected.");
                return;
            }
            var host = filter.transform.Find(EyesName);
            if (host != null)
            {
                // DestroyImmediate and not Destroy, so the old host is gone before the new one of
                // the same name is added, and a later Find cannot return the stale host.
                UnityEngine.Object.DestroyImmediate(host.gameObject);
            }

            var tone = legend.Lit.a > 0f ? legend.Lit : Fallback;
            var go = new GameObject(EyesName);
            go.layer = filter.gameObject.layer;
            go.transform.SetParent(filter.transform, false);
            var eyesBehaviour = go.AddComponent<SkjoldrEyes>();
            eyesBehaviour.Tone = tone;
            // Glows and Sizes are indexed the same way as eyes, and LateUpdate relies on this.
            eyesBehaviour.Glows = new Renderer[eyes.Length];
            eyesBehaviour.Sizes = new float[eyes.Length];
            var middle = Vector3.zero;
            for (var i = 0; i < eyes.Length; i++)
            {
                var go2 = new GameObject($"eye{i}");
                go2.layer = go.layer;
                go2.transform.SetParent(go.transform, false);
                go2.transform.localPosition = new Vector3(eyes[i].x, eyes[i].y, eyes[i].z);
                // The w component holds the eye's radius, so the sphere is scaled by twice that
                // size.
                var size = eyes[i].w * 2f;
                go2.transform.localScale = Vector3.one * size * DullSize;
                go2.AddComponent<MeshFilter>().sharedMesh = Ball();
                var renderer = go2.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = Skin(tone);
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                eyesBehaviour.Glows[i] = renderer;
                eyesBehaviour.Sizes[i] = size;
                middle += go2.transform.localPosition;
            }
            var lampGo = new GameObject("lamp") { layer = go.layer };
            lampGo.transform.SetParent(go.transform, false);
            // The lamp stands between the eyes.
            lampGo.transform.localPosition = middle / eyes.Length;
            var lamp = FxCalm.Calm(lampGo.AddComponent<Light>());
            lamp.type = LightType.Point;
            lamp.color = tone;
            lamp.range = 1.4f;
            // It starts dark, and LateUpdate sets its intensity from the growth.
            lamp.intensity = 0f;
            lamp.shadows = LightShadows.None;
            eyesBehaviour.Lamp = lamp;
            eyesBehaviour.Rim = Rim(filter, go, tone);
            Built++;
            Plugin.Detail($"Supporter legendaries: {legend.Prefab} has {eyes.Length} wolf eye(s) that wake with it.");
        }
        catch (Exception error)
        {
            LegendKit.Warn("the wolf's eyes could not be set", error);
        }
    }

    /// <summary>
    /// The rim glow as its own renderer under the eyes' host, hidden until it burns, or null
    /// where the model carries no rim or no shader for it is found.
    /// </summary>
    private static Renderer Rim(MeshFilter filter, GameObject host, Color tone)
    {
        var rim = RimMesh(filter.sharedMesh);
        var skin = rim != null ? RimSkin() : null;
        if (rim == null || skin == null)
        {
            Plugin.Detail("Supporter legendaries: Skjoldr's model carries no rim glow, so the rim stays dark at full growth.");
            return null;
        }
        var go = new GameObject(RimName) { layer = host.layer };
        go.transform.SetParent(host.transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = rim;
        var renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = skin;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.enabled = false;
        return renderer;
    }

    /// <summary>
    /// The model's rim, cut out of a readable mesh and lifted slightly off its surface; built
    /// once per mesh, null where the mesh is unreadable or carries no rim.
    /// </summary>
    internal static Mesh RimMesh(Mesh mesh)
    {
        if (mesh == null)
        {
            return null;
        }
        // A cached null also returns here, so a mesh without a rim is not cut again.
        if (RimMeshes.TryGetValue(mesh, out var cut))
        {
            return cut;
        }
        Mesh built = null;
        if (mesh.isReadable)
        {
            var verts = mesh.vertices;
            var colors = mesh.colors;
            var normals = mesh.normals;
            // Colours must match the vertices one to one, or the red-channel test would index past
            // them.
            if (colors != null && colors.Length == verts.Length && verts.Length > 0)
            {
                // The lift scales with the mesh's size; for a mesh whose bounds diagonal is 2 it
                // is 2 × 0.0006 = 0.0012 units.
                built = RimCut(verts, normals, colors, mesh.triangles, mesh.bounds.size.magnitude * RimLift);
            }
        }
        // A mesh that could not be read is remembered too; otherwise each rebuild re-reads and re-reports it.
        RimMeshes[mesh] = built;
        return built;
    }

    /// <summary>
    /// Cuts the rim from plain geometry. A triangle is kept if any corner's red channel is above
    /// <see cref="RimLit"/>. Every kept vertex is lifted along its normal by <paramref name="lift"/>
    /// and painted grey by its red channel.
    /// </summary>
    internal static Mesh RimCut(Vector3[] verts, Vector3[] normals, Color[] colors, int[] tris, float lift)
    {
        // Maps old vertex indices to new ones, so each shared vertex is copied once and the kept
        // triangles still share it.
        var remap = new Dictionary<int, int>();
        var points = new List<Vector3>();
        var paint = new List<Color>();
        var keep = new List<int>();
        // The i + 2 bound ignores an incomplete trailing triangle.
        for (var i = 0; i + 2 < tris.Length; i += 3)
        {
            if (Mathf.Max(colors[tris[i]].r, Mathf.Max(colors[tris[i + 1]].r, colors[tris[i + 2]].r)) <= RimLit)
            {
                continue;
            }
            for (var j = 0; j < 3; j++)
            {
                var from = tris[i + j];
                if (!remap.TryGetValue(from, out var to))
                {
                    to = points.Count;
                    remap[from] = to;
                    // Without normals that match the vertices, the rim is not lifted and lies
                    // right on the surface.
                    var normal = normals != null && normals.Length == verts.Length ? normals[from] : Vector3.zero;
                    points.Add(verts[from] + normal * lift);
                    var v = Mathf.Clamp01(colors[from].r);
                    // The grey level is the red channel clamped to 0..1, so the rim fades out
                    // where the red paint is weak.
                    paint.Add(new Color(v, v, v, v));
                }
                keep.Add(to);
            }
        }
        if (keep.Count == 0)
        {
            // The mesh paints no rim at all.
            return null;
        }
        var rim = new Mesh { name = "MP_SkjoldrRimGlow" };
        rim.SetVertices(points);
        rim.SetColors(paint);
        rim.SetTriangles(keep, 0);
        rim.RecalculateBounds();
        return rim;
    }

    /// <summary>The rim's material, built once from the first of <see cref="RimShaders"/> that
    /// is found: tinted black, additive where the shader allows it, without depth writes, and
    /// drawn after the transparent queue.</summary>
    private static Material RimSkin()
    {
        if (_rimSkin != null)
        {
            return _rimSkin;
        }
        Shader shader = null;
        // Takes the first shader that exists in this build, in the listed order.
        for (var i = 0; i < RimShaders.Length && shader == null; i++)
        {
            shader = Shader.Find(RimShaders[i]);
        }
        if (shader == null)
        {
            return null;
        }
        _rimSkin = new Material(shader) { name = "MP_SkjoldrRimGlow" };
        foreach (var prop in new[] { "_Color", "_TintColor" })
        {
            if (_rimSkin.HasProperty(prop))
            {
                // Black tint keeps an additive rim invisible until SkjoldrEyes sets its tint
                // through a property block.
                _rimSkin.SetColor(prop, Color.black);
            }
        }
        if (_rimSkin.HasProperty("_SrcBlend") && _rimSkin.HasProperty("_DstBlend"))
        {
            // One/One blending adds the rim's colour to what is behind it, where the shader
            // exposes these properties.
            _rimSkin.SetFloat("_SrcBlend", (float)BlendMode.One);
            _rimSkin.SetFloat("_DstBlend", (float)BlendMode.One);
        }
        if (_rimSkin.HasProperty("_ZWrite"))
        {
            _rimSkin.SetFloat("_ZWrite", 0f);
        }
        // It draws after ordinary transparent objects, so the glow sits on top of them.
        _rimSkin.renderQueue = (int)RenderQueue.Transparent + 50;
        return _rimSkin;
    }

    /// <summary>How lit the rim is at a growth: dark up to <see cref="RimFrom"/>, then a smooth
    /// rise to full at full growth.</summary>
    internal static float Heat(float grown)
    {
        if (grown <= RimFrom)
        {
            return 0f;
        }
        // Reaches full over the last quarter of growth; the smoothstep curve then eases it. At
        // growth 0.875, blend is 0.5, which gives 0.5.
        var blend = Mathf.Clamp01((grown - RimFrom) / 0.25f);
        return blend * blend * (3f - 2f * blend);
    }

    /// <summary>The mesh filter under the visual root whose mesh name starts with the model's
    /// name.</summary>
    internal static MeshFilter Face(GameObject root)
    {
        if (root == null)
        {
            return null;
        }
        foreach (var filter in root.GetComponentsInChildren<MeshFilter>(true))
        {
            // A null mesh name counts as empty, so it never matches.
            if (filter != null && filter.sharedMesh != null && (filter.sharedMesh.name ?? "").StartsWith(Model, StringComparison.Ordinal))
            {
                return filter;
            }
        }
        return null;
    }

    /// <summary>
    /// Where a mesh's eyes stand (object space, with the size in the w component), or null
    /// if the mesh is missing or cannot be read or no eyes are found. Found once per mesh.
    /// </summary>
    internal static Vector4[] Eyes(MeshFilter filter)
    {
        var mesh = filter != null ? filter.sharedMesh : null;
        if (mesh == null)
        {
            return null;
        }
        // Cached nulls return too, so an unreadable mesh is not read again.
        if (Found.TryGetValue(mesh, out var known))
        {
            return known;
        }
        Vector4[] eyes = null;
        if (mesh.isReadable)
        {
            eyes = Split(mesh.vertices, mesh.uv, mesh.bounds.size.magnitude);
        }
        Found[mesh] = eyes;
        return eyes;
    }

    /// <summary>
    /// The eyes among a mesh's vertices: those whose UV lies in EyeUv, gathered into one eye for
    /// every group that lies within MostReach of the mesh's size of its first vertex. Each eye is its
    /// group's middle, with the farthest vertex's distance from it in w; null when there is none.
    /// </summary>
    private static Vector4[] Split(Vector3[] vertices, Vector2[] uv, float size)
    {
        if (vertices == null || uv == null || uv.Length != vertices.Length) return null;
        float reach = MostReach * size;
        var seeds = new List<Vector3>();
        var groups = new List<List<Vector3>>();
        for (var i = 0; i < vertices.Length; i++)
        {
            if (!EyeUv.Contains(uv[i])) continue;
            var joined = false;
            for (var g = 0; g < seeds.Count && !joined; g++)
            {
                if ((vertices[i] - seeds[g]).magnitude > reach) continue;
                groups[g].Add(vertices[i]);
                joined = true;
            }
            if (joined) continue;
            seeds.Add(vertices[i]);
            groups.Add(new List<Vector3> { vertices[i] });
        }
        if (groups.Count == 0) return null;
        var eyes = new Vector4[groups.Count];
        for (var g = 0; g < groups.Count; g++)
        {
            var middle = Vector3.zero;
            foreach (var point in groups[g]) middle += point;
            middle /= groups[g].Count;
            var radius = 0f;
            foreach (var point in groups[g]) radius = Mathf.Max(radius, (point - middle).magnitude);
            eyes[g] = new Vector4(middle.x, middle.y, middle.z, radius);
        }
        return eyes;
    }

    private static Mesh Ball()
    {
        if (_ball == null)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            _ball = go.GetComponent<MeshFilter>().sharedMesh;
            // Only the primitive's mesh is kept; the temporary object is destroyed at once.
            UnityEngine.Object.DestroyImmediate(go);
        }
        return _ball;
    }

    private static Material Skin(Color tone)
    {
        if (_skin == null)
        {
            // The first caller's tone fixes the shared material. Each eye's own tint comes later
            // through property blocks.
            _skin = LegendKit.Energy(tone);
            _skin.name = "MP_SkjoldrEyeGlow";
        }
        return _skin;
    }

    /// <summary>The item's growth, 0 to 1, or 0 while it is not awake.</summary>
    internal static float Grown(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared == null || !LegendWaking.Awake(item))
        {
            return 0f;
        }
        return Mathf.Clamp01(LegendGrowth.Grown(item));
    }

    /// <summary>The Skjoldr the player carries as his shield, or null.</summary>
    internal static ItemDrop.ItemData Carried(Player player)
    {
        var carried = LegendCasts.Shield(player);
        var legend = carried == null ? null : SupporterLegendaries.Of(carried.m_shared);
        return legend != null && legend.Prefab == "MP_Legend_AnimusSkjoldr" ? carried : null;
    }

    /// <summary>How bright the eyes glow at a growth.</summary>
    internal static float Glow(float grown)
    {
        return Mathf.Lerp(DullGlow, BrightGlow, grown * grown);
    }

    /// <summary>How large the eyes stand at a growth.</summary>
    internal static float Size(float grown)
    {
        return Mathf.Lerp(DullSize, BrightSize, grown);
    }
}

/// <summary>
/// Drives one Skjoldr visual's eyes, lamp and rim by the item's growth. The local player
/// publishes his growth; other players' visuals read it; a dropped item reads its own.
/// </summary>
internal sealed class SkjoldrEyes : MonoBehaviour
{
    internal Color Tone;
    internal Renderer[] Glows;
    internal float[] Sizes;
    internal Light Lamp;
    internal Renderer Rim;
    private Player _owner;
    private ItemDrop _drop;
    private bool _looked;
    private static readonly int KeyHash = "MP_SkjoldrEyes".GetStableHashCode();
    private static readonly int TintId = Shader.PropertyToID("_TintColor");
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
    /// <summary>
    /// The -1 start values differ from any real glow, so the first frame always paints.
    /// </summary>
    private float _rimShown = -1f;
    private float _shown = -1f;
    private MaterialPropertyBlock _block;
    private float _sent = -1f;
    private float _sentAt;

    private void Look()
    {
        _looked = true;
        _owner = GetComponentInParent<Player>();
        // A dropped item is looked for only when no player owns the visual.
        _drop = _owner == null ? GetComponentInParent<ItemDrop>() : null;
        if (Lamp != null)
        {
            LegendFx.Far(Lamp);
        }
    }

    private float Grown()
    {
        if (_owner != null)
        {
            if (_owner == Player.m_localPlayer)
            {
                var grown = AnimusSkjoldr.Grown(AnimusSkjoldr.Carried(_owner));
                // Only the local player computes his growth. He publishes it for others, and
                // remote visuals read it back under the same key.
                LegendLit.Publish(_owner, AnimusSkjoldr.Key, grown, ref _sent, ref _sentAt);
                return grown;
            }
            return Mathf.Clamp01(LegendLit.Read(_owner, KeyHash, 0f));
        }
        return _drop != null && _drop.m_itemData != null ? AnimusSkjoldr.Grown(_drop.m_itemData) : 0f;
    }

    /// <summary>Paints the rim at its growth, pulsing at full growth; it is hidden while it
    /// does not glow.</summary>
    private void Heat(float grown)
    {
        if (Rim == null)
        {
            return;
        }
        var heat = AnimusSkjoldr.Heat(grown);
        // At full growth the rim pulses.
        if (grown >= 0.999f)
        {
            // The pulse scales heat between 0.7 and 1.0.
            heat *= 0.85f + 0.15f * Mathf.Sin(Time.time * 1.6f);
        }
        var glow = heat * AnimusSkjoldr.RimBright;
        // Changes below 0.01 are skipped, to save property-block writes each frame.
        if (Mathf.Abs(glow - _rimShown) < 0.01f)
        {
            return;
        }
        _rimShown = glow;
        // A glow of 0.01 or less disables the renderer instead of drawing it black.
        var shown = glow > 0.01f;
        if (Rim.enabled != shown)
        {
            Rim.enabled = shown;
        }
        if (!shown)
        {
            return;
        }
        _block ??= new MaterialPropertyBlock();
        var tint = new Color(Tone.r * glow, Tone.g * glow, Tone.b * glow, 1f);
        Rim.GetPropertyBlock(_block);
        _block.SetColor(ColorId, tint);
        _block.SetColor(TintId, tint);
        Rim.SetPropertyBlock(_block);
    }

    /// <summary>Every frame: the eyes' size, tint and lamp follow the growth, with a swell
    /// once the item has grown a little.</summary>
    private void LateUpdate()
    {
        if (Glows == null || Sizes == null)
        {
            return;
        }
        if (!_looked)
        {
            Look();
        }
        var grown = Grown();
        Heat(grown);
        // The swell ranges from 0.76 to 1.0 and speeds up with growth, from about 2.3 to 4.6
        // radians per second. Below a growth of 0.05 the eyes stay steady.
        var swell = grown > 0.05f ? 0.88f + 0.12f * Mathf.Sin(Time.time * (2.2f + 2.4f * grown)) : 1f;
        var glow = AnimusSkjoldr.Glow(grown) * swell;
        if (Mathf.Abs(glow - _shown) < 0.01f)
        {
            return;
        }
        _shown = glow;
        var size = AnimusSkjoldr.Size(grown);
        _block ??= new MaterialPropertyBlock();
        // Alpha rises from 0.45 at no growth to 1 at full growth.
        var tint = new Color(Tone.r * glow, Tone.g * glow, Tone.b * glow, Mathf.Clamp01(0.45f + 0.55f * grown));
        for (var i = 0; i < Glows.Length; i++)
        {
            var glowEye = Glows[i];
            if (glowEye == null)
            {
                continue;
            }
            // The per-eye base size times the growth factor; the same product Dress used with
            // DullSize.
            glowEye.transform.localScale = Vector3.one * Sizes[i] * size;
            glowEye.GetPropertyBlock(_block);
            _block.SetColor(ColorId, tint);
            _block.SetColor(TintId, tint);
            _block.SetColor(EmissionId, tint);
            glowEye.SetPropertyBlock(_block);
        }
        if (Lamp != null)
        {
            Lamp.intensity = AnimusSkjoldr.BrightLamp * grown * swell;
        }
    }
}
