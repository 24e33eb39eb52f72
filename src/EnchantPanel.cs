/*
 * Runs an enchanting bench beside the inventory while the local player stands at an enchanting
 * station. Tick decides, frame by frame, whether the game's crafting view or this panel is shown,
 * and Build destroys and recreates every child of the panel from static state. That state is the
 * slotted item, the chosen Act and the per-act picks: a mark code, an option key, a spell, a
 * socket, a rune and the kept marks. Select, Forget and Close reset it in widening layers. Menu
 * works out each action's label, price and open flag, and the same list feeds the action buttons,
 * the hotkeys and the confirm's readiness. A signature string of all shown data is rechecked on a
 * throttle to trigger rebuilds, and Confirm applies the chosen act through Enchanting or
 * LootRunes.
 */
namespace CysaRa.Content
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Reflection;
    using System.Text;
    using BepInEx.Bootstrap;
    using BepInEx.Configuration;
    using HarmonyLib;
    using Jotunn.Managers;
    using UnityEngine;
    using UnityEngine.EventSystems;
    using UnityEngine.UI;

    /// <summary>
    /// The enchanting table's bench. An item laid in the slot, an action picked, its
    /// result previewed and paid for on confirm. An Enchant tab beside the table's own
    /// tabs switches between crafting and this panel.
    ///
    /// <para>
    /// Rune sockets are worked here too, as is breaking an item down for runes.
    /// </para>
    /// </summary>
    internal static class EnchantPanel
    {
        /// <summary>
        /// Panel size handed to CreateWoodpanel and PanelScale. The fixed y offsets below are laid
        /// out against this 940 height, for example the preview ending near 828 below the top and
        /// the footer rows measured up from the bottom.
        /// </summary>
        private const float Width = 900f;
        private const float Height = 940f;

        /// <summary>
        /// Tick compares the signature at most once per 0.25 s of unscaled time, so a change in the
        /// bag shows within about a quarter second even while the game is paused.
        /// </summary>
        private const float Reread = 0.25f;   // rebuild when the bag changes, not every frame
        /// <summary>
        /// Confirm ignores any further confirm for 0.4 s after one it accepted, so a double click
        /// or a repeated key cannot pay twice.
        /// </summary>
        private const float Settle = 0.4f;    // a confirm leaves the buttons still for a moment

        /// <summary>
        /// Column centres measured from the panel's top-centre anchor. With a width of 900, -225
        /// and 225 are the middles of the left and right halves.
        /// </summary>
        private const float Left = -225f;
        private const float Right = 225f;

        /// <summary>
        /// Rich-text colour tags for the markup built below. Ready spots a blocked choice by
        /// looking for Dim inside its cost text, so Dim has to stay different from Good and Bad.
        /// </summary>
        private const string Good = "#9fdc6a";
        private const string Bad = "#ff6a5a";
        private const string Dim = "#a8a090";

        /// <summary>
        /// Null means the panel is closed; IsOpen, Show and Tick all test this field.
        /// </summary>
        private static GameObject _panel;
        /// <summary>
        /// The item in the slot. It stays in the player's inventory and is compared by reference,
        /// so Tick and Confirm check that the bag still holds this exact object.
        /// </summary>
        private static ItemDrop.ItemData _item;
        /// <summary>
        /// The action picked in the menu; None means nothing is picked and the preview shows the
        /// guide or help text.
        /// </summary>
        private static Act _act = Act.None;
        /// <summary>
        /// Per-act picks: the mark code for Strengthen or Remove, the option key for Inscribe, and
        /// the loot rune code for Sockets.
        /// </summary>
        private static string _code, _option, _rune;
        /// <summary>
        /// One page index shared by the option grid and the carried-rune grid. Forget and a socket
        /// click reset it, and Pager clamps it.
        /// </summary>
        private static int _page = 0;
        /// <summary>
        /// Signature of the state at the last Build. Tick rebuilds only when a fresh signature
        /// differs from it.
        /// </summary>
        private static string _seen;
        /// <summary>
        /// Unscaled time of the next signature check in Tick; Build also pushes it forward.
        /// </summary>
        private static float _rereadAt;
        /// <summary>
        /// Confirm clicks before this unscaled time are dropped.
        /// </summary>
        private static float _calmUntil;
        private static bool _help;      // the preview shows the help text instead
        private static string _turnedAway; // why the last carried item did not land
        /// <summary>
        /// True shows the game's crafting window with only the tab on it. Every new visit starts as
        /// true, and Switch changes it.
        /// </summary>
        private static bool _crafting;     // which window the tab switches the table to
        /// <summary>
        /// Compared by reference in Tick, so stepping to a different enchanting station counts as a
        /// new visit.
        /// </summary>
        private static CraftingStation _visit;  // the station of the current visit

        // The Enchant tab, remade for each new inventory window.
        private static Button _tab;
        /// <summary>
        /// At most one of these two is set: the TextMeshPro label when the tab has one, otherwise
        /// the legacy Text.
        /// </summary>
        private static TMPro.TMP_Text _tabLabel;
        private static Text _tabText;
        /// <summary>
        /// The inventory window the tab was made for. When InventoryGui.instance is a different
        /// object, Tab destroys the old tab and makes a new one.
        /// </summary>
        private static InventoryGui _tabOwner;

        // The note on the crafting window that says which focus runes are missing.
        private static GameObject _runesOff;
        /// <summary>
        /// Text component of the runes-off note, kept so its text changes only when the list of
        /// missing runes does.
        /// </summary>
        private static Text _runesOffText;

        /// <summary>
        /// Unscaled time of the next frame-colour update in Pulse.
        /// </summary>
        private static float _pulseAt;

        internal static bool IsOpen
        {
            // True only while the panel object exists, whatever the tab is doing.
            get { return _panel != null; }
        }

        // Counts as open while the tab is still shown.
        internal static bool Lingering
        {
            // For example, while the crafting view is up at the table, the panel is closed but the
            // tab is shown, so this still reads true.
            get { return _panel != null || (_tab != null && _tab.gameObject.activeSelf); }
        }

        /// <summary>
        /// Shows the bench for an item, keeping a choice already in hand when it is the
        /// same item.
        /// </summary>
        internal static void Show(ItemDrop.ItemData item)
        {
            // Callable only while the bench is up.
            if (_panel == null || item == null) return;
            // Same item by reference keeps the current act, locks and picks. A different item goes
            // through Select, which clears them.
            if (!ReferenceEquals(item, _item)) Select(item);
            // Always rebuilds, even when the item was already in the slot.
            Build();
        }

        /// <summary>
        /// Puts an item in the slot (or clears it with null) and drops the act and every pick that
        /// belonged to the old item.
        /// </summary>
        private static void Select(ItemDrop.ItemData item)
        {
            _item = item;
            _act = Act.None;
            // A null selection keeps the refusal message, so clearing the slot after a rejected
            // drag still shows why that item did not land.
            if (item != null) _turnedAway = null;
            Forget();
        }

        /// <summary>
        /// Clears the kept marks and every per-act pick, but leaves the item and the act as they
        /// are. For _spell and _socket, -1 means nothing picked.
        /// </summary>
        private static void Forget()
        {
            Locks.Clear();
            _code = null; _option = null; _spell = -1; _socket = -1; _rune = null; _page = 0;
        }

        /// <summary>
        /// Full reset: destroys the panel and clears the item, act, picks, signature, help flag and
        /// refusal message. Leaves the tab and the crafting flag alone.
        /// </summary>
        internal static void Close()
        {
            if (_panel != null) UnityEngine.Object.Destroy(_panel);
            _panel = null;
            _item = null;
            _act = Act.None;
            Forget();
            _seen = null;
            _help = false;
            _turnedAway = null;
            // Outlines in Rings lived on the destroyed children, and -1 forces Pulse to repaint as
            // soon as new rings exist.
            Rings.Clear(); _pulseRings = -1;   // its frame is gone
            // The separate item display is hidden together with the panel.
            EnchantDisplay.Hide();
        }

        /// <summary>
        /// The enchanting station the player is at, while the inventory is open and
        /// nothing covers it.
        /// </summary>
        private static CraftingStation Table(Player player)
        {
            // Returns null, which Tick treats as not at a table, whenever enchanting is off, there
            // is no living player, there is no GUI front, the inventory is hidden or a full window
            // covers it.
            if (!Enchanting.On || player == null || player.IsDead()) return null;
            if (GUIManager.IsHeadless() || GUIManager.CustomGUIFront == null) return null;
            if (!InventoryGui.IsVisible() || Ui.FullWindowOpen()) return null;

            CraftingStation station = player.GetCurrentCraftingStation();
            // Enchanting.Serves decides whether the current crafting station counts as an
            // enchanting table for this player.
            return Enchanting.Serves(player, station) ? station : null;
        }

        /// <summary>Closes the panel and hides the tab.</summary>
        internal static void Drop()
        {
            // Closing alone would leave the tab standing; this also hides it and the runes-off
            // note.
            Close();
            Tab(false);
        }

        /// <summary>
        /// Runs every frame. It leaves everything when away from a table, shows only the tab in the
        /// crafting view, and otherwise keeps the panel built, reads hotkeys, pulses the frame,
        /// drives the item display and rebuilds when the signature changes.
        /// </summary>
        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            CraftingStation station = Table(player);

            if (station == null)
            {
                // Forgetting the station means the next arrival, even at the same table, starts on
                // the crafting view again.
                _visit = null;
                Tab(false);
                if (_panel != null) Close();
                return;
            }

            // A new visit starts on crafting. Once you are on the enchantment the window
            // stays there for the rest of that visit.
            if (!ReferenceEquals(_visit, station))
            {
                // Resetting to crafting here is what makes each visit open on the game's window
                // first.
                _visit = station;
                _crafting = true;
            }

            if (_crafting)
            {
                // The game's crafting window: nothing of ours on it but the tab.
                if (_panel != null) Close();
                // The tab is the only thing shown here; its click calls Switch(false), which makes
                // the next Tick build the panel.
                Tab(true);
                return;
            }

            // The panel has its own Craft and Enchant buttons, so the tab is hidden while it is
            // up.
            Tab(false);
            // No panel while in the enchant view, for example on the first frame after
            // Switch(false): the panel starts with an empty slot and is built now.
            if (_panel == null) { _item = null; _act = Act.None; Forget(); Build(); }
            Hotkeys(player);
            Pulse();
            // The display is fed the theme colour worked out by the last Build, so it matches the
            // frame.
            if (_item != null) EnchantDisplay.Show(station, _item, _theme);
            else EnchantDisplay.Hide();
            EnchantDisplay.Tick();

            // Everything below runs at most once per Reread seconds.
            if (Time.unscaledTime < _rereadAt) return;
            _rereadAt = Time.unscaledTime + Reread;
            // If the slotted item has left the bag, for example dropped or moved to a chest, the
            // slot empties. The signature's first field then changes to 0 and triggers the rebuild
            // below.
            if (_item != null && !player.GetInventory().ContainsItem(_item)) { _item = null; _act = Act.None; Forget(); }
            // Any difference in item, prices, stock, toggles or picks gives a different signature
            // and a rebuild. Unchanged frames skip the costly Build.
            if (Signature(player) != _seen) Build();
        }

        /// <summary>
        /// The enchanting keys, each picking what its button picks. A key whose button the menu
        /// does not show does nothing.
        /// </summary>
        private static void Hotkeys(Player player)
        {
            // Only one key counts per frame, checked in this order: reroll, raise, cleanse (Lift),
            // focus.
            Act act = Pressed(Plugin.EnchantRerollKey) ? Act.Reroll
                : Pressed(Plugin.EnchantRaiseKey) ? Act.Raise
                : Pressed(Plugin.EnchantCleanseKey) ? Act.Lift
                : Pressed(Plugin.EnchantFocusKey) ? Act.Focus
                : Act.None;
            // Menu is only built when some key was pressed. The check is only whether the menu
            // lists the act, not whether it is open, so a blocked act can still be picked, just as
            // by clicking. Since Pick toggles, pressing the same key again clears the choice.
            if (act != Act.None && Menu(player).Exists(choice => choice.Act == act)) Pick(act);
        }

        private static bool Pressed(ConfigEntry<KeyboardShortcut> key)
        {
            // A missing config entry counts as not pressed.
            return key != null && Shortcuts.Down(key.Value);
        }

        // The item frame pulses while the panel is up, its colour set at a throttled rate.
        private static void Pulse()
        {
            // Skips while now lies in the 0.05 s window that ends at _pulseAt and the ring count
            // is unchanged. After an update at time t, _pulseAt is t+0.04, so the colour is set
            // roughly every 0.04 s. A rebuild that changes the ring count repaints at once.
            float now = Time.unscaledTime;
            if (now < _pulseAt && now >= _pulseAt - 0.05f && Rings.Count == _pulseRings) return;
            _pulseAt = now + 0.04f;
            _pulseRings = Rings.Count;

            var colour = _theme;
            // Alpha swings between 0.1 and 1.0, with one full cycle about every 2.1 s (2π/3).
            colour.a = 0.55f + 0.45f * Mathf.Sin(Time.unscaledTime * 3f);
            foreach (var ring in Rings)
                if (ring != null) ring.effectColor = colour;
        }

        /// <summary>
        /// A text key of everything the panel shows. RuntimeHelpers.GetHashCode gives the item's
        /// identity hash, so a different object with equal data still counts as a change. A value
        /// missing from this key only reaches the screen when something else changes.
        /// </summary>
        private static string Signature(Player player)
        {
            var text = new StringBuilder();
            text.Append(_item == null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(_item));
            text.Append('|');
            string score;
            // The stored rarity data is included as raw text, so any change to the item's marks
            // changes the key.
            if (_item != null && _item.m_customData != null && _item.m_customData.TryGetValue("MP_Rarity", out score)) text.Append(score);
            text.Append('|').Append(Enchanting.Stones(player));
            text.Append('|').Append(Enchanting.RerollPrice).Append(',').Append(Enchanting.RaisePrice(1)).Append(',').Append(Enchanting.LiftPrice);
            text.Append('|').Append(LootRarity.On).Append(LootRarity.Curse).Append(FocusRunes.On);
            text.Append('|').Append((int)_act).Append(_code ?? "").Append(_option ?? "").Append(_spell);
            // The socket, rune and page picks are here too, so clicking in those grids is also
            // caught by the throttled check.
            text.Append('|').Append(_socket).Append(_rune ?? "").Append(',').Append(_page).Append(LootRunes.On).Append(LootRunes.SalvageOn);

            string stored;
            if (_item != null && _item.m_customData != null && _item.m_customData.TryGetValue("MP_Runes", out stored))
                text.Append('|').Append(stored);
            if (LootRunes.On)
                foreach (LootRunes.Carry carry in LootRunes.Carried(player))
                    text.Append('|').Append(carry.Rune.Code).Append(':').Append(carry.Count);
            foreach (string code in Locks) text.Append('+').Append(code);
            // Material stock for tiers 1 to 4, added only for tiers where Enchanting.Matter names
            // a material.
            for (int tier = 1; tier <= 4; tier++)
            {
                string matter; int price;
                if (Enchanting.Matter(tier, out matter, out price)) text.Append('|').Append(Enchanting.Have(player, matter));
            }
            if (FocusRunes.On) foreach (FocusRunes.Carry carry in FocusRunes.Carried(player)) text.Append('|').Append(carry.Spell).Append(':').Append(carry.Count);
            return text.ToString();
        }

        /// <summary>
        /// 0 for an empty slot or a plain item; the panel treats 4 as the highest tier.
        /// </summary>
        private static int Tier { get { return _item == null ? 0 : LootRarity.TierOf(_item); } }
        private static bool Legendary { get { return _item != null && SupporterLegendaries.Is(_item); } }

        /// <summary>
        /// Creates the panel once, then on every later call destroys all its children and draws the
        /// whole contents again from the static state. Every click handler ends by calling this.
        /// </summary>
        private static void Build()
        {
            Player player = Player.m_localPlayer;
            if (player == null || GUIManager.CustomGUIFront == null) { Close(); return; }
            GUIManager gui = GUIManager.Instance;

            if (_panel == null)
            {
                var pin = new Vector2(0.75f, 0.5f);   // beside the inventory, not under it
                _panel = gui.CreateWoodpanel(GUIManager.CustomGUIFront.transform, pin, pin, Vector2.zero, Width, Height, false);
                PanelScale.Attach((RectTransform)_panel.transform, new Vector2(Width, Height));
                PanelScale.KeepOnScreen((RectTransform)_panel.transform);
            }
            else for (int i = _panel.transform.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(_panel.transform.GetChild(i).gameObject);
            Rings.Clear(); _pulseRings = -1;            // the old frame went with the children

            // Tidy runs first so picks that no longer apply are gone before the theme and
            // signature are worked out from them.
            Tidy();
            // Border, Slot and the frame read _theme, so it must be set before they are drawn.
            _theme = Theme();
            // Taking the signature here means the next Tick sees no change and does not rebuild
            // again at once.
            _seen = Signature(player);
            _rereadAt = Time.unscaledTime + Reread;

            // Layout from here down, in pixels below the panel top: title and mode buttons at 36,
            // slot at 130, marks from 228, actions from 100 on the right, the act's picker from
            // 332, bag line at 560, preview from 600, footer from the bottom.
            Write(Localize(Enchanting.TableToken), new Vector2(-330f, -36f), 200f, 44f, 20, gui.NorseBold, gui.ValheimOrange, TextAnchor.MiddleLeft);

            // "?" swaps the preview for the help text.
            Mark(Press("?", new Vector2(394f, -36f), 36f, 32f, () => { _help = !_help; Build(); }, 18), _help);

            // The two windows the table switches between.
            GameObject craftButton = Press(Loc.T("ench_mode_craft"), new Vector2(-110f, -36f), 210f, 44f, () => Switch(true), 22);
            // The Enchant button always carries the picked ring, because the panel only exists in
            // the enchant view.
            Mark(Press(Loc.T("ench_mode_enchant"), new Vector2(110f, -36f), 210f, 44f, () => Switch(false), 22), true);
            Text craftLabel = craftButton != null ? craftButton.GetComponentInChildren<Text>() : null;
            // The Craft label takes the Good colour when Enchanting.CraftFirst reports true for
            // this player.
            if (craftLabel != null && Enchanting.CraftFirst(player)) craftLabel.color = Colour(Good);

            Border(-64f);

            Slot();
            Marks(player);
            Actions(player);
            Choices(player);
            Write(BagLine(player), new Vector2(0f, -560f), 850f, 30f, 14, gui.AveriaSerif, gui.ValheimBeige, TextAnchor.MiddleCenter);
            Border(-580f);
            Preview(player);
            Footer(player);
        }

        /// <summary>
        /// Drops picks that no longer fit the item, for example after a confirm changed it. Kept
        /// marks and the chosen code must name a present non-curse mark, the option must still be
        /// offered, and the socket index must still be in range.
        /// </summary>
        private static void Tidy()
        {
            if (_item == null) return;
            var present = new HashSet<string>(StringComparer.Ordinal);
            foreach (LootRarity.MarkLine mark in LootRarity.MarksOf(_item)) if (!mark.Curse) present.Add(mark.Code);
            Locks.RemoveWhere(code => !present.Contains(code));
            if (_code != null && !present.Contains(_code)) _code = null;
            if (_option != null && !LootRarity.Options(_item).Exists(o => o.Key == _option)) _option = null;
            // For example, _socket 2 on an item that now has two sockets falls back to no socket
            // and no rune.
            if (_socket >= LootRunes.Slots(_item).Length) { _socket = -1; _rune = null; }
        }

        /// <summary>The chosen outcome tints the most: it is what the roll becomes.</summary>
        private static Color Theme()
        {
            // Picks the frame colour by priority: an Inscribe option takes its own code colour,
            // then a Strengthen or Remove mark, then Bad for Lift. Otherwise the item's tier tint
            // is used, or Gold for a plain item or an empty slot.
            if (_item == null) return Gold;

            if (_act == Act.Inscribe && _option != null)
            {
                var option = LootRarity.Options(_item).Find(o => o.Key == _option);
                if (option != null) return CodeColour(option.Code, option.Pick);
            }
            // Pick -1 makes CodeColour read the ward or kind line from the item itself.
            if (_act == Act.Strengthen || _act == Act.Remove)
                if (_code != null) return CodeColour(_code, -1);

            if (_act == Act.Lift) return Colour(Bad);

            int tier = Tier;
            return tier > 0 ? LootRarity.Tint(tier) : Gold;
        }

        private static Color CodeColour(string code, int pick)
        {
            // Fixed colours per mark code. Unknown codes fall back to Gold.
            switch (code)
            {
                case "dmg": return new Color(1f, 0.44f, 0.26f);   // sparks
                case "arm": return new Color(0.56f, 0.64f, 0.68f);// steel
                case "dur": return new Color(0.5f, 0.78f, 0.52f); // hide
                case "mov": return new Color(0.3f, 0.82f, 0.88f);  // ice
                case "stm": return new Color(1f, 0.84f, 0.31f);  // mark colour
                case "lgt": return new Color(0.93f, 0.93f, 0.93f);// snow
                // Ward and kind take the colour of their damage line; the low lines share one violet.
                case "wrd":
                case "knd":
                    int line = pick >= 0 ? pick : code == "knd" ? LootRarity.KindOf(_item) : LootRarity.WardOf(_item);
                    Color colour = RarityGlow.TintOf(line);
                    return line < 3 ? new Color(0.7f, 0.55f, 1f) : colour;
                case "spl": return new Color(0.25f, 0.77f, 1f);  // shield blue
                default: return Gold;
            }
        }

        /// <summary>
        /// A divider: an 830-wide, 2-high line with 10-pixel diamonds (squares turned 45°) at each
        /// end, x ±415, and a 12-pixel one in the middle, all in the theme colour. None of them
        /// take raycasts, so clicks pass through.
        /// </summary>
        private static void Border(float y)
        {
            Image line = Box(_panel.transform, new Vector2(0f, y), new Vector2(830f, 2f), _theme, null);
            line.raycastTarget = false;
            for (int side = -1; side <= 1; side += 2)
            {
                Image diamond = Box(_panel.transform, new Vector2(side * 830f / 2f, y), new Vector2(10f, 10f), _theme, null);
                diamond.rectTransform.localRotation = Quaternion.Euler(0f, 0f, 45f);
                diamond.raycastTarget = false;
            }
            Image centre = Box(_panel.transform, new Vector2(0f, y), new Vector2(12f, 12f), _theme, null);
            centre.rectTransform.localRotation = Quaternion.Euler(0f, 0f, 45f);
            centre.raycastTarget = false;
        }

        /// <summary>
        /// The item slot: a dark 96-pixel square on the left that accepts the dragged item by click
        /// or by drop. Beside it goes either the hint or the item's name, step and stats, plus a
        /// clear button.
        /// </summary>
        private static void Slot()
        {
            GUIManager gui = GUIManager.Instance;

            // Clicking the square runs TakeDragged, so picking up an item in the bag and then
            // clicking here also fills the slot.
            var slot = Box(_panel.transform, new Vector2(-385f, -130f), new Vector2(96f, 96f), new Color(0.08f, 0.06f, 0.05f, 0.92f), TakeDragged);
            // The frame, in the theme colour.
            var ring = slot.gameObject.AddComponent<Outline>();
            ring.effectColor = _theme;
            ring.effectDistance = new Vector2(4f, -4f);
            // Registered so Pulse keeps the frame breathing in the theme colour.
            Rings.Add(ring);

            // Releasing a dragged item on the slot takes it, as a click does.
            slot.gameObject.AddComponent<UIDragHandler>().m_onReleasedOn = _ => TakeDragged();

            if (_item == null)
            {
                // After a refused drag, the reason is shown in Bad above the hint, in a smaller
                // font so both fit in the box.
                if (!string.IsNullOrEmpty(_turnedAway))
                    Write("<color=" + Bad + ">" + _turnedAway + "</color>\n" + Loc.T("ench_slot_hint"),
                        new Vector2(-160f, -130f), 300f, 100f, 13, gui.AveriaSerif, gui.ValheimBeige, TextAnchor.MiddleLeft);
                else
                    Write(Loc.T("ench_slot_hint"), new Vector2(-160f, -130f), 300f, 90f, 16, gui.AveriaSerif, gui.ValheimBeige, TextAnchor.MiddleLeft);
                return;
            }

            Picture(slot.transform, _item, 80f);
            Tip(slot.gameObject, _item);

            int tier = Tier;
            var text = new StringBuilder();
            text.Append("<size=20>").Append(LootRarity.Paint(tier, LootRarity.Named(_item, tier))).Append("</size>\n");
            text.Append(StepLine(tier)).Append('\n');
            text.Append("<color=").Append(Dim).Append('>').Append(Stats(_item)).Append("</color>");
            Write(text.ToString(), new Vector2(-160f, -126f), 300f, 100f, 15, gui.AveriaSerif, gui.ValheimBeige, TextAnchor.MiddleLeft);

            // Clearing only empties the slot; the item itself stays where it is in the bag.
            Press(Loc.T("ench_slot_clear"), new Vector2(-385f, -198f), 110f, 26f, () => { Select(null); Build(); }, 13);
            Write(Loc.T("ench_slot_safe"), new Vector2(-160f, -198f), 300f, 26f, 13, gui.AveriaSerif, Colour(Dim), TextAnchor.MiddleLeft);
        }

        /// <summary>
        /// Builds the tier line from the tier's painted name, its number and 4 as the top. For
        /// example, tier 2 fills the text with (name, 2, 4).
        /// </summary>
        private static string StepLine(int tier)
        {
            if (tier <= 0) return Loc.T("ench_step_plain");
            return Loc.T("ench_step", LootRarity.Paint(tier, LootRarity.TierName(tier)), tier, 4);
        }

        // ----------------------------------------------------------------------------------
        // The marks, with what each one costs to be moved.
        // ----------------------------------------------------------------------------------

        private static void Marks(Player player)
        {
            // The left column: a heading, then either why marks cannot be worked, or one row per
            // mark with the control the current act gives it, then the count of free slots.
            GUIManager gui = GUIManager.Instance;
            Write(Loc.T("ench_marks"), new Vector2(Left, -228f), 400f, 26f, 17, gui.AveriaSerif, gui.ValheimOrange, TextAnchor.MiddleLeft);

            // With the rarity system off, only the explanation is shown.
            if (!LootRarity.On)
            {
                Write(Loc.T("ench_needs_rarity"), new Vector2(Left, -290f), 400f, 90f, 14, gui.AveriaSerif, Colour(Bad), TextAnchor.UpperLeft);
                return;
            }

            if (_item == null)
            {
                Write(Loc.T("ench_empty"), new Vector2(Left, -258f), 400f, 26f, 15, gui.AveriaSerif, Colour(Dim), TextAnchor.MiddleLeft);
                return;
            }

            // A supporter legendary keeps its own marks.
            Legend legend = SupporterLegendaries.Of(_item);
            if (legend != null)
            {
                Write(Loc.T("legend_enchant_refused", SupporterLegendaries.NameOf(legend)),
                    new Vector2(Left, -290f), 400f, 90f, 14, gui.AveriaSerif, gui.ValheimOrange, TextAnchor.UpperLeft);
                return;
            }

            var marks = LootRarity.MarksOf(_item);
            float y = -258f;
            // With no marks, a note takes the first row and pushes the free-slot line down by one
            // row.
            if (marks.Count == 0)
            {
                Write(Loc.T("ench_no_marks"), new Vector2(Left, y), 400f, 26f, 15, gui.AveriaSerif, Colour(Dim), TextAnchor.MiddleLeft);
                y -= 34f;
            }

            // Stones are read once and passed to every row, so each price is coloured against the
            // same amount.
            int stones = Enchanting.Afford(player);
            foreach (LootRarity.MarkLine mark in marks)
            {
                // Rows start at y -258 and step down by 34, so at most 8 fit (the 8th at -496)
                // before passing -520 and the bag line at -560. Further marks are left off this
                // list.
                if (y < -520f) break;
                string line = mark.Curse ? "<color=" + Bad + ">" + mark.Text + "</color>" : mark.Text;
                // Kept marks show green while raising or re-rolling.
                if (!mark.Curse && Locks.Contains(mark.Code) && (_act == Act.Raise || _act == Act.Reroll))
                    line = "<color=" + Good + ">" + mark.Text + "</color>";
                Write(line, new Vector2(-285f, y), 280f, 30f, 15, gui.AveriaSerif, gui.ValheimBeige, TextAnchor.MiddleLeft);

                // Curse rows show only their text; their controls are the Lift action instead.
                if (!mark.Curse) RowButton(mark, new Vector2(-85f, y), stones);
                y -= 34f;
            }

            // The free-slot note is only written when there is still room above -520.
            int free = LootRarity.FreeSlots(_item);
            if (free > 0 && y >= -520f)
                Write("<color=" + Dim + ">" + Loc.Plural("ench_free", free) + "</color>", new Vector2(Left, y), 400f, 30f, 14, gui.AveriaSerif, gui.ValheimBeige, TextAnchor.MiddleLeft);
        }

        /// <summary>The per-mark control for the row's choice. Nothing for the others.</summary>
        private static void RowButton(LootRarity.MarkLine mark, Vector2 at, int stones)
        {
            // Draws the control for one mark row according to the act. Raise and Reroll get a keep
            // toggle, Strengthen gets a price or a limit note, Remove gets a price or a note that
            // it stays. Every other act draws nothing.
            GUIManager gui = GUIManager.Instance;

            switch (_act)
            {
                case Act.Raise:
                case Act.Reroll:
                    // A kept mark carries over through the raise or reroll; Locks holds the codes
                    // that are kept.
                    bool kept = Locks.Contains(mark.Code);
                    Mark(Press(Loc.T(kept ? "ench_kept" : "ench_keep"), at, 116f, 28f,
                        () => { if (!Locks.Remove(mark.Code)) Locks.Add(mark.Code); Build(); }, 13), kept);
                    return;

                case Act.Strengthen:
                    // Ward lines get no control here.
                    if (mark.Code == "wrd") return;
                    {
                        // StrengthOf returning false means the mark cannot go further; the three
                        // values it gives back are not used here.
                        int at01, cap, cost;
                        if (!LootRarity.StrengthOf(_item, mark.Code, out at01, out cap, out cost))
                        {
                            Write("<color=" + Dim + ">" + Loc.T("ench_at_limit") + "</color>", at, 116f, 28f, 13, gui.AveriaSerif, gui.ValheimBeige, TextAnchor.MiddleCenter);
                            return;
                        }
                        // The price rises with the steps already taken on this mark, as worked out
                        // by Enchanting.StrengthenPrice.
                        int price = Enchanting.StrengthenPrice(LootRarity.StepsTaken(_item, mark.Code));
                        // The price is painted Good when the stones cover it and Bad otherwise,
                        // but the button stays clickable either way. Clicking makes this mark the
                        // chosen one, and the chosen row gets the ring.
                        Mark(Press(Paint(price <= stones, Loc.Plural("ench_cost", price)), at, 116f, 28f, () => { _code = mark.Code; Build(); }, 13), _code == mark.Code);
                        return;
                    }

                case Act.Remove:
                    if (!LootRarity.CanRemove(_item, mark.Code))
                    {
                        Write("<color=" + Dim + ">" + Loc.T("ench_stays") + "</color>", at, 116f, 28f, 13, gui.AveriaSerif, gui.ValheimBeige, TextAnchor.MiddleCenter);
                        return;
                    }
                    // Removing has one flat price, whatever the mark.
                    Mark(Press(Paint(Enchanting.RemovePrice <= stones, Loc.Plural("ench_cost", Enchanting.RemovePrice)), at, 116f, 28f, () => { _code = mark.Code; Build(); }, 13), _code == mark.Code);
                    return;
            }
        }

        /// <summary>Puts the gold ring on the control that is answering the question on screen.</summary>
        private static void Mark(GameObject made, bool on)
        {
            // Null buttons and unpicked controls are skipped, so callers can pass Press's result
            // straight in. This outline is not added to Rings and so does not pulse.
            if (made == null || !on) return;
            var ring = made.AddComponent<Outline>();
            ring.effectColor = Picked;
            ring.effectDistance = new Vector2(3f, -3f);
        }

        // ----------------------------------------------------------------------------------
        // What the item can do, beside what it does.
        // ----------------------------------------------------------------------------------

        /// <summary>The item's damage, armour, durability and weight on one line.</summary>
        private static string Stats(ItemDrop.ItemData item)
        {
            // Builds a line from the parts that apply: damage and armour only when above zero,
            // durability only when the item uses it, and weight always, with up to one decimal.
            // Numbers use the invariant culture.
            var parts = new List<string>();
            float damage = 0f;
            // Any exception while reading damage counts as zero damage, so the stat line is still
            // built.
            try { damage = item.GetDamage().GetTotalDamage(); } catch (Exception) { damage = 0f; }
            if (damage > 0f) parts.Add(Loc.T("ench_stat_damage", Mathf.RoundToInt(damage).ToString(CultureInfo.InvariantCulture)));
            float armour = item.GetArmor();
            if (armour > 0f) parts.Add(Loc.T("ench_stat_armour", Mathf.RoundToInt(armour).ToString(CultureInfo.InvariantCulture)));
            if (item.m_shared.m_useDurability) parts.Add(Loc.T("ench_stat_durability", Mathf.RoundToInt(item.GetMaxDurability()).ToString(CultureInfo.InvariantCulture)));
            parts.Add(Loc.T("ench_stat_weight", item.GetWeight(-1).ToString("0.#", CultureInfo.InvariantCulture)));
            return string.Join("   ", parts.ToArray());
        }

        /// <summary>
        /// The status line between the actions and the preview: stones carried, the material the
        /// next step needs, focus runes held and the total of loot runes carried.
        /// </summary>
        private static string BagLine(Player player)
        {
            var parts = new List<string>();
            parts.Add(Loc.T("ench_bag", Enchanting.Stones(player)));

            int tier = Tier;
            string matter;
            int price;
            // The material the next step on this item needs, and how much is carried.
            if (tier > 0 && Enchanting.Matter(tier, out matter, out price))
                parts.Add(Localize(matter) + " " + Enchanting.Have(player, matter));

            if (FocusRunes.On)
            {
                var held = new List<string>();
                foreach (FocusRunes.Carry rune in FocusRunes.Carried(player))
                    held.Add(Localize(rune.Name) + " " + rune.Count);
                parts.Add(held.Count == 0 ? Loc.T("ench_bag_no_runes") : Loc.T("ench_bag_runes", string.Join(", ", held.ToArray())));
            }
            if (LootRunes.On)
            {
                int count = 0;
                foreach (LootRunes.Carry rune in LootRunes.Carried(player)) count += rune.Count;
                parts.Add(Loc.T("lrune_bag", count));
            }
            return string.Join("   ", parts.ToArray());
        }

        // ----------------------------------------------------------------------------------
        // The choice, and what it would do.
        // ----------------------------------------------------------------------------------

        /// <summary>
        /// The actions, each with its price or the reason it is blocked.
        /// </summary>
        private static List<Choice> Menu(Player player)
        {
            // Lists the actions in a fixed order: Raise, Reroll, Inscribe, Strengthen, Remove,
            // then Lift if curses are on, Focus and Sockets if their rune systems are on, and
            // Salvage if breaking down is on. That is five to nine entries. Each gets a label, a
            // cost or reason text, and an open flag.
            var menu = new List<Choice>();
            int tier = Tier;
            int stones = Enchanting.Afford(player);
            // Blocking reasons in order of precedence: empty slot, then supporter legendary, then
            // rarity off. A blocked menu still lists every entry with the reason greyed in place
            // of its price.
            string blocked = _item == null ? Loc.T("ench_why_empty") : Legendary ? Loc.T("ench_why_legend") : !LootRarity.On ? Loc.T("ench_why_rarity") : null;

            // ---- the corrections --------------------------------------------------------
            int kept = Locks.Count;

            // The kept-mark count only changes the price of the act it was set for. Pick clears
            // Locks, so marks can only be kept while Raise or Reroll is picked.
            Choice raise = Add(menu, Act.Raise, Loc.T(tier <= 0 ? "ench_act_enchant" : "ench_act_raise"), blocked);
            if (blocked == null)
            {
                // Tier 4 cannot rise. A next tier that would draw no marks is shown as having
                // nothing to gain.
                if (tier >= 4) raise.Cost = Grey(Loc.T("ench_why_top"));
                else if (LootRarity.MarksDrawn(_item, tier + 1) <= 0) raise.Cost = Grey(Loc.T("ench_why_nothing"));
                else Price(raise, Enchanting.RaisePriceWith(tier + 1, _act == Act.Raise ? kept : 0), stones);
            }

            Choice reroll = Add(menu, Act.Reroll, Loc.T("ench_act_reroll"), blocked);
            if (blocked == null)
            {
                if (tier <= 0) reroll.Cost = Grey(Loc.T("ench_why_plain_reroll"));
                else Price(reroll, Enchanting.RerollPriceWith(_act == Act.Reroll ? kept : 0), stones);
            }

            Choice inscribe = Add(menu, Act.Inscribe, Loc.T("ench_act_inscribe"), blocked);
            if (blocked == null)
            {
                // Inscribe is open as soon as options exist. The price depends on the option
                // picked, so its affordability is only checked by Ready.
                if (tier <= 0) inscribe.Cost = Grey(Loc.T("ench_why_plain_inscribe", LootRarity.TierName(1)));
                else if (LootRarity.Options(_item).Count == 0) inscribe.Cost = Grey(Loc.T("ench_why_full"));
                else { inscribe.Open = true; inscribe.Cost = MatterLine(player, tier); }
            }

            Choice polish = Add(menu, Act.Strengthen, Loc.T("ench_act_strengthen"), blocked);
            if (blocked == null)
            {
                // Strengthen opens if any non-curse mark can still go up. Its prices are shown per
                // mark in the rows instead.
                if (!LootRarity.MarksOf(_item).Exists(m => !m.Curse && LootRarity.StrengthOf(_item, m.Code, out _, out _, out _)))
                    polish.Cost = Grey(Loc.T(tier <= 0 ? "ench_why_plain_strengthen" : "ench_why_strong"));
                else { polish.Open = true; polish.Cost = Loc.T("ench_cost_per_mark"); }
            }

            Choice take = Add(menu, Act.Remove, Loc.T("ench_act_remove"), blocked);
            if (blocked == null)
            {
                // Remove opens if at least one non-curse mark may be removed.
                if (!LootRarity.MarksOf(_item).Exists(m => !m.Curse && LootRarity.CanRemove(_item, m.Code)))
                    take.Cost = Grey(Loc.T(tier <= 0 ? "ench_why_plain_remove" : "ench_why_nothing_off"));
                else Price(take, Enchanting.RemovePrice, stones);
            }

            if (LootRarity.Curse > 0)
            {
                Choice lift = Add(menu, Act.Lift, Loc.T("ench_act_lift"), blocked);
                if (blocked == null)
                {
                    // Lift is priced only on a cursed item.
                    if (!LootRarity.Cursed(_item)) lift.Cost = Grey(Loc.T("ench_why_no_curse"));
                    else Price(lift, Enchanting.LiftPrice, stones);
                }
            }

            // ---- the focus runes ----------------------------------------------------------
            if (FocusRunes.On)
            {
                Choice focus = Add(menu, Act.Focus, Loc.T("ench_act_focus"), blocked);
                if (blocked == null)
                {
                    // Focus needs the item at the spell tier or above, and at least one carried
                    // rune it can take.
                    if (tier < LootRarity.SpellTierNeeded) focus.Cost = Grey(Loc.T("ench_why_tier", LootRarity.TierName(LootRarity.SpellTierNeeded)));
                    else if (Fitting(player).Count == 0) focus.Cost = Grey(Loc.T("ench_why_no_rune"));
                    else { focus.Open = true; focus.Cost = "<color=" + Good + ">" + Loc.T("ench_cost_rune") + "</color>"; }
                }
            }

            // ---- what sits set into it: the rune stones ---------------------------------
            if (LootRunes.On)
            {
                Choice sockets = Add(menu, Act.Sockets, Loc.T("lrune_act_runes"), blocked);
                if (blocked == null)
                {
                    // Sockets open whenever the item has at least one slot.
                    if (LootRunes.Slots(_item).Length == 0) sockets.Cost = Grey(Loc.T("lrune_why_no_sockets"));
                    else { sockets.Open = true; sockets.Cost = "<color=" + Good + ">" + Loc.T("lrune_cost_runes") + "</color>"; }
                }
            }

            // Breaking down is only open where there is a yield.
            if (LootRunes.SalvageOn)
            {
                Choice salvage = Add(menu, Act.Salvage, Loc.T("lrune_act_break"), blocked);
                if (blocked == null)
                {
                    // Salvage is open only when breaking down an item of this tier yields
                    // something.
                    int yield = LootRunes.Yield(tier);
                    if (yield <= 0) salvage.Cost = Grey(Loc.T("lrune_why_plain_break"));
                    else { salvage.Open = true; salvage.Cost = "<color=" + Good + ">" + Loc.T("lrune_gives", Loc.Plural("ench_cost", yield)) + "</color>"; }
                }
            }

            return menu;
        }

        /// <summary>
        /// Appends an entry. A blocked entry gets its reason greyed as the cost and stays closed;
        /// otherwise the cost starts empty for the caller to fill.
        /// </summary>
        private static Choice Add(List<Choice> list, Act act, string label, string blocked)
        {
            var choice = new Choice { Act = act, Label = label, Cost = blocked != null ? Grey(blocked) : "" };
            list.Add(choice);
            return choice;
        }

        /// <summary>What the next step on this item costs in material.</summary>
        private static string MatterLine(Player player, int tier)
        {
            // With no material for this tier, only the per-mark note is shown. Otherwise the
            // material amount is painted Good or Bad against what the player can afford of it.
            string matter;
            int price;
            if (!Enchanting.Matter(tier, out matter, out price)) return Loc.T("ench_cost_by_mark");
            bool afford = Enchanting.AffordOf(player, matter) >= price;
            return Loc.T("ench_cost_by_mark_and", Paint(afford, price + " " + Localize(matter)));
        }

        private static List<FocusRunes.Carry> Fitting(Player player)
        {
            // The carried focus runes this item can take. With no item the list is empty, and Pick
            // and Ready then have nothing to match.
            var fitting = new List<FocusRunes.Carry>();
            if (_item == null) return fitting;
            foreach (FocusRunes.Carry rune in FocusRunes.Carried(player))
                if (LootRarity.CanTakeSpell(_item, rune.Spell)) fitting.Add(rune);
            return fitting;
        }

        private static void Price(Choice choice, int price, int stones)
        {
            // Opens exactly when stones cover the price. For example, price 3 with 1 stone gives a
            // closed entry reading "need 3, have 1" in Bad.
            choice.Open = stones >= price;
            choice.Cost = choice.Open
                ? Paint(true, Loc.Plural("ench_cost", price))
                : Paint(false, Loc.T("ench_need_have", Loc.Plural("ench_cost", price), stones));
        }

        private static string Paint(bool good, string text) { return "<color=" + (good ? Good : Bad) + ">" + text + "</color>"; }
        /// <summary>
        /// Every greyed cost goes through here, so each one contains Dim. Ready relies on that to
        /// spot blocked choices.
        /// </summary>
        private static string Grey(string text) { return "<color=" + Dim + ">" + text + "</color>"; }

        /// <summary>
        /// The choices in the order Menu lists them, two to a row, each with its cost
        /// beneath it.
        /// </summary>
        private static void Actions(Player player)
        {
            // Lays out the menu as two columns at x 119 and 331, each button with its cost below
            // it. Blocked entries are still pressable, so picking one shows its reason and
            // preview.
            GUIManager gui = GUIManager.Instance;
            List<Choice> menu = Menu(player);

            // More than eight choices pack tighter.
            bool many = menu.Count > 8;
            float step = many ? 46f : 58f;
            float height = many ? 28f : 32f;
            float drop = many ? 22f : 24f;

            for (int i = 0; i < menu.Count; i++)
            {
                Choice choice = menu[i];
                float x = Right + (i % 2 == 0 ? -106f : 106f);
                // For example, entry 5 goes in the right column of row 2, at y -100 - 2×58 = -216,
                // or -192 when packed.
                float y = -100f - (i / 2) * step;
                Mark(Press(choice.Label, new Vector2(x, y), 200f, height, () => Pick(choice.Act), many ? 14 : 15), choice.Act == _act);
                Write(choice.Cost, new Vector2(x, y - drop), 210f, many ? 16f : 20f, many ? 11 : 12, gui.AveriaSerif, gui.ValheimBeige, TextAnchor.MiddleCenter);
            }
        }

        private static void Pick(Act act)
        {
            // Any pick leaves the help text so the preview is shown.
            _help = false;
            // Picking again, a legendary or no item clears the choice.
            _act = _act == act || Legendary || _item == null ? Act.None : act;

            // Switching acts drops the old act's picks and kept marks, even when the new act is
            // None.
            Forget();
            if (_act == Act.Focus)
            {
                List<FocusRunes.Carry> fitting = Fitting(Player.m_localPlayer);
                // With exactly one fitting rune it is chosen at once, so Confirm can be pressed
                // straight away.
                if (fitting.Count == 1) _spell = fitting[0].Spell;
            }
            // The only socket, or the first empty one.
            if (_act == Act.Sockets && _item != null)
            {
                // With one socket it is taken even if filled; otherwise the first empty one is
                // chosen. For example, slots [rune, empty, empty] give socket 1, and all filled
                // gives -1, which means none chosen.
                string[] slots = LootRunes.Slots(_item);
                int clear = Array.FindIndex(slots, slot => string.IsNullOrEmpty(slot));
                _socket = slots.Length == 1 ? 0 : clear;
            }
            Build();
        }

        private static void Choices(Player player)
        {
            _ = GUIManager.Instance;
            const float top = -332f;
            switch (_act)
            {
                // The area under the actions: a note for the acts chosen by mark rows or needing
                // no pick, or a picker grid for Inscribe, Focus and Sockets. With no act it
                // prompts for one.
                case Act.Raise:
                case Act.Reroll:
                    // The keep hint is pluralised by the reroll price.
                    Note(Loc.Plural("ench_hint_keep", Enchanting.RerollPrice), top);
                    return;
                case Act.Strengthen:
                    Note(Loc.T("ench_hint_strengthen"), top);
                    return;
                case Act.Remove:
                    Note(Loc.T("ench_hint_remove"), top);
                    return;
                case Act.Lift:
                    Note(Loc.T("ench_hint_lift"), top);
                    return;
                case Act.Inscribe:
                    Options(player, top);
                    return;
                case Act.Focus:
                    Runes(player, top);
                    return;
                case Act.Sockets:
                    Sockets(player, top);
                    return;
                case Act.Salvage:
                    Note(Loc.T("lrune_break_note", Loc.Plural("ench_cost", LootRunes.Yield(Tier))), top);
                    return;
            }

            Note(Loc.T(_item == null ? "ench_preview_empty" : Legendary ? "ench_legend_pick" : "ench_preview_pick"), top);
        }

        private static void Note(string text, float top)
        {
            // Notes are boxes 410 wide and 140 high, centred on the right column 60 pixels below
            // the given top.
            GUIManager gui = GUIManager.Instance;
            // Right of centre, where the options and the runes are.
            Write(text, new Vector2(Right, top - 60f), 410f, 140f, 14, gui.AveriaSerif, Colour(Dim), TextAnchor.UpperCenter);
        }

        /// <summary>
        /// A grid of three by three inscribe options, each showing its price against the stones
        /// carried, with a pager when there are more than nine.
        /// </summary>
        private static void Options(Player player, float top)
        {
            GUIManager gui = GUIManager.Instance;
            int tier = Tier;
            List<LootRarity.Option> options = LootRarity.Options(_item);

            Write(Loc.T("ench_pick_option"), new Vector2(Right, top + 4f), 410f, 22f, 13, gui.AveriaSerif, gui.ValheimOrange, TextAnchor.MiddleCenter);
            int stones = Enchanting.Afford(player);
            int each = 9;                                    // three by three
            // The pager sits at -528, under the third row.
            int first = Pager(options.Count, each, top - 196f);
            for (int i = first; i < options.Count && i < first + each; i++)
            {
                LootRarity.Option option = options[i];
                int shown = i - first;
                // For example, shown index 4 is column 1, row 1: x 225 and y -332 - 34 - 56 =
                // -422.
                float x = Right + (shown % 3 - 1) * 138f;
                float y = top - 34f - (shown / 3) * 56f;
                int price = Enchanting.InscribePrice(option.Code, tier);
                string label = option.Text + "\n" + Paint(price <= stones, Loc.Plural("ench_cost", price));
                string picked = option.Key;
                // The lambda keeps this option's key; clicking it sets the option and rebuilds.
                Mark(Press(label, new Vector2(x, y), 136f, 52f, () => { _option = picked; Build(); }, 12), _option == option.Key);
            }
        }

        /// <summary>
        /// The fitting focus runes as a two-column list of buttons with the carried count, rows 40
        /// apart and no pager. A click sets the spell.
        /// </summary>
        private static void Runes(Player player, float top)
        {
            GUIManager gui = GUIManager.Instance;
            List<FocusRunes.Carry> fitting = Fitting(player);
            if (fitting.Count == 0) { Note(Loc.T("ench_why_no_rune"), top); return; }

            Write(Loc.T("ench_pick_rune"), new Vector2(Right, top + 4f), 410f, 22f, 13, gui.AveriaSerif, gui.ValheimOrange, TextAnchor.MiddleCenter);
            for (int i = 0; i < fitting.Count; i++)
            {
                FocusRunes.Carry rune = fitting[i];
                float x = Right + (i % 2 == 0 ? -106f : 106f);
                float y = top - 26f - (i / 2) * 40f;
                Mark(Press(Localize(rune.Name) + " (" + rune.Count + ")", new Vector2(x, y), 200f, 32f, () => { _spell = rune.Spell; Build(); }, 13), rune.Spell == _spell);
            }
        }

        // ----------------------------------------------------------------------------------
        // The rune sockets, with a pager for long lists.
        // ----------------------------------------------------------------------------------

        /// <summary>Draws the page buttons and returns the index the list should start at.</summary>
        private static int Pager(int count, int each, float y)
        {
            // Page count is the ceiling of count / each, never below 1. For example, 10 items at 9
            // a page gives 2 pages. The clamp covers a list that shrank since the last draw.
            int pages = Mathf.Max(1, (count + each - 1) / each);
            _page = Mathf.Clamp(_page, 0, pages - 1);
            if (pages <= 1) return 0;

            GUIManager gui = GUIManager.Instance;
            // Both buttons wrap around, so Previous on the first page goes to the last.
            Press(Loc.T("lrune_prev"), new Vector2(Right - 138f, y), 110f, 26f, () => { _page = (_page + pages - 1) % pages; Build(); }, 13);
            Write(Loc.T("lrune_page", _page + 1, pages), new Vector2(Right, y), 150f, 26f, 13, gui.AveriaSerif, gui.ValheimBeige, TextAnchor.MiddleCenter);
            Press(Loc.T("lrune_next"), new Vector2(Right + 138f, y), 110f, 26f, () => { _page = (_page + 1) % pages; Build(); }, 13);
            // Returns the first index of the current page, for example 9 on page 2 of 9 per page.
            return _page * each;
        }

        private static void Sockets(Player player, float top)
        {
            // One button per socket, centred on the right column. A filled socket offers its rune
            // back for a price; an empty one opens a three-by-three grid of carried loot runes
            // with a pager.
            GUIManager gui = GUIManager.Instance;
            string[] slots = LootRunes.Slots(_item);
            // Nothing to put a rune into: say so rather than show a bare prompt.
            if (slots.Length == 0) { Note(Loc.T("lrune_why_no_sockets"), top); return; }

            Write(Loc.T("lrune_pick_socket"), new Vector2(Right, top + 4f), 410f, 22f, 13, gui.AveriaSerif, gui.ValheimOrange, TextAnchor.MiddleCenter);
            for (int i = 0; i < slots.Length; i++)
            {
                int index = i;
                // Sockets are spread 138 apart around the centre. For example, three sockets sit
                // at offsets -138, 0 and 138.
                float x = Right + (i - (slots.Length - 1) / 2f) * 138f;
                // Choosing a socket clears the rune pick and the page, since the rune grid depends
                // on which socket is chosen.
                Mark(Press(string.IsNullOrEmpty(slots[i]) ? Grey(Loc.T("lrune_tip_empty")) : LootRunes.Painted(slots[i]), new Vector2(x, top - 26f), 134f, 32f, () => { _socket = index; _rune = null; _page = 0; Build(); }, 13), _socket == index);
            }

            // No socket chosen yet: only the socket row is drawn.
            if (_socket < 0 || _socket >= slots.Length) return;

            if (!string.IsNullOrEmpty(slots[_socket]))
            {
                // Taking a rune out has its own price, coloured by what the player can afford.
                bool afford = Enchanting.Afford(player) >= LootRunes.TakePrice;
                Note(Loc.T("lrune_take_note", LootRunes.NameOf(slots[_socket]), Paint(afford, Loc.Plural("ench_cost", LootRunes.TakePrice))), top - 80f);
                return;
            }

            List<LootRunes.Carry> carried = LootRunes.Carried(player);
            if (carried.Count == 0) { Note(Loc.T("lrune_no_runes"), top - 80f); return; }

            Write(Loc.T("lrune_pick_rune"), new Vector2(Right, top - 56f), 410f, 22f, 13, gui.AveriaSerif, gui.ValheimOrange, TextAnchor.MiddleCenter);
            // The rune grid starts 84 below the top with rows 36 apart, and shares the page index
            // with the options grid.
            int first = Pager(carried.Count, 9, top - 196f);
            for (int i = first; i < carried.Count && i < first + 9; i++)
            {
                LootRunes.Carry carry = carried[i];
                int shown = i - first;
                float x = Right + (shown % 3 - 1) * 138f;
                float y = top - 84f - (shown / 3) * 36f;
                string rune = carry.Rune.Code;
                Mark(Press(LootRunes.Painted(rune) + " (" + carry.Count + ")", new Vector2(x, y), 134f, 30f, () => { _rune = rune; Build(); }, 13), _rune == rune);
            }
        }

        // ----------------------------------------------------------------------------------
        // The preview: the item now and after the chosen action.
        // ----------------------------------------------------------------------------------

        private static string ActName(Act act)
        {
            // The act's name for the preview title. Raise reads as Enchant on a plain item,
            // matching the menu's label.
            switch (act)
            {
                case Act.Raise: return Loc.T(Tier <= 0 ? "ench_act_enchant" : "ench_act_raise");
                case Act.Reroll: return Loc.T("ench_act_reroll");
                case Act.Inscribe: return Loc.T("ench_act_inscribe");
                case Act.Strengthen: return Loc.T("ench_act_strengthen");
                case Act.Remove: return Loc.T("ench_act_remove");
                case Act.Lift: return Loc.T("ench_act_lift");
                case Act.Focus: return Loc.T("ench_act_focus");
                case Act.Sockets: return Loc.T("lrune_act_runes");
                case Act.Salvage: return Loc.T("lrune_act_break");
                default: return "";
            }
        }

        /// <summary>
        /// The lower area. A supporter legendary gets an explanation block, no act or the help flag
        /// gets the guide or help, and any other act gets a now/after comparison with a hover tile
        /// for results worked out on a copy.
        /// </summary>
        private static void Preview(Player player)
        {
            GUIManager gui = GUIManager.Instance;
            const float Top = -600f;

            if (_item != null && Legendary)
            {
                Legend legend = SupporterLegendaries.Of(_item);
                string name = legend != null ? SupporterLegendaries.NameOf(legend) : Localize(_item.m_shared.m_name);
                var text = new StringBuilder();
                text.Append(Loc.T("ench_legend_why")).Append("\n\n");
                if (legend != null) text.Append("<color=").Append(Good).Append('>').Append(LegendWaking.Line(_item, legend)).Append("</color>\n\n");
                text.Append(Grey(Loc.T("ench_legend_can", LootRarity.TierName(1), LootRarity.TierName(2), LootRarity.TierName(3), LootRarity.TierName(4))));
                Block(Loc.T("ench_legend_title", name), text.ToString(), Top);
                return;
            }

            // With help toggled on, the help text shows even when an act is picked.
            if (_help || _act == Act.None)
            {
                // A plain item with nothing picked gets the first-step guide.
                if (!_help && _item != null && Tier <= 0 && LootRarity.On)
                    Block(Loc.T("ench_first_title"), FirstStep(), Top);
                else
                    Block(Loc.T("ench_help_title"), HelpText(), Top);
                return;
            }

            Write(Loc.T("ench_preview_title", ActName(_act)), new Vector2(0f, Top), 840f, 28f, 19, gui.NorseBold, gui.ValheimOrange, TextAnchor.MiddleCenter);

            // With Top at -600, the body starts at -646 and is 828 - 646 = 182 high. Each column
            // is centred at bodyTop - height/2, so its box runs down to 828 below the panel top.
            float panelTop = Top - 30f;
            Write(Loc.T("ench_now"), new Vector2(Left, panelTop), 400f, 24f, 16, gui.AveriaSerif, gui.ValheimOrange, TextAnchor.MiddleLeft);
            Write(Loc.T("ench_after"), new Vector2(Right, panelTop), 410f, 24f, 16, gui.AveriaSerif, gui.ValheimOrange, TextAnchor.MiddleLeft);

            float bodyTop = panelTop - 16f;
            float height = 828f + bodyTop;
            int tier = Tier;

            var now = new StringBuilder();
            now.Append(LootRarity.Paint(tier, LootRarity.Named(_item, tier))).Append('\n');
            Lines(now, _item);
            Write(now.ToString(), new Vector2(Left, bodyTop - height / 2f), 400f, height, 13, gui.AveriaSerif, gui.ValheimBeige, TextAnchor.UpperLeft);

            ItemDrop.ItemData fixedAfter;
            Write(AfterText(player, tier, out fixedAfter), new Vector2(Right, bodyTop - height / 2f), 410f, height, 13, gui.AveriaSerif, gui.ValheimBeige, TextAnchor.UpperLeft);

            // For the acts whose result is worked out on a copy, hovering it shows the
            // item as that result, with the game's own tooltip.
            if (fixedAfter != null)
            {
                // A 28-pixel tile at the right end of the heading row, showing the copy's icon
                // and, on hover, the game's tooltip for it.
                Transform tile = Box(_panel.transform, new Vector2(415f, panelTop), new Vector2(28f, 28f), new Color(0.08f, 0.06f, 0.05f, 0.92f), null).transform;
                Picture(tile, fixedAfter, 24f);
                Tip(tile.gameObject, fixedAfter);
                Write(Loc.T("ench_after_hover"), new Vector2(305f, panelTop), 180f, 24f, 12, gui.AveriaSerif, Colour(Dim), TextAnchor.MiddleRight);
            }
        }

        /// <summary>A titled block of text across the preview area.</summary>
        private static void Block(string title, string body, float top)
        {
            // Title across the whole width, then a body 800 + top high. With top -600 that is 200,
            // centred 18 + 100 below the title and ending at 818.
            GUIManager gui = GUIManager.Instance;
            Write(title, new Vector2(0f, top), 840f, 28f, 19, gui.NorseBold, gui.ValheimOrange, TextAnchor.MiddleCenter);
            float height = 800f + top;
            Write(body, new Vector2(0f, top - 18f - height / 2f), 810f, height, 13, gui.AveriaSerif, gui.ValheimBeige, TextAnchor.UpperLeft);
        }

        /// <summary>
        /// The guide for a plain item: what enchanting it costs, and the tiers after it.
        /// </summary>
        private static string FirstStep()
        {
            // The raise price for each of tiers 1 to 4, painted in its tier colour, for the
            // guide's ladder line.
            var prices = new List<string>();
            for (int tier = 1; tier <= 4; tier++)
                prices.Add(LootRarity.Paint(tier, LootRarity.TierName(tier)) + " " + Enchanting.RaisePrice(tier).ToString(CultureInfo.InvariantCulture));

            var text = new StringBuilder();
            text.Append(Loc.T("ench_first_body", Loc.T("ench_act_enchant"), LootRarity.Paint(1, LootRarity.TierName(1)), Loc.Plural("ench_cost", Enchanting.RaisePrice(1)))).Append("\n\n");
            text.Append(Loc.T("ench_first_ladder", Loc.T("ench_act_raise"), LootRarity.TierName(2), LootRarity.TierName(3), LootRarity.TierName(4), string.Join(", ", prices.ToArray()))).Append("\n\n");
            text.Append(Loc.T("ench_first_sockets", LootRarity.TierName(2))).Append("\n\n");
            text.Append(Grey(Loc.T("ench_help_open")));
            return text.ToString();
        }

        /// <summary>The help text shown behind "?".</summary>
        private static string HelpText()
        {
            // The rune paragraph only appears when at least one of the rune systems is on.
            var text = new StringBuilder();
            text.Append(Loc.T("ench_help_actions", LootRarity.TierName(1))).Append("\n\n");
            text.Append(Loc.T("ench_help_cost")).Append(' ').Append(Loc.T("ench_help_craft", Loc.T("ench_mode_craft"), Loc.T("ench_mode_enchant"))).Append("\n\n");
            if (FocusRunes.On || LootRunes.On) text.Append(Loc.T("ench_help_runes", LootRarity.TierName(LootRarity.SpellTierNeeded))).Append("\n\n");
            text.Append(Loc.T("ench_help_sockets", LootRarity.TierName(2), LootRarity.TierName(3), LootRarity.TierName(4)));
            return text.ToString();
        }

        /// <summary>The item's marks then its stat line, as one formatted block.</summary>
        private static void Lines(StringBuilder text, ItemDrop.ItemData item)
        {
            // Used for both the current item and the worked copies, so both columns list things
            // the same way: marks with curses in Bad, a greyed note when there are none, then
            // sockets, then stats.
            var marks = LootRarity.MarksOf(item);
            foreach (LootRarity.MarkLine mark in marks)
                text.Append(mark.Curse ? "<color=" + Bad + ">" + mark.Text + "</color>" : mark.Text).Append('\n');
            if (marks.Count == 0) text.Append(Grey(Loc.T("ench_no_marks"))).Append('\n');

            // The rune stones come after the marks and before the numbers.
            if (LootRunes.On && LootRunes.Slots(item).Length > 0)
            {
                // The socket text is only added when runes are on and the item has sockets; any
                // leading newlines from Describe are trimmed so it follows the marks directly.
                var runes = new StringBuilder();
                LootRunes.Describe(item, runes);
                text.Append(runes.ToString().TrimStart('\n')).Append('\n');
            }

            text.Append(Grey(Stats(item)));
        }

        private static string AfterText(Player player, int tier, out ItemDrop.ItemData fixedAfter)
        {
            // Stays null unless the result was worked out on a copy; Preview only adds the hover
            // tile when it is set.
            fixedAfter = null;
            var text = new StringBuilder();
            switch (_act)
            {
                // Raise previews the next tier, capped at 4, and Reroll the same tier. The kept
                // marks are listed in Good, followed by how many fresh marks will be drawn and
                // each possible outcome with its chance.
                case Act.Raise:
                case Act.Reroll:
                    // The kept marks first, then what the re-strike can draw.
                    int next = _act == Act.Raise ? Mathf.Min(tier + 1, 4) : tier;
                    text.Append(LootRarity.Paint(next, LootRarity.Named(_item, next))).Append('\n');
                    foreach (LootRarity.MarkLine mark in LootRarity.MarksOf(_item))
                        if (!mark.Curse && Locks.Contains(mark.Code)) text.Append("<color=").Append(Good).Append('>').Append(Loc.T("ench_after_kept", mark.Text)).Append("</color>\n");

                    int drawn = LootRarity.DrawsWith(_item, next, Locks.Count);
                    // Zero draws on a reroll means every mark is kept. The text asks to let one
                    // go, and Ready refuses the reroll for the same reason.
                    if (drawn <= 0) text.Append(Loc.T(_act == Act.Reroll ? "ench_unlock_one" : "ench_after_nothing_new")).Append('\n');
                    else
                    {
                        text.Append(Loc.Plural("ench_after_draw", drawn)).Append('\n');
                        Outcomes(text, LootRarity.FreshOutcomes(_item, next, Locks));
                    }

                    // The stays line is shown when some mark is kept on a cursed item; otherwise
                    // the chance of a new curse is shown.
                    CurseOdds(text, Locks.Count > 0 && LootRarity.Cursed(_item));
                    text.Append(Grey(Loc.T("ench_after_random")));
                    break;

                case Act.Inscribe:
                    // Inscribe lists the item's marks, leaving out the one the option replaces
                    // when it does, then the new mark in Good.
                    LootRarity.Option option = _option == null ? null : LootRarity.Options(_item).Find(o => o.Key == _option);
                    if (option == null) { text.Append(Loc.T("ench_pick_option")); break; }
                    text.Append(LootRarity.Paint(tier, LootRarity.Named(_item, tier))).Append('\n');
                    foreach (LootRarity.MarkLine mark in LootRarity.MarksOf(_item))
                        if (!option.Replaces || mark.Code != option.Code)
                            text.Append(mark.Curse ? "<color=" + Bad + ">" + mark.Text + "</color>" : mark.Text).Append('\n');
                    text.Append("<color=").Append(Good).Append('>').Append(Loc.T("ench_after_new", option.Text)).Append("</color>\n");
                    // The value rolls within its band.
                    if (option.Code != "wrd") text.Append(Grey(Loc.T("ench_after_value"))).Append('\n');
                    // The limit note names tier 1 even for a plain item, via Mathf.Max.
                    text.Append(Grey(Loc.T("ench_after_limit", LootRarity.TierName(Mathf.Max(1, tier)))));
                    break;

                case Act.Strengthen:
                case Act.Remove:
                    if (string.IsNullOrEmpty(_code)) { text.Append(Loc.T("ench_pick_mark")); break; }
                    // The change is applied to a copy, so the real item only changes on Confirm. A
                    // refused change leaves fixedAfter null and shows why.
                    ItemDrop.ItemData probe = LootRarity.Copy(_item);
                    bool applied = _act == Act.Strengthen ? LootRarity.Strengthen(probe, _code) : LootRarity.RemoveMark(probe, _code);
                    if (!applied) { text.Append(Loc.T(_act == Act.Strengthen ? "ench_at_limit" : "ench_cannot_remove")); break; }
                    fixedAfter = probe;
                    text.Append(LootRarity.Paint(tier, LootRarity.Named(probe, tier))).Append('\n');
                    Lines(text, probe);
                    break;

                case Act.Lift:
                    ItemDrop.ItemData cleansed = LootRarity.Copy(_item);
                    if (!LootRarity.Lift(cleansed)) { text.Append(Loc.T("ench_why_no_curse")); break; }
                    fixedAfter = cleansed;
                    text.Append(LootRarity.Paint(tier, LootRarity.Named(cleansed, tier))).Append('\n');
                    Lines(text, cleansed);
                    break;

                case Act.Focus:
                    if (_spell < 0) { text.Append(Loc.T("ench_pick_rune")); break; }
                    ItemDrop.ItemData focused = LootRarity.Copy(_item);
                    // Giving the spell to the copy can still fail; then the refusal text is shown
                    // without a hover tile.
                    if (!LootRarity.GiveSpell(focused, _spell)) { text.Append(Loc.T("rune_refused")); break; }
                    fixedAfter = focused;
                    text.Append(LootRarity.Paint(tier, LootRarity.Named(focused, tier))).Append('\n');
                    Lines(text, focused);
                    break;

                case Act.Sockets:
                    string[] slots = LootRunes.Slots(_item);
                    if (_socket < 0 || _socket >= slots.Length) { text.Append(Loc.T("lrune_pick_socket")); break; }

                    // A filled socket previews pulling its rune out; an empty one needs a rune
                    // picked and previews setting it.
                    bool pulled = !string.IsNullOrEmpty(slots[_socket]);
                    if (!pulled && _rune == null) { text.Append(Loc.T("lrune_pick_rune")); break; }

                    // Worked out on a copy of the item.
                    ItemDrop.ItemData set = LootRarity.Copy(_item);
                    // Pull counts as having worked when it returns a rune; Put reports with a
                    // bool.
                    bool landed = pulled ? LootRunes.Pull(set, _socket) != null : LootRunes.Put(set, _socket, _rune);
                    if (!landed) { text.Append(Loc.T("lrune_socket_taken")); break; }

                    fixedAfter = set;
                    text.Append(LootRarity.Paint(tier, LootRarity.Named(set, tier))).Append('\n');
                    Lines(text, set);
                    break;

                case Act.Salvage:
                    // Salvage shows the yield, lists any socketed runes, then the line about
                    // losing the item.
                    text.Append(Loc.T("lrune_break_after", LootRarity.Paint(tier, LootRarity.Named(_item, tier)), Loc.Plural("ench_cost", LootRunes.Yield(tier)))).Append('\n');
                    var kept = new List<string>();
                    foreach (string slot in LootRunes.Slots(_item))
                        if (!string.IsNullOrEmpty(slot)) kept.Add(LootRunes.Painted(slot));
                    if (kept.Count > 0) text.Append(Loc.T("lrune_break_runes", string.Join(", ", kept.ToArray()))).Append('\n');
                    // Red, because it spends the item.
                    text.Append("<color=").Append(Bad).Append('>').Append(Loc.T("lrune_break_gone")).Append("</color>");
                    break;
            }
            return text.ToString();
        }

        /// <summary>One line per outcome that can turn up, with the chance it has.</summary>
        private static void Outcomes(StringBuilder text, List<LootRarity.Outcome> outcomes)
        {
            // A chance of 0.999 or more reads as always; others are rounded percentages. For
            // example, 0.333 shows 33.
            foreach (LootRarity.Outcome outcome in outcomes)
            {
                string chance = outcome.Chance >= 0.999f ? Loc.T("ench_always")
                                                         : Loc.T("ench_chance", Mathf.RoundToInt(outcome.Chance * 100f));
                text.Append("  " + outcome.Text + "  <color=" + Good + ">" + chance + "</color>\n");
            }
        }

        /// <summary>The curse line: the chance of one, or that a kept curse stays.</summary>
        private static void CurseOdds(StringBuilder text, bool kept)
        {
            // No curse line at all when curses are off (Curse at or below 0).
            int curse = LootRarity.Curse;
            if (curse <= 0) return;

            text.Append("<color=").Append(Bad).Append('>');
            text.Append(kept ? Loc.T("ench_curse_stays") : Loc.T("ench_curse_chance", curse));
            text.Append("</color>\n");
        }

        /// <summary>
        /// Private members of the game's inventory window reached by name. Any of them may be null,
        /// which TakeDragged and its ?.Invoke check for.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem = SafeAccess.FieldRef<InventoryGui, ItemDrop.ItemData>("m_dragItem");
        private static readonly AccessTools.FieldRef<InventoryGui, Inventory> DragInventory = SafeAccess.FieldRef<InventoryGui, Inventory>("m_dragInventory");
        private static readonly Action<InventoryGui, ItemDrop.ItemData, Inventory, int> SetupDrag =
            SafeAccess.Call<Action<InventoryGui, ItemDrop.ItemData, Inventory, int>>(typeof(InventoryGui), "SetupDragItem");

        private static void Footer(Player player)
        {
            // The confirm bar and the Close button sit 46 above the panel's bottom edge, with the
            // key hint at 90, all anchored bottom-centre.
            GUIManager gui = GUIManager.Instance;
            var anchor = new Vector2(0.5f, 0f);

            string label;
            bool ready = Ready(player, out label);

            GameObject bar = gui.CreateButton(label, _panel.transform, anchor, anchor, new Vector2(-110f, 46f), 460f, 44f);
            Button confirm = bar != null ? bar.GetComponent<Button>() : null;
            if (confirm != null)
            {
                // Confirm can only be clicked when Ready returns true; its caption is the label
                // Ready wrote, rich text included.
                confirm.interactable = ready;
                confirm.onClick.AddListener(Confirm);
                Text caption = bar.GetComponentInChildren<Text>();
                if (caption != null) caption.supportRichText = true;
            }

            GameObject leave = gui.CreateButton(Loc.T("ench_close"), _panel.transform, anchor, anchor, new Vector2(250f, 46f), 170f, 44f);
            Button leaveButton = leave != null ? leave.GetComponent<Button>() : null;
            if (leaveButton != null)
            {
                // Closing hides the inventory, and the panel goes with it.
                leaveButton.onClick.AddListener(() => { if (InventoryGui.instance != null) InventoryGui.instance.Hide(); });
            }

            Write(Loc.T("ench_keys_hint"), new Vector2(0f, 90f), 840f, 22f, 12, gui.AveriaSerif, Colour(Dim), TextAnchor.MiddleCenter, new Vector2(0.5f, 0f));
        }

        /// <summary>The confirm's line and whether it is ready.</summary>
        private static bool Ready(Player player, out string label)
        {
            // Returns whether the confirm can be pressed and writes its caption: either the price
            // to pay, what still has to be picked, or what is short.
            label = Loc.T("ench_confirm_none");
            if (_item == null || _act == Act.None) return false;

            // Looks the act up in the same Menu the buttons show, so readiness matches the buttons
            // on screen.
            Choice chosen = Menu(player).Find(c => c.Act == _act);
            if (chosen == null) return false;

            // The blocked ones already said why, and do not need restating as a price.
            if (chosen.Cost.Contains(Dim)) { label = chosen.Cost; return false; }

            // Past this point the choice is not greyed, because Price only paints with Good or
            // Bad.
            int tier = Tier;
            int stones = Enchanting.Afford(player);
            int price;

            switch (_act)
            {
                // Raise uses the kept-mark count directly, as Menu does while Raise is picked.
                case Act.Raise: price = Enchanting.RaisePriceWith(tier + 1, Locks.Count); break;
                case Act.Reroll:
                    if (LootRarity.DrawsWith(_item, tier, Locks.Count) <= 0) { label = Loc.T("ench_unlock_one"); return false; }
                    price = Enchanting.RerollPriceWith(Locks.Count);
                    break;
                case Act.Lift: price = Enchanting.LiftPrice; break;
                case Act.Remove:
                    if (_code == null) { label = Loc.T("ench_pick_mark"); return false; }
                    price = Enchanting.RemovePrice;
                    break;
                case Act.Strengthen:
                    if (_code == null) { label = Loc.T("ench_pick_mark"); return false; }
                    price = Enchanting.StrengthenPrice(LootRarity.StepsTaken(_item, _code));
                    break;
                case Act.Inscribe:
                    LootRarity.Option option = _option == null ? null : LootRarity.Options(_item).Find(o => o.Key == _option);
                    if (option == null) { label = Loc.T("ench_pick_option"); return false; }
                    price = Enchanting.InscribePrice(option.Code, tier);

                    string matter;
                    int cost;
                    // When the tier needs a material, both stones and material must cover their
                    // prices, and stones are reported first when both fall short. With no material
                    // it breaks out and takes the plain stone price below.
                    if (Enchanting.Matter(tier, out matter, out cost))
                    {
                        int have = Enchanting.AffordOf(player, matter);
                        label = Loc.T("ench_confirm", Loc.Plural("ench_cost", price) + ", " + cost + " " + Localize(matter));
                        if (stones < price) label = Loc.T("ench_need_have", Loc.Plural("ench_cost", price), stones);
                        else if (have < cost) label = Loc.T("ench_need_have", cost + " " + Localize(matter), have);
                        return stones >= price && have >= cost;
                    }
                    break;
                // Focus needs only a fitting rune to be chosen; no stone price is checked here.
                case Act.Focus:
                    FocusRunes.Carry rune = Fitting(player).Find(c => c.Spell == _spell);
                    label = rune != null ? Loc.T("ench_confirm_rune", Localize(rune.Name)) : Loc.T("ench_pick_rune");
                    return rune != null;
                case Act.Sockets:
                    string[] slots = LootRunes.Slots(_item);
                    if (_socket < 0 || _socket >= slots.Length) { label = Loc.T("lrune_pick_socket"); return false; }
                    // Taking a rune out costs stones; setting one needs only that the chosen rune
                    // is still carried.
                    if (!string.IsNullOrEmpty(slots[_socket]))
                    {
                        price = LootRunes.TakePrice;
                        label = Loc.T("lrune_confirm_take", LootRunes.NameOf(slots[_socket]), Loc.Plural("ench_cost", price));
                        return stones >= price;
                    }
                    LootRunes.Carry carry = LootRunes.Carried(player).Find(c => c.Rune.Code == _rune);
                    label = carry != null ? Loc.T("lrune_confirm_set", LootRunes.NameOf(_rune)) : Loc.T("lrune_pick_rune");
                    return carry != null;
                case Act.Salvage:
                    int yield = LootRunes.Yield(tier);
                    label = Loc.T("lrune_confirm_break", Loc.Plural("ench_cost", yield));
                    // Salvage is ready whenever it yields something.
                    return yield > 0;
                default:
                    return false;
            }

            // The common ending for acts priced only in stones.
            label = stones >= price ? Loc.T("ench_confirm", Loc.Plural("ench_cost", price)) : Loc.T("ench_need_have", Loc.Plural("ench_cost", price), stones);
            return stones >= price;
        }

        private static void Confirm()
        {
            Player player = Player.m_localPlayer;
            // Drops the click while the settle window from the last accepted one is still running.
            if (player == null || _item == null || Time.unscaledTime < _calmUntil) return;
            _calmUntil = Time.unscaledTime + Settle;

            // The item left the bag since the last rebuild: the slot empties and nothing is paid.
            if (!player.GetInventory().ContainsItem(_item)) { Select(null); Build(); return; }

            bool ok = false;
            switch (_act)
            {
                // Locks is handed over as a new set, so later changes to the keep toggles do not
                // touch what was passed.
                case Act.Raise: ok = Enchanting.Step(player, _item, true, new HashSet<string>(Locks)); break;
                case Act.Reroll: ok = Enchanting.Step(player, _item, false, new HashSet<string>(Locks)); break;
                case Act.Inscribe: ok = Enchanting.InscribeMark(player, _item, _option); break;
                case Act.Strengthen: ok = Enchanting.StrengthenMark(player, _item, _code); break;
                case Act.Remove: ok = Enchanting.RemoveMark(player, _item, _code); break;
                case Act.Lift: ok = Enchanting.Lift(player, _item); break;
                case Act.Focus:
                    FocusRunes.Carry rune = Fitting(player).Find(c => c.Spell == _spell);
                    ok = rune != null && Enchanting.FocusWith(player, _item, rune.Spell, rune.Name);
                    break;
                case Act.Sockets:
                    // A filled socket gives its rune back, an empty one takes the one
                    // chosen.
                    string[] slots = LootRunes.Slots(_item);
                    // An out-of-range socket leaves ok false and nothing happens.
                    if (_socket >= 0 && _socket < slots.Length)
                        ok = string.IsNullOrEmpty(slots[_socket])
                            ? _rune != null && LootRunes.SetRune(player, _item, _socket, _rune)
                            : LootRunes.TakeRune(player, _item, _socket);
                    // The chosen rune may no longer be carried after setting it, so it is
                    // unpicked.
                    if (ok) _rune = null;   // the carried list just changed, the pick with it
                    break;
                case Act.Salvage:
                    ok = LootRunes.BreakDown(player, _item);
                    // The item no longer exists after breaking it down, so the slot empties
                    // straight away instead of going through the shared ending.
                    if (ok) { EnchantDisplay.Burst(); Select(null); Build(); return; }
                    break;
            }

            // A burst when what was asked for has actually happened.
            if (ok)
            {
                // The burst only plays when the call reported success.
                EnchantDisplay.Burst();

                // Acts that are done once applied drop back to no choice.
                bool spent = _act == Act.Lift || _act == Act.Focus || _act == Act.Inscribe || _act == Act.Remove
                          || (_act == Act.Raise && Tier >= 4);
                // Reroll, Strengthen, Sockets and a Raise below tier 4 stay picked, so they can be
                // confirmed again; the others go back to no choice.
                if (spent) { _act = Act.None; Forget(); }
            }
            Build();
        }

        /// <summary>Takes the item being dragged from the bag into the slot.</summary>
        private static void TakeDragged()
        {
            // Fills the slot from the game's current drag. With nothing dragged, an empty slot
            // gets the hint. An item from another inventory or not in the bag is refused with a
            // message, and an item LootRarity cannot carry is refused with a reason shown in the
            // slot.
            Player player = Player.m_localPlayer;
            InventoryGui gui = InventoryGui.instance;
            if (player == null || gui == null || DragItem == null || DragInventory == null) return;

            ItemDrop.ItemData dragged = DragItem(gui);
            if (dragged?.m_shared == null)
            {
                if (_item == null) player.Message(MessageHud.MessageType.Center, Loc.T("ench_slot_hint"));
                return;
            }

            // Only the player's own inventory counts. Dragging from a chest is refused even though
            // the drag itself is valid.
            if (DragInventory(gui) != player.GetInventory() || !player.GetInventory().ContainsItem(dragged))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("ench_bag_only"));
                return;
            }

            if (!LootRarity.CanCarry(dragged))
            {
                _turnedAway = Loc.T("ench_cannot_carry", Localize(dragged.m_shared.m_name));
                player.Message(MessageHud.MessageType.Center, _turnedAway);
                // Rebuilding puts the refusal reason into the slot area.
                Build();
                return;
            }

            // The game's drag setup is given no item, ending the drag. The item stays in its bag
            // slot, since the panel only keeps a reference to it.
            SetupDrag?.Invoke(gui, null, null, 1);
            // A new item resets the act and the picks through Select.
            Select(dragged);
            Build();
        }

        /// <summary>Swaps this and the crafting window.</summary>
        private static void Switch(bool craft)
        {
            // Clears the UI selection so the button just clicked does not stay selected in the
            // other view.
            _crafting = craft;
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);

            // Crafting means nothing of ours on screen.
            if (craft) { Close(); return; }
            // Going to enchant only hides the tab here; the next Tick finds no panel and builds
            // it.
            Tab(false);
        }

        /// <summary>
        /// The Enchant tab, on the same row the game's own tabs stand on and sized to
        /// share it.
        /// </summary>
        private static void Tab(bool show)
        {
            // Shows or hides the Enchant tab and the runes-off note. When showing, it makes the
            // tab once per inventory window, updates its text and places it right of the game's
            // rightmost tab on the same row.
            InventoryGui gui = InventoryGui.instance;
            if (!show || gui == null)
            {
                if (_tab != null && _tab.gameObject.activeSelf) _tab.gameObject.SetActive(false);
                if (_runesOff != null && _runesOff.activeSelf) _runesOff.SetActive(false);
                return;
            }

            // Once per inventory window: the previous window's tab is not reused.
            if (_tab == null || _tabOwner != gui)
            {
                // A tab from an earlier window is destroyed along with its note before the new
                // ones are made.
                if (_tab != null) UnityEngine.Object.Destroy(_tab.gameObject);
                if (_runesOff != null) UnityEngine.Object.Destroy(_runesOff);
                _runesOff = null; _runesOffText = null;
                // CraftSort's copy of a game tab is preferred; SpareTab is only used when that
                // returns null.
                _tab = CraftSort.TabLike(gui, "CysaRaEnchantTab", () => Switch(false)) ?? SpareTab(gui);
                _tabOwner = gui;
                _tabLabel = _tab != null ? _tab.GetComponentInChildren<TMPro.TMP_Text>(true) : null;
                _tabText = _tab != null && _tabLabel == null ? _tab.GetComponentInChildren<Text>(true) : null;
                // The label keeps to one line, cut with an ellipsis.
                if (_tabLabel != null)
                {
                    _tabLabel.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
                    _tabLabel.overflowMode = TMPro.TextOverflowModes.Ellipsis;
                }
                // With no tab made, this stops here. Since _tab is still null, the next call tries
                // again.
                if (_tab == null) return;
            }

            RunesOff(gui);

            string word = Loc.T("ench_mode_enchant");
            // The text is only written when it differs, so unchanged frames do not touch the
            // label.
            if (_tabLabel != null && _tabLabel.text != word) _tabLabel.text = word;
            if (_tabText != null && _tabText.text != word) _tabText.text = word;
            if (!_tab.gameObject.activeSelf) _tab.gameObject.SetActive(true);

            // The Upgrade tab is used when it is showing, otherwise the Craft tab. Placement is
            // skipped unless it shares the Enchant tab's parent, since local positions are only
            // comparable then.
            Button row = gui.m_tabUpgrade != null && gui.m_tabUpgrade.gameObject.activeSelf ? gui.m_tabUpgrade : gui.m_tabCraft;
            if (row == null || row.transform.parent != _tab.transform.parent) return;
            RectTransform rowParent = _tab.transform.parent as RectTransform;
            if (rowParent == null) return;

            RectTransform rowRect = (RectTransform)row.transform;
            RectTransform mine = (RectTransform)_tab.transform;
            const float gap = 8f;
            float width = rowRect.rect.width;
            // The left edge is the row tab's right edge plus the gap. For example, x 100, pivot
            // 0.5 and width 120 give a right edge of 160, so the left edge is 168.
            float left = rowRect.localPosition.x + (1 - rowRect.pivot.x) * width + gap;

            // Kept clear of the list CraftSort is showing, if any.
            RectTransform left2 = CraftSort.Showing;
            // Corner 0 is the bottom-left. The width is cut so the tab ends one gap before that
            // list's left edge.
            if (left2 != null)
            {
                Vector3[] other = new Vector3[4];
                left2.GetWorldCorners(other);
                width = Mathf.Min(width, rowParent.InverseTransformPoint(other[0]).x - gap - left);
            }
            // Whatever the cut, the tab is at least 96 wide.
            width = Mathf.Max(width, 96f);

            mine.sizeDelta = new Vector2(width, rowRect.rect.height);
            // The x places the left edge where worked out above. The y makes the bottom edge line
            // up with the row tab's bottom at the same height, whatever the two pivots are.
            mine.localPosition = new Vector3(left + mine.pivot.x * width, rowRect.localPosition.y + (mine.pivot.y - rowRect.pivot.y) * rowRect.rect.height, rowRect.localPosition.z);
        }

        /// <summary>
        /// A plain button for the Enchant tab when no tab of the game's could be copied.
        /// </summary>
        private static Button SpareTab(InventoryGui gui)
        {
            // The parent is chosen in order: the Craft tab's row, then the crafting panel, then
            // the GUI front. With none of them there is no tab.
            Transform parent = null;
            if (gui.m_tabCraft != null) parent = gui.m_tabCraft.transform.parent;
            else if (gui.m_crafting != null) parent = gui.m_crafting;
            else if (GUIManager.CustomGUIFront != null) parent = GUIManager.CustomGUIFront.transform;
            if (parent == null) return null;

            var pin = new Vector2(0.5f, 1f);
            GameObject made = GUIManager.Instance.CreateButton(Loc.T("ench_mode_enchant"), parent, pin, pin, new Vector2(0f, -30f), 160f, 40f);
            Button button = made != null ? made.GetComponent<Button>() : null;
            if (button == null)
            {
                if (made != null) UnityEngine.Object.Destroy(made);
                return null;
            }

            made.name = "CysaRaEnchantTab";
            LayoutElement layout = made.GetComponent<LayoutElement>();
            if (layout == null) layout = made.AddComponent<LayoutElement>();
            // Ignoring layout keeps any layout group on the parent from moving or resizing the
            // button.
            layout.ignoreLayout = true;

            button.onClick.AddListener(() => Switch(false));
            Plugin.Detail("Enchanting table: the game's Upgrade tab was not found, so the Enchant tab is a plain button instead.");
            return button;
        }

        /// <summary>
        /// Notes on the crafting window which focus runes are missing, and hides the
        /// note when none are.
        /// </summary>
        private static void RunesOff(InventoryGui gui)
        {
            // Writes a line under the crafting panel listing missing focus runes. It is made once
            // and hidden when none are missing or the crafting panel is absent.
            List<string> missing = FocusRunes.Missing();
            if (missing.Count == 0 || gui.m_crafting == null)
            {
                if (_runesOff != null && _runesOff.activeSelf) _runesOff.SetActive(false);
                return;
            }

            string text = Loc.T("ench_runes_off", string.Join(", ", missing.ToArray()));
            if (_runesOff == null)
            {
                GUIManager gui2 = GUIManager.Instance;
                var pin = new Vector2(0.5f, 0f);
                // Centred 18 below the crafting panel's bottom edge, as wide as that panel and at
                // least 300.
                _runesOff = gui2.CreateText(text, gui.m_crafting, pin, pin, new Vector2(0f, -18f),
                    gui2.AveriaSerifBold, 16, gui2.ValheimOrange, true, Color.black,
                    Mathf.Max(300f, gui.m_crafting.rect.width), 30f, false);
                _runesOffText = _runesOff != null ? _runesOff.GetComponent<Text>() : null;
                if (_runesOffText != null)
                {
                    _runesOffText.alignment = TextAnchor.MiddleCenter;
                    _runesOffText.raycastTarget = false;
                    _runesOffText.horizontalOverflow = HorizontalWrapMode.Wrap;
                }
                if (_runesOff == null) return;
                _runesOff.name = "CysaRaRunesOff";
            }
            // The text is only updated when the missing list reads differently.
            if (_runesOffText != null && _runesOffText.text != text) _runesOffText.text = text;
            if (!_runesOff.activeSelf) _runesOff.SetActive(true);
        }



        private static string Localize(string token)
        {
            // Null gives an empty string, and an empty token or no localization instance returns
            // the token unchanged.
            if (Localization.instance == null || string.IsNullOrEmpty(token)) return token ?? "";
            return Localization.instance.Localize(token);
        }

        private static Color Colour(string html)
        {
            // Text that does not parse as a colour gives gray.
            return ColorUtility.TryParseHtmlString(html, out Color colour) ? colour : Color.gray;
        }

        private static void Write(string text, Vector2 position, float width, float height, int size, Font font, Color colour, TextAnchor anchor)
        {
            // Text is pinned to the panel's top centre by default; the footer passes a bottom pin
            // instead.
            Write(text, position, width, height, size, font, colour, anchor, new Vector2(0.5f, 1f));
        }

        private static void Write(string text, Vector2 position, float width, float height, int size, Font font, Color colour, TextAnchor anchor, Vector2 pin)
        {
            // Every label goes onto the panel itself, so the next Build's child sweep removes it.
            GameObject made = GUIManager.Instance.CreateText(text, _panel.transform, pin, pin, position, font, size, colour, true, Color.black, width, height, false);
            Text write = made != null ? made.GetComponent<Text>() : null;
            if (write != null)
            {
                write.alignment = anchor;
                write.supportRichText = true;
                write.horizontalOverflow = HorizontalWrapMode.Wrap;
                write.verticalOverflow = VerticalWrapMode.Truncate;
                // Labels take no raycasts, so text lying over a button does not block its clicks.
                write.raycastTarget = false;
                Shrink(write, size);
            }
        }

        /// <summary>
        /// Adds a button under the panel's top centre. The click is wrapped in a lambda, and the
        /// label is rich text filling the button with a 4 by 2 pixel inset.
        /// </summary>
        private static GameObject Press(string text, Vector2 position, float width, float height, Action click, int size)
        {
            GUIManager gui = GUIManager.Instance;
            var pin = new Vector2(0.5f, 1f);

            GameObject made = gui.CreateButton(text, _panel.transform, pin, pin, position, width, height);
            Button button = made != null ? made.GetComponent<Button>() : null;
            if (button != null) button.onClick.AddListener(() => click());

            // Rich text, wrapped and cut to the button, shrinking a little if it must.
            Text label = made != null ? made.GetComponentInChildren<Text>() : null;
            if (label != null)
            {
                label.supportRichText = true;
                label.horizontalOverflow = HorizontalWrapMode.Wrap;
                label.verticalOverflow = VerticalWrapMode.Truncate;

                // The label fills the button, inset a little.
                RectTransform rect = label.rectTransform;
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = new Vector2(4f, 2f);
                rect.offsetMax = new Vector2(-4f, -2f);

                Shrink(label, size);
            }
            return made;
        }

        /// <summary>A label at its size, allowed to shrink a few points to fit, never
        /// raised above it.</summary>
        private static void Shrink(Text label, int size)
        {
            // Best fit may shrink the text to at most 6 points below the size, never under 8
            // unless the size itself is smaller. For example, 15 may go down to 9, 12 to 8, and 6
            // stays 6.
            label.fontSize = size;
            label.resizeTextForBestFit = true;
            label.resizeTextMaxSize = size;
            label.resizeTextMinSize = Mathf.Min(size, Mathf.Max(8, size - 6));
        }

        /// <summary>A plain coloured image, clickable when given an action.</summary>
        private static Image Box(Transform parent, Vector2 position, Vector2 size, Color colour, Action click)
        {
            // Every box is named "Slot", whatever it is used for. Positions are taken from the
            // parent's top centre to the box's centre.
            var made = new GameObject("Slot", typeof(RectTransform));
            made.layer = parent.gameObject.layer;
            var rect = (RectTransform)made.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = new Vector2(0.5f, 1f);
            rect.anchorMax = new Vector2(0.5f, 1f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            var image = made.AddComponent<Image>();
            image.color = colour;
            // Only boxes given an action become buttons; borders and the hover tile stay plain
            // images.
            if (click != null)
            {
                var button = made.AddComponent<Button>();
                button.targetGraphic = image;
                button.onClick.AddListener(() => click());
            }
            return image;
        }

        /// <summary>The item's own art, fitted into the frame and simply left out when
        /// the game has none.</summary>
        private static void Picture(Transform parent, ItemDrop.ItemData item, float size)
        {
            // Any exception from GetIcon counts as no icon, and then nothing is added.
            Sprite sprite = null;
            try { sprite = item?.GetIcon(); } catch (Exception) { }
            if (sprite == null) return;

            var made = new GameObject("Icon", typeof(RectTransform)) { layer = parent.gameObject.layer };
            var rect = (RectTransform)made.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = new Vector2(size, size);
            var image = made.AddComponent<Image>();
            image.sprite = sprite;
            image.preserveAspect = true;
            // The icon takes no raycasts, so clicks and drops reach the slot box under it.
            image.raycastTarget = false;
        }

        /// <summary>The game's own item tooltip, fed the item the panel is about.
        /// Borrowed off the inventory's element prefab, and simply skipped when the
        /// prefab is not there to borrow.</summary>
        private static void Tip(GameObject target, ItemDrop.ItemData item)
        {
            // Adds the game's tooltip component with the item's name and tooltip text. A failure
            // is logged and the target is left without a tooltip.
            GameObject prefab = TipPrefab();
            if (prefab == null || item?.m_shared == null) return;
            try
            {
                var tip = target.AddComponent<UITooltip>();
                tip.m_tooltipPrefab = prefab;
                tip.Set(item.m_shared.m_name, item.GetTooltip());
            }
            catch (Exception error)
            {
                Plugin.Detail("Enchanting window: the item tooltip could not be set up, so hovering shows nothing: " + error.Message);
            }
        }

        private static GameObject TipPrefab()
        {
            InventoryGui gui = InventoryGui.instance;
            // The tooltip prefab is taken from the player grid's element prefab; if any step is
            // missing, the result is null.
            GameObject slot = gui != null && gui.m_playerGrid != null ? gui.m_playerGrid.m_elementPrefab : null;
            UITooltip donor = slot != null ? slot.GetComponentInChildren<UITooltip>(true) : null;
            return donor != null ? donor.m_tooltipPrefab : null;
        }

        /// <summary>
        /// Gold is the theme for an empty slot, a plain item and unknown codes; Picked colours the
        /// ring Mark puts on chosen controls.
        /// </summary>
        private static readonly Color Gold = new Color(0.85f, 0.7f, 0.35f, 1f);
        private static readonly Color Picked = new Color(1f, 0.64f, 0.1f, 1f);

        /// <summary>
        /// Codes of the marks kept through a raise or reroll, compared ordinally. Tidy prunes it
        /// and Forget clears it.
        /// </summary>
        private static readonly HashSet<string> Locks = new HashSet<string>(StringComparer.Ordinal);
        private static int _spell = -1;
        private static int _socket = -1;

        /// <summary>
        /// The item frame's outlines, pulsed in the theme colour.
        /// </summary>
        private static readonly List<Outline> Rings = new List<Outline>();
        /// <summary>
        /// Set at the start of every Build by Theme and read by the frame, the borders, Pulse and
        /// the item display.
        /// </summary>
        private static Color _theme = Gold;
        /// <summary>
        /// Ring count at the last pulse. -1 forces a repaint once a rebuild has made new rings.
        /// </summary>
        private static int _pulseRings = -1;

        /// <summary>
        /// One menu entry. Cost is the rich text under its button, either a price painted Good or
        /// Bad or a greyed reason. Open tells whether the entry is open as Menu worked it out.
        /// </summary>
        private sealed class Choice
        {
            internal Act Act;
            internal string Label;
            internal string Cost;
            internal bool Open;
        }

        /// <summary>
        /// Signature adds the act as its int value, so each value here gives a different key.
        /// </summary>
        private enum Act
        {
            None = 0,
            Raise = 1,
            Reroll = 2,
            Inscribe = 3,
            Strengthen = 4,
            Remove = 5,
            Lift = 6,
            Focus = 7,
            Sockets = 8,
            Salvage = 9,
        }
    }
}
