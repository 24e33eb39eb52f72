// A small working replacement of the modding library Jotunn: the canvases plug-ins put their windows on, and helpers that build windows, texts, buttons, fields and scroll views from the engine's UI components.
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        private static GUIManager _instance;

        public static GUIManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new GUIManager();
                    GameHooks.Apply();
                }
                return _instance;
            }
        }

        // The canvas root of the windows plug-ins make, drawn over the game's own GUI.
        private static GameObject PixelFix { get; set; }

        // Windows in front of the game's GUI.
        public static GameObject CustomGUIFront { get; private set; }

        // Windows behind the game's GUI.
        public static GameObject CustomGUIBack { get; private set; }

        private static int _inputBlocks;

        internal static bool InputBlocked => _inputBlocks > 0;

        public Color ValheimOrange { get; } = new Color(1f, 0.631f, 0.235f, 1f);

        public Color ValheimBeige { get; } = new Color(0.858f, 0.788f, 0.643f, 1f);

        public ColorBlock ValheimScrollbarHandleColorBlock
        {
            get
            {
                ColorBlock block = default(ColorBlock);
                block.normalColor = new Color(0.926f, 0.645f, 0.34f, 1f);
                block.highlightedColor = new Color(1f, 0.786f, 0.088f, 1f);
                block.pressedColor = new Color(0.838f, 0.647f, 0.031f, 1f);
                block.selectedColor = new Color(1f, 0.786f, 0.088f, 1f);
                block.disabledColor = new Color(0.784f, 0.784f, 0.784f, 0.502f);
                block.colorMultiplier = 1f;
                block.fadeDuration = 0.1f;
                return block;
            }
        }

        private Font _averiaSerif;
        private Font _averiaSerifBold;
        private Font _norseBold;

        public Font AveriaSerif => _averiaSerif ?? (_averiaSerif = FindFont("AveriaSerifLibre-Regular"));

        public Font AveriaSerifBold => _averiaSerifBold ?? (_averiaSerifBold = FindFont("AveriaSerifLibre-Bold"));

        public Font NorseBold => _norseBold ?? (_norseBold = FindFont("Norsebold"));

        // A process in batch mode or without a graphics device (a dedicated server) has no GUI to build.
        public static bool IsHeadless()
        {
            return Application.isBatchMode || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
        }

        // While any caller blocks, the player's input goes to the windows, not the character.
        public static void BlockInput(bool block)
        {
            if (block) _inputBlocks++;
            else if (_inputBlocks > 0) _inputBlocks--;
        }

        // Makes the canvases once the game shows its GUI (main menu or world), and tells the plug-ins.
        internal void GuiAvailable()
        {
            if (IsHeadless()) return;
            if (PixelFix == null)
            {
                PixelFix = new GameObject("GUI", typeof(RectTransform));
                Object.DontDestroyOnLoad(PixelFix);
                Canvas canvas = PixelFix.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = 1;
                PixelFix.AddComponent<GraphicRaycaster>();
                CustomGUIBack = Layer("CustomGUIBack", PixelFix.transform);
                CustomGUIFront = Layer("CustomGUIFront", PixelFix.transform);
            }
        }

        private static GameObject Layer(string name, Transform parent)
        {
            GameObject layer = new GameObject(name, typeof(RectTransform));
            layer.transform.SetParent(parent, false);
            Stretch((RectTransform)layer.transform);
            return layer;
        }

        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 0f, float height = 0f, bool draggable = true)
        {
            GameObject panel = new GameObject("Woodpanel", typeof(RectTransform));
            panel.transform.SetParent(parent, false);
            Place((RectTransform)panel.transform, anchorMin, anchorMax, position, width, height);
            // The panel is a flat tinted Image with no sprite, so it draws as a plain rectangle
            // even though it is set to Sliced. Jotunn instead uses the game's wood panel sprite
            // here.
            Image image = panel.AddComponent<Image>();
            image.color = new Color(0.36f, 0.25f, 0.16f, 0.96f);
            image.type = Image.Type.Sliced;
            if (draggable) panel.AddComponent<DragWindow>();
            return panel;
        }

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter = false)
        {
            GameObject made = new GameObject("Text", typeof(RectTransform));
            made.transform.SetParent(parent, false);
            Place((RectTransform)made.transform, anchorMin, anchorMax, position, width, height);
            Text label = made.AddComponent<Text>();
            label.text = text;
            label.font = font;
            label.fontSize = fontSize;
            label.color = color;
            label.supportRichText = true;
            label.alignment = TextAnchor.UpperLeft;
            if (outline)
            {
                Outline line = made.AddComponent<Outline>();
                line.effectColor = outlineColor;
            }
            if (addContentSizeFitter)
            {
                ContentSizeFitter fitter = made.AddComponent<ContentSizeFitter>();
                fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
                fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            }
            return made;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 0f, float height = 0f)
        {
            GameObject made = new GameObject("Button", typeof(RectTransform));
            made.transform.SetParent(parent, false);
            Place((RectTransform)made.transform, anchorMin, anchorMax, position, width, height);
            // The button background is a flat colored Image with no sprite, unlike Jotunn, which
            // uses the game's button sprite.
            Image image = made.AddComponent<Image>();
            image.color = new Color(0.45f, 0.33f, 0.22f, 1f);
            image.type = Image.Type.Sliced;
            Button button = made.AddComponent<Button>();
            button.targetGraphic = image;
            button.colors = ValheimScrollbarHandleColorBlock;
            GameObject label = CreateText(text, made.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerifBold, 16, ValheimOrange, true, Color.black, 0f, 0f, false);
            label.GetComponent<Text>().alignment = TextAnchor.MiddleCenter;
            return made;
        }

        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, InputField.ContentType contentType = InputField.ContentType.Standard, string placeholderText = "", int fontSize = 16, float width = 0f, float height = 0f)
        {
            GameObject made = new GameObject("InputField", typeof(RectTransform));
            made.transform.SetParent(parent, false);
            Place((RectTransform)made.transform, anchorMin, anchorMax, position, width, height);
            Image image = made.AddComponent<Image>();
            image.color = new Color(0f, 0f, 0f, 0.6f);
            GameObject placeholder = CreateText(placeholderText, made.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerifBold, fontSize, Color.grey, false, Color.black, 0f, 0f, false);
            placeholder.name = "Placeholder";
            Text placeholderLabel = placeholder.GetComponent<Text>();
            placeholderLabel.alignment = TextAnchor.MiddleLeft;
            GameObject textObject = CreateText(string.Empty, made.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerifBold, fontSize, Color.white, false, Color.black, 0f, 0f, false);
            Text textLabel = textObject.GetComponent<Text>();
            textLabel.alignment = TextAnchor.MiddleLeft;
            textLabel.supportRichText = false;
            InputField field = made.AddComponent<InputField>();
            field.targetGraphic = image;
            field.textComponent = textLabel;
            field.placeholder = placeholderLabel;
            field.contentType = contentType;
            return made;
        }

        public GameObject CreateScrollView(Transform parent, bool showHorizontalScrollbar, bool showVerticalScrollbar, float handleSize, float handleDistanceToBorder, ColorBlock handleColors, Color slidingAreaBackgroundColor, float width, float height)
        {
            GameObject canvas = new GameObject("Canvas", typeof(RectTransform));
            canvas.transform.SetParent(parent, false);
            RectTransform canvasRect = (RectTransform)canvas.transform;
            canvasRect.anchorMin = new Vector2(0.5f, 0.5f);
            canvasRect.anchorMax = new Vector2(0.5f, 0.5f);
            canvasRect.pivot = new Vector2(0.5f, 0.5f);
            canvasRect.sizeDelta = new Vector2(width, height);

            GameObject view = new GameObject("Scroll View", typeof(RectTransform));
            view.transform.SetParent(canvas.transform, false);
            Stretch((RectTransform)view.transform);
            Image background = view.AddComponent<Image>();
            background.color = slidingAreaBackgroundColor;
            // In this stub, the two flags only turn scrolling on or off in each direction. No
            // Scrollbar objects are made, so handleColors is never used, while handleSize and
            // handleDistanceToBorder only shrink the viewport. Jotunn builds horizontal and
            // vertical scrollbars with handles in these colors.
            ScrollRect scroll = view.AddComponent<ScrollRect>();
            scroll.horizontal = showHorizontalScrollbar;
            scroll.vertical = showVerticalScrollbar;

            GameObject viewport = new GameObject("Viewport", typeof(RectTransform));
            viewport.transform.SetParent(view.transform, false);
            RectTransform viewportRect = (RectTransform)viewport.transform;
            Stretch(viewportRect);
            viewportRect.sizeDelta = new Vector2(showVerticalScrollbar ? -(handleSize + handleDistanceToBorder * 2f) : 0f, showHorizontalScrollbar ? -(handleSize + handleDistanceToBorder * 2f) : 0f);
            Image mask = viewport.AddComponent<Image>();
            mask.color = Color.white;
            viewport.AddComponent<Mask>().showMaskGraphic = false;

            GameObject content = new GameObject("Content", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            content.transform.SetParent(viewport.transform, false);
            RectTransform contentRect = (RectTransform)content.transform;
            contentRect.anchorMin = new Vector2(0f, 1f);
            contentRect.anchorMax = new Vector2(1f, 1f);
            contentRect.pivot = new Vector2(0.5f, 1f);
            contentRect.sizeDelta = new Vector2(0f, height);

            scroll.viewport = viewportRect;
            scroll.content = contentRect;
            return canvas;
        }

        private static void Place(RectTransform rect, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
        }

        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = Vector2.zero;
        }

        // The game's font of that name when it has loaded one, else a font object of that name.
        private static Font FindFont(string name)
        {
            foreach (Font font in Resources.FindObjectsOfTypeAll<Font>())
            {
                if (font != null && font.name == name) return font;
            }
            Font made = new Font(name);
            return made;
        }

        // Moves a window with the pointer while it is dragged.
        private sealed class DragWindow : MonoBehaviour, IDragHandler
        {
            public void OnDrag(PointerEventData eventData)
            {
                RectTransform rect = transform as RectTransform;
                if (rect != null && eventData != null) rect.anchoredPosition += eventData.delta;
            }
        }
    }
}
