using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using CysaRa.Content;

namespace CysaRa.Content
{
    /// <summary>
    /// Art that is too bright for its surroundings, looked at instead of argued about.
    /// </summary>
    internal static class ArmourShade
    {
        /// <summary>The top that counts as the art's own colour rather than a drifting spark.</summary>
        internal const float Top = 0.9f;

        /// <summary>
        /// The least share of its colour a piece of art keeps, however bright it reads.
        /// </summary>
        internal const float Least = 0.4f;

        /// <summary>How many pixels across to sample a piece's art when judging it.</summary>
        private const int Probe = 64;

        /// <summary>Art bigger than this is brought down before it is worked on.</summary>
        private const int MostTexture = 1024;

        /// <summary>How many armour pieces have been turned down so far — for the bottom line.</summary>
        internal static int Shaded;

        /// <summary>
        /// Only these texture slots are looked at. Any other slot on a material is left as it is.
        /// </summary>
        private static readonly string[] Keys = new[] { "_MainTex", "_ChestTex", "_LegsTex" };

        /// <summary>For each piece of art, the share of its colour kept so it reads no brighter than asked. One means unchanged.</summary>
        private static readonly Dictionary<long, float> Shares = new Dictionary<long, float>();
        /// <summary>
        /// Darkened copies, keyed by source texture and share. Materials that use the same art at
        /// the same share get one copy between them.
        /// </summary>
        private static readonly Dictionary<long, Texture2D> Made = new Dictionary<long, Texture2D>();
        /// <summary>
        /// Instance IDs of the copies made here. A second pass over the same material finds its own
        /// copy and does not darken it again.
        /// </summary>
        private static readonly HashSet<int> Ours = new HashSet<int>();
        /// <summary>
        /// One list shared by every call. It is filled by GetComponentsInChildren and cleared once
        /// each prefab is done.
        /// </summary>
        private static readonly List<Renderer> Found = new List<Renderer>(16);

        /// <summary>Every renderer under a prefab, turned down to <paramref name="bright"/> with the usual top.</summary>
        internal static int Calm(GameObject prefab, float bright)
        {
            return Calm(prefab, bright, Top);
        }

        /// <summary>
        /// Turn down the materials of every renderer under a prefab. <paramref name="bright"/> is
        /// how bright its colour may read, and <paramref name="top"/> how far up its pixels the
        /// art's own colour is taken from. Returns how many textures were swapped.
        /// </summary>
        internal static int Calm(GameObject prefab, float bright, float top)
        {
            // Nothing is changed while LegendFx.Blind is set.
            if (prefab == null || LegendFx.Blind) return 0;

            int lowered = 0;
            // true includes inactive children, so parts that start hidden are turned down too.
            prefab.GetComponentsInChildren(true, Found);
            for (int i = 0; i < Found.Count; i++)
            {
                Renderer renderer = Found[i];
                if (renderer == null) continue;
                // Light given off rather than armour worn, and the rarity shell a piece comes with.
                if (renderer is ParticleSystemRenderer || renderer is TrailRenderer || renderer is LineRenderer) continue;
                if (renderer.gameObject.name.StartsWith("MP_RarityShell", System.StringComparison.Ordinal)) continue;

                // sharedMaterials are edited in place, so every object using these materials shows
                // the darker art, and Unity makes no per-renderer material copies.
                Material[] materials = renderer.sharedMaterials;
                for (int m = 0; m < materials.Length; m++)
                {
                    lowered += Calm(materials[m], bright, top);
                }
            }

            Found.Clear();
            return lowered;
        }

        /// <summary>One material, turned down with the usual top.</summary>
        internal static int Calm(UnityEngine.Material mat, float bright)
        {
            return Calm(mat, bright, Top);
        }

        /// <summary>One piece&apos;s materials, turned down where the choice was left to the game.</summary>
        internal static int Calm(Material mat, float bright, float top)
        {
            // A brightness of 1 or more never darkens anything.
            if (mat == null || bright >= 1f) return 0;
            int lowered = 0;
            for (int k = 0; k < Keys.Length; k++)
            {
                if (!mat.HasProperty(Keys[k])) continue;
                Texture tex = mat.GetTexture(Keys[k]);
                // Skips copies made here, so art is never darkened twice.
                if (tex == null || Ours.Contains(tex.GetInstanceID())) continue;

                float share = Share(tex, bright, top);
                // Art within 1% of unchanged is left alone rather than copied for no visible gain.
                if (share >= 0.99f) continue;

                Texture2D darker = Darker(tex, share);
                if (darker != null)
                {
                    mat.SetTexture(Keys[k], darker);
                    lowered++;
                    Shaded++;
                }
            }

            return lowered;
        }

        /// <summary>
        /// The share of a piece's own colour kept so it reads no brighter than <paramref name="bright"/>,
        /// never below <see cref="Least"/>. A piece already below the bar keeps all of it.
        /// </summary>
        internal static float Share(Texture tex, float bright)
        {
            return Share(tex, bright, Top);
        }

