using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    // Levels the LIGHT of legendaries that already glow, so no two seem to be stronger. Each one's own glow is
    // raised by the same measured amount, read out of its own lattice, and the measure only ever reads how
    // DIFFERENT one glow is from another.
    //
    // It only ever takes a legend BELOW the level. A legend already at or above the floor is left alone, so a
    // legend that has been tuned, or that was always the brightest, looks exactly as before.
    //
    // A legend that does not already glow in its own lattice gets left alone too. A legend's look is its model
    // and its own lattice, full stop.
    internal static class LegendEmit
    {
        // The glow every legend is raised to, the same for every legend, so no one of them is stronger than
        // another.
        internal const float Floor = 1.3f;
        // A cap on the lift, so a wrong measurement cannot blow a legend out.
        internal const float MostGain = 24f;
        // The largest the lattice is read at.
        private const int Side = 1024;
        // A pixel has to be lighter than this to count, so the dark of the lattice does not hang every
        // reading at near zero.
        private const byte Dark = 2;
        private static readonly int Map = Shader.PropertyToID("_EmissionMap");
        /// <summary>
        /// Measured peaks by texture instance id. A failed read is stored as -1 too, so a texture
        /// that failed once is never read again.
        /// </summary>
        private static readonly Dictionary<int, float> Peaks = new Dictionary<int, float>();

        // What each raised lattice's glow was found to be, read straight out of the same pixels as the glow.
        private static readonly Dictionary<int, float> Evened = new Dictionary<int, float>();
        /// <summary>
        /// One shared count per byte level, reused by every Peak call and cleared at the start of
        /// each.
        /// </summary>
        private static readonly int[] Counts = new int[256];
        /// <summary>
        /// Keyed by the source material, so every renderer sharing that material gets the same
        /// single replacement instead of a new copy each time.
        /// </summary>
        private static readonly Dictionary<Material, Material> Raised = new Dictionary<Material, Material>();
        private static bool _warned;

        // How many lattices have been measured.
        internal static int Measured { get { return Peaks.Count; } }

        // The measured glow of the lattice a material glows from. Only ever read out of a lattice that was
        // actually raised; anything else gives one.
        internal static float Share(Material mat)
        {
            // With nothing raised yet, every material reads one without touching its texture.
            if (Evened.Count == 0 || mat == null || !mat.HasProperty(Map)) return 1f;
            Texture tex = mat.GetTexture(Map);
            float share;
            if (tex != null && Evened.TryGetValue(tex.GetInstanceID(), out share)) return share;
            // The lattice was not measured, so it is left exactly as it was.
            return 1f;
        }

        // Raises the glow of every material in a legend's model that already glows in its own lattice, so
        // it meets the same level as every other legend. A new material is made for the renderer rather
        // than raising the object's own, since every body of the kind shares its materials.
        internal static int Even(GameObject model)
        {
            // With a Null graphics device there is no GPU to blit into, so Peak could not read
            // anything.
            if (model == null || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return 0;
            int changed = 0;
            foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
            {
                if (LegendLit.Skipped(renderer)) continue;
                // sharedMaterials hands back a copy of the array, so the edits below only take
                // effect when it is assigned back.
                Material[] mats = renderer.sharedMaterials;
                bool touched = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material mat = mats[i];
                    if (mat == null || !mat.HasProperty(LegendLit.Emission) || !mat.HasProperty(Map)) continue;
                    // A material with emission turned off does not glow, so it is not raised even
                    // if it has a map and a colour.
                    if (!mat.IsKeywordEnabled("_EMISSION")) continue;

                    Material raised;
                    // A material already raised is swapped for its existing replacement and not
                    // counted again in the return value.
                    if (Raised.TryGetValue(mat, out raised))
                    {
                        mats[i] = raised;
                        touched = true;
                        continue;
                    }
                    Texture tex = mat.GetTexture(Map);
                    Color glow = mat.GetColor(LegendLit.Emission);

                    // Only the colour the lattice's own shader is given is levelled. The lattice itself is
                    // never touched, and never made into a new one, so the model and its lattice stay
                    // exactly what the artist painted.
                    float level = glow.maxColorComponent;
                    // A colour at or near black has nothing to scale, and the division below would
                    // blow up.
                    if (tex == null || level <= 0.001f) continue;
                    float peak = Peak(tex);

                    // A lattice that was out of reach, or one carrying no light at all, is left exactly as
                    // it was rather than given a glow of its own.
                    if (peak <= 0.004f) continue;

                    // This is what makes the legends all read the same light. Each lattice is measured at its
                    // brightest and its glow raised to the same level, so a lattice whose artist was
                    // conservative does not come out looking weaker for no other reason. But a legend whose
                    // glow is already at the floor is left as it was, so this only ever raises a legend
                    // without ever taking one below what it was.
                    if (level * peak >= Floor) continue;
                    // The lit peak is colour times map peak, e.g. colour 1.0 and peak 0.25 give
                    // 0.25, so the gain is 1.3 / 0.25 = 5.2. Colour 0.05 and peak 0.5 would give
                    // 52, which the cap holds to 24.
                    float gain = Mathf.Min(Floor / (level * peak), MostGain);
                    // This stores the map's peak, not the gain. Share returns that peak for any
                    // material using this map.
                    Evened[tex.GetInstanceID()] = peak;
                    Material replacement = new Material(mat);
                    replacement.name = mat.name + "_Even";
                    replacement.SetColor(LegendLit.Emission, new Color(glow.r * gain, glow.g * gain, glow.b * gain, glow.a));
                    Raised[mat] = replacement;
                    Plugin.Detail("Legendary glow: " + mat.name + " map " + tex.name + " peaks at " + peak.ToString("F3") + " with colour " + level.ToString("F2") + ", raised " + gain.ToString("F1") + "x.");
                    mats[i] = replacement;
                    touched = true;
                    changed++;
                }
                // Written back only when something changed, so untouched renderers keep their
                // array as it was.
                if (touched) renderer.sharedMaterials = mats;
            }
            return changed;
        }

        // The brightest the texture's glow gets, read from a copy of it. Never from the asset the renderer
        // shares, so the asset is never altered.
        internal static float Peak(Texture tex)
        {
            if (tex == null) return -1f;
            int id = tex.GetInstanceID();
            float cached;
            if (Peaks.TryGetValue(id, out cached)) return cached;

            float result = -1f;
            RenderTexture previous = RenderTexture.active;
            RenderTexture tmp = null;
            Texture2D flat = null;
            try
            {
                // Larger maps are scaled down to at most 1024 a side by the blit. The peak only
                // needs the brightest levels, not every pixel.
                int w = Mathf.Clamp(tex.width, 1, Side);
                int h = Mathf.Clamp(tex.height, 1, Side);
                // The read-write mode is Linear, so the blit does no sRGB conversion and the bytes
                // read back are the stored values.
                tmp = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
                Graphics.Blit(tex, tmp);
                RenderTexture.active = tmp;
                flat = new Texture2D(w, h, TextureFormat.RGBA32, false, true);
                flat.ReadPixels(new Rect(0, 0, w, h), 0, 0, false);
                Color32[] pixels = flat.GetPixels32();

                Array.Clear(Counts, 0, Counts.Length);
                int lit = 0;
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color32 p = pixels[i];
                    byte b = Math.Max(p.r, Math.Max(p.g, p.b));
                    if (b > Dark) { Counts[b]++; lit++; }
                }

                // The colour of a glow is only in the lit part of the lattice. The colours are counted up from
                // the bright end and stop once the top percent of every pixel that carries a glow is past,
                // which reads the same way in a lattice whether one stage or eight of them are lit.
                result = 0f;
                if (lit > 0)
                {
                    // For example, 10,000 lit pixels give 100, so counting stops at the first
                    // level where more than 100 pixels are at or above it. Under 100 lit pixels
                    // this is zero, which takes the brightest lit level.
                    int through = lit / 100;
                    int seen = 0;
                    for (int level = 255; level > Dark; level--)
                    {
                        seen += Counts[level];
                        if (seen > through) { result = level / 255f; break; }
                    }
                }
                // Where the project renders in gamma space the values come back as they are stored, so they
                // are turned into linear values here.
                if (QualitySettings.activeColorSpace == ColorSpace.Gamma)
                {
                    result = Mathf.GammaToLinearSpace(result);
                }
            }
            catch (Exception e)
            {
                result = -1f;
                if (!_warned) { _warned = true; Plugin.Log.LogWarning("Legendary glow could not be measured, so it keeps its own strength. This is only logged once. " + e.Message); }
            }
            finally
            {
                // The previously active render target is put back even on failure, so later
                // rendering draws where it expects to.
                RenderTexture.active = previous;
                if (tmp != null) RenderTexture.ReleaseTemporary(tmp);
                if (flat != null) UnityEngine.Object.DestroyImmediate(flat);
            }

            // The result is cached whether it succeeded or not.
            Peaks[id] = result;
            return result;
        }
    }
}
