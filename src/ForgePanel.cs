/*
 * Lets the player pick a design for the station's bench and one material per part, previews the
 * forged item's stats against a plain sample, and makes it from the bag and, optionally, nearby
 * chests. Open chooses a design and builds the fixed frame once. Fill then clears and redraws the
 * body. Every button handler changes static state (_design, Picks or _note) and calls Fill again.
 * Tick, when called regularly, closes the window once the player dies or walks away. It also
 * redraws when the station level or a material count changes. All state is static, so Open first
 * closes any earlier window, and Close releases the input block Build takes.
 */
using System;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    /// <summary>
    /// The Forge window: opened at a crafting station and shown through Jotunn's GUI front
    /// rather than inside the game's own inventory window.
    /// </summary>
    static class ForgePanel
    {
        /// <summary>
        /// Design size handed to PanelScale. The fixed coordinates below assume this width: for
        /// example, the close button ends at 920 + 104 = 1024, 16 units short of the right edge.
        /// </summary>
        const float Width = 1040f;
        const float Height = 650f;

        static GameObject _panel;
        static RectTransform _body;
        static CraftingStation _station;
        static Forge.Bench _bench;
        static Forge.Design _design;
        static string _seen;      // what has been read out, so the window is not refilled every frame
        /// <summary>
        /// Unscaled time of the next allowed change check, so checks still fall due while the
        /// game's time scale is zero.
        /// </summary>
        static float _rereadAt;
        /// <summary>
        /// Status line shown above the make button when no level or cost warning applies. It is
        /// cleared whenever the kind or a pick changes.
        /// </summary>
        static string _note;

        /// <summary>
        /// Reads false when the config entry is absent, so chests are then ignored both when
        /// counting and when spending.
        /// </summary>
        static bool FromChests => Plugin.CraftFromNearbyChests != null && Plugin.CraftFromNearbyChests.Value;

        /// <summary>
        /// The parts chosen for each kind, kept across windows so reopening does not ask
        /// again. Keyed by the kind's own key so two kinds never share an answer.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, Forge.Stuff[]> Picks =
            new System.Collections.Generic.Dictionary<string, Forge.Stuff[]>(StringComparer.Ordinal);

        #region Window

        internal static bool IsOpen => _panel != null;

        internal static void Open(CraftingStation station, Forge.Bench bench)
        {
            if (Player.m_localPlayer == null || station == null) return;
            if (GUIManager.IsHeadless() || GUIManager.CustomGUIFront == null || GUIManager.Instance == null) return;

            // Destroys any earlier panel and releases its input block before new state is set.
            Close();
            // The game's own window is closed rather than left behind it.
            if (InventoryGui.IsVisible() && InventoryGui.instance != null) InventoryGui.instance.Hide();

            _station = station;
            _bench = bench;
            _note = null;
            _design = null;

            // Starts on the first design registered for this bench. The kind buttons can later
            // switch to the others for the same bench.
            foreach (Forge.Design design in Forge.Designs)
                if (design.Bench == bench) { _design = design; break; }

            // With no design for the bench nothing is built. _panel stays null from Close, so
            // IsOpen is false and Tick returns at once.
            if (_design == null) { _station = null; return; }

            // Build must run first, because Fill draws into the _body it creates.
            Build();
            Fill();

            ControllerUi.Focus(_panel);
        }

        internal static void Close()
        {
            if (_panel != null)
            {
                UnityEngine.Object.Destroy(_panel);
                _panel = null;
                // Released only when a panel existed, which pairs it with the BlockInput(true) in
                // Build.
                GUIManager.BlockInput(false);
            }
            _body = null;
            _station = null;
            _seen = null;
        }

        internal static void Tick()
        {
            if (_panel == null) return;

            Player player = Player.m_localPlayer;
            // Closes on death, when the forge is switched off, or once the player is more than 3
            // units past the station's use distance; with m_useDistance 2 that is beyond 5.
            if (player == null || player.IsDead() || !Forge.On || _station == null
                || Vector3.Distance(player.transform.position, _station.transform.position) > _station.m_useDistance + 3f)
            { Close(); return; }

            if (Time.unscaledTime >= _rereadAt)
            {
                // Limits the comparison to at most twice a second. A redraw follows only when the
                // signature differs.
                _rereadAt = Time.unscaledTime + 0.5f;
                // Only the parts worth acting on: the level and what sits in the bag.
                if (Signature(player) != _seen) Fill();
            }

        }

        /// <summary>
        /// Station level, then the available count for each cost in order. For example, level 2
        /// with counts 5 and 0 gives "2;5,0,". Any change in level or stock changes the string.
        /// </summary>
        static string Signature(Player player)
        {
            Forge.Profile profile = Current(player);
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            text.Append(_station.GetLevel()).Append(';');
            foreach (Forge.Cost need in Forge.Costs(profile)) text.Append(Have(player, need.Prefab)).Append(',');
            return text.ToString();
        }

        #endregion

        #region Stock and picks

        /// <summary>What the player has to build with, counting chests in reach the same way
        /// the workbench's own check does.</summary>
        static int Have(Player player, string prefab)
        {
            // The menu reads what the game reads: a shared name is what counts.
            string name = Forge.SharedName(prefab);
            // A prefab with no shared name counts as none held, so its cost can only be met
            // through the cost cheats.
            if (name == null) return 0;

            int count = player.GetInventory()?.CountItems(name, -1, true) ?? 0;
            // Chests are searched around the station, not the player, within the configured range.
            if (FromChests && _station != null)
                count += CraftReserve.Count(_station.transform.position, Plugin.ChestSearchRange.Value, name, -1);
            return count;
        }

        /// <summary>A kind that has never been held is a kind the player does not know
        /// exists, so it is not offered.</summary>
        static bool Known(Player player, Forge.Stuff stuff)
        {
            // Known through the no-cost cheat, the player's known materials, or by holding some
            // now. A prefab without a shared name is never offered.
            string name = Forge.SharedName(stuff.Prefab);
            if (name != null)
                return player.NoCostCheat() || player.IsMaterialKnown(name) || (player.GetInventory()?.CountItems(name, -1, true) ?? 0) > 0;
            return false;
        }

        static Forge.Stuff[] PicksFor(Player player, Forge.Design design)
        {
            Forge.Stuff[] picks;
            // The stored array is replaced when the design's slot count differs, which discards
            // every earlier pick for that kind.
            if (!Picks.TryGetValue(design.Key, out picks) || picks.Length != design.Slots.Length)
            {
                picks = new Forge.Stuff[design.Slots.Length];
                // The dictionary holds this very array, so writes through the returned array, as
                // in the part buttons, persist across redraws and windows.
                Picks[design.Key] = picks;
            }

            // A pick that is no longer offered or known gives way to the first known option.
            for (int part = 0; part < picks.Length; part++)
            {
                System.Collections.Generic.List<Forge.Stuff> options = Forge.Choices(design, part);
                // Drops a pick that is no longer among the options or no longer known.
                if (picks[part] != null && (!options.Contains(picks[part]) || !Known(player, picks[part])))
                    picks[part] = null;

                // Refills an empty slot with the first known option in Choices order. The slot
                // stays null when none is known.
                if (picks[part] == null) foreach (Forge.Stuff option in options)
                    if (Known(player, option)) { picks[part] = option; break; }
            }
            return picks;
        }

        /// <summary>The build the current picks describe, or null when a part has none.</summary>
        static Forge.Profile Current(Player player)
        {
            if (_design == null || player == null) return null;

            Forge.Stuff[] picks = PicksFor(player, _design);
            // One empty slot yields null, which Result shows as a prompt to pick every part and
            // which Make refuses.
            foreach (Forge.Stuff stuff in picks) if (stuff == null) return null;

            // The profile gets its own copy, so later pick changes cannot alter a profile already
            // built.
            return Forge.Build(_design, (Forge.Stuff[])picks.Clone());
        }

        #endregion

        #region Layout

        static void Build()
        {
            RectTransform front = (RectTransform)GUIManager.CustomGUIFront.transform;
            RectTransform panel = ArmourPaintPanel.NewRect("CysaRaForge", front);
            _panel = panel.gameObject;

            panel.anchorMin = new Vector2(0.5f, 0.5f);
            panel.anchorMax = new Vector2(0.5f, 0.5f);
            panel.pivot = new Vector2(0.5f, 0.5f);
            panel.sizeDelta = new Vector2(Width, Height);
            panel.anchoredPosition = Vector2.zero;

            ArmourPaintPanel.Fill(_panel, ArmourPaintPanel.Round, ArmourPaintPanel.Deep);

            RectTransform glow = ArmourPaintPanel.NewRect("Glow", panel);
            ArmourPaintPanel.Stretch(glow, 0f, 0f, 0f, 0f);
            Image lowGlow = glow.gameObject.AddComponent<Image>();
            // The glow and the border below are decoration that does not catch clicks.
            lowGlow.sprite = ArmourPaintPanel.Glow; lowGlow.color = ArmourPaintPanel.Top; lowGlow.raycastTarget = false;

            RectTransform ring = ArmourPaintPanel.NewRect("Border", panel);
            ArmourPaintPanel.Stretch(ring, 0f, 0f, 0f, 0f);
            Image borderImage = ArmourPaintPanel.Fill(ring.gameObject, ArmourPaintPanel.RingSprite, ArmourPaintPanel.Edge);
            borderImage.raycastTarget = false;

            PanelScale.Attach(panel, new Vector2(Width, Height), 0.3f, null);
            PanelScale.KeepOnScreen(panel, null);

            // Game input stays blocked while the window is open; Close releases it.
            GUIManager.BlockInput(true);

            // Falls back to the raw station name token when no localization is loaded.
            string name = Localization.instance != null ? Localization.instance.Localize(_station.m_name) : _station.m_name;
            Text title = ArmourPaintPanel.Label(panel, name, 32, ArmourPaintPanel.Gold, TextAnchor.MiddleLeft, true);
            title.horizontalOverflow = HorizontalWrapMode.Overflow;
            ArmourPaintPanel.Place(title.rectTransform, 22f, 0f, 520f, 58f);

            ArmourPaintPanel.Place(ArmourPaintPanel.MakeButton(panel, Loc.T("forge_close"), false, Close, false).transform as RectTransform, 920f, 12f, 104f, 34f);

            RectTransform rule = ArmourPaintPanel.NewRect("Hairline", panel);
            ArmourPaintPanel.Place(rule, 10f, 58f, 1020f, 2f);
            Image ruleImage = rule.gameObject.AddComponent<Image>();
            ruleImage.sprite = ArmourPaintPanel.Hairline; ruleImage.raycastTarget = false;

            _body = ArmourPaintPanel.NewRect("Body", panel);
            // The body fills the panel below the 62-unit title strip. Every coordinate in Kinds,
            // Parts and Result is relative to it.
            ArmourPaintPanel.Stretch(_body, 0f, 62f, 0f, 0f);
        }

        static void Fill()
        {
            Player player = Player.m_localPlayer;
            if (_body == null || player == null) return;
            ArmourPaintPanel.Clear(_body);
            // The signature is recorded before drawing, so Tick compares against the state
            // actually on screen.
            _seen = Signature(player);

            Kinds();
            // Current runs PicksFor before Parts does, so unknown picks are already replaced when
            // the part buttons mark the selected one.
            Forge.Profile profile = Current(player);
            Parts(player);
            Result(player, profile);
        }

        static void Kinds()
        {
            ArmourPaintPanel.Header(_body, Loc.T("forge_pick_kind"), 18f, 8f, 200f);

            // Kind buttons run down the left column from 40, spaced 44 apart.
            float top = 40f;
            foreach (Forge.Design design in Forge.Designs)
            {
                if (design.Bench != _bench) continue;

                Forge.Design kind = design;
                // Switching kind keeps each kind's own picks, because Picks is keyed per design.
                ArmourPaintPanel.Place(ArmourPaintPanel.MakeButton(_body, Forge.DesignName(design), design == _design, () => { _design = kind; _note = null; Fill(); }, true)
                    .transform as RectTransform, 18f, top, 190f, 36f);
                top += 44f;
            }
        }

        static void Parts(Player player)
        {
            Forge.Stuff[] picks = PicksFor(player, _design);
            float top = 8f;
            // The part column starts at x 236, just right of the 18 + 190 kind column.
            float right = 236f;

            for (int part = 0; part < _design.Slots.Length; part++)
            {
                ArmourPaintPanel.Header(_body, Forge.PartName(_design.Slots[part].Key), right, top, 470f);
                top += 32f;

                // Four buttons to a row, spaced 117 apart. With five known options, the fifth
                // wraps top by 38. The trailing partial row adds 38 more, then a 10 gap follows.
                int column = 0;
                bool any = false;
                foreach (Forge.Stuff option in Forge.Choices(_design, part))
                {
                    if (!Known(player, option)) continue;
                    any = true;

                    int slot = part;
                    Forge.Stuff chosen = option;
                    string shown = Forge.Shown(option.Prefab);
                    // Writes into the stored picks array, then redraws. PicksFor keeps the new
                    // pick because only known options get a button.
                    Button pick = ArmourPaintPanel.MakeButton(_body, shown, picks[part] == option, () => { PicksFor(player, _design)[slot] = chosen; _note = null; Fill(); }, false);
                    ArmourPaintPanel.Place(pick.transform as RectTransform, right + column * 117f, top, 111f, 32f);
                    column++;
                    if (column == 4) { column = 0; top += 38f; }
                }

                if (!any)
                {
                    ArmourPaintPanel.Place(ArmourPaintPanel.Label(_body, Loc.T("forge_none_known"), 15, ArmourPaintPanel.Muted, TextAnchor.MiddleLeft, false).rectTransform, right, top, 470f, 32f);
                    // Treats the "none known" label as a partial row, so the next header is pushed
                    // below it.
                    column = 1;
                }

                if (column != 0) top += 38f;
                top += 10f;
            }
        }

        static void Result(Player player, Forge.Profile profile)
        {
            // The result column starts at x 724, right of the part buttons' 236 + 470.
            float left = 724f;
            ArmourPaintPanel.Header(_body, Loc.T("forge_you_get"), left, 8f, 300f);

            if (profile == null)
            {
                ArmourPaintPanel.Place(ArmourPaintPanel.Label(_body, Loc.T("forge_pick_all"), 16, ArmourPaintPanel.Muted, TextAnchor.UpperLeft, false).rectTransform, left, 44f, 300f, 60f);
                return;
            }

            // Each stat row compares two samples: one built with the flag true, shown as the
            // forged figure, and one with false, shown as the plain figure.
            ItemDrop.ItemData made = Forge.Sample(profile, true);
            ItemDrop.ItemData plain = Forge.Sample(profile, false);
            // Without both samples, no stats, cost or make button are drawn.
            if (made == null || plain == null) return;

            string name = Localization.instance != null ? Localization.instance.Localize(made.m_shared.m_name) : made.m_shared.m_name;
            ArmourPaintPanel.Place(ArmourPaintPanel.Label(_body, Loc.T("forge_made_name", name), 18, ArmourPaintPanel.TextColor, TextAnchor.UpperLeft, false).rectTransform, left, 40f, 300f, 26f);

            System.Text.StringBuilder text = new System.Text.StringBuilder();
            if (profile.Design.Armour)
            {
                Row(text, "forge_stat_armour", made.GetArmor(1, 0f), plain.GetArmor(1, 0f), true);
                Row(text, "forge_stat_durability", made.GetMaxDurability(1), plain.GetMaxDurability(1), true);
                Row(text, "forge_stat_weight", made.GetNonStackedWeight(), plain.GetNonStackedWeight(), false);
                float plainMovement = made.m_shared.m_movementModifier;
                text.Append(Loc.T("forge_stat_move", Forge.Percent(plainMovement + profile.Total.Movement), Forge.Percent(plainMovement))).Append('\n');
            }
            else
            {
                // Damage is compared as one total, the sum from Hit.
                Row(text, "forge_stat_damage", Hit(made.GetDamage(1, 0f)), Hit(plain.GetDamage(1, 0f)), true);
                // The element line appears only with a positive share. Its key comes from the
                // lowercased element name, for example Fire gives forge_element_fire.
                if (profile.Total.ElementShare > 0f)
                    text.Append("<color=#9fdc6a>").Append(Loc.T("forge_stat_element", Loc.T("forge_element_" + profile.Total.Element.ToString().ToLowerInvariant()))).Append("</color>\n");

                Row(text, "forge_stat_durability", made.GetMaxDurability(1), plain.GetMaxDurability(1), true);
                Row(text, "forge_stat_weight", made.GetNonStackedWeight(), plain.GetNonStackedWeight(), false);
                // Bows compare draw drain, other weapons attack stamina. The forged figure is base
                // × (1 + Stamina): base 10 with Stamina −0.2 reads 8, and lower is better.
                float plainSwing = profile.Design.Bow ? made.m_shared.m_attack.m_drawStaminaDrain : made.m_shared.m_attack.m_attackStamina;
                Row(text, profile.Design.Bow ? "forge_stat_draw" : "forge_stat_swing", plainSwing * (1f + profile.Total.Stamina), plainSwing, false);

                // A bow has no parry; a row that would only ever read nothing is left out
                // rather than printed as zeroes.
                if (!profile.Design.Bow && made.GetBaseBlockPower(1) > 0f)
                    Row(text, "forge_stat_block", made.GetBaseBlockPower(1), plain.GetBaseBlockPower(1), true);
            }

            ArmourPaintPanel.Place(ArmourPaintPanel.Label(_body, text.ToString().TrimEnd('\n'), 15, ArmourPaintPanel.TextColor, TextAnchor.UpperLeft, false).rectTransform, left, 70f, 300f, 160f);

            ArmourPaintPanel.Header(_body, Loc.T("forge_cost"), left, 236f, 300f);
            System.Text.StringBuilder cost = new System.Text.StringBuilder();
            // Either cheat counts every cost as met, though the counts held are still listed.
            bool cheat = player.NoCostCheat() || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost));
            bool affordable = true;
            foreach (Forge.Cost need in Forge.Costs(profile))
            {
                int have = Have(player, need.Prefab);
                // Met when the cheat applies or enough is held. Unmet rows are wrapped in red, and
                // one unmet row makes the build unaffordable.
                bool burdened = cheat || have >= need.Amount;
                affordable &= burdened;
                cost.Append(burdened ? "" : "<color=#ff6a5a>").Append(need.Amount.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(' ').Append(Forge.Shown(need.Prefab)).Append("  ").Append(Loc.T("forge_have", have)).Append(burdened ? "" : "</color>").Append('\n');
            }
            ArmourPaintPanel.Place(ArmourPaintPanel.Label(_body, cost.ToString().TrimEnd('\n'), 15, ArmourPaintPanel.TextColor, TextAnchor.UpperLeft, false).rectTransform, left, 268f, 300f, 150f);

            int needLevel = Forge.LevelFor(profile);
            string say = null;
            // A missing station level is reported ahead of missing materials. _note shows only
            // when neither applies, otherwise the ready text.
            if (_station.GetLevel() < needLevel) say = Loc.T("forge_need_level", needLevel);
            else if (!affordable) say = Loc.T("forge_short");
            ArmourPaintPanel.Place(ArmourPaintPanel.Label(_body, say ?? _note ?? Loc.T("forge_ready"), 15, say != null ? ArmourPaintPanel.Red : ArmourPaintPanel.Muted, TextAnchor.UpperLeft, false).rectTransform, left, 424f, 300f, 60f);

            // Enabled only when no warning applies. The handler uses the player captured at draw
            // time.
            Button go = ArmourPaintPanel.MakeButton(_body, Loc.T("forge_make"), say == null, () => Make(player), true);
            ArmourPaintPanel.Place(go.transform as RectTransform, left, 500f, 300f, 44f);
            go.interactable = say == null;
        }

        static float Hit(HitData.DamageTypes damage)
        {
            // Eight damage types are added; any other field of the damage struct is left out of
            // the total.
            return damage.m_blunt + damage.m_slash + damage.m_pierce + damage.m_fire + damage.m_frost + damage.m_lightning + damage.m_poison + damage.m_spirit;
        }

        static void Row(System.Text.StringBuilder text, string key, float made, float plain, bool higherIsBetter)
        {
            // Values of 10 and up show whole, smaller ones with one decimal: 12.4 shows "12", 7.46
            // shows "7.5".
            string value = made.ToString(made >= 10f ? "0" : "0.0", System.Globalization.CultureInfo.InvariantCulture);
            string basic = plain.ToString(plain >= 10f ? "0" : "0.0", System.Globalization.CultureInfo.InvariantCulture);
            // Relative change from plain, with 0 when plain is about zero, which avoids dividing
            // by it. Made 12 against plain 10 gives 0.2.
            float change = plain > 0.001f ? made / plain - 1f : 0f;
            // Changes under half a percent are grey. Otherwise green when the direction matches
            // higherIsBetter, else red; weight 12 against 10 with higherIsBetter false is red.
            string colour = Mathf.Abs(change) < 0.005f ? "#a8a090" : (change > 0f) == higherIsBetter ? "#9fdc6a" : "#ff6a5a";
            text.Append(Loc.T(key, value)).Append("  <color=").Append(colour).Append('>').Append(Loc.T("forge_vs_plain", basic, Forge.Percent(change))).Append("</color>\n");
        }

        #endregion

        #region Making

        static void Make(Player player)
        {
            Forge.Profile profile = Current(player);
            // Every check is repeated here, because stock or level may have changed since the
            // button was drawn.
            if (profile == null || _station == null || !Forge.On) return;
            if (_station.GetLevel() < Forge.LevelFor(profile)) return;

            Inventory inventory = player.GetInventory();
            // A free slot is required before anything is spent.
            if (inventory == null || !inventory.HaveEmptySlot())
            { _note = Loc.T("forge_bag_full"); Fill(); return; }

            bool cheat = player.NoCostCheat() || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost));
            System.Collections.Generic.List<Forge.Cost> needs = Forge.Costs(profile);
            ZNetView view = _station.GetComponent<ZNetView>();
            // Marks the item as cheated under the no-cost cheat, when the station's ZDO is
            // flagged, or when any cost item in the bag is flagged. AddItem receives this flag.
            bool cheated = player.NoCostCheat() || (view != null && GameAccess.Cheated(view.GetZDO())
                || (needs != null && needs.Exists(need => inventory.ItemCheated(Forge.SharedName(need.Prefab), -1, true))));
            cheated &= !GameAccess.CheatChecksBypassed;

            // The bag first, then the chests in reach. The menu above already counted
            // exactly this, and a chest that empties while a part is being made is
            // reported as it happens rather than spent silently.
            if (!cheat)
            {
                // First pass only checks stock. If any cost is short the menu is redrawn and
                // nothing is taken.
                foreach (Forge.Cost need in needs) if (Have(player, need.Prefab) < need.Amount) { Fill(); return; }
                foreach (Forge.Cost need in needs)
                {
                    string name = Forge.SharedName(need.Prefab);
                    int left = need.Amount;
                    // Takes from the bag first, up to the amount. Needing 10 with 6 in the bag
                    // removes 6 and leaves 4 for the chests.
                    int fromBag = Mathf.Min(left, inventory.CountItems(name, -1, true));
                    if (fromBag > 0) { inventory.RemoveItem(name, fromBag, -1, true); left -= fromBag; }

                    if (left > 0 && FromChests)
                        left -= CraftReserve.Take(_station.transform.position, Plugin.ChestSearchRange.Value, name, left);

                    if (left > 0) Plugin.Log.LogWarning("The forge came up " + left + " " + need.Prefab + " short; a chest emptied while it worked.");
                }
            }

            // Adds one of the profile's base item at quality 1, recording the crafter's id, name
            // and the cheated flag.
            ItemDrop.ItemData item = inventory.AddItem(profile.Base, 1, 1, 0, player.GetPlayerID(), player.GetPlayerName(), cheated, false);
            if (item == null) { _note = Loc.T("forge_bag_full"); Fill(); return; }

            // Applies the forged profile to the new item, which is what sets it apart from a plain
            // one.
            Forge.Stamp(item, profile, player.GetPlayerName());
            if (_station.m_craftItemEffects != null)
                _station.m_craftItemEffects.Create(player.transform.position, Quaternion.identity, null, 1f, -1, default(ZDOID));

            string name2 = Localization.instance != null ? Localization.instance.Localize(item.m_shared.m_name) : item.m_shared.m_name;
            player.Message(MessageHud.MessageType.TopLeft, Loc.T("forge_made", name2), 0, null, false);
            Plugin.Log.LogInfo("Forged " + profile.Base + " from " + Forge.Encode(profile.Design, profile.Picks) + ".");

            // The menu is staying open, so the line saying what came off is shown where
            // the menu already is.
            _note = Loc.T("forge_made", name2);
            // Redraws so the new note and the lowered stock counts show.
            Fill();
        }

        #endregion

    }
}
