using UnityEngine;

namespace CysaRa.Content
{
    /// Paints a Rune word's icon: a slab of stone with the word's runes carved into it,
    /// in the tone of what the word grants.
    internal static class LootRunesArt
    {
        /// <summary>
        /// Icons are square textures of this many pixels on a side; the sprite is made at 100
        /// pixels per unit, so one icon spans 1.28 units.
        /// </summary>
        private const int Size = 128;
        private const float Stroke = 0.05f;

        private static readonly Color Stone = new Color(0.25f, 0.235f, 0.22f, 1f);

        /// <summary>One word's icon. <paramref name="strokes"/> are the word's rune strokes.
        /// <paramref name="tone"/> is the colour of what it grants.</summary>
        internal static Sprite Draw(string name, float[][] strokes, Color tone, int seed)
        {
            Texture2D tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            tex.name = "MP_RuneIcon_" + name;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;

            Color32[] px = new Color32[Size * Size];
            // The seed shifts where the Perlin noise is read, so each word gets its own grain and
            // outline; seed 1 reads from (25, 13.2), seed 2 from (38.7, 20.5).
            float noiseX = 11.3f + seed * 13.7f;
            float noiseY = 5.9f + seed * 7.3f;
            Color glow = Color.Lerp(tone, Color.white, 0.55f);

            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    // Pixel centres in 0..1: pixel 0 sits at 0.5/128, about 0.004, not at 0.
                    float u = (x + 0.5f) / Size;
                    float v = (y + 0.5f) / Size;

                    // The slab: a squarish stone with uneven edges, not a circle or a tile.
                    float dx = (u - 0.5f) / 0.43f;
                    float dy = (v - 0.5f) / 0.47f;
                    float angle = Mathf.Atan2(dy, dx);
                    // The warp is read from noise along a circle keyed by the angle, so the
                    // outline wobbles smoothly around the slab by up to six percent either way.
                    float warp = 1f + 0.12f * (Mathf.PerlinNoise(noiseX + Mathf.Cos(angle) * 1.4f + 3f,
                        noiseY + Mathf.Sin(angle) * 1.4f + 3f) - 0.5f);
                    // A superellipse with exponent 2.6 (0.3846154 is 1/2.6), which gives a rounded
                    // square; r is 1 on the unwarped edge and is scaled by the warp.
                    float r = Mathf.Pow(Mathf.Pow(Mathf.Abs(dx), 2.6f) + Mathf.Pow(Mathf.Abs(dy), 2.6f), 0.3846154f) / warp;
                    // Alpha ramps from 1 to 0 as r goes from 0.99 to 1.03, antialiasing the slab's
                    // edge over a narrow band.
                    float inside = Mathf.Clamp01((1.03f - r) / 0.04f);

                    if (inside <= 0f)
                    {
                        // Outside the slab: transparent.
                        px[y * Size + x] = new Color32(0, 0, 0, 0);
                        continue;
                    }

                    // The stone itself: grain, darker toward the edge, a slant of light and specks.
                    float grain = Mathf.PerlinNoise(noiseX + u * 5f, noiseY + v * 5f) * 0.6f
                                + Mathf.PerlinNoise(noiseX + u * 19f, noiseY + v * 19f) * 0.4f;
                    float stone = 0.55f + 0.7f * grain;
                    stone *= Mathf.Lerp(1f, 0.45f, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.7f, 1.02f, r)));
                    // Brightens one diagonal and darkens the other, by up to 18 percent, as if lit
                    // from one corner.
                    stone *= 1f + 0.18f * Mathf.Clamp((dy - dx) * 0.5f, -1f, 1f);
                    float speck = Mathf.PerlinNoise(noiseX + u * 34f, noiseY + v * 34f);
                    if (speck > 0.74f) stone *= 0.72f;

                    Color col = Stone * stone;

                    // The strokes, sampled a little past the slab so the runes never brush its edge.
                    float sx = 0.5f + (u - 0.5f) / 0.64f;
                    float sy = 0.5f + (v - 0.5f) / 0.7f;
                    float d = Nearest(strokes, sx, sy);

