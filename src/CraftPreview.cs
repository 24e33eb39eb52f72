/*
 * Adds a preview pane beside the inventory crafting panel and refreshes it from a postfix on every
 * InventoryGui.Update. Run reads the selected recipe and any upgrade target through reflection,
 * then works out variant, quality, rarity tier and body slot. It rewrites the captions only when
 * their inputs change, and hands the prefab to a CraftPreviewStage that renders into the pane's
 * RawImage. Placement is worked out again at most every PlaceEvery seconds against the boxes of
 * other panels, or sooner when the equipment panel or character preview overlaps the pane. All
 * state is static; Drop tears down both the UI objects and the stage, and the first exception in
 * Run sets _failed, which keeps Tick idle for the rest of the session.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;
using TMPro;

namespace CysaRa.Content
{
    // Stand in front of a crafting bench, pick something on the Build page, and
    // a pane beside the crafting panel shows what you are about to make: worn
    // in its body slot where it has one, held otherwise, lit by the loot rarity
    // of whatever is selected. Nothing about crafting itself changes.
    [HarmonyPatch]
    internal static class CraftPreview
    {
        /// <summary>
        /// The same key goes to StepAside.IsAside in On; while it is set aside the preview acts as
        /// if switched off.
        /// </summary>
        internal const string SettingKey = "1 - Quality of Life/Crafting item preview";

        private const float Pad = 8f;
        private const float TitleHeight = 22f;
        private const float SubHeight = 16f;
        private const float HintHeight = 15f;
        private const float Edge = 2f;

        /// <summary>
        /// On reads a null entry as off, so the preview stays inert until this is assigned.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;

        /// <summary>
        /// Priority 200 is Harmony's Low level, so this runs after postfixes at the default
        /// priority. Once _failed is set it returns at once, and any exception from Run goes to
        /// Fail instead of escaping into the game's Update.
        /// </summary>
        [HarmonyPostfix, HarmonyPriority(200), HarmonyPatch(typeof(InventoryGui), "Update")]
        private static void Tick(InventoryGui __instance) { if (_failed) return; try { Run(__instance); } catch (Exception ex) { Fail(ex); } }

        // A character hides and shows some gear when you unequip it (a cape, say);
        // SetupVisEquipment is the one rebuild after every change, so that is the
        // frame to put the preview's mirror back in step.
        [HarmonyPostfix, HarmonyPatch(typeof(Humanoid), "SetupVisEquipment", new[] { typeof(VisEquipment), typeof(bool) })]
        private static void GearChanged(Humanoid __instance, VisEquipment visEq)
        {
            // Nothing to redress when no stage exists, and nothing is done while
            // CraftPreviewStage.Pushing is true.
            if (_stage == null || CraftPreviewStage.Pushing || __instance == null || visEq == null) return;
            // Only the local player's own VisEquipment counts; other humanoids, or a VisEquipment
            // on another object, are ignored.
            if (__instance != Player.m_localPlayer || visEq.gameObject != __instance.gameObject) return;
            _stage.Redress();
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Player), "OnDestroy")]
        private static void PlayerGone(Player __instance)
        {
            // Another player's destruction leaves the preview alone; only a missing local player,
            // or the local player itself going, drops it. A throw here is only logged, so it does
            // not switch the preview off the way Fail does.
            try { if (Player.m_localPlayer == null || Player.m_localPlayer == __instance) Drop(); }
            catch (Exception ex) { Plugin.Log?.LogWarning("The crafting item preview could not clear itself away: " + ex.Message); }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(InventoryGui), "OnDestroy")]
        private static void WindowGone()
        {
            // Drop nulls every static reference that points into this window, so none of them
            // outlive it; the next window gets a fresh build through Run.
            try { Drop(); }
            catch (Exception ex) { Plugin.Log?.LogWarning("The crafting item preview could not clear itself away: " + ex.Message); }
        }

        /// <summary>
        /// Set only by Fail and never cleared in this class, so it lasts for the whole session.
        /// </summary>
        private static bool _failed;

        // One failure turns the whole preview off until the game restarts,
        // instead of repeating every frame. Crafting is untouched either way.
        private static void Fail(Exception ex)
        {
            if (_failed) return;
            // Set before Drop runs, so a second failure during the teardown returns at the guard
            // above instead of logging again.
            _failed = true;
            Plugin.Log?.LogError("The crafting item preview tripped up, so it stays off until you next start the game. Crafting itself is not affected. Tell Odin about this: " + ex);
            try { Drop(); }
            catch (Exception e) { Plugin.Log?.LogWarning("The crafting item preview could not clear itself away: " + e.Message); }
        }

        internal static bool On
        {
            // True only when the setting exists and is on, the plain crafting window option is
            // off, and this key is not set aside; Run drops everything the moment this turns
            // false.
            get { return Enabled != null && Enabled.Value && !Plugin.PlainCraftingWindowOn && !StepAside.IsAside(SettingKey); }
        }

        internal static bool Showing
        {
            // Uses activeInHierarchy, so a pane that is active itself but sits under a hidden
            // parent counts as not showing.
            get { return _pane != null && _pane.gameObject.activeInHierarchy; }
        }

        internal static RectTransform LayoutRect
        {
            // Null whenever the pane has not been built or has just been cleared.
            get { return _pane; }
        }

        /// <summary>
        /// All of these UI references are set by Build and nulled together by Clear; _view is the
        /// RawImage handed to the stage to render into.
        /// </summary>
        private static RectTransform _pane;
        private static RawImage _view;
        private static Image _halo;
         private static Image _icon;
        private static TMP_Text _title;
        private static TMP_Text _sub;
        private static TMP_Text _hint;
        private static CraftPreviewStage _stage;

        /// <summary>
        /// Getters for the Recipe and ItemData members of the selected-recipe value; Chosen caches
        /// them per runtime type.
        /// </summary>
        private static PropertyInfo _recipe, _item;
        /// <summary>
        /// The InventoryGui the pane was built under; a different instance makes Run rebuild.
        /// </summary>
        private static InventoryGui _owner;
        /// <summary>
        /// Hall mode at build time; when HallCrafting.On differs, Run rebuilds, because
        /// backgrounds, fonts and colours all depend on it.
        /// </summary>
        private static bool _hallBuilt;
        /// <summary>
        /// Unscaled time before which Place reuses _fits; zero forces a full placement on the next
        /// call.
        /// </summary>
        private static float _nextPlace;
        /// <summary>
        /// Result of the last full placement, returned between placements.
        /// </summary>
        private static bool _fits;
        /// <summary>
        /// _said and the _said* fields below hold the inputs of the last Describe; while every one
        /// matches, Describe leaves the text as it is. Setting _said false forces the next call to
        /// write.
        /// </summary>
        private static bool _said;
        private static ItemDrop.ItemData.SharedData _saidShared;
        private static int _saidQuality, _saidTier, _saidWas;
        private static bool _saidPad;
        private static string _saidLanguage;

        // Where the item would sit on the body. Recomputed only when the
        // selection changes, not each frame.
        private static ItemDrop.ItemData.SharedData _slotShared;
        /// <summary>
        /// 0 means held in the hand; any other value comes from CraftPreviewMath.SlotOf.
        /// </summary>
        private static int _slot;

        /// <summary>
        /// Read on each Chosen call; a null FieldInfo makes Chosen return null, so the pane rests.
        /// </summary>
        private static readonly FieldInfo Selected = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
        /// <summary>
        /// May be null; Run checks it and falls back to variant 0.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, int> SelectedVariant = SafeAccess.FieldRef<InventoryGui, int>("m_selectedVariant");
        /// <summary>
        /// May be null; Run then treats nothing as being dragged.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem = SafeAccess.FieldRef<InventoryGui, ItemDrop.ItemData>("m_dragItem");
        /// <summary>
        /// Scratch list of occupied boxes, filled and emptied inside each Place call so nothing
        /// carries over.
        /// </summary>
        private static readonly List<SlotMath.Box> Busy = new List<SlotMath.Box>();

        private static void Run(InventoryGui gui)
        {
            // Off, no window, or a headless instance: everything is dropped, not just hidden.
            if (!On || gui == null || GUIManager.IsHeadless())
            {
                if (_pane != null || _stage != null) Drop();
                return;
            }
            Player player = Player.m_localPlayer;
            if (player == null) { if (_pane != null || _stage != null) Drop(); return; }

            // Closed inventory, death, an open dialog or a hidden crafting panel only hide the
            // pane and keep its objects. Rest also zeroes the placement timer, so the pane is
            // placed afresh when it comes back.
            if (!InventoryGui.IsVisible() || player.IsDead() || InventoryRoom.DialogOpen(gui) || !InventoryRoom.Up(gui.m_crafting)) { Rest(); return; }

            Recipe recipe = Chosen(gui, out ItemDrop.ItemData upgrade);
            // No selection, or a recipe without item data, rests the pane the same way.
            if (recipe == null || recipe.m_item == null || recipe.m_item.m_itemData == null || recipe.m_item.m_itemData.m_shared == null) { Rest(); return; }

            bool hall = HallCrafting.On;
            // Builds on first use, and rebuilds for a new window or a change of hall mode.
            if (_pane == null || _owner != gui || hall != _hallBuilt) Build(gui, hall);
            // Build leaves _pane null when Home finds no parent, and then nothing more happens
            // this frame.
            if (_pane == null || _view == null) return;
            // No free spot: Hide keeps _nextPlace, so the next try still waits for PlaceEvery,
            // unlike Rest.
            if (!Place(gui)) { Hide(); return; }
            if (!_pane.gameObject.activeSelf) _pane.gameObject.SetActive(true);

            if (_stage == null) _stage = new CraftPreviewStage();
            // Attached every frame, so a stage created earlier picks up the _view of a rebuilt
            // pane.
            _stage.Attach(_view);
             _stage.Backdrop(hall ? HallStage : ClassicStage);

            // What item are we looking at, how far along the quality ladder, at
            // what rarity: an upgrade shows the next quality step of the item
            // being upgraded, a new craft shows quality one.
            ItemDrop.ItemData.SharedData shared = recipe.m_item.m_itemData.m_shared;
            // An upgrade shows the player's own item, with its variant and rarity; a new craft
            // shows the recipe's template item.
            ItemDrop.ItemData data = upgrade ?? recipe.m_item.m_itemData;
            int variant = upgrade != null ? upgrade.m_variant : SelectedVariant != null ? SelectedVariant(gui) : 0;
            // Worked cases: quality 2 with max 4 gives min(3, 4) = 3; quality 4 with max 4 gives
            // min(5, 4) = 4; quality 5 with max 4 gives min(6, 5) = 5, so the result never drops
            // below the current quality.
            int quality = upgrade == null ? 1 : Mathf.Min(upgrade.m_quality + 1, Mathf.Max(upgrade.m_quality, shared.m_maxQuality));
            int tier = TierOf(data);
            bool wrecked = SupporterLegendaries.Is(data);

            // Tier 0 falls back to Warm, which is the same colour as the halo's starting tint.
            Color tint = tier > 0 ? LootRarity.Tint(tier) : Warm;

            if (!ReferenceEquals(shared, _slotShared))
            {
                _slotShared = shared;
                // SlotOf works from the item type's enum name.
                _slot = CraftPreviewMath.SlotOf(shared.m_itemType.ToString());
                // A worn slot is only used when the item's prefab can actually
                // be dressed on the body; otherwise it is held.
                if (CraftPreviewMath.Worn(_slot)
                    && !CraftPreviewStage.WearsOnBody(recipe.m_item.gameObject))
                    _slot = 0;
            }

            Describe(shared, upgrade, quality, tier, tint, hall);
             _stage.Show(recipe.m_item.gameObject, variant, quality, tier, tint, wrecked, _slot);

            // && binds tighter than ||, so this reads as "a drag item exists" or "a dialog is
            // open".
            bool dragging = DragItem != null && DragItem(gui) != null || InventoryRoom.DialogOpen(gui);
            _stage.Tick(player, dragging);

            // Runs after Show, so the stage's Broken and Empty flags reflect this frame's attempt.
            Fallback(shared, variant);
        }

        // Rarity levels 0..4.
        private static int TierOf(ItemDrop.ItemData data)
        {
            // Values outside 0..4 are clamped, and a throw gives 0, which Run treats as no rarity:
            // Warm tint and plain captions.
            try { return Mathf.Clamp(LootRarity.TierOf(data), 0, 4); }
            catch (Exception ex) { Plugin.Detail("Crafting item preview: the rarity could not be read: " + ex.Message); return 0; }
        }

        // The recipe itself, and the upgrade option selected. m_selectedRecipe is
        // a tuple field, so it goes through reflection; the two members on it are
        // what we need.
        private static Recipe Chosen(InventoryGui gui, out ItemDrop.ItemData upgrade)
        {
            upgrade = null;
            object sel = Selected?.GetValue(gui);
            if (sel == null) return null;
            Type t = sel.GetType();
            // The lookup is cached per runtime type; a selection of a different type fetches both
            // properties again.
            if (_recipe == null || _recipe.DeclaringType != t)
            {
                _recipe = AccessTools.Property(t, "Recipe");
                _item = AccessTools.Property(t, "ItemData");
            }
            // Null when the selection carries no item, or when the property is missing.
            upgrade = _item?.GetValue(sel) as ItemDrop.ItemData;
            return _recipe?.GetValue(sel) as Recipe;
        }

        private static void Describe(ItemDrop.ItemData.SharedData shared, ItemDrop.ItemData upgrade, int quality, int tier, Color tint, bool hall)
        {
            // The language is part of the cache key, so switching language rewrites the captions
            // on the next frame.
            string language = Localization.instance != null ? Localization.instance.GetSelectedLanguage() : "";
            bool pad = ZInput.IsGamepadActive();
            // 0 for a new craft, so a craft and an upgrade of the same item never share cached
            // text.
            int was = upgrade != null ? upgrade.m_quality : 0;
            if (_said && ReferenceEquals(shared, _saidShared) && quality == _saidQuality && tier == _saidTier && was == _saidWas && pad == _saidPad && string.Equals(language, _saidLanguage, StringComparison.Ordinal)) return;
            _said = true;
            _saidShared = shared; _saidQuality = quality; _saidTier = tier; _saidWas = was; _saidPad = pad;
            _saidLanguage = language;

            string name = Localization.instance != null ? Localization.instance.Localize(shared.m_name) : shared.m_name;
            // An empty localized name falls back to the generic title string.
            if (string.IsNullOrEmpty(name)) name = Loc.T("craftpreview_title");
            if (hall) name = HallStyle.Upper(name);
            // Rarity colouring goes through LootRarity.Paint, which is why the text components
            // keep rich text on.
            if (_title != null) _title.text = tier > 0 ? LootRarity.Paint(tier, name) : name;
            if (_sub != null)
            {
                // Upgrade wording appears only when quality actually rises. Going from 2 to 3
                // shows both numbers; an item already at its cap, where quality equals its own,
                // gets the plain quality line.
                string detail = upgrade != null && quality > upgrade.m_quality
                    ? Loc.T("craftpreview_upgrade", upgrade.m_quality, quality)
                    : Loc.T("craftpreview_quality", quality);
                // For tier above zero, the rarity name, painted in its colour, is appended after a
                // middle dot.
                _sub.text = tier > 0 ? detail + " · " + LootRarity.Paint(tier, LootRarity.TierName(tier)) : detail;
            }
            if (_hint != null)
            {
                _hint.text = Loc.T("craftpreview_hint");
                // The hint is hidden while a gamepad is active, but its text is still refreshed.
                _hint.enabled = !pad;
            }
            // The glow behind the item follows its rarity tint and quality.
            if (_halo != null)
            {
                Color c = tint;
                // Keeps the tint's hue and takes only the opacity from HaloAlpha.
                c.a = CraftPreviewMath.HaloAlpha(tier, quality);
                _halo.color = c;
            }
        }

        private static void Fallback(ItemDrop.ItemData.SharedData shared, int variant)
        {
            if (_icon == null) return;
            // The flat icon stands in only when there is no stage, the stage is broken, or it has
            // nothing to show.
            bool show = _stage == null || _stage.Broken || _stage.Empty;
            if (show)
            {
                var icons = shared.m_icons;
                // The variant is clamped to the icon array: variant 5 with 3 icons uses index 2,
                // and a negative variant uses index 0.
                Sprite icon = icons != null && icons.Length > 0 ? icons[Mathf.Clamp(variant, 0, icons.Length - 1)] : null;
                if (_icon.sprite != icon) _icon.sprite = icon;
                show = icon != null;
            }
            // Enabled is only written when it changes, to avoid dirtying the canvas each frame.
            if (_icon.enabled != show) _icon.enabled = show;
        }

        private static void Rest()
        {
            Hide();
            // Zeroing the timer makes the next Place call do a full placement straight away.
            _nextPlace = 0f;
        }

        private static void Hide()
        {
            if (_pane != null && _pane.gameObject.activeSelf) _pane.gameObject.SetActive(false);
            _stage?.Rest();
        }

        // Both the visuals and the stage go; the next frame the screen runs
        // builds them again.
        internal static void Drop()
        {
            // Clear runs first, so the UI references are already gone when the stage is told to
            // drop.
            Clear();
            _stage?.Drop();
            _stage = null;
        }

        private static void Clear()
        {
            // Unity's Destroy is deferred to the end of the frame; the references are nulled right
            // away, so later code this frame sees null.
            if (_pane != null) UnityEngine.Object.Destroy(_pane.gameObject);
            _pane = null; _view = null; _halo = null; _icon = null;
            _title = _sub = _hint = null;
            // _said is reset so a rebuilt pane gets its captions written even for the same item.
            _owner = null; _said = false; _saidShared = null; _fits = false; _nextPlace = 0f;
        }

        // The inventory root when there is one, else the crafting panel's parent.
        private static RectTransform Home(InventoryGui gui)
        {
            // The type test only accepts a RectTransform. Otherwise the crafting panel's parent is
            // used, which can be null and makes Build give up.
            if (gui.m_inventoryRoot != null && gui.m_inventoryRoot is RectTransform root) return root;
            return gui.m_crafting.parent as RectTransform;
        }

        private static void Build(InventoryGui gui, bool hall)
        {
            // Any earlier pane is destroyed first, so a rebuild never leaves two panes behind.
            Clear();
            RectTransform home = Home(gui);
            if (home == null) return;

            TMP_Text ordinaryLabel = gui.m_recipeName, detail = gui.m_recipeDecription;

            GameObject paneObj = Part("CysaRaCraftPreview", home, typeof(Image));
            RectTransform pane = paneObj.transform as RectTransform;
            // Anchored at the parent's centre with a top-left pivot, so anchoredPosition places
            // the top-left corner relative to the parent's centre, which is what Place computes.
            pane.anchorMin = pane.anchorMax = new Vector2(0.5f, 0.5f);
            pane.pivot = new Vector2(0f, 1f);
            // The same 260 by 360 size that Place asks for.
            pane.sizeDelta = new Vector2(260f, 360f);
            pane.anchoredPosition = Vector2.zero;
            Image back = paneObj.GetComponent<Image>();
            back.raycastTarget = false;
            if (hall)
            {
                back.sprite = HallStyle.FrameSprite;
                back.type = Image.Type.Sliced;
                back.color = Color.white;
            }
            else Vanilla(back, HallInventory.Background(gui.m_crafting));

            // Title colour: hall gold, else the game's recipe-name colour, else ClassicInk when
            // there is no template.
            _title = Words("Title", pane, ordinaryLabel, hall ? 15f : 18f, hall ? HallStyle.GoldBright : ordinaryLabel != null ? ordinaryLabel.color : ClassicInk, hall);
            // Title band runs from 8 to 30 units below the top; the quality line follows from 30
            // to 46, leaving 4 units above the frame, whose top edge is 50 down.
            Strip(_title, 8f, -8f, 22f);
            if (hall) { _title.fontStyle = FontStyles.SmallCaps; _title.characterSpacing = 6f; }
             _title.fontSizeMax = _title.fontSize;
            // Auto-sizing shrinks long names down to at most 9; the hall's 15 gives a range of 9
            // to 15.
            _title.fontSizeMin = Mathf.Min(9f, _title.fontSize);
            _title.enableAutoSizing = true;

            _sub = Words("Quality", pane, detail, 13f, hall ? HallStyle.InkDim : ClassicDim, false);
            Strip(_sub, 8f, -30f, 16f);

            _hint = Words("Hint", pane, detail, 11f, hall ? HallStyle.InkDim : ClassicDim, false);
            RectTransform hintRect = _hint.transform as RectTransform;
            hintRect.anchorMin = new Vector2(0f, 0f); hintRect.anchorMax = new Vector2(1f, 0f);
            hintRect.pivot = new Vector2(0.5f, 0f);
            // Hint band sits 6 to 21 units above the bottom, just under the frame, which starts 25
            // up.
            hintRect.offsetMin = new Vector2(8f, 6f); hintRect.offsetMax = new Vector2(-8f, 21f);

            // An inner border around the view.
            GameObject frameObj = Part("Frame", pane, typeof(Image));
            Image frame = frameObj.GetComponent<Image>();
            frame.raycastTarget = false;
            if (hall)
            {
                frame.sprite = HallStyle.EdgeSprite;
                frame.type = Image.Type.Sliced;
                frame.color = HallStyle.GoldDim;
            }
            else frame.color = new Color(0f, 0f, 0f, 0.6f);
            RectTransform frameRect = frameObj.transform as RectTransform;
            frameRect.anchorMin = Vector2.zero; frameRect.anchorMax = Vector2.one;
            frameRect.offsetMin = new Vector2(8f, 25f); frameRect.offsetMax = new Vector2(-8f, -50f);

            GameObject viewObj = Part("View", frameObj.transform, typeof(RawImage));
            _view = viewObj.GetComponent<RawImage>();
            _view.color = Color.white;
            // The only element in the pane that takes pointer raycasts.
            _view.raycastTarget = true;
            _view.enabled = false;
            // The 2-unit inset keeps the frame's edge visible around the rendered view.
            Fill(viewObj.transform, 2f);

            // Children draw over the view in creation order: halo, then shade, then the fallback
            // icon. The halo starts fully transparent until Describe sets its alpha.
            _halo = Overlay("Halo", viewObj.transform, Halo, new Color(1f, 0.9f, 0.72f, 0f));
            Overlay("Shade", viewObj.transform, Shade, Color.white);

             // Overlay already disables an image with no sprite; the lines below size the icon to
             // the middle 60% of the view.
             _icon = Overlay("Icon", viewObj.transform, null, Color.white);
            _icon.preserveAspect = true;
            _icon.enabled = false;
            RectTransform iconRect = _icon.transform as RectTransform;
            iconRect.anchorMin = new Vector2(0.2f, 0.2f); iconRect.anchorMax = new Vector2(0.8f, 0.8f);
            iconRect.offsetMin = iconRect.offsetMax = Vector2.zero;

            // Kept inactive until Run has placed it.
            paneObj.SetActive(false);
            _pane = pane;
            _owner = gui;
            _hallBuilt = hall;
            _said = false; _fits = false; _nextPlace = 0f;
            _stage?.Attach(_view);
        }

        // The ordinary screen's pane copies the crafting panel's own background.
        private static void Vanilla(Image back, Image vanilla)
        {
            // A kept skin on the panel wins over whatever its own image holds.
            HallStyle.Keep keep = vanilla != null ? vanilla.GetComponent<HallStyle.Keep>() : null;
            // vanilla is non-null past the early return below, because a Keep can only come from
            // it.
            Sprite skin = keep != null && keep.HasImage ? keep.Sprite : vanilla != null ? vanilla.sprite : null;
            // No sprite anywhere: a flat ClassicBack fill.
            if (skin == null) { back.sprite = null; back.color = ClassicBack; return; }
            back.sprite = skin;
            back.type = keep != null && keep.HasImage ? keep.Type : vanilla.type;
            back.color = keep != null && keep.HasImage ? keep.Color : vanilla.color;
            back.pixelsPerUnitMultiplier = vanilla.pixelsPerUnitMultiplier;
            back.fillCenter = true;
        }

        private static GameObject Part(string name, Transform parent, params Type[] parts)
        {
            Type[] all = new Type[parts.Length + 1];
            // RectTransform is listed first, so the new object's transform is a RectTransform from
            // the start.
            all[0] = typeof(RectTransform);
            Array.Copy(parts, 0, all, 1, parts.Length);
            // The layer is copied from the parent so the part renders with the rest of the UI.
            GameObject obj = new GameObject(name, all) { layer = parent.gameObject.layer };
            RectTransform rect = obj.transform as RectTransform;
            // false keeps the local position and size instead of preserving world placement.
            rect.SetParent(parent, false);
            rect.localScale = Vector3.one;
            return obj;
        }

        private static TMP_Text Words(string name, Transform parent, TMP_Text template, float size, Color color, bool hall)
        {
            GameObject obj = Part(name, parent);
            // The text component is added while the object is inactive, so it is
            // fully set up before it first enables.
            obj.SetActive(false);
            TextMeshProUGUI text = obj.AddComponent<TextMeshProUGUI>();
            // The hall uses its heading font; the ordinary screen borrows the
            // font of the label it copies.
            TMP_FontAsset fonts = hall ? HallStyle.HeadingFont(template) : template != null ? template.font : HallStyle.HeadingFont(null);
            if (fonts != null)
            {
                text.font = fonts;
                // The template's material is only shared when the fonts match, since a TMP
                // material is tied to its font's atlas.
                if (template != null && template.font == fonts && template.fontSharedMaterial != null) text.fontSharedMaterial = template.fontSharedMaterial;
            }
            text.fontSize = size;
            text.color = color;
            text.alignment = TextAlignmentOptions.Center;
            text.raycastTarget = false;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            // One line only; overlong text is cut with an ellipsis, unless auto-sizing has been
            // switched on as for the title.
            text.overflowMode = TextOverflowModes.Ellipsis;
            text.richText = true;
            obj.SetActive(true);
            return text;
        }

        private static void Strip(TMP_Text text, float side, float top, float height)
        {
            RectTransform rect = text.transform as RectTransform;
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            // For the title, top -8 and height 22 give a bottom offset of -30 and a top offset of
            // -8.
            rect.offsetMin = new Vector2(side, top - height);
            rect.offsetMax = new Vector2(-side, top);
        }

        private static void Fill(Transform part, float inset)
        {
            RectTransform rect = part as RectTransform;
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            // An inset of 2 leaves 2 units free on every side of the parent.
            rect.offsetMin = new Vector2(inset, inset);
            rect.offsetMax = new Vector2(-inset, -inset);
        }

        private static Image Overlay(string name, Transform parent, Sprite sprite, Color color)
        {
            GameObject obj = Part(name, parent, typeof(Image));
            Image image = obj.GetComponent<Image>();
            image.sprite = sprite;
            image.type = Image.Type.Simple;
            image.color = color;
            image.raycastTarget = false;
            // If Paint returned null, the halo or shade simply stays off.
            image.enabled = sprite != null;
            Fill(obj.transform, 0f);
            return image;
        }

        private static bool Place(InventoryGui gui)
        {
            // Between full placements the cached answer stands, unless Covered finds an overlap.
            if (Time.unscaledTime < _nextPlace && !Covered()) return _fits;
            _nextPlace = Time.unscaledTime + PlaceEvery;

            RectTransform root = _pane.parent as RectTransform;
            // Also checks the crafting panel again, since it may have been hidden since Run's
            // check.
            if (root == null || !InventoryRoom.Up(gui.m_crafting)) { _fits = false; return false; }
            Order(gui, _pane);

            var rootRect = root.rect;
            Rect room = PanelScale.Room(root);

            Rect busy = InventoryRoom.Bounds(root, gui.m_crafting);
            // The crafting box is widened to cover the station level and station icon as well.
            busy = Grow(busy, root, gui.m_craftingStationLevelRoot);
            busy = Grow(busy, root, gui.m_craftingStationIcon != null ? gui.m_craftingStationIcon.rectTransform : null);

            Busy.Clear();
            Busy.Add(InventoryRoom.Box(busy));
            InventoryRoom.ButtonsOf(Busy, root, gui.m_crafting, busy);

            // The player panel and its stats and buttons count as occupied only while it is up.
            if (InventoryRoom.Up(gui.m_player))
            {
                Rect stats = InventoryRoom.Bounds(root, gui.m_player);
                Busy.Add(InventoryRoom.Box(stats));
                float right = stats.xMax;
                InventoryRoom.Stats(Busy, root, gui, ref right);
                InventoryRoom.ButtonsOf(Busy, root, gui.m_player, stats);
            }

            InventoryRoom.Panel(Busy, root, gui.m_container, room);
            InventoryRoom.Panel(Busy, root, gui.m_info, room);
            Add(root, EquipmentPanel.LayoutRect);
            if (CharacterPreview.Showing) Add(root, CharacterPreview.LayoutRect);
            Add(root, HallInventory.KeyBarRect);

            float width = 260f, height = 360f;
            // The size is restored each pass before the picker uses it.
            if (_pane.sizeDelta != new Vector2(width, height)) _pane.sizeDelta = new Vector2(width, height);

            // SlotMath.Free looks inside the room for a free spot, starting from
            // CraftPreviewMath.WantLeft and the crafting panel's top.
            SlotMath.Pick pick = SlotMath.Free(InventoryRoom.Box(room), CraftPreviewMath.WantLeft(busy.xMin, width), busy.yMax, width, height, Busy, 0.6f, 8f);
            Busy.Clear();
            // No clear spot leaves the pane where it was; Run hides it.
            if (!pick.Clear) { _fits = false; return false; }

            // Scale and position are written only when they change, to avoid rebuilding the layout
            // each pass.
            if (Mathf.Abs(_pane.localScale.x - pick.Scale) > 0.001f) _pane.localScale = new Vector3(pick.Scale, pick.Scale, 1f);
            // Pick coordinates are in the root's rect space. With a root rect running 0..1920 the
            // centre x is 960, so a pick at left 1000 becomes an anchored x of 40.
            Vector2 want = new Vector2(pick.Left, pick.Top) - rootRect.center;
            // 0.01 in squared distance is a move of 0.1 units.
            if ((_pane.anchoredPosition - want).sqrMagnitude > 0.01f) _pane.anchoredPosition = want;
            _fits = true;
            return true;
        }
        private static Rect Grow(Rect into, RectTransform parent, RectTransform part)
        {
            if (!InventoryRoom.Up(part)) return into;
            Rect r = InventoryRoom.Bounds(parent, part);
            // Degenerate rects under one unit are ignored, so a collapsed element cannot stretch
            // the box.
            if (r.width < 1f || r.height < 1f) return into;
            return Rect.MinMaxRect(Mathf.Min(into.xMin, r.xMin), Mathf.Min(into.yMin, r.yMin), Mathf.Max(into.xMax, r.xMax), Mathf.Max(into.yMax, r.yMax));
        }

        private static void Add(RectTransform parent, RectTransform part)
        {
            // Skips the pane itself and anything not up.
            if (!InventoryRoom.Up(part) || part == _pane) return;
            Rect r = InventoryRoom.Bounds(parent, part);
            if (r.width >= 1f && r.height >= 1f) Busy.Add(InventoryRoom.Box(r));
        }

        // Between full placements, the spot already chosen is checked against
        // the equipment panel and the character preview, which can move every
        // frame; an overlap forces a fresh placement right away.
        private static bool Covered()
        {
            // Nothing to check until a placement has succeeded and the pane is visible.
            if (!_fits || _pane == null || !_pane.gameObject.activeInHierarchy) return false;
            RectTransform root = _pane.parent as RectTransform;
            if (root == null) return false;
            Rect mine = InventoryRoom.Bounds(root, _pane);
            return Over(root, mine, EquipmentPanel.LayoutRect)
                || CharacterPreview.Showing && Over(root, mine, CharacterPreview.LayoutRect);
        }

        private static bool Over(RectTransform parent, Rect mine, RectTransform part)
        {
            if (!InventoryRoom.Up(part) || part == _pane) return false;
            Rect r = InventoryRoom.Bounds(parent, part);
            return r.width >= 1f && r.height >= 1f && mine.Overlaps(r);
        }

        // Keeps the pane just above the sibling InventoryRoom names, or on top
        // when there is none.
        private static void Order(InventoryGui gui, RectTransform rect)
        {
            // above is the index of the sibling InventoryRoom names, or negative when there is
            // none.
            int above = InventoryRoom.Above(gui, rect.parent);
            if (above < 0) { rect.SetAsLastSibling(); return; }
            int me = rect.GetSiblingIndex();
            // Example with above = 5: a pane at index 3 moves to 5, the named sibling shifts to 4,
            // and the pane lands right after it.
            if (me <= above) { rect.SetSiblingIndex(above); return; }
            // Still with above = 5, a pane at 9 comes back to 7; indices 6 and 7 are left alone.
            if (me > above + 2) rect.SetSiblingIndex(above + 2);
        }

        // Pictures, generated at runtime.
        private static Sprite _haloSprite, _shadeSprite;
        /// <summary>
        /// A null result from Paint is not cached, so the next access tries to draw it again.
        /// </summary>
        private static Sprite Halo { get { return _haloSprite ?? (_haloSprite = Paint("CraftPreviewHalo", 64, HaloPixel)); } }
        private static Sprite Shade { get { return _shadeSprite ?? (_shadeSprite = Paint("CraftPreviewShade", 64, ShadePixel)); } }

        // Distance from the centre, edge midpoints at 1.
        private static float Far(int x, int y, int n)
        {
            // Pixel centres mapped to -1..1: at n = 64 and x = 0, u is about -0.984. A corner
            // pixel lies about 1.39 from the centre.
            float u = ((x + 0.5f) / n) * 2f - 1f, v = ((y + 0.5f) / n) * 2f - 1f;
            return Mathf.Sqrt(u * u + v * v);
        }

        // A soft round glow, full at the centre and nothing past the radius; the
        // colour comes from the Image's tint.
        private static Color HaloPixel(int x, int y, int n)
        {
            float r = Mathf.Clamp01(1f - Far(x, y, n));
            // Smoothstep of r: r = 0.5 gives 0.25 × 2 = 0.5 alpha.
            return new Color(1f, 1f, 1f, r * r * (3f - 2f * r));
        }

        // Nothing in the middle, then a gentle darkening towards the corners.
        private static Color ShadePixel(int x, int y, int n)
        {
            // Zero inside 0.55 and full past 1.25. An edge midpoint at distance 1 gives u ≈ 0.64
            // and alpha ≈ 0.23; the corners reach the 0.55 cap.
            float u = Mathf.Clamp01((Far(x, y, n) - 0.55f) / 0.7f);
            return new Color(0f, 0f, 0f, u * u * 0.55f);
        }

        private static Sprite Paint(string name, int size, Func<int, int, int, Color> pixel)
        {
            try
            {
                Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
                tex.name = "CysaRa_" + name;
                // HideAndDontSave so a scene load does not sweep the texture up
                // as an unreferenced object.
                tex.hideFlags = HideFlags.HideAndDontSave;
                tex.filterMode = FilterMode.Bilinear;
                tex.wrapMode = TextureWrapMode.Clamp;
                Color[] rows = new Color[size * size];
                for (int y = 0; y < size; y++)
                    for (int x = 0; x < size; x++)
                        rows[y * size + x] = pixel(x, y, size);
                tex.SetPixels(rows);
                // No mipmaps, and the CPU copy is released once uploaded.
                tex.Apply(false, true);
                // Pivot in the middle and the full quad as mesh, so the sliced-free stretch fills
                // the overlay evenly.
                Sprite sprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
                sprite.name = "CysaRa_" + name;
                sprite.hideFlags = HideFlags.HideAndDontSave;
                return sprite;
            }
            catch (Exception ex) { Plugin.Log?.LogWarning("The crafting item preview could not draw its " + name + " picture: " + ex.Message + ". The preview still works without it."); return null; }
        }

        /// <summary>
        /// ClassicBack is the flat fill when the crafting panel has no sprite; the two stage
        /// colours are the render backdrops for classic and hall.
        /// </summary>
        private static readonly Color ClassicBack = new Color(0.20f, 0.15f, 0.11f, 0.97f);
        private static readonly Color ClassicStage = new Color(0.09f, 0.08f, 0.07f, 1.00f);
        private static readonly Color HallStage = new Color(0.05f, 0.045f, 0.040f, 1.00f);
        private static readonly Color ClassicInk = new Color(0.86f, 0.80f, 0.68f, 1.00f);
        private static readonly Color ClassicDim = new Color(0.66f, 0.61f, 0.52f, 1.00f);
        /// <summary>
        /// Tint for items without rarity.
        /// </summary>
        private static readonly Color Warm = new Color(1f, 0.90f, 0.72f, 1f);

        // How often, in seconds, the pane's spot is worked out again.
        private const float PlaceEvery = 0.1f;
    }
}
