/*
 * Draws a damage meter panel on the HUD from DamageMeter's fight segments, plus a short-lived card
 * that sums up a boss kill. Tick runs every frame: it handles the toggle key, builds the panel
 * under the HUD root when first needed, tests mouse clicks against rectangles by hand, and redraws
 * on a timer tied to DamageMeter.Changes. Draw refills the shared Lines list from one of three
 * views (the ranking, one actor's breakdown, or the fight list), copies it onto a fixed pool of
 * rows and four buttons, and resizes the panel to fit. View state such as _mode, _view, _fight and
 * _detail lasts between draws; clicks, FightClosed and Cleared change it. BossFell fills a
 * separate card, and Tick keeps that card visible for a fixed number of seconds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    internal static class DamageMeterHud
    {
        /// <summary>
        /// Offset from the bottom-right anchor and pivot set in Create: the panel's bottom-right
        /// corner sits 24 units left of the screen's right edge and 190 units above the bottom.
        /// </summary>
        private static readonly Vector2 Home = new Vector2(-24f, 190f);
        private static readonly Color Gold = new Color(1f, 0.8f, 0.333f);
        private static readonly Color Dim = new Color(0.604f, 0.561f, 0.478f);
        private static readonly Color Panel = new Color(0f, 0f, 0f, 0.52f);
        private static readonly Color Edge = new Color32(217, 164, 65, 90);
        private static readonly Color BarBack = new Color(0f, 0f, 0f, 0.35f);
        private static readonly Color ButtonBack = new Color32(42, 24, 52, 200);
        /// <summary>
        /// Bar colours for actors other than the local player. Colour picks one by hashing the
        /// actor's name, so the same name gets the same colour on every draw.
        /// </summary>
        private static readonly Color[] Palette =
        {
            new Color32(86, 156, 214, 255), new Color32(122, 63, 160, 255),
            new Color32(76, 195, 138, 255), new Color32(184, 50, 58, 255),
            new Color32(214, 120, 52, 255), new Color32(64, 170, 180, 255),
            new Color32(170, 140, 90, 255), new Color32(200, 90, 150, 255)
        };

        /// <summary>
        /// Modes that Value and Amount understand. ActMode cycles through them in this order, and
        /// ModeName builds the localisation key from the number.
        /// </summary>
        internal const int ModeDamage = 0, ModeDps = 1, ModeTaken = 2, ModeHealing = 3, ModeKills = 4;
        private const int Modes = 5;
        /// <summary>
        /// Which branch Draw renders. ViewDetail shows the actor in _detail, and ViewFights lists
        /// the segments.
        /// </summary>
        private const int ViewMain = 0, ViewDetail = 1, ViewFights = 2;
        /// <summary>
        /// Copied from a Line onto its Row so Clicked knows what a click on that row does.
        /// ClickNone rows do nothing, and Draw hides any row past the last line.
        /// </summary>
        private const int ClickNone = 0, ClickActor = 1, ClickFight = 2;
        /// <summary>
        /// Button actions run by Act. SetButtons treats 0 as an empty slot and hides that button.
        /// </summary>
        private const int ActMode = 1, ActFights = 2, ActPets = 3, ActReset = 4, ActBack = 5, ActTab = 6;
        private const float Wide = 320f;
        private const float Pad = 6f;
        private const float HeadTall = 24f;
        private const float ButtonsTall = 20f;
        private const float RowTall = 19f;
        private const float FootTall = 18f;
        /// <summary>
        /// Size of the row pool. Draw never shows more lines than this, and Fights stops adding
        /// lines once it reaches it.
        /// </summary>
        private const int MostRows = 14;
        private const float CardWide = 380f;
        /// <summary>
        /// How long, in seconds of Time.time, the boss card stays up after BossFell unless it is
        /// clicked away.
        /// </summary>
        private const float CardSeconds = 14f;
        private const int CardRows = 6;

        /// <summary>
        /// Pooled row widgets filled once by Create and reused on every draw; only their text,
        /// colour, fill width and active state change.
        /// </summary>
        private static readonly Row[] Rows = new Row[MostRows];
        private static readonly Button[] Buttons = new Button[4];
        private static readonly List<Line> Lines = new List<Line>();
        /// <summary>
        /// Scratch list for sorting actors. Main and BossFell both clear it before use and sort it
        /// in descending order of damage.
        /// </summary>
        private static readonly List<DamageMeter.Actor> Sorted = new List<DamageMeter.Actor>();
        private static readonly Text[] CardLeft = new Text[CardRows];
        private static readonly Text[] CardRight = new Text[CardRows];

        private static GameObject _root;
        private static RectTransform _rect;
        private static Canvas _canvas;
        private static Text _title;
        private static Text _segment;
        private static Text _foot;
        /// <summary>
        /// Index into the mode constants, always kept within 0..Modes-1 by the modulo in Act.
        /// </summary>
        private static int _mode;
        private static int _view;
        /// <summary>
        /// Actor id shown in the detail view. It is taken from a row's Tag when a ClickActor row is
        /// clicked.
        /// </summary>
        private static long _detail;
        /// <summary>
        /// When true the detail view lists the actor's targets; when false it lists damage kinds
        /// and pets.
        /// </summary>
        private static bool _targets;
        private static bool _hidden;
        /// <summary>
        /// Time.time before which Tick skips redrawing. Setting it to 0 forces a draw on the next
        /// Tick.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Screen size seen at the last Tick. Create resets both fields to 0 so the first Tick
        /// after creation puts the panel back at Home.
        /// </summary>
        private static int _acrossWas;
        private static int _upWas;
        /// <summary>
        /// Which segment to show: -1 is the overall total, 0 or more is an index into
        /// DamageMeter.Past, and -2 (or any index no longer valid) makes Shown pick the current
        /// fight or the latest past one.
        /// </summary>
        private static int _fight = -2;
        private static bool _pets = true;
        /// <summary>
        /// DamageMeter.Changes as of the last draw. -1 never equals a real count, so the next draw
        /// counts as having changes.
        /// </summary>
        private static int _seen = -1;

        private static GameObject _card;
        private static RectTransform _cardRect;
        private static Text _cardTitle;
        private static Text _cardLine;
        private static Text _cardTop;
        /// <summary>
        /// Time.time until which Card keeps the boss card visible. Setting it to 0 hides the card
        /// on the next Tick.
        /// </summary>
        private static float _cardUntil;

        /// <summary>
        /// Null until Create has built the panel, and again after Forget.
        /// </summary>
        internal static RectTransform LayoutRect => _root != null ? _rect : null;

        internal static void Hide()
        {
            // Hides the widgets without destroying them; the next Tick that decides to show the
            // panel reactivates it and forces a redraw.
            if (_root != null && _root.activeSelf) _root.SetActive(false);
            if (_card != null && _card.activeSelf) _card.SetActive(false);
        }

        internal static void Forget()
        {
            // Destroys both widget trees. The next Tick or BossFell builds them again from scratch
            // and refills the Rows, Buttons and card label arrays.
            if (_root != null) UnityEngine.Object.Destroy(_root);
            if (_card != null) UnityEngine.Object.Destroy(_card);
            _root = null;
            _card = null;
        }

        internal static void Tick(Player player)
        {
            // The key only toggles while no other UI blocks input. _next is reset so the panel
            // draws at once when it is shown again.
            if (DamageMeter.Key != null && Shortcuts.Down(DamageMeter.Key.Value) && !Ui.Blocking())
            {
                _hidden = !_hidden;
                _next = 0f;
            }

            // The layout editor forces the panel visible even if the user hid it, so it can be
            // positioned. Outside the editor the panel also gives way to blocking UI.
            bool edit = HudLayoutEditor.IsOpen;
            bool show = player != null && Hud.instance != null && Hud.instance.m_rootObject != null
                        && !GUIManager.IsHeadless() && (edit || (!_hidden && !Ui.Blocking()));
            // The card's visibility is updated before the panel's early return, so the card can
            // stay up or expire even while the panel is hidden.
            Card(player != null && Hud.instance != null && !edit && !Ui.Blocking());

            if (!show)
            {
                if (_root != null && _root.activeSelf) _root.SetActive(false);
                return;
            }

            if (_root == null)
            {
                // Create returns without building anything if GUIManager.Instance is missing, so
                // the null check retries on a later Tick.
                Create();
                if (_root == null) return;
            }

            if (!_root.activeSelf)
            {
                _root.SetActive(true);
                _next = 0f;
            }

            // Resolution changed under us: the anchors are proportional but the
            // offset is absolute, so walk the panel back onto its corner.
            if (Screen.width != _acrossWas || Screen.height != _upWas)
            {
                _acrossWas = Screen.width;
                _upWas = Screen.height;
                _rect.anchoredPosition = Home;
            }

            // Clicked runs before the redraw check. When a click sets _next to 0, the new state is
            // drawn in the same Tick.
            if (!edit && Cursor.visible && Input.GetMouseButtonDown(0)) Clicked();

            float time = Time.time;
            if (time < _next) return;
            // Redraws every 0.25 s while the meter data keeps changing and every 0.5 s when it is
            // idle. For example, if Changes went from 40 to 41 since the last draw, the next draw
            // comes 0.25 s later.
            _next = time + (_seen == DamageMeter.Changes ? 0.5f : 0.25f);
            _seen = DamageMeter.Changes;
            Draw(time);
        }

        // A newly closed fight is pushed to the front of the history, so the
        // viewed past fight moves down one place to stay the same fight.
        internal static void FightClosed(DamageMeter.Segment fight)
        {
            // Only acts when a past fight is being viewed and the just-closed fight is now
            // Past[0]. If shifting the index runs past the end of the history, the view falls back
            // to -2 (current or latest).
            if (_fight < 0 || fight == null || DamageMeter.Past.Count == 0
                || !ReferenceEquals(DamageMeter.Past[0], fight)) return;
            _fight++;
            if (_fight >= DamageMeter.Past.Count) _fight = -2;
        }

        internal static void Cleared()
        {
            // Goes back to the current fight and the ranking view, because any old fight index or
            // actor id may no longer exist.
            _fight = -2;
            _view = ViewMain;
        }

        private static void Create()
        {
            GUIManager gui = GUIManager.Instance;
            if (gui == null) return;

            // Outline draws a one-unit edge offset down and right in the Edge colour. The size of
            // 93 is the height Draw computes for one row, and Draw replaces it on every redraw.
            _root = new GameObject("CysaRa_DamageMeter", typeof(RectTransform), typeof(Image), typeof(Outline));
            _rect = (RectTransform)_root.transform;
            _rect.SetParent(Hud.instance.m_rootObject.transform, false);
            // Anchoring and pivoting at the bottom-right corner keeps the panel pinned there as
            // Draw changes its height, so it grows upward.
            _rect.anchorMin = new Vector2(1f, 0f);
            _rect.anchorMax = new Vector2(1f, 0f);
            _rect.pivot = new Vector2(1f, 0f);
            _rect.sizeDelta = new Vector2(Wide, 93f);
            _rect.anchoredPosition = Home;

            Image backing = _root.GetComponent<Image>();
            backing.color = Panel;
            backing.raycastTarget = false;
            Outline edging = _root.GetComponent<Outline>();
            edging.effectColor = Edge;
            edging.effectDistance = new Vector2(1f, -1f);

            _canvas = _root.GetComponentInParent<Canvas>();
            _title = Label(gui, _rect, "", new Vector2(Pad, -5f), 176f, HeadTall, gui.NorseBold, 19, gui.ValheimOrange, TextAnchor.MiddleLeft);
            // The segment label starts at Wide minus 176 and is right-aligned, so it fills the
            // top-right part of the header opposite the 176-wide title.
            _segment = Label(gui, _rect, "", new Vector2(Wide - 176f, -5f), 170f, HeadTall, gui.AveriaSerif, 14, Dim, TextAnchor.MiddleRight);

            float gap = 3f;
            // Splits the width between the side pads into four buttons with 3-unit gaps: (320 - 12
            // - 9) / 4 = 74.75 units each.
            float width = (Wide - 2f * Pad - gap * (Buttons.Length - 1)) / Buttons.Length;
            for (int i = 0; i < Buttons.Length; i++)
                Buttons[i] = MakeButton(gui, new Vector2(Pad + (width + gap) * i, -30f), width);

            // Rows stack downward from 50 units below the top, one every RowTall units. Row 0 is
            // at -50 and row 13 at -297.
            for (int i = 0; i < Rows.Length; i++) Rows[i] = MakeRow(gui, i);

            _foot = Label(gui, _rect, "", new Vector2(Pad, 0f), Wide - 2f * Pad, FootTall, gui.AveriaSerif, 13, Dim, TextAnchor.MiddleLeft);

            // Zero never matches a real screen size, so the next Tick runs its resolution check
            // and moves the panel to Home.
            _acrossWas = 0;
            _upWas = 0;
            _next = 0f;
            _seen = -1;
        }

        private static Text Label(GUIManager gui, RectTransform parent, string value, Vector2 topLeft, float width, float height, Font font, int size, Color color, TextAnchor anchor)
        {
            // Anchor and pivot at the parent's top-left, so topLeft is an offset from that corner.
            // A negative y moves the label down.
            Vector2 topAnchor = new Vector2(0f, 1f);
            GameObject go = gui.CreateText(value, parent, topAnchor, topAnchor, Vector2.zero, font, size, color, true, Color.black, width, height);
            RectTransform rect = (RectTransform)go.transform;
            rect.pivot = topAnchor;
            rect.anchoredPosition = topLeft;
            Text text = go.GetComponent<Text>();
            if (text != null)
            {
                text.alignment = anchor;
                // Overflow stops long names from wrapping or being cut off, and turning off
                // raycasts leaves all hit-testing to Over.
                text.horizontalOverflow = HorizontalWrapMode.Overflow;
                text.verticalOverflow = VerticalWrapMode.Overflow;
                text.supportRichText = false;
                text.raycastTarget = false;
            }
            return text;
        }

        private static RectTransform Box(string name, RectTransform parent, Vector2 topLeft, Vector2 size, Color color, out Image image)
        {
            // A plain coloured rectangle anchored and pivoted at its parent's top-left corner,
            // like the labels. Its Image ignores raycasts.
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
            RectTransform rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.sizeDelta = size;
            rect.anchoredPosition = topLeft;
            image = go.GetComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return rect;
        }

        private static Button MakeButton(GUIManager gui, Vector2 topLeft, float width)
        {
            Button made = new Button();
            made.Rect = Box("button", _rect, topLeft, new Vector2(width, 17f), ButtonBack, out Image image);
            made.Root = made.Rect.gameObject;
            made.Label = Label(gui, made.Rect, "", Vector2.zero, width, 17f, gui.AveriaSerif, 13, gui.ValheimBeige, TextAnchor.MiddleCenter);
            return made;
        }

        private static Row MakeRow(GUIManager gui, int index)
        {
            Row made = new Row();
            float width = Wide - 2f * Pad;
            // The row background spans the full inner width, 308 units, and is 17 units tall
            // inside a 19-unit slot, leaving a 2-unit gap between rows.
            made.Rect = Box("row" + index, _rect, new Vector2(Pad, -50f - RowTall * index), new Vector2(width, 17f), BarBack, out Image back);
            made.Back = back;
            made.Root = made.Rect.gameObject;

            GameObject fillBox = new GameObject("fill", typeof(RectTransform), typeof(Image));
            made.Fill = (RectTransform)fillBox.transform;
            made.Fill.SetParent(made.Rect, false);
            // Anchored left with its height stretched to the row, so with sizeDelta.y at 0 the
            // fill is exactly as tall as the row. Draw sets only its width.
            made.Fill.anchorMin = new Vector2(0f, 0f);
            made.Fill.anchorMax = new Vector2(0f, 1f);
            made.Fill.pivot = new Vector2(0f, 0.5f);
            made.Fill.anchoredPosition = Vector2.zero;
            made.Fill.sizeDelta = Vector2.zero;
            made.FillImage = fillBox.GetComponent<Image>();
            made.FillImage.raycastTarget = false;

            // The left label takes the first 62% of the row and the right label the last 62% minus
            // 4, so they overlap in the middle. Left-aligned names and right-aligned amounts share
            // the row that way.
            made.Left = Label(gui, made.Rect, "", new Vector2(4f, 0f), width * 0.62f, 17f, gui.AveriaSerif, 14, gui.ValheimBeige, TextAnchor.MiddleLeft);
            made.Right = Label(gui, made.Rect, "", new Vector2(width * 0.38f, 0f), width * 0.62f - 4f, 17f, gui.AveriaSerif, 14, gui.ValheimBeige, TextAnchor.MiddleRight);
            made.Root.SetActive(false);
            return made;
        }

        private static bool Over(RectTransform rect)
        {
            // Inactive widgets never count as hit, so hidden rows, buttons and a hidden card
            // ignore clicks.
            if (rect == null || !rect.gameObject.activeInHierarchy) return false;
            Canvas top = _canvas != null ? _canvas.rootCanvas : null;
            // Screen-space overlay canvases need a null camera for the point test. Other render
            // modes use the root canvas's camera.
            Camera camera = top != null && top.renderMode != RenderMode.ScreenSpaceOverlay ? top.worldCamera : null;
            return RectTransformUtility.RectangleContainsScreenPoint(rect, Input.mousePosition, camera);
        }

        private static void Clicked()
        {
            // The card is tested first because it can overlap the panel. Clearing _cardUntil makes
            // Card hide it on the next Tick.
            if (_card != null && _card.activeSelf && Over(_cardRect)) { _cardUntil = 0f; return; }
            if (!Over(_rect)) return;

            foreach (Button button in Buttons)
            {
                // After any action, _next = 0 and _seen = -1 make Tick redraw at once with the new
                // state.
                if (button != null && Over(button.Rect)) { Act(button.Action); _next = 0f; _seen = -1; return; }
            }
            // The title works as a mode button only in the ranking view, where it shows the mode
            // name.
            if (Over(_title.rectTransform) && _view == ViewMain) { Act(ActMode); _next = 0f; _seen = -1; return; }
            foreach (Row row in Rows)
            {
                if (row == null || !Over(row.Rect)) continue;
                // Opening an actor always starts on the abilities tab. A fight row's Tag is the
                // value stored into _fight: -1, -2 or a Past index.
                if (row.Click == ClickActor) { _view = ViewDetail; _detail = row.Tag; _targets = false; }
                else if (row.Click == ClickFight) { _fight = (int)row.Tag; _view = ViewMain; }
                _next = 0f; _seen = -1;
                return;
            }
        }

        private static void Act(int action)
        {
            switch (action)
            {
                // Cycles Damage, DPS, Taken, Healing, Kills and wraps: from 4, (4 + 1) % 5 = 0.
                case ActMode: _mode = (_mode + 1) % Modes; break;
                case ActFights: _view = ViewFights; break;
                case ActPets: _pets = !_pets; break;
                case ActReset:
                    // After wiping the meter data, the view goes back to the current fight and the
                    // ranking, since stored indices and ids would be stale.
                    DamageMeter.Reset();
                    _fight = -2;
                    _view = ViewMain;
                    Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, Loc.T("dpsmeter_cleared"));
                    break;
                case ActBack: _view = ViewMain; break;
                case ActTab: _targets = !_targets; break;
            }
        }

        private static DamageMeter.Segment Shown(out string label)
        {
            // The checks run in order: overall, a valid past index, the running fight, then the
            // most recent past fight. If none of them match, the result is null with the "current"
            // label.
            if (_fight == -1) { label = Loc.T("dpsmeter_overall"); return DamageMeter.Whole; }
            if (_fight >= 0 && _fight < DamageMeter.Past.Count)
            {
                DamageMeter.Segment past = DamageMeter.Past[_fight];
                label = Loc.T("dpsmeter_fight", past.Name, Clock(past.Seconds(Time.time)));
                return past;
            }
            if (DamageMeter.Current != null) { label = Loc.T("dpsmeter_current"); return DamageMeter.Current; }
            if (DamageMeter.Past.Count > 0) { label = Loc.T("dpsmeter_last", DamageMeter.Past[0].Name); return DamageMeter.Past[0]; }
            label = Loc.T("dpsmeter_current");
            return null;
        }

        internal static float Value(DamageMeter.Actor actor, int mode, float seconds, bool pets)
        {
            // Pet damage is added only to Damage and DPS. Other modes read their own counter.
            float extra = pets ? actor.PetDamage : 0f;
            switch (mode)
            {
                // The duration is clamped to at least one second. For example, 300 damage plus 100
                // pet damage over 20 s gives 20; the same over 0.5 s gives 400, not 800.
                case ModeDps: return (actor.Damage + extra) / Mathf.Max(1f, seconds);
                case ModeTaken: return actor.Taken;
                case ModeHealing: return actor.Healing;
                case ModeKills: return actor.Kills;
                default: return actor.Damage + extra;
            }
        }

        private static string ModeName(int mode) => Loc.T("dpsmeter_mode_" + mode.ToString(CultureInfo.InvariantCulture));

        private static void Draw(float now)
        {
            Lines.Clear();
            string label;
            DamageMeter.Segment segment = Shown(out label);
            // With no segment, the 1-second duration only keeps the later divisions defined; Main
            // returns early for a null segment.
            float seconds = segment != null ? segment.Seconds(now) : 1f;
            string foot = "";

            if (_view == ViewFights)
            {
                _title.text = Loc.T("dpsmeter_fights");
                _segment.text = "";
                Fights(now);
                SetButtons(ActBack, 0, 0, 0);
            }
            else if (_view == ViewDetail && segment != null && segment.Actors.TryGetValue(_detail, out DamageMeter.Actor detailed))
            {
                _title.text = detailed.Name;
                _segment.text = _targets ? Loc.T("dpsmeter_btn_targets") : Loc.T("dpsmeter_btn_abilities");
                Detail(detailed, seconds);
                SetButtons(ActBack, ActTab, 0, 0);
                foot = label;
            }
            else
            {
                _view = ViewMain;
                _title.text = ModeName(_mode);
                _segment.text = label;
                foot = Main(segment, seconds);
                SetButtons(ActMode, ActFights, ActPets, ActReset);
            }

            // A single dim, unclickable line tells the user there is nothing to show, so the panel
            // never collapses to zero rows.
            if (Lines.Count == 0) Lines.Add(new Line { Left = Loc.T("dpsmeter_none"), Right = "", Colour = Dim });

            int rows = Mathf.Min(Lines.Count, MostRows);
            for (int i = 0; i < Rows.Length; i++)
            {
                Row row = Rows[i];
                if (i >= rows)
                {
                    if (row.Root.activeSelf) row.Root.SetActive(false);
                    // Clicked tests every row. Hidden rows already fail Over, and clearing Click
                    // as well removes their stale action.
                    row.Click = ClickNone;
                    continue;
                }
                Line line = Lines[i];
                if (!row.Root.activeSelf) row.Root.SetActive(true);
                row.Left.text = line.Left;
                row.Right.text = line.Right;
                // Dim text marks info-only lines, meaning those with no bar and no click action.
                row.Left.color = line.Share > 0f || line.Click != ClickNone ? GUIManager.Instance.ValheimBeige : Dim;
                row.Click = line.Click;
                row.Tag = line.Tag;
                Color bar = line.Colour;
                bar.a = 0.72f;
                row.FillImage.color = bar;
                // The bar width is the line's share of the 308-unit inner width, clamped to 0..1.
                // For example, a share of 0.5 gives 154.
                row.Fill.sizeDelta = new Vector2((Wide - 2f * Pad) * Mathf.Clamp01(line.Share), 0f);
            }
            _foot.text = foot;

            // The height is 74 + 19 × rows. For one row it is 93, the size Create starts with; for
            // 14 rows it is 340.
            float height = HeadTall + ButtonsTall + 2f * Pad + RowTall * rows + FootTall;
            _rect.sizeDelta = new Vector2(Wide, height);
            // Puts the footer in the slot right below the last visible row.
            _foot.rectTransform.anchoredPosition = new Vector2(Pad, -50f - RowTall * rows);
        }

        private static void SetButtons(int a, int b, int c, int d)
        {
            int[] slots = { a, b, c, d };
            for (int i = 0; i < Buttons.Length; i++)
            {
                Button button = Buttons[i];
                button.Action = slots[i];
                // Action 0 matches ClickNone's value, so a 0 slot hides its button.
                bool on = slots[i] != ClickNone;
                if (button.Root.activeSelf != on) button.Root.SetActive(on);
                if (on) button.Label.text = ButtonName(slots[i]);
            }
        }

        private static string ButtonName(int action)
        {
            switch (action)
            {
                case ActMode: return Loc.T("dpsmeter_btn_mode");
                case ActFights: return Loc.T("dpsmeter_btn_fights");
                case ActPets: return Loc.T(_pets ? "dpsmeter_btn_pets_on" : "dpsmeter_btn_pets_off");
                case ActReset: return Loc.T("dpsmeter_btn_reset");
                case ActBack: return Loc.T("dpsmeter_btn_back");
                case ActTab: return Loc.T(_targets ? "dpsmeter_btn_abilities" : "dpsmeter_btn_targets");
            }
            return "";
        }

        private static string Main(DamageMeter.Segment segment, float seconds)
        {
            if (segment == null) return "";
            // Pet damage is counted only in Damage and DPS modes, even when the pets toggle is on.
            bool pets = _pets && (_mode == ModeDamage || _mode == ModeDps);
            Sorted.Clear();
            float total = 0f, top = 0f;
            foreach (DamageMeter.Actor actor in segment.Actors.Values)
            {
                if (!DamageMeter.Shown(actor)) continue;
                float value = Value(actor, _mode, seconds, pets);
                // Actors with nothing to show in this mode are left out of the list and the
                // totals.
                if (value <= 0f) continue;
                Sorted.Add(actor);
                total += value;
                if (value > top) top = value;
            }
            int mode = _mode;
            // Sorts in descending order. The values are computed again inside the comparison, and
            // the mode is copied to a local for the lambda.
            Sorted.Sort((x, y) => Value(y, mode, seconds, pets).CompareTo(Value(x, mode, seconds, pets)));

            int rank = 0;
            foreach (DamageMeter.Actor actor in Sorted)
            {
                rank++;
                float value = Value(actor, _mode, seconds, pets);
                Color colour = Colour(actor);
                Lines.Add(new Line
                {
                    Left = rank.ToString(CultureInfo.InvariantCulture) + ". " + actor.Name,
                    Right = Amount(value, _mode) + " (" + Percent(value, total) + ")",
                    Share = top > 0f ? value / top : 0f, Colour = colour,
                    Click = ClickActor, Tag = actor.Id
                });
                if (!pets || actor.Pets.Count == 0) continue;
                // Each owner's four biggest pets go on indented, lighter lines. Clicking one opens
                // the owner's detail view.
                List<KeyValuePair<string, float>> ranked = Biggest(actor.Pets, 4);
                foreach (KeyValuePair<string, float> pet in ranked)
                {
                    // In DPS mode the pet's total is divided by the same clamped duration as its
                    // owner, so its bar uses the owner's scale.
                    float share = _mode == ModeDps ? pet.Value / Mathf.Max(1f, seconds) : pet.Value;
                    Lines.Add(new Line
                    {
                        Left = "      " + pet.Key, Right = Amount(share, _mode),
                        Share = top > 0f ? share / top : 0f, Colour = Color.Lerp(colour, Color.white, 0.35f),
                        Click = ClickActor, Tag = actor.Id
                    });
                }
            }
            // With no ranked actors the footer stays empty. Otherwise it shows the group total (a
            // kill count in Kills mode) and the fight length.
            if (Sorted.Count == 0) return "";
            if (_mode == ModeKills) return Loc.T("dpsmeter_foot_kills", Mathf.RoundToInt(total), Clock(seconds));
            if (_mode == ModeDps) return Loc.T("dpsmeter_foot_dps", Short(total), Clock(seconds));
            return Loc.T("dpsmeter_foot", Short(total), Clock(seconds));
        }

        private static List<KeyValuePair<string, float>> Biggest(Dictionary<string, float> from, int most)
        {
            // Works on a copy, so the source dictionary's order is untouched. The result is sorted
            // in descending order of value and cut to at most `most` entries.
            List<KeyValuePair<string, float>> ranked = new List<KeyValuePair<string, float>>(from);
            ranked.Sort((x, y) => y.Value.CompareTo(x.Value));
            if (ranked.Count > most) ranked.RemoveRange(most, ranked.Count - most);
            return ranked;
        }

        private static void Detail(DamageMeter.Actor actor, float seconds)
        {
            Color colour = Colour(actor);
            if (_targets)
            {
                // Targets are listed only for the local player's own actor. For everyone else the
                // tab shows a placeholder.
                if (!actor.Self || actor.Targets.Count == 0)
                {
                    Lines.Add(new Line { Left = Loc.T("dpsmeter_targets_none"), Right = "", Colour = Dim });
                    return;
                }
                List<KeyValuePair<string, float>> ranked = Biggest(actor.Targets, MostRows);
                // The bars scale to the biggest target, but percentages use the sum over every
                // target, including any cut by the 14-entry limit.
                float top = ranked[0].Value, total = 0f;
                foreach (KeyValuePair<string, float> mob in actor.Targets) total += mob.Value;
                foreach (KeyValuePair<string, float> mob in ranked)
                    Lines.Add(new Line { Left = mob.Key, Right = Short(mob.Value) + " (" + Percent(mob.Value, total) + ")", Share = mob.Value / Mathf.Max(1f, top), Colour = colour });
                return;
            }

            // top2 becomes the largest of the pet damage and the six kind totals, so the biggest
            // line gets a full bar. Percentages are against everything done, including pets.
            float done = actor.Damage + actor.PetDamage, top2 = actor.PetDamage;
            for (int i = 0; i < 6; i++) if (actor.Kinds[i] > top2) top2 = actor.Kinds[i];
            for (int i = 0; i < 6; i++)
            {
                float value = actor.Kinds[i];
                // Empty damage kinds are skipped, so only kinds the actor actually dealt get a
                // line.
                if (value <= 0f) continue;
                Lines.Add(new Line
                {
                    Left = Loc.T("dpsmeter_kind_" + i.ToString(CultureInfo.InvariantCulture)),
                    Right = Short(value) + " (" + Percent(value, done) + ")",
                    Share = value / Mathf.Max(1f, top2), Colour = colour
                });
            }

            foreach (KeyValuePair<string, float> pet in Biggest(actor.Pets, 4))
                Lines.Add(new Line { Left = pet.Key, Right = Short(pet.Value) + " (" + Percent(pet.Value, done) + ")", Share = pet.Value / Mathf.Max(1f, top2), Colour = Color.Lerp(colour, Color.white, 0.35f) });

            // Summary lines after the breakdown have no bar and use the dim colour. Healing, Taken
            // and Kills appear only when they are non-zero.
            Lines.Add(new Line { Left = Loc.T("dpsmeter_detail_dps"), Right = Short(done / Mathf.Max(1f, seconds)), Colour = Dim });
            if (actor.Top > 0f) Lines.Add(new Line { Left = Loc.T("dpsmeter_detail_top"), Right = Short(actor.Top), Colour = Dim });
            if (actor.Healing > 0f) Lines.Add(new Line { Left = ModeName(ModeHealing), Right = Short(actor.Healing), Colour = Dim });
            if (actor.Taken > 0f) Lines.Add(new Line { Left = ModeName(ModeTaken), Right = Short(actor.Taken), Colour = Dim });
            if (actor.Kills > 0) Lines.Add(new Line { Left = ModeName(ModeKills), Right = actor.Kills.ToString(CultureInfo.InvariantCulture), Colour = Dim });
        }

        private static void Fights(float now)
        {
            // Tags -1 and -2 become the _fight value when clicked. The current-fight row stays
            // clickable even with no running fight, and Shown then falls back to the latest past
            // fight.
            Lines.Add(new Line { Left = Loc.T("dpsmeter_overall"), Right = Short(Group(DamageMeter.Whole)), Colour = Gold, Click = ClickFight, Tag = -1L });
            Lines.Add(new Line { Left = Loc.T("dpsmeter_current"), Right = DamageMeter.Current != null ? Short(Group(DamageMeter.Current)) : "", Colour = Gold, Click = ClickFight, Tag = -2L });
            // With two fixed rows ahead of them, at most 12 past fights are listed.
            for (int i = 0; i < DamageMeter.Past.Count && Lines.Count < MostRows; i++)
            {
                DamageMeter.Segment past = DamageMeter.Past[i];
                Lines.Add(new Line { Left = Loc.T("dpsmeter_fight", past.Name, Clock(past.Seconds(now))), Right = Short(Group(past)), Colour = Dim, Click = ClickFight, Tag = i });
            }
        }

        private static float Group(DamageMeter.Segment segment)
        {
            float total = 0f;
            foreach (DamageMeter.Actor actor in segment.Actors.Values)
                if (DamageMeter.Shown(actor)) total += actor.Damage + actor.PetDamage;
            return total;
        }

        private static Color Colour(DamageMeter.Actor actor)
        {
            if (actor.Self) return Gold;
            // The mask clears the sign bit so the modulo is never negative, and a null name hashes
            // like an empty one.
            int index = (actor.Name ?? "").GetStableHashCode() & int.MaxValue;
            return Palette[index % Palette.Length];
        }

        internal static string Short(float value)
        {
            // Examples: 999.4 gives "999", 1234 gives "1.2k", 123456 gives "123k" (no decimal at
            // 100k and above), and 2500000 gives "2.5m".
            if (value < 1000f) return Mathf.RoundToInt(value).ToString(CultureInfo.InvariantCulture);
            return value < 1000000f
                ? (value / 1000f).ToString(value < 100000f ? "0.0" : "0", CultureInfo.InvariantCulture) + "k"
                : (value / 1000000f).ToString("0.0", CultureInfo.InvariantCulture) + "m";
        }

        private static string Amount(float value, int mode)
        {
            if (mode == ModeKills) return Mathf.RoundToInt(value).ToString(CultureInfo.InvariantCulture);
            if (mode == ModeDps) return Loc.T("dpsmeter_per_second", Short(value));
            return Short(value);
        }

        private static string Percent(float value, float total)
        {
            // A zero or negative total gives "0%" and avoids dividing by zero.
            if (total <= 0f) return "0%";
            return Mathf.RoundToInt(100f * value / total).ToString(CultureInfo.InvariantCulture) + "%";
        }

        internal static string Clock(float seconds)
        {
            // Rounds to whole seconds and clamps negatives to zero. For example, 125.4 gives
            // "2:05".
            int total = Mathf.Max(0, Mathf.RoundToInt(seconds));
            return (total / 60).ToString(CultureInfo.InvariantCulture) + ":" + (total % 60).ToString("00", CultureInfo.InvariantCulture);
        }

        // The boss going down snapshots the table into a card briefly left on
        // screen. Clicking the card dismisses it at once.
        internal static void BossFell(DamageMeter.Segment fight, string boss)
        {
            // Needs a HUD root to hang the card on. Without one, or in headless mode, the kill is
            // not shown.
            if (fight == null || GUIManager.IsHeadless() || Hud.instance == null || Hud.instance.m_rootObject == null) return;
            if (_card == null)
            {
                MakeCard();
                if (_card == null) return;
            }

            float now = Time.time;
            float seconds = fight.Seconds(now);
            Sorted.Clear();
            float total = 0f, top = 0f;
            string bestName = "";
            foreach (DamageMeter.Actor actor in fight.Actors.Values)
            {
                if (!DamageMeter.Shown(actor)) continue;
                float value = actor.Damage + actor.PetDamage;
                // The biggest single hit is taken from every visible actor, even one whose total
                // damage is zero and so gets no row.
                if (actor.Top > top) { top = actor.Top; bestName = actor.Name; }
                if (value <= 0f) continue;
                Sorted.Add(actor);
                total += value;
            }
            Sorted.Sort((x, y) => (y.Damage + y.PetDamage).CompareTo(x.Damage + x.PetDamage));

            _cardTitle.text = Loc.T("dpsmeter_boss_title", boss);
            _cardLine.text = Loc.T("dpsmeter_boss_line", Clock(seconds), Short(total / Mathf.Max(1f, seconds)));

            for (int i = 0; i < CardRows; i++)
            {
                // Up to six fighters are listed. Unused label pairs are hidden rather than left
                // showing text from an earlier boss.
                bool used = i < Sorted.Count;
                CardLeft[i].gameObject.SetActive(used);
                CardRight[i].gameObject.SetActive(used);
                if (!used) continue;
                DamageMeter.Actor actor = Sorted[i];
                float value = actor.Damage + actor.PetDamage;
                CardLeft[i].text = (i + 1).ToString(CultureInfo.InvariantCulture) + ". " + actor.Name;
                CardLeft[i].color = Colour(actor);
                CardRight[i].text = Loc.T("dpsmeter_per_second", Short(value / Mathf.Max(1f, seconds))) + "   " + Short(value) + " (" + Percent(value, total) + ")";
            }

            int rows = Mathf.Min(Sorted.Count, CardRows);
            _cardTop.text = top > 0f ? Loc.T("dpsmeter_boss_top", bestName, Short(top)) : "";
            // The top-hit line goes just below the last used row, and the card grows 20 units per
            // row. For example, three rows place it at -130 and make the card 160 tall.
            _cardTop.rectTransform.anchoredPosition = new Vector2(0f, -70f - 20f * rows);
            _cardRect.sizeDelta = new Vector2(CardWide, 100f + 20f * rows);
            _cardUntil = now + CardSeconds;
            _card.SetActive(true);
            Plugin.Log.LogInfo("Damage meter: " + boss + " fell after " + Clock(seconds) + ", " + Sorted.Count.ToString() + " fighters counted.");
        }

        private static void Card(bool allowed)
        {
            if (_card == null) return;
            // The card shows only while the HUD allows it and its time has not run out. Once
            // expired it stays hidden until the next BossFell.
            bool show = allowed && Time.time < _cardUntil;
            if (_card.activeSelf != show) _card.SetActive(show);
        }

        private static void MakeCard()
        {
            GUIManager gui = GUIManager.Instance;
            if (gui == null) return;

            _card = new GameObject("CysaRa_DamageMeterCard", typeof(RectTransform), typeof(Image), typeof(Outline));
            _cardRect = (RectTransform)_card.transform;
            _cardRect.SetParent(Hud.instance.m_rootObject.transform, false);
            _cardRect.anchorMin = new Vector2(0.5f, 1f);
            _cardRect.anchorMax = new Vector2(0.5f, 1f);
            _cardRect.pivot = new Vector2(0.5f, 1f);
            // Hangs from the top centre of the HUD, 150 units down, so it grows downward as
            // BossFell adds rows.
            _cardRect.anchoredPosition = new Vector2(0f, -150f);
            _cardRect.sizeDelta = new Vector2(CardWide, 120f);
            Image backing = _card.GetComponent<Image>();
            backing.color = new Color(0f, 0f, 0f, 0.62f);
            backing.raycastTarget = false;
            Outline edging = _card.GetComponent<Outline>();
            edging.effectColor = Edge;
            edging.effectDistance = new Vector2(1f, -1f);

            _cardTitle = CardLabel(gui, "", new Vector2(0f, -8f), CardWide, 30f, gui.NorseBold, 26, gui.ValheimOrange, TextAnchor.MiddleCenter);
            _cardLine = CardLabel(gui, "", new Vector2(0f, -40f), CardWide, 22f, gui.AveriaSerif, 15, gui.ValheimBeige, TextAnchor.MiddleCenter);
            for (int i = 0; i < CardRows; i++)
            {
                float top = -66f - 20f * i;
                // Positions are offsets from the card's top centre. The left column covers
                // -176..14 and the right column -67.2..176, so names and right-aligned numbers
                // overlap in the middle.
                CardLeft[i] = CardLabel(gui, "", new Vector2(-81f, top), 190f, 20f, gui.AveriaSerif, 15, gui.ValheimBeige, TextAnchor.MiddleLeft);
                CardRight[i] = CardLabel(gui, "", new Vector2(54.4f, top), 243.2f, 20f, gui.AveriaSerif, 15, gui.ValheimBeige, TextAnchor.MiddleRight);
            }
            // Starts at -70, the spot for zero rows. BossFell moves it below the rows it fills.
            _cardTop = CardLabel(gui, "", new Vector2(0f, -70f), CardWide, 22f, gui.AveriaSerif, 15, Gold, TextAnchor.MiddleCenter);
            _card.SetActive(false);
        }

        private static Text CardLabel(GUIManager gui, string value, Vector2 top, float width, float height, Font font, int size, Color color, TextAnchor anchor)
        {
            // Same as Label, but anchored to the card's top centre, so x offsets are measured from
            // the middle.
            Vector2 topAnchor = new Vector2(0.5f, 1f);
            GameObject go = gui.CreateText(value, _cardRect, topAnchor, topAnchor, Vector2.zero, font, size, color, true, Color.black, width, height);
            RectTransform rect = (RectTransform)go.transform;
            rect.pivot = topAnchor;
            rect.anchoredPosition = top;
            Text text = go.GetComponent<Text>();
            if (text != null)
            {
                text.alignment = anchor;
                text.horizontalOverflow = HorizontalWrapMode.Overflow;
                text.verticalOverflow = VerticalWrapMode.Overflow;
                text.supportRichText = false;
                text.raycastTarget = false;
            }
            return text;
        }

        /// <summary>
        /// One pooled panel row. Draw copies Click and Tag from the Line it shows so Clicked can
        /// act on the row without keeping the Line.
        /// </summary>
        private sealed class Row
        {
            public GameObject Root;
            public RectTransform Rect;
            public Image Back;
            public RectTransform Fill;
            public Image FillImage;
            public Text Left;
            public Text Right;
            public int Click;
            public long Tag;
        }

        private sealed class Button
        {
            public GameObject Root;
            public RectTransform Rect;
            public Text Label;
            public int Action;
        }

        /// <summary>
        /// One row's worth of content built by a view. Share is the bar fraction (clamped to 0..1
        /// when drawn), and Tag is an actor id or a fight index, depending on Click.
        /// </summary>
        private sealed class Line
        {
            public string Left;
            public string Right;
            public float Share;
            public Color Colour;
            public int Click;
            public long Tag;
        }
    }
}
