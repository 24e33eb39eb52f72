/*
 * Builds, caches and plays the Lantern Ring's visuals. It recolours icons and tints material
 * copies, makes glow and particle materials, builds procedural meshes and draws rune and spot
 * textures pixel by pixel. It also spawns short-lived flashes, scorch marks, bursts and sounds.
 * Materials, meshes and textures are kept in static collections, keyed by a packed colour from
 * ToneKey plus a source instance id, a string or LanternCalm.Bucket, so a repeated request returns
 * the stored object unless Unity has destroyed it. Flash and Scorch take objects from LanternPool
 * and hand them to LanternFade together with their pool number. Sound and Burst set
 * ZNetView.m_forceDisableInit around the spawn and always restore it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Jotunn.Managers;

namespace CysaRa.Content
{
    /// <summary>The dressing the Lantern Ring's colours and yields share.</summary>
    internal static class LanternLooks
    {
        internal const string Bundle = "cysara_lanternrings.bundle";
        /// <summary>
        /// The green ring whose icon RingIcons recolours: Art.Icons is asked for this name, and its
        /// first sprite is the source of every tint.
        /// </summary>
        internal const string RingModel = "MP_LanternRing_Green";
        internal const string HearthModel = "MP_RuneHearth";
        internal const string HearthCore = "MP_RuneHearth_Core";
        internal const string HearthBeam = "MP_RuneHearth_BeamAnchor";
        internal const string HearthStone = "stone_wall_1x1";
        internal const string HearthIron = "iron_grate";
        internal const string HearthWood = "wood_pole2";
        internal const string WallModel = "MP_LanternConstruct_ShieldWall";
        internal const string FistModel = "MP_LanternConstruct_Fist";
        internal const string BridgeModel = "MP_LanternConstruct_Bridge";
        internal const string SpikeModel = "MP_LanternConstruct_Spike";
        internal const string OrbModel = "MP_LanternConstruct_Orb";
        internal const string DomeModel = "MP_LanternConstruct_Dome";

        /// <summary>The most particles a puff may hold.</summary>
        private const int MostParticles = 90;

        /// <summary>The share of the asked intensity a light is given.</summary>
        internal const float LightShare = 0.55f;

        /// <summary>The share of the asked range a light is given.</summary>
        internal const float ReachShare = 0.6f;

        /// <summary>
        /// Filled on the first Soft call and returned from then on.
        /// </summary>
        private static Texture2D _soft;

        /// <summary>The ring's green.</summary>
        internal static readonly Color Green = new Color(0.25f, 1f, 0.4f, 1f);

        /// <summary>
        /// Keyed by ToneKey in the low 32 bits and LanternCalm.Bucket above them. A cached entry
        /// Unity has since destroyed compares equal to null and is rebuilt on the next request.
        /// </summary>
        private static readonly Dictionary<long, UnityEngine.Material> Glows = new Dictionary<long, UnityEngine.Material>();
        /// <summary>
        /// Keyed by the source material's instance id in the high 32 bits, XORed with the tone key,
        /// so each source and colour pair gets its own copy.
        /// </summary>
        private static readonly Dictionary<long, UnityEngine.Material> Painted = new Dictionary<long, UnityEngine.Material>();
        /// <summary>
        /// Keyed like Glows, but with the alpha byte always that of 1.
        /// </summary>
        private static readonly Dictionary<long, UnityEngine.Material> Puffed = new Dictionary<long, UnityEngine.Material>();
        /// <summary>
        /// Keys are prefixed by kind ("prim|", "torus|", "cone|", "gem"), so meshes of different
        /// shapes never collide.
        /// </summary>
        private static readonly Dictionary<string, UnityEngine.Mesh> Meshes = new Dictionary<string, UnityEngine.Mesh>(StringComparer.Ordinal);
        private static readonly Dictionary<string, UnityEngine.Material> Borrowed = new Dictionary<string, UnityEngine.Material>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by texture instance id shifted up 32 bits, XORed with the tone key and with
        /// LanternCalm.Bucket shifted up 56 bits.
        /// </summary>
        private static readonly Dictionary<long, UnityEngine.Material> Lettered = new Dictionary<long, UnityEngine.Material>();
        /// <summary>
        /// Filled in Strokes order on the first Glyph call, so a glyph's index is its stroke set's
        /// index.
        /// </summary>
        private static readonly List<UnityEngine.Texture2D> Glyphs = new List<UnityEngine.Texture2D>();
        /// <summary>
        /// Skins, Lights and Systems are scratch lists for Burst. Each is cleared right after its
        /// loop, so none holds anything between calls.
        /// </summary>
        private static readonly List<ParticleSystemRenderer> Skins = new List<ParticleSystemRenderer>();
        private static readonly List<UnityEngine.Light> Lights = new List<UnityEngine.Light>();
        private static readonly List<ParticleSystem> Systems = new List<ParticleSystem>();

        /// <summary>Name fragments of the hazy systems a thinned burst drops.</summary>
        private static readonly string[] Hazy = { "smoke", "fog", "mist", "dust", "steam", "cloud", "haze" };

        /// <summary>
        ///     The runes the rings carry, as line segments on a unit square,
        ///     four numbers a segment, drawn into a 64x64 texture.
        /// </summary>
        private static readonly float[][] Strokes =
        {
            new float[] { .35f,.05f,  .35f,.95f,  .35f,.6f,  .7f,.82f,   .35f,.4f,  .7f,.62f },
            new float[] { .3f,.05f,  .3f,.95f,   .3f,.95f,  .7f,.7f,    .7f,.7f,  .7f,.05f },
            new float[] { .35f,.05f, .35f,.95f,  .35f,.72f, .68f,.5f,   .68f,.5f, .35f,.28f },
            new float[] { .35f,.05f, .35f,.95f,  .35f,.95f, .68f,.72f,  .35f,.7f, .68f,.47f },
            new float[] { .5f,.05f,  .5f,.95f,   .5f,.6f,   .2f,.9f,    .5f,.6f,  .8f,.9f },
            new float[] { .5f,.05f,  .5f,.95f,   .5f,.95f,  .22f,.7f,   .5f,.95f,.78f,.7f },
            new float[] { .2f,.05f,  .8f,.6f,    .8f,.05f,  .2f,.6f,    .2f,.6f,  .5f,.92f },
            new float[] { .3f,.05f,  .3f,.95f,   .7f,.05f,  .7f,.95f,   .3f,.7f,  .7f,.3f },
            new float[] { .25f,.95f, .75f,.05f,  .25f,.05f, .75f,.95f,  .5f,.05f, .5f,.95f },
            new float[] { .32f,.05f, .32f,.95f,  .32f,.95f, .72f,.5f,   .72f,.5f, .32f,.05f }
        };

        /// <summary>The warm white a light takes in place of the colourless tone.</summary>
        internal static readonly Color WhiteGlow = new Color(1f, 0.9f, 0.66f, 1f);

        /// <summary>
        /// Remembered per prefab name, so the component search runs once for each name.
        /// </summary>
        private static readonly Dictionary<string, bool> Netted = new Dictionary<string, bool>(StringComparer.Ordinal);

        /// <summary>Effects that do not take a tint; a sparkle stands in for them.</summary>
        private static readonly HashSet<string> Untinted = new HashSet<string>(StringComparer.Ordinal)
        {
            "fx_DvergerMage_Support_start",
            "vfx_HealthUpgrade",
            "fx_summon_start",
            "fx_FallenValkyrie_projectile_explosion",
            "fx_DvergerMage_Mistile_die",
            "fx_DvergerMage_Nova_ring"
        };

        /// <summary>Pool of flash lights.</summary>
        internal const int PoolFlash = 1;

        /// <summary>Pool of scorch marks.</summary>
        internal const int PoolScorch = 2;

        /// <summary>Pool of shots.</summary>
        internal const int PoolShot = 3;

        /// <summary>Pool of bolts.</summary>
        internal const int PoolBolt = 4;

        /// <summary>The ring's model, for the colour it is wearing.</summary>
        internal static string RingModelOf(int colour)
        {
            // A colour LanternRing.Valid rejects falls back to index 0. For example, colour 99
            // yields "MP_LanternRing_" followed by Names[0].
            return "MP_LanternRing_" + LanternRing.Names[LanternRing.Valid(colour) ? colour : 0];
        }

        /// <summary>Every ring's icon, the unwoken one first, cut once and kept.</summary>
        /// <remarks>
        ///     A sprite baked into the bundle is taken where there is one;
        ///     otherwise the ring's icon is recoloured.
        /// </remarks>
        private static Sprite[] _ringIcons;

        /// <summary>
        /// Returns eight sprites: slot 0 is the unwoken ring, and slot i draws on Names[i - 1] and
        /// Tones[i - 1]. Those arrays therefore need at least seven entries.
        /// </summary>
        internal static Sprite[] RingIcons()
        {
            // Only a finished array is cached. A null result is never stored, so the next call
            // tries again.
            if (_ringIcons != null) { return _ringIcons; }
            var sprites = Art.Icons(RingModel);
            // The first sprite for the green ring serves as the recolouring source and as the last
            // fallback for every slot.
            var atlas = sprites != null && sprites.Length > 0 ? sprites[0] : null;
            var result = new Sprite[8];
            // Checked once per build, so that all slots come from the same source.
            var baked = Bundles.Present(Bundle);
            for (var i = 0; i < result.Length; i++)
            {
                Sprite made = null;
                if (baked)
                {
                    made = Bundles.Sprite(Bundle, i == 0 ? "MP_LanternRingIcon_Asleep" : "MP_LanternRingIcon_" + LanternRing.Names[i - 1]);
                }
                if (made == null && atlas != null)
                {
                    // Slot 0 is turned grey from LanternRing.Unwoken; every other slot takes its
                    // colour's hue.
                    made = Shift(atlas, i == 0 ? LanternRing.Unwoken : LanternRing.Tones[i - 1], i == 0);
                }
                // When neither a baked sprite nor a recolour could be made, the slot shows the
                // green atlas unchanged.
                result[i] = made ?? atlas;
            }
            // With no baked sprite and no atlas, slot 0 stays empty and the whole set is dropped.
            if (result[0] == null) { return null; }
            _ringIcons = result;
            return result;
        }

        /// <summary>Recolours the green of an icon to a tone, or to grey.</summary>
        private static Sprite Shift(Sprite from, Color tone, bool grey)
        {
            try
            {
                var texture = from.texture;
                var rect = from.rect;
                var width = (int)rect.width;
                var height = (int)rect.height;
                // Reads only the sprite's own rectangle out of its texture. GetPixels needs a
                // readable texture, and any failure lands in the catch below.
                var pixels = texture.GetPixels((int)rect.x, (int)rect.y, width, height);
                // Only the target hue and saturation are used. The lightness of each pixel is kept
                // from the icon.
                Color.RGBToHSV(tone, out var hue, out var strength, out var value);
                for (var i = 0; i < pixels.Length; i++)
                {
                    var pixel = pixels[i];
                    Color.RGBToHSV(pixel, out var ph, out var ps, out var pv);
                    // How green a pixel is: hues within 50 degrees of 135,
                    // weighed by saturation. Only those are recoloured.
                    var cold = Mathf.Clamp01(1f - Mathf.Abs(Mathf.DeltaAngle(ph * 360f, 135f)) / 50f) * Mathf.Clamp01(ps * 2f);
                    // Worked weights: hue 135 at saturation 0.5 gives 1 × 1 = 1. Hue 160 gives 0.5
                    // times the saturation factor. Hues 50 degrees or more away get zero and are
                    // left untouched.
                    if (cold <= 0.01f) { continue; }
                    // Grey keeps 90% of the pixel's value with no saturation. A tint takes the
                    // tone's hue, with saturation at least 85% of the tone's, and keeps the
                    // pixel's value so shading survives.
                    var washed = grey ? Color.HSVToRGB(0f, 0f, pv * 0.9f) : Color.HSVToRGB(hue, Mathf.Clamp01(Mathf.Max(ps, strength * 0.85f)), pv);
                    washed.a = pixel.a;
                    // Blending by the weight keeps edges soft where a hue is only partly green.
                    pixels[i] = Color.Lerp(pixel, washed, cold);
                }
                var result = new Texture2D(width, height, TextureFormat.RGBA32, false)
                {
                    name = "MP_LanternRingIcon",
                    hideFlags = HideFlags.HideAndDontSave
                };
                result.SetPixels(pixels);
                // The CPU copy is released, so this texture cannot be read back later.
                result.Apply(updateMipmaps: false, makeNoLongerReadable: true);
                // The pivot is centred and the scale is 100 pixels per unit, over the whole new
                // texture.
                var sprite = Sprite.Create(result, new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f), 100f);
                sprite.name = "MP_LanternRingIcon";
                return sprite;
            }
            catch (Exception exception) { Plugin.Detail("A Lantern Ring icon could not be coloured: " + exception.Message); return null; }
        }

        /// <summary>Swaps every renderer's materials under a model for tinted copies.</summary>
        internal static void TintModel(GameObject model, Color tone, float glow)
        {
            if (model == null) { return; }
            // Inactive children are included, so a model tinted before it is shown is fully
            // coloured.
            var renderers = model.GetComponentsInChildren<Renderer>(true);
            for (var r = 0; r < renderers.Length; r++)
            {
                var materials = renderers[r].sharedMaterials;
                for (var i = 0; i < materials.Length; i++)
                {
                    if (materials[i] != null) { materials[i] = Tinted(materials[i], tone, glow); }
                }
                // The array is written back because Unity's sharedMaterials getter hands out a
                // copy.
                renderers[r].sharedMaterials = materials;
            }
        }

        /// <summary>
        /// Returns a cached tinted copy of one source material, so the source itself is never
        /// changed.
        /// </summary>
        private static UnityEngine.Material Tinted(UnityEngine.Material from, Color tone, float glow)
        {
            // The calm level is applied before keying, so one material and tone at different calm
            // levels give different copies.
            glow *= LanternCalm.Level;
            // Glow is divided by ten into the alpha byte, so glow steps finer than about 0.04
            // share a key. For example, glow 4 at level 1 becomes alpha 0.4, or byte 102.
            var key = ((long)from.GetInstanceID() << 32) ^ (ToneKey(tone, glow * 0.1f) & 0xFFFFFFFFL);
            if (Painted.TryGetValue(key, out var made) && made != null) { return made; }
            var copy = new UnityEngine.Material(from);
            copy.name = from.name + "_tinted";
            if (copy.HasProperty("_EmissionColor"))
            {
                copy.EnableKeyword("_EMISSION");
                // Emission is the tone times the scaled glow, so a glow of 0 leaves the emission
                // black.
                copy.SetColor("_EmissionColor", tone * glow);
            }
            // The base colour moves 35% of the way from white to the tone. The ring's green (0.25,
            // 1, 0.4) becomes about (0.74, 1, 0.79).
            if (copy.HasProperty("_Color")) { copy.SetColor("_Color", Color.Lerp(Color.white, tone, 0.35f)); }
            Painted[key] = copy;
            return copy;
        }

        private static int ToneKey(Color tone, float alpha)
        {
            // Quantised so a colour that differs by a step of the third place
            // cannot mint a fresh material every time it is asked for: there
            // are only a few colours ever in use, and a material minted per
            // call never leaves memory again.
            Color32 g = new Color(Mathf.Clamp01(tone.r), Mathf.Clamp01(tone.g), Mathf.Clamp01(tone.b), Mathf.Clamp01(alpha));
            // Red sits in the lowest byte and alpha in the highest. An alpha byte of 128 or more
            // makes the int negative, which is why each caller masks it with 0xFFFFFFFF before
            // combining it into a long.
            return g.r | (g.g << 8) | (g.b << 16) | (g.a << 24);
        }

        /// <summary>The colour a light shows for a tone: the colourless tone burns warm white.</summary>
        internal static Color Warm(Color tone)
        {
            // Tones[6] is the colourless tone the summary speaks of.
            Color forgotten = LanternRing.Tones[6];
            // The 0.004 tolerance is about one byte step (1/255), so a tone that came back through
            // Color32 still matches. The result keeps the tone's own alpha.
            if (Mathf.Abs(tone.r - forgotten.r) < 0.004f && Mathf.Abs(tone.g - forgotten.g) < 0.004f && Mathf.Abs(tone.b - forgotten.b) < 0.004f) { return new Color(LanternLooks.WhiteGlow.r, LanternLooks.WhiteGlow.g, LanternLooks.WhiteGlow.b, tone.a); }
            return tone;
        }

        /// <summary>Copies a model to a place of its own, sized and turned there.</summary>
        /// <remarks>
        ///     The copy is tinted, loses its colliders and takes the parent's layer.
        /// </remarks>
        internal static void Dress(Transform parent, GameObject look, Vector3 at, Quaternion turn, Vector3 size, Color tone, float glow)
        {
            if (parent == null || look == null) { return; }
            // worldPositionStays is false, so the local position, rotation and scale below are
            // measured from the parent.
            var made = UnityEngine.Object.Instantiate(look, parent, false);
            made.name = look.name;
            made.transform.localPosition = at;
            made.transform.localRotation = turn;
            // Multiplies the prefab's own scale rather than replacing it, so a prefab scaled 2
            // with a size of 0.5 ends at 1.
            made.transform.localScale = Vector3.Scale(made.transform.localScale, size);
            TintModel(made, tone, glow);
            var colliders = made.GetComponentsInChildren<Collider>(true);
            // DestroyImmediate removes the colliders within this call, before the copy can take
            // part in physics.
            for (var i = 0; i < colliders.Length; i++) { UnityEngine.Object.DestroyImmediate(colliders[i]); }

            var layer = parent.gameObject.layer;
            var transforms = made.GetComponentsInChildren<Transform>(true);
            // Every descendant, inactive ones too, moves to the parent's layer.
            for (var i = 0; i < transforms.Length; i++) { transforms[i].gameObject.layer = layer; }
        }

        /// <summary>Instantiates a model out of the bundle, or says it could not.</summary>
        internal static GameObject Model(string name)
        {
            // Returns null for an empty name or a missing bundle. Otherwise whatever
            // Bundles.Prefab gives back is returned, which may also be null.
            if (string.IsNullOrEmpty(name) || !Bundles.Present(LanternLooks.Bundle)) { return null; }
            return Bundles.Prefab(LanternLooks.Bundle, name);
        }

        /// <summary>A lit colour that keeps its hue, at the given strength.</summary>
        /// <remarks>One material per colour, strength and calm level.</remarks>
        internal static Material Glow(Color tone, float alpha)
        {
            var level = LanternCalm.Level;
            // The key is the tone and alpha, plus the calm bucket above bit 32. The level read
            // below is baked into the material, and later calls in the same bucket get that
            // material back.
            var key = (((long)ToneKey(tone, alpha)) & 0xFFFFFFFFL) | ((long)LanternCalm.Bucket << 32);
            if (Glows.TryGetValue(key, out var cached) && cached != null) { return cached; }
            var drawn = tone;
            // The alpha runs from 0.45 to 0.8 of the requested value as the level goes from 0 to
            // 1. For example, alpha 0.85 at level 1 gives 0.68.
            drawn.a = alpha * Mathf.Lerp(0.45f, 0.8f, level);
            var material = LegendKit.Energy(drawn);
            material.name = "MP_LanternRingGlow";
            if (material.HasProperty("_Color")) { material.SetColor("_Color", drawn); }
            // Emission is 1.4 times the tone at full level, and falls to black at level 0.
            if (material.HasProperty("_EmissionColor")) { material.SetColor("_EmissionColor", tone * (1.4f * level)); }
            Glows[key] = material;
            return material;
        }

        /// <summary>A game model's own material, for something built from basic shapes.</summary>
        /// <remarks>
        ///     Only when there is no such prefab, or no mesh on it, is a plain
        ///     material made of the fallback.
        /// </remarks>
        internal static UnityEngine.Material Solid(string prefab, Color fallback)
        {
            // The fallback colour is not part of the key, so the first call for a prefab name
            // decides the fallback for all later ones.
            var key = "solid|" + prefab;
            if (Borrowed.TryGetValue(key, out var cached) && cached != null) { return cached; }
            var asset = LegendKit.Prefab(prefab);
            UnityEngine.Material material = null;
            if (asset != null)
            {
                var meshes = asset.GetComponentsInChildren<MeshRenderer>(true);
                for (var i = 0; i < meshes.Length; i++)
                {
                    // Takes the first MeshRenderer's material in search order, as is, without a
                    // copy. Changing it would change every renderer that shares it.
                    if (meshes[i] != null && meshes[i].sharedMaterial != null) { material = meshes[i].sharedMaterial; break; }
                }
            }
            if (material == null)
            {
                var standard = Shader.Find("Standard");
                // Uses Standard when that shader is found, otherwise Unlit/Color.
                var shader = standard != null ? standard : Shader.Find("Unlit/Color");
                material = new UnityEngine.Material(shader) { name = "MP_LanternRingSolid" };
                material.color = fallback;
            }
            Borrowed[key] = material;
            return material;
        }

        /// <summary>A unit primitive's mesh, pulled out of the shape once.</summary>
        internal static Mesh Primitive(PrimitiveType type)
        {
            var key = "prim|" + type;
            if (Meshes.TryGetValue(key, out var cached) && cached != null) { return cached; }
            var shape = GameObject.CreatePrimitive(type);
            var mesh = shape.GetComponent<MeshFilter>().sharedMesh;
            // The temporary shape is destroyed at once. Its built-in mesh outlives the GameObject
            // and is what is kept.
            UnityEngine.Object.DestroyImmediate(shape);
            Meshes[key] = mesh;
            return mesh;
        }

        /// <summary>A ring's rim: a tube swept round an upright circle.</summary>
        internal static Mesh Torus(float major, float minor, int around, int tube)
        {
            // The key is built from the float text of the radii, so only requests with identical
            // values share a mesh.
            var key = "torus|" + major + "|" + minor + "|" + around + "|" + tube;
            if (Meshes.TryGetValue(key, out var cached) && cached != null) { return cached; }
            // One extra row and one extra column repeat the seam, so the UVs run from 0 to 1
            // without wrapping. For example, around 32 and tube 8 give 33 × 9 = 297 vertices and
            // 1536 indices. Both counts must be at least 1, since they divide the angles.
            var vertices = new Vector3[(around + 1) * (tube + 1)];
            var normals = new Vector3[vertices.Length];
            var uvs = new Vector2[vertices.Length];
            for (var u = 0; u <= around; u++)
            {
                var around2pi = (u / (float)around) * Mathf.PI * 2f;
                // The centre line of the tube circles the Y axis in the XZ plane, at distance
                // major.
                var outward = new Vector3(Mathf.Cos(around2pi), 0f, Mathf.Sin(around2pi));
                for (var v = 0; v <= tube; v++)
                {
                    var across = (v / (float)tube) * Mathf.PI * 2f;
                    // The tube's cross-section turns in the plane of the outward direction and up.
                    // The same vector serves as both normal and offset direction.
                    var normal = outward * Mathf.Cos(across) + Vector3.up * Mathf.Sin(across);
                    var i = u * (tube + 1) + v;
                    vertices[i] = outward * major + normal * minor;
                    normals[i] = normal;
                    uvs[i] = new Vector2(u / (float)around, v / (float)tube);
                }
            }
            var triangles = new int[around * tube * 6];
            var t = 0;
            for (var u = 0; u < around; u++)
            {
                for (var v = 0; v < tube; v++)
                {
                    var a = u * (tube + 1) + v;
                    var b = (u + 1) * (tube + 1) + v;
                    // Each cell of the grid becomes two triangles between ring u and ring u + 1.
                    // Normals are supplied, not recalculated, so the shading stays smooth across
                    // the seam.
                    triangles[t++] = a; triangles[t++] = a + 1; triangles[t++] = b;
                    triangles[t++] = b; triangles[t++] = a + 1; triangles[t++] = b + 1;
                }
            }
            var mesh = new Mesh { name = "MP_LanternTorus" };
            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.uv = uvs;
            mesh.triangles = triangles;
            mesh.RecalculateBounds();
            Meshes[key] = mesh;
            return mesh;
        }

        /// <summary>
        ///     A cone standing on its base, apex up, for the mount's pins.
        /// </summary>
        internal static Mesh Cone(int sides)
        {
            var key = "cone|" + sides;
            if (Meshes.TryGetValue(key, out var cached) && cached != null) { return cached; }
            var vertices = new System.Collections.Generic.List<Vector3>();
            var triangles = new System.Collections.Generic.List<int>();
            for (var i = 0; i < sides; i++)
            {
                var a = ((float)i / sides) * Mathf.PI * 2f;
                var b = ((float)(i + 1) / sides) * Mathf.PI * 2f;
                // The base circle has radius 0.5 at y = 0, and the apex is at (0, 1, 0). The base
                // has no cap.
                var left = new Vector3(Mathf.Cos(a) * 0.5f, 0f, Mathf.Sin(a) * 0.5f);
                var right = new Vector3(Mathf.Cos(b) * 0.5f, 0f, Mathf.Sin(b) * 0.5f);
                var at = vertices.Count;
                vertices.Add(left);
                // Each side gets its own three vertices, so RecalculateNormals gives every face a
                // flat normal.
                vertices.Add(Vector3.up);
                vertices.Add(right);
                triangles.Add(at);
                triangles.Add(at + 1);
                triangles.Add(at + 2);
            }
            var mesh = new Mesh { name = "MP_LanternCone" };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            Meshes[key] = mesh;
            return mesh;
        }

        /// <summary>
        ///     A cut gem, flat on top, pointed below and broadest just above
        ///     half way.
        /// </summary>
        internal static Mesh Gem()
        {
            if (Meshes.TryGetValue("gem", out var cached) && cached != null) { return cached; }
            // Eight sides with four facets each give 32 triangles over 96 unshared vertices, so
            // every facet shades flat.
            const int sides = 8;
            var vertices = new System.Collections.Generic.List<Vector3>();
            var triangles = new System.Collections.Generic.List<int>();
            Action<Vector3, Vector3, Vector3> facet = (a, b, c) =>
            {
                var at = vertices.Count;
                vertices.Add(a); vertices.Add(b); vertices.Add(c);
                triangles.Add(at); triangles.Add(at + 1); triangles.Add(at + 2);
            };
            // A band of two triangles per side, then the flat crown and the
            // point below.
            var top = new Vector3(0f, 0.5f, 0f);
            var bottom = new Vector3(0f, -0.5f, 0f);
            for (var i = 0; i < sides; i++)
            {
                var a = ((float)i / sides) * Mathf.PI * 2f;
                var b = ((float)(i + 1) / sides) * Mathf.PI * 2f;
                // The widest ring has radius 0.5 at height 0.12, and the crown ring has radius 0.3
                // at the top, 0.5.
                var left = new Vector3(Mathf.Cos(a) * 0.5f, 0.12f, Mathf.Sin(a) * 0.5f);
                var right = new Vector3(Mathf.Cos(b) * 0.5f, 0.12f, Mathf.Sin(b) * 0.5f);
                var left2 = new Vector3(Mathf.Cos(a) * 0.3f, 0.5f, Mathf.Sin(a) * 0.3f);
                var right2 = new Vector3(Mathf.Cos(b) * 0.3f, 0.5f, Mathf.Sin(b) * 0.3f);
                // These two triangles are the band between the wide ring and the crown ring.
                facet(left, left2, right);
                facet(right, left2, right2);
                // A fan from the crown ring to the top centre makes the flat crown.
                facet(left2, top, right2);
                // A fan from the wide ring down to the point at -0.5 makes the underside.
                facet(right, bottom, left);
            }
            var mesh = new Mesh { name = "MP_LanternGem" };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            Meshes["gem"] = mesh;
            return mesh;
        }

        /// <summary>Hangs a mesh and a material under a parent, and turns its shadows off.</summary>
        internal static GameObject Part(Transform parent, Mesh mesh, UnityEngine.Material material, Vector3 at, Quaternion turn, Vector3 size)
        {
            // The part takes its parent's layer when created. Later layer changes to the parent
            // are not carried over.
            var part = new GameObject("part") { layer = parent.gameObject.layer };
            part.transform.SetParent(parent, false);
            part.transform.localPosition = at;
            part.transform.localRotation = turn;
            part.transform.localScale = size;
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = part.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return part;
        }

        /// <summary>A part that casts and receives shadows.</summary>
        internal static GameObject Stone(Transform parent, Mesh mesh, UnityEngine.Material material, Vector3 at, Quaternion turn, Vector3 size)
        {
            // Builds through Part, then turns back on the shadows that Part switches off.
            var part = Part(parent, mesh, material, at, turn, size);
            var renderer = part.GetComponent<MeshRenderer>();
            renderer.shadowCastingMode = ShadowCastingMode.On;
            renderer.receiveShadows = true;
            return part;
        }

        /// <summary>A point light of a ring's colour, without shadows.</summary>
        /// <remarks>
        ///     Range and intensity are scaled down by the shares and the calm
        ///     level; a capped lamp is handed to <see cref="LanternLamp"/>.
        /// </remarks>
        internal static Light Lamp(Transform parent, Vector3 at, Color tone, float range, float intensity, bool capped = true)
        {
            var lamp = new GameObject("lamp");
            lamp.transform.SetParent(parent, false);
            lamp.transform.localPosition = at;
            var light = lamp.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = Warm(tone);
            // Worked example: range 10 and intensity 2 at level 1 give a light of range 6 and
            // intensity 1.1.
            light.range = range * LanternLooks.ReachShare;
            light.intensity = intensity * LanternLooks.LightShare * LanternCalm.Level;
            light.shadows = LightShadows.None;

            // Only capped lamps carry LanternLamp. An uncapped one is left as set here.
            if (capped) { lamp.AddComponent<LanternLamp>(); }
            return light;
        }

        /// <summary>A single coloured stroke under the runes of a pane.</summary>
        internal static LineRenderer Line(Transform parent, Color tone, float width)
        {
            var line = new GameObject("line");
            line.transform.SetParent(parent, false);
            var renderer = line.AddComponent<LineRenderer>();
            // The glow is fetched at alpha 0.85, so every line of one tone shares one material.
            renderer.sharedMaterial = Glow(tone, 0.85f);
            renderer.positionCount = 2;
            // There are two points in world space, and the caller must set them.
            renderer.useWorldSpace = true;
            renderer.startWidth = width;
            // ReachShare doubles as a taper factor: the end is 60% as wide as the start.
            renderer.endWidth = width * LanternLooks.ReachShare;
            renderer.startColor = tone;
            renderer.endColor = tone;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return renderer;
        }

        /// <summary>A fading ribbon of a ring's colour laid along a struck blade.</summary>
        internal static TrailRenderer Trail(Transform parent, Color tone, float width, float time)
        {
            var trail = new GameObject("trail");
            trail.transform.SetParent(parent, false);
            var renderer = trail.AddComponent<TrailRenderer>();
            // ReachShare is used here as the glow alpha, 0.6.
            renderer.sharedMaterial = Glow(tone, LanternLooks.ReachShare);
            renderer.time = time;
            renderer.startWidth = width;
            renderer.endWidth = 0f;
            renderer.minVertexDistance = 0.1f;
            var fade = tone;
            // The ribbon fades from the full tone to the same colour at alpha 0 along its length.
            fade.a = 0f;
            renderer.startColor = tone;
            renderer.endColor = fade;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // Made not emitting; the ribbon appears only once a caller sets emitting.
            renderer.emitting = false;
            return renderer;
        }

        /// <summary>Plays one of the game's sounds where it stands, and for whom.</summary>
        /// <remarks>
        ///     Only locally unless the caller asks for it to be shared: the
        ///     network view of the spawned prefab is kept from starting.
        /// </remarks>
        internal static void Sound(string name, Vector3 at, bool shared = false)
        {
            // Does nothing for an empty name or when BossFx.NoScreen says so.
            if (string.IsNullOrEmpty(name) || BossFx.NoScreen()) { return; }
            var guarding = ZNetView.m_forceDisableInit;
            // Forced on unless sharing is asked for. When the flag is already on, sharing cannot
            // turn it off.
            ZNetView.m_forceDisableInit = guarding || !shared;
            try
            {
                LegendFx.Show(name, at, Quaternion.identity, 1f, 6f, FxNear.Push);
            }
            finally
            {
                // Restored in finally, so an exception in Show cannot leave the global flag
                // changed.
                ZNetView.m_forceDisableInit = guarding;
            }
        }

        /// <summary>Whether a prefab carries a network view, remembered by name.</summary>
        private static bool HasView(GameObject plain)
        {
            // Cached by name, so two prefabs with the same name share one answer.
            if (!Netted.TryGetValue(plain.name, out var has))
            {
                has = plain.GetComponentInChildren<ZNetView>(true) != null;
                Netted[plain.name] = has;
            }
            return has;
        }

        /// <summary>Halves a burst's emission, and silences its hazy systems.</summary>
        private static void Thin(ParticleSystem system, GameObject root)
        {
            if (system == null) { return; }
            var name = system.gameObject.name.ToLowerInvariant();
            var emitting = system.emission;
            // The loop condition skips the haze test for the root system, so the root is only ever
            // halved, never silenced.
            for (var h = 0; h < Hazy.Length && system.gameObject != root; h++)
            {
                if (name.Contains(Hazy[h]))
                {
                    emitting.enabled = false;
                    // Clear(false) removes only this system's live particles, not its children's.
                    system.Clear(false);
                    // A silenced system returns here, so its rates and bursts are not halved as
                    // well.
                    return;
                }
            }
            emitting.rateOverTimeMultiplier *= 0.5f;
            emitting.rateOverDistanceMultiplier *= 0.5f;
            var count = emitting.burstCount;
            if (count <= 0) { return; }
            var bursts = new ParticleSystem.Burst[count];
            emitting.GetBursts(bursts);
            for (var i = 0; i < count; i++)
            {
                // Counts are halved rounding up, so 5 becomes 3 and 1 stays 1. A burst is never
                // thinned to nothing.
                bursts[i].minCount = (short)Mathf.CeilToInt(bursts[i].minCount * 0.5f);
                bursts[i].maxCount = (short)Mathf.CeilToInt(bursts[i].maxCount * 0.5f);
            }
            // Halving the copies has no effect until they are written back here.
            emitting.SetBursts(bursts);
        }

        /// <summary>Spawns one of the game's own bursts, repainted in a ring's colour.</summary>
        internal static void Burst(string name, Vector3 at, Color tone, float scale, bool shared = false)
        {
            if (string.IsNullOrEmpty(name) || BossFx.NoScreen()) { return; }
            // Names in Untinted get a sparkle instead, before the network flag is touched.
            if (Untinted.Contains(name)) { Sparkle(at, tone, scale); return; }
            var guarding = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = guarding || !shared;
            try
            {
                var plain = PrefabManager.Instance.GetPrefab(name);
                // The game's prefab is shown only when it is found, the tone is not fully
                // transparent and the prefab carries a network view. Every other case goes to
                // Ridill.Show.
                if (plain != null && tone.a > 0f && HasView(plain))
                {
                    var made = LegendFx.Show(plain, at, Quaternion.identity, scale, 6f, FxNear.Push);
                    if (made != null)
                    {
                        // The repaint strength is 1.4 times LanternCalm.Glare for this spot, with
                        // 8f as its second argument.
                        LegendKit.Repaint(made, tone, 1.4f * LanternCalm.Glare(at, 8f));
                        // With LanternCalm.Bypass set, the burst keeps its full emission and its
                        // lights go uncapped.
                        if (!LanternCalm.Bypass)
                        {
                            made.GetComponentsInChildren(true, Systems);
                            for (var i = 0; i < Systems.Count; i++) { Thin(Systems[i], made); }
                            Systems.Clear();
                            made.GetComponentsInChildren(true, Skins);
                            for (var i = 0; i < Skins.Count; i++) { LanternCalm.Watch(Skins[i]); }
                            Skins.Clear();
                            made.GetComponentsInChildren(true, Lights);
                            // A light gets LanternLightCap only if it lacks one, so a light is
                            // never capped twice.
                            for (var i = 0; i < Lights.Count; i++) { if (Lights[i] != null && Lights[i].GetComponent<LanternLightCap>() == null) { Lights[i].gameObject.AddComponent<LanternLightCap>(); } }
                            Lights.Clear();
                        }
                    }
                    // Returns even when the spawn gave nothing back, so Ridill is not tried for a
                    // prefab that passed the checks.
                    return;
                }
                Ridill.Show(name, at, scale, tone);
            }
            finally
            {
                ZNetView.m_forceDisableInit = guarding;
            }
        }

        /// <summary>A short sparkle for everything that could not be coloured.</summary>
        internal static void Sparkle(Vector3 at, Color tone, float scale)
        {
            var host = new GameObject("MP_LanternSparkle");
            host.transform.position = at;
            // Scale is clamped to the range 0.3 to 2 before it drives size, speed, radius and
            // count.
            var size = Mathf.Clamp(scale, 0.3f, 2f);
            // A rate of 0 leaves only the burst below, and most 60 gives a cap of min(30, 90) = 30
            // particles.
            var puff = Puffs(host.transform, Vector3.up * 0.4f, tone, life: 0.9f, size: 0.07f * size, speed: 1.6f * size, rise: -0.3f, radius: 0.35f * size, most: 60, rate: 0f);
            // Worked counts: scale 1 asks for 24 particles. Scale 2 asks for 48, but the cap of 30
            // holds it there.
            puff.emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)Mathf.RoundToInt(24f * size)) });
            {
                var main = puff.main;
                main.loop = false;
                // The host is destroyed after 2 seconds, longer than the 0.9-second particle life.
                UnityEngine.Object.Destroy(host, 2f);
            }
        }

        /// <summary>The material half of a particle system, for a bundled system to borrow.</summary>
        /// <remarks>
        ///     Copied from one of the game's own particle materials and tinted,
        ///     or made from the glow where none is found. One per colour.
        /// </remarks>
        internal static UnityEngine.Material Particles(Color tone)
        {
            // Keyed like Glows, but with alpha fixed at 1, so each tone and calm bucket has one
            // material.
            var key = (((long)ToneKey(tone, 1f)) & 0xFFFFFFFFL) | ((long)LanternCalm.Bucket << 32);
            if (Puffed.TryGetValue(key, out var cached) && cached != null) { return cached; }
            UnityEngine.Material source = null;
            // The prefabs are tried in order, and the first particle renderer with a material
            // wins.
            foreach (var prefab in new[] { "vfx_HitSparks", "fx_ember_rain", "fx_lightningstaff_charge", "vfx_FireAddFuel" })
            {
                var asset = LegendKit.Prefab(prefab);
                if (asset == null) { continue; }
                var renderers = asset.GetComponentsInChildren<ParticleSystemRenderer>(true);
                for (var i = 0; i < renderers.Length; i++)
                {
                    if (renderers[i] != null && renderers[i].sharedMaterial != null) { source = renderers[i].sharedMaterial; break; }
                }
                if (source != null) { break; }
            }
            UnityEngine.Material material;
            if (source != null)
            {
                material = new UnityEngine.Material(source);
                // The copy is tinted 15% toward white, at a strength of 1.2 times the calm level.
                LegendKit.Tint(material, Color.Lerp(tone, Color.white, 0.15f), 1.2f * LanternCalm.Level);
            }
            else
            {
                // A copy is made so the cached Glow material stays as it is.
                material = new UnityEngine.Material(Glow(tone, 0.8f));
            }
            material.name = "MP_LanternRingPuff";
            Puffed[key] = material;
            return material;
        }

        /// <summary>A looping, drifting puff of a ring's colour under something.</summary>
        internal static ParticleSystem Puffs(Transform under, Vector3 at, Color tone, float life, float size, float speed, float rise, float radius, int most, float rate)
        {
            var model = new GameObject("MP_LanternPuffs");
            model.layer = under.gameObject.layer;
            model.transform.SetParent(under, false);
            model.transform.localPosition = at;
            var own = model.AddComponent<ParticleSystem>();
            // Stopped and cleared so it is set up while idle; Play at the end starts it.
            own.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = own.main;
            main.loop = true;
            main.playOnAwake = true;
            // Each particle lives between 60% of life and the full life.
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * LanternLooks.ReachShare, life);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.4f, speed);
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.5f, size);
            main.startColor = new ParticleSystem.MinMaxGradient(tone, Color.Lerp(tone, Color.white, 0.5f));
            // The gravity modifier is the negative of rise, so a positive rise floats particles
            // up. Sparkle's -0.3 makes them sink.
            main.gravityModifier = -rise;
            // World simulation leaves live particles behind when the parent moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // The requested maximum is halved, rounding up, and capped at 90. For example, most 60
            // gives 30, and most 250 gives 90.
            main.maxParticles = Mathf.Min(Mathf.CeilToInt(most * 0.5f), LanternLooks.MostParticles);
            var emission = own.emission;
            // The rate is halved, the same way Rate later sets it.
            emission.rateOverTime = rate * 0.5f;
            var shape = own.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            // Radius is kept at least 0.01, so a zero radius still gives a tiny sphere.
            shape.radius = Mathf.Max(0.01f, radius);
            var colours = own.colorOverLifetime;
            colours.enabled = true;
            var fade = new Gradient();
            fade.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0f, 1f) });
            colours.color = new ParticleSystem.MinMaxGradient(fade);
            var sizes = own.sizeOverLifetime;
            sizes.enabled = true;
            // Particles shrink to 20% of their start size over their life.
            sizes.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.2f));
            var renderer = model.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = Particles(tone);
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // LanternCalm.Watch is given each new puff's renderer.
            LanternCalm.Watch(renderer);
            own.Play();
            return own;
        }

        /// <summary>
        ///     Drifts the particles of a puff around the axis they are above,
        ///     rising as they go so a stream reads as going somewhere rather
        ///     than spinning in place.
        /// </summary>
        internal static void Swirl(ParticleSystem puff, float orbit, float lift)
        {
            if (puff == null) { return; }
            var velocity = puff.velocityOverLifetime;
            velocity.enabled = true;
            // Local space makes the orbit turn about the puff's own Y axis.
            velocity.space = ParticleSystemSimulationSpace.Local;
            velocity.x = new ParticleSystem.MinMaxCurve(0f);
            velocity.y = new ParticleSystem.MinMaxCurve(lift);
            velocity.z = new ParticleSystem.MinMaxCurve(0f);
            velocity.orbitalX = new ParticleSystem.MinMaxCurve(0f);
            velocity.orbitalY = new ParticleSystem.MinMaxCurve(orbit);
            velocity.orbitalZ = new ParticleSystem.MinMaxCurve(0f);
            // A slight negative radial speed draws particles toward the axis.
            velocity.radial = new ParticleSystem.MinMaxCurve(-0.05f);
        }

        /// <summary>
        ///     A system already made, re-painted in another colour.
        /// </summary>
        internal static void Retint(ParticleSystem puff, Color tone)
        {
            if (puff == null) { return; }
            var main = puff.main;
            // Uses the same tone-to-white start gradient that Puffs sets.
            main.startColor = new ParticleSystem.MinMaxGradient(tone, Color.Lerp(tone, Color.white, 0.5f));
            var renderer = puff.GetComponent<ParticleSystemRenderer>();
            // The material becomes the cached Particles material for the new tone and current calm
            // bucket.
            if (renderer != null) { renderer.sharedMaterial = Particles(tone); }
        }

        /// <summary>Sets a puff's emission rate, halved as when it was made.</summary>
        internal static void Rate(ParticleSystem puff, float rate)
        {
            if (puff == null) { return; }
            var emission = puff.emission;
            // The rate is halved to match what Puffs set at creation.
            emission.rateOverTime = rate * 0.5f;
        }

        /// <summary>
        ///     How many rune shapes the renderer keeps.
        /// </summary>
        internal static int GlyphCount
        {
            get { return Strokes.Length; }
        }

        /// <summary>
        /// Distance from p to the segment a–b: p is projected onto the line, clamped to the ends,
        /// and measured. The floor of 1e-4 keeps a zero-length segment from dividing by zero.
        /// Example: p (0.5, 0.5) against (0,0)–(1,0) gives t 0.5 and distance 0.5.
        /// </summary>
        private static float Gap(Vector2 p, Vector2 a, Vector2 b)
        {
            var d = b - a;
            var t = Mathf.Clamp01(Vector2.Dot(p - a, d) / Mathf.Max(1e-4f, d.sqrMagnitude));
            return Vector2.Distance(p, a + d * t);
        }

        /// <summary>
        ///     One of the Lantern's own marks, drawn white on clear and kept.
        /// </summary>
        internal static Texture2D Glyph(int index)
        {
            // All textures are drawn on the first call, one per stroke set.
            if (Glyphs.Count == 0)
            {
                for (var i = 0; i < Strokes.Length; i++) { Glyphs.Add(Draw(Strokes[i])); }
            }
            // The index wraps through Abs and modulo. With ten glyphs, -3 gives 3 and 12 gives 2.
            return Glyphs[Mathf.Abs(index) % Glyphs.Count];
        }

        /// <summary>
        /// Draws one rune: each pixel's alpha comes from its distance to the nearest segment.
        /// </summary>
        private static Texture2D Draw(float[] lines)
        {
            const int size = 64;
            var result = new Texture2D(size, size, TextureFormat.RGBA32, true);
            result.name = "MP_LanternRune";
            result.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color32[size * size];
            for (var y = 0; y < size; y++)
            {
                for (var x = 0; x < size; x++)
                {
                    // Pixel centres are sampled on the unit square, and distance starts at 1,
                    // beyond any halo.
                    var p = new Vector2((x + 0.5f) / size, (y + 0.5f) / size);
                    var distance = 1f;
                    // Reads four numbers at a time, and any leftover numbers are ignored.
                    for (var i = 0; i + 3 < lines.Length; i += 4)
                    {
                        distance = Mathf.Min(distance, Gap(p, new Vector2(lines[i], lines[i + 1]), new Vector2(lines[i + 2], lines[i + 3])));
                    }
                    // Solid within 0.035 of a stroke, fading to nothing at 0.065. Example:
                    // distance 0.05 gives 0.5.
                    var stroke = Mathf.Clamp01(1f - (distance - 0.035f) / 0.03f);
                    // A faint halo reaches 0.45 on the stroke and fades out at 0.16. At distance
                    // 0.05 it is about 0.31.
                    var halo = Mathf.Clamp01(1f - distance / 0.16f) * 0.45f;
                    // The byte cast truncates, so 0.5 becomes alpha 127.
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(Mathf.Max(stroke, halo)) * 255f));
                }
            }
            result.SetPixels32(pixels);
            // Mipmaps are built, and the pixels are then released from the CPU.
            result.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return result;
        }

        /// <summary>
        ///     A soft round spot with a brighter rim, white on clear, made once.
        /// </summary>
        internal static Texture2D Soft()
        {
            if (_soft != null) { return _soft; }
            const int size = 64;
            _soft = new Texture2D(size, size, TextureFormat.RGBA32, true);
            _soft.name = "MP_LanternSoft";
            _soft.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color32[size * size];
            for (var y = 0; y < size; y++)
            {
                for (var x = 0; x < size; x++)
                {
                    // Distance is scaled so that 1 is the midpoint of an edge and 0 is the centre.
                    var distance = Vector2.Distance(new Vector2((x + 0.5f) / size, (y + 0.5f) / size), new Vector2(0.5f, 0.5f)) * 2f;
                    // The rim peaks at distance 0.8 and is zero 0.18 either side of it.
                    var rim = Mathf.Clamp01(1f - Mathf.Abs(distance - 0.8f) / 0.18f);
                    // Worked values: the centre is about 0.55, distance 0.8 is 1, and distance 0.5
                    // is 0.275. Past distance 1, for example in the corners, it is 0.
                    var level = Mathf.Clamp01(Mathf.Max((1f - distance) * LightShare, rim));
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)(level * 255f));
                }
            }
            _soft.SetPixels32(pixels);
            _soft.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return _soft;
        }

        /// <summary>The particle material, carrying a texture's own shapes.</summary>
        /// <remarks>
        ///     One material per (texture, colour, calm level), for the same
        ///     reason <see cref="Glow"/> memoises theirs.
        /// </remarks>
        internal static UnityEngine.Material Lit(Texture2D tex, Color tone, float alpha)
        {
            // Instance id in the high bits, the tone key XORed below, and the calm bucket XORed
            // from bit 56. A null texture uses id 0.
            var key = (((long)(tex != null ? tex.GetInstanceID() : 0)) << 32)
                ^ (((long)ToneKey(tone, alpha)) & 0xFFFFFFFFL)
                ^ ((long)LanternCalm.Bucket << 56);
            if (Lettered.TryGetValue(key, out var cached) && cached != null) { return cached; }
            // Copies the cached Particles material, so setting the texture here does not change
            // the shared puff material.
            var material = new UnityEngine.Material(Particles(tone));
            material.name = "MP_LanternRuneGlow";
            if (material.HasProperty("_MainTex")) { material.SetTexture("_MainTex", tex); }
            var drawn = tone;
            // The alpha runs from 0.4 to 0.75 of the requested value as the calm level goes from 0
            // to 1.
            drawn.a = alpha * Mathf.Lerp(0.4f, 0.75f, LanternCalm.Level);
            LegendKit.Tint(material, drawn, 1.3f * LanternCalm.Level);
            // 3100 draws these after the default transparent queue of 3000.
            material.renderQueue = 3100;
            Lettered[key] = material;
            return material;
        }

        /// <summary>A quad under a parent, named as a glyph.</summary>
        internal static GameObject Quad(Transform parent, UnityEngine.Material material, Vector3 at, Quaternion turn, float size)
        {
            // The Quad primitive is scaled the same on all three axes, and shadows stay off
            // through Part.
            var glyph = Part(parent, Primitive(PrimitiveType.Quad), material, at, turn, new Vector3(size, size, size));
            glyph.name = "glyph";
            return glyph;
        }

        /// <summary>A short, pooled flash of light.</summary>
        internal static void Flash(Vector3 at, Color tone, float range, float intensity, float life = 0.6f)
        {
            // Worked example: range 7, intensity 2 and life 0.3 become 4.2, 1.1 and 0.3. Life is
            // never longer than 0.6 seconds.
            range *= LanternLooks.ReachShare;
            intensity *= LanternLooks.LightShare;
            life = Mathf.Min(life, LanternLooks.ReachShare);
            if (BossFx.NoScreen()) { return; }
            // LanternCalm.Light can change all three values through ref, or refuse the flash
            // outright.
            if (!LanternCalm.Light(at, ref range, ref intensity, ref life)) { return; }
            // Reuses a pooled light when there is one. Otherwise a new object is built with Light,
            // LanternLamp and LanternFade.
            GameObject made = LanternPool.Take(PoolFlash);
            Light light;
            if (made == null)
            {
                made = new GameObject("MP_LanternFlashLight");
                // Kept inactive while its components are added, and switched on only after
                // position and colour are set.
                made.SetActive(false);
                light = made.AddComponent<Light>();
                light.type = LightType.Point;
                light.shadows = LightShadows.None;
                made.AddComponent<LanternLamp>();
                made.AddComponent<LanternFade>();
            }
            else { light = made.GetComponent<Light>(); }
            made.transform.position = at;
            light.color = Warm(tone);
            light.range = range;
            light.intensity = intensity;
            made.SetActive(true);
            // The fade gets the life and start intensity, no target transform, and the pool
            // number.
            made.GetComponent<LanternFade>().Begin(life, intensity, null, LanternLooks.PoolFlash);
        }

        /// <summary>
        ///     A glowing mark left where a strike or a shot hit, that fades
        ///     over a few seconds.
        /// </summary>
        internal static void Scorch(Vector3 at, Color tone, float radius, float life)
        {
            if (BossFx.NoScreen()) { return; }
            // Every scorch uses the soft spot texture in the warm tone at alpha 0.6, through the
            // cached Lit material.
            var material = Lit(Soft(), Warm(tone), LanternLooks.ReachShare);
            // The 90 degree turn about X lays the quad flat, facing up, and a random spin varies
            // each mark.
            var turn = Quaternion.Euler(90f, UnityEngine.Random.Range(0f, 360f), 0f);
            var made = LanternPool.Take(PoolScorch);
            Transform patch;
            // A pooled object without its quad child is destroyed and built afresh.
            if (made == null || made.transform.childCount == 0)
            {
                if (made != null) { UnityEngine.Object.Destroy(made); }
                made = new GameObject("MP_LanternScorch");
                // The quad's side is twice the radius, so radius 2.4 gives a 4.8-unit patch.
                patch = Quad(made.transform, material, Vector3.zero, turn, radius * 2f).transform;
                made.AddComponent<LanternFade>();
            }
            else
            {
                patch = made.transform.GetChild(0);
                patch.GetComponent<MeshRenderer>().sharedMaterial = material;
                patch.localRotation = turn;
                patch.localScale = Vector3.one * (radius * 2f);
            }
            // Raised 0.06 so the patch sits just above the struck surface.
            made.transform.position = at + Vector3.up * 0.06f;
            made.SetActive(true);
            // Starts with intensity 0 and the patch as its target, and returns to the scorch pool.
            made.GetComponent<LanternFade>().Begin(life, 0f, patch, LanternLooks.PoolScorch);
        }

        /// <summary>Shakes the camera around a point the way a boss's blows do.</summary>
        internal static void Shake(Vector3 at, float range, float strength)
        {
            // Does nothing when there is no game camera or when BossFx.NoScreen says so.
            if (GameCamera.instance != null && !BossFx.NoScreen())
            {
                GameCamera.instance.AddShake(at, range, strength, false);
            }
        }

        /// <summary>The whole of an impact: a flash, a shake, and a glowing mark on the ground.</summary>
        internal static void Impact(Vector3 at, Color tone, float size)
        {
            // Worked example for size 1: a flash asked with range 7, intensity 2 and life 0.3, 0.8
            // above the point, becomes 4.2 and 1.1 after Flash scales it. The shake has range 20
            // and strength 1.1, and the scorch has radius 2.4 over 3.5 seconds.
            Flash(at + Vector3.up * 0.8f, tone, range: 5f + size * 2f, intensity: 1.5f + size * 0.5f, life: 0.3f);
            Shake(at, range: 10f + size * 10f, strength: 0.4f + size * 0.7f);
            Scorch(at, tone, radius: 1f + size * 1.4f, life: 3.5f);
        }
    }
}
