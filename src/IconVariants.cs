using System;
using System.Collections.Generic;
using UnityEngine;
using Jotunn.Managers;
using CysaRa;

namespace CysaRa.Content
{
    /// <summary>
    /// Adds a distinct alternate art for some items without shipping more image files.
    /// </summary>
    /// <remarks>
    /// Nothing here is picked at random per session. Each variant has a fixed look,
    /// either chosen up front or derived from the item's name, so a given prefab always
    /// shows the same alternate art.
    /// </remarks>
    internal static class IconVariants
    {
        /// <summary>How strongly the tint is blended in by default.</summary>
        private const float Share = 0.45f;
        /// <summary>The largest source the mod will copy off the GPU at once.</summary>
        private const int Largest = 512;

        private static readonly Dictionary<string, Look> Chosen = new Dictionary<string, Look>(StringComparer.Ordinal);
        private static readonly Dictionary<string, Sprite> Made = new Dictionary<string, Sprite>(StringComparer.Ordinal);
        private static readonly HashSet<string> Failed = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<Sprite> Ours = new HashSet<Sprite>();

        /// <summary>Record the look for a name, before the items are made.</summary>
        internal static void Choose(string name, Color tint, Color mark, float share = Share)
        {
            // A later call for the same name replaces the earlier look; it only matters before
            // that name is first painted.
            Chosen[name] = new Look { Tint = tint, Share = share, Mark = mark };
        }

        static IconVariants()
        {
            // Fixed looks for a few items.
            Choose("MP_Mossheart", new Color(0.45f, 0.95f, 0.35f), new Color(0.30f, 0.90f, 0.30f), 0.6f);
            Choose("MP_Oathring", new Color(0.75f, 0.85f, 0.70f), new Color(0.55f, 0.75f, 0.45f), 0.5f);
            Choose("MP_DrownedEmber", new Color(0.30f, 0.95f, 0.80f), new Color(0.20f, 0.80f, 0.70f), 0.6f);
            Choose("MP_WanderersEye", new Color(1.00f, 0.25f, 0.20f), new Color(0.95f, 0.15f, 0.10f), 0.6f);
            Choose("MP_FourthHorn", new Color(0.55f, 0.75f, 1.00f), new Color(0.40f, 0.60f, 1.00f), 0.5f);
            Choose("MP_ThognHorn", new Color(1.00f, 0.80f, 0.35f), new Color(1.00f, 0.75f, 0.20f), 0.5f);
            Choose("MP_PortalBlackMetal", new Color(0.34f, 0.42f, 0.37f), new Color(0.45f, 0.60f, 0.50f), 0.55f);
            Choose("MP_TamerSteward", new Color(0.85f, 0.65f, 0.40f), new Color(0.75f, 0.55f, 0.30f), 0.4f);
        }

        /// <summary>Is this one of the art the mod already recoloured.</summary>
        internal static bool IsOurs(Sprite sprite)
        {
            return sprite != null && Ours.Contains(sprite);
        }

        /// <summary>The recoloured copy that would be made for a name, or null if there is none.</summary>
        internal static Sprite For(string name, Sprite source)
        {
            // Headless servers draw no icons, so nothing is made there.
            if (source == null || string.IsNullOrEmpty(name) || GUIManager.IsHeadless())
            {
                return null;
            }

            Sprite done;
            // A cached sprite that Unity has since destroyed compares equal to null, so it is
            // painted again instead of returned.
            if (Made.TryGetValue(name, out done) && done != null)
            {
                return done;
            }
            // Names that failed once stay failed for the session, so a broken source is not copied
            // off the GPU on every call.
            if (Failed.Contains(name))
            {
                return null;
            }

            Look look;
            if (!Chosen.TryGetValue(name, out look))
            {
                look = Pick(name);
            }

            Sprite made = Paint(source, look, name);
            if (made == null)
            {
                Failed.Add(name);
                return null;
            }

            Made[name] = made;
            Ours.Add(made);
            return made;
        }

        private static Look Pick(string name)
        {
            // The stable hash keeps the hue the same for a name across sessions; the uint cast
            // keeps the remainder in 0 to 359, so the hue runs from 0 up to just under 1.
            float hue = (float)((uint)name.GetStableHashCode() % 360u) / 360f;
            Color tint = Color.HSVToRGB(hue, 0.65f, 1.0f);
            Color mark = Color.HSVToRGB(hue, 0.80f, 0.95f);
            return new Look { Tint = tint, Share = Share, Mark = mark };
        }

