// The painter's table window for armour, and the small window pieces the other windows are built from.
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace CysaRa.Content
{
    /// <summary>
    /// The painter's table: pick one of the pieces worn, a main colour and an accent from the
    /// strip or the two bars, and how the two are shared out; the piece shows it on the body while
    /// the window is up, and Paint pays one coat and keeps it. Colours can be kept under a name.
    ///
    /// The pieces it is made of, a rounded panel, its glow and rim, labels, buttons, swatches and
    /// sliders, placed from the top left in pixels, are what the other windows are built from too,
    /// so they all read the same.
    /// </summary>
    internal static class ArmourPaintPanel
    {
        /// <summary>
        /// Width is also what MakeSlider sizes its bars against, and Pad is the margin every row
        /// starts from.
        /// </summary>
        private const float Width = 460f;
        private const float Height = 680f;
        private const float Pad = 24f;

        /// <summary>
        /// Gold with Deep words marks a lit button and Card with TextColor an unlit one, the same
        /// pairs SetActive switches between. Edge tints rims and Top tints the glow.
        /// </summary>
        internal static readonly Color Gold = new Color(0.96f, 0.78f, 0.38f, 1f);
        internal static readonly Color GoldLit = new Color(1f, 0.9f, 0.6f, 1f);
        internal static readonly Color TextColor = new Color(0.93f, 0.89f, 0.82f, 1f);
        internal static readonly Color Muted = new Color(0.66f, 0.61f, 0.69f, 1f);
        internal static readonly Color Red = new Color(0.9f, 0.33f, 0.3f, 1f);
        internal static readonly Color Purple = new Color(0.62f, 0.42f, 0.9f, 1f);
        internal static readonly Color Dark = new Color(0.1f, 0.08f, 0.11f, 0.95f);
        internal static readonly Color Deep = new Color(0.07f, 0.06f, 0.08f, 0.96f);
        internal static readonly Color Card = new Color(0.2f, 0.17f, 0.22f, 0.95f);
        internal static readonly Color Edge = new Color(0.72f, 0.57f, 0.3f, 0.9f);
        internal static readonly Color Top = new Color(1f, 0.82f, 0.5f, 0.16f);
        internal static readonly Color PanelColor = new Color(0.16f, 0.13f, 0.17f, 0.95f);

        /// <summary>The colours to hand: sixteen, eight to a row.</summary>
        internal static readonly Color[] Palette =
        {
            new Color(0.92f, 0.9f, 0.86f), new Color(0.55f, 0.55f, 0.55f), new Color(0.2f, 0.2f, 0.22f), new Color(0.08f, 0.08f, 0.09f),
            new Color(0.55f, 0.36f, 0.22f), new Color(0.35f, 0.22f, 0.14f), new Color(0.7f, 0.12f, 0.1f), new Color(0.45f, 0.08f, 0.1f),
            new Color(0.9f, 0.5f, 0.12f), new Color(0.88f, 0.74f, 0.2f), new Color(0.35f, 0.55f, 0.2f), new Color(0.15f, 0.35f, 0.2f),
            new Color(0.2f, 0.55f, 0.6f), new Color(0.2f, 0.32f, 0.65f), new Color(0.14f, 0.16f, 0.4f), new Color(0.45f, 0.25f, 0.55f),
        };

        /// <summary>
        /// Each sprite is built on first use and kept for the rest of the session, shared by every
        /// window that asks for it.
        /// </summary>
        private static Sprite _round;
        private static Sprite _ring;
        private static Sprite _pill;
        private static Sprite _glow;
        private static Sprite _hairline;

        /// <summary>
        /// The sprites are 64 pixels square. A radius of 31 on 64 leaves almost no straight edge,
        /// so Pill ends fully round, and RingSprite keeps only a 2-pixel rim.
        /// </summary>
        internal static Sprite Round => _round != null ? _round : (_round = MakeRounded(64, 14f, 0f));
        internal static Sprite RingSprite => _ring != null ? _ring : (_ring = MakeRounded(64, 14f, 2f));
        internal static Sprite Pill => _pill != null ? _pill : (_pill = MakeRounded(64, 31f, 0f));

        /// <summary>A soft light falling from the top edge, fading out by the middle.</summary>
        internal static Sprite Glow
        {
            get
            {
                if (_glow != null)
                {
                    return _glow;
                }
                // The texture is 4 by 64. Texture row 0 is the bottom, so rows below 32 are clear
                // and the light grows towards the top: row 48 gives light 0.5 and alpha 0.25.
                Texture2D texture = new Texture2D(4, 64, TextureFormat.RGBA32, false);
                for (int y = 0; y < 64; y++)
                {
                    float light = Mathf.Clamp01((y - 32f) / 32f);
                    for (int x = 0; x < 4; x++)
                    {
                        // Squaring the light makes it fall away softly rather than in a straight
                        // ramp.
                        texture.SetPixel(x, y, new Color(1f, 1f, 1f, light * light));
                    }
                }
                // Clamping keeps the edge rows from wrapping round and bleeding when the texture
                // is stretched over a whole panel.
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.Apply();
                return _glow = Sprite.Create(texture, new Rect(0f, 0f, 4f, 64f), new Vector2(0.5f, 0.5f), 100f);
            }
        }

        /// <summary>A thin gold rule that fades at both ends.</summary>
        internal static Sprite Hairline
        {
            get
            {
                if (_hairline != null)
                {
                    return _hairline;
                }
                Texture2D texture = new Texture2D(64, 2, TextureFormat.RGBA32, false);
                for (int x = 0; x < 64; x++)
                {
                    // The weight is 1 in the middle and 0 at both ends, and times 1.6 it reaches
                    // full gold within about 12 pixels of the middle. At x = 16 it is 0.51, so
                    // alpha is 0.81.
                    float middle = 1f - Mathf.Abs(x - 31.5f) / 31.5f;
                    Color colour = new Color(Gold.r, Gold.g, Gold.b, Mathf.Clamp01(middle * 1.6f));
                    texture.SetPixel(x, 0, colour);
                    texture.SetPixel(x, 1, colour);
                }
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.Apply();
                return _hairline = Sprite.Create(texture, new Rect(0f, 0f, 64f, 2f), new Vector2(0.5f, 0.5f), 100f);
            }
        }

        /// <summary>
        /// _panel is set only while the window is up. The chosen colours and pattern are static, so
        /// a piece with no paint of its own opens with whatever was last chosen.
        /// </summary>
        private static GameObject _panel;
        private static RectTransform _rect;
        private static ItemDrop.ItemData _item;
        private static Color _main = Palette[6];
        private static Color _accent = Palette[2];
        private static int _pattern;
        /// <summary>
        /// True while the strip and bars change the accent rather than the main colour.
        /// </summary>
        private static bool _onAccent;
        /// <summary>
        /// Set while Sliders moves the bars from code, so that Slid does not treat the move as the
        /// player's.
        /// </summary>
        private static bool _quiet;

        private static Text _what;
        private static Text _cost;
        private static Image _mainBox;
        private static Image _accentBox;
        private static Slider _hue;
        private static Slider _bright;
        private static Image _brightBar;
        private static InputField _name;
        /// <summary>
        /// These are refilled by every Build: Close empties Pieces, and Patterns is overwritten
        /// slot by slot.
        /// </summary>
        private static readonly Button[] Patterns = new Button[ArmourPaint.Patterns];
        private static readonly List<Button> Pieces = new List<Button>();

        internal static bool IsOpen => _panel != null;

        /// <summary>Is a scheme's name being typed.</summary>
        internal static bool Naming => _name != null && _name.isFocused;

        // ------------------------------------------------------------------ the pieces of a window

        /// <summary>A new empty rectangle under a parent.</summary>
        internal static RectTransform NewRect(string name, Transform parent)
        {
            GameObject made = new GameObject(name, typeof(RectTransform));
            RectTransform rect = (RectTransform)made.transform;
            // Passing false keeps the new rectangle's local position and scale relative to the
            // parent instead of its place in the world.
            rect.SetParent(parent, false);
            return rect;
        }

        /// <summary>Puts a rectangle at a spot from its parent's top left, at a size.</summary>
        internal static void Place(RectTransform rect, float x, float y, float width, float height)
        {
            if (rect == null)
            {
                return;
            }
            // The anchors and pivot go to the top left, and y is negated because UI y grows
            // upwards. Place(r, 24, 58, 300, 2) puts the top-left corner 24 pixels right of and 58
            // pixels down from the parent's.
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
        }

        internal static void Place(Transform transform, float x, float y, float width, float height)
        {
            // A Transform that is not a RectTransform becomes null here and is ignored.
            Place(transform as RectTransform, x, y, width, height);
        }

        /// <summary>Stretches a rectangle over its parent, in from the left, top, right and bottom.</summary>
        internal static void Stretch(RectTransform rect, float left, float top, float right, float bottom)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            // With anchors spanning the parent, the offsets are insets. offsetMax is measured from
            // the top-right corner, so right and top are negated: Stretch(r, 4, 0, 4, 0) leaves 4
            // pixels at each side.
            rect.offsetMin = new Vector2(left, bottom);
            rect.offsetMax = new Vector2(-right, -top);
        }

        /// <summary>An image of a sprite in a colour, sliced where the sprite has a border.</summary>
        internal static Image Fill(GameObject target, Sprite sprite, Color colour)
        {
            // An Image already on the object is reused, so filling it again only changes its
            // sprite and colour.
            Image image = target.GetComponent<Image>();
            if (image == null)
            {
                image = target.AddComponent<Image>();
            }
            image.sprite = sprite;
            // Sliced drawing keeps the sprite's border corners unstretched, so a rounded sprite
            // fits any size of box.
            image.type = Image.Type.Sliced;
            image.color = colour;
            return image;
        }

        /// <summary>A rounded square of a size, its corners of a radius, whole or only its rim of a width, to slice.</summary>
        internal static Sprite MakeRounded(int size, float radius, float border = 0f)
        {
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            float half = size / 2f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // How far inside the rounded outline the pixel's middle lies.
                    float dx = Mathf.Max(Mathf.Abs(x + 0.5f - half) - (half - radius), 0f);
                    float dy = Mathf.Max(Mathf.Abs(y + 0.5f - half) - (half - radius), 0f);
                    float inside = radius - Mathf.Sqrt(dx * dx + dy * dy);
                    // Away from the corners, inside is bounded by the distance to the nearest
                    // side. With size 64 and radius 14, pixel (32, 0) gets 0.5, so it is fully
                    // drawn, while the corner pixel (0, 0) gets −5.1 and is clear.
                    inside = Mathf.Min(inside, half - Mathf.Abs(x + 0.5f - half), half - Mathf.Abs(y + 0.5f - half));
                    // The +0.5 gives a one-pixel soft edge across the outline instead of a jagged
                    // one.
                    float alpha = Mathf.Clamp01(inside + 0.5f);
                    if (border > 0f)
                    {
                        // For a rim, only pixels within the border of the outline stay: with
                        // border 2, inside 0.5 keeps full alpha and inside 2.5 is cleared.
                        alpha *= Mathf.Clamp01(border - inside + 0.5f);
                    }
                    texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.Apply();
            // The slice border is the rounded radius, capped at half − 1 so the four borders never
            // meet: radius 14 gives 14, and radius 31 on 64 gives 31.
            float edge = Mathf.Min(Mathf.Ceil(radius), half - 1f);
            return Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f, 0u,
                SpriteMeshType.FullRect, new Vector4(edge, edge, edge, edge));
        }

        /// <summary>A line of words under a parent.</summary>
        internal static Text Label(Transform parent, string text, int size, Color colour, TextAnchor anchor, bool bold)
        {
            RectTransform rect = NewRect("Label", parent);
            Text label = rect.gameObject.AddComponent<Text>();
            // The fonts come from Jotunn's GUIManager; without an instance no font is set.
            label.font = GUIManager.Instance != null ? (bold ? GUIManager.Instance.NorseBold : GUIManager.Instance.AveriaSerif) : null;
            label.fontSize = size;
            label.color = colour;
            label.alignment = anchor;
            label.text = text ?? "";
            label.supportRichText = true;
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Words wrap across the box and may spill below it. Labels do not catch clicks, so a
            // label over a button leaves the press to the button.
            label.verticalOverflow = VerticalWrapMode.Overflow;
            label.raycastTarget = false;
            return label;
        }

        /// <summary>A gold heading at a spot, its width ruled under with a hairline.</summary>
        internal static void Header(RectTransform parent, string text, float x, float y, float width)
        {
            // The heading box is 24 pixels high from y, and the hairline sits one pixel below it.
            Place(Label(parent, text, 17, Gold, TextAnchor.LowerLeft, true).rectTransform, x, y, width, 24f);
            RectTransform rule = NewRect("Hairline", parent);
            Place(rule, x, y + 25f, width, 2f);
            Image line = rule.gameObject.AddComponent<Image>();
            line.sprite = Hairline;
            line.raycastTarget = false;
        }

        /// <summary>A rounded button with its words; the lit one in gold. Small ones have smaller words.</summary>
        internal static Button MakeButton(RectTransform parent, string text, bool lit, UnityAction pressed, bool small = false)
        {
            RectTransform rect = NewRect("Button", parent);
            Image back = Fill(rect.gameObject, Round, lit ? Gold : Card);
            Button button = rect.gameObject.AddComponent<Button>();
            // The rounded background is the button's target graphic, so its colour is what
            // SetActive later changes.
            button.targetGraphic = back;
            if (pressed != null)
            {
                button.onClick.AddListener(pressed);
            }
            // The word colour matches the pair SetActive uses, so a button built lit looks the
            // same as one lit later.
            Text words = Label(rect, text, small ? 13 : 15, lit ? Deep : TextColor, TextAnchor.MiddleCenter, false);
            Stretch(words.rectTransform, 4f, 0f, 4f, 0f);
            return button;
        }

        /// <summary>Lights a button as the one chosen, or puts it back.</summary>
        internal static void SetActive(Button button, bool lit)
        {
            if (button == null)
            {
                return;
            }
            // This finds the first Image on the button and the first Text under it, which is the
            // background and words MakeButton put there.
            Image back = button.GetComponent<Image>();
            if (back != null)
            {
                back.color = lit ? Gold : Card;
            }
            Text words = button.GetComponentInChildren<Text>();
            if (words != null)
            {
                words.color = lit ? Deep : TextColor;
            }
        }

        /// <summary>A block of a colour at a spot, pressed to choose it.</summary>
        internal static Image Swatch(RectTransform parent, float x, float y, float width, float height, Color colour, UnityAction pressed)
        {
            RectTransform rect = NewRect("Swatch", parent);
            Place(rect, x, y, width, height);
            // The colour block is returned so callers can recolour it later. The rim drawn over it
            // catches no clicks.
            Image block = Fill(rect.gameObject, Round, colour);
            Button button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = block;
            if (pressed != null)
            {
                button.onClick.AddListener(pressed);
            }
            RectTransform rim = NewRect("Rim", rect);
            Stretch(rim, 0f, 0f, 0f, 0f);
            Fill(rim.gameObject, RingSprite, Edge).raycastTarget = false;
            return block;
        }

        /// <summary>A bar to slide along, drawn with a sprite, from a spot across the window.</summary>
        internal static Slider MakeSlider(RectTransform parent, float x, float y, Sprite track, out Image bar)
        {
            RectTransform rect = NewRect("Slider", parent);
            // The bar is sized against the window's Width, not the parent's, so it is centred only
            // in a Width-wide parent: x = 24 gives a bar 412 wide.
            Place(rect, x, y, Width - x * 2f, 20f);
            bar = rect.gameObject.AddComponent<Image>();
            bar.sprite = track;
            bar.color = Color.white;
            Slider slider = rect.gameObject.AddComponent<Slider>();
            RectTransform area = NewRect("Handle Slide Area", rect);
            // The slide area is inset 6 pixels at each side, so the 12-pixel knob stays on the bar
            // at both ends.
            Stretch(area, 6f, 0f, 6f, 0f);
            RectTransform handle = NewRect("Handle", area);
            // The slider sets the handle's anchors to span the slide area's height, so a height of
            // 0 fills it.
            handle.sizeDelta = new Vector2(12f, 0f);
            Image knob = Fill(handle.gameObject, Pill, TextColor);
            slider.targetGraphic = knob;
            slider.handleRect = handle;
            return slider;
        }

        /// <summary>The hues round the wheel, left to right.</summary>
        internal static Sprite HueSprite()
        {
            Texture2D texture = new Texture2D(128, 1, TextureFormat.RGBA32, false);
            for (int x = 0; x < 128; x++)
            {
                // Hue runs from 0 at the left to 1 at the right, at saturation 0.85 and full
                // brightness.
                texture.SetPixel(x, 0, Color.HSVToRGB(x / 127f, 0.85f, 1f));
            }
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.Apply();
            return Sprite.Create(texture, new Rect(0f, 0f, 128f, 1f), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>Black to white, left to right; the image it is on is tinted the hue.</summary>
        internal static Sprite ShadeSprite()
        {
            // Each texel is multiplied by the Image's colour, which Shade sets to the hue, so the
            // bar runs from black to that hue.
            Texture2D texture = new Texture2D(128, 1, TextureFormat.RGBA32, false);
            for (int x = 0; x < 128; x++)
            {
                float light = x / 127f;
                texture.SetPixel(x, 0, new Color(light, light, light, 1f));
            }
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.Apply();
            return Sprite.Create(texture, new Rect(0f, 0f, 128f, 1f), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>Takes everything out of a rectangle, to build it again.</summary>
        internal static void Clear(RectTransform rect)
        {
            if (rect == null)
            {
                return;
            }
            for (int i = rect.childCount - 1; i >= 0; i--)
            {
                // Destroy takes effect at the end of the frame, so the children still count as
                // there until then.
                Object.Destroy(rect.GetChild(i).gameObject);
            }
        }

        /// <summary>Was Escape, or the pad's back button, pressed this frame.</summary>
        internal static bool CancelPressed()
        {
            // Keys is this plug-in's own input helper, not Unity's KeyCode.
            return Keys.ZDown(KeyCode.Escape) || Keys.ButtonDown("JoyButtonB");
        }

        // ------------------------------------------------------------------ the painter's table

        /// <summary>Right-clicking a piece in the bag at the table opens the table on it.</summary>
        internal static bool TryOpen(InventoryGrid grid, ItemDrop.ItemData item)
        {
            Player player = Player.m_localPlayer;
            // The window opens only at a table, with painting on and a paintable piece still in
            // the player's own bag. It returns true only when it opened the window.
            if (grid == null || item == null || player == null || !ArmourPaint.On || !ArmourPaint.Paintable(item)
                || !ArmourPaint.AtTable(player) || !player.GetInventory().ContainsItem(item))
            {
                return false;
            }
            Open(item);
            return true;
        }

        /// <summary>Opens the table on a piece, or on the first painted or worn piece where none is named.</summary>
        internal static void Open(ItemDrop.ItemData item)
        {
            Player player = Player.m_localPlayer;
            // Nothing opens on a headless server, or when Jotunn's GUI layer is not there to hang
            // the window on.
            if (player == null || !ArmourPaint.On || GUIManager.IsHeadless() || GUIManager.CustomGUIFront == null
                || GUIManager.Instance == null)
            {
                return;
            }
            // Closing first means only one window ever exists, and any preview left on the body is
            // taken off.
            Close();
            if (item == null)
            {
                // With no piece named, the worn slots are tried in order. If none holds a piece,
                // the window opens with nothing chosen.
                for (int slot = 0; slot < 5 && item == null; slot++)
                {
                    item = ArmourPaint.Worn(player, slot);
                }
            }
            _item = item;
            // The order matters: Take loads the colours that Build's controls start from, and Show
            // then fills them in and stages the preview.
            Take(item);
            Build();
            Show();
            ControllerUi.Focus(_panel);
        }

        internal static void Close()
        {
            Player player = Player.m_localPlayer;
            VisEquipment vis = player != null ? player.GetComponent<VisEquipment>() : null;
            // The preview is taken off the body even when no window is up.
            ArmourPaint.Unstage(vis);
            if (_panel != null)
            {
                Object.Destroy(_panel);
                _panel = null;
                // Input is unblocked only when a window existed, pairing the block that Build set.
                GUIManager.BlockInput(false);
            }
            // The rest of the controls keep stale references until the next Build replaces them.
            _rect = null;
            _item = null;
            _name = null;
            Pieces.Clear();
        }

        /// <summary>The window closes when its player is gone, dead or away from every table, or the piece left the bag.</summary>
        internal static void Tick()
        {
            if (_panel == null)
            {
                return;
            }
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || !ArmourPaint.On || !ArmourPaint.AtTable(player)
                || (_item != null && !player.GetInventory().ContainsItem(_item)))
            {
                Close();
            }
        }

        /// <summary>Starts from the piece's own paint where it has some.</summary>
        private static void Take(ItemDrop.ItemData item)
        {
            // A piece with no paint keeps the colours already chosen, since they are static.
            if (ArmourPaint.TryRead(item, out Color main, out Color accent, out int pattern))
            {
                _main = main;
                _accent = accent;
                _pattern = pattern;
            }
            // Each newly taken piece starts with the main colour being edited.
            _onAccent = false;
        }

        private static void Build()
        {
            RectTransform front = (RectTransform)GUIManager.CustomGUIFront.transform;
            _rect = NewRect("CysaRaArmourPaint", front);
            _panel = _rect.gameObject;
            _rect.anchorMin = new Vector2(0.5f, 0.5f);
            _rect.anchorMax = new Vector2(0.5f, 0.5f);
            _rect.pivot = new Vector2(0.5f, 0.5f);
            _rect.sizeDelta = new Vector2(Width, Height);
            // The window sits in the middle of the screen, moved 360 pixels to the right.
            _rect.anchoredPosition = new Vector2(360f, 0f);
            Fill(_panel, Round, Deep);

            // Children draw in the order they are added, so the glow and border lie over the
            // background, and every later label and button lies over them.
            RectTransform glowRect = NewRect("Glow", _rect);
            Stretch(glowRect, 0f, 0f, 0f, 0f);
            Image glow = glowRect.gameObject.AddComponent<Image>();
            glow.sprite = Glow;
            glow.color = Top;
            glow.raycastTarget = false;
            RectTransform borderRect = NewRect("Border", _rect);
            Stretch(borderRect, 0f, 0f, 0f, 0f);
            Fill(borderRect.gameObject, RingSprite, Edge).raycastTarget = false;

            PanelScale.Attach(_rect, new Vector2(Width, Height));
            PanelScale.KeepOnScreen(_rect);
            // Game input stays blocked until Close releases it.
            GUIManager.BlockInput(true);

            Text title = Label(_rect, Loc.T("armpaint_guide_title"), 28, Gold, TextAnchor.MiddleLeft, true);
            // Overflow keeps a long title on one line instead of wrapping it.
            title.horizontalOverflow = HorizontalWrapMode.Overflow;
            Place(title.rectTransform, Pad, 0f, 300f, 58f);
            Button close = MakeButton(_rect, Loc.T("armpaint_close"), false, Close);
            // The close button's right edge is 348 + 96 = 444, which is 16 pixels in from the
            // window's edge.
            Place(close.transform as RectTransform, 348f, 12f, 96f, 34f);
            RectTransform ruleRect = NewRect("Hairline", _rect);
            Place(ruleRect, 10f, 58f, Width - 20f, 2f);
            Image rule = ruleRect.gameObject.AddComponent<Image>();
            rule.sprite = Hairline;
            rule.raycastTarget = false;

            // The pieces worn, one button each; the one being painted is lit.
            Player player = Player.m_localPlayer;
            // Five buttons with four 6-pixel gaps share the inner width: (460 − 48 − 24) / 5 =
            // 77.6 pixels each.
            float across = (Width - Pad * 2f - 4f * 6f) / 5f;
            for (int slot = 0; slot < 5; slot++)
            {
                ItemDrop.ItemData worn = ArmourPaint.Worn(player, slot);
                string name = worn == null ? "-" : Localization.instance != null
                    ? Localization.instance.Localize(worn.m_shared.m_name) : worn.m_shared.m_name;
                // worn is declared inside the loop, so each button's press keeps its own piece.
                Button piece = MakeButton(_rect, name, worn != null && worn == _item, () => Choose(worn), true);
                // An empty slot shows "-" and cannot be pressed.
                piece.interactable = worn != null;
                Place(piece.transform as RectTransform, Pad + slot * (across + 6f), 68f, across, 30f);
                Pieces.Add(piece);
            }

            _what = Label(_rect, "", 15, TextColor, TextAnchor.UpperLeft, false);
            Place(_what.rectTransform, Pad, 106f, Width - Pad * 2f, 22f);

            // The two colours side by side; the one the strip and bars change is lit.
            float half = (Width - Pad * 2f - 12f) / 2f;
            _mainBox = Swatch(_rect, Pad, 132f, half, 32f, _main, () => Edit(false));
            _accentBox = Swatch(_rect, Pad + half + 12f, 132f, half, 32f, _accent, () => Edit(true));

            const float size = 44f;
            const float gap = 8f;
            for (int i = 0; i < Palette.Length; i++)
            {
                // The colour is copied into a variable inside the loop because the for loop's i is
                // shared. A lambda using i would see its final value, 16, for every swatch.
                Color colour = Palette[i];
                // Eight to a row, 52 pixels apart: swatch 9 sits at column 1, row 1, which is x =
                // 76, y = 226. The two rows end at 270, just above the hue label.
                Swatch(_rect, Pad + (i % 8) * (size + gap), 174f + (i / 8) * (size + gap), size, size, colour,
                    () => { Set(colour); Sliders(); });
            }

            float sliderWidth = Width - Pad * 2f;
            Place(Label(_rect, Loc.T("armpaint_hue"), 15, Muted, TextAnchor.LowerLeft, false).rectTransform, Pad, 274f, sliderWidth, 22f);
            _hue = MakeSlider(_rect, Pad, 298f, HueSprite(), out Image hueBar);
            Place(Label(_rect, Loc.T("armpaint_brightness"), 15, Muted, TextAnchor.LowerLeft, false).rectTransform, Pad, 324f, sliderWidth, 22f);
            _bright = MakeSlider(_rect, Pad, 348f, ShadeSprite(), out _brightBar);
            // Both bars report through Slid, which ignores changes made while _quiet is set.
            _hue.onValueChanged.AddListener((float _) => Slid(true));
            _bright.onValueChanged.AddListener((float _) => Slid(false));

            // How the two colours are shared out.
            float third = (Width - Pad * 2f - 2f * 8f) / 3f;
            for (int pattern = 0; pattern < ArmourPaint.Patterns; pattern++)
            {
                // This is copied for the same reason as the swatch colours: the loop's own
                // variable is shared across passes.
                int chosen = pattern;
                Patterns[pattern] = MakeButton(_rect, ArmourPaint.PatternName(pattern), pattern == _pattern,
                    () => Pattern(chosen), true);
                Place(Patterns[pattern].transform as RectTransform, Pad + pattern * (third + 8f), 380f, third, 30f);
            }

            // Colours kept under a name: one bar each, and a name to keep the current ones under.
            Place(Label(_rect, Loc.T("buildpaint_schemes"), 15, Muted, TextAnchor.LowerLeft, false).rectTransform, Pad, 418f, sliderWidth, 22f);
            List<ArmourPaint.Scheme> schemes = ArmourPaint.Schemes(player);
            if (schemes.Count == 0)
            {
                Place(Label(_rect, Loc.T("buildpaint_schemes_none"), 13, Muted, TextAnchor.UpperLeft, false).rectTransform, Pad, 444f, sliderWidth, 32f);
            }
            for (int i = 0; i < schemes.Count; i++)
            {
                ArmourPaint.Scheme scheme = schemes[i];
                // Each kept scheme shows as a 64-pixel bar in its main colour, 70 pixels apart,
                // and pressing it loads all three values.
                Image bar = Swatch(_rect, Pad + i * (64f + 6f), 444f, 64f, 32f, scheme.Main, () => Use(scheme));
                Text barName = Label(bar.transform, scheme.Name, 11, Color.white, TextAnchor.MiddleCenter, false);
                // The black outline keeps the name readable on light and dark bars alike.
                barName.gameObject.AddComponent<Outline>().effectColor = Color.black;
                Stretch(barName.rectTransform, 2f, 0f, 2f, 0f);
            }
            RectTransform field = NewRect("Name", _rect);
            Place(field, Pad, 486f, 300f, 32f);
            Fill(field.gameObject, Round, Card);
            _name = field.gameObject.AddComponent<InputField>();
            _name.characterLimit = 20;
            Text typed = Label(field, "", 14, TextColor, TextAnchor.MiddleLeft, false);
            Stretch(typed.rectTransform, 10f, 0f, 10f, 0f);
            // Without a textComponent the field would not show what is typed.
            _name.textComponent = typed;
            Button keep = MakeButton(_rect, Loc.T("armpaint_keep"), false, Keep, true);
            // The keep button fills what remains of the row: 412 − 312 = 100 pixels.
            Place(keep.transform as RectTransform, Pad + 312f, 486f, Width - Pad * 2f - 312f, 32f);

            _cost = Label(_rect, "", 14, TextColor, TextAnchor.MiddleLeft, false);
            Place(_cost.rectTransform, Pad, 530f, Width - Pad * 2f, 34f);
            Button apply = MakeButton(_rect, Loc.T("armpaint_apply"), true, Apply);
            Place(apply.transform as RectTransform, Pad, 578f, 200f, 40f);
            Button remove = MakeButton(_rect, Loc.T("armpaint_remove"), false, Remove);
            Place(remove.transform as RectTransform, Pad + 212f, 578f, 200f, 40f);
        }

        /// <summary>Draws the window for what is chosen: the piece, both colours, the pattern, the bars and the cost.</summary>
        private static void Show()
        {
            if (_what != null)
            {
                // With nothing chosen this shows the "nothing" text, and otherwise the piece's
                // localized name.
                _what.text = _item == null ? Loc.T("buildpaint_nothing")
                    : Localization.instance != null ? Localization.instance.Localize(_item.m_shared.m_name) : _item.m_shared.m_name;
            }
            if (_mainBox != null)
            {
                _mainBox.color = _main;
            }
            if (_accentBox != null)
            {
                _accentBox.color = _accent;
            }
            // Only the current pattern's button is lit.
            for (int i = 0; i < Patterns.Length; i++)
            {
                SetActive(Patterns[i], i == _pattern);
            }
            Sliders();
            ShowCost();
            Preview();
        }

        private static void ShowCost()
        {
            if (_cost == null)
            {
                return;
            }
            // With no cost item, painting is shown as free.
            ItemDrop.ItemData cost = ArmourPaint.CostItem();
            if (cost == null)
            {
                _cost.text = Loc.T("armpaint_free");
                return;
            }
            Player player = Player.m_localPlayer;
            // This counts every item in the bag sharing the cost item's name.
            int have = player != null ? player.GetInventory().CountItems(cost.m_shared.m_name) : 0;
            string name = Localization.instance != null ? Localization.instance.Localize(cost.m_shared.m_name) : cost.m_shared.m_name;
            _cost.text = Loc.T("buildpaint_cost", name, have);
        }

        /// <summary>The body shows the paint on the piece while it is worn and the window is up.</summary>
        private static void Preview()
        {
            Player player = Player.m_localPlayer;
            VisEquipment vis = player != null ? player.GetComponent<VisEquipment>() : null;
            if (vis == null)
            {
                return;
            }
            // A piece that is not worn cannot be shown on the body, so any earlier preview is
            // taken off.
            if (_item == null || !ArmourPaint.IsWorn(player, _item))
            {
                ArmourPaint.Unstage(vis);
                return;
            }
            // Every worn slot starts from its own saved paint, so only the chosen piece shows
            // unsaved colours.
            long[] staged = new long[5];
            for (int slot = 0; slot < staged.Length; slot++)
            {
                staged[slot] = ArmourPaint.PackOf(ArmourPaint.Worn(player, slot));
            }
            staged[ArmourPaint.SlotOf(_item)] = ArmourPaint.Pack(_main, _accent, _pattern);
            // The preview is kept per VisEquipment and replaced on each call.
            ArmourPaint.Staged[vis] = staged;
        }

        private static void Choose(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return;
            }
            // Choosing a piece loads its own paint where it has some and relights the piece
            // buttons by comparing each worn slot with it.
            _item = item;
            Take(item);
            Player player = Player.m_localPlayer;
            for (int slot = 0; slot < Pieces.Count; slot++)
            {
                ItemDrop.ItemData worn = ArmourPaint.Worn(player, slot);
                SetActive(Pieces[slot], worn != null && worn == _item);
            }
            Show();
        }

        private static void Edit(bool accent)
        {
            // Only the target changes; the bars move to show the colour now being edited.
            _onAccent = accent;
            Sliders();
        }

        private static void Pattern(int pattern)
        {
            _pattern = pattern;
            Show();
        }

        private static void Use(ArmourPaint.Scheme scheme)
        {
            _main = scheme.Main;
            _accent = scheme.Accent;
            _pattern = scheme.Pattern;
            Show();
        }

        /// <summary>Sets the colour being edited, the main one or the accent.</summary>
        private static void Set(Color colour)
        {
            // Alpha is forced to 1, so the bars and palette always give an opaque coat.
            colour.a = 1f;
            if (_onAccent)
            {
                _accent = colour;
            }
            else
            {
                _main = colour;
            }
            if (_mainBox != null)
            {
                _mainBox.color = _main;
            }
            if (_accentBox != null)
            {
                _accentBox.color = _accent;
            }
            // Shade retints the brightness bar, and Preview restages the body with the new colour.
            Shade();
            Preview();
        }

        private static Color Editing => _onAccent ? _accent : _main;

        private static void Sliders()
        {
            // Only hue and brightness go to the bars; saturation stays in the colour itself.
            Color.RGBToHSV(Editing, out float h, out float s, out float v);
            _quiet = true;
            if (_hue != null)
            {
                _hue.SetValueWithoutNotify(h);
            }
            if (_bright != null)
            {
                _bright.SetValueWithoutNotify(v);
            }
            _quiet = false;
            Shade();
        }

        private static void Shade()
        {
            if (_brightBar == null)
            {
                return;
            }
            Color.RGBToHSV(Editing, out float h, out float s, out float v);
            // The brightness bar is tinted the hue at full brightness, with saturation kept at
            // 0.05 or more so the tint is not plain white.
            _brightBar.color = Color.HSVToRGB(h, Mathf.Max(s, 0.05f), 1f);
        }

        private static void Slid(bool hueMoved)
        {
            if (_quiet || _hue == null || _bright == null)
            {
                return;
            }
            Color.RGBToHSV(Editing, out float h, out float s, out float v);
            // For a grey, moving the hue alone would change nothing, so saturation jumps to 0.65:
            // white dragged to hue 0.5 becomes a clear teal at the bar's brightness.
            if (hueMoved && s < 0.05f)
            {
                s = 0.65f;
            }
            // The new colour is built from both bars and the current saturation.
            Set(Color.HSVToRGB(_hue.value, s, _bright.value));
        }

        /// <summary>Keeps the current paint under the typed name, replacing one of that name; the oldest goes when the list is full.</summary>
        private static void Keep()
        {
            Player player = Player.m_localPlayer;
            string name = ArmourPaint.CleanName(_name != null ? _name.text : "");
            // A name that is empty after cleaning keeps nothing.
            if (player == null || name.Length == 0)
            {
                return;
            }
            List<ArmourPaint.Scheme> schemes = ArmourPaint.Schemes(player);
            // A scheme with the same name is removed and the new one added at the end.
            schemes.RemoveAll(scheme => scheme.Name == name);
            if (schemes.Count >= ArmourPaint.SchemeLimit)
            {
                // The oldest scheme is first in the list: with a full list and a new name, index 0
                // is dropped.
                schemes.RemoveAt(0);
            }
            schemes.Add(new ArmourPaint.Scheme { Name = name, Main = _main, Accent = _accent, Pattern = _pattern });
            ArmourPaint.SaveSchemes(player, schemes);
            // The piece is held here because Close clears _item. Reopening rebuilds the window so
            // the new bar appears.
            ItemDrop.ItemData item = _item;
            Close();
            Open(item);
        }

        /// <summary>Paints the piece for one coat, where it does not already wear this paint.</summary>
        private static void Apply()
        {
            Player player = Player.m_localPlayer;
            if (player == null || !ArmourPaint.On || _item == null)
            {
                // With no player or no piece chosen, the window simply closes.
                Close();
                return;
            }
            // Paint the piece already wears is not charged again.
            if (ArmourPaint.Matches(_item, _main, _accent, _pattern))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("buildpaint_same"));
                return;
            }
            // When payment fails, the message names one of the cost item.
            if (!ArmourPaint.Pay(player))
            {
                ItemDrop.ItemData cost = ArmourPaint.CostItem();
                string name = cost == null ? "" : Localization.instance != null
                    ? Localization.instance.Localize(cost.m_shared.m_name) : cost.m_shared.m_name;
                player.Message(MessageHud.MessageType.Center, Loc.T("armpaint_cannot_pay_many", 1, name));
                return;
            }
            // The paint is written to the piece, then published, and the window stays open with
            // the held count refreshed.
            ArmourPaint.Write(_item, _main, _accent, _pattern);
            ArmourPaint.Publish(player);
            player.Message(MessageHud.MessageType.Center, Loc.Plural("buildpaint_done", 1));
            ShowCost();
        }

        /// <summary>Takes the paint off the piece, for nothing.</summary>
        private static void Remove()
        {
            Player player = Player.m_localPlayer;
            if (player == null || _item == null)
            {
                Close();
                return;
            }
            // Erase returns false when there is no paint to take off.
            if (!ArmourPaint.Erase(_item))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("buildpaint_nothing"));
                return;
            }
            ArmourPaint.Publish(player);
            player.Message(MessageHud.MessageType.Center, Loc.Plural("buildpaint_cleared", 1));
            Close();
        }
    }
}
