/*
 * Restyles the game's inventory screen through a Harmony postfix on InventoryGui.Update. Tick
 * hands each frame to Step, which decides whether the style applies and whether the screen is
 * visible. Paint runs at most every half second, or at once after a language change, and restyles
 * the grids, the container, the buttons and the equipment panel; on its first run it also builds a
 * header strip and a key-hint bar. Live runs on every visible frame to recolour slot edges, fit
 * key chips, refresh the header numbers and show or hide the bar. Every built object is cached in
 * static fields that Drop clears so the next Paint rebuilds them, and the first exception turns
 * the whole feature off for the session.
 */
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class HallInventory
    {
        /// <summary>
        /// Height of the header strip in UI units; PlaceHeader also extends the panel background by
        /// this much, and HeaderLift reports it.
        /// </summary>
        private const float HeaderHeight = 48f;
        /// <summary>
        /// Height given to the key-hint bar when BuildKeyBar pins it.
        /// </summary>
        private const float KeyBarHeight = 28f;

        /// <summary>
        /// Reads the private m_elements slot list of an InventoryGrid; PaintGrid and UpdateEdges
        /// check it for null and then do nothing.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> GridElements =
            SafeAccess.FieldRef<InventoryGrid, List<InventoryElement>>("m_elements");

        /// <summary>
        /// One overlay image per slot, made by PaintSlot and recoloured by Edge; an entry whose
        /// image has become null is rebuilt on the next PaintSlot.
        /// </summary>
        private static readonly Dictionary<InventoryElement, Image> Edges = new Dictionary<InventoryElement, Image>();
        /// <summary>
        /// Background chip made for each equipment key text; Live re-fits its size and position
        /// every frame.
        /// </summary>
        private static readonly Dictionary<TMP_Text, Image> KeyChips = new Dictionary<TMP_Text, Image>();
        /// <summary>
        /// KeyWords and KeyNames are parallel lists with one entry per Hints row, filled in the
        /// same order by BuildKeyBar, and FillKeyBar indexes both with the same i.
        /// </summary>
        private static readonly List<TMP_Text> KeyWords = new List<TMP_Text>();
        private static readonly List<TMP_Text> KeyNames = new List<TMP_Text>();

        // The keys the inventory answers to, in the order the line reads them.
        private static readonly string[][] Hints =
        {
            new[] { "hall_key_move", "hall_chip_lmb" },
            new[] { "hall_key_use", "hall_chip_rmb" },
            new[] { "hall_key_split", "hall_chip_split" },
            new[] { "hall_key_quick", "hall_chip_quick" },
            new[] { "hall_key_craft", "hall_chip_shift" },
            new[] { "hall_key_close", "hall_chip_esc" }
        };

        /// <summary>
        /// The InventoryGui whose hierarchy the cached objects belong to; Step calls Drop when a
        /// different instance shows up.
        /// </summary>
        private static InventoryGui _owner;
        private static RectTransform _header;
        private static Image _back;
        private static TMP_Text _title;
        private static TMP_Text _slots;
        private static TMP_Text _armourLabel;
        private static TMP_Text _armourValue;
        private static TMP_Text _weightLabel;
        private static TMP_Text _weightValue;
        private static RectTransform _weightFill;
        private static Image _weightFillImage;
        private static RectTransform _keyBar;
        /// <summary>
        /// Set once Step has run with the style on, so that Step calls Drop only once after the
        /// style is turned off.
        /// </summary>
        private static bool _wasOn;
        /// <summary>
        /// Unscaled time when Paint may next run; zero makes it run on the next visible frame.
        /// </summary>
        private static float _nextPaint;
        /// <summary>
        /// Language seen at the last check; a change resets _nextPaint so localized texts are
        /// repainted at once.
        /// </summary>
        private static string _language;
        /// <summary>
        /// Set by the first exception in Step; Tick then returns early, and nothing here clears it.
        /// </summary>
        private static bool _failed;
        /// <summary>
        /// Result of the last RoomAbove check in PlaceHeader, read by HeaderLift.
        /// </summary>
        private static bool _above = true;

        /// <summary>
        /// True only when the bar has been built and is itself active; QuietHints relies on it.
        /// </summary>
        internal static bool KeyBarShowing
        {
            get { return _keyBar != null && _keyBar.gameObject.activeSelf; }
        }

        /// <summary>
        /// The bar's rect while it is showing, otherwise null.
        /// </summary>
        internal static RectTransform KeyBarRect
        {
            get { return KeyBarShowing ? _keyBar : null; }
        }

        /// <summary>
        /// Extra height the header adds above the player panel: HeaderHeight while it exists, sits
        /// above and is active in the hierarchy, otherwise 0, including when it sits below.
        /// </summary>
        internal static float HeaderLift
        {
            get
            {
                if (_header == null || !_above || !_header.gameObject.activeInHierarchy)
                {
                    return 0f;
                }
                return HeaderHeight;
            }
        }

        /// <summary>
        /// Any exception from Step is caught here, logged, marks the feature failed and forgets all
        /// state, so no half-built object is touched again.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGui), "Update")]
        private static void Tick(InventoryGui __instance)
        {
            if (_failed || __instance == null)
            {
                return;
            }
            try
            {
                Step(__instance);
            }
            catch (System.Exception ex)
            {
                _failed = true;
                Plugin.Log.LogError("The Hall interface style tripped up on the inventory, so the inventory keeps the game's look until you next start the game. "
                    + ex);
                Drop();
            }
        }

        /// <summary>
        /// Postfix on KeyHints.UpdateHints: while the Hall bar shows, the game's own inventory hint
        /// objects are deactivated after each update, so they undo any activation that method
        /// makes.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(KeyHints), "UpdateHints")]
        private static void QuietHints(KeyHints __instance)
        {
            if (__instance == null || !KeyBarShowing)
            {
                return;
            }
            if (__instance.m_inventoryHints != null && __instance.m_inventoryHints.activeSelf)
            {
                __instance.m_inventoryHints.SetActive(false);
            }
            if (__instance.m_inventoryWithContainerHints != null && __instance.m_inventoryWithContainerHints.activeSelf)
            {
                __instance.m_inventoryWithContainerHints.SetActive(false);
            }
        }

        /// <summary>
        /// The order matters: Live uses the header and chips that Paint builds, and because
        /// _nextPaint is zero on the first visible frame, Paint always runs before the first Live.
        /// </summary>
        private static void Step(InventoryGui gui)
        {
            if (!HallStyle.On || Player.m_localPlayer == null)
            {
                if (_wasOn)
                {
                    Drop();
                }
                return;
            }
            // Cached objects live in the old instance's hierarchy, so they are dropped before the
            // new instance is adopted.
            if (_owner != gui)
            {
                Drop();
                _owner = gui;
            }
            _wasOn = true;
            // A hidden inventory only hides the key bar; the cached objects are kept for the next
            // time it opens.
            if (!InventoryGui.IsVisible())
            {
                ShowKeyBar(false);
                return;
            }
            // With no Localization instance the language reads as an empty string.
            string language = Localization.instance != null ? Localization.instance.GetSelectedLanguage() : "";
            if (language != _language)
            {
                _language = language;
                _nextPaint = 0f;
            }
            // Throttle: a paint at time 10.0 sets the next to 10.5, so frames in between skip
            // Paint but still run Live.
            if (Time.unscaledTime >= _nextPaint)
            {
                _nextPaint = Time.unscaledTime + 0.5f;
                Paint(gui);
            }
            Live(gui, Player.m_localPlayer);
        }

        /// <summary>
        /// Clears every cache and flag except _failed and _language; with _back and _keyBar null,
        /// the next Paint builds the header and bar again.
        /// </summary>
        private static void Drop()
        {
            HallStyle.ForgetAll();
            Edges.Clear();
            KeyChips.Clear();
            KeyWords.Clear();
            KeyNames.Clear();
            _header = null;
            _back = null;
            _title = null;
            _slots = null;
            _armourLabel = null;
            _armourValue = null;
            _weightLabel = null;
            _weightValue = null;
            _weightFill = null;
            _weightFillImage = null;
            _keyBar = null;
            _owner = null;
            _wasOn = false;
            _nextPaint = 0f;
        }

        private static void Paint(InventoryGui gui)
        {
            RectTransform player = gui.m_player;
            if (player != null)
            {
                // The player panel's own background image is switched off; _back, built by
                // BuildHeader, takes its place.
                HallStyle.Switch(Background(player), false);
                if (_back == null)
                {
                    BuildHeader(gui, player);
                }
                PlaceHeader(player);
                // The game's armour and weight texts are faded because the header chips show the
                // same values.
                HideVanillaInfo(gui.m_armor, player);
                HideVanillaInfo(gui.m_weight, player);
            }
            PaintGrid(gui.m_playerGrid);
            RectTransform container = gui.m_container;
            // The container panel and its grid are restyled only while the panel is active in the
            // hierarchy.
            if (container != null && container.gameObject.activeInHierarchy)
            {
                Image background = Background(container);
                if (background != null)
                {
                    HallStyle.Paint(background, HallStyle.FrameSprite, Color.white, Image.Type.Sliced);
                    HallStyle.Shade(background);
                }
                HallStyle.Ink(gui.m_containerName, HallStyle.Gold, true, -1f);
                PaintButton(gui.m_takeAllButton);
                PaintButton(gui.m_stackAllButton);
                PaintButton(gui.m_dropButton);
                PaintGrid(gui.ContainerGrid);
            }
            PaintEquipment();
            // BuildKeyBar leaves _keyBar null when it finds no canvas, so it is tried again on the
            // next Paint.
            if (_keyBar == null)
            {
                BuildKeyBar(gui);
            }
            FillKeyBar();
        }

        /// <summary>
        /// Looks for a child named Bkg, bkg, Background or background that carries an Image without
        /// the HallStyle.Made marker, and otherwise falls back to the panel's own Image. Returns
        /// null when neither is found.
        /// </summary>
        internal static Image Background(RectTransform panel)
        {
            if (panel == null)
            {
                return null;
            }
            foreach (string name in new[] { "Bkg", "bkg", "Background", "background" })
            {
                Transform found = panel.Find(name);
                Image image = found != null ? found.GetComponent<Image>() : null;
                if (image != null && image.GetComponent<HallStyle.Made>() == null)
                {
                    return image;
                }
            }
            Image own = panel.GetComponent<Image>();
            // An own Image with no sprite is not treated as a background.
            if (own == null || own.sprite == null)
            {
                return null;
            }
            return own;
        }

        private static void PaintButton(Button button)
        {
            if (button == null)
            {
                return;
            }
            HallStyle.Paint(button.image, HallStyle.ChipSprite, Color.white, Image.Type.Sliced);
            HallStyle.Ink(button.GetComponentInChildren<TMP_Text>(true), HallStyle.Bone, false, -1f);
        }

        /// <summary>
        /// Fades the text's parent when it is a small box: both sides under 200 units, not the
        /// player panel, and holding no inventory grid. Otherwise only the text is faded. Example:
        /// a 120×40 parent is faded whole, but if the parent is the player panel only the text
        /// goes.
        /// </summary>
        private static void HideVanillaInfo(TMP_Text text, RectTransform player)
        {
            if (text == null)
            {
                return;
            }
            Transform parent = text.transform.parent;
            RectTransform box = parent as RectTransform;
            if (box != null && parent != player && parent.GetComponentInChildren<InventoryGrid>(true) == null
                && box.rect.width < 200f && box.rect.height < 200f)
            {
                HallStyle.Fade(parent.gameObject, true);
                return;
            }
            HallStyle.Fade(text.gameObject, true);
        }

        /// <summary>
        /// Paints every slot of the grid and dims each slot's "binding" text child.
        /// </summary>
        private static void PaintGrid(InventoryGrid grid)
        {
            if (grid == null || GridElements == null)
            {
                return;
            }
            List<InventoryElement> elements = GridElements.Invoke(grid);
            if (elements == null)
            {
                return;
            }
            foreach (InventoryElement element in elements)
            {
                PaintSlot(element);
                // Null-checked here as well, because PaintSlot tolerates null but
                // element.transform would throw.
                Transform binding = element != null ? element.transform.Find("binding") : null;
                if (binding != null)
                {
                    HallStyle.Ink(binding.GetComponent<TMP_Text>(), HallStyle.InkDim, false, -1f);
                }
            }
        }

        /// <summary>
        /// Uses the element's own Image, or its button's target graphic when it has none, as the
        /// slot image. The edge overlay is made once per element, stretched over it, and starts in
        /// the EdgeNone colour.
        /// </summary>
        internal static void PaintSlot(InventoryElement element)
        {
            if (element == null)
            {
                return;
            }
            Image slot = element.GetComponent<Image>();
            if (slot == null && element.m_button != null)
            {
                slot = element.m_button.targetGraphic as Image;
            }
            if (slot != null)
            {
                HallStyle.Paint(slot, HallStyle.SlotSprite, Color.white, Image.Type.Sliced);
            }
            Image edge;
            if (!Edges.TryGetValue(element, out edge) || edge == null)
            {
                edge = HallStyle.Picture("HallEdge", element.transform, HallStyle.EdgeSprite, HallStyle.EdgeNone,
                    Image.Type.Sliced);
                HallStyle.Stretch(edge, 0f, 0f, 0f, 0f);
                // Sibling index 0 draws the overlay before the element's other children.
                edge.transform.SetSiblingIndex(0);
                Edges[element] = edge;
            }
        }

        /// <summary>
        /// Does nothing until EquipmentPanel has a layout rect. It paints the panel frame, title,
        /// rules, labels and slots, and gives each key text a chip the first time it is seen.
        /// </summary>
        private static void PaintEquipment()
        {
            RectTransform panel = EquipmentPanel.LayoutRect;
            if (panel == null)
            {
                return;
            }
            HallStyle.Paint(panel.GetComponent<Image>(), HallStyle.FrameSprite, Color.white, Image.Type.Sliced);
            HallStyle.Shade(panel.GetComponent<Image>());
            HallStyle.Ink(EquipmentPanel.TitleText, HallStyle.Gold, true, -1f);
            Image titleRule = EquipmentPanel.TitleRule;
            if (titleRule != null)
            {
                HallStyle.Paint(titleRule, null, HallStyle.GoldDim, Image.Type.Sliced);
            }
            foreach (TMP_Text head in EquipmentPanel.HeadTexts)
            {
                HallStyle.Ink(head, HallStyle.Gold, true, -1f);
            }
            foreach (Image rule in EquipmentPanel.RuleLines)
            {
                if (rule != null)
                {
                    // Section rules use the gold colour at 0.22 alpha.
                    HallStyle.Paint(rule, null, new Color(HallStyle.Gold.r, HallStyle.Gold.g, HallStyle.Gold.b, 0.22f),
                        Image.Type.Sliced);
                }
            }
            foreach (TMP_Text label in EquipmentPanel.SlotLabels)
            {
                HallStyle.Ink(label, HallStyle.InkDim, false, -1f);
            }
            foreach (InventoryElement element in EquipmentPanel.SlotElements)
            {
                if (element == null)
                {
                    continue;
                }
                PaintSlot(element);
                if (element.m_dropFocus != null)
                {
                    // Each equipment slot's drop-focus image is switched off.
                    HallStyle.Switch(element.m_dropFocus, false);
                }
            }
            foreach (TMP_Text key in EquipmentPanel.KeyTexts)
            {
                if (key == null)
                {
                    continue;
                }
                HallStyle.Ink(key, HallStyle.Bone, false, -1f);
                Image chip;
                if (!KeyChips.TryGetValue(key, out chip) || chip == null)
                {
                    chip = HallStyle.Picture("HallKeyChip", key.transform.parent, HallStyle.KeySprite, Color.white,
                        Image.Type.Sliced);
                    // Inserting the chip at the key's index moves the key one place later, so the
                    // chip draws underneath the key text.
                    chip.transform.SetSiblingIndex(key.transform.GetSiblingIndex());
                    KeyChips[key] = chip;
                }
            }
        }

        /// <summary>
        /// Runs on every visible frame after any Paint. It updates hover and worn edges, re-fits
        /// key chips to their texts, refreshes the header, and shows the bar only while no gamepad
        /// is active.
        /// </summary>
        private static void Live(InventoryGui gui, Player player)
        {
            UpdateEdges(gui.m_playerGrid);
            if (gui.m_container != null && gui.m_container.gameObject.activeInHierarchy)
            {
                UpdateEdges(gui.ContainerGrid);
            }
            foreach (InventoryElement element in EquipmentPanel.SlotElements)
            {
                Edge(element);
            }
            foreach (KeyValuePair<TMP_Text, Image> pair in KeyChips)
            {
                TMP_Text key = pair.Key;
                Image chip = pair.Value;
                if (key == null || chip == null)
                {
                    continue;
                }
                // A chip shows only when its key text is enabled, active in the hierarchy and not
                // empty.
                bool shown = key.enabled && key.gameObject.activeInHierarchy && !string.IsNullOrEmpty(key.text);
                if (chip.enabled != shown)
                {
                    chip.enabled = shown;
                }
                if (shown)
                {
                    RectTransform keyRect = (RectTransform)key.transform;
                    RectTransform chipRect = (RectTransform)chip.transform;
                    chipRect.anchorMin = keyRect.anchorMin;
                    chipRect.anchorMax = keyRect.anchorMax;
                    chipRect.pivot = new Vector2(0.5f, 0.5f);
                    // anchoredPosition locates the pivot, so adding (0.5 − pivot) × size gives the
                    // rect's centre. Example: pivot (0,1), size 40×20 and position (10,−5) give a
                    // centre of (30,−15).
                    Vector2 centre = keyRect.anchoredPosition
                        + Vector2.Scale(new Vector2(0.5f, 0.5f) - keyRect.pivot, keyRect.rect.size);
                    // The chip is at least as wide as it is tall and gets 8 units of padding, but
                    // is never wider than the key rect plus 8. Example: height 20 and preferred
                    // width 9 give max(20,17) = 20; its height is the preferred height plus 4,
                    // capped at the rect height.
                    float width = Mathf.Max(keyRect.rect.height, key.preferredWidth + 8f);
                    chipRect.sizeDelta = new Vector2(Mathf.Min(width, keyRect.rect.width + 8f),
                        Mathf.Min(keyRect.rect.height, key.preferredHeight + 4f));
                    chipRect.anchoredPosition = centre;
                }
            }
            UpdateHeader(player);
            ShowKeyBar(!ZInput.IsGamepadActive());
        }

        private static void UpdateEdges(InventoryGrid grid)
        {
            if (grid == null || GridElements == null)
            {
                return;
            }
            List<InventoryElement> elements = GridElements.Invoke(grid);
            if (elements == null)
            {
                return;
            }
            foreach (InventoryElement element in elements)
            {
                Edge(element);
            }
        }

        /// <summary>
        /// Selected or hovered wins over equipped, which wins over none; the colour is written only
        /// when it changes.
        /// </summary>
        private static void Edge(InventoryElement element)
        {
            Image edge;
            if (element == null || !Edges.TryGetValue(element, out edge) || edge == null)
            {
                return;
            }
            Color colour = HallStyle.EdgeNone;
            if ((element.m_selected != null && element.m_selected.activeSelf)
                || HallStyle.Pointing(element.transform as RectTransform))
            {
                colour = HallStyle.EdgeHover;
            }
            else if (element.m_equiped != null && element.m_equiped.enabled)
            {
                colour = HallStyle.EdgeWorn;
            }
            if (edge.color != colour)
            {
                edge.color = colour;
            }
        }

        /// <summary>
        /// Adds _back at sibling 0 of the player panel, and a header holding the title, a slot line
        /// and a right-pinned chip row for armour and weight. The weight chip holds a 64×6 bar
        /// whose fill width UpdateHeader sets. gui.m_weight is passed as the template for every
        /// text.
        /// </summary>
        private static void BuildHeader(InventoryGui gui, RectTransform player)
        {
            TMP_Text template = gui.m_weight;
            _back = HallStyle.Picture("HallBack", player, HallStyle.FrameSprite, Color.white, Image.Type.Sliced);
            _back.transform.SetSiblingIndex(0);
            HallStyle.Shade(_back);
            GameObject header = HallStyle.Make("HallHeader", player);
            _header = (RectTransform)header.transform;
            _title = HallStyle.Text("Title", header.transform, template, 22f, HallStyle.Gold,
                TextAlignmentOptions.Left, true);
            HallStyle.Pin(_title, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(18f, -6f),
                new Vector2(260f, 26f));
            _slots = HallStyle.Text("Slots", header.transform, template, 13f, HallStyle.InkDim,
                TextAlignmentOptions.Left, false);
            HallStyle.Pin(_slots, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(18f, -31f),
                new Vector2(260f, 16f));
            GameObject chips = HallStyle.Make("Chips", header.transform, typeof(HorizontalLayoutGroup),
                typeof(ContentSizeFitter));
            HorizontalLayoutGroup layout = chips.GetComponent<HorizontalLayoutGroup>();
            layout.childAlignment = TextAnchor.MiddleRight;
            layout.spacing = 8f;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;
            ContentSizeFitter fit = chips.GetComponent<ContentSizeFitter>();
            fit.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fit.verticalFit = ContentSizeFitter.FitMode.Unconstrained;
            HallStyle.Pin(chips.transform as RectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f),
                new Vector2(-14f, -10f), new Vector2(10f, 26f));
            RectTransform armour = HallStyle.Chip("Armour", chips.transform, HallStyle.ChipSprite, 26f);
            _armourLabel = HallStyle.ChipText(armour, template, 14f, HallStyle.InkDim);
            _armourValue = HallStyle.ChipText(armour, template, 15f, HallStyle.Bone);
            RectTransform weight = HallStyle.Chip("Weight", chips.transform, HallStyle.ChipSprite, 26f);
            _weightLabel = HallStyle.ChipText(weight, template, 14f, HallStyle.InkDim);
            GameObject bar = HallStyle.Make("Bar", weight, typeof(Image), typeof(LayoutElement));
            Image barImage = bar.GetComponent<Image>();
            barImage.sprite = HallStyle.WhiteSprite;
            barImage.color = new Color(0f, 0f, 0f, 0.6f);
            barImage.raycastTarget = false;
            LayoutElement barLayout = bar.GetComponent<LayoutElement>();
            barLayout.preferredWidth = 64f;
            barLayout.minWidth = 64f;
            barLayout.preferredHeight = 6f;
            barLayout.minHeight = 6f;
            _weightFillImage = HallStyle.Picture("Fill", bar.transform, HallStyle.WhiteSprite, HallStyle.Gold,
                Image.Type.Simple);
            _weightFill = (RectTransform)_weightFillImage.transform;
            // With anchorMax.x at 0 the fill starts with zero width; UpdateHeader moves
            // anchorMax.x to the carried share.
            _weightFill.anchorMin = Vector2.zero;
            _weightFill.anchorMax = new Vector2(0f, 1f);
            _weightFill.pivot = new Vector2(0f, 0.5f);
            _weightFill.offsetMin = Vector2.zero;
            _weightFill.offsetMax = Vector2.zero;
            _weightValue = HallStyle.ChipText(weight, template, 15f, HallStyle.Bone);
        }

        /// <summary>
        /// Places the header above the panel when RoomAbove allows it, with its bottom pivot on the
        /// panel's top edge; otherwise below, with its top pivot on the bottom edge. _back is
        /// stretched by HeaderHeight on the header's side.
        /// </summary>
        private static void PlaceHeader(RectTransform player)
        {
            if (_header == null || _back == null)
            {
                return;
            }
            // The room needed above also counts StorageButtons.RowHeight.
            _above = RoomAbove(player, StorageButtons.RowHeight);
            if (_above)
            {
                _header.anchorMin = new Vector2(0f, 1f);
                _header.anchorMax = new Vector2(1f, 1f);
                _header.pivot = new Vector2(0.5f, 0f);
                _header.anchoredPosition = Vector2.zero;
                _header.sizeDelta = new Vector2(0f, HeaderHeight);
                HallStyle.Stretch(_back, 0f, 0f, 0f, -HeaderHeight);
                return;
            }
            _header.anchorMin = new Vector2(0f, 0f);
            _header.anchorMax = new Vector2(1f, 0f);
            _header.pivot = new Vector2(0.5f, 1f);
            _header.anchoredPosition = Vector2.zero;
            _header.sizeDelta = new Vector2(0f, HeaderHeight);
            HallStyle.Stretch(_back, 0f, -HeaderHeight, 0f, 0f);
        }

        /// <summary>
        /// Moves the panel's top-left corner into root canvas space and scales the needed height
        /// from panel units to root units by the ratio of their lossyScale, keeping a 2-unit margin
        /// below the root's top. Example: top at 400, root yMax 500, scale 1, extra 30 gives 478 ≤
        /// 498, so true. With no canvas it returns true.
        /// </summary>
        private static bool RoomAbove(RectTransform player, float extra)
        {
            Canvas canvas = player.GetComponentInParent<Canvas>();
            RectTransform root = canvas != null ? canvas.rootCanvas.transform as RectTransform : null;
            if (root == null)
            {
                return true;
            }
            Vector3[] corners = new Vector3[4];
            player.GetWorldCorners(corners);
            Vector3 topLeft = root.InverseTransformPoint(corners[1]);
            // Dividing by at least 0.0001 avoids a division by zero when the root scale is zero.
            float scale = player.lossyScale.y / Mathf.Max(0.0001f, root.lossyScale.y);
            return topLeft.y + (HeaderHeight + extra) * scale <= root.rect.yMax - 2f;
        }

        /// <summary>
        /// Counts only the rows before EquipmentSlots.ReservedFrom, using the full height when that
        /// is negative. Example: width 8 and 4 rows give 32 slots, with each item whose y is below
        /// 4 counted as used.
        /// </summary>
        private static void UpdateHeader(Player player)
        {
            if (_header == null || player == null)
            {
                return;
            }
            Inventory inventory = player.GetInventory();
            if (inventory == null)
            {
                return;
            }
            Set(_title, Loc.T("hall_inventory"));
            int rows = EquipmentSlots.ReservedFrom(inventory);
            if (rows < 0)
            {
                rows = inventory.GetHeight();
            }
            int total = inventory.GetWidth() * rows;
            int used = 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item != null && item.m_gridPos.y < rows)
                {
                    used++;
                }
            }
            Set(_slots, Loc.T("hall_slots", total, used));
            Set(_armourLabel, Loc.T("hall_armour"));
            Set(_armourValue, Mathf.RoundToInt(player.GetBodyArmor()).ToString(CultureInfo.InvariantCulture));
            Set(_weightLabel, Loc.T("hall_weight"));
            float weight = inventory.GetTotalWeight();
            // A carry limit of at least 1 keeps the share division finite. Example: weight 450
            // against 300 clamps the fill to full and switches it to the Missing colour.
            float carry = Mathf.Max(1f, player.GetMaxCarryWeight());
            Set(_weightValue, Mathf.RoundToInt(weight).ToString(CultureInfo.InvariantCulture) + "/"
                + Mathf.RoundToInt(carry).ToString(CultureInfo.InvariantCulture));
            if (_weightFill != null)
            {
                float share = Mathf.Clamp01(weight / carry);
                _weightFill.anchorMax = new Vector2(share, 1f);
                Color colour = weight > carry ? HallStyle.Missing : HallStyle.Gold;
                if (_weightFillImage.color != colour)
                {
                    _weightFillImage.color = colour;
                }
            }
        }

        /// <summary>
        /// Writes only when the value differs, so unchanged texts are not reassigned every frame.
        /// </summary>
        private static void Set(TMP_Text text, string value)
        {
            if (text != null && text.text != value)
            {
                text.text = value;
            }
        }

        /// <summary>
        /// Attaches the bar to the root canvas at bottom centre, 10 units up and inactive until
        /// ShowKeyBar. Each Hints row adds a word text and then a key chip; every word after the
        /// first gets a 10-unit left margin to separate the pairs.
        /// </summary>
        private static void BuildKeyBar(InventoryGui gui)
        {
            RectTransform player = gui.m_player;
            Canvas canvas = player != null ? player.GetComponentInParent<Canvas>() : null;
            if (canvas == null)
            {
                return;
            }
            Transform root = canvas.rootCanvas.transform;
            GameObject bar = HallStyle.Make("CysaRaHallKeys", root, typeof(Image), typeof(HorizontalLayoutGroup),
                typeof(ContentSizeFitter));
            Image back = bar.GetComponent<Image>();
            back.sprite = HallStyle.ChipSprite;
            back.type = Image.Type.Sliced;
            back.color = Color.white;
            back.raycastTarget = false;
            HorizontalLayoutGroup layout = bar.GetComponent<HorizontalLayoutGroup>();
            layout.padding = new RectOffset(12, 12, 3, 3);
            layout.spacing = 6f;
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;
            ContentSizeFitter fit = bar.GetComponent<ContentSizeFitter>();
            fit.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fit.verticalFit = ContentSizeFitter.FitMode.Unconstrained;
            _keyBar = HallStyle.Pin(bar.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 10f),
                new Vector2(10f, KeyBarHeight));
            // Last sibling draws the bar above the root canvas's other children.
            bar.transform.SetAsLastSibling();
            bar.SetActive(false);
            TMP_Text template = gui.m_weight;
            for (int i = 0; i < Hints.Length; i++)
            {
                TMP_Text word = HallStyle.Text("Word", bar.transform, template, 14f, HallStyle.InkDim,
                    TextAlignmentOptions.Center, false);
                word.overflowMode = TextOverflowModes.Overflow;
                if (i > 0)
                {
                    word.margin = new Vector4(10f, 0f, 0f, 0f);
                }
                KeyWords.Add(word);
                RectTransform key = HallStyle.Chip("Key", bar.transform, HallStyle.KeySprite, 20f);
                key.GetComponent<HorizontalLayoutGroup>().padding = new RectOffset(6, 6, 1, 1);
                TMP_Text name = HallStyle.ChipText(key, template, 12f, HallStyle.Bone);
                KeyNames.Add(name);
            }
        }

        /// <summary>
        /// Refreshes the localized words and key names, and shows row 3, the hall_key_quick hint,
        /// only while a container is open.
        /// </summary>
        private static void FillKeyBar()
        {
            if (_keyBar == null)
            {
                return;
            }
            bool containerOpen = _owner != null && _owner.m_container != null
                && _owner.m_container.gameObject.activeInHierarchy;
            for (int i = 0; i < Hints.Length && i < KeyWords.Count; i++)
            {
                bool shown = i != 3 || containerOpen;
                Set(KeyWords[i], Loc.T(Hints[i][0]));
                Set(KeyNames[i], Loc.T(Hints[i][1]));
                if (KeyWords[i].gameObject.activeSelf != shown)
                {
                    KeyWords[i].gameObject.SetActive(shown);
                }
                // The key name's parent is the chip made for it, so the whole chip is hidden along
                // with the word.
                Transform chip = KeyNames[i].transform.parent;
                if (chip != null && chip.gameObject.activeSelf != shown)
                {
                    chip.gameObject.SetActive(shown);
                }
            }
        }

        /// <summary>
        /// Every time the bar is shown it moves to last sibling again, staying on top of anything
        /// added to the canvas since.
        /// </summary>
        private static void ShowKeyBar(bool show)
        {
            if (_keyBar != null && _keyBar.gameObject.activeSelf != show)
            {
                _keyBar.gameObject.SetActive(show);
                if (show)
                {
                    _keyBar.SetAsLastSibling();
                }
            }
        }
    }
}
