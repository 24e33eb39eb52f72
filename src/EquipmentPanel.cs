/*
 * Builds a panel of equipment cells beside the game's inventory bag and keeps it drawn, placed and
 * usable by mouse and gamepad. A postfix on the inventory's per-frame update runs Refresh, which
 * builds the panel once per InventoryGui with Build, works out a bitmask of the cells to show,
 * re-lays them with Spread and Lay when that mask or the portrait wish changes, places the panel
 * with Place, and mirrors each slot's item through Fill. Hide and Settle keep the panel
 * transparent until its position stops moving. Clicks and gamepad presses on a cell are turned by
 * Target into the inventory position behind it and passed to the game's own item handlers. Every
 * piece shares one set of static fields, which Remove clears.
 */
using HarmonyLib;
using Jotunn;
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace CysaRa.Content {
    /// <summary>
    /// Harmony's attribute scan finds the patch methods below through this class attribute; each of
    /// those methods names the game method it hooks.
    /// </summary>
    [HarmonyPatch]
    internal static class EquipmentPanel {

        /// <summary>
        /// Used on both sides, so the panel is always Pad * 2 wider than its cells (plus the
        /// portrait strip when one is drawn).
        /// </summary>
        const float Pad = 10f;    // the panel's margin from its own edge
        /// <summary>
        /// Height of the title row. The first band's heading starts at Pad + Title + Rule +
        /// RuleGap, which is 10 + 26 + 2 + 6 = 44 units below the top.
        /// </summary>
        const float Title = 26f;
        const float Rule = 2f;
        const float RuleGap = 6f;
        /// <summary>
        /// Height of each band's heading. HeadGap follows it before the band's first row of cells.
        /// </summary>
        const float Head = 16f;
        const float HeadGap = 6f;
        /// <summary>
        /// Height of the name text under each cell. One row of cells takes space + LabelGap + Label
        /// + RowGap: with a cell space of 70 that is 70 + 4 + 18 + 6 = 98.
        /// </summary>
        const float Label = 18f;
        const float LabelGap = 4f;    // what lies between a cell's own box and what is said under it
        /// <summary>
        /// Lay takes one RowGap back off after a band's last row, so it only ever separates rows
        /// inside a band.
        /// </summary>
        const float RowGap = 6f;
        const float BandGap = 10f;    // between two bands
        /// <summary>
        /// Distance from the bag's right edge when the panel is pinned while the layout is held.
        /// </summary>
        const float Gap = 8f;
        /// <summary>
        /// Starting column count, restored by Remove. Build also uses it to hand each copied
        /// element a grid coordinate.
        /// </summary>
        const int Columns = 4;
        /// <summary>
        /// Width of the portrait as a fraction of its height.
        /// </summary>
        const float PortraitShape = 0.64f;
        /// <summary>
        /// Least height of the portrait, counted in cell spaces, so a short panel still gets a
        /// readable figure.
        /// </summary>
        const float PortraitLeast = 3.5f;

        // Three bands, a heading over their row apiece.
        const int Bands = 3;
        /// <summary>
        /// Column counts handed to SlotMath.Fit; each is sized through Measure before a shape is
        /// chosen.
        /// </summary>
        static readonly int[] Shapes = { 4, 3, 5, 2, 6, 8 };    // the square first, then outward
        /// <summary>
        /// Remove does not reset this, so the crowding report is given once for as long as the game
        /// runs.
        /// </summary>
        static bool _toldRoom;    // the room it said it could not find, and once
        /// <summary>
        /// Also left set by Remove, so later gamepad failures stay silent.
        /// </summary>
        static bool _padFailed;    // controller scrolling's own failure report, and once
        /// <summary>
        /// Name of the child under the bag panel whose image FindBackground tries to borrow.
        /// </summary>
        const string BagBackground = "Bkg";

        /// <summary>
        /// Root of the built panel. Null means nothing is built; Refresh then calls Build, and
        /// Remove destroys it and nulls it again.
        /// </summary>
        static RectTransform _panel;
        static TMP_Text _title;
        static Image _titleRule;
        static RectTransform _portrait;
        /// <summary>
        /// Whether the layout now applied includes the portrait. Place can drop the portrait when
        /// it does not fit, so this can be false while _wantPortrait is true.
        /// </summary>
        static bool _withPortrait;
        /// <summary>
        /// Last value of CharacterPreview.Wanted seen by Refresh; a change triggers Spread.
        /// </summary>
        static bool _wantPortrait;
        /// <summary>
        /// Set each Refresh when the inventory has no reserved rows; PortraitFor then returns null.
        /// </summary>
        static bool _slotsOff;
        /// <summary>
        /// The InventoryGui the panel was built for. Refresh rebuilds when it sees another
        /// instance.
        /// </summary>
        static InventoryGui _owner;
        /// <summary>
        /// Unscaled time of the next placement pass. Setting it to zero makes the next Refresh
        /// place at once.
        /// </summary>
        static float _nextPlace;
        /// <summary>
        /// Its alpha is 0 while hidden and 1 once Settle decides the spot has stopped moving; the
        /// objects stay active throughout.
        /// </summary>
        static CanvasGroup _fade;
        /// <summary>
        /// Placement passes left before the panel is shown regardless. While it is above zero,
        /// Refresh places every frame instead of every 0.05 seconds.
        /// </summary>
        static int _settle;
        /// <summary>
        /// After this unscaled time, a still-moving inventory animation no longer holds the panel
        /// back.
        /// </summary>
        static float _settleBy;
        /// <summary>
        /// Cached Animator of _animatorOf, looked up again only when Moving is asked about a
        /// different InventoryGui.
        /// </summary>
        static Animator _animator;
        static InventoryGui _animatorOf;
        /// <summary>
        /// Hide sets both parts to NaN. The first distance Settle measures is then NaN, which never
        /// compares below its threshold, so that first pass can never count as still.
        /// </summary>
        static Vector2 _lastSpot;
        /// <summary>
        /// Whether the inventory was visible at the last Refresh. Reopening the inventory hides the
        /// panel until it settles.
        /// </summary>
        static bool _wasOpen;
        /// <summary>
        /// Whether a container panel was up at the last Refresh. The bag moves when a chest opens
        /// or closes, so a change hides the panel and drops gamepad focus.
        /// </summary>
        static bool _chestWas;
        /// <summary>
        /// Consecutive placement passes in which the panel moved less than half a unit.
        /// </summary>
        static int _stillFor;
        /// <summary>
        /// True after a placement that found no clear spot. Only a clear placement or a held layout
        /// sets it back to false.
        /// </summary>
        static bool _crowded;

        /// <summary>
        /// Panel position i shows EquipmentSlots.Cells[Order[i]]. Visibility masks use bit i of
        /// this panel order, not the cell index, so the 21 entries fit comfortably in an int.
        /// </summary>
        static readonly int[] Order = { 0, 1, 2, 3, 4, 14, 20, 9, 5, 6, 8, 7, 10, 11, 12, 13, 15, 16, 17, 18, 19 };
        /// <summary>
        /// Parallel to Order: the first eight positions sit in band 0, the next five in band 1, and
        /// the last eight in band 2.
        /// </summary>
        static readonly int[] Band = { 0, 0, 0, 0, 0, 0, 0, 0, 1, 1, 1, 1, 1, 2, 2, 2, 2, 2, 2, 2, 2 };    // worn, carried, quick
        /// <summary>
        /// Localisation keys for the three headings, read again through Loc.T on each placement
        /// pass.
        /// </summary>
        static readonly string[] BandNames = { "slots_band_worn", "slots_band_carried", "slots_band_quick" };

        /// <summary>
        /// Tint of the hint picture in a locked, empty cell. Its alpha is 0.14, against HintColor's
        /// 0.33.
        /// </summary>
        static readonly Color LockColor = new Color(0.66f, 0.61f, 0.52f, 0.14f);
        /// <summary>
        /// These field handles come from SafeAccess. Each use checks them for null, so a missing
        /// game field only turns off the feature that needs it.
        /// </summary>
        static readonly AccessTools.FieldRef<InventoryGrid, Vector2i> GridSelected = SafeAccess.FieldRef<InventoryGrid, Vector2i>("m_selected");
        static readonly AccessTools.FieldRef<InventoryGrid, int> GridHeight = SafeAccess.FieldRef<InventoryGrid, int>("m_height");
        static readonly AccessTools.FieldRef<InventoryGrid, int> GridWidth = SafeAccess.FieldRef<InventoryGrid, int>("m_width");
        /// <summary>
        /// The game's drag-preview object, moved by GhostOverPanel.
        /// </summary>
        static readonly AccessTools.FieldRef<InventoryGui, GameObject> DragGhost = SafeAccess.FieldRef<InventoryGui, GameObject>("m_dragGo");
        // Each layout's measured size, by column count and whether a figure is drawn beside it.
        // Cleared where the slots are respread.
        static readonly Dictionary<int, Vector2> Measured = new Dictionary<int, Vector2>();
        /// <summary>
        /// The "binding" text of each copied element, reused to show the slot's shortcut. Entries
        /// stay null where the element has no such child.
        /// </summary>
        static readonly TMP_Text[] Keys = new TMP_Text[Order.Length];
        /// <summary>
        /// Column count of the layout now applied; Place changes it through Lay.
        /// </summary>
        static int _columns = Columns;
        // Which slot the gamepad is dwelling on, and the bag grid's own selection as we found it,
        // put back when focus leaves.
        static int _pad = -1;
        /// <summary>
        /// Restored to the bag grid by Unfocus. While _pad is -1, no panel cell holds gamepad
        /// focus.
        /// </summary>
        static Vector2i _padFrom;

        static readonly Color FoodEitr = new Color(0.6f, 0.6f, 1f, 1f);    // the bag's own food tints
        static readonly Color FoodHealth = new Color(1f, 0.5f, 0.5f, 1f);
        static readonly Color FoodStamina = new Color(1f, 1f, 0.5f, 1f);
        /// <summary>
        /// Tint of the faint example picture in an empty, unlocked cell.
        /// </summary>
        static readonly Color HintColor = new Color(0.66f, 0.61f, 0.52f, 0.33f);
        // The lip round each cell, part-transparent so the grid behind it still reads as a grid.
        static readonly Color FrameColor = new Color(1f, 0.88f, 0.68f, 0.11f);
        /// <summary>
        /// Background used by Skin when the bag's own framed image cannot be borrowed or would not
        /// fit.
        /// </summary>
        static readonly Color PlainPanel = new Color(0.2f, 0.15f, 0.11f, 0.97f);

        /// <summary>
        /// HintIcon indexes this array, and HintTypes beside it, by the numeric value of
        /// EquipmentSlots.Kind, so the two arrays have the same eleven entries in kind order.
        /// </summary>
        static readonly string[] HintPrefabs = { "HelmetLeather", "ArmorLeatherChest", "ArmorLeatherLegs", "CapeDeerHide", "MegingjordItem", "TrinketBronzeHealth", "CookedMeat", "ArrowWood", "Torch", "Coins", "MP_Backpack" };    // head, chest, legs, cloak, belt, trinket, food, ammo, light, misc, backpack
        /// <summary>
        /// Fallback per kind: when the named prefab is missing, HintIcon takes the first item of
        /// this type that has an icon.
        /// </summary>
        static readonly ItemDrop.ItemData.ItemType[] HintTypes = { ItemDrop.ItemData.ItemType.Helmet, ItemDrop.ItemData.ItemType.Chest, ItemDrop.ItemData.ItemType.Legs, ItemDrop.ItemData.ItemType.Shoulder, ItemDrop.ItemData.ItemType.Utility, ItemDrop.ItemData.ItemType.Trinket, ItemDrop.ItemData.ItemType.Consumable, ItemDrop.ItemData.ItemType.Ammo, ItemDrop.ItemData.ItemType.Torch, ItemDrop.ItemData.ItemType.Misc, ItemDrop.ItemData.ItemType.Utility };
        /// <summary>
        /// Icons found so far, by kind. Entries stay null until a lookup succeeds.
        /// </summary>
        static readonly Sprite[] HintIcons = new Sprite[HintPrefabs.Length];
        // The game's own actions, looked up once.
        static readonly Action<InventoryGui, InventoryGrid, ItemDrop.ItemData, Vector2i, InventoryGrid.Modifier> SelectItem = SafeAccess.Call<Action<InventoryGui, InventoryGrid, ItemDrop.ItemData, Vector2i, InventoryGrid.Modifier>>(typeof(InventoryGui), "OnSelectedItem");
        static readonly Action<InventoryGui, InventoryGrid, ItemDrop.ItemData, Vector2i> RightClickItem = SafeAccess.Call<Action<InventoryGui, InventoryGrid, ItemDrop.ItemData, Vector2i>>(typeof(InventoryGui), "OnRightClickItem");
        /// <summary>
        /// The item the game is dragging. Fill greys that item's icon.
        /// </summary>
        static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem = SafeAccess.FieldRef<InventoryGui, ItemDrop.ItemData>("m_dragItem");
        /// <summary>
        /// Elements, Hints, Labels and Keys all run parallel to Order; Heads and Rules have one
        /// entry per band.
        /// </summary>
        static readonly InventoryElement[] Elements = new InventoryElement[Order.Length];
        static readonly Image[] Hints = new Image[Order.Length];
        static readonly TMP_Text[] Labels = new TMP_Text[Order.Length];
        static readonly TMP_Text[] Heads = new TMP_Text[Bands];
        static readonly Image[] Rules = new Image[Bands];
        /// <summary>
        /// Starting well below any real frame number makes the first Refresh see a gap of more than
        /// two frames, and so it hides the panel.
        /// </summary>
        static int _lastFrame = -10;    // which frame we last drew

        /// <summary>
        /// Mask of the cells laid out last. -1 can never equal a real mask here (bit 31 is never
        /// set), so the first Refresh always lays out.
        /// </summary>
        static int _shown = -1;

        /// <summary>
        /// The game's static current tooltip and its shown object, read by LetCursorThrough.
        /// </summary>
        static readonly AccessTools.FieldRef<UITooltip> TipOwner = SafeAccess.StaticFieldRef<UITooltip>(typeof(UITooltip), "m_current");
        static readonly AccessTools.FieldRef<GameObject> TipShown = SafeAccess.StaticFieldRef<GameObject>(typeof(UITooltip), "m_tooltip");
        /// <summary>
        /// The tooltip object already made click-through, so each shown tooltip is changed only
        /// once.
        /// </summary>
        static GameObject _passedTip;

        // Each keyboard shortcut's label, built once.
        static readonly Dictionary<ConfigEntry<KeyboardShortcut>, string> KeyLabels = new Dictionary<ConfigEntry<KeyboardShortcut>, string>();
        /// <summary>
        /// Subscribes ForgetKeyLabels once per entry. It stays filled when KeyLabels is cleared, so
        /// handlers never pile up.
        /// </summary>
        static readonly HashSet<ConfigEntryBase> KeyHooked = new HashSet<ConfigEntryBase>();
        // What a stack of however many out of the most it holds reads as, and what a quality of
        // that many reads as, kept for as long as they stay the same. Bounded.
        static readonly Dictionary<long, string> AmountText = new Dictionary<long, string>();
        /// <summary>
        /// Holds at most 65 entries before it is cleared.
        /// </summary>
        static readonly Dictionary<int, string> QualityText = new Dictionary<int, string>();

        /// <summary>
        /// Read-only views of the built parts for other code. All are null until Build succeeds.
        /// The arrays are the shared live arrays, so their entries become null again after Remove.
        /// </summary>
        internal static RectTransform LayoutRect => _panel;
        internal static TMP_Text TitleText => _title;
        internal static Image TitleRule => _titleRule;
        internal static TMP_Text[] HeadTexts => Heads;
        internal static Image[] RuleLines => Rules;
        internal static TMP_Text[] SlotLabels => Labels;
        internal static TMP_Text[] KeyTexts => Keys;
        internal static InventoryElement[] SlotElements => Elements;

        /// <summary>
        /// Set by the first error in drawing or opening. Later errors are not logged, and Remove
        /// leaves it set.
        /// </summary>
        static bool _failed;
        /// <summary>
        /// The InventoryGui whose build failed. Refresh does not try again for that instance; a new
        /// one, as with the next world, gets a fresh attempt.
        /// </summary>
        static InventoryGui _gaveUpOn;

        /// <summary>
        /// Hands out the portrait box only when the panel is built for this very gui, the slots are
        /// on, and the applied layout includes a portrait; otherwise returns null.
        /// </summary>
        internal static RectTransform PortraitFor(InventoryGui gui) {
            return !(_portrait == null || _panel == null || _slotsOff || !_withPortrait || gui == null || _owner != gui) ? _portrait : null;
        }

        /// <summary>
        /// Cell pitch copied from the bag grid's element space. While it is zero (before Build, or
        /// after Remove), Lay does nothing and returns a zero size.
        /// </summary>
        static float _space;
        /// <summary>
        /// Held() as of the last Sized call. Refresh compares it with the current value to spot
        /// when the layout editor opens or closes.
        /// </summary>
        static bool _held;
        /// <summary>
        /// Place allows at most three changes of shape or portrait within a one-second window;
        /// _reshapes counts them.
        /// </summary>
        static float _reshapeWindow;
        static int _reshapes;
        /// <summary>
        /// While the layout is held, the panel stays at _pin, captured on the first held pass just
        /// right of the bag.
        /// </summary>
        static bool _pinned;
        static Vector2 _pin;
        /// <summary>
        /// The size last given to Sized, reused to reattach scaling when the held state flips.
        /// </summary>
        static Vector2 _design;
        /// <summary>
        /// Panel size from Build, the base for PanelScale.Wanted in Place.
        /// </summary>
        static Vector2 _reference;

        /// <summary>
        /// True while the build has failed for the inventory instance now in use.
        /// </summary>
        internal static bool Down => _gaveUpOn != null && _gaveUpOn == InventoryGui.instance;

        /// <summary>
        /// Runs after the game's own UpdateInventory. The try keeps a failure from escaping into
        /// the game's update; Refresh is still attempted every frame after one.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(InventoryGui), "UpdateInventory")]
        static void Draw(InventoryGui __instance, Player player) {
            try {
                Refresh(__instance, player);
            } catch (Exception error) {
                if (!_failed) {
                    _failed = true;
                    Plugin.Log.LogError("The equipment panel tripped up. The game carries on, and this is only logged once. " + error);
                }
            }
        }

        /// <summary>
        /// Each frame: hide when slots are off, build if needed, hide again on reopen or chest
        /// change, lay out when the visible set changes, place on a timer, then fill every shown
        /// cell.
        /// </summary>
        static void Refresh(InventoryGui gui, Player player) {
            if (gui == null || player == null) return;
            // A negative reserved row means the inventory has no slot rows, so there is nothing
            // for the panel to show.
            _slotsOff = EquipmentSlots.ReservedFrom(player.GetInventory()) < 0;
            // Gamepad focus is handed back before hiding, so the bag grid is not left without a
            // selection.
            if (_slotsOff || Ui.FullWindowOpen()) {
                Unfocus(gui);
                if (_panel != null && _panel.gameObject.activeSelf) _panel.gameObject.SetActive(false);
                return;
            }

            if (_panel == null || _owner != gui) {
                // A failed build is not retried every frame, since GiveUp has already moved the
                // slots into the bag.
                if (_gaveUpOn == gui) return;    // asked for once, for the world this belongs to
                string trouble = null;
                // Build returns null on success or a message. A throw removes whatever it had
                // built, so _panel ends up null and GiveUp runs.
                try { trouble = Build(gui); }
                catch (Exception error) { Remove(); trouble = "Building it threw an error: " + error; }
                if (_panel == null) { GiveUp(gui, player, trouble); return; }
            }
            // Reopening, or a gap of more than two frames (last drawn at frame 100, now 103),
            // restarts the settle so the panel does not flash at a stale spot.
            bool up = InventoryGui.IsVisible();
            if (up && (!_wasOpen || Time.frameCount - _lastFrame > 2)) Hide();
            // Uses activeInHierarchy, so a container panel under a hidden parent counts as closed.
            bool chest = gui.m_container != null && gui.m_container.gameObject.activeInHierarchy;
            if (up && chest != _chestWas) { Unfocus(gui); Hide(); }
            _chestWas = chest;
            _wasOpen = up;
            _lastFrame = Time.frameCount;
            // First showing after being turned off: place on this very pass and start hidden.
            if (!_panel.gameObject.activeSelf) { _panel.gameObject.SetActive(true); _nextPlace = 0f; Hide(); }
            // Moved to the last sibling so it draws over the bag and the other inventory panels.
            if (_panel.GetSiblingIndex() != _panel.parent.childCount - 1) _panel.SetAsLastSibling();

            // Bit i is set when the cell at panel position i is shown, or still holds an item even
            // though it is not shown, so nothing held is ever hidden.
            int mask = 0;
            for (int i = 0; i < Order.Length; i++) {
                EquipmentSlots.Cell c = EquipmentSlots.Cells[Order[i]];
                if (Elements[i] == null) continue;

                if (EquipmentSlots.Shown(c) || EquipmentSlots.ItemIn(c) != null) mask |= 1 << i;
            }
            bool portrait = CharacterPreview.Wanted;
            // Spread also records the new mask and portrait choice, so this runs only on an actual
            // change.
            if (mask != _shown || portrait != _wantPortrait) { _wantPortrait = portrait; Spread(mask, portrait); }
            // The focused cell was just hidden, so focus returns to the bag.
            if (_pad >= 0 && (mask & (1 << (_pad))) == 0) Unfocus(gui);
            // Entering or leaving the layout editor reattaches scaling with the same design size.
            if (Held() != _held) Sized(_design);

            // Placement runs at most every 0.05 seconds, but every frame while a settle is pending
            // (at least 20 frames after Hide).
            if (_settle > 0 || Time.unscaledTime >= _nextPlace) {
                _nextPlace = Time.unscaledTime + 0.05f;
                // Texts are set here rather than in Build, so a language change shows within one
                // placement pass.
                if (_title != null) _title.text = Loc.T("slots_title");
                for (int i = 0; i < Bands; i++) if (Heads[i] != null) Heads[i].text = Loc.T(BandNames[i]);
                // Forces layout first, so the bounds Place reads match this frame's rects.
                if (_settle > 0) Canvas.ForceUpdateCanvases();
                Place(gui);
                Settle();
            }

            // Null when the field handle is missing. Fill then never greys an icon.
            ItemDrop.ItemData held = DragItem != null ? DragItem(gui) : null;
            for (int i = 0; i < Order.Length; i++) {
                EquipmentSlots.Cell c = EquipmentSlots.Cells[Order[i]];
                InventoryElement element = Elements[i];
                if (element == null) continue;

                ItemDrop.ItemData item = EquipmentSlots.ItemIn(c);
                bool on = EquipmentSlots.Enabled(c);
                bool shown = (mask & (1 << i)) != 0;

                // Each toggle happens only on a change, so a steady panel does not toggle objects
                // every frame.
                if (element.gameObject.activeSelf != shown) element.gameObject.SetActive(shown);
                if (Labels[i] != null && Labels[i].gameObject.activeSelf != shown) Labels[i].gameObject.SetActive(shown);
                if (!shown) continue;

                if (Labels[i] != null) Labels[i].text = Loc.T(c.Label);
                bool locked = EquipmentSlots.Locked(c);
                // The shortcut is hidden on locked cells and where no key is bound. Text is
                // assigned only when it differs, so unchanged text is not set again each frame.
                if (Keys[i] != null) {
                    string key = KeyLabel(EquipmentSlots.KeyFor(c.Kind, c.Index));
                    bool say = key != null && !locked;
                    if (Keys[i].enabled != say) Keys[i].enabled = say;
                    if (say && Keys[i].text != key) Keys[i].text = key;
                }
                // The element's own selection frame marks the gamepad-focused cell.
                if (element.m_selected != null && element.m_selected.activeSelf != (i == _pad)) element.m_selected.SetActive(i == _pad);

                Fill(gui, element, Hints[i], c, item, player, held, on, locked, i == _pad);
            }
            // Runs after the cells are filled, once any tooltip they own has been shown.
            LetCursorThrough();
        }

        /// <summary>
        /// When the game's current tooltip belongs to one of the panel's cells, gives its shown
        /// object a CanvasGroup that neither blocks raycasts nor takes input, so the pointer still
        /// reaches the cells under it. Tooltips owned by other elements are left alone.
        /// </summary>
        static void LetCursorThrough() {
            if (TipOwner == null || TipShown == null) return;
            GameObject shown = TipShown();
            UITooltip owner = TipOwner();
            if (shown == null || owner == null || shown == _passedTip) return;
            bool ours = false;
            for (int i = 0; i < Elements.Length; i++) {
                if (Elements[i] != null && Elements[i].m_tooltip == owner) { ours = true; break; }
            }
            if (!ours) return;
            _passedTip = shown;
            CanvasGroup g = shown.GetComponent<CanvasGroup>();
            if (g == null) g = shown.AddComponent<CanvasGroup>();
            g.blocksRaycasts = false;
            g.interactable = false;
        }

        /// <summary>
        /// Caches per entry, including a null result for an entry with no main key: TryGetValue
        /// then finds the stored null and returns it. Any change to a hooked entry clears every
        /// cached label, not just that entry's.
        /// </summary>
        internal static string KeyLabel(ConfigEntry<KeyboardShortcut> entry) {
            if (entry == null) return null;
            string label;
            if (KeyLabels.TryGetValue(entry, out label)) return label;
            if (KeyHooked.Add(entry)) entry.SettingChanged += ForgetKeyLabels;
            label = MakeKeyLabel(entry);
            KeyLabels[entry] = label;
            return label;
        }

        static void ForgetKeyLabels(object sender, EventArgs e) { KeyLabels.Clear(); }

        /// <summary>
        /// Packs the stack into the high 32 bits and the maximum into the low ones. The uint cast
        /// keeps a negative maximum from sign-extending over the stack: stack 12 of 50 gives (12
        /// &lt;&lt; 32) | 50 and reads "12/50". The check runs before inserting, so the cache
        /// reaches 513 entries before it is emptied.
        /// </summary>
        static string Amount(int stack, int most) {
            long key = ((long) stack << 32) | (uint) most;
            string text;
            if (!AmountText.TryGetValue(key, out text)) {
                if (AmountText.Count > 512) AmountText.Clear();
                text = stack + "/" + most;
                AmountText[key] = text;
            }
            return text;
        }

        /// <summary>
        /// Same caching as Amount, emptied once it holds more than 64 entries.
        /// </summary>
        static string Quality(int quality) {
            string text;
            if (!QualityText.TryGetValue(quality, out text)) {
                if (QualityText.Count > 64) QualityText.Clear();
                text = quality.ToString();
                QualityText[quality] = text;
            }
            return text;
        }

        // The first modifier before the key itself.
        static string MakeKeyLabel(ConfigEntry<KeyboardShortcut> entry) {
            // Bound to nothing gives no label, so Refresh hides the cell's key text.
            KeyboardShortcut shortcut = entry.Value;
            if (shortcut.MainKey == KeyCode.None) return null;
            string result = Short(shortcut.MainKey);
            // Only the first modifier the shortcut enumerates is kept: Shift plus Alpha3 reads
            // "Shift 3".
            foreach (KeyCode modifier in shortcut.Modifiers) { result = Short(modifier) + " " + result; break; }
            return result;
        }

        /// <summary>
        /// Shortens key names for a small cell: left and right Alt, Ctrl and Shift merge, Alpha1
        /// gives "1", Keypad5 gives "N5", and JoystickButton2 gives "Pad 2". A bare "Alpha" or
        /// "Keypad" keeps its full name.
        /// </summary>
        static string Short(KeyCode key) {
            switch (key) {
                case KeyCode.LeftAlt:
                case KeyCode.RightAlt:
                    return "Alt";
                case KeyCode.LeftControl:
                case KeyCode.RightControl:
                    return "Ctrl";
                case KeyCode.LeftShift:
                case KeyCode.RightShift:
                    return "Shift";
                default:
                    string name = key.ToString();
                    if (name.StartsWith("Alpha", StringComparison.Ordinal) && name.Length > 5) return name.Substring(5);
                    if (name.StartsWith("Keypad", StringComparison.Ordinal) && name.Length > 6) return "N" + name.Substring(6);
                    if (name.StartsWith("JoystickButton", StringComparison.Ordinal)) return "Pad " + name.Substring(14);
                    return name;
            }
        }

        /// <summary>
        /// An empty cell shows its kind's faint picture and a tooltip about the slot. A filled cell
        /// mirrors the bag element's icon, durability, equipped, queued, no-teleport, food, quality
        /// and stack markers, so both views read alike.
        /// </summary>
        static void Fill(InventoryGui gui, InventoryElement element, Image hint, EquipmentSlots.Cell cell,
            ItemDrop.ItemData item, Player player, ItemDrop.ItemData dragged, bool enabled, bool locked, bool focused) {
            EquipmentSlots.Kind kind = cell.Kind;

            // An item without shared data is drawn as an empty cell.
            if (item == null || item.m_shared == null) {
                if (hint != null) {
                    Sprite picture = HintIcon(kind);
                    hint.sprite = picture;
                    hint.color = locked ? LockColor : HintColor;
                    // A kind with no icon found shows no picture, rather than a blank white
                    // square.
                    hint.enabled = picture != null;
                }
                Set(element.m_icon, false); Set(element.m_amount, false); Set(element.m_quality, false);
                Set(element.m_equiped, false); Set(element.m_queued, false); Set(element.m_noteleport, false); Set(element.m_food, false);
                if (element.m_durability != null) element.m_durability.gameObject.SetActive(false);
                // Tooltip topics are tried in order: locked first, so a locked cell always
                // explains its lock, then trinket, side utility, backpack and misc. Any other kind
                // gets an empty tooltip.
                if (element.m_tooltip != null) {
                    if (locked) element.m_tooltip.Set(Loc.T(cell.Label), EquipmentSlots.LockNote(cell),
                        gui.m_playerGrid != null ? gui.m_playerGrid.m_tooltipAnchor : null, default(Vector2));
                    else if (kind == EquipmentSlots.Kind.Trinket) element.m_tooltip.Set(Loc.T("slots_trinket"), Loc.T("slots_trinket_tip"),
                        gui.m_playerGrid != null ? gui.m_playerGrid.m_tooltipAnchor : null, default(Vector2));
                    else if (EquipmentSlots.Side(cell)) element.m_tooltip.Set(Loc.T("slots_utility2"), Loc.T("slots_utility2_tip"),
                        gui.m_playerGrid != null ? gui.m_playerGrid.m_tooltipAnchor : null, default(Vector2));
                    else if (kind == EquipmentSlots.Kind.Backpack) element.m_tooltip.Set(Loc.T("slots_backpack"), Loc.T("slots_backpack_tip"),
                        gui.m_playerGrid != null ? gui.m_playerGrid.m_tooltipAnchor : null, default(Vector2));
                    else if (kind == EquipmentSlots.Kind.Misc) element.m_tooltip.Set(Loc.T(cell.Label), Loc.T("slots_misc_tip"),
                        gui.m_playerGrid != null ? gui.m_playerGrid.m_tooltipAnchor : null, default(Vector2));
                    else element.m_tooltip.m_text = element.m_tooltip.m_topic = "";
                }
                // Empty cells never show the favourite frame.
                Favourites.ShowFrame(element, false);
                return;
            }
            if (hint != null) hint.enabled = false;

            if (element.m_icon != null) {
                element.m_icon.enabled = true;
                element.m_icon.sprite = item.GetIcon();
                // Grey while dragged, faded where the slot is disabled.
                Color tint = item == dragged ? Color.grey : Color.white;
                // Only the alpha drops, so a dragged item in a disabled cell is grey and half
                // transparent.
                if (!enabled) { tint.a = 0.5f; }
                element.m_icon.color = tint;
            }

            // The bar shows only for items that wear and have lost some durability.
            bool worn = item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability();
            if (element.m_durability != null) element.m_durability.gameObject.SetActive(worn);
            if (worn && element.m_durability != null) {
                // A broken item shows a full bar that blinks: red while sin(time * 10) is
                // positive, transparent otherwise, about 0.63 seconds per cycle.
                if (item.m_durability <= 0f) {
                    element.m_durability.SetValue(1f);
                    element.m_durability.SetColor(Mathf.Sin(Time.time * 10f) > 0f ? Color.red : new Color(0f, 0f, 0f, 0f));
                } else {
                    element.m_durability.SetValue(item.GetDurabilityPercentage());
                    element.m_durability.ResetColor();
                }
            }

            // Marked as equipped when the game says so, when the side-utility item worn sits in a
            // side cell, or when a backpack kind holds a backpack. The && parts bind before the
            // ||.
            Set(element.m_equiped, item.m_equipped || item == SideUtility.Worn && EquipmentSlots.Side(cell) || (kind == EquipmentSlots.Kind.Backpack && Backpack.Is(item)));
            Set(element.m_queued, player.IsEquipActionQueued(item));
            bool pierce = Plugin.PortalsCarryEverything != null && Plugin.PortalsCarryEverything.Value;
            // The no-teleport mark shows for items never carried, or for non-teleportable ones
            // unless portals carry everything. The world key TeleportAll hides it, and so does a
            // missing ZoneSystem.
            Set(element.m_noteleport, (PortalTravel.NeverCarried(item) || (!pierce && !item.m_shared.m_teleportable)) && ZoneSystem.instance != null && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.TeleportAll));

            ItemDrop.ItemData.SharedData s = item.m_shared;
            // Food tint: eitr when both health and stamina are under half the eitr; health when
            // stamina is under half the health; stamina when health is under half the stamina;
            // otherwise white. Health 10, stamina 40, eitr 0 fails the first two tests and passes
            // the third (10 < 20), so it tints as stamina.
            if (element.m_food != null && s.m_itemType == ItemDrop.ItemData.ItemType.Consumable) {
                if (s.m_food > 0f || s.m_foodStamina > 0f || s.m_foodEitr > 0f) {
                    element.m_food.enabled = true;
                    if (s.m_food < s.m_foodEitr / 2f && s.m_foodStamina < s.m_foodEitr / 2f) element.m_food.color = FoodEitr;
                    else if (s.m_foodStamina < s.m_food / 2f) element.m_food.color = FoodHealth;
                    else if (s.m_food < s.m_foodStamina / 2f) element.m_food.color = FoodStamina;
                    else element.m_food.color = Color.white;
                } else Set(element.m_food, false);
            } else Set(element.m_food, false);

            // Quality shows only on items that can be upgraded, and the stack count only on
            // stackable ones.
            Set(element.m_quality, s.m_maxQuality > 1);
            if (element.m_quality != null && s.m_maxQuality > 1) element.m_quality.text = Quality(item.m_quality);
            Set(element.m_amount, s.m_maxStackSize > 1);
            if (element.m_amount != null && s.m_maxStackSize > 1) element.m_amount.text = Amount(item.m_stack, s.m_maxStackSize);

            // The full tooltip text is rebuilt only for the focused or hovered cell, not for every
            // cell each frame.
            if (element.m_tooltip != null && gui.m_playerGrid != null && (focused || Hovering(element)))
                element.m_tooltip.Set(s.m_name, item.GetTooltip(), gui.m_playerGrid.m_tooltipAnchor, default(Vector2));
            Favourites.ShowFrame(element, Favourites.Is(item));
        }

        static void Set(Behaviour part, bool on) { if (part != null) part.enabled = on; }

        // Whether the pointer is over the slot.
        static bool Hovering(InventoryElement element) {
            // Tests ZInput's pointer position, taken into the slot's local space, against the
            // slot's rect.
            RectTransform rect = element.GetElementRectTransform();
            if (rect == null) return false;
            Vector2 local = rect.InverseTransformPoint(ZInput.pointerPosition);
            return rect.rect.Contains(local);
        }

        // The item in a slot the pointer is over, or null.
        internal static ItemDrop.ItemData Hovered() {
            if (_panel == null || !_panel.gameObject.activeInHierarchy) return null;
            for (int i = 0; i < Order.Length; i++) {
                InventoryElement element = Elements[i];
                if (element != null && element.gameObject.activeSelf && Hovering(element)) return EquipmentSlots.ItemIn(EquipmentSlots.Cells[Order[i]]);
            }
            return null;
        }

        /// <summary>
        /// Looks the kind up in the named prefab first, then in the first item of the matching
        /// type. Nothing is found before ObjectDB exists; a miss is not stored, so the lookup runs
        /// again on later frames.
        /// </summary>
        static Sprite HintIcon(EquipmentSlots.Kind kind) {
            int i = (int) kind;
            if (i < 0 || i >= HintIcons.Length) return null;
            Sprite cached = HintIcons[i];
            if (cached != null) return cached;
            if (ObjectDB.instance == null) return null;
            Sprite found = IconOf(ObjectDB.instance.GetItemPrefab(HintPrefabs[i]));
            if (found == null) found = FirstOfType(HintTypes[i]);
            if (found != null) HintIcons[i] = found;    // a miss is asked again rather than remembered
            return found;
        }

        // From an item's own prefab.
        static Sprite IconOf(GameObject prefab) {
            // The first icon of the prefab's shared item data. A prefab without an ItemDrop yields
            // null.
            ItemDrop.ItemData.SharedData shared = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
            return shared != null && shared.m_icons != null && shared.m_icons.Length > 0 ? shared.m_icons[0] : null;
        }

        // The first item of that type that has an icon.
        static Sprite FirstOfType(ItemDrop.ItemData.ItemType type) {
            // Walks ObjectDB in its own order, so which item's icon is picked depends on that
            // order.
            ObjectDB instance = ObjectDB.instance;
            if (instance == null || instance.m_items == null) return null;
            foreach (GameObject prefab in instance.m_items) {
                ItemDrop.ItemData.SharedData shared = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                if (shared == null || shared.m_itemType != type) continue;

                Sprite found = IconOf(prefab);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Borrows the bag's background only when it is a framed (nine-sliced) sprite of near-grey
        /// colour; otherwise returns null, and Skin falls back to the plain panel.
        /// </summary>
        static Image FindBackground(RectTransform player) {
            Transform transform = player.Find(BagBackground);
            Image found = transform != null ? transform.GetComponent<Image>() : null;
            return Framed(found) && Untinted(found.color) ? found : null;
        }

        /// <summary>
        /// A non-zero sprite border is what lets the image be sliced without stretching its
        /// corners.
        /// </summary>
        static bool Framed(Image image) {
            return image != null && image.sprite != null && image.sprite.border != Vector4.zero;
        }

        /// <summary>
        /// Needs alpha above 0.5 and every pair of colour channels within 0.1 of each other: (0.5,
        /// 0.5, 0.5, 1) passes, while (0.6, 0.4, 0.4, 1) fails because red and green differ by 0.2.
        /// </summary>
        static bool Untinted(Color color) {
            return color.a > 0.5f && Mathf.Abs(color.r - color.g) < 0.1f && Mathf.Abs(color.g - color.b) < 0.1f && Mathf.Abs(color.r - color.b) < 0.1f;
        }

        /// <summary>
        /// The left and right borders together must be narrower than the room, and the top and
        /// bottom together shorter, or the sliced edges would overlap.
        /// </summary>
        static bool Roomy(Sprite sprite, Vector2 room) {
            Vector4 border = sprite.border;
            return border.x + border.z < room.x && border.y + border.w < room.y;
        }

        // Copies the bag's background onto ours, or a plain panel where it has no room.
        static void Skin(Image target, Image source, Vector2 room) {
            if (target == null) return;
            if (source == null || source.sprite == null || !Roomy(source.sprite, room)) {
                target.sprite = null;
                target.type = Image.Type.Simple;
                target.material = null;
                target.color = PlainPanel;
                return;
            }
            target.sprite = source.sprite;
            target.type = Image.Type.Sliced;
            target.fillCenter = true;
            target.material = source.material;
            target.color = source.color;
        }

        /// <summary>
        /// Tears down any previous panel, then copies the bag grid's element prefab once per Order
        /// entry and adds the title, band headings, labels and portrait box. Returns null on
        /// success, or a message after removing everything built so far.
        /// </summary>
        static string Build(InventoryGui gui) {
            Remove();
            InventoryGrid grid = gui.m_playerGrid;
            RectTransform player = gui.m_player;
            if (grid == null || grid.m_elementPrefab == null) return "The inventory screen has no bag grid to copy slots from.";
            // The panel must share the bag panel's parent, since positions are worked out in that
            // parent's space.
            if (player == null || !(player.parent is RectTransform parent)) return "The inventory screen has no bag panel to sit beside.";

            float space = grid.m_elementSpace;
            _space = space;
            _shown = -1;
            // A first guess for four columns and three bands. With a space of 70 it is 300 by 54 +
            // 3 * 98 = 348. It becomes _reference for scaling, and Lay replaces the actual size.
            float width = 10f + (4f * space) + 10f;
            float height = 54f + (3f * (space + 4f + Label + RuleGap));

            var backing = new GameObject("CysaRaEquipment", typeof(RectTransform), typeof(Image));
            var rect = (RectTransform) backing.transform;
            rect.SetParent(parent, false);
            rect.SetAsLastSibling();
            // The anchors sit at the parent's centre and the pivot at the top-left, so
            // anchoredPosition is the top-left corner measured from the parent's centre, which is
            // what Place computes.
            rect.anchorMin = new Vector2(0.5f, 0.5f); rect.anchorMax = new Vector2(0.5f, 0.5f); rect.pivot = new Vector2(0f, 1f);
            rect.sizeDelta = new Vector2(width, height);
            // The room tested is about one band high, so a background with very deep borders falls
            // back to the plain colour.
            if (backing.TryGetComponent(out Image image)) Skin(image, FindBackground(player), new Vector2(width, 54f + space + 4f + Label));
            _panel = rect;
            _owner = gui;
            // Hidden from the start, so the panel is not seen before its first placement settles.
            _fade = backing.AddComponent<CanvasGroup>();
            Hide();

            TMP_Text template = null;
            for (int i = 0; i < Order.Length; i++) {
                GameObject instance = UnityEngine.Object.Instantiate(grid.m_elementPrefab, rect);
                instance.name = "CysaRaSlot" + i;
                var position = (RectTransform) instance.transform;
                position.anchorMin = new Vector2(0f, 1f);
                position.anchorMax = new Vector2(0f, 1f);
                position.pivot = new Vector2(0.5f, 0.5f);
                // A provisional spot; Lay moves every cell once the mask is known.
                position.anchoredPosition = new Vector2(10f + (space * 0.5f), -10f);

                // Icon, drop-focus image and button are all used below; without them the whole
                // panel is dropped.
                if (!instance.TryGetComponent(out InventoryElement element) || element.m_icon == null || element.m_dropFocus == null || element.m_button == null) {
                    Remove();
                    return "The bag's slot template is missing parts the panel copies.";
                }
                // Grid coordinates as if in four columns, whatever the shape Lay later chooses.
                element.Initialize(i % Columns, i / Columns);

                Transform bindingPart = instance.transform.Find("binding");
                TMP_Text bindingText = bindingPart != null ? bindingPart.GetComponent<TMP_Text>() : null;
                // Kept off until Refresh finds a bound key; truncated on one line so long
                // shortcuts stay inside the cell.
                if (bindingText != null) { bindingText.enabled = false; bindingText.textWrappingMode = TextWrappingModes.NoWrap; bindingText.overflowMode = TextOverflowModes.Truncate; }
                Keys[i] = bindingText;

                if (element.m_selected != null) element.m_selected.SetActive(false);
                // Stack text may shrink to half its size (never below 6) so counts like "123/500"
                // fit the cell.
                if (element.m_amount != null) { float grown = element.m_amount.fontSize; element.m_amount.enableAutoSizing = true; element.m_amount.fontSizeMax = grown; element.m_amount.fontSizeMin = Mathf.Max(6f, grown * 0.5f); element.m_amount.overflowMode = TextOverflowModes.Truncate; }

                Engrave(element);
                // The hint is a copy of the icon, placed at the icon's sibling index so it draws
                // beneath the real icon.
                GameObject mark = UnityEngine.Object.Instantiate(element.m_icon.gameObject, element.m_icon.transform.parent, false);
                mark.name = "CysaRaHint";
                Image hint = mark.GetComponent<Image>();
                hint.raycastTarget = false;    // our slot button still catches everything the game's icon used to
                hint.color = HintColor;
                hint.enabled = false;
                ((RectTransform) mark.transform).SetSiblingIndex(element.m_icon.transform.GetSiblingIndex());
                Hints[i] = hint;

                // The for-loop variable is shared by every closure; this copy gives each cell's
                // handlers their own index.
                int captured = i;
                UIInputHandler input = instance.GetComponentInChildren<UIInputHandler>();
                if (input != null) {
                    // Appended to whatever handlers the copied input handler already has.
                    input.m_onLeftDown = (Action<UIInputHandler>) Delegate.Combine(input.m_onLeftDown, (Action<UIInputHandler>) delegate { LeftDown(captured); });
                    input.m_onRightDown = (Action<UIInputHandler>) Delegate.Combine(input.m_onRightDown, (Action<UIInputHandler>) delegate { RightDown(captured); });
                }
                Elements[i] = element;
                // The first element's stack text becomes the font template for every label the
                // panel adds.
                if (template == null) template = element.m_amount;
            }

            if (template == null) { Remove(); return "The bag's slot template has no text to copy."; }
            _title = Text(template, rect, new Vector2(width - 20f, Title), new Vector2(width * 0.5f, -10f));
            _title.enableAutoSizing = false;
            // Autosizing is turned off so the title keeps a fixed size 1.25 times the template's.
            // The weight readout supplies its font, colour and style when present.
            _title.fontSize = template.fontSize * 1.25f;
            if (gui.m_weight != null) { _title.font = gui.m_weight.font; _title.color = gui.m_weight.color; _title.fontStyle = gui.m_weight.fontStyle; }
            _title.text = Loc.T("slots_title");
            Color markTint = _title.color;
            // Accent colours come from the title's colour at set alphas: 0.4 for the title rule,
            // 0.85 for headings, 0.2 for band rules, 0.72 for cell names, 0.25 for the portrait
            // box.
            _titleRule = Line(rect, width - 20f, new Color(markTint.r, markTint.g, markTint.b, 0.4f));

            for (int i = 0; i < Bands; i++) {
                // Headings are pinned by their top-left corner and left-aligned, unlike the
                // centred labels.
                TMP_Text head = Text(template, rect, new Vector2(width - 20f, Head), new Vector2(10f, -10f));
                ((RectTransform) head.transform).pivot = new Vector2(0f, 1f);
                head.alignment = TextAlignmentOptions.Left;
                head.font = _title.font;
                head.fontStyle = _title.fontStyle;
                head.color = new Color(markTint.r, markTint.g, markTint.b, 0.85f);
                head.enableAutoSizing = false;
                head.fontSize = template.fontSize;
                Heads[i] = head;
                Rules[i] = Line(rect, width - 20f, new Color(markTint.r, markTint.g, markTint.b, 0.2f));
            }

            for (int i = 0; i < Order.Length; i++) {
                TMP_Text label = Text(template, rect, new Vector2(space, Label), new Vector2(10f + (space * 0.5f), -10f));
                label.color = new Color(markTint.r, markTint.g, markTint.b, 0.72f);
                Labels[i] = label;
            }

            // The preview's cradle (CharacterPreview).
            var portBox = new GameObject("CysaRaPortrait", typeof(RectTransform), typeof(Image));
            var port = (RectTransform) portBox.transform;
            port.SetParent(rect, false);
            port.anchorMin = new Vector2(0f, 1f);
            port.anchorMax = new Vector2(0f, 1f);
            port.pivot = new Vector2(0f, 1f);
            // Starts at its least size and stays inactive until Lay shows it.
            port.sizeDelta = new Vector2(space * PortraitLeast * PortraitShape, space * PortraitLeast);
            var cradleImage = portBox.GetComponent<Image>();
            cradleImage.sprite = null;
            cradleImage.color = new Color(markTint.r, markTint.g, markTint.b, 0.25f);
            cradleImage.raycastTarget = false;
            portBox.SetActive(false);
            _portrait = port;
            // Starts just right of the bag, 8 units away and aligned with its top, until the first
            // Place runs.
            Rect beside = Bounds(parent, player);
            rect.anchoredPosition = new Vector2(beside.xMax + 8f, beside.yMax) - parent.rect.center;
            _reference = new Vector2(width, height);
            // Attaches scaling to the build-time size before any layout has run.
            Sized(_reference);
            _nextPlace = 0f;
            return null;
        }

        /// <summary>
        /// Marks the instance as given up, warns once (naming any other loaded mods that change the
        /// inventory screen), puts the slot rows back into the bag and tells the player.
        /// </summary>
        static void GiveUp(InventoryGui gui, Player player, string trouble) {
            _gaveUpOn = gui;
            string others = ForeignSlots.Others();
            string extra = others != null ? " Also loaded and known to change the inventory screen: " + others + ". Try once without it to see whether that is the cause." : "";
            Plugin.Log.LogWarning("The equipment panel could not be built, so its slots show as the bottom rows of your bag until you next load a world. Nothing in them is lost. " + trouble + extra);
            EquipmentSlots.RevealRows(player);
            player.Message(MessageHud.MessageType.TopLeft, Loc.T("slots_panel_failed"));
        }

        /// <summary>
        /// The drop-focus highlight becomes an always-on, faint frame at the back of the cell.
        /// Raycasts are off so it never takes the button's clicks.
        /// </summary>
        static void Engrave(InventoryElement element) {
            Image plate = element.m_dropFocus;
            if (plate == null) return;
            plate.raycastTarget = false;    // the catching is element's button's job, unchanged
            plate.color = FrameColor;
            plate.enabled = true;
            plate.transform.SetSiblingIndex(0);
        }

        /// <summary>
        /// A thin rule, Rule units tall and pinned by its top centre; Lay later sets its width and
        /// spot.
        /// </summary>
        static Image Line(RectTransform parent, float width, Color color) {
            var line = new GameObject("CysaRaRule", typeof(RectTransform), typeof(Image));
            var rect = (RectTransform) line.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.sizeDelta = new Vector2(width, Rule);
            rect.anchoredPosition = new Vector2(10f + (width * 0.5f), -10f);
            var image = line.GetComponent<Image>();
            image.sprite = null;
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Copies the template text as a centred, single-line, non-clicking label, pinned by its
        /// top centre and emptied.
        /// </summary>
        static TMP_Text Text(TMP_Text template, RectTransform parent, Vector2 size, Vector2 top) {
            GameObject instance = UnityEngine.Object.Instantiate(template.gameObject, parent, false);
            instance.name = "CysaRaSlotLabel";
            instance.SetActive(true);
            var rect = (RectTransform) instance.transform;
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.sizeDelta = size;
            rect.anchoredPosition = top;
            TMP_Text text = instance.GetComponent<TMP_Text>();
            text.enabled = true;
            text.raycastTarget = false;
            text.alignment = TextAlignmentOptions.Center;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Ellipsis;
            text.text = "";
            return text;
        }

        static void Put(Component part, Vector2 spot) {
            if (part != null && part.transform is RectTransform rect) rect.anchoredPosition = spot;
        }

        static void Show(Component part, bool on) {
            if (part != null && part.gameObject.activeSelf != on) part.gameObject.SetActive(on);
        }

        /// <summary>
        /// Only a change of mask empties the measurement cache. A portrait change alone keeps it,
        /// since portrait is part of the cache key.
        /// </summary>
        static void Spread(int mask, bool portrait) {
            if (mask != _shown) Measured.Clear();
            _shown = mask;
            _withPortrait = portrait;
            Lay(mask, portrait, _columns, true);
        }

        /// <summary>
        /// Key is columns * 2 plus 1 with a portrait: three columns with a portrait is key 7. A
        /// miss runs Lay in measure-only mode on the current mask.
        /// </summary>
        static Vector2 Measure(int columns, bool portrait) {
            int key = columns * 2 + (portrait ? 1 : 0);
            Vector2 size;
            if (Measured.TryGetValue(key, out size)) return size;
            size = Lay(_shown, portrait, columns, false);
            Measured[key] = size;
            return size;
        }

        // Lays the bands out in that many columns, or only measures them when not applying.
        static Vector2 Lay(int mask, bool portrait, int columns, bool apply) {
            // Does nothing before Build sets the cell space.
            if (_panel == null || _space <= 0f) return Vector2.zero;
            columns = Mathf.Max(1, columns);
            float inner = columns * _space;
            // Worked case: space 70, four columns, all 21 cells, no portrait. Band 0 heads at 44,
            // its eight cells fill two rows and it ends at 256; band 1 ends at 478 and band 2 at
            // 700. That gives 300 by 710.
            float row = _space + LabelGap + Label + RowGap;
            float first = Pad + Title + Rule + RuleGap;
            float y = first;
            float bottom = y;
            for (int band = 0; band < Bands; band++) {
                int count = 0;
                for (int i = 0; i < Order.Length; i++) {
                    if (Band[i] == band && (mask & (1 << i)) != 0) count++;
                }
                if (apply) {
                    // Bands with no visible cells lose their heading and rule, and take no height.
                    Show(Heads[band], count > 0);
                    Show(Rules[band], count > 0);
                }
                if (count == 0) continue;

                if (apply) {
                    Put(Heads[band], new Vector2(Pad, -y));
                    // The rule sits Head units below the heading's top, centred on the cells'
                    // width.
                    Put(Rules[band], new Vector2(Pad + inner * 0.5f, -(y + Head)));
                    Stretch(Rules[band], inner);
                    if (Heads[band] != null) ((RectTransform) Heads[band].transform).sizeDelta = new Vector2(inner, Head);
                }
                y += Head + HeadGap;
                int placed = 0;
                for (int i = 0; i < Order.Length; i++) {
                    if (Band[i] != band || (mask & (1 << i)) == 0) continue;
                    float column = placed % columns;
                    float line = placed / columns;
                    placed++;
                    if (apply) {
                        // Cells are placed by their centres; each label's top sits LabelGap below
                        // its cell's bottom.
                        float x = Pad + _space * (column + 0.5f);
                        Put(Elements[i], new Vector2(x, -(y + line * row + _space * 0.5f)));
                        Put(Labels[i], new Vector2(x, -(y + line * row + _space + LabelGap)));
                    }
                }
                // Rounds up: five cells in four columns need two rows.
                int rows = (count + columns - 1) / columns;
                y += rows * row - RowGap;
                bottom = y;
                y += BandGap;
            }
            float width = Pad * 2f + inner;
            if (portrait && _portrait != null) {
                // The portrait spans the bands' height but never drops below PortraitLeast cells.
                // In the worked case it is 656 tall and round(656 * 0.64) = 420 wide, widening the
                // panel to 300 + 10 + 420 = 730.
                float tall = Mathf.Max(bottom - first, _space * PortraitLeast);
                float wide = Mathf.Round(tall * PortraitShape);
                if (apply) {
                    _portrait.sizeDelta = new Vector2(wide, tall);
                    _portrait.anchoredPosition = new Vector2(Pad * 2f + inner, -first);
                }
                width += Pad + wide;
                bottom = Mathf.Max(bottom, first + tall);
            }
            Vector2 size = new Vector2(width, bottom + Pad);
            // Measuring stops here and touches nothing.
            if (!apply) return size;

            Show(_portrait, portrait && _portrait != null);
            if (_title != null) {
                ((RectTransform) _title.transform).sizeDelta = new Vector2(width - Pad * 2f, Title);
                Put(_title, new Vector2(width * 0.5f, -Pad));
            }
            Put(_titleRule, new Vector2(Pad + (width - Pad * 2f) * 0.5f, -(Pad + Title)));
            Stretch(_titleRule, width - Pad * 2f);
            _panel.sizeDelta = size;
            // The new size feeds scaling, and a placement is asked for on the next pass.
            Sized(size);
            _nextPlace = 0f;
            return size;
        }

        /// <summary>
        /// Keeps the rule's thickness and changes only its width.
        /// </summary>
        static void Stretch(Image line, float width) {
            if (line == null) return;
            RectTransform rect = line.rectTransform;
            rect.sizeDelta = new Vector2(width, rect.sizeDelta.y);
        }

        /// <summary>
        /// True while the layout editor is open or the user has moved the "equipment" element
        /// there; automatic placement then stops.
        /// </summary>
        static bool Held() {
            return HudLayoutEditor.IsOpen || HudLayout.Moved("equipment");
        }

        static void Sized(Vector2 design) {
            if (_panel == null) return;
            _design = design;
            _held = Held();
            // While held, a zero size is attached instead of the design size.
            PanelScale.Attach(_panel, _held ? Vector2.zero : design, 0.5f, null);
        }

        /// <summary>
        /// Chooses a spot, shape and scale next to the bag that avoids the other inventory panels.
        /// Not called while the panel is inactive.
        /// </summary>
        static void Place(InventoryGui gui) {
            var parent = _panel.parent as RectTransform;
            if (parent == null || gui.m_player == null) return;
            Rect whole = parent.rect;
            Rect room = PanelScale.Room(parent);
            Rect bag = Bounds(parent, gui.m_player);
            // The spot is taken once when holding starts and kept until holding ends.
            if (Held()) {
                if (!_pinned) {
                    _pinned = true;
                    _pin = new Vector2(bag.xMax + Gap, bag.yMax) - whole.center;
                }
                _panel.anchoredPosition = _pin;
                _crowded = false;
                return;
            }
            _pinned = false;

            // Space already taken: the bag, plus the character preview when it is showing and
            // pinned.
            var blocked = new List<SlotMath.Box> { Box(bag) };
            if (CharacterPreview.Showing && CharacterPreview.LayoutRect != null && CharacterPreview.Pinned)
                blocked.Add(Box(Bounds(parent, CharacterPreview.LayoutRect)));
            float right = bag.xMax;
            // Stats may push the bag's right edge further out; bagRight keeps that value before
            // the other panels widen it.
            InventoryRoom.Stats(blocked, parent, gui, ref right);
            InventoryRoom.ButtonsOf(blocked, parent, gui.m_player, bag);
            float bagRight = right;
            float bottom = bag.yMin;
            // Crafting, container and item-info panels that are up are blocked. Those judged huge
            // for the room do not push the right edge, and only the container lowers the bottom
            // bound.
            foreach (RectTransform other in new RectTransform[] { gui.m_crafting, gui.m_container, gui.m_info }) {
                if (!InventoryRoom.Up(other)) continue;
                InventoryRoom.Panel(blocked, parent, other, room);
                Rect bounds = Bounds(parent, other);
                if (InventoryRoom.Huge(bounds, room)) continue;
                right = Mathf.Max(right, bounds.xMax);
                if (other == gui.m_container) bottom = Mathf.Min(bottom, bounds.yMin);
            }

            // The scale PanelScale asks for at the build-time size, passed to Fit along with the
            // lower bounds 0.75 and 8.
            float wanted = PanelScale.Wanted(_panel, _reference, 0.5f);
            bool portrait = _wantPortrait;
            SlotMath.Pick pick = SlotMath.Fit(Box(room), Box(bag), bagRight, right, bottom, blocked, Shapes,
                columns => Box(new Rect(Vector2.zero, Measure(columns, portrait))), wanted, 0.75f, 8f);
            // A portrait that leaves no clear spot is dropped before the fit is tried again
            // without it.
            if (portrait && !pick.Clear) {
                portrait = false;
                pick = SlotMath.Fit(Box(room), Box(bag), bagRight, right, bottom, blocked, Shapes,
                    columns => Box(new Rect(Vector2.zero, Measure(columns, false))), wanted, 0.75f, 8f);
            }
            // Reshapes are counted in a one-second window, which reopens only when it has expired
            // and no more than three were used. After a fourth is refused the count stays above
            // three, so later reshapes wait until Hide sets it back to zero.
            if (pick.Columns != _columns || portrait != _withPortrait) {
                if (Time.unscaledTime > _reshapeWindow && _reshapes <= 3) {
                    _reshapeWindow = Time.unscaledTime + 1f;
                    _reshapes = 0;
                }
                if (++_reshapes > 3) return;
                _columns = pick.Columns;
                _withPortrait = portrait;
                Lay(_shown, _withPortrait, _columns, true);
            }
            // Rescales only on a real change, so tiny float drift does not trigger work.
            if (Mathf.Abs(_panel.localScale.x - pick.Scale) > 0.001f) PanelScale.Rescale(_panel, pick.Scale);
            // Fit answers in parent space; the panel is anchored at the parent's centre, so the
            // centre is subtracted.
            _panel.anchoredPosition = new Vector2(pick.Left, pick.Top) - whole.center;
            if (pick.Clear) {
                _crowded = false;
                return;
            }
            // No clear spot: the panel is pulled back on screen, and the report below is given
            // once per crowding, and then only the first time ever.
            PanelScale.KeepOnScreen(_panel, null);
            if (_crowded) return;
            _crowded = true;
            if (_toldRoom) return;
            _toldRoom = true;
            Vector2 size = Measure(_columns, _withPortrait) * pick.Scale;
            // Reports the scale as a share of the wanted one: 0.6 of a wanted 0.8 reads 75
            // percent. Wanted is floored at 0.01 so the division cannot blow up.
            Plugin.Log.LogInfo("The equipment panel could not find a clear spot beside the inventory in any of its shapes, even at "
                + Mathf.RoundToInt(pick.Scale / Mathf.Max(0.01f, wanted) * 100f)
                + " percent of Panel scale, so it sits where it covers the least. Window "
                + Mathf.RoundToInt(room.width) + " by " + Mathf.RoundToInt(room.height)
                + ", bag panel " + Mathf.RoundToInt(bag.width) + " by " + Mathf.RoundToInt(bag.height)
                + ", equipment panel " + Mathf.RoundToInt(size.x) + " by " + Mathf.RoundToInt(size.y)
                + " in " + _columns + " columns. " + Loc.En("slots_panel_crowded"));
            Player local = Player.m_localPlayer;
            if (local != null) local.Message(MessageHud.MessageType.TopLeft, Loc.T("slots_panel_crowded"));
        }

        static SlotMath.Box Box(Rect rect) {
            return new SlotMath.Box(rect.xMin, rect.yMin, rect.width, rect.height);
        }

        /// <summary>
        /// Bottom-left and top-right world corners, taken into the parent's space and reordered, so
        /// a flipped or rotated child still yields a proper rectangle.
        /// </summary>
        static Rect Bounds(RectTransform parent, RectTransform child) {
            Vector3[] corners = new Vector3[4];
            child.GetWorldCorners(corners);
            Vector2 min = parent.InverseTransformPoint(corners[0]);
            Vector2 max = parent.InverseTransformPoint(corners[2]);
            return Rect.MinMaxRect(Mathf.Min(min.x, max.x), Mathf.Min(min.y, max.y), Mathf.Max(min.x, max.x), Mathf.Max(min.y, max.y));
        }

        // Gamepad navigation onto the slots: while the panel is up, directions that run off the
        // bag's edge towards it carry the dwell into the panel, and the game's buttons act on it.
        [HarmonyPrefix, HarmonyPatch(typeof(InventoryGrid), "UpdateGamepad")]
        static bool PadIntoPanel(InventoryGrid __instance) {
            // Returning false skips the game's own grid handling for that frame. On an error focus
            // is dropped and the game's handling runs.
            try {
                return Steer(__instance);
            } catch (Exception error) {
                _pad = -1;
                if (!_padFailed) {
                    _padFailed = true;
                    Plugin.Log.LogError("The equipment panel's controller support tripped up. The game carries on, and this is only logged once. " + error);
                }
                return true;
            }
        }

        /// <summary>
        /// Returns true to let the bag grid handle input as usual, or false once a panel cell has
        /// taken focus.
        /// </summary>
        static bool Steer(InventoryGrid grid) {
            InventoryGui gui = InventoryGui.instance;
            // Only the player's bag grid hands focus to the panel; other grids pass through.
            if (gui == null || grid != gui.m_playerGrid) return true;
            bool ready = _panel != null && _owner == gui && _panel.gameObject.activeInHierarchy && GridSelected != null && GridHeight != null && GridWidth != null;
            bool pad = ZInput.IsExclusiveGamepadActive() && !ZInput.IsTouchActive() && !Console.IsVisible() && grid.m_uiGroup != null && grid.m_uiGroup.IsActive;
            // Leaving gamepad mode, or losing the panel, hands focus back at once.
            if (!ready || !pad) {
                if (_pad >= 0) Unfocus(gui);
                return true;
            }

            // Each of dx and dy is -1, 0 or 1, from either the d-pad or the left stick; dy is
            // positive downward.
            int dx = (CysaRa.Keys.ButtonDown("JoyDPadRight") || CysaRa.Keys.ButtonDown("JoyLStickRight") ? 1 : 0)
                - (CysaRa.Keys.ButtonDown("JoyDPadLeft") || CysaRa.Keys.ButtonDown("JoyLStickLeft") ? 1 : 0);
            int dy = (CysaRa.Keys.ButtonDown("JoyDPadDown") || CysaRa.Keys.ButtonDown("JoyLStickDown") ? 1 : 0)
                - (CysaRa.Keys.ButtonDown("JoyDPadUp") || CysaRa.Keys.ButtonDown("JoyLStickUp") ? 1 : 0);

            // Focus enters the panel only from the bag's edge, moving towards the side the panel
            // is on.
            if (_pad < 0) {
                if (dx == 0 && dy == 0) return true;
                Vector2i selected = GridSelected(grid);
                int width = GridWidth(grid);
                int height = GridHeight(grid);
                var parent = _panel.parent as RectTransform;
                if (parent == null || gui.m_player == null) return true;
                Rect bag = Bounds(parent, gui.m_player);
                Rect panel = Bounds(parent, _panel);
                // For example, pushing right from the last column enters when the panel's left
                // edge lies right of the bag's centre. Downward entry also needs no container
                // open, and the last two tests cover a panel lying fully beyond the bag's side.
                bool leaving = (dx > 0 && selected.x >= width - 1 && panel.xMin >= bag.center.x)
                    || (dx < 0 && selected.x <= 0 && panel.xMax <= bag.center.x)
                    || (dy > 0 && selected.y >= height - 1 && panel.yMax <= bag.yMin + 1f && !gui.IsContainerOpen())
                    || (dy < 0 && selected.y <= 0 && panel.yMin >= bag.yMax - 1f)
                    || (dx > 0 && selected.x >= width - 1 && panel.xMin >= bag.xMax - 1f)
                    || (dx < 0 && selected.x <= 0 && panel.xMax <= bag.xMin + 1f);
                if (!leaving) return true;
                // With no direction given, the nearest visible cell to the selected bag slot is
                // picked.
                int entry = Nearest(grid.GetGamepadSelectedElement(), -1, 0, 0);
                if (entry < 0) return true;
                _padFrom = selected;
                _pad = entry;
                // The bag's selection is cleared so only one focus frame shows; _padFrom restores
                // it later.
                grid.SetGamepadSelection(new Vector2i(-1, -1));
                return false;
            }

            if (dx != 0 || dy != 0) {
                // Moving off the panel's edge, where no cell lies that way, hands focus back to
                // the bag.
                int next = Nearest(null, _pad, dx, dy);
                if (next < 0) {
                    Unfocus(gui);
                    return false;
                }
                _pad = next;
            }
            InventoryGui owner;
            Vector2i pos;
            ItemDrop.ItemData item;
            // Input is still consumed when no inventory position can be resolved.
            if (!Target(_pad, out owner, out pos, out item)) return false;
            // A acts like a left click: left trigger splits, and right trigger drops, winning when
            // both are held. X with left trigger moves; X alone acts like a right click, and only
            // on a filled cell.
            if (CysaRa.Keys.ButtonDown("JoyButtonA") && SelectItem != null) {
                InventoryGrid.Modifier modifier = InventoryGrid.Modifier.Select;
                if (CysaRa.Keys.Button("JoyLTrigger")) modifier = InventoryGrid.Modifier.Split;
                if (CysaRa.Keys.Button("JoyRTrigger")) modifier = InventoryGrid.Modifier.Drop;
                SelectItem(owner, owner.m_playerGrid, item, pos, modifier);
            } else if (CysaRa.Keys.ButtonDown("JoyButtonX")) {
                if (CysaRa.Keys.Button("JoyLTrigger")) SelectItem?.Invoke(owner, owner.m_playerGrid, item, pos, InventoryGrid.Modifier.Move);
                else if (item != null && RightClickItem != null) RightClickItem(owner, owner.m_playerGrid, item, pos);
            }
            return false;
        }

        /// <summary>
        /// Starts from the focused cell's centre, from the given bag element's centre taken into
        /// panel space, or from the panel origin. With no direction it picks the closest cell; with
        /// one, it scores distance ahead plus twice the sideways offset.
        /// </summary>
        static int Nearest(RectTransform from, int start, int dx, int dy) {
            Vector2 origin;
            if (start >= 0 && Elements[start] != null) origin = ((RectTransform) Elements[start].transform).anchoredPosition;
            else if (from != null) {
                Vector3 world = from.TransformPoint(from.rect.center);
                origin = (Vector2) _panel.InverseTransformPoint(world);
            } else origin = Vector2.zero;
            // UI y grows upward while dy grows downward, hence the sign flip.
            Vector2 pointing = new Vector2(dx, -dy);
            int best = -1;
            float bestScore = float.MaxValue;
            for (int i = 0; i < Elements.Length; i++) {
                if (i == start || Elements[i] == null || !Elements[i].gameObject.activeSelf || (_shown & (1 << i)) == 0) continue;
                Vector2 delta = ((RectTransform) Elements[i].transform).anchoredPosition - origin;
                float score;
                if (pointing == Vector2.zero) score = delta.sqrMagnitude;
                else {
                    float forward = Vector2.Dot(delta, pointing);
                    // Cells less than a quarter cell ahead are skipped. With space 70 pointing
                    // right, a cell 70 ahead and level scores 70, one 70 ahead and 98 down scores
                    // 266, and one only 10 ahead is skipped.
                    if (forward < _space * 0.25f) continue;
                    float across = Mathf.Abs(delta.x * pointing.y - delta.y * pointing.x);
                    score = forward + across * 2f;
                }
                if (score < bestScore) { bestScore = score; best = i; }
            }
            return best;
        }

        // The dragged item follows the dwelt-on slot rather than the bag's selection.
        [HarmonyPostfix, HarmonyPatch(typeof(InventoryGui), "UpdateItemDrag")]
        static void GhostOverPanel(InventoryGui __instance) {
            // Only while a panel cell holds gamepad focus in gamepad mode. The ghost goes to the
            // cell's right edge, 32 units above its middle.
            if (_pad < 0 || _pad >= Elements.Length || Elements[_pad] == null || DragGhost == null || !ZInput.IsExclusiveGamepadActive()) return;
            GameObject ghost = DragGhost(__instance);
            if (ghost == null) return;
            var rect = (RectTransform) Elements[_pad].transform;
            Vector3[] corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            ghost.transform.position = new Vector3(corners[2].x, (corners[0].y + corners[2].y) * 0.5f + 32f, corners[2].z);
        }

        /// <summary>
        /// Clears the focus frame and puts the bag grid's earlier selection back; does nothing when
        /// no cell is focused.
        /// </summary>
        static void Unfocus(InventoryGui gui) {
            if (_pad < 0) return;
            if (_pad < Elements.Length && Elements[_pad] != null && Elements[_pad].m_selected != null) Elements[_pad].m_selected.SetActive(false);
            _pad = -1;
            if (gui != null && gui.m_playerGrid != null) gui.m_playerGrid.SetGamepadSelection(_padFrom);
        }

        // The inventory position and item behind one of our cells.
        static bool Target(int index, out InventoryGui gui, out Vector2i pos, out ItemDrop.ItemData item) {
            gui = InventoryGui.instance;
            pos = new Vector2i(-1, -1);
            item = null;
            Player player = Player.m_localPlayer;
            if (gui == null || player == null || gui != _owner || gui.m_playerGrid == null) return false;
            int reserved = EquipmentSlots.ReservedFrom(player.GetInventory());
            if (reserved < 0) return false;
            EquipmentSlots.Cell cell = EquipmentSlots.Cells[Order[index]];
            pos = new Vector2i(cell.X, reserved + cell.Row);
            item = player.GetInventory().GetItemAt(pos.x, pos.y);
            return true;
        }

        /// <summary>
        /// Shift splits and Ctrl moves; with both held Shift wins. The game's own select handler
        /// does the rest.
        /// </summary>
        static void LeftDown(int index) {
            InventoryGui gui;
            Vector2i pos;
            ItemDrop.ItemData item;
            if (!Target(index, out gui, out pos, out item)) return;
            InventoryGrid.Modifier modifier = InventoryGrid.Modifier.Select;
            if (CysaRa.Keys.ZHeld(KeyCode.LeftShift) || CysaRa.Keys.ZHeld(KeyCode.RightShift)) modifier = InventoryGrid.Modifier.Split;
            else if (CysaRa.Keys.ZHeld(KeyCode.LeftControl) || CysaRa.Keys.ZHeld(KeyCode.RightControl)) modifier = InventoryGrid.Modifier.Move;
            if (SelectItem != null) SelectItem(gui, gui.m_playerGrid, item, pos, modifier);
        }

        /// <summary>
        /// Right click does nothing on an empty cell.
        /// </summary>
        static void RightDown(int index) {
            InventoryGui gui;
            Vector2i pos;
            ItemDrop.ItemData item;
            if (RightClickItem != null && Target(index, out gui, out pos, out item) && item != null) RightClickItem(gui, gui.m_playerGrid, item, pos);
        }

        // Hides the panel until its spot has stopped moving.
        static void Hide() {
            _reshapes = 0;
            // Up to 20 placement passes, and up to 1.5 seconds of waiting on the inventory's
            // animation, before the panel shows regardless.
            _settle = 20;
            _settleBy = Time.unscaledTime + 1.5f;
            _stillFor = 0;
            _lastSpot = new Vector2(float.NaN, float.NaN);
            if (_fade != null) _fade.alpha = 0f;
        }

        /// <summary>
        /// Called after each placement pass. While the animation moves and time remains, at least
        /// three more passes are kept. Otherwise it counts passes that moved less than half a unit
        /// (squared distance under 0.25) and shows the panel after three in a row, or when the
        /// countdown runs out.
        /// </summary>
        static void Settle() {
            if (_settle <= 0 || _panel == null) return;
            Vector2 spot = _panel.anchoredPosition;
            if (Moving(_owner) && Time.unscaledTime < _settleBy) {
                _stillFor = 0;
                _lastSpot = spot;
                _settle = Mathf.Max(_settle, 3);
                return;
            }
            _stillFor = (spot - _lastSpot).sqrMagnitude < 0.25f ? _stillFor + 1 : 0;
            _lastSpot = spot;
            _settle--;
            if (_stillFor >= 3 || _settle <= 0) {
                _settle = 0;
                if (_fade != null) _fade.alpha = 1f;
            }
        }

        // Whether the inventory's own animator is still moving it.
        static bool Moving(InventoryGui gui) {
            if (gui == null) return false;
            if (_animatorOf != gui) {
                _animatorOf = gui;
                _animator = gui.GetComponent<Animator>();
            }
            // Checks only layer 0: a transition, or a non-looping state not yet finished, counts
            // as moving.
            if (_animator == null || !_animator.isActiveAndEnabled || _animator.layerCount == 0) return false;
            if (_animator.IsInTransition(0)) return true;
            AnimatorStateInfo state = _animator.GetCurrentAnimatorStateInfo(0);
            return !state.loop && state.normalizedTime < 1f;
        }

        /// <summary>
        /// After the game shows the inventory: drop gamepad focus, hide, and place at once against
        /// freshly updated rects, so the first visible frame starts from the right spot.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(InventoryGui), "Show")]
        static void Opening(InventoryGui __instance) {
            Unfocus(__instance);
            if (_panel == null || _owner != __instance) return;
            Hide();
            try {
                if (_panel.gameObject.activeSelf) {
                    Canvas.ForceUpdateCanvases();
                    Place(__instance);
                }
            } catch (Exception error) {
                if (!_failed) {
                    _failed = true;
                    Plugin.Log.LogError("The equipment panel tripped up while the inventory opened. The game carries on, and this is only logged once. " + error);
                }
            }
        }

        /// <summary>
        /// Closing also returns gamepad focus and resets the settle for the next opening.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(InventoryGui), "Hide")]
        static void Closing(InventoryGui __instance) {
            Unfocus(__instance);
            if (_panel != null && _owner == __instance) Hide();
        }

        /// <summary>
        /// Destroying the root also destroys every child built under it. _failed, _gaveUpOn, the
        /// once-only report flags and the text and icon caches survive this reset.
        /// </summary>
        static void Remove() {
            if (_panel != null) UnityEngine.Object.Destroy(_panel.gameObject);
            _panel = null;
            _fade = null;
            _settle = 0;
            _title = null;
            _titleRule = null;
            _portrait = null;
            _withPortrait = false;
            _wantPortrait = false;
            _owner = null;
            _animator = null;
            _animatorOf = null;
            _space = 0f;
            _shown = -1;
            _pinned = false;
            _held = false;
            _design = Vector2.zero;
            _reference = Vector2.zero;
            _reshapes = 0;
            _reshapeWindow = 0f;
            _nextPlace = 0f;
            _pad = -1;
            _columns = Columns;
            Measured.Clear();
            for (int i = 0; i < Elements.Length; i++) {
                Elements[i] = null;
                Hints[i] = null;
                Labels[i] = null;
                Keys[i] = null;
            }
            for (int i = 0; i < Bands; i++) {
                Heads[i] = null;
                Rules[i] = null;
            }
        }
    }
}