        /// <summary>Copy a sprite's pixels, recolour them, and stamp a mark on them.</summary>
        private static Sprite Paint(Sprite source, Look look, string name)
        {
            if (source.texture == null)
            {
                return null;
            }

            // Copy the frame off the GPU, which reads any texture Unity can draw,
            // including ones that are not readable on the CPU.
            RenderTexture prior = RenderTexture.active;
            RenderTexture target = null;
            try
            {
                Texture2D tex = source.texture;
                Rect frame = source.textureRect;
                int width = Mathf.RoundToInt(frame.width);
                int height = Mathf.RoundToInt(frame.height);
                // Frames of zero size or larger than 512 on either side are refused, and the name
                // is then recorded as failed and never retried.
                if (width <= 0 || height <= 0 || width > Largest || height > Largest)
                {
                    return null;
                }

                target = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                // Scale and offset are the sprite's frame as fractions of the atlas, so only that
                // frame is copied; a 64-pixel frame at x 128 in a 512 atlas gives scale 0.125 and
                // offset 0.25.
                Graphics.Blit(tex, target, new Vector2(frame.width / tex.width, frame.height / tex.height), new Vector2(frame.x / tex.width, frame.y / tex.height));

                RenderTexture.active = target;
                Texture2D copy = new Texture2D(width, height, TextureFormat.RGBA32, false);
                copy.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);

                Color[] pixels = copy.GetPixels();
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color c = pixels[i];
                    // Keep the luminance and pull the hue over: an icon stays legible.
                    float luma = Mathf.Clamp01((c.r * 0.30f + c.g * 0.59f + c.b * 0.11f) * 1.2f);
                    pixels[i] = new Color(
                        Mathf.Lerp(c.r, luma * look.Tint.r, look.Share),
                        Mathf.Lerp(c.g, luma * look.Tint.g, look.Share),
                        Mathf.Lerp(c.b, luma * look.Tint.b, look.Share),
                        c.a);
                }

                Stamp(pixels, width, height, look.Mark);

                copy.SetPixels(pixels);
                // The copy is made unreadable after upload, which frees its CPU pixels; it cannot
                // be read back later.
                copy.Apply(false, true);
                copy.name = "MP_IconVariant_" + name;
                // Hidden and not saved, so the texture survives scene loads and is never written
                // into a scene.
                copy.hideFlags = HideFlags.HideAndDontSave;

                Sprite sprite = Sprite.Create(copy, new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f), source.pixelsPerUnit);
                sprite.name = copy.name;
                sprite.hideFlags = HideFlags.HideAndDontSave;
                return sprite;
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug($"Could not paint an icon for {name}: {e.Message}");
                return null;
            }
            finally
            {
                // Restoring the prior active target and releasing the temporary happen on every
                // path, including the early size return and a thrown exception.
                RenderTexture.active = prior;
                if (target != null)
                {
                    RenderTexture.ReleaseTemporary(target);
                }
            }
        }

        /// <summary>Draw a diamond in the corner, bordered so it keeps its contrast.</summary>
        private static void Stamp(Color[] pixels, int width, int height, Color mark)
        {
            float size = Mathf.Min(width, height);
            float radius = size * 0.13f;
            float border = Mathf.Max(1.5f, size * 0.025f);
            // The mark sits in the right-hand corner at small y; on a 64-pixel icon the radius is
            // 8.32, the border 1.6 and the centre about (51.5, 12.5).
            float cx = width - radius - border - size * 0.04f;
            float cy = radius + border + size * 0.04f;
            Color interior = new Color(0.08f, 0.06f, 0.05f, 1.0f);
            Color bright = Color.Lerp(mark, Color.white, 0.55f);

            // The loop box covers the diamond plus border and one pixel of falloff, clamped to the
            // image so the index stays in range.
            int minX = Mathf.Max(0, Mathf.FloorToInt(cx - radius - border - 1.0f));
            int maxX = Mathf.Min(width - 1, Mathf.CeilToInt(cx + radius + border + 1.0f));
            int minY = Mathf.Max(0, Mathf.FloorToInt(cy - radius - border - 1.0f));
            int maxY = Mathf.Min(height - 1, Mathf.CeilToInt(cy + radius + border + 1.0f));

            for (int y = minY; y <= maxY; y++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    // Distance in pixels from the centre of the mark.
                    float dx = (x + 0.5f) - cx;
                    float dy = (y + 0.5f) - cy;
                    // Manhattan distance makes the shape a diamond, not a circle.
                    float dist = Mathf.Abs(dx) + Mathf.Abs(dy);

                    // 1.0 inside the border ring, falling off over a pixel or so.
                    float alpha = Mathf.Clamp01((radius + border) - dist + 0.5f);
                    if (alpha <= 0.0f)
                    {
                        continue;
                    }

                    // Mark on the inside, dark border round it, so the mark reads on
                    // any background and still stands out.
                    float fill = Mathf.Clamp01(radius - dist + 0.5f);
                    // A small offset diamond lightens the mark towards white to give a highlight.
                    float glint = Mathf.Clamp01(radius * 0.45f - (Mathf.Abs(dx + radius * 0.25f) + Mathf.Abs(dy - radius * 0.25f)) + 0.5f);
                    Color draw = Color.Lerp(interior, Color.Lerp(mark, bright, glint * 0.8f), fill);

                    int i = y * width + x;
                    Color base0 = pixels[i];
                    float a = alpha;
                    pixels[i] = new Color(
                        Mathf.Lerp(base0.r, draw.r, a),
                        Mathf.Lerp(base0.g, draw.g, a),
                        Mathf.Lerp(base0.b, draw.b, a),
                        Mathf.Max(base0.a, a));
                }
            }
        }

        /// <summary>A fixed look for one alternate art: its hue, how much of it, and the mark.</summary>
        private sealed class Look
        {
            internal Color Tint;
            internal float Share;
            internal Color Mark;
        }
    }
}
