/*
 * Draws the tree as a Unity panel, one theme at a time: coloured dots joined by lines on a grid, a
 * detail column for the selected node, and a strip of action buttons along the bottom. Open builds
 * a wood panel, unless map mode is on, in which case it hands off to GreatTreeMap. Tick is polled
 * from outside. It closes the panel, or rebuilds all of it whenever GreatTree.ViewVersion changes,
 * or else redraws only the detail and the ring after the version or the selection moves. Rebuild
 * lays out three stacked layers (frame, grid, detail) that can each be cleared and redrawn on
 * their own. The shared dictionaries Buttons, Spots and Sizes, keyed by node id, are filled by
 * Grid and read by arrow stepping, pad navigation and the selection ring.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

using EventSystem = UnityEngine.EventSystems.EventSystem;

namespace CysaRa.Content
{
    // The tree as a panel: a map of coloured dots joined by lines, one theme at a time. Gold is
    // something you own, green is open to take, dim is too dear for now, grey is shut and red is
    // switched off. Take and take back sit on the detail side to the right of the grid.
    internal static class GreatTreePanel
    {
        /// <summary>
        /// Panel size in panel units. Each layer made by Layer takes this same size, and PanelScale
        /// is given it.
        /// </summary>
        private const float Width = 1400f;
        private const float Height = 820f;

        // The grid's box, in panel units around the middle. The detail side sits right of it and the
        // theme buttons left of it.
        private const float GridLeft = -470f;
        private const float GridRight = 230f;
        /// <summary>
        /// The grid's vertical span of 200 - (-290) = 490 units is shared among the rows plus spare
        /// room that Grid keeps for the trunk below the lowest row.
        /// </summary>
        private const float GridTop = 200f;
        private const float GridBottom = -290f;

        /// <summary>
        /// A null _panel means the panel is closed. Close nulls the layer fields alongside it, and
        /// Tick and the redraw methods return early on null.
        /// </summary>
        private static GameObject _panel;
        private static GameObject _grid;
        private static GameObject _detail;
        private static GameObject _frame;
        /// <summary>
        /// The single white selection ring made by Grid. Ring moves it onto whichever dot is
        /// selected.
        /// </summary>
        private static RectTransform _ring;
        /// <summary>
        /// Fallback pad targets set while Frame runs: _downTo is the reset button and _leftTo is
        /// the current theme's button. Rebuild runs Frame before Grid, so Navigation can already
        /// see them.
        /// </summary>
        private static GameObject _downTo;
        private static GameObject _leftTo;

        /// <summary>
        /// Node id to dot GameObject, to dot centre in panel units, and to dot diameter. Grid and
        /// Node fill these; Rebuild clears all three.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Buttons = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        private static readonly Dictionary<string, Vector2> Spots = new Dictionary<string, Vector2>(StringComparer.Ordinal);
        private static readonly Dictionary<string, float> Sizes = new Dictionary<string, float>(StringComparer.Ordinal);

        /// <summary>
        /// Fill colours for node states, chosen in ColorOf. Dim is used for the Short state.
        /// </summary>
        private static readonly Color Gold = new Color(0.96f, 0.76f, 0.32f, 1f);
        private static readonly Color Ready = new Color(0.50f, 0.86f, 0.44f, 1f);
        private static readonly Color Dim = new Color(0.78f, 0.60f, 0.36f, 1f);
        private static readonly Color Shut = new Color(0.36f, 0.34f, 0.32f, 1f);
        private static readonly Color Dead = new Color(0.55f, 0.18f, 0.16f, 1f);
        private static readonly Color PlanBlue = new Color(0.45f, 0.70f, 1f, 1f);
        /// <summary>
        /// LineOn marks a link whose ends are both held, or a trunk link whose node is held. Every
        /// other link gets LineOff.
        /// </summary>
        private static readonly Color LineOn = new Color(0.96f, 0.76f, 0.32f, 0.95f);
        private static readonly Color LineOff = new Color(0.55f, 0.48f, 0.40f, 0.45f);

        /// <summary>
        /// The theme id outlives Close because it is static. Open falls back to the first theme
        /// when the id is not in the current definition.
        /// </summary>
        private static string _page = "";
        private static string _selected = "";
        /// <summary>
        /// When true, the detail column lists where points come from instead of a node. Any change
        /// of selection or page sets it back to false.
        /// </summary>
        private static bool _sources;
        /// <summary>
        /// Trunk switching mode: Enter and the detail button toggle a node on or off instead of
        /// taking it.
        /// </summary>
        private static bool _switching;
        /// <summary>
        /// Zero when the reset button is not armed; otherwise the unscaledTime at which the arming
        /// lapses. Tick watches this deadline.
        /// </summary>
        private static float _resetArmed;
        /// <summary>
        /// The ViewVersion the last Rebuild drew. The next two fields hold the version and the
        /// selection the detail column was last drawn for.
        /// </summary>
        private static int _shown = -1;
        private static int _shownDetail = -1;
        private static string _shownSelected = "";
        private static Sprite _round;
        private static Sprite _ringSprite;

        /// <summary>
        /// True while either this panel or the map view is open.
        /// </summary>
        internal static bool IsOpen => _panel != null || GreatTreeMap.IsOpen;
        internal static string Page => _page;
        internal static string Selected => _selected;

        // Two sprites the whole panel shares: `Round` is a filled circle and `RingSprite` is the same
        // circle drawn hollow.
        private static Sprite Round => _round ?? (_round = ArmourPaintPanel.MakeRounded(64, 31f));
        private static Sprite RingSprite => _ringSprite ?? (_ringSprite = ArmourPaintPanel.MakeRounded(64, 31f, 5f));

        /// <summary>
        /// Open does nothing unless it can build a panel: no headless server, a local player, no
        /// panel already open, and a GUI front to parent to.
        /// </summary>
        internal static void Open()
        {
            if (GUIManager.IsHeadless() || Player.m_localPlayer == null || _panel != null || GUIManager.CustomGUIFront == null)
                return;
            if (!GreatTree.On)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, Loc.T("tree_off"));
                return;
            }
            // Map mode replaces this panel entirely.
            if (GreatTree.MapOn)
            {
                GreatTreeMap.Open();
                return;
            }
            var def = GreatTree.Def;
            if (def == null || def.Themes.Count == 0)
                return;
            // Covers a first open with an empty page as well as a page id the current definition
            // no longer has.
            if (def.Theme(_page) == null)
                _page = def.Themes[0].Id;
            GreatTree.AskSoon();
            var gui = GUIManager.Instance;
            var middle = new Vector2(0.5f, 0.5f);
            _panel = gui.CreateWoodpanel(GUIManager.CustomGUIFront.transform, middle, middle,
                Vector2.zero, Width, Height, false);
            var rect = (RectTransform)_panel.transform;
            PanelScale.Attach(rect, new Vector2(Width, Height));
            PanelScale.KeepOnScreen(rect);
            // Game input stays blocked while the panel lives. Close only unblocks it when a panel
            // actually existed.
            GUIManager.BlockInput(true);
            // Switching mode and the sources view start off on every open, while the page and
            // selection are kept.
            _sources = false;
            _switching = false;
            Rebuild();
        }

        /// <summary>
        /// Close always closes the map too, even if this panel was never open. Nulling the fields
        /// makes IsOpen false and later ticks return early.
        /// </summary>
        internal static void Close()
        {
            GreatTreeMap.Close();
            if (_panel != null)
            {
                UnityEngine.Object.Destroy(_panel);
                _panel = null;
                _grid = null;
                _detail = null;
                _frame = null;
                _ring = null;
                Buttons.Clear();
                Spots.Clear();
                GUIManager.BlockInput(false);
            }
        }

        /// <summary>
        /// Unknown page ids are ignored. The selection is cleared because a node from the old page
        /// has no spot on the new grid.
        /// </summary>
        internal static void ShowPage(string page)
        {
            var def = GreatTree.Def;
            if (def == null || def.Theme(page) == null)
                return;
            _page = page;
            _selected = "";
            _sources = false;
            if (_panel != null)
                Rebuild();
        }

        // A dot clicked, or the arrows landing on one. Done without rebuilding the grid, so a click
        // does not destroy the thing being pointed at; only the detail and the ring are redrawn.
        internal static void Select(string id)
        {
            // A null id becomes "" because the dictionaries throw on a null key when _selected is
            // looked up.
            _selected = id ?? "";
            _sources = false;
            if (_panel != null)
            {
                Detail();
                Ring();
            }
        }

        /// <summary>
        /// The order here matters: close checks, then a full rebuild on a version change, then
        /// focus following, then keys, then pad driving, the reset timeout, and finally the light
        /// redraw.
        /// </summary>
        internal static void Tick()
        {
            GreatTreeMap.Tick();
            if (_panel == null)
                return;
            // The panel closes when the player is gone, the tree is switched off, map mode comes
            // on, or cancel is pressed.
            if (Player.m_localPlayer == null || !GreatTree.On || GreatTree.MapOn || ControllerUi.CancelPressed())
            {
                Close();
                return;
            }
            // A changed version means the tree state moved. The whole panel is rebuilt and this
            // tick ends there, so input handling waits for the next tick.
            if (_shown != GreatTree.ViewVersion)
            {
                Rebuild();
                return;
            }
            // Follow runs before Keys so that Enter and the arrows act on the dot that currently
            // has focus.
            Follow();
            Keys();
            // Checked again before the pad driver works on the panel.
            if (_panel == null)
                return;
            ControllerUi.Drive(_panel);
            // An armed reset lapses after its 4 seconds. Redrawing the frame puts the reset
            // button's normal label back.
            if (_resetArmed > 0f && Time.unscaledTime > _resetArmed)
            {
                _resetArmed = 0f;
                Frame();
            }
            // This catches selection changes that redraw nothing by themselves, such as Follow, as
            // well as version changes.
            if (_shownDetail != GreatTree.ViewVersion || _shownSelected != _selected)
            {
                Detail();
                Ring();
            }
        }

        // Mouse or pad landed on a dot, so the detail should describe that one.
        private static void Follow()
        {
            // Linear search of Buttons by value for the focused object. It only updates _selected,
            // and Tick's check against _shownSelected then redraws the detail.
            var current = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            if (current == null)
                return;
            foreach (var pair in Buttons)
                if (pair.Value == current && pair.Key != _selected)
                {
                    _selected = pair.Key;
                    _sources = false;
                    return;
                }
        }

        // Keys. Q and E (or the shoulders) turn the themes. The arrows move through the grid toward
        // the dot nearest that way. Enter takes the selected node; BackSpace, Delete or the pad's X
        // takes it back.
        private static void Keys()
        {
            // Keys are ignored while chat has focus, so typing does not turn pages or take nodes.
            if (Chat.instance != null && Chat.instance.HasFocus())
                return;
            // Each branch returns, so at most one action runs per tick, in the order Q, E, Enter,
            // take back, then arrows.
            if (CysaRa.Keys.Down(KeyCode.Q) || ControllerUi.LeftShoulderPressed()) { Turn(-1); return; }
            if (CysaRa.Keys.Down(KeyCode.E) || ControllerUi.RightShoulderPressed()) { Turn(1); return; }
            if (CysaRa.Keys.Down(KeyCode.Return) || CysaRa.Keys.Down(KeyCode.KeypadEnter))
            {
                TakeSelected();
                return;
            }
            if (CysaRa.Keys.Down(KeyCode.Backspace) || CysaRa.Keys.Down(KeyCode.Delete)
                || CysaRa.Keys.Down(KeyCode.JoystickButton2) || Pad("JoyButtonX"))
            {
                BackSelected();
                return;
            }
            // dx and dy each fall in -1..1. Opposite keys cancel out, and two keys give a
            // diagonal, e.g. Right+Up gives (1,1).
            var dx = (CysaRa.Keys.Down(KeyCode.RightArrow) ? 1 : 0)
                     - (CysaRa.Keys.Down(KeyCode.LeftArrow) ? 1 : 0);
            var dy = (CysaRa.Keys.Down(KeyCode.UpArrow) ? 1 : 0)
                     - (CysaRa.Keys.Down(KeyCode.DownArrow) ? 1 : 0);
            if (dx != 0 || dy != 0)
                Step(dx, dy);
        }

        /// <summary>
        /// Any exception from the named button lookup counts as not pressed.
        /// </summary>
        private static bool Pad(string name)
        {
            try { return CysaRa.Keys.ButtonDown(name); }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Wraps around both ends. With 4 themes, at index 0 with way -1: (0 - 1 + 4) % 4 = 3. If
        /// the page is not found, FindIndex gives -1 and way +1 lands on index 0.
        /// </summary>
        private static void Turn(int way)
        {
            var def = GreatTree.Def;
            if (def == null || def.Themes.Count == 0)
                return;
            var at = def.Themes.FindIndex(t => t.Id == _page);
            at = (at + way + def.Themes.Count) % def.Themes.Count;
            ShowPage(def.Themes[at].Id);
        }

        // Moves through the grid toward `way`. With nothing selected, lands on the lowest node,
        // nearest the middle.
        private static void Step(int dx, int dy)
        {
            if (Spots.Count == 0)
                return;
            Vector2 from;
            // With no selection on this page, arrows start from the lowest dot instead of moving.
            if (!Spots.TryGetValue(_selected, out from))
            {
                Pick(Lowest());
                return;
            }
            var way = new Vector2(dx, dy);
            var best = Nearest(from, way);
            if (best != null)
                Pick(best);
        }

        /// <summary>
        /// Score y*1000 + |x|. Any row difference times 1000 outweighs any x difference within the
        /// panel, so the lowest row wins and ties go to the smallest |x|. For two dots on one row
        /// at x=-40 and x=30, the one at 30 wins.
        /// </summary>
        private static string Lowest()
        {
            string best = null;
            var most = float.MaxValue;
            foreach (var pair in Spots)
            {
                var score = pair.Value.y * 1000f + Mathf.Abs(pair.Value.x);
                if (score < most) { most = score; best = pair.Key; }
            }
            return best;
        }

        // The nearest dot ahead in the asked way, with the sideways distance weighed heavier than the
        // forward one. Never sideways or back the way it came.
        private static string Nearest(Vector2 from, Vector2 way)
        {
            string best = null;
            var score = float.MaxValue;
            foreach (var pair in Spots)
            {
                var to = pair.Value - from;
                // Skips the starting dot itself and anything sitting on top of it.
                if (to.sqrMagnitude < 1f)
                    continue;
                // Only dots clearly ahead count; anything level with or behind the start is
                // dropped.
                var forward = Vector2.Dot(to, way.normalized);
                if (forward <= 0.1f)
                    continue;
                // The perpendicular distance to the line of travel, from the 2D cross product with
                // the unit direction.
                var across = Mathf.Abs(to.x * way.normalized.y - to.y * way.normalized.x);
                // Example going right: a dot at (60,10) costs 60 + 22 = 82 and one at (40,30)
                // costs 40 + 66 = 106, so the straighter but farther dot wins.
                var cost = forward + across * 2.2f;
                if (cost < score) { score = cost; best = pair.Key; }
            }
            return best;
        }

        /// <summary>
        /// A null id means Nearest found nothing, so the selection stays. Focus is moved to the new
        /// button so that Follow does not pull the selection back to the old one next tick.
        /// </summary>
        private static void Pick(string id)
        {
            if (id == null)
                return;
            _selected = id;
            _sources = false;
            GameObject button;
            if (Buttons.TryGetValue(id, out button) && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(button);
            Detail();
            Ring();
        }

        /// <summary>
        /// In switching mode Enter toggles the node. Otherwise a take is only sent for an Open
        /// node; in every other state nothing happens.
        /// </summary>
        private static void TakeSelected()
        {
            var node = GreatTree.Def?.Of(_selected);
            if (node == null) return;
            if (_switching) { GreatTree.SwitchNode(node.Id); return; }
            if (GreatTree.StateOf(node) == GreatTree.Spot.Open) GreatTree.SendTake(node.Id);
        }

        /// <summary>
        /// A take-back is only sent when GreatTree allows it for this node.
        /// </summary>
        private static void BackSelected()
        {
            var node = GreatTree.Def?.Of(_selected);
            if (node != null && GreatTree.CanTakeBack(node)) GreatTree.SendBack(node.Id);
        }

        // ---- layout ------------------------------------------------------------------------------

        private static void Rebuild()
        {
            // Layers are created in the order frame, grid, detail. Later siblings draw on top, so
            // the detail sits above the grid and the grid above the frame. Frame must run before
            // Grid so the navigation fallbacks exist.
            if (_panel == null)
                return;
            // Destroy is deferred to the end of the frame, but the layer fields are replaced with
            // new objects below, so nothing draws into the old children.
            for (var i = _panel.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(_panel.transform.GetChild(i).gameObject);
            Buttons.Clear();
            Spots.Clear();
            Sizes.Clear();
            _downTo = null;
            _leftTo = null;
            // Records the version drawn, so Tick does not rebuild again until it changes.
            _shown = GreatTree.ViewVersion;

            _frame = Layer("Frame");
            _grid = Layer("Grid");
            _detail = Layer("Detail");
            Frame();
            Grid();
            Detail();
            Ring();
            // Focus returns to the selected dot when it still has a button. With a pad active and
            // no such dot, the lowest dot becomes the selection so the pad has somewhere to start.
            // With a mouse nothing gets focus.
            if (EventSystem.current != null)
            {
                GameObject first;
                if (!Buttons.TryGetValue(_selected, out first))
                    first = null;
                if (first == null && Buttons.Count > 0 && ControllerUi.Active())
                {
                    var lowest = Lowest();
                    if (lowest != null)
                    {
                        _selected = lowest;
                        first = Buttons[lowest];
                    }
                }
                if (first != null)
                    EventSystem.current.SetSelectedGameObject(first);
            }
        }

        // One full-panel layer per kind of thing, so the frame, the grid and the detail can each be
        // cleared and redrawn on their own.
        private static GameObject Layer(string name)
        {
            // A centred rect the size of the panel, so every child's anchoredPosition is in panel
            // units around the middle.
            var go = new GameObject(name, typeof(RectTransform));
            var rect = (RectTransform)go.transform;
            rect.SetParent(_panel.transform, false);
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(Width, Height);
            rect.anchoredPosition = Vector2.zero;
            return go;
        }

        /// <summary>
        /// Accepts a null layer. Children stay alive until the end of the frame because Destroy is
        /// deferred.
        /// </summary>
        private static void Clear(GameObject layer)
        {
            if (layer == null)
                return;
            for (var i = layer.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(layer.transform.GetChild(i).gameObject);
        }

        // ---- frame: title, points, level, themes, buttons ----------------------------------------

        private static void Frame()
        {
            // Redraws the title, counters, theme list and bottom strip. Besides Rebuild, this is
            // called when the reset arm lapses, on reset clicks and on switching toggles.
            Clear(_frame);
            var gui = GUIManager.Instance;
            var def = GreatTree.Def;

            Text(_frame, Loc.T("t21_ui_title"), new Vector2(0f, 372f), 34, 700f, 44f, gui.NorseBold, gui.ValheimOrange);
            Button(_frame, Loc.T("t21_ui_close"), new Vector2(610f, 372f), 130f, Close);

            var tally = GreatTree.Tally;
            var line = Loc.T("t21_ui_points", GreatTree.Available.ToString(CultureInfo.InvariantCulture)) + "      "
                       + Loc.T("t21_ui_spent", GreatTree.Spent.ToString(CultureInfo.InvariantCulture),
                           tally.Earned.ToString(CultureInfo.InvariantCulture));
            Text(_frame, line, new Vector2(0f, 334f), 20, 1200f, 28f, gui.AveriaSerifBold, gui.ValheimBeige);

            // Below the top level the line shows the level, the next need and the player's current
            // skill total. At the top the shown level is capped with Math.Min.
            var top = GreatTree.LevelTop();
            var next = GreatTree.Level < top
                ? Loc.T("t21_ui_level", GreatTree.Level.ToString(CultureInfo.InvariantCulture),
                    GreatTree.NextLevelNeed().ToString(CultureInfo.InvariantCulture),
                    UpgradeTree.SkillTotal(Player.m_localPlayer).ToString(CultureInfo.InvariantCulture))
                : Loc.T("t21_ui_level_top", Math.Min(GreatTree.Level, top).ToString(CultureInfo.InvariantCulture));
            Text(_frame, next, new Vector2(0f, 308f), 16, 1200f, 24f);

            // The ceiling line shows the next ceiling only when it is higher. A positive Over
            // replaces it entirely with the over message.
            var ceiling = tally.NextCeiling > tally.Ceiling
                ? Loc.T("t21_ui_ceiling", tally.Ceiling.ToString(CultureInfo.InvariantCulture), tally.NextCeiling.ToString(CultureInfo.InvariantCulture))
                : Loc.T("t21_ui_ceiling_top", tally.Ceiling.ToString(CultureInfo.InvariantCulture));
            if (GreatTree.Over > 0)
                ceiling = Loc.T("t21_ui_over", GreatTree.Over.ToString(CultureInfo.InvariantCulture));
            Text(_frame, ceiling, new Vector2(0f, 285f), 16, 1200f, 24f);

            // Themes, left, in the order the definition gives them.
            if (def != null)
            {
                // Theme buttons start at y=215 and step down 50 each; with 6 themes the last sits
                // at -35. The current theme's button is marked with "  <" and kept as the pad's
                // left fallback.
                var y = 215f;
                foreach (var theme in def.Themes)
                {
                    var id = theme.Id;
                    var label = GreatTree.Text(theme.Name, theme.Id) + (id == _page ? "  <" : "");
                    // Each closure gets its own copy of id, so every button opens its own theme.
                    var button = Button(_frame, label, new Vector2(-590f, y), 190f, () => ShowPage(id));
                    if (id == _page) _leftTo = button;
                    y -= 50f;
                }
                var current = def.Theme(_page);
                if (current != null)
                {
                    Text(_frame, GreatTree.Text(current.Name, current.Id) + "  (" +
                                 GreatTree.Text(current.Gloss, "") + ")",
                        new Vector2(-120f, 252f), 22, 700f, 30f, gui.AveriaSerifBold, gui.ValheimOrange);
                    Text(_frame, GreatTree.Text(current.Blurb, ""), new Vector2(-120f, 226f), 15, 700f, 24f);
                }
            }

            Bottom(gui);
        }

        // Code and plan, reset, sources, trunk switching, and the ways of using it. Sits along the
        // bottom of the panel out of the grid's reach. Recomputed with the frame: the reset button
        // asks to be pressed twice, and the switching button changes its wording.
        private static void Bottom(GUIManager gui)
        {
            // Wording follows a priority: armed confirmation, then free reset, then the remaining
            // wait, then the price. The wait is rounded up to whole minutes, at least 1: 61 s
            // gives (61 + 59) / 60 = 2, and 30 s gives 1.
            const float y = -335f;
            var wait = GreatTree.ResetSecondsLeft();
            var reset = _resetArmed > 0f ? Loc.T("t21_ui_reset_sure")
                : GreatTree.FreeResetLeft ? Loc.T("t21_ui_reset_free")
                : wait > 0
                    ? Loc.T("t21_ui_reset_wait", Math.Max(1L, (wait + 59L) / 60L).ToString(CultureInfo.InvariantCulture))
                    : Loc.T("t21_ui_reset", GreatTree.ResetPrice.ToString(CultureInfo.InvariantCulture));
            // The first click arms the button for 4 seconds; a second click inside that window
            // sends the reset and disarms. Frame then replaces this button with one carrying the
            // new label.
            _downTo = Button(_frame, reset, new Vector2(-585f, y), 220f, () =>
            {
                if (_resetArmed > 0f) { _resetArmed = 0f; GreatTree.SendReset(); }
                else _resetArmed = Time.unscaledTime + 4f;
                Frame();
            });
            Button(_frame, Loc.T("t21_ui_copy"), new Vector2(-350f, y), 220f, () =>
            {
                // Puts the current build code on the system clipboard.
                GUIUtility.systemCopyBuffer = GreatTree.CurrentCode();
                GreatTree.Tell(Loc.T("t21_msg_code_copied"));
            });
            Button(_frame, Loc.T("t21_ui_paste"), new Vector2(-115f, y), 220f, Paste);
            // Follow and clear plan only appear while a plan exists.
            if (GreatTree.Plan.Count > 0)
                Button(_frame, Loc.T("t21_ui_follow"), new Vector2(120f, y), 220f, () => GreatTree.SendFollow());
            if (GreatTree.Plan.Count > 0)
                Button(_frame, Loc.T("t21_ui_clear_plan"), new Vector2(355f, y), 220f, () => GreatTree.SetPlan(null));
            // Toggles the sources view and redraws the detail at once, without waiting for Tick.
            Button(_frame, Loc.T("t21_ui_sources"), new Vector2(590f, y), 220f, () => { _sources = !_sources; Detail(); });
            // Only offered when AdminPanel allows it. A toggle redraws the frame for the new label
            // and the detail for the switch button.
            if (AdminPanel.TreeSwitchAllowed)
                Button(_frame, _switching ? Loc.T("t21_ui_switch_done") : Loc.T("t21_ui_switch"),
                    new Vector2(-590f, -270f), 200f, () => { _switching = !_switching; Frame(); Detail(); });
            // The help line is chosen by whether a pad is active when the frame is drawn.
            Text(_frame, ControllerUi.Active() ? Loc.T("t21_ui_pad") : Loc.T("t21_ui_keys"),
                new Vector2(0f, -380f), 14, 1300f, 22f);
        }

        // Loads the pasted build code as a plan.
        private static void Paste()
        {
            // A null clipboard counts as empty text. With no definition or a failed decode, only
            // the bad-code message is shown and the plan is left alone.
            var def = GreatTree.Def;
            var text = GUIUtility.systemCopyBuffer ?? "";
            List<string> id;
            int unknown;
            if (def == null || !TreeModel.Decode(def, text, out id, out unknown))
            {
                GreatTree.Tell(Loc.T("t21_msg_code_bad"));
                return;
            }
            GreatTree.SetPlan(id);
            var reply = Loc.T("t21_msg_code_loaded", id.Count.ToString(CultureInfo.InvariantCulture));
            // Decoded ids the definition does not know are counted and reported on a second line.
            if (unknown > 0)
                reply += "\n" + Loc.T("t21_msg_code_unknown", unknown.ToString(CultureInfo.InvariantCulture));
            GreatTree.Tell(reply);
        }

        // ---- the grid: colours, sizes, lines -----------------------------------------------------

        // The dots themselves, and the lines between them. Each node is a plain UI image with a
        // button. Size: keystones big, notables middling, everything else small.
        private static void Grid()
        {
            // The grid is cleared first and stays empty when there is no definition or the theme
            // has no nodes.
            Clear(_grid);
            var def = GreatTree.Def;
            if (def == null)
                return;
            var nodes = def.InTheme(_page);
            if (nodes.Count == 0)
                return;

            int columnLow = int.MaxValue, columnHigh = int.MinValue, rowLow = int.MaxValue, rowHigh = int.MinValue;
            foreach (var node in nodes)
            {
                columnLow = Math.Min(columnLow, node.X); columnHigh = Math.Max(columnHigh, node.X);
                rowLow = Math.Min(rowLow, node.Y); rowHigh = Math.Max(rowHigh, node.Y);
            }
            // Columns around zero, so the column running up through the middle lands in the middle of the grid.
            columnLow = Math.Min(columnLow, -Math.Max(Math.Abs(columnLow), Math.Abs(columnHigh)));
            columnHigh = Math.Max(columnHigh, Math.Max(Math.Abs(columnLow), Math.Abs(columnHigh)));
            // Each cell is as big as the grid's box allows, capped, and the grid is centred on the
            // middle of its box so every other column mirrors about the middle one.
            var cellX = Mathf.Min((GridRight - GridLeft) / (columnHigh - columnLow + 1), 70f);
            var cellY = Mathf.Min((GridTop - GridBottom) / (rowHigh - rowLow + 2), 56f);
            var centreX = (GridLeft + GridRight) / 2f;
            // The lowest row sits one cell above the box's bottom edge, and the trunk goes 0.85
            // cell below that row.
            var centreY = GridBottom + cellY;
            foreach (var node in nodes)
                Spots[node.Id] = new Vector2(centreX + node.X * cellX, centreY + (node.Y - rowLow) * cellY);

            // The trunk: a spot just below the lowest row, in the middle.
            var trunkAt = new Vector2(centreX, centreY - cellY * 0.85f);

            // Lines first, so the dots draw over where they cross.
            var drawn = new HashSet<string>(StringComparer.Ordinal);
            var held = GreatTree.Held;
            foreach (var node in nodes)
            {
                foreach (var joined in def.Neighbours(node.Id))
                {
                    var pair = string.CompareOrdinal(node.Id, joined) < 0 ? node.Id + "|" + joined : joined + "|" + node.Id;
                    if (!drawn.Add(pair))
                        continue;
                    bool gold;
                    Vector2 from, to;
                    // A link to the root is drawn to the trunk and is gold when this node is held.
                    // A neighbour that is neither the root nor on this page has no spot, so that
                    // link is skipped.
                    if (joined == def.Root)
                    {
                        to = trunkAt;
                        gold = Contains(held, node.Id);
                    }
                    else if (Spots.TryGetValue(joined, out to))
                        gold = Contains(held, node.Id) && Contains(held, joined);
                    else
                        continue;
                    from = Spots[node.Id];
                    Line(from, to, gold ? LineOn : LineOff, gold ? 4f : 3f);
                }
            }

            // The trunk itself, a small brown ring with its name under it.
            Dot(trunkAt, cellY * 0.5f, new Color(0.45f, 0.32f, 0.18f, 1f), RingSprite);
            Text(_grid, GreatTree.Text(def.TrunkName, "") + " (" + GreatTree.Text(def.TrunkGloss, "") + ")",
                trunkAt + new Vector2(0f, -cellY * 0.55f), 13, 260f, 20f);

            // Dots are drawn after the lines so they sit on top where lines meet them.
            foreach (var node in nodes)
                Node(node, cellY);

            // One ring above every dot, parked where the chosen one is and switched off when nothing is
            // chosen.
            _ring = Dot(Vector2.zero, cellY, Color.white, RingSprite).GetComponent<RectTransform>();
            _ring.GetComponent<Image>().raycastTarget = false;

            // Runs once every dot button exists, since each one links to the others.
            Navigation();
        }

        /// <summary>
        /// A linear scan over the held ids.
        /// </summary>
        private static bool Contains(IReadOnlyCollection<string> held, string id)
        {
            foreach (var one in held)
                if (one == id)
                    return true;
            return false;
        }

        private static void Node(TreeNodeDef node, float cell)
        {
            // Example with cell 44: a keystone is 39.6 across, a notable 31.68, and any other kind
            // 22.
            var size = cell * (node.Kind == "keystone" ? 0.9f : node.Kind == "notable" ? 0.72f : 0.5f);
            Sizes[node.Id] = size;
            var state = GreatTree.StateOf(node);
            var color = ColorOf(state);
            var go = Dot(Spots[node.Id], size, color, Round);
            var button = go.AddComponent<Button>();
            button.targetGraphic = go.GetComponent<Image>();
            button.transition = Selectable.Transition.None;
            var id = node.Id;
            // again is read before Select changes _selected, so it tells whether this dot was
            // already chosen.
            button.onClick.AddListener(() =>
            {
                var again = _selected == id;
                Select(id);
                // With a pad, pressing on the dot already selected takes it.
                if (again && ControllerUi.Active()) TakeSelected();
            });
            Buttons[node.Id] = go;

            // Notables and keystones: a ring just outside the dot.
            if (node.Kind != "small")
                Dot(Spots[node.Id], size + 6f, node.Kind == "keystone" ? new Color(0.9f, 0.3f, 0.2f, 1f) : Gold, RingSprite)
                    .GetComponent<Image>().raycastTarget = false;
            // Planned: an outer ring in blue, unless it is already owned.
            if (GreatTree.InPlan(node.Id) && state != GreatTree.Spot.Owned)
                Dot(Spots[node.Id], size + 12f, PlanBlue, RingSprite).GetComponent<Image>().raycastTarget = false;
        }

        /// <summary>
        /// Short maps to Dim. Locked, Needs, Bosses and any other state fall through to Shut.
        /// </summary>
        private static Color ColorOf(GreatTree.Spot spot)
        {
            switch (spot)
            {
                case GreatTree.Spot.Owned: return Gold;
                case GreatTree.Spot.Open: return Ready;
                case GreatTree.Spot.Short: return Dim;
                case GreatTree.Spot.Off: return Dead;
                case GreatTree.Spot.OffOwned: return new Color(0.75f, 0.42f, 0.2f, 1f);
                default: return Shut;
            }
        }

        // A round dot: RectTransform plus Image on the grid layer.
        private static GameObject Dot(Vector2 at, float size, Color color, Sprite sprite)
        {
            // The dot is always parented to the grid layer and anchored at its centre, so its
            // position is in panel units.
            var go = new GameObject("TreeDot", typeof(RectTransform), typeof(Image));
            var rect = (RectTransform)go.transform;
            rect.SetParent(_grid.transform, false);
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(size, size);
            rect.anchoredPosition = at;
            var image = go.GetComponent<Image>();
            image.sprite = sprite;
            image.color = color;
            return go;
        }

        /// <summary>
        /// A stretched image: its length is the distance between the points and it is rotated about
        /// its centre at their midpoint. From (0,0) to (30,40) it is 50 long, centred at (15,20),
        /// turned about 53.13°.
        /// </summary>
        private static void Line(Vector2 from, Vector2 to, Color color, float thickness)
        {
            var go = new GameObject("TreeLine", typeof(RectTransform), typeof(Image));
            var rect = (RectTransform)go.transform;
            rect.SetParent(_grid.transform, false);
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            var delta = to - from;
            rect.sizeDelta = new Vector2(delta.magnitude, thickness);
            rect.anchoredPosition = (from + to) * 0.5f;
            rect.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg);
            var image = go.GetComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
        }

        // Button navigation in every direction so the pad can wander the grid: each button looks for
        // the neighbour in that direction.
        private static void Navigation()
        {
            // Explicit navigation per dot, using the same Nearest search as the arrows. Down falls
            // back to the reset button and left to the current theme button; up and right have no
            // fallback, so a null there stops movement.
            foreach (var pair in Buttons)
            {
                var here = pair.Value.GetComponent<Button>();
                if (here == null)
                    continue;
                var at = Spots[pair.Key];
                var nav = new Navigation { mode = UnityEngine.UI.Navigation.Mode.Explicit };
                nav.selectOnUp = Neighbour(at, Vector2.up);
                nav.selectOnDown = Neighbour(at, Vector2.down) ?? (_downTo != null ? _downTo.GetComponent<Selectable>() : null);
                nav.selectOnLeft = Neighbour(at, Vector2.left) ?? (_leftTo != null ? _leftTo.GetComponent<Selectable>() : null);
                nav.selectOnRight = Neighbour(at, Vector2.right);
                here.navigation = nav;
            }
        }

        /// <summary>
        /// Null when no dot lies ahead or the found id has no button.
        /// </summary>
        private static Selectable Neighbour(Vector2 from, Vector2 way)
        {
            var id = Nearest(from, way);
            GameObject button;
            if (id == null || !Buttons.TryGetValue(id, out button))
                return null;
            return button.GetComponent<Selectable>();
        }

        // The white ring around the chosen dot, drawn on top and hidden when nothing is chosen.
        private static void Ring()
        {
            // Hidden when the selection has no spot on this grid. Otherwise it is sized 14 larger
            // than the dot, with 20 assumed if the size is unknown, so a 31.68 notable gets a
            // 45.68 ring.
            if (_ring == null)
                return;
            Vector2 at;
            var on = Spots.TryGetValue(_selected, out at);
            _ring.gameObject.SetActive(on);
            if (!on)
                return;
            float size;
            var cell = (Sizes.TryGetValue(_selected, out size) ? size : 20f) + 14f;
            _ring.sizeDelta = new Vector2(cell, cell);
            _ring.anchoredPosition = at;
            // Moving it to last keeps it above dots and plan rings drawn after it was made.
            _ring.SetAsLastSibling();
        }

        // ---- the detail side ---------------------------------------------------------------------

        private static void Detail()
        {
            // The version and selection are recorded first so Tick does not redraw again. Clear
            // accepts a null layer, which is why the null check comes after it.
            _shownDetail = GreatTree.ViewVersion;
            _shownSelected = _selected;
            Clear(_detail);
            if (_detail == null)
                return;
            var gui = GUIManager.Instance;
            // The detail column's centre, to the right of the grid box's edge at 230.
            const float x = 470f;
            if (_sources)
            {
                Sources(gui, x);
                return;
            }
            var def = GreatTree.Def;
            var node = def?.Of(_selected);
            // With no node selected, only the pick hint and the trunk hint are shown.
            if (node == null)
            {
                Text(_detail, Loc.T("t21_ui_pick"), new Vector2(x, 150f), 17, 360f, 60f);
                Text(_detail, Loc.T("t21_ui_trunk_hint"), new Vector2(x, 80f), 15, 360f, 60f);
                return;
            }
            Text(_detail, GreatTree.NodeName(node), new Vector2(x, 222f), 24, 380f, 32f, gui.AveriaSerifBold, gui.ValheimOrange);
            var gloss = GreatTree.NodeGloss(node);
            if (gloss.Length > 0)
                Text(_detail, gloss, new Vector2(x, 194f), 17, 380f, 24f);
            var kind = Loc.T(node.Kind == "keystone" ? "t21_kind_keystone" : node.Kind == "notable" ? "t21_kind_notable" : "t21_kind_small");
            Text(_detail, kind, new Vector2(x, 168f), 15, 380f, 22f, gui.AveriaSerif, node.Kind == "keystone" ? new Color(1f, 0.55f, 0.45f, 1f) : gui.ValheimBeige);
            Text(_detail, Loc.T("t21_ui_part_of", GreatTree.ClusterName(node)), new Vector2(x, 145f), 14, 380f, 22f);

            // Stat lines stack down from 112, 26 units apart. A true Value colours the line red.
            var where = 112f;
            foreach (var line in GreatTree.StatLines(node))
            {
                Text(_detail, line.Key, new Vector2(x, where), 17, 380f, 24f, gui.AveriaSerif,
                    line.Value ? new Color(1f, 0.5f, 0.42f, 1f) : gui.ValheimBeige);
                where -= 26f;
            }
            if (GreatTree.InPlan(node.Id))
            {
                Text(_detail, Loc.T("t21_ui_planned"), new Vector2(x, where), 15, 380f, 22f, gui.AveriaSerif, PlanBlue);
                where -= 24f;
            }

            // The status text sits at a fixed height whatever the number of stat lines.
            Text(_detail, Status(node), new Vector2(x, -70f), 16, 380f, 52f);

            // Trunk switching: one button that switches the node off or back on.
            if (_switching)
            {
                Text(_detail, Loc.T("t21_ui_switch_hint"), new Vector2(x, -120f), 14, 380f, 44f);
                // The label comes from whether the node is in the Off set; the button itself calls
                // SwitchNode.
                var out_ = GreatTree.Off.Contains(node.Id);
                Button(_detail, out_ ? Loc.T("t21_ui_switch_on") : Loc.T("t21_ui_switch_off"),
                    new Vector2(x, -180f), 300f, () => GreatTree.SwitchNode(node.Id));
                return;
            }

            // Take and take back, next to what they do.
            if (GreatTree.StateOf(node) == GreatTree.Spot.Open)
                Button(_detail, Loc.T("t21_ui_take", node.Cost.ToString(CultureInfo.InvariantCulture)), new Vector2(x, -130f), 260f, TakeSelected);
            if (GreatTree.CanTakeBack(node))
            {
                var price = GreatTree.BackPrice(node);
                Button(_detail, price > 0 ? Loc.T("t21_ui_back", price.ToString(CultureInfo.InvariantCulture)) : Loc.T("t21_ui_back_free"),
                    new Vector2(x, -185f), 260f, BackSelected);
            }
        }

        /// <summary>
        /// For Needs, the feature's label is looked up in the definition; when it is missing, "" is
        /// passed and node.Needs is the fallback. The default covers Open and any other state.
        /// </summary>
        private static string Status(TreeNodeDef node)
        {
            switch (GreatTree.StateOf(node))
            {
                case GreatTree.Spot.Owned: return Loc.T("t21_ui_owned");
                case GreatTree.Spot.OffOwned: return Loc.T("t21_ui_off_owned");
                case GreatTree.Spot.Off: return Loc.T("t21_ui_off");
                case GreatTree.Spot.Needs:
                    string label;
                    return Loc.T("t21_ui_needs", GreatTree.Text(GreatTree.Def.Features.TryGetValue(node.Needs, out label) ? label : "", node.Needs));
                case GreatTree.Spot.Bosses: return Loc.T("t21_ui_bosses", node.Bosses.ToString(CultureInfo.InvariantCulture));
                case GreatTree.Spot.Locked: return Loc.T("t21_ui_locked");
                case GreatTree.Spot.Short:
                    return Loc.T("t21_ui_short", node.Cost.ToString(CultureInfo.InvariantCulture),
                        GreatTree.Available.ToString(CultureInfo.InvariantCulture));
                default: return Loc.T("t21_ui_open", node.Cost.ToString(CultureInfo.InvariantCulture));
            }
        }

        // Sources of the points, shown on the detail side in place of a node.
        private static void Sources(GUIManager gui, float x)
        {
            var tally = GreatTree.Tally;
            var def = GreatTree.Def;
            Text(_detail, Loc.T("t21_src_title"), new Vector2(x, 222f), 22, 380f, 30f, gui.AveriaSerifBold, gui.ValheimOrange);
            var lines = new[]
            {
                Loc.T("t21_src_levels", tally.FromLevels.ToString(CultureInfo.InvariantCulture)),
                Loc.T("t21_src_bosses", tally.FromBosses.ToString(CultureInfo.InvariantCulture)),
                Loc.T("t21_src_mpbosses", tally.FromMidgardBosses.ToString(CultureInfo.InvariantCulture)),
                Loc.T("t21_src_deeds", tally.FromDeeds.ToString(CultureInfo.InvariantCulture)),
                Loc.T("t21_src_floors", tally.FromFloors.ToString(CultureInfo.InvariantCulture)),
                Loc.T("t21_src_free", tally.FromFree.ToString(CultureInfo.InvariantCulture)),
                Loc.T("t21_src_total", tally.Raw.ToString(CultureInfo.InvariantCulture), tally.Ceiling.ToString(CultureInfo.InvariantCulture))
            };
            var y = 180f;
            foreach (var line in lines)
            {
                Text(_detail, line, new Vector2(x, y), 16, 380f, 40f);
                y -= 40f;
            }
            if (def != null)
                Text(_detail, Loc.T("t21_src_curve", def.CurveBase.ToString("0.##", CultureInfo.InvariantCulture), def.CurveSteep.ToString("0.##", CultureInfo.InvariantCulture)),
                    new Vector2(x, y - 30f), 14, 380f, 90f);
        }

        // ---- text and buttons, the panel's way ---------------------------------------------------

        private static void Text(GameObject parent, string value, Vector2 position, int size, float width, float height)
        {
            var gui = GUIManager.Instance;
            Text(parent, value, position, size, width, height, gui.AveriaSerif, gui.ValheimBeige);
        }

        private static void Text(GameObject parent, string value, Vector2 position, int size, float width, float height, Font font, Color color)
        {
            // Centred and wrapped, with raycasts off so labels never swallow clicks meant for dots
            // or buttons.
            var holder = GUIManager.Instance.CreateText(value, parent.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                position, font, size, color, true, Color.black, width, height, false);
            var text = holder.GetComponent<Text>();
            if (text != null)
            {
                text.alignment = TextAnchor.MiddleCenter;
                text.horizontalOverflow = HorizontalWrapMode.Wrap;
                text.raycastTarget = false;
            }
        }

        /// <summary>
        /// Buttons are a fixed 40 high. The holder is returned so callers can keep it as a
        /// navigation fallback.
        /// </summary>
        private static GameObject Button(GameObject parent, string value, Vector2 position, float width, Action action)
        {
            var holder = GUIManager.Instance.CreateButton(value, parent.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                position, width, 40f);
            var button = holder.GetComponent<Button>();
            if (button != null)
                button.onClick.AddListener(() => action());
            return holder;
        }
    }
}
