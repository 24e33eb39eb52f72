/*
 * Adds a buildable wardrobe piece, cloned from an existing prefab, and a wood-panel window where
 * the local player can cycle the look shown in each armour slot (and each hand when
 * Transmog.HandsOn is set) and save or recall up to three outfits. Register runs once: it clones
 * and strips the prefab, adds WardrobeSpot, and ties the piece's m_enabled to the synced setting
 * through Apply. Open builds one panel for one spot, and Tick closes it when the player leaves or
 * the feature turns off. Looks live in player.m_customData as "Prefab:0" strings, and an outfit
 * joins the slot values with '|'. _panel and _spot hold the single open window.
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    // A buildable wardrobe for choosing and saving outfit looks.
    internal static class TransmogWardrobe
    {
        /// <summary>
        /// Synced setting for the wardrobe; a null value counts as off everywhere it is read.
        /// </summary>
        internal static Synced<bool> Enabled;

        internal const string PrefabName = "MP_Wardrobe";

        // Where an outfit sits on a character: helmet, chest, legs and cape.
        private static readonly ItemDrop.ItemData.ItemType[] Slots =
        {
            ItemDrop.ItemData.ItemType.Helmet,
            ItemDrop.ItemData.ItemType.Chest,
            ItemDrop.ItemData.ItemType.Legs,
            ItemDrop.ItemData.ItemType.Shoulder
        };

        /// <summary>
        /// Stays null if AddPiece fails, and Apply then does nothing.
        /// </summary>
        private static Piece _piece;
        private static bool _registered;
        /// <summary>
        /// Non-null exactly while the window is open; Close and Tick both test it.
        /// </summary>
        private static GameObject _panel;
        /// <summary>
        /// The wardrobe the window was opened from, used by Tick for the distance check.
        /// </summary>
        private static WardrobeSpot _spot;

        /// <summary>
        /// True only when this setting and the wider Transmog feature are both on.
        /// </summary>
        internal static bool On => Enabled != null && Enabled.Value && Transmog.On;

        internal static void Register()
        {
            // The flag is set before cloning, so a failed clone is not retried and Apply is never
            // subscribed twice.
            if (_registered) return;
            _registered = true;

            // Cloned from the armour stand so the model comes for free.
            string[] sources = { "ArmorStand", "piece_chest_wood" };
            GameObject prefab = null;
            // Sources are tried in order: a missing source is skipped and the first successful
            // clone wins.
            foreach (string source in sources)
            {
                if (PrefabManager.Instance.GetPrefab(source) == null) continue;
                prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, source);
                if (prefab != null) break;
            }

            // Without a Piece component the clone cannot become a buildable piece, so registration
            // stops here and no Apply handlers are subscribed.
            if (prefab == null || prefab.GetComponent<Piece>() == null)
            {
                Plugin.Log.LogWarning("Could not clone the armour stand for the wardrobe, so it will be unavailable.");
                return;
            }

            // The clone keeps only the model: the stand, switch and container behaviour are removed.
            Strip<ArmorStand>(prefab);
            Strip<Switch>(prefab);
            Strip<Container>(prefab);

            // Tick measures the player's distance to this component's transform once Open has been
            // given it.
            prefab.AddComponent<WardrobeSpot>();

            var config = new PieceConfig
            {
                Name = Loc.Token("i56_wardrobe"),
                Description = Loc.Token("i56_wardrobe_desc"),
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Furniture,
                CraftingStation = CraftingStations.Workbench,
                Requirements = new[]
                {
                    new RequirementConfig { Item = "FineWood", Amount = 6, Recover = true },
                    new RequirementConfig { Item = "BronzeNails", Amount = 4, Recover = true },
                    new RequirementConfig { Item = "LeatherScraps", Amount = 4, Recover = true }
                }
            };

            var custom = new CustomPiece(prefab, false, config);
            // _piece is kept only when the piece manager accepts the piece.
            if (PieceManager.Instance.AddPiece(custom)) _piece = custom.Piece;

            // Apply runs on config changes, after pieces register and once now, so m_enabled
            // follows the setting whichever happens last.
            ConfigSync.Changed += Apply;
            PieceManager.OnPiecesRegistered += Apply;
            Apply();
        }

        private static void Strip<T>(GameObject prefab) where T : Component
        {
            // Inactive children are included, and destruction is immediate so the components are
            // gone before the piece is registered.
            foreach (T part in prefab.GetComponentsInChildren<T>(true)) UnityEngine.Object.DestroyImmediate(part, true);
        }

        private static void Apply()
        {
            // Only Enabled decides whether the piece can be built; Transmog.On does not.
            if (_piece != null) _piece.m_enabled = Enabled != null && Enabled.Value;
        }

        // The panel is a window onto your own gear, so standing away from the stand, or
        // pressing cancel, closes it rather than pinning it on your screen.
        internal static void Tick()
        {
            if (_panel == null) return;

            var player = Player.m_localPlayer;
            // Any one of these closes the window: no player, death, no spot, the feature off, more
            // than 6 units from the wardrobe, or cancel pressed.
            if (player == null || player.IsDead() || _spot == null || !On
                || Vector3.Distance(player.transform.position, _spot.transform.position) > 6f
                || ControllerUi.CancelPressed())
            {
                Close();
            }
        }

        // ---- opening and closing ----

        internal static void Open(WardrobeSpot spot)
        {
            // Headless instances or a missing GUI root open nothing; closing first makes a second
            // Open replace the window instead of stacking one.
            if (spot == null || GUIManager.IsHeadless() || GUIManager.CustomGUIFront == null) return;
            Close();
            _spot = spot;
            Build();
        }

        internal static void Close()
        {
            if (_panel == null) return;
            UnityEngine.Object.Destroy(_panel);
            _panel = null;
            // Releases the input block taken in Build; the early return keeps it from being
            // released with no window open.
            GUIManager.BlockInput(false);
        }

        // ---- the panel ----

        private static void Build()
        {
            var gui = GUIManager.Instance;
            Vector2 topLeft = new Vector2(0.5f, 1f);
            Vector2 bottom = new Vector2(0.5f, 0f);

            bool hands = Transmog.HandsOn;
            const float panelW = 560f;
            // The two hand rows add 2 × 58 = 116 to the height, which is the gap between 640 and
            // 756.
            float panelH = hands ? 756f : 640f;
            // Anchored right of centre at 79% of the width, vertically centred.
            Vector2 residentAnchor = new Vector2(0.79f, 0.5f);
            _panel = gui.CreateWoodpanel(GUIManager.CustomGUIFront.transform, residentAnchor,
                residentAnchor, Vector2.zero, panelW, panelH, false);
            PanelScale.Attach((RectTransform)_panel.transform, new Vector2(panelW, panelH), 0.30f);
            PanelScale.KeepOnScreen((RectTransform)_panel.transform);
            GUIManager.BlockInput(true);
            ControllerUi.Focus(_panel);

            Centre(gui.CreateText(Loc.T("i56_wardrobe"), _panel.transform, topLeft, topLeft,
                new Vector2(0f, -48f), gui.NorseBold, 32, gui.ValheimOrange, true, Color.black, 500f, 46f, false));

            // Rows step down 58 from -110: the slot rows sit at -110, -168, -226 and -284. Without
            // hands, the heading sits at -348 and the outfit rows at -394, -446 and -498.
            float y = -110f;
            foreach (ItemDrop.ItemData.ItemType type in Slots)
            {
                // Each lambda captures its own copy, so every row reads and changes its own slot.
                ItemDrop.ItemData.ItemType slot = type;
                // The label is passed as a function so the row can rebuild its text after each
                // arrow click.
                Row(gui, y, () => Transmog.SlotName(slot) + ": " + Current(slot), d => Step(slot, d));
                y -= 58f;
            }

            if (hands)
            {
                foreach (bool right in new[] { true, false })
                {
                    bool side = right;
                    Row(gui, y, () => HandLabel(side), d => StepHand(side, d));
                    y -= 58f;
                }
            }

            Centre(gui.CreateText(Loc.T("i56_wardrobe_outfits"), _panel.transform, topLeft, topLeft,
                new Vector2(0f, y - 6f), gui.AveriaSerif, 20, gui.ValheimOrange, true, Color.black, 480f, 36f, false));
            y -= 52f;

            // Numbers run from 1 to Outfits and form the keys MP_Outfit_1 to MP_Outfit_3.
            for (int number = 1; number <= Outfits; number++)
            {
                int o = number;
                Text label = Label(gui, y, Saved(o));
                // Wearing applies the outfit and then closes the window.
                Button(gui, Loc.T("i56_wardrobe_wear"), topLeft, new Vector2(-190f, y), 130f, () => { Wear(o); Close(); });
                Button(gui, Loc.T("i56_wardrobe_save"), topLeft, new Vector2(190f, y), 130f, () =>
                {
                    Save(o);
                    // Refreshes the caption so the slot shows as filled straight after saving.
                    if (label != null) label.text = Saved(o);
                });
                y -= 52f;
            }

            Button(gui, Loc.T("compa_close"), bottom, new Vector2(0f, 44f), 180f, Close);
        }

        // A caption in the middle of its row, centred on the panel.
        private static Text Label(GUIManager gui, float y, string text)
        {
            Vector2 topLeft = new Vector2(0.5f, 1f);
            GameObject made = gui.CreateText(text, _panel.transform, topLeft, topLeft,
                new Vector2(0f, y), gui.AveriaSerif, 18, gui.ValheimBeige, true, Color.black, 230f, 40f, false);
            Centre(made);
            // Returns null when the text could not be made; callers check before writing to it.
            return made != null ? made.GetComponent<Text>() : null;
        }

        private static void Row(GUIManager gui, float y, Func<string> label, Action<int> change)
        {
            Vector2 topLeft = new Vector2(0.5f, 1f);
            // label() is evaluated once here and again after every arrow press.
            GameObject made = gui.CreateText(label(), _panel.transform, topLeft, topLeft,
                new Vector2(0f, y), gui.AveriaSerif, 19, gui.ValheimBeige, true, Color.black, 340f, 40f, false);
            Centre(made);
            Text text = made != null ? made.GetComponent<Text>() : null;

            // The arrows sit 220 either side of the centred caption.
            Button(gui, "<", topLeft, new Vector2(-220f, y), 60f, () =>
            {
                change(-1);
                if (text != null) text.text = label();
            });
            Button(gui, ">", topLeft, new Vector2(220f, y), 60f, () =>
            {
                change(1);
                if (text != null) text.text = label();
            });
        }

        private static void Button(GUIManager gui, string text, Vector2 anchor, Vector2 position,
            float width, Action onClick)
        {
            GameObject made = gui.CreateButton(text, _panel.transform, anchor, anchor, position, width, 42f);
            Button button = made != null ? made.GetComponent<Button>() : null;
            if (button != null) button.onClick.AddListener(() => onClick());
        }

        // Centres a caption and wraps it, so the long option names and outfit labels do not run off the panel.
        private static void Centre(GameObject made)
        {
            Text text = made != null ? made.GetComponent<Text>() : null;
            if (text == null) return;
            text.alignment = TextAnchor.MiddleCenter;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
        }

        // ---- what the arrows move through ----

        // The items of the given slot this character has discovered, sorted by their shown name.
        private static List<string> Known(ItemDrop.ItemData.ItemType type)
        {
            // Returns an empty list, not null, when there is no player or item database.
            var found = new List<string>();
            Player player = Player.m_localPlayer;
            if (player == null || ObjectDB.instance == null) return found;

            foreach (GameObject go in ObjectDB.instance.m_items)
            {
                ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
                ItemDrop.ItemData.SharedData shared = drop?.m_itemData?.m_shared;
                if (shared == null || shared.m_itemType != type) continue;
                // Items with no icons are skipped.
                if (shared.m_icons == null || shared.m_icons.Length == 0) continue;
                // Only items whose shared name the player has discovered are offered.
                if (!player.IsMaterialKnown(shared.m_name)) continue;
                // The prefab object name is stored, not the shown name; Nice turns it back into
                // the shown one.
                found.Add(go.name);
            }

            // Sorted by localised shown name, so the arrow order matches what the player reads.
            found.Sort((a, b) => string.Compare(Nice(a), Nice(b), StringComparison.CurrentCulture));
            return found;
        }

        private static string Nice(string prefab)
        {
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            // Falls back to the prefab name when no item or shared data is found.
            string raw = drop?.m_itemData?.m_shared?.m_name ?? prefab;
            return Localization.instance == null ? raw : Localization.instance.Localize(raw);
        }

        private static string Value(Player player, ItemDrop.ItemData.ItemType type)
        {
            string key = Transmog.KeyFor(type);
            string value;
            // Never returns null: a missing player, data, key or entry all give "".
            return player?.m_customData != null && key != null && player.m_customData.TryGetValue(key, out value)
                ? value ?? ""
                : "";
        }

        // "HelmetDrake:0" carries a suffix after the colon that is not part of the name.
        private static string PrefabOf(string value)
        {
            int colon = value.LastIndexOf(':');
            // A value with no colon, or one whose only colon is first, is returned whole: ":0"
            // stays ":0".
            return colon <= 0 ? value : value.Substring(0, colon);
        }

        private static string Current(ItemDrop.ItemData.ItemType type)
        {
            string value = Value(Player.m_localPlayer, type);
            // An empty value means no look is set, shown as the player's own gear.
            return value.Length == 0 ? Loc.T("i56_wardrobe_own") : Nice(PrefabOf(value));
        }

        private static void Put(Player player, ItemDrop.ItemData.ItemType type, string value)
        {
            string key = Transmog.KeyFor(type);
            if (player == null || key == null) return;

            if (player.m_customData == null) player.m_customData = new Dictionary<string, string>();
            // An empty value removes the key instead of storing a blank entry.
            if (string.IsNullOrEmpty(value)) player.m_customData.Remove(key);
            else player.m_customData[key] = value;
        }

        // direction is -1 for the previous option, +1 for the next; the blank option
        // (your own gear) sits at the start and is a step like any other.
        private static void Step(ItemDrop.ItemData.ItemType type, int direction)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;

            List<string> choices = Known(type);
            int count = choices.Count + 1;
            // With choices [A,B,C], count is 4. A current "B:0" is index 1, and +1 gives
            // (1+1+1+4)%4 = 3, which is C. From blank, IndexOf is -1, and -1 gives (-1+1-1+4)%4 =
            // 3, wrapping to C. A stored look that is no longer known also counts as blank.
            int at = (choices.IndexOf(PrefabOf(Value(player, type))) + 1 + direction + count) % count;

            // Position 0 is own gear and clears the entry; any other position stores that prefab
            // with the ":0" suffix.
            Put(player, type, at == 0 ? "" : choices[at - 1] + ":0");
            // Refresh is called after every change so the character's shown gear updates at once.
            Transmog.Refresh(player);
        }

        // ---- held items, one hand at a time ----

        private static string HandLabel(bool right)
        {
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData held = Transmog.Held(player, right);
            string side = Loc.T(right ? "transmog_slot_right" : "transmog_slot_left");

            // With nothing held, the row shows the empty-hand text in place of a look.
            if (held?.m_dropPrefab == null) return side + ": " + Loc.T("transmog_hand_empty");
            // A blocked item shows as the player's own gear, and StepHand refuses to change it.
            if (Transmog.HandBlocked(held.m_dropPrefab)) return side + ": " + Loc.T("i56_wardrobe_own");

            string value = Transmog.HandValue(player, held.m_dropPrefab);
            return side + ": " + (value.Length == 0 ? Loc.T("i56_wardrobe_own") : Nice(PrefabOf(value)));
        }

        private static void StepHand(bool right, int direction)
        {
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData held = Transmog.Held(player, right);
            if (player == null) return;

            // Stepping needs a held item, because hand looks are stored per held prefab.
            if (held?.m_dropPrefab == null)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("transmog_hand_hold_first"));
                return;
            }
            if (Transmog.HandBlocked(held.m_dropPrefab))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("transmog_hand_blocked"));
                return;
            }

            List<string> choices = Transmog.HandLooks(player, held.m_dropPrefab);
            // Sorted the same way as Known, so both kinds of row cycle in shown-name order.
            choices.Sort((a, b) => string.Compare(Nice(a), Nice(b), StringComparison.CurrentCulture));

            // The same wrap-around arithmetic as Step, read and written through Transmog's
            // per-item hand storage.
            int count = choices.Count + 1;
            int at = (choices.IndexOf(PrefabOf(Transmog.HandValue(player, held.m_dropPrefab))) + 1
                      + direction + count) % count;
            Transmog.PutHand(player, held.m_dropPrefab, at == 0 ? "" : choices[at - 1] + ":0");
            Transmog.Refresh(player);
        }

        // ---- outfits ----

        private static string Saved(int number)
        {
            Player player = Player.m_localPlayer;
            // A missing or empty entry shows the empty caption; the number is passed into both
            // captions.
            if (player?.m_customData == null
                || !player.m_customData.TryGetValue(OutfitKey + number, out string saved)
                || string.IsNullOrEmpty(saved))
            {
                return Loc.T("i56_wardrobe_empty", number);
            }
            return Loc.T("i56_wardrobe_slot", number);
        }

        private static void Save(int number)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;

            if (player.m_customData == null) player.m_customData = new Dictionary<string, string>();
            string[] parts = new string[Slots.Length];
            // '|' is stripped from each value so the separator stays unambiguous; an unset slot
            // gives an empty part, so a helmet-only outfit is "HelmetDrake:0|||".
            for (int i = 0; i < Slots.Length; i++) parts[i] = Value(player, Slots[i]).Replace("|", "");
            // Overwrites any earlier outfit under this number; only the four armour slots are
            // saved, not hand looks.
            player.m_customData[OutfitKey + number] = string.Join("|", parts);
            player.Message(MessageHud.MessageType.Center, Loc.T("i56_wardrobe_saved", number));
        }

        private static void Wear(int number)
        {
            Player player = Player.m_localPlayer;
            if (player?.m_customData == null
                || !player.m_customData.TryGetValue(OutfitKey + number, out string saved)
                || string.IsNullOrEmpty(saved))
            {
                // With no player the message is skipped and nothing changes.
                player?.Message(MessageHud.MessageType.Center, Loc.T("i56_wardrobe_nothing", number));
                return;
            }

            string[] parts = saved.Split('|');
            // Parts missing from a shorter saved string become "", which clears that slot back to
            // own gear.
            for (int i = 0; i < Slots.Length; i++) Put(player, Slots[i], i < parts.Length ? parts[i] : "");
            Transmog.Refresh(player);
            player.Message(MessageHud.MessageType.Center, Loc.T("i56_wardrobe_worn", number));
        }

        /// <summary>
        /// Prefix for the outfit keys in m_customData; the outfit number is appended to it.
        /// </summary>
        private const string OutfitKey = "MP_Outfit_";
        /// <summary>
        /// Count of outfit rows built and of saved outfits.
        /// </summary>
        private const int Outfits = 3;
    }
}