        /// <summary>See <see cref="Share(Texture, float)"/>. <paramref name="near"/> is how far up
        /// the sorted brightness of its pixels the art's own colour is read, between half and all the way.</summary>
        internal static float Share(Texture tex, float bright, float near)
        {
            // Instance ID, near and bright share one key, with near and bright counted in
            // thousandths. For example, near 0.9 and bright 0.6 add 900 << 12 and 600. Each fits
            // its 12 bits while below 4.096.
            long key = ((long)tex.GetInstanceID() << 24) ^ ((long)Mathf.RoundToInt(near * 1000f) << 12) ^ Mathf.RoundToInt(bright * 1000f);
            float cached;
            if (Shares.TryGetValue(key, out cached)) return cached;

            float share = 1f;
            // Always sampled at 64 by 64, which is 4096 pixels, whatever the art's real size.
            Color32[] px = Read(tex, Probe, Probe);
            if (px != null && px.Length > 0)
            {
                var lit = new List<float>(px.Length);
                for (int i = 0; i < px.Length; i++)
                {
                    // Pixels with alpha under 16 count as see-through and play no part in the
                    // brightness.
                    if (px[i].a < 16) continue;
                    // The weights add up to 1, so white reads 1 and black reads 0.
                    lit.Add((px[i].r * 0.3f + px[i].g * 0.59f + px[i].b * 0.11f) / 255f);
                }

                if (lit.Count > 0)
                {
                    lit.Sort();
                    // The art's own top: far enough up the brightest of its own pixels to be
                    // its colour, not a single spark.
                    float top = lit[Mathf.Min(lit.Count - 1, (int)(lit.Count * Mathf.Clamp(near, 0.5f, 1f)))];
                    if (top > bright)
                    {
                        // For example, bright 0.6 and top 0.8 give 0.75. Bright 0.3 and top 0.9
                        // give 0.33, which is raised to Least, 0.4.
                        share = Mathf.Max(Least, bright / top);
                    }
                }
            }

            // Stored even when the read failed and the share stayed 1, so unreadable art is not
            // read again for the same key.
            Shares[key] = share;
            return share;
        }

        /// <summary>The same picture with its colours brought down, read and made the way the tinting is.</summary>
        private static Texture2D Darker(Texture tex, float share)
        {
            // Shares that round to the same thousandth use the same copy.
            long key = ((long)tex.GetInstanceID() << 12) ^ Mathf.RoundToInt(share * 1000f);
            Texture2D cached;
            // A destroyed copy compares equal to null in Unity, so it is made again rather than
            // handed out.
            if (Made.TryGetValue(key, out cached) && cached != null) return cached;

            int width = tex.width, height = tex.height;
            // Art can be any size; past 1024 the copy is brought down rather than made huge.
            while (width > MostTexture || height > MostTexture) { width = Mathf.Max(1, width / 2); height = Mathf.Max(1, height / 2); }

            Color32[] px = Read(tex, width, height);
            if (px == null) return null;
            for (int i = 0; i < px.Length; i++)
            {
                Color32 c = px[i];
                // Share is at most 1 here, so each channel stays within a byte. Alpha is kept as
                // read.
                px[i] = new Color32(
                    (byte)Mathf.RoundToInt(c.r * share),
                    (byte)Mathf.RoundToInt(c.g * share),
                    (byte)Mathf.RoundToInt(c.b * share),
                    c.a);
            }

            // Mipmaps are on, and Apply(true, ...) below builds them from these pixels.
            var made = new Texture2D(width, height, TextureFormat.RGBA32, true);
            made.name = tex.name + "_Shade";
            made.wrapMode = tex.wrapMode;
            made.filterMode = tex.filterMode;
            made.anisoLevel = tex.anisoLevel;
            made.SetPixels32(px);
            // Drops the CPU copy of the pixels. Read gets at art through Blit, so this copy can
            // still be sampled later.
            made.Apply(true, /*makeNoLongerReadable*/ true);
            Made[key] = made;
            // Noted so that Calm passes over this texture from now on.
            Ours.Add(made.GetInstanceID());
            return made;
        }

        /// <summary>
        /// The readable colours of a piece of art. Blitting first turns art that is not marked
        /// readable into something that can be read, at the size asked for.
        /// </summary>
        private static Color32[] Read(Texture tex, int width, int height)
        {
            // The active render target is put back in finally, whether or not the read works.
            RenderTexture saved = RenderTexture.active;
            // Blit stretches the art to this size. That is how Share samples at 64 by 64 and
            // Darker at the brought-down size.
            RenderTexture held = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.sRGB);
            try
            {
                Graphics.Blit(tex, held);
                RenderTexture.active = held;
                var copy = new Texture2D(width, height, TextureFormat.RGBA32, false);
                copy.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                Color32[] px = copy.GetPixels32();
                // The scratch texture is destroyed at once; only its colours are returned.
                UnityEngine.Object.Destroy(copy);
                return px;
            }
            catch (System.Exception ex)
            {
                // On failure callers treat the art as unchanged. Share keeps 1, and Darker returns
                // null, so the material is not swapped.
                Plugin.Detail("Armour shade could not read " + tex.name + ": " + ex.Message);
                return null;
            }
            finally
            {
                RenderTexture.active = saved;
                RenderTexture.ReleaseTemporary(held);
            }
        }
    }
}
