using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    /// <summary>
    /// The stone and bone look for the windows the mod builds itself. Valheim's own widgets are
    /// reused and only repainted, and <see cref="Forget"/> puts every remembered colour back.
    /// </summary>
    ///
    /// <remarks>
    /// The pictures are plain shapes drawn once in pixel art at runtime, so no image has to ship
    /// inside this plugin.
    /// </remarks>
    internal static class HallStyle
    {
        /// <summary>Setting key the other window mods use to step aside for this look.</summary>
        internal const string SettingKey = "1 - Quality of Life/Interface style";

        /// <summary>The game's own look. Also the fallback when a skin cannot be used.</summary>
        internal const string Classic = "Classic";

        /// <summary>The stone and bone look.</summary>
        internal const string Hall = "Hall";

        internal static ConfigEntry<string> Style;

        internal static readonly Color Gold = new Color(0.84f, 0.68f, 0.39f, 1f);
        internal static readonly Color GoldBright = new Color(0.97f, 0.83f, 0.52f, 1f);
        internal static readonly Color GoldDim = new Color(0.84f, 0.68f, 0.39f, 0.40f);
        internal static readonly Color Bone = new Color(0.91f, 0.87f, 0.79f, 1f);
        internal static readonly Color InkDim = new Color(0.68f, 0.64f, 0.56f, 1f);
        internal static readonly Color Missing = new Color(0.90f, 0.36f, 0.30f, 1f);
        internal static readonly Color Ready = new Color(0.60f, 0.80f, 0.45f, 1f);

        /// <remarks>
        /// The edge colours for a row under the pointer, a carried one and an idle one. They stay
        /// in the gold family so the row keeps reading as part of the frame rather than breaking
        /// out of it.
        /// </remarks>
        internal static readonly Color EdgeHover = new Color(0.97f, 0.85f, 0.58f, 0.85f);
        internal static readonly Color EdgeWorn = new Color(0.84f, 0.68f, 0.39f, 0.50f);
        internal static readonly Color EdgeNone = new Color(1f, 1f, 1f, 0f);

        /// <remarks>
        /// True when the setting asks for this look.
        /// </remarks>
        internal static bool Wanted
        {
            // Style is null until the setting is bound, and then the look counts as not wanted.
            // The value is matched without regard to case.
            get { return Style != null && string.Equals(Style.Value, Hall, System.StringComparison.OrdinalIgnoreCase); }
        }

        /// <remarks>
        /// True when this one must not draw, either because SeneaL UI is installed and was asked
        /// to draw the interface, or because the shared setting says someone else should.
        /// </remarks>
        internal static bool Blocked
        {
            get { return StepAside.IsAside(SettingKey) || OtherMods.SenealOn(); }
        }

        /// <remarks>
        /// Set once the player has been told that the look stays off, so the message is shown
        /// only once.
        /// </remarks>
        private static bool _toldAside;

        private static void TellAside()
        {
            // With no local player yet, for example in the main menu, nothing is marked as told,
            // so the message is tried again on a later check once a player exists.
            if (_toldAside || Player.m_localPlayer == null)
            {
                return;
            }

            _toldAside = true;
            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, Loc.T("hall_aside"));
            Plugin.Log?.LogInfo("Interface style Hall stays off because SeneaL UI draws the interface. Classic is used instead.");
        }

        /// <summary>
        /// Reading this can show a message to the player the first time the look is blocked, so it
        /// is not free of side effects.
        /// </summary>
        internal static bool On
        {
            get
            {
                if (!Wanted)
                {
                    return false;
                }

                if (Blocked)
                {
                    TellAside();
                    return false;
                }

                return true;
            }
        }

        private static Sprite _frame;
        private static Sprite _slot;
        private static Sprite _edge;
        private static Sprite _diamond;
        private static Sprite _chip;
        private static Sprite _key;
        private static Sprite _button;
        private static Sprite _white;

        /// <summary>
        /// Each picture is drawn on first use and cached. If Build fails it returns null, nothing
        /// is cached, and the next access tries again and logs again. Image code then gets a null
        /// sprite, and Paint leaves the game's picture in place.
        /// </summary>
        internal static Sprite FrameSprite => _frame ?? (_frame = Build("HallFrame", 48, 14, FramePixel));
        internal static Sprite SlotSprite => _slot ?? (_slot = Build("HallSlot", 32, 8, SlotPixel));
        internal static Sprite EdgeSprite => _edge ?? (_edge = Build("HallEdge", 32, 8, EdgePixel));
        internal static Sprite DiamondSprite => _diamond ?? (_diamond = Build("HallDiamond", 16, 0, DiamondPixel));
        internal static Sprite ChipSprite => _chip ?? (_chip = Build("HallChip", 24, 9, ChipPixel));
        internal static Sprite KeySprite => _key ?? (_key = Build("HallKey", 20, 7, KeyPixel));
        internal static Sprite ButtonSprite => _button ?? (_button = Build("HallButton", 32, 11, ButtonPixel));
        private static Sprite _arrow;
        private static Sprite _rim;

        /// <remarks>
        /// A soft-edged triangle, clear along its bottom row, widest just above it and narrowing
        /// towards the top.
        /// </remarks>
        internal static Sprite ArrowSprite => _arrow ?? (_arrow = Build("HallArrow", 16, 0, ArrowPixel));

        /// <remarks>
        /// The frame's outer rings only, with everything further in made clear.
        /// </remarks>
        internal static Sprite RimSprite => _rim ?? (_rim = Build("HallRim", 48, 14, RimPixel));

        private static Color ArrowPixel(int x, int y, int n)
        {
            float mid = (n - 1) * 0.5f;
            // Texture rows count upward from the bottom, so width grows with y and the shape
            // narrows as it rises. For n = 16, mid is 7.5. At y = 1, width is 0.45, and even
            // column 0 gets a faint 0.05. At y = 15, width is 6.75, so only columns 7 and 8 show,
            // at 0.75.
            float width = y / (float)(n - 1) * mid * 0.9f;
            float inside = mid - width - Mathf.Abs(x - mid) + 0.5f;
            // Row 0 is always clear, leaving a transparent bottom row under the widest part.
            if (y < 1)
            {
                return Color.clear;
            }

            return new Color(1f, 1f, 1f, Mathf.Clamp01(inside));
        }

        private static Color RimPixel(int x, int y, int n)
        {
            Color ring = FramePixel(x, y, n);
            // Keeps the frame up to five pixels in from the edge; the rest goes.
            if (Edge(x, y, n) > 5)
            {
                return Color.clear;
            }

            return ring;
        }

        /// <summary>
        /// A plain white square used wherever a flat colour is needed, with the tint coming from
        /// the image colour. Its one-pixel border lets it be sliced as well.
        /// </summary>
        internal static Sprite WhiteSprite => _white ?? (_white = Build("HallWhite", 4, 1, (x, y, n) => Color.white));

        /// <summary>
        /// Draws a pixel picture that maps onto itself, so a slice border keeps the same thickness
        /// whatever size the rectangle is stretched to.
        /// </summary>
        private static Sprite Build(string name, int size, int border, System.Func<int, int, int, Color> pixel)
        {
            try
            {
                Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
                texture.name = "CysaRa_" + name;
                // HideAndDontSave keeps the texture out of scene saves and scene unloads, so the
                // cached sprites stay valid for the whole session across world loads.
                texture.hideFlags = HideFlags.HideAndDontSave;
                texture.filterMode = FilterMode.Bilinear;
                texture.wrapMode = TextureWrapMode.Clamp;

                Color[] pixels = new Color[size * size];
                for (int y = 0; y < size; y++)
                {
                    for (int x = 0; x < size; x++)
                    {
                        pixels[y * size + x] = pixel(x, y, size);
                    }
                }

                texture.SetPixels(pixels);
                // Apply(false, true) builds no mip maps and marks the texture no longer readable,
                // dropping its CPU-side copy. SetPixels on this texture would fail after this, so
                // every pixel must be written before this call.
                texture.Apply(false, true);

                // The border is the nine-slice inset in pixels, the same on all four sides. For
                // the 48-pixel frame with a border of 14, the outer 14 pixels keep their size
                // however far the window stretches, and only the middle 20 are scaled.
                Sprite sprite = Sprite.Create(texture, new Rect(0, 0, size, size),
                    new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect,
                    new Vector4(border, border, border, border));
                sprite.name = "CysaRa_" + name;
                sprite.hideFlags = HideFlags.HideAndDontSave;
                return sprite;
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogWarning("The Hall interface style could not draw its " + name +
                    " picture: " + ex.Message + ". That part keeps the game's look.");
                return null;
            }
        }

        /// <summary>How many pixels in from the picture's edges a point sits.</summary>
        private static int Edge(int x, int y, int n)
        {
            // Edge is the distance to the nearest side, counted from 0 on the outer row. For n =
            // 48, pixel (3, 20) gives 3, and (47, 47) gives 0.
            return Mathf.Min(Mathf.Min(x, y), Mathf.Min(n - 1 - x, n - 1 - y));
        }

        /// <summary>How much of the picture a pixel is inside once its corners are rounded off.</summary>
        private static float Round(int x, int y, int n, float radius)
        {
            // This clamps the pixel centre into the square inset by radius on each side. Only
            // pixels near a corner end up any distance from their clamped point. For n = 32 and
            // radius 4, pixel (0,0) has its centre at 0.5 and is clamped to 4. That gives a
            // distance of about 4.95 and a coverage of 4 - 4.95 + 0.5, below zero, so the pixel is
            // clear. A pixel in the middle of a side has a distance of 0 and full coverage.
            float cx = Mathf.Clamp(x + 0.5f, radius, n - radius);
            float cy = Mathf.Clamp(y + 0.5f, radius, n - radius);
            float dx = x + 0.5f - cx;
            float dy = y + 0.5f - cy;
            float d = Mathf.Sqrt(dx * dx + dy * dy);
            // The + 0.5 gives a one-pixel soft edge: coverage falls from 1 to 0 as the distance
            // goes from radius - 0.5 to radius + 0.5.
            return Mathf.Clamp01(radius - d + 0.5f);
        }

        private static Color With(Color color, float alpha)
        {
            return new Color(color.r, color.g, color.b, color.a * alpha);
        }

        /// <summary>
        /// A full window frame: a dark outer line, a small gold knot in each corner, a gold rule
        /// four pixels in with a darker row inside it, and ink across the rest.
        /// </summary>
        private static Color FramePixel(int x, int y, int n)
        {
            int edge = Edge(x, y, n);
            Color ink = new Color(0.06f, 0.05f, 0.043f, 0.985f);
            if (edge == 0)
            {
                return new Color(0f, 0f, 0f, 0.95f);
            }

            // The corner knots, set a little inside each corner.
            int cornerX = x < n / 2 ? 4 : n - 5;
            int cornerY = y < n / 2 ? 4 : n - 5;
            int arms = Mathf.Abs(x - cornerX) + Mathf.Abs(y - cornerY);
            // Arms is the Manhattan distance from the knot centre, so the knot is a small diamond:
            // arms 0 to 2 are solid gold and the ring at 3 is at 60 percent. Its arms reach in to
            // edge 1 at most, so they never touch the dark outer line.
            if (arms <= 3)
            {
                if (arms != 3)
                {
                    return Gold;
                }

                return With(Gold, 0.6f);
            }

            if (edge == 4)
            {
                return With(Gold, 0.8f);
            }

            if (edge == 5)
            {
                return new Color(0.03f, 0.025f, 0.020f, 0.985f);
            }

            return ink;
        }

        private static Color SlotPixel(int x, int y, int n)
        {
            float inside = Round(x, y, n, 4f);
            if (inside <= 0f)
            {
                return Color.clear;
            }

            int edge = Edge(x, y, n);
            // Alpha rises from 0.36 on the bottom row to about 0.44 on the top row for n = 32
            // (0.36 + 0.08 × 31 / 32), so the slot reads darker towards its top.
            float shade = 0.36f + 0.08f * y / n;
            return With(edge == 0 ? new Color(1f, 0.9f, 0.72f, 0.18f) : new Color(0f, 0f, 0f, shade), inside);
        }

        private static Color EdgePixel(int x, int y, int n)
        {
            float inside = Round(x, y, n, 4f);
            int edge = Edge(x, y, n);
            // Only the outer two rings are kept: the outermost at full strength and the next at 45
            // percent. The white is meant to be tinted through the image colour, for example with
            // EdgeHover or EdgeWorn.
            if (inside <= 0f || edge > 1)
            {
                return Color.clear;
            }

            return new Color(1f, 1f, 1f, (edge == 0 ? 1f : 0.45f) * inside);
        }

        private static Color DiamondPixel(int x, int y, int n)
        {
            float centre = (n - 1) * 0.5f;
            // This is the Manhattan distance from the centre, so the opaque region is a diamond.
            // For n = 16 the centre is 7.5, and the tips reach the middle of each side with a
            // one-pixel soft edge.
            float far = Mathf.Abs(x - centre) + Mathf.Abs(y - centre);
            float inside = Mathf.Clamp01(centre - far + 0.5f);
            return new Color(1f, 1f, 1f, inside);
        }

        private static Color ChipPixel(int x, int y, int n)
        {
            float inside = Round(x, y, n, 7f);
            if (inside <= 0f)
            {
                return Color.clear;
            }

            return With(Edge(x, y, n) == 0 ? new Color(0.95f, 0.80f, 0.52f, 0.40f) : new Color(0.10f, 0.085f, 0.07f, 0.88f), inside);
        }

        private static Color KeyPixel(int x, int y, int n)
        {
            float inside = Round(x, y, n, 4f);
            if (inside <= 0f)
            {
                return Color.clear;
            }

            return With(Edge(x, y, n) == 0 ? new Color(0.92f, 0.82f, 0.62f, 0.55f) :
                y == 1 ? new Color(0.08f, 0.07f, 0.06f, 0.95f) : new Color(0.21f, 0.18f, 0.15f, 0.95f), inside);
        }

        private static Color ButtonPixel(int x, int y, int n)
        {
            float inside = Round(x, y, n, 5f);
            if (inside <= 0f)
            {
                return Color.clear;
            }

            // Light goes from 0 on the bottom row to 1 on the top row, so the button runs from
            // dark gold at the foot to bright gold at the head.
            float light = y / (float)(n - 1);
            Color dark = new Color(0.66f, 0.50f, 0.25f, 1f);
            Color bright = new Color(0.95f, 0.80f, 0.50f, 1f);
            return With(Edge(x, y, n) == 0 ? new Color(1f, 0.9f, 0.66f, 1f) : Color.Lerp(dark, bright, light), inside);
        }

        /// <summary>
        /// The game's own serif font for headings, looked up once: an Averia face, preferring
        /// the bold cut and avoiding the italic one. Falls back to the given text's font.
        /// </summary>
        private static TMP_FontAsset _font;
        private static bool _fontLooked;

        internal static TMP_FontAsset HeadingFont(TMP_Text fallback)
        {
            if (!_fontLooked)
            {
                // This is set before searching, so the lookup runs once per session even if it
                // throws or finds nothing. A call made before the game's fonts are loaded
                // therefore leaves the fallback in use from then on.
                _fontLooked = true;
                try
                {
                    TMP_FontAsset chosen = null;
                    int best = 0;
                    foreach (TMP_FontAsset asset in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                    {
                        if (asset == null || string.IsNullOrEmpty(asset.name))
                        {
                            continue;
                        }

                        string name = asset.name.ToLowerInvariant();
                        int score = 0;
                        // Only names containing "averia" score above zero, and a font must beat 0
                        // to be chosen. A bold italic Averia face scores 1 and can still be
                        // picked, a plain italic one scores 0 and never is, and a bold upright one
                        // scores 3. On equal scores the first one found wins.
                        if (name.Contains("averia"))
                        {
                            score += 2;
                            // The bold cut is preferred; the italic one is avoided.
                            if (name.Contains("bold"))
                            {
                                score += 1;
                            }
                            if (name.Contains("italic"))
                            {
                                score -= 2;
                            }
                        }

                        if (score > best)
                        {
                            best = score;
                            chosen = asset;
                        }
                    }

                    _font = chosen;
                }
                catch (System.Exception ex)
                {
                    Plugin.Detail("Hall interface style: looking for the game's serif font failed: " + ex.Message);
                }
            }

            if (_font != null)
            {
                return _font;
            }

            // With no serif found and no fallback, this returns null. Callers only set the font
            // when it is not null.
            return fallback != null ? fallback.font : null;
        }

        /// <summary>
        /// Remembers what a widget looked like before this look touched it, on the widget, so it
        /// can be put back when the window closes. Written once and kept until the window is told
        /// to go back, so however often a window restyles itself the original colours survive.
        /// </summary>
        private static Keep KeepOf(GameObject target)
        {
            // The Keep lives on the widget itself. Its Has flags mean the first Paint, Ink or Fade
            // records the game's originals, and later calls leave those records alone.
            Keep keep = target.GetComponent<Keep>();
            if (keep == null)
            {
                keep = target.AddComponent<Keep>();
                // A root is noted only when a widget first gets a Keep, so the list grows once per
                // window, not once per repaint.
                Note(target);
            }

            return keep;
        }

        /// <summary>
        /// This holds window roots rather than single widgets. ForgetAll walks each root's children
        /// to find every Keep and Made, including ones on inactive objects.
        /// </summary>
        private static readonly List<GameObject> Painted = new List<GameObject>();

        /// <summary>
        /// Remembers a window root so that leaving the game can put everything back without a
        /// window closing.
        /// </summary>
        private static void Note(GameObject target)
        {
            if (target.transform.root == null)
            {
                return;
            }

            GameObject root = target.transform.root.gameObject;
            if (!Painted.Contains(root))
            {
                Painted.Add(root);
            }
        }

        internal sealed class Keep : MonoBehaviour
        {
            public bool HasImage;
            public Sprite Sprite;
            public Color Color;
            public Image.Type Type;
            public bool FillCenter;
            public Material Material;
            public bool Enabled;

            public bool HasText;
            public TMP_FontAsset Font;
            public FontStyles FontStyle;
            public float Spacing;
            public Color TextColor;
            public float Size;
            public bool AutoSize;

            public bool HasGroup;
            public bool AddedGroup;
            public float Alpha;
            public bool Raycasts;
            public readonly List<Behaviour> Quieted = new List<Behaviour>();
        }

        /// <summary>
        /// Marks the objects this look built itself, so that putting it back can remove them as
        /// well as restore the ones it repainted.
        /// </summary>
        internal sealed class Made : MonoBehaviour
        {
        }

        /// <summary>
        /// Puts back everything painted since the game started, on every remembered window root,
        /// and forgets the roots.
        /// </summary>
        internal static void ForgetAll()
        {
            // The loop runs over a copy of the list, and the list is cleared only after every root
            // has been put back. Roots destroyed in the meantime compare equal to null and are
            // skipped by Forget.
            foreach (GameObject root in Painted.ToArray())
            {
                Forget(root);
            }

            Painted.Clear();
        }

        /// <summary>
        /// Puts every remembered colour back, for when the look is switched off next to a window
        /// that is already open, and removes what this look built.
        /// </summary>
        internal static void Forget(GameObject root)
        {
            if (root == null)
            {
                return;
            }

            try
            {
                // Passing true includes inactive children, so panes hidden by a tab switch are put
                // back too.
                foreach (Keep keep in root.GetComponentsInChildren<Keep>(true))
                {
                    Restore(keep);
                }

                // A window's own decoration is removed, not kept and hidden: it reads as a leftover
                // frame on a window the stone and bone look no longer touches. Other mods decorate
                // the same windows, so only what this one built is taken away.
                foreach (Made mark in root.GetComponentsInChildren<Made>(true))
                {
                    if (mark != null)
                    {
                        // Destroy only takes effect at the end of the frame, so the object is
                        // deactivated first to vanish at once.
                        mark.gameObject.SetActive(false);
                        UnityEngine.Object.Destroy(mark.gameObject);
                    }
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogWarning("Turning the Hall interface style off hit a snag: " + ex.Message +
                    ". Closing and opening the window puts the rest back.");
            }
        }

        private static void Restore(Keep keep)
        {
            if (keep == null)
            {
                return;
            }

            GameObject target = keep.gameObject;

            // Quieted parts are switched back on before the picture and text are restored. A part
            // quieted twice is listed twice, and enabling it again does no harm.
            foreach (Behaviour part in keep.Quieted)
            {
                if (part != null)
                {
                    part.enabled = true;
                }
            }

            keep.Quieted.Clear();

            if (keep.HasImage)
            {
                Image image = target.GetComponent<Image>();
                if (image != null)
                {
                    image.sprite = keep.Sprite;
                    image.color = keep.Color;
                    image.type = keep.Type;
                    image.fillCenter = keep.FillCenter;
                    image.material = keep.Material;
                    image.enabled = keep.Enabled;
                }
            }

            if (keep.HasText)
            {
                TMP_Text text = target.GetComponent<TMP_Text>();
                if (text != null)
                {
                    text.font = keep.Font;
                    text.fontStyle = keep.FontStyle;
                    text.characterSpacing = keep.Spacing;
                    text.color = keep.TextColor;
                    text.fontSize = keep.Size;
                    text.enableAutoSizing = keep.AutoSize;
                }
            }

            if (keep.HasGroup)
            {
                CanvasGroup group = target.GetComponent<CanvasGroup>();
                if (group != null)
                {
                    // A group this look added is removed rather than restored, so the window ends
                    // up with the components it started with. Destroy is deferred, so the group
                    // stays for the rest of this frame.
                    if (keep.AddedGroup)
                    {
                        UnityEngine.Object.Destroy(group);
                    }
                    else
                    {
                        group.alpha = keep.Alpha;
                        group.blocksRaycasts = keep.Raycasts;
                    }
                }
            }

            // Removing the Keep means a later repaint records the then-current look as the new
            // original, instead of reusing stale values.
            UnityEngine.Object.Destroy(keep);
        }
        /// <summary>
        /// Paints an image, remembering the game's own image first. Pass the sprite to use, or
        /// null to leave the picture and only recolour it.
        /// </summary>
        internal static void Paint(Image image, Sprite sprite, Color color, Image.Type type = Image.Type.Sliced)
        {
            if (image == null)
            {
                return;
            }

            Keep keep = KeepOf(image.gameObject);
            if (!keep.HasImage)
            {
                keep.HasImage = true;
                keep.Sprite = image.sprite;
                keep.Color = image.color;
                keep.Type = image.type;
                keep.FillCenter = image.fillCenter;
                keep.Material = image.material;
                keep.Enabled = image.enabled;
            }

            // With a null sprite, the picture, slicing, fill and material are left as they were,
            // and only the colour changes.
            if (sprite != null)
            {
                image.sprite = sprite;
                image.type = type;
                image.fillCenter = true;
                // A null material makes the image use the default UI material, so a special
                // material from the game does not change how these pictures are drawn.
                image.material = null;
            }

            image.color = color;
            // The image is always switched on, even if the game had it hidden. Restore puts the
            // recorded enabled state back.
            image.enabled = true;
        }

        /// <summary>
        /// Turns an existing picture on or off without losing it, for the little indicators the
        /// game lights when something changes rather than recolouring itself.
        /// </summary>
        internal static void Switch(Image image, bool on)
        {
            if (image == null)
            {
                return;
            }

            Keep keep = KeepOf(image.gameObject);
            // The full image state is recorded here too, so Restore can put back the enabled flag
            // the game had before the first switch.
            if (!keep.HasImage)
            {
                keep.HasImage = true;
                keep.Sprite = image.sprite;
                keep.Color = image.color;
                keep.Type = image.type;
                keep.FillCenter = image.fillCenter;
                keep.Material = image.material;
                keep.Enabled = image.enabled;
            }

            image.enabled = on;
        }

        /// <summary>
        /// Colours a text object and remembers its colour, its font and its size, because text
        /// does not always follow its parent's colouring and some of it resizes itself.
        /// </summary>
        internal static void Ink(TMP_Text text, Color color, bool heading = false, float size = -1f)
        {
            if (text == null)
            {
                return;
            }

            Keep keep = KeepOf(text.gameObject);
            if (!keep.HasText)
            {
                keep.HasText = true;
                keep.Font = text.font;
                keep.FontStyle = text.fontStyle;
                keep.Spacing = text.characterSpacing;
                keep.TextColor = text.color;
                keep.Size = text.fontSize;
                keep.AutoSize = text.enableAutoSizing;
            }

            if (heading)
            {
                TMP_FontAsset serif = HeadingFont(text);
                if (serif != null && text.font != serif)
                {
                    text.font = serif;
                }
                // Setting fontStyle replaces every style flag, so any bold or italic the text had
                // is dropped while the look is on.
                text.fontStyle = FontStyles.SmallCaps;
                text.characterSpacing = 6f;
            }

            // The default of -1 leaves size and auto-sizing untouched. A positive size turns
            // auto-sizing off, because otherwise TextMeshPro would override the size.
            if (size > 0f)
            {
                text.enableAutoSizing = false;
                text.fontSize = size;
            }

            text.color = color;
        }

        /// <summary>
        /// Hides a whole pane of widgets without touching their parts, for a tab that does not
        /// belong to the current window. The pane keeps its own opacity and switches it back on
        /// when it is shown again.
        /// </summary>
        internal static void Fade(GameObject target, bool hidden)
        {
            if (target == null)
            {
                return;
            }

            Keep keep = KeepOf(target);
            CanvasGroup group = target.GetComponent<CanvasGroup>();
            if (!keep.HasGroup)
            {
                keep.HasGroup = true;
                // The group is recorded as added only on the first call. Later calls reuse
                // whatever group is on the object.
                keep.AddedGroup = group == null;
                if (group == null)
                {
                    group = target.AddComponent<CanvasGroup>();
                }

                keep.Alpha = group.alpha;
                keep.Raycasts = group.blocksRaycasts;
            }

            // This is reached only if the group was removed after the first call. In that case
            // there is nothing left to fade.
            if (group == null)
            {
                return;
            }

            group.alpha = hidden ? 0f : keep.Alpha;
            // Hidden panes also stop catching clicks. A shown pane only catches clicks if it did
            // so before it was first faded.
            group.blocksRaycasts = !hidden && keep.Raycasts;
        }

        /// <summary>Creates a child with the given components and zeroed rectangle.</summary>
        internal static GameObject Make(string name, Transform parent, params System.Type[] parts)
        {
            // RectTransform goes first so the object is created as a UI object from the start,
            // rather than getting a plain Transform that is swapped out later.
            System.Type[] all = new System.Type[parts.Length + 1];
            all[0] = typeof(RectTransform);
            System.Array.Copy(parts, 0, all, 1, parts.Length);

            GameObject child = new GameObject(name, all);
            // The Made marker is what lets Forget remove this object, and Note lets leaving the
            // game find its window.
            child.AddComponent<Made>();
            // The parent's layer is copied so the object is drawn by the same camera and canvas
            // setup as its window.
            child.layer = parent.gameObject.layer;
            RectTransform rect = (RectTransform)child.transform;
            // Passing false keeps the local values instead of preserving the world position, so
            // the child sits on the parent's coordinates.
            rect.SetParent(parent, false);
            rect.localScale = Vector3.one;
            Note(child);
            return child;
        }

        internal static void Quiet(Behaviour part)
        {
            if (part == null)
            {
                return;
            }

            Keep keep = KeepOf(part.gameObject);
            keep.Quieted.Add(part);
            part.enabled = false;
        }

        /// <summary>
        /// Darkens a window's background with a plain tint laid over it, once per background.
        /// </summary>
        internal static void Shade(Image back)
        {
            if (back == null)
            {
                return;
            }

            // The check by name keeps a window that restyles itself repeatedly from stacking more
            // shades.
            if (back.transform.Find("HallShade") != null)
            {
                return;
            }

            Image shade = Picture("HallShade", back.transform, WhiteSprite,
                new Color(0.06f, 0.05f, 0.043f, 1f), Image.Type.Simple);
            // Drawn first, under everything else in the window, and inset from the edges.
            shade.transform.SetSiblingIndex(0);
            Stretch(shade, 8f, 8f, 8f, 8f);
        }

        /// <summary>Creates a picture child.</summary>
        internal static Image Picture(string name, Transform parent, Sprite sprite, Color color, Image.Type type = Image.Type.Sliced)
        {
            GameObject child = Make(name, parent, typeof(Image));
            Image image = child.GetComponent<Image>();
            image.sprite = sprite;
            // Slicing needs a sprite, so a null sprite falls back to a plain image.
            image.type = sprite == null ? Image.Type.Simple : type;
            image.color = color;
            // Decoration never takes clicks, so it cannot block the widgets underneath.
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Creates a label, in the heading font for a heading and otherwise in the template's.
        /// </summary>
        internal static TMP_Text Text(string name, Transform parent, TMP_Text template, float size, Color color, TextAlignmentOptions align, bool heading)
        {
            GameObject child = Make(name, parent);
            // The object stays inactive until the text is set up, so it is first shown with its
            // final font.
            child.SetActive(false);
            TextMeshProUGUI text = child.AddComponent<TextMeshProUGUI>();
            // A plain label uses the template's font. Without a template it still tries the serif
            // font rather than TextMeshPro's default.
            TMP_FontAsset font = heading ? HeadingFont(template) : template != null ? template.font : HeadingFont(null);
            if (font != null)
            {
                text.font = font;
            }
            text.fontSize = size;
            text.color = color;
            text.alignment = align;
            text.raycastTarget = false;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            // Labels stay on one line and are cut with an ellipsis. Headings and chips switch this
            // to overflow so a number or title is never cut short.
            text.overflowMode = TextOverflowModes.Ellipsis;
            text.richText = true;
            if (heading)
            {
                text.fontStyle = FontStyles.SmallCaps;
                text.characterSpacing = 6f;
            }

            child.SetActive(true);
            return text;
        }

        internal static RectTransform Stretch(Component part, float left, float bottom, float right, float top)
        {
            RectTransform rect = (RectTransform)part.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = new Vector2(left, bottom);
            rect.offsetMax = new Vector2(-right, -top);
            return rect;
        }

        internal static RectTransform Pin(Component part, Vector2 anchor, Vector2 pivot, Vector2 position, Vector2 size)
        {
            RectTransform rect = (RectTransform)part.transform;
            rect.anchorMin = anchor;
            rect.anchorMax = anchor;
            rect.pivot = pivot;
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            return rect;
        }

        /// <summary>
        /// A heading: a gold diamond either side of the gold serif title. Returns the whole row;
        /// its label comes back as the out parameter so it can be restyled.
        /// </summary>
        internal static RectTransform Heading(string name, Transform parent, TMP_Text template, float size, out TMP_Text label)
        {
            GameObject row = Make(name, parent, typeof(HorizontalLayoutGroup));
            HorizontalLayoutGroup layout = row.GetComponent<HorizontalLayoutGroup>();
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.spacing = 8f;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;

            // The diamonds are half the text size, so 24-point text gets 12-unit diamonds. The
            // minimum sizes stop the layout from squeezing them when the title is long.
            Ornament(row.transform, size * 0.5f);
            label = Text("Label", row.transform, template, size, Gold, TextAlignmentOptions.Center, true);
            label.overflowMode = TextOverflowModes.Overflow;
            Ornament(row.transform, size * 0.5f);

            return (RectTransform)row.transform;
        }

        private static void Ornament(Transform parent, float size)
        {
            Image diamond = Picture("Diamond", parent, DiamondSprite, Gold, Image.Type.Simple);
            LayoutElement layout = diamond.gameObject.AddComponent<LayoutElement>();
            layout.preferredWidth = size;
            layout.preferredHeight = size;
            layout.minWidth = size;
            layout.minHeight = size;
        }

        /// <summary>Creates the dark chip that sits round a number.</summary>
        internal static RectTransform Chip(string name, Transform parent, Sprite sprite, float height)
        {
            GameObject chip = Make(name, parent, typeof(Image), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            Image back = chip.GetComponent<Image>();
            back.sprite = sprite;
            back.type = Image.Type.Sliced;
            back.color = Color.white;
            back.raycastTarget = false;

            HorizontalLayoutGroup layout = chip.GetComponent<HorizontalLayoutGroup>();
            // The padding is 8 left and right and 2 top and bottom, so the chip's sliced edge
            // stays clear of the number.
            layout.padding = new RectOffset(8, 8, 2, 2);
            layout.spacing = 6f;
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;

            LayoutElement size = chip.GetComponent<LayoutElement>();
            size.preferredHeight = height;
            size.minHeight = height;

            return (RectTransform)chip.transform;
        }

        internal static TMP_Text ChipText(Transform chip, TMP_Text template, float size, Color color)
        {
            TMP_Text label = Text("Text", chip, template, size, color, TextAlignmentOptions.Center, false);
            label.overflowMode = TextOverflowModes.Overflow;
            return label;
        }

        /// <summary>True when the pointer is over the given rectangle of the screen.</summary>
        internal static bool Pointing(RectTransform rect)
        {
            // An inactive rectangle never counts as pointed at, even if its old position still
            // lies under the pointer.
            if (rect == null || !rect.gameObject.activeInHierarchy)
            {
                return false;
            }

            Vector2 local = rect.InverseTransformPoint(ZInput.pointerPosition);
            return rect.rect.Contains(local);
        }

        /// <summary>
        /// The text in capitals for the player's culture, or an empty string when there is none.
        /// </summary>
        internal static string Upper(string text)
        {
            // The player's culture sets the casing rules, so results can differ between languages
            // for the same letters.
            return string.IsNullOrEmpty(text) ? "" : text.ToUpper(CultureInfo.CurrentCulture);
        }
    }
}
