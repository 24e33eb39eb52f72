/*
 * Shows the slipway piece's order and lets the player change it: a build plan's slots on the
 * slipway, or a docked ship's refit, with laying, launching, scrapping, mending and saved designs.
 * Open builds the three columns and calls Fill, which reads the yard and draws everything again
 * from scratch. Tick runs every frame, closes the panel when the player leaves or cancels, and
 * calls Fill again when Signature changes. Button handlers send numbered requests to the yard or
 * ship through Shipyard.Send and set _dirty, so the next Tick rereads at once. A refit is edited
 * locally in _refit against _refitBase until Refit pays and sends it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;

namespace CysaRa.Content
{
    // The slipway clipboard. The piece holds the order in the world. This panel
    // is where a player reads that order and changes it, and where a docked
    // ship is mended and refitted.
    //
    // It is drawn on the same stage the armour panel uses and blocks input
    // under it. There is no panel when Jotunn has no custom GUI to draw on
    // (IsHeadless, or no front canvas).
    internal static class ShipyardPanel
    {
        /// <summary>
        /// The size of the panel root, in the same units Place uses for every child; the columns
        /// are laid out to fit inside 1120 by 660.
        /// </summary>
        private const float Width = 1120f;
        private const float Height = 660f;
        /// <summary>
        /// The usual height of a row and of a step between rows, in every column.
        /// </summary>
        private const float Row = 34f;
        /// <summary>
        /// Seconds between Signature checks in Tick when nothing has set _dirty.
        /// </summary>
        private const float Reread = 0.5f;
        /// <summary>
        /// Tick closes the panel past this distance from the yard. The same 30 is also the picker's
        /// row pitch and a squeezed hull button's height.
        /// </summary>
        private const float Reach = 30f;

        /// <summary>
        /// The root object. IsOpen and Tick treat non-null as open, and Close destroys it.
        /// </summary>
        private static GameObject _panel;
        private static RectTransform _left;    // hulls and designs
        private static RectTransform _mid;     // the build, or the refit
        private static RectTransform _right;   // the readout and the buttons
        private static Text _status;
        private static Text _note;
        // How long a note of our own stays up before it goes.
        private static float _noteUntil;
        /// <summary>
        /// The piece this panel was opened on; Close sets it to null, and Tick closes the panel if
        /// it stops being placed.
        /// </summary>
        private static ShipyardPiece _yard;
        /// <summary>
        /// The docked ship being refitted, or null. Fill compares it with what is docked now and
        /// drops a pending refit when they differ.
        /// </summary>
        private static ShipyardShip _ship;
        /// <summary>
        /// Stays null until Fill reads the docked ship's fit. A change of docked ship, Close, and a
        /// finished Refit set it back to null, so the next Fill reads the fit again.
        /// </summary>
        private static int[] _refit;          // the choices we are drawing, pending
        /// <summary>
        /// Compared slot by slot with _refit to mark rows as changed, to price only changed slots,
        /// and to work out RefitWork and RefitProblem.
        /// </summary>
        private static int[] _refitBase;      // what those planks were when this panel opened
        /// <summary>
        /// Clamped into the hull's slot range on every FillSlots, so a stale value from another
        /// hull cannot index past its slots.
        /// </summary>
        private static int _focus;            // the slot whose detail we are drawing
        // What we last drew from, and when we looked. We draw again only
        // when something readable moved.
        private static string _seen;
        /// <summary>
        /// The earliest unscaled time at which Tick checks the signature again.
        /// </summary>
        private static float _rereadAt;
        /// <summary>
        /// Set by Changed and by the button handlers, so the next Tick skips the half-second wait.
        /// </summary>
        private static bool _dirty;
        // Scrapping takes a second press within four seconds of the first.
        private static float _scrapArmed;
        /// <summary>
        /// One receiver for the game's text box, shared by AskName and the Naming property.
        /// </summary>
        private static readonly Namer Asker = new Namer();
        // Which slot's pick-list is open, or -1 for none.
        private static int _picking = -1;

        // ------------------------------------------------------------------
        // Talking: a message on screen, and the same text in the panel's
        // note line for a few seconds.
        // ------------------------------------------------------------------
        internal static void Say(string text)
        {
            // Empty text does nothing at all, so it cannot blank the note line or its timer.
            if (string.IsNullOrEmpty(text)) { return; }
            // Without a local player only the panel's note line is set.
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text);
            if (_note != null)
            {
                _note.text = text;
                // Tick blanks the note once this time has passed.
                _noteUntil = Time.unscaledTime + 6f;
            }
        }

        internal static bool IsOpen { get { return _panel != null; } }
        // True while the name box is up, so keys typed into it are not taken
        // as the player's.
        internal static bool Naming { get { return Asker.Asking; } }

        // ------------------------------------------------------------------
        // Opening and closing.
        // ------------------------------------------------------------------
        internal static void Open(ShipyardPiece yard)
        {
            // With no GUI to draw on, nothing is opened, and any panel already open stays as it
            // was.
            if (yard == null || GUIManager.IsHeadless() || GUIManager.CustomGUIFront == null
                || GUIManager.Instance == null)
            {
                return;
            }
            // Close comes first because it sets _yard and the other state to null, which would
            // wipe anything assigned before it.
            Close();
            _yard = yard;
            _focus = 0;
            _ship = null;
            _refit = null;
            // Build must run before Fill; Fill returns at once without _panel and clears the
            // columns Build made.
            Build();
            Fill();
            ControllerUi.Focus(_panel);
        }

        internal static void Close()
        {
            // BlockInput(false) is paired with the BlockInput(true) in Build, so it runs only when
            // a panel really existed.
            if (_panel != null)
            {
                UnityEngine.Object.Destroy(_panel);
                _panel = null;
                GUIManager.BlockInput(false);
            }
            _yard = null;
            _ship = null;
            _refit = null;
            _seen = null;
            // Clears the flag so a name box left pending cannot hold Tick in its early return
            // after the panel is gone.
            Asker.Asking = false;
        }

        // The caller already spoke (a zdo arriving, a press we sent), so poke
        // the re-read instead of waiting out its timer.
        internal static void Changed() { _dirty = true; }

        /// <summary>
        /// Formats a multiplier with two decimals and a point in every locale; 1.25 reads "x1.25"
        /// and 0.9 reads "x0.90".
        /// </summary>
        internal static string Times(float value)
        {
            return "x" + value.ToString("0.00", CultureInfo.InvariantCulture);
        }

        // Called every frame: closes the panel when the player is gone, dead,
        // out of reach or cancels, and redraws when what it shows has moved.
        internal static void Tick()
        {
            // Nothing to watch with no panel.
            if (_panel == null) { return; }
            // While the name box is up, Tick does nothing else, so the panel neither closes nor
            // redraws under it.
            if (Asker.Asking)
            {
                if (Ui.TextBoxUp() || TextInput.IsVisible()) { return; }
                // The box closed without SetText being called, so the flag is cleared here.
                Asker.Asking = false;
            }
            // A _noteUntil of zero means no note is waiting to be blanked.
            if (_note != null && _noteUntil > 0f && Time.unscaledTime > _noteUntil)
            {
                _noteUntil = 0f;
                _note.text = "";
            }
            Player player = Player.m_localPlayer;
            // Any of these closes the panel: no player, a dead player, shipyards switched off, the
            // yard gone or no longer placed, or the player more than 30 units from it.
            if (player == null || player.IsDead() || !Shipyard.On || _yard == null || !_yard.Placed
                || Vector3.Distance(player.transform.position, _yard.transform.position) > Reach)
            {
                Close();
                return;
            }
            if (ControllerUi.CancelPressed())
            {
                Close();
                return;
            }
            // Reads again at most every half second unless something set _dirty.
            if (Time.unscaledTime < _rereadAt && !_dirty) { return; }
            _rereadAt = Time.unscaledTime + Reread;
            _dirty = false;
            // Fill runs only when the signature string differs. A whole-percent change in the
            // docked ship's health is enough, and so is one more item in the inventory.
            if (Signature(player) != _seen)
            {
                Fill();
            }
        }

        // Everything the panel draws from, as one line to compare.
        private static string Signature(Player player)
        {
            // Segments are split by '#': the yard's build text, the docked ship, the player's
            // inventory, then the panel's own focus and pending refit.
            StringBuilder text = new StringBuilder();
            text.Append(_yard.BuildText).Append('#');
            // Like Fill, looks at a docked ship only when there is no plan, so the signature
            // follows what is actually drawn.
            Ship ship = _yard.Plan() == null ? _yard.Docked() : null;
            if (ship != null)
            {
                ZNetView view = ship.GetComponent<ZNetView>();
                // The ship's id and its stored fit string, so a different ship or a changed fit
                // both count as a change.
                text.Append(view.GetZDO().m_uid.ToString()).Append(view.GetZDO().GetString("MP_sy_fit", ""));
                WearNTear wear = ship.GetComponent<WearNTear>();
                if (wear != null)
                {
                    // Rounded to a whole percent, so changes smaller than one percent do not cause
                    // a redraw.
                    text.Append(Mathf.RoundToInt(wear.GetHealthPercentage() * 100f));
                }
            }
            // Costs and affordability are drawn against the player, so a change in item count or
            // total weight redraws them.
            text.Append('#').Append(player.GetInventory().NrOfItems()).Append(player.GetInventory().GetTotalWeight().ToString(CultureInfo.InvariantCulture));
            // Local choices are part of the signature too, so Fill's stored _seen stays in step
            // with what it drew.
            text.Append('#').Append(_focus).Append(_refit != null ? string.Join(",", Array.ConvertAll(_refit, c => c.ToString())) : "");
            return text.ToString();
        }

        // ------------------------------------------------------------------
        // Layout. Three columns: choices, the slipway itself, and the readout.
        // ------------------------------------------------------------------
        private static void Build()
        {
            // Everything is parented to Jotunn's front canvas, and the root is centred on it.
            RectTransform front = (RectTransform)GUIManager.CustomGUIFront.transform;
            RectTransform root = ArmourPaintPanel.NewRect("CysaRaShipyard", front);
            _panel = root.gameObject;
            root.anchorMin = new Vector2(0.5f, 0.5f);
            root.anchorMax = new Vector2(0.5f, 0.5f);
            root.pivot = new Vector2(0.5f, 0.5f);
            root.sizeDelta = new Vector2(Width, Height);
            root.anchoredPosition = Vector2.zero;
            // Layers are added in order: background fill, glow, then border, with later siblings
            // drawn on top.
            ArmourPaintPanel.Fill(_panel, ArmourPaintPanel.Round, ArmourPaintPanel.Deep);

            RectTransform lift = ArmourPaintPanel.NewRect("Glow", root);
            ArmourPaintPanel.Stretch(lift, 0f, 0f, 0f, 0f);
            Image glow = lift.gameObject.AddComponent<Image>();
            glow.sprite = ArmourPaintPanel.Glow;
            glow.color = ArmourPaintPanel.Top;
            // Decorative images take no pointer events, so clicks reach the buttons under them.
            glow.raycastTarget = false;

            RectTransform rim = ArmourPaintPanel.NewRect("Border", root);
            ArmourPaintPanel.Stretch(rim, 0f, 0f, 0f, 0f);
            ArmourPaintPanel.Fill(rim.gameObject, ArmourPaintPanel.RingSprite, ArmourPaintPanel.Edge).raycastTarget = false;

            PanelScale.Attach(root, new Vector2(Width, Height), 0.30f);
            PanelScale.KeepOnScreen(root);
            // Stops game input while the panel is up; Close lifts it.
            GUIManager.BlockInput(true);

            Text title = ArmourPaintPanel.Label(root, Loc.T("shipyard_title"), 32, ArmourPaintPanel.Gold, TextAnchor.MiddleLeft, true);
            title.horizontalOverflow = HorizontalWrapMode.Overflow;
            ArmourPaintPanel.Place(title.rectTransform, 22f, 0f, 420f, 58f);
            _status = ArmourPaintPanel.Label(root, "", 15, ArmourPaintPanel.Muted, TextAnchor.MiddleRight, false);
            _status.horizontalOverflow = HorizontalWrapMode.Overflow;
            ArmourPaintPanel.Place(_status.rectTransform, 440f, 0f, 540f, 58f);
            // What Say last told us, or nothing; it clears itself after a few
            // seconds.
            _note = ArmourPaintPanel.Label(root, "", 15, ArmourPaintPanel.Gold, TextAnchor.MiddleCenter, false);
            _note.horizontalOverflow = HorizontalWrapMode.Overflow;
            ArmourPaintPanel.Place(_note.rectTransform, 22f, 630f, 1076f, 24f);
            // Reset so no timer left from an earlier panel blanks this new note line.
            _noteUntil = 0f;
            ArmourPaintPanel.Place(ArmourPaintPanel.MakeButton(root, Loc.T("shipyard_close"), false, Close).transform, 1000f, 12f, 104f, Row);

            RectTransform line = ArmourPaintPanel.NewRect("Hairline", root);
            ArmourPaintPanel.Place(line, 10f, 58f, 1100f, 2f);
            Image burnish = line.gameObject.AddComponent<Image>();
            burnish.sprite = ArmourPaintPanel.Hairline;
            burnish.raycastTarget = false;

            // Three columns side by side: hulls and designs at 18, the slots at 266 and the
            // readout at 824, each 580 tall under the hairline.
            _left = ArmourPaintPanel.NewRect("Hulls", root);
            ArmourPaintPanel.Place(_left, 18f, 66f, 230f, 580f);
            _mid = ArmourPaintPanel.NewRect("Slots", root);
            ArmourPaintPanel.Place(_mid, 266f, 66f, 540f, 580f);
            _right = ArmourPaintPanel.NewRect("Ship", root);
            ArmourPaintPanel.Place(_right, 824f, 66f, 278f, 580f);
        }

        // Everything the panel draws, re-read from the yard it belongs to.
        private static void Fill()
        {
            // Handlers can call Fill after Close, so it must do nothing then.
            if (_panel == null || _yard == null) { return; }
            Player player = Player.m_localPlayer;
            // Recorded before drawing, so Tick compares against exactly the state this drawing
            // came from.
            _seen = Signature(player);
            // Every column is rebuilt from nothing each time. No child survives a Fill, including
            // an open picker, which FillSlots draws again.
            ArmourPaintPanel.Clear(_left);
            ArmourPaintPanel.Clear(_mid);
            ArmourPaintPanel.Clear(_right);

            // A plan on the slipway takes precedence, and a docked ship is looked at only when
            // there is none.
            Shipyard.Plan plan = _yard.Plan();
            Ship ship = plan == null ? _yard.Docked() : null;
            ShipyardShip docked = ship != null ? ship.GetComponent<ShipyardShip>() : null;
            // A different ship, or none, discards the pending refit so it is never applied to the
            // wrong ship.
            if (docked != _ship)
            {
                _ship = docked;
                _refit = null;
            }
            if (_ship != null && _ship.Hull != null && _refit == null)
            {
                // The fit the ship carries; one without a fit, or with
                // another hull's, reads as its vanilla fit.
                ZDO z = _ship.View.GetZDO();
                Shipyard.Hull held; int[] were; bool whole;
                // Uses the stored choices only when the fit string reads and names this same hull;
                // otherwise VanillaFit supplies them.
                int[] fit = Shipyard.ReadFit(z.GetString("MP_sy_fit", ""), out held, out were, out whole) && held == _ship.Hull
                    ? were : Shipyard.VanillaFit(_ship.Hull, z);
                // The base and the edited copy start equal and are separate arrays, so edits to
                // _refit never move the base.
                _refitBase = fit;
                _refit = (int[])fit.Clone();
            }

            FillLeft(player, plan);
            // Three modes: a build on the slipway, a refit of a docked ship with a known hull, or
            // an empty yard with a hint.
            if (plan != null)
            {
                // Progress is a fraction shown as a whole percent; 0.456 reads as 46.
                _status.text = Loc.T("shipyard_status_build", Loc.T("shipyard_hull_" + plan.Hull.Key), Mathf.RoundToInt(Shipyard.Progress(plan) * 100f));
                // Build mode passes the laid counts, so rows show their progress and lock once
                // started.
                FillSlots(player, plan.Hull, plan.Choice, plan.Done, true);
                FillReadout(player, plan.Hull, plan.Choice, plan, null);
            }
            else if (_ship != null && _ship.Hull != null && _refit != null)
            {
                _status.text = Loc.T("shipyard_status_refit", Loc.T("shipyard_hull_" + _ship.Hull.Key));
                // Refit mode passes no laid counts, and FillSlots then compares against _refitBase
                // instead.
                FillSlots(player, _ship.Hull, _refit, null, false);
                FillReadout(player, _ship.Hull, _refit, null, _ship);
            }
            else
            {
                _status.text = Loc.T("shipyard_status_empty");
                Text hint = ArmourPaintPanel.Label(_mid, Loc.T("shipyard_hint_empty"), 17, ArmourPaintPanel.TextColor, TextAnchor.UpperLeft, false);
                ArmourPaintPanel.Place(hint.rectTransform, 0f, 40f, 520f, 200f);
            }
        }

        // ------------------------------------------------------------------
        // The left column: the hulls, then the designs.
        // ------------------------------------------------------------------
        private static void FillLeft(Player player, Shipyard.Plan plan)
        {
            ArmourPaintPanel.Header(_left, Loc.T("shipyard_hulls"), 0f, 0f, 230f);
            float y = Row;
            // With more than a couple of hulls the rows get shorter, and a
            // hull's note is shown only when it is locked or being built.
            bool squeeze = Shipyard.Hulls.Length > 2;
            foreach (Shipyard.Hull hull in Shipyard.Hulls)
            {
                // The copy is what the click handler captures.
                Shipyard.Hull pick = hull;
                string why = Shipyard.Locked(player, hull);
                bool current = plan != null && plan.Hull == hull;
                ArmourPaintPanel.Place(ArmourPaintPanel.MakeButton(_left, Loc.T("shipyard_hull_" + hull.Key), current,
                    () => { string lock2 = Shipyard.Locked(Player.m_localPlayer, pick); if (lock2 != null) { Say(lock2); return; } PickHull(pick); }).transform,
                    0f, y, 230f, squeeze ? Reach : Row);
                y += squeeze ? 32f : 38f;
                // Squeezed rows keep a note only for a locked hull or the one being built.
                if (!squeeze || why != null || current)
                {
                    // Red shows the lock reason; otherwise a muted line gives the hull's limit and
                    // plank count.
                    Text n = ArmourPaintPanel.Label(_left, why ?? Loc.T("shipyard_hull_note", Mathf.RoundToInt(hull.Limit), hull.Planks), 13, why != null ? ArmourPaintPanel.Red : ArmourPaintPanel.Muted, TextAnchor.UpperLeft, false);
                    ArmourPaintPanel.Place(n.rectTransform, 4f, y, 226f, squeeze ? 18f : Row);
                    y += squeeze ? 20f : 38f;
                }
            }
            y += 6f;

            ArmourPaintPanel.Header(_left, Loc.T("shipyard_designs"), 0f, y, 230f);
            y += 32f;
            // Listed in stored order; each row's index is what the handlers use to find it again.
            List<Shipyard.Design> designs = Shipyard.Designs(player);
            if (designs.Count == 0)
            {
                Text none = ArmourPaintPanel.Label(_left, Loc.T("shipyard_designs_none"), 13, ArmourPaintPanel.Muted, TextAnchor.UpperLeft, false);
                ArmourPaintPanel.Place(none.rectTransform, 4f, y, 226f, Row);
                y += 36f;
            }
            for (int i = 0; i < designs.Count; i++)
            {
                // A for loop shares one variable across its iterations, so the closures need this
                // copy or they would all see the final count.
                int index = i;
                ArmourPaintPanel.Place(ArmourPaintPanel.MakeButton(_left, designs[i].Name, false, () => UseDesign(index), true).transform,
                    0f, y, 140f, 28f);
                // A design can be copied out as a line of text.
                ArmourPaintPanel.Place(ArmourPaintPanel.MakeButton(_left, Loc.T("shipyard_code_copy"), false, () => CopyDesign(index), true).transform,
                    144f, y, 54f, 28f);
                ArmourPaintPanel.Place(ArmourPaintPanel.MakeButton(_left, "X", false, () => ForgetDesign(index), true).transform,
                    202f, y, 28f, 28f);
                y += 32f;
            }
            // The save button sits just under the last design row.
            ArmourPaintPanel.Place(ArmourPaintPanel.MakeButton(_left, Loc.T("shipyard_design_save"), false, QuickSave).transform,
                0f, y + 4f, 230f, Row);
            // Only while there is room for another design.
            if (designs.Count < 8)
            {
                // PasteDesign still checks the limit after dropping any design of the same name.
                ArmourPaintPanel.Place(ArmourPaintPanel.MakeButton(_left, Loc.T("shipyard_code_paste"), false, PasteDesign).transform,
                    0f, y + 42f, 230f, Row);
            }
        }

        // The design as one line, put on the clipboard.
        private static void CopyDesign(int index)
        {
            Player player = Player.m_localPlayer;
            List<Shipyard.Design> designs = Shipyard.Designs(player);
            // The list is read again at click time and the index bounds-checked, since saved
            // designs may have changed after drawing.
            if (player == null || index < 0 || index >= designs.Count) { return; }
            string code = Shipyard.DesignCode(designs[index]);
            // A design that gives no code is not copied.
            if (code == null) { return; }
            // Puts the code on the system clipboard.
            GUIUtility.systemCopyBuffer = code;
            Plugin.Log.LogInfo("Shipyard copied the design " + designs[index].Name
                + " as a code of " + code.Length.ToString(CultureInfo.InvariantCulture) + " characters.");
            Say(Loc.T("shipyard_code_copied", designs[index].Name));
        }

        // Reads a design code from the clipboard and adds it to the list,
        // replacing one of the same name.
        private static void PasteDesign()
        {
            Player player = Player.m_localPlayer;
            if (player == null) { return; }
            // A null clipboard is read as empty text.
            string clip = GUIUtility.systemCopyBuffer ?? "";
            Shipyard.Design mine = Shipyard.ReadCode(clip);
            if (mine == null)
            {
                // Logged so a report can say why nothing was added.
                Plugin.Log.LogInfo("Shipyard paste: the clipboard held no ship design code ("
                    + clip.Length.ToString(CultureInfo.InvariantCulture) + " characters"
                    + (clip.IndexOf("MPS1:", StringComparison.Ordinal) >= 0 ? ", it has MPS1 but the rest did not read" : "")
                    + ").");
                Say(Loc.T("shipyard_code_bad"));
                return;
            }
            List<Shipyard.Design> designs = Shipyard.Designs(player);
            // A same-named design, compared without case, is dropped before the count check. A
            // paste can therefore replace an existing design even when the list already holds
            // eight.
            designs.RemoveAll(d => string.Equals(d.Name, mine.Name, StringComparison.OrdinalIgnoreCase));
            // Eight is the most designs kept.
            if (designs.Count >= 8)
            {
                Say(Loc.T("shipyard_designs_full", 8));
                return;
            }
            designs.Add(mine);
            Shipyard.SaveDesigns(player, designs);
            Say(Loc.T("shipyard_code_added", mine.Name));
            // Redraws so the new design appears in the list.
            Fill();
        }

        // ------------------------------------------------------------------
        // The middle column: the slots, in the build order the hull was
        // drawn in so a player can see what "Needs" is pointing at.
        // ------------------------------------------------------------------
        private static void FillSlots(Player player, Shipyard.Hull hull, int[] choice, int[] done, bool building)
        {
            ArmourPaintPanel.Header(_mid, Loc.T(building ? "shipyard_slots" : "shipyard_refit_slots"), 0f, 0f, 540f);
            // Clamped into 0 to the last slot, for a focus carried over from another hull.
            _focus = Mathf.Clamp(_focus, 0, hull.Slots.Length - 1);
            float y0 = 32f;
            // The plan is fetched here for the Ready checks on each row's lay button.
            Shipyard.Plan shipPlan = building ? _yard.Plan() : null;
            for (int index = 0; index < hull.Slots.Length; index++)
            {
                int i = index;
                Shipyard.Part part = Shipyard.PartOf(hull, i, choice[i]);
                int units = Shipyard.Units(hull, i, choice[i]);
                // In a build, a slot with any units laid is locked, and its part can no longer be
                // changed.
                bool locked = building && done[i] > 0;

                // Pressing the slot's name only moves the detail text to it.
                ArmourPaintPanel.Place(ArmourPaintPanel.MakeButton(_mid, Loc.T("shipyard_slot_" + hull.Slots[i].Key), i == _focus,
                    () => { _focus = i; Fill(); }, true).transform, 0f, y0, 128f, 28f);

                Button prev = ArmourPaintPanel.MakeButton(_mid, "<", false, () => Step(hull, i, -1, building));
                ArmourPaintPanel.Place(prev.transform, 134f, y0, 28f, 28f);
                // Stepping needs an unlocked slot with more than one option.
                prev.interactable = !(locked) && hull.Slots[i].Options.Length > 1;

                // A part the player cannot have yet is shown in red.
                string why = Shipyard.Locked(player, part);
                // The pick-list opens under the same rule as the step buttons.
                bool list = !locked && hull.Slots[i].Options.Length > 1;
                Button partButton = ArmourPaintPanel.MakeButton(_mid,
                    why != null ? "<color=#e88a7a>" + Loc.T("shipyard_part_" + part.Key) + "</color>" : Loc.T("shipyard_part_" + part.Key),
                    _picking == i, () => { _focus = i; _picking = _picking == i ? -1 : i; Fill(); });
                ArmourPaintPanel.Place(partButton.transform, 166f, y0, 188f, 28f);
                partButton.interactable = list;

                Button next = ArmourPaintPanel.MakeButton(_mid, ">", false, () => Step(hull, i, 1, building));
                ArmourPaintPanel.Place(next.transform, 358f, y0, 28f, 28f);
                next.interactable = !(locked) && hull.Slots[i].Options.Length > 1;

                if (building)
                {
                    // A slot is complete when its laid count reaches its units. One of zero units
                    // counts as complete, shows no count, and offers no lay.
                    bool comp = done[i] >= units;
                    Text count = ArmourPaintPanel.Label(_mid, units <= 0 ? "" : done[i] + "/" + units, 15,
                        comp ? ArmourPaintPanel.Gold : ArmourPaintPanel.Muted, TextAnchor.MiddleCenter, false);
                    ArmourPaintPanel.Place(count.rectTransform, 390f, y0, 64f, 28f);

                    Button lay = ArmourPaintPanel.MakeButton(_mid, Loc.T("shipyard_lay"), false, () => LayOne(i));
                    ArmourPaintPanel.Place(lay.transform, 458f, y0, 82f, 28f);
                    // Laying one needs an unfinished slot, a live plan, the yard saying the slot
                    // is ready, and a part the player has unlocked.
                    lay.interactable = !comp && shipPlan != null && Shipyard.Ready(shipPlan, i) && why == null;
                }
                else
                {
                    // The hull as it sails is what a refit is from, so the
                    // row says which of the two this one is.
                    bool changed = choice[i] != _refitBase[i];
                    Text note = ArmourPaintPanel.Label(_mid, Loc.T(changed ? "shipyard_refit_new" : "shipyard_refit_fitted"), 14,
                        changed ? ArmourPaintPanel.Gold : ArmourPaintPanel.Muted, TextAnchor.MiddleCenter, false);
                    ArmourPaintPanel.Place(note.rectTransform, 390f, y0, 150f, 28f);
                }
                y0 += Row;
            }
            // The detail text goes under the last slot row.
            Detail(player, hull, choice, done, building, y0 + 6f);
            if (_picking >= 0 && _picking < hull.Slots.Length)
            {
                // Drawn last so it lies over the rows and the detail, since later siblings draw on
                // top in Unity's UI.
                Picker(player, hull, choice, done, building);
            }
        }

        // Why an option cannot be picked: a part the player has not reached,
        // or a fit whose cargo does not work. Null when it can.
        private static string OptionProblem(Player player, Shipyard.Hull hull, int[] choice, int slot, int option)
        {
            // A lock reason comes before any cargo check.
            string why = Shipyard.Locked(player, Shipyard.PartOf(hull, slot, option));
            if (why != null)
            {
                return why;
            }
            // Tested on a copy, so the real choice is not touched.
            int[] test = (int[])choice.Clone();
            test[slot] = option;
            return Shipyard.CargoProblem(hull, test);
        }

        private static void Picker(Player player, Shipyard.Hull hull, int[] choice, int[] done, bool building)
        {
            int slot = _picking;
            Shipyard.Part[] options = hull.Slots[slot].Options;
            // Closes the list when the slot has fewer than two options or its build has started.
            if (options.Length < 2 || (building && done != null && done[slot] > 0))
            {
                _picking = -1;
                return;
            }
            // The list opens just under its slot's row, and moves up where it
            // would run past the bottom of the column.
            float pitch = Reach;
            float height = options.Length * pitch + 12f;
            // For example, slot 3 with five options gives a height of 5×30+12 = 162 and a top of
            // 32+4×34 = 168. That ends at 330, inside 564, so the list stays just under the row.
            float rowY = 32f + (slot + 1) * Row;
            float canvas = 564f;
            if (rowY + height > canvas)
            {
                // For slot 12 with five options, the top is 474 and 474+162 passes 564, so the
                // list moves up to 564−162 = 402. It never moves above 32.
                rowY = Mathf.Max(32f, canvas - height);
            }
            RectTransform box = ArmourPaintPanel.NewRect("Picker", _mid);
            ArmourPaintPanel.Place(box, 160f, rowY, 380f, height);
            ArmourPaintPanel.Fill(box.gameObject, ArmourPaintPanel.Round, ArmourPaintPanel.Deep);
            RectTransform ring = ArmourPaintPanel.NewRect("PickerRing", box);
            ArmourPaintPanel.Stretch(ring, 0f, 0f, 0f, 0f);
            ArmourPaintPanel.Fill(ring.gameObject, ArmourPaintPanel.RingSprite, ArmourPaintPanel.Edge).raycastTarget = false;
            for (int option = 0; option < options.Length; option++)
            {
                int pick = option;
                // The option already chosen is never given a problem, so it always stays
                // pressable.
                string why = option == choice[slot] ? null : OptionProblem(player, hull, choice, slot, option);
                string line = Loc.T("shipyard_part_" + options[option].Key) + (why != null ? "  <color=#a99bb0>" + why + "</color>" : "");
                Button row = ArmourPaintPanel.MakeButton(box, line, option == choice[slot],
                    () => { _picking = -1; Choose(hull, slot, pick, building); });
                ArmourPaintPanel.Place(row.transform, 6f, 6f + option * pitch, 368f, pitch - 4f);
                row.interactable = why == null;
            }
        }
        /// <summary>
        /// In a build, the choice goes to the yard as request 2 with slot and option; in a refit,
        /// it only edits the local copy.
        /// </summary>
        private static void Choose(Shipyard.Hull hull, int slot, int option, bool building)
        {
            _focus = slot;
            if (building)
            {
                Shipyard.Plan plan = _yard.Plan();
                // Refused once any unit is laid in the slot, matching the locked buttons.
                if (plan == null || plan.Done[slot] > 0) { return; }
                Shipyard.Send(_yard.View, 2, slot, option, "", "");
            }
            else if (_refit != null)
            {
                _refit[slot] = option;
            }
            _dirty = true;
            // Redraws at once. A change sent to the yard shows after its state moves and a later
            // Tick sees the signature differ.
            Fill();
        }

        // What a unit of the focused part gives the hull and what it asks.
        private static void Detail(Player player, Shipyard.Hull hull, int[] choice, int[] done, bool building, float y)
        {
            // Always describes the focused slot, with the option chosen in it.
            Shipyard.Part part = Shipyard.PartOf(hull, _focus, choice[_focus]);
            int units = Shipyard.Units(hull, _focus, choice[_focus]);
            StringBuilder text = new StringBuilder();
            text.Append("<b>").Append(Loc.T("shipyard_part_" + part.Key)).Append("</b>  ").Append(Effect(hull, part, units));
            string why = Shipyard.Locked(player, part);
            if (why != null)
            {
                text.Append('\n').Append("<color=#e88a7a>").Append(why).Append("</color>");
            }
            if (units > 0)
            {
                // In a build the owed amount is what is not yet laid; in a refit it is the whole
                // unit count, but only for a changed slot. Units 6 with 2 laid owes 4, so both the
                // cost of one and the cost of four are shown.
                int owe = building ? Mathf.Max(0, units - done[_focus]) : (choice[_focus] != _refitBase[_focus] ? units : 0);
                if (owe > 0)
                {
                    text.Append('\n').Append(Loc.T("shipyard_cost_each", Shipyard.CostLine(player, hull, part, 1)));
                    if (owe > 1)
                    {
                        text.Append('\n').Append(Loc.T("shipyard_cost_all", owe, Shipyard.CostLine(player, hull, part, owe)));
                    }
                }
            }
            // A negative Needs means the slot depends on no other slot.
            int needs = hull.Slots[_focus].Needs;
            // Warns only in a build, and only while the slot it depends on has fewer laid than its
            // units.
            if (building && needs >= 0 && done[needs] < Shipyard.Units(hull, needs, choice[needs]))
            {
                text.Append('\n').Append(Loc.T("shipyard_needs_first", Loc.T("shipyard_slot_" + hull.Slots[needs].Key)));
            }
            // Mounts 1 and 2 get an extra note when Shipyard.Sea is off, worded by whether ship
            // combat is on.
            if (part.Mount == 2 || part.Mount == 1)
            {
                if (!Shipyard.Sea)
                {
                    text.Append('\n').Append("<color=#a99bb0>").Append(Loc.T(ShipCombat.On ? "shipyard_mount_crew" : "shipyard_mount_sleep")).Append("</color>");
                }
            }
            Text body = ArmourPaintPanel.Label(_mid, text.ToString(), 14, ArmourPaintPanel.TextColor, TextAnchor.UpperLeft, false);
            // Takes the space left down to 570, but never less than 60.
            ArmourPaintPanel.Place(body.rectTransform, 0f, y, 540f, Mathf.Max(60f, 570f - y));
        }

        private static string Effect(Shipyard.Hull hull, Shipyard.Part part, int units)
        {
            List<string> fx = new List<string>();
            // Weight is part weight × units, × the hull's planks for a per-plank part. For
            // example, 0.5 × 2 × 20 planks = 20, shown as "20" under "0.#".
            float weight = part.Weight * units * (part.PerPlank ? hull.Planks : 1);
            if (weight > 0f) { fx.Add(Loc.T("shipyard_fx_weight", weight.ToString("0.#", CultureInfo.InvariantCulture))); }
            // Multipliers of about 1 change nothing and are left out.
            if (!Mathf.Approximately(part.Health, 1f)) { fx.Add(Loc.T("shipyard_fx_health", Times(part.Health))); }
            // Guard is a fraction, shown as a whole percent; 0.15 reads as 15.
            if (part.Guard > 0f) { fx.Add(Loc.T("shipyard_fx_guard", Mathf.RoundToInt(part.Guard * 100f))); }
            if (!Mathf.Approximately(part.Speed, 1f)) { fx.Add(Loc.T("shipyard_fx_speed", Times(part.Speed))); }
            if (!Mathf.Approximately(part.Turn, 1f)) { fx.Add(Loc.T("shipyard_fx_turn", Times(part.Turn))); }
            if (part.Rows > 0) { fx.Add(Loc.T("shipyard_fx_rows", part.Rows)); }
            if (part.Key == "rails_shields") { fx.Add(Loc.T("shipyard_fx_shields")); }
            if (part.Key == "mast_hinged") { fx.Add(Loc.T("shipyard_fx_hinged")); }
            if (part == Shipyard.CargoStores) { fx.Add(Loc.T("shipbook_fx_stores")); }
            // The sail cloth gets a note of its own.
            string cloth = ShipBook.ClothNote(part.Key);
            if (cloth != null) { fx.Add(cloth); }
            // At most one mount line, chosen by the part's mount number.
            if (part.Mount == 1) { fx.Add(Loc.T("shipyard_fx_ram")); }
            else if (part.Mount == 2) { fx.Add(Loc.T("shipyard_fx_ballista")); }
            else if (part.Mount == 3) { fx.Add(Loc.T("shipyard_fx_hook")); }
            else if (part.Mount == 4) { fx.Add(Loc.T("shipyard_fx_harpoon")); }
            else if (part.Mount == 5) { fx.Add(Loc.T("shipyard_fx_sling")); }
            else if (part.Mount == 6) { fx.Add(Loc.T("shipyard_fx_wall")); }
            else if (part.Mount == 7) { fx.Add(Loc.T("shipyard_fx_dragon")); }
            else if (part.Mount == 8) { fx.Add(Loc.T("shipyard_fx_horn")); }
            // Benches say how many seats they add.
            if (part.Key.StartsWith("benches_", StringComparison.Ordinal) && units > 0)
            {
                fx.Add(Loc.T("shipyard_fx_seats", units));
            }
            // Joined with commas; a part with no effects gives an empty string.
            return string.Join(", ", fx.ToArray());
        }

        // The readout: what the fit weighs and does, and the buttons for the
        // build or the docked ship.
        private static void FillReadout(Player player, Shipyard.Hull hull, int[] choice, Shipyard.Plan plan, ShipyardShip ship)
        {
            ArmourPaintPanel.Header(_right, Loc.T("shipyard_readout"), 0f, 0f, 278f);
            // All readout figures come from measuring this hull with this choice.
            Shipyard.Stats st = Shipyard.Measure(hull, choice);
            // The small allowance keeps float rounding from calling a fit at exactly its limit
            // over.
            bool over = st.Weight > st.Limit + 0.01f;
            float y = Row;
            Line(Loc.T("shipyard_ro_weight", st.Weight.ToString("0.#", CultureInfo.InvariantCulture), Mathf.RoundToInt(st.Limit), Mathf.RoundToInt(st.Load * 100f)),
                over ? ArmourPaintPanel.Red : ArmourPaintPanel.TextColor, ref y);
            // The load as a bar, red when over the limit.
            RectTransform track = ArmourPaintPanel.NewRect("Load", _right);
            ArmourPaintPanel.Place(track, 0f, y, 278f, 10f);
            ArmourPaintPanel.Fill(track.gameObject, ArmourPaintPanel.Round, ArmourPaintPanel.PanelColor).raycastTarget = false;
            RectTransform fill = ArmourPaintPanel.NewRect("Bar", track);
            // The bar is the load fraction of 278, clamped: a load of 0.5 gives 139, and anything
            // over 1 fills the track and turns red.
            ArmourPaintPanel.Place(fill, 0f, 0f, 278f * Mathf.Clamp01(st.Load), 10f);
            ArmourPaintPanel.Fill(fill.gameObject, ArmourPaintPanel.Round, over ? ArmourPaintPanel.Red : ArmourPaintPanel.Gold).raycastTarget = false;
            y += 18f;
            Line(Loc.T("shipyard_ro_speed", Times(st.Speed)), ArmourPaintPanel.TextColor, ref y);
            Line(Loc.T("shipyard_ro_turn", Times(st.Turn)), ArmourPaintPanel.TextColor, ref y);
            Line(Loc.T("shipyard_ro_health", st.HullPoints), ArmourPaintPanel.TextColor, ref y);
            if (st.Guard > 0f || st.Shields)
            {
                Line(Loc.T("shipyard_ro_guard", Mathf.RoundToInt(st.Guard * 100f), st.Shields ? Loc.T("shipyard_ro_shields") : ""), ArmourPaintPanel.TextColor, ref y);
            }
            // The hold counts the hull's own rows plus those the fit adds.
            Line(Loc.T("shipyard_ro_hold", hull.BaseRows + st.Rows), ArmourPaintPanel.TextColor, ref y);
            Line(Loc.T("shipyard_ro_seats", st.Seats, st.Mounts), ArmourPaintPanel.TextColor, ref y);
            // How the fit looks.
            Text look = ArmourPaintPanel.Label(_right, ShipyardLooks.Describe(hull, choice), 13, ArmourPaintPanel.Gold, TextAnchor.UpperLeft, false);
            look.horizontalOverflow = HorizontalWrapMode.Wrap;
            look.verticalOverflow = VerticalWrapMode.Overflow;
            ArmourPaintPanel.Place(look.rectTransform, 0f, y, 278f, 50f);
            y += 54f;
            // The cargo card for this fit.
            foreach (string card in ShipBook.CardLines(ShipBook.CardFor(hull, choice)))
            {
                Line(card, ArmourPaintPanel.TextColor, ref y);
            }
            // The red warning goes under the card.
            if (over)
            {
                Line(Loc.T("shipyard_too_heavy"), ArmourPaintPanel.Red, ref y);
            }
            y += 10f;

            // Build buttons: lay all, launch, and scrap, whose label turns to the confirm text
            // while armed.
            if (plan != null)
            {
                Line(Loc.T("shipyard_ro_progress", Mathf.RoundToInt(Shipyard.Progress(plan) * 100f)), ArmourPaintPanel.Gold, ref y);
                y += 6f;
                ArmourPaintPanel.Place(ArmourPaintPanel.MakeButton(_right, Loc.T("shipyard_lay_all"), false,
                    () => _yard.LayAll(Player.m_localPlayer)).transform, 0f, y, 278f, 36f); y += 42f;
                ArmourPaintPanel.Place(ArmourPaintPanel.MakeButton(_right, Loc.T("shipyard_launch"), Shipyard.Complete(plan) && !over, Launch).transform, 0f, y, 278f, 36f); y += 42f;
                ArmourPaintPanel.Place(ArmourPaintPanel.MakeButton(_right, Loc.T(_scrapArmed > Time.unscaledTime ? "shipyard_scrap_sure" : "shipyard_scrap"), false, Scrap).transform, 0f, y, 278f, 36f); y += 42f;
            }
            else if (ship != null)
            {
                WearNTear wear = ship.GetComponent<WearNTear>();
                // A ship without a WearNTear reads as 100 percent.
                int pct = wear != null ? Mathf.RoundToInt(wear.GetHealthPercentage() * 100f) : 100;
                // Below 50 percent the line turns red.
                Line(Loc.T("shipyard_ro_now", pct), pct < 50 ? ArmourPaintPanel.Red : ArmourPaintPanel.TextColor, ref y);
                y += 6f;

                ArmourPaintPanel.Place(ArmourPaintPanel.MakeButton(_right, Loc.T("shipyard_repair"), false, Repair).transform, 0f, y, 278f, 36f); y += 42f;

                // Pairs of slot and unit count for the slots that change from the fitted base.
                List<KeyValuePair<int, int>> work = Shipyard.RefitWork(hull, _refitBase, _refit);
                // Problems are checked only when there is work to do.
                string bad = work.Count > 0 ? Shipyard.RefitProblem(hull, _refitBase, _refit) : null;
                if (bad != null) { Line(bad, ArmourPaintPanel.Red, ref y); }
                ArmourPaintPanel.Place(ArmourPaintPanel.MakeButton(_right, Loc.T("shipyard_refit"), work.Count > 0 && bad == null, Refit).transform, 0f, y, 278f, 36f); y += 42f;
                // Reset copies the base back, dropping every pending change.
                ArmourPaintPanel.Place(ArmourPaintPanel.MakeButton(_right, Loc.T("shipyard_refit_reset"), false,
                    () => { _refit = (int[])_refitBase.Clone(); Fill(); }).transform, 0f, y, 278f, 36f); y += 42f;
            }
        }

        private static void Line(string text, Color colour, ref float y)
        {
            Text line = ArmourPaintPanel.Label(_right, text, 15, colour, TextAnchor.UpperLeft, false);
            ArmourPaintPanel.Place(line.rectTransform, 0f, y, 278f, 22f);
            // Lines are 22 tall on a 24 step, and y is advanced for the caller.
            y += 24f;
        }

        private static void Press(string text, bool active, UnityEngine.Events.UnityAction action, ref float y)
        {
            ArmourPaintPanel.Place(ArmourPaintPanel.MakeButton(_right, text, active, action).transform, 0f, y, 278f, 36f);
            y += 42f;
        }

        private static void PickHull(Shipyard.Hull hull)
        {
            Shipyard.Plan plan = _yard.Plan();
            // A hull can be changed only before any unit is laid.
            if (plan != null && Shipyard.AnyDone(plan))
            {
                Say(Loc.T("shipyard_busy"));
                return;
            }
            // Request 1 carries the hull's id.
            Shipyard.Send(_yard.View, 1, hull.Id, 0, "", "");
            _focus = 0;
            _dirty = true;
        }

        private static void Step(Shipyard.Hull hull, int slot, int by, bool building)
        {
            // Moves the choice one way around the slot's options, wrapping, and skips options
            // whose fit has a cargo problem.
            int count = hull.Slots[slot].Options.Length;
            _focus = slot;
            _picking = -1;
            // A build steps from the plan's choice and a refit from the pending copy; with
            // neither, nothing happens.
            int[] from = building ? _yard.Plan()?.Choice : _refit;
            if (from == null) { return; }
            int pick = from[slot];
            for (int n = 0; n < count; n++)
            {
                // The double modulo keeps negative steps in range: with 4 options, from 0 by −1
                // gives ((−1 % 4) + 4) % 4 = 3.
                pick = ((pick + by) % count + count) % count;
                int[] probe = (int[])from.Clone();
                probe[slot] = pick;
                // Stops at the first option with no cargo problem. If none passes, count steps
                // bring pick back to where it started.
                if (Shipyard.CargoProblem(hull, probe) == null) { break; }
            }
            Choose(hull, slot, pick, building);
        }

        private static void LayOne(int slot)
        {
            Player player = Player.m_localPlayer;
            Shipyard.Plan plan = _yard.Plan();
            if (player == null || plan == null) { return; }
            _focus = slot;
            // Asks the yard to lay in this slot with a count of one.
            _yard.Lay(player, plan, slot, 1, false);
            _dirty = true;
        }

        private static void Launch()
        {
            Player player = Player.m_localPlayer;
            Shipyard.Plan plan = _yard.Plan();
            if (player == null || plan == null) { return; }
            // An unfinished build says so instead of doing nothing.
            if (!Shipyard.Complete(plan)) { Say(Loc.T("shipyard_not_done")); return; }
            // Says why nothing happened rather than doing nothing.
            string problem = _yard.LaunchProblem(plan.Hull);
            // The problem is a text key passed through Loc.T.
            if (problem != null) { Say(Loc.T(problem)); return; }
            // Request 5 asks the yard to launch.
            Shipyard.Send(_yard.View, 5, 0, 0, "", "");
            // Launching a ship trains sailing.
            if (ShipKit.SailingLevel(player) >= 0)
            {
                player.RaiseSkill(MidgardSkills.Sailing, 10f);
            }
        }

        private static void Scrap()
        {
            // The first press arms it for four seconds; only a second press
            // inside them scraps the build.
            if (Time.unscaledTime >= _scrapArmed)
            {
                // Arms for four seconds and redraws so the button shows its confirm label.
                _scrapArmed = Time.unscaledTime + 4f;
                Fill();
                return;
            }
            // Disarms before sending, so a third press starts over. Request 4 asks the yard to
            // scrap.
            _scrapArmed = 0f;
            Shipyard.Send(_yard.View, 4, 0, 0, "", "");
            _dirty = true;
        }

        // Mends the docked ship; one at full health that needs nothing else
        // mended is left alone.
        private static void Repair()
        {
            Player player = Player.m_localPlayer;
            WearNTear wear = _ship != null ? _ship.GetComponent<WearNTear>() : null;
            if (player == null || wear == null) { return; }
            // 99.9 percent counts as full; a full ship with nothing else to mend is refused with a
            // note.
            if (wear.GetHealthPercentage() >= 0.999f && !ShipPlanks.NeedsMending(wear)) { Say(Loc.T("shipyard_repair_full")); return; }
            // Sound and note only when the repair reports success.
            if (wear.Repair())
            {
                ShipyardPiece.PlayLay(_ship.transform.position + Vector3.up);
                Say(Loc.T("shipyard_repaired"));
            }
            // Redraws either way, so the health line catches up.
            _dirty = true;
        }

        private static void Refit()
        {
            Player player = Player.m_localPlayer;
            if (player == null || _ship == null || _refit == null) { return; }
            Shipyard.Hull hull = _ship.Hull;
            // Checked again at press time, since the pending fit may have moved after the button
            // was drawn.
            string bad = Shipyard.RefitProblem(hull, _refitBase, _refit);
            if (bad != null) { Say(bad); return; }
            // The work is worked out against the fit she rides.
            List<KeyValuePair<int, int>> work = Shipyard.RefitWork(hull, _refitBase, _refit);
            // The first pass only checks, so a missing unlock or short purse stops the refit
            // before anything is taken.
            foreach (KeyValuePair<int, int> give in work)
            {
                // Every new part must be unlocked and affordable before
                // anything is paid.
                string why = Shipyard.Locked(player, Shipyard.PartOf(hull, give.Key, _refit[give.Key]));
                if (why != null) { Say(why); return; }
                // Affordable gives how many units the player can pay for; fewer than needed stops
                // with the full cost line.
                if (Shipyard.Affordable(player, hull, Shipyard.PartOf(hull, give.Key, _refit[give.Key]), give.Value) < give.Value)
                {
                    Say(Loc.T("shipyard_short", Shipyard.CostLine(player, hull, Shipyard.PartOf(hull, give.Key, _refit[give.Key]), give.Value)));
                    return;
                }
            }
            // Paid before the host is asked; if any part cannot be paid, what
            // was already taken is given back.
            StringBuilder given = new StringBuilder();
            foreach (KeyValuePair<int, int> give in work)
            {
                string paid;
                if (!Shipyard.Pay(player, hull, Shipyard.PartOf(hull, give.Key, _refit[give.Key]), give.Value, out paid))
                {
                    // A payment failing partway hands back everything already taken and sends
                    // nothing.
                    Shipyard.GiveBack(player, given.ToString());
                    return;
                }
                if (!string.IsNullOrEmpty(paid))
                {
                    if (given.Length > 0) { given.Append(';'); }
                    given.Append(paid);
                }
            }
            // Request 7 goes to the ship's own view, carrying the new design and what was paid.
            Shipyard.Send(_ship.View, 7, 0, 0, Shipyard.WriteDesign(hull, _refit), given.ToString());
            ShipyardPiece.PlayLay(_ship.transform.position + Vector3.up);
            // Cleared so the next Fill reads the fit the ship then carries.
            _refit = null;
            _dirty = true;
        }

        // A saved design. A docked ship of the same hull takes it as a refit,
        // with its build slots left as they are; otherwise it is laid on the
        // slipway, unless a build there has already begun.
        private static void UseDesign(int index)
        {
            Player player = Player.m_localPlayer;
            List<Shipyard.Design> designs = Shipyard.Designs(player);
            if (player == null || index < 0 || index >= designs.Count) { return; }
            // A design whose plan does not read does nothing.
            Shipyard.Plan proposed = Shipyard.ReadPlan(designs[index].Plan);
            if (proposed == null) { return; }
            string why = Shipyard.Locked(player, proposed.Hull);
            if (why != null) { Say(why); return; }
            Shipyard.Plan building = _yard.Plan();
            // Refit path: no plan on the slipway, a docked ship of the design's hull, and its fit
            // already loaded.
            if (building == null && _ship != null && _ship.Hull == proposed.Hull && _refit != null)
            {
                _refit = (int[])proposed.Choice.Clone();
                for (int i = 0; i < _refit.Length; i++)
                {
                    // Plank slots keep what the ship has, so a design never changes its planks
                    // through a refit.
                    if (proposed.Hull.Slots[i].Kind == Shipyard.Kind.Planks) { _refit[i] = _refitBase[i]; }
                }
                Fill();
                return;
            }
            // Otherwise the design replaces the plan only when nothing has been laid yet.
            if (building != null && Shipyard.AnyDone(building))
            {
                Say(Loc.T("shipyard_busy"));
                return;
            }
            // Request 6 carries the design's plan text to the yard.
            Shipyard.Send(_yard.View, 6, 0, 0, designs[index].Plan, "");
            Say(Loc.T("shipyard_design_laid", designs[index].Name));
            _dirty = true;
        }

        private static void ForgetDesign(int index)
        {
            Player player = Player.m_localPlayer;
            List<Shipyard.Design> designs = Shipyard.Designs(player);
            // Checks the index again, since the list may have changed after drawing.
            if (index < 0 || index >= designs.Count) { return; }
            designs.RemoveAt(index);
            Shipyard.SaveDesigns(player, designs);
            Fill();
        }
        private static void QuickSave()
        {
            // Takes the hull of the plan on the slipway, or else the docked ship's hull.
            Shipyard.Hull hull = _yard != null && _yard.Plan() != null ? _yard.Plan().Hull : _ship != null ? _ship.Hull : null;
            if (Player.m_localPlayer == null || hull == null)
            {
                // Logged so a save that does nothing can be told from the log.
                Plugin.Log.LogInfo("Shipyard save design: nothing on the slipway to save.");
                Say(Loc.T("shipyard_design_nothing"));
                return;
            }
            List<Shipyard.Design> designs = Shipyard.Designs(Player.m_localPlayer);
            // The hull's own name, with a count after it while that name is
            // taken.
            string stamp = Shipyard.CleanName(Loc.T("shipyard_hull_" + hull.Key));
            string name = stamp;
            int n = 2;
            // The lambda captures name itself, so each check sees the latest candidate.
            while (designs.Exists(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                name = Shipyard.CleanName(stamp + " " + n.ToString(CultureInfo.InvariantCulture));
                n++;
            }
            SaveDesign(name);
        }

        // Takes the typed design name from the game's text box.
        private sealed class Namer : TextReceiver
        {
            internal bool Asking;
            public string GetText()
            {
                // The box starts with no text.
                return "";
            }

            public void SetText(string text)
            {
                // The flag is cleared before saving, so Tick resumes.
                Asking = false;
                ShipyardPanel.SaveDesign(text);
            }
        }

        private static void AskName()
        {
            if (TextInput.instance == null) { return; }
            Asker.Asking = true;
            // Opens the game's text box with a 24-character limit; the typed text comes back
            // through SetText.
            TextInput.instance.RequestText(Asker, Loc.T("shipyard_design_prompt"), 24);
        }

        // Saving what is on the slipway now, under a name typed or taken from
        // the hull. Nothing is laid or changed; a design is only ever applied
        // later, by somebody choosing it at a yard.
        private static void SaveDesign(string text)
        {
            Player player = Player.m_localPlayer;
            // A name empty after cleaning saves nothing.
            string name = Shipyard.CleanName(text);
            if (player == null || name.Length == 0 || _yard == null) { return; }
            Shipyard.Plan plan = _yard.Plan();
            string fit = null;
            // A plan on the slipway is saved ahead of a refit, and a refit is saved with its
            // pending choices.
            if (plan != null)
            {
                // A build in progress saves its chosen fit.
                fit = Shipyard.WriteDesign(plan.Hull, plan.Choice);
            }
            else if (_ship != null && _refit != null)
            {
                fit = Shipyard.WriteDesign(_ship.Hull, _refit);
            }
            if (fit == null) { Say(Loc.T("shipyard_design_nothing")); return; }
            List<Shipyard.Design> designs = Shipyard.Designs(player);
            // A name already in use is overwritten.
            designs.RemoveAll(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
            if (designs.Count >= 8) { Say(Loc.T("shipyard_designs_full", 8)); return; }
            designs.Add(new Shipyard.Design { Name = name, Plan = fit });
            Shipyard.SaveDesigns(player, designs);
            Say(Loc.T("shipyard_design_saved", name));
            // Redraws so the saved design shows in the list.
            Fill();
        }
    }
}