                    // cut is 1 inside the stroke core, below 0.0275, and fades to 0 at 0.05.
                    float cut = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(Stroke * 0.55f, Stroke, d));
                    float lit = Mathf.Exp(-(d / 0.12f) * (d / 0.12f)) * 0.9f;
                    // A dark rim just outside the cut, between 0.05 and 0.08, with no rim on the
                    // cut itself.
                    float ao = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(Stroke * 1.6f, Stroke, d)) * (1f - cut);

                    col *= 1f - 0.35f * ao;
                    col = Color.Lerp(col, glow, cut);
                    col += tone * lit * (1f - cut) * 0.85f;
                    // The glow added afterwards can push channels past 1, so each is clamped here.
                    col.r = Mathf.Clamp01(col.r);
                    col.g = Mathf.Clamp01(col.g);
                    col.b = Mathf.Clamp01(col.b);

                    col.a = inside;
                    px[y * Size + x] = col;
                }
            }

            tex.SetPixels32(px);
            tex.Apply(false, false);

            Sprite sprite = Sprite.Create(tex, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = "MP_RuneIcon_" + name;
            return sprite;
        }

        /// <summary>Every rune, one cell each, white with the carving in alpha, and one more
        /// cell after the last rune for a tier's name. <paramref name="stroke"/> is the carved
        /// width and <paramref name="aspect"/> the cell's width over its height.</summary>
        internal static Texture2D Glyphs(LootRunes.Rune[] runes, int cell, int columns, int rows, float aspect, float stroke)
        {
            int width = cell * columns, height = cell * rows;
            // Mipmapped and trilinear, so the glyphs stay smooth when drawn small.
            Texture2D tex = new Texture2D(width, height, TextureFormat.RGBA32, true);
            tex.name = "MP_RarityGlyphs";
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 4;

            Color32[] px = new Color32[width * height];
            // A null rune list still draws the one band cell, at index 0.
            int words = runes == null ? 0 : runes.Length;

            // Every cell but the last carves its rune; the last is a soft band behind a tier's name.
            for (int c = 0; c <= words && c < columns * rows; c++)
            {
                // A null rune gets no strokes, so its cell is drawn as if every stroke were far
                // away and shows only the edge fade.
                float[][] strokes = c < words && runes[c] != null ? runes[c].Strokes : null;
                // Cells fill row by row from the texture's origin; with 4 columns, cell 5 sits at
                // column 1, row 1.
                int left = (c % columns) * cell, top = (c / columns) * cell;

                for (int y = 0; y < cell; y++)
                {
                    for (int x = 0; x < cell; x++)
                    {
                        float x01 = (x + 0.5f) / cell, y01 = (y + 0.5f) / cell;

                        float a;
                        if (c == words)
                        {
                            // A band, strongest across the middle and fading toward the cell's ends.
                            float rim = Mathf.Abs(y01 - 0.5f) * 2f;
                            float along = Mathf.Min(x01, 1f - x01);
                            // The band's alpha falls off as a power of the distance from the
                            // middle row, and it reaches full strength only a quarter of the cell
                            // in from each end.
                            a = Mathf.Pow(Mathf.Clamp01(1f - rim), 1.5f) * Mathf.Clamp01(along / 0.25f);
                        }
                        else
                        {
                            // The distance to the strokes, stretched by the aspect, drawn as a clean
                            // stroke with a soft halo around it.
                            float sx = 0.5f + (x01 - 0.5f) / 0.86f;
                            float sy = 0.5f + (y01 - 0.5f) / 0.86f;
                            float d = Stretched(strokes, sx, sy, aspect);

                            // Solid up to half the stroke width, then fading linearly to 0 at the
                            // full width.
                            float core = 1f - Mathf.Clamp01((d - stroke * 0.5f) / (stroke * 0.5f));
                            // The halo is a Gaussian of width 2.2 strokes at 42 percent, so it
                            // never outshines the core.
                            float glow = d / (stroke * 2.2f);
                            float halo = Mathf.Exp(-glow * glow) * 0.42f;

                            a = Mathf.Clamp01(Mathf.Max(core, halo));
                            // And faded at the cell's own edges, so they cannot touch.
                            float off = Mathf.Min(Mathf.Min(x01, 1f - x01) * aspect, Mathf.Min(y01, 1f - y01));
                            a *= Mathf.Clamp01(off / 0.04f);
                        }

                        px[(top + y) * width + left + x] = new Color32(255, 255, 255,
                            (byte)Mathf.RoundToInt(a * 255f));
                    }
                }
            }

            tex.SetPixels32(px);
            // Mipmaps are rebuilt, and the pixel copy is freed, so the sheet cannot be changed
            // after this.
            tex.Apply(true, true);
            return tex;
        }

        private static float Stretched(float[][] strokes, float x, float y, float aspect)
        {
            // 10 stands for no stroke at all; it lies far past every stroke and halo threshold, so
            // an empty cell stays clear.
            float best = 10f;
            if (strokes == null) return best;
            foreach (float[] s in strokes)
            {
                if (s == null) continue;
                // Each stroke is a polyline of x,y pairs; consecutive points form segments, and an
                // odd trailing value is ignored.
                for (int i = 0; i + 3 < s.Length; i += 2)
                {
                    // Only x is scaled by the aspect, so distances are measured in the cell's true
                    // proportions.
                    float d = Segment(x * aspect, y, s[i] * aspect, s[i + 1], s[i + 2] * aspect, s[i + 3]);
                    if (d < best) best = d;
                }
            }
            return best;
        }

        private static float Nearest(float[][] strokes, float x, float y)
        {
            float best = 10f;
            if (strokes == null) return best;
            foreach (float[] s in strokes)
            {
                if (s == null) continue;
                for (int i = 0; i + 3 < s.Length; i += 2)
                {
                    float d = Segment(x, y, s[i], s[i + 1], s[i + 2], s[i + 3]);
                    if (d < best) best = d;
                }
            }
            return best;
        }

        private static float Segment(float px, float py, float ax, float ay, float bx, float by)
        {
            float vx = bx - ax, vy = by - ay;
            float wx = px - ax, wy = py - ay;
            float len = vx * vx + vy * vy;
            // A zero-length segment is measured as a point.
            float t = len > 0f ? Mathf.Clamp01((wx * vx + wy * vy) / len) : 0f;
            float dx = ax + vx * t - px, dy = ay + vy * t - py;
            return Mathf.Sqrt(dx * dx + dy * dy);
        }
    }
}
