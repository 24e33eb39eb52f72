/*
 * Builds and runs a Unity UI panel that shows one theme of the skill tree at a time, using data
 * from GreatTree. The panel has three layers. The frame layer holds the titles, the point totals,
 * the theme buttons and the bottom row. The grid layer holds the node dots and the lines between
 * them. The detail layer describes the selected node or lists where points come from. Open creates
 * the wood panel and calls Rebuild. Tick runs each frame: it closes the panel, rebuilds it when
 * GreatTree.ViewVersion moves, or redraws only the detail and ring when the selection changes. The
 * static Spots, Buttons and Sizes dictionaries are filled by Grid and read by keyboard stepping,
 * pad navigation and the selection ring.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CysaRa.Content
{
    /// <summary>
    /// The Skill Tree, drawn as a tree.
    ///
    /// One theme is on the board at a time; the other themes are buttons down the side.
    /// Under a controller, moving the selection moves the detail with it, and the shoulders turn the page.
    /// </summary>
    internal static class GreatTreePanel
    {
        /// <summary>
        /// The panel size in its own units. Layer gives all three layers this size, centred on the
        /// panel, so every position below is an offset from the panel centre.
        /// </summary>
        private const float Width = 1400f;
        private const float Height = 820f;
        /// <summary>
        /// These are node face colours by state, chosen in ColorOf. Gold also borders notable
        /// nodes, and PlanBlue rings planned nodes and tints the planned line in the detail.
        /// </summary>
        private static readonly Color Gold = new Color(0.96f, 0.76f, 0.32f, 1f);
        private static readonly Color Ready = new Color(0.50f, 0.86f, 0.44f, 1f);
        private static readonly Color Dim = new Color(0.78f, 0.60f, 0.36f, 1f);
        private static readonly Color Shut = new Color(0.36f, 0.34f, 0.32f, 1f);
        private static readonly Color Dead = new Color(0.55f, 0.18f, 0.16f, 1f);
        private static readonly Color PlanBlue = new Color(0.45f, 0.70f, 1f, 1f);
        /// <summary>
        /// These are edge colours. An edge is lit when both of its nodes are held, or, for an edge
        /// to the root, when the node itself is held.
        /// </summary>
        private static readonly Color LineOn = new Color(0.96f, 0.76f, 0.32f, 0.95f);
        private static readonly Color LineOff = new Color(0.55f, 0.48f, 0.40f, 0.45f);

        /// <summary>Grid space in use.</summary>
        private const float GridLeft = -470f, GridRight = 230f, GridTop = 200f, GridBottom = -290f;

        /// <summary>
        /// The three layers are children of _panel. Rebuild recreates them. Frame, Grid and Detail
        /// each clear and refill only their own layer, so redrawing one leaves the others standing.
        /// </summary>
        private static GameObject _panel, _grid, _detail, _frame;
        private static string _page = "";
        private static string _selected = "";
        /// <summary>
        /// This is the ViewVersion the whole board was built from. Tick compares it every frame and
        /// rebuilds when the two differ.
        /// </summary>
        private static int _shown = -1;
        /// <summary>
        /// These two record the version and selection the detail layer was last drawn for. Tick
        /// redraws the detail and ring when either one no longer matches.
        /// </summary>
        private static int _shownDetail = -1;
        private static string _shownSelected = "";

        // --- The tree. ------------------------------------------------------------------------

        /// <summary>Where each node sits, for laying out and for following the pad.</summary>
        private static readonly Dictionary<string, Vector2> Spots = new Dictionary<string, Vector2>(StringComparer.Ordinal);
        /// <summary>
        /// Maps a node id to its dot. FollowSelection looks up the engine's highlighted object
        /// here, Pick highlights from it, and Navigation wires each entry's pad links.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Buttons = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        /// <summary>Node size by id, for the ring that marks the selection.</summary>
        private static readonly Dictionary<string, float> Sizes = new Dictionary<string, float>(StringComparer.Ordinal);
        private static RectTransform _ring;
        /// <summary>
        /// These are the reset button and the current page's theme button. Navigation uses them as
        /// the fallback targets when no node lies below or to the left.
        /// </summary>
        private static GameObject _downTo, _leftTo;
        /// <summary>
        /// When true, the detail layer shows the points breakdown instead of the node. Every change
        /// of selection or page sets it back to false.
        /// </summary>
        private static bool _sources;
        /// <summary>The switching pass: the node buttons turn switches instead of spending points.</summary>
        private static bool _switching;
        /// <summary>
        /// The unscaled time at which an armed reset lapses, or 0 when not armed. The first press
        /// sets it four seconds ahead, and a second press before then sends the reset.
        /// </summary>
        private static float _resetArmed;
        private static Sprite _round;
        private static Sprite _ringSprite;

        /// <summary>
        /// The panel counts as open while _panel exists or the map view is up; Close nulls _panel
        /// after destroying it, so a destroyed panel never reads as open.
        /// </summary>
        internal static bool IsOpen => _panel != null || GreatTreeMap.IsOpen;
        internal static string Page => _page;
        internal static string Selected => _selected;

        /// <summary>
        /// Built on first use and then cached, so repeated redraws share one sprite for node faces.
        /// RingSprite differs only in the last argument to MakeRounded and is used for borders, the
        /// trunk and the selection ring.
        /// </summary>
        private static Sprite Round
        {
            get
            {
                if (_round == null)
                {
                    return _round = ArmourPaintPanel.MakeRounded(64, 31f, 0f);
                }
                return _round;
            }
        }

        private static Sprite RingSprite
        {
            get
            {
                if (_ringSprite == null)
                {
                    return _ringSprite = ArmourPaintPanel.MakeRounded(64, 31f, 5f);
                }
                return _ringSprite;
            }
        }

        // --- Open / close. --------------------------------------------------------------------

        internal static void Open()
        {
            // Returns silently when headless, when there is no local player, when the panel is
            // already open, or when there is no front canvas. A second Open call therefore never
            // stacks a second panel.
            if (GUIManager.IsHeadless() || Player.m_localPlayer == null || _panel != null || GUIManager.CustomGUIFront == null)
            {
                return;
            }
            if (!GreatTree.On)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, Loc.T("tree_off"));
                return;
            }
            // In map mode the map view opens instead and _panel stays null. IsOpen still reports
            // true through GreatTreeMap.
            if (GreatTree.MapOn)
            {
                GreatTreeMap.Open();
                return;
            }
            TreeDef def = GreatTree.Def;
            if (def == null || def.Themes.Count == 0)
            {
                return;
            }
            // The page survives between openings. It falls back to the first theme only when the
            // stored page is empty or no longer exists in the definition.
            if (def.Theme(_page) == null)
            {
                _page = def.Themes[0].Id;
            }
            GreatTree.AskSoon();

            GUIManager gui = GUIManager.Instance;
            Vector2 centre = new Vector2(0.5f, 0.5f);
            _panel = gui.CreateWoodpanel(GUIManager.CustomGUIFront.transform, centre, centre, Vector2.zero, Width, Height, false);
            PanelScale.Attach((RectTransform)_panel.transform, new Vector2(Width, Height), 0.3f);
            PanelScale.KeepOnScreen((RectTransform)_panel.transform);
            // Input is blocked once per panel. Close releases it only when _panel existed, so each
            // block is paired with one release.
            GUIManager.BlockInput(true);
            // Each opening starts in the normal spending mode with the node detail shown, whatever
            // state the panel was left in.
            _sources = false;
            _switching = false;
            Rebuild();
        }

        internal static void Close()
        {
            // The map is closed first, so one Close call covers either view. Clearing Buttons and
            // Spots keeps FollowSelection and Step from finding stale nodes after the panel is
            // gone.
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
        /// A theme is turned to. Safe to call whether or not the panel is open.
        /// </summary>
        internal static void ShowPage(string page)
        {
            TreeDef def = GreatTree.Def;
            if (def == null || def.Theme(page) == null)
            {
                return;
            }
            _page = page;
            // The selection is dropped because the old node is not on the new board. Under a
            // controller, Rebuild then starts on the lowest node of the new page.
            _selected = "";
            _sources = false;
            if (_panel != null)
            {
                Rebuild();
            }
        }

        /// <summary>
        /// Select a node and say what it is and what it costs. Only ever a selection: anything that
        /// spends points is behind the Take button.
        /// </summary>
        internal static void Select(string id)
        {
            // A null id becomes the empty string, because the dictionary lookups on _selected
            // would throw on a null key.
            _selected = id ?? "";
            _sources = false;
            if (_panel != null)
            {
                Detail();
                Ring();
            }
        }

        // --- Each frame. ----------------------------------------------------------------------

        internal static void Tick()
        {
            GreatTreeMap.Tick();
            if (_panel == null)
            {
                return;
            }
            // Closes when the player is gone, the tree is switched off, map mode is switched on,
            // or cancel is pressed.
            if (Player.m_localPlayer == null || !GreatTree.On || GreatTree.MapOn || ControllerUi.CancelPressed())
            {
                Close();
                return;
            }
            // A new view version rebuilds everything and skips input for this frame. Rebuild
            // already redraws the detail and ring, so the checks below would add nothing.
            if (_shown != GreatTree.ViewVersion)
            {
                Rebuild();
                return;
            }

            // The pad moved on its own: follow it, so the detail always reads what is highlighted.
            FollowSelection();
            Keys();
            if (_panel == null)
            {
                return; // Keys() just closed it.
            }
            ControllerUi.Drive(_panel);

            // When the four seconds lapse, Frame redraws so the reset button drops its confirm
            // label and shows its normal one again.
            if (_resetArmed > 0f && UnityEngine.Time.unscaledTime > _resetArmed)
            {
                // The second press never came, so this is a first press again.
                _resetArmed = 0f;
                Frame();
            }
            // FollowSelection and Select can change _selected without drawing. This check catches
            // that in the same frame, and it also catches a version bump that did not rebuild.
            if (_shownDetail != GreatTree.ViewVersion || _shownSelected != _selected)
            {
                Detail();
                Ring();
            }
        }

        /// <summary>The stick and Tab move the selection through the engine; the detail and the ring
        /// only change when the panel is told to, so this tells them.</summary>
        private static void FollowSelection()
        {
            GameObject now = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            if (now == null)
            {
                return;
            }
            // Only the node buttons are searched. Highlighting a frame button leaves _selected
            // alone, so the detail keeps showing the last node.
            foreach (KeyValuePair<string, GameObject> kv in Buttons)
            {
                if (kv.Value == now && kv.Key != _selected)
                {
                    _selected = kv.Key;
                    _sources = false;
                    return;
                }
            }
        }

        private static void Keys()
        {
            // Typing in chat must not turn pages or spend points, so all panel keys are ignored
            // while chat has focus.
            if (Chat.instance != null && Chat.instance.HasFocus())
            {
                return;
            }

            // Q and E turn the page, as do the pad's shoulders.
            if (CysaRa.Keys.Down(KeyCode.Q) || ControllerUi.LeftShoulderPressed())
            {
                // The else-if chain allows one action per frame. Page turning wins over taking,
                // taking wins over taking back, and the arrows only act when none of the others
                // fired.
                Turn(-1);
            }
            else if (CysaRa.Keys.Down(KeyCode.E) || ControllerUi.RightShoulderPressed())
            {
                Turn(1);
            }
            else if (CysaRa.Keys.Down(KeyCode.Return) || CysaRa.Keys.Down(KeyCode.KeypadEnter))
            {
                TakeSelected();
            }
            else if (CysaRa.Keys.Down(KeyCode.Backspace) || CysaRa.Keys.Down(KeyCode.Delete) || CysaRa.Keys.Down(KeyCode.JoystickButton2) || Pad("JoyButtonX"))
            {
                BackSelected();
            }
            else
            {
                // The arrows move across the board.
                int dx = (CysaRa.Keys.Down(KeyCode.RightArrow) ? 1 : 0) - (CysaRa.Keys.Down(KeyCode.LeftArrow) ? 1 : 0);
                int dy = (CysaRa.Keys.Down(KeyCode.UpArrow) ? 1 : 0) - (CysaRa.Keys.Down(KeyCode.DownArrow) ? 1 : 0);
                if (dx != 0 || dy != 0)
                {
                    Step(dx, dy);
                }
            }
        }

        private static bool Pad(string name)
        {
            try
            {
                return CysaRa.Keys.ButtonDown(name);
            }
            catch (Exception)
            {
                return false; // an unknown button name; the keyboard path still works
            }
        }

        private static void Turn(int way)
        {
            TreeDef def = GreatTree.Def;
            if (def == null || def.Themes.Count == 0)
            {
                return;
            }
            // FindIndex gives -1 for an unknown page. Adding Count keeps the sum from going
            // negative before the modulo. With 4 themes and page 0, way -1 gives (0-1+4)%4 = 3,
            // the last theme. With an unknown page and way 1, it gives (-1+1+4)%4 = 0.
            int i = def.Themes.FindIndex(t => t.Id == _page);
            i = (i + way + def.Themes.Count) % def.Themes.Count;
            ShowPage(def.Themes[i].Id);
        }

        private static void Step(int dx, int dy)
        {
            if (Spots.Count == 0)
            {
                return;
            }
            // With no selection, or a selection not on this board, any arrow jumps to the lowest
            // node instead of moving.
            if (!Spots.TryGetValue(_selected, out Vector2 at))
            {
                Pick(Lowest());
                return;
            }
            // Nearest returns null when nothing lies that way, and then the selection stays put.
            string next = Nearest(at, new Vector2(dx, dy));
            if (next != null)
            {
                Pick(next);
            }
        }

        /// <summary>The lowest node, and of those the one nearest the middle.</summary>
        private static string Lowest()
        {
            string best = null;
            float score = float.MaxValue;
            foreach (KeyValuePair<string, Vector2> kv in Spots)
            {
                // Height dominates because y is multiplied by 1000, and |x| only breaks ties.
                // Spots at (0,-200) and (40,-200) score -200000 and -199960, so the centred one
                // wins. A spot at (300,-256) scores -255700 and beats both for being lower. The
                // result is null only when Spots is empty.
                float s = kv.Value.y * 1000f + Mathf.Abs(kv.Value.x);
                if (s < score)
                {
                    score = s;
                    best = kv.Key;
                }
            }
            return best;
        }

        /// <summary>The node nearest along the way the arrow points with the least of it off to either
        /// side: the rule that says which node is "up from here" on a grid nobody drew edges across.</summary>
        private static string Nearest(Vector2 from, Vector2 way)
        {
            string best = null;
            float score = float.MaxValue;
            foreach (KeyValuePair<string, Vector2> kv in Spots)
            {
                Vector2 d = kv.Value - from;
                if (d.sqrMagnitude < 1f)
                {
                    continue; // this is the one standing on
                }
                // The projection onto the unit direction gives how far ahead the candidate lies.
                // The 0.1 threshold below drops nodes exactly abreast or behind.
                float ahead = Vector2.Dot(d, way.normalized);
                if (ahead <= 0.1f)
                {
                    continue; // behind, or abreast
                }
                // Distance off to the side counts for more than distance ahead.
                float off = Mathf.Abs(d.x * way.normalized.y - d.y * way.normalized.x);
                // off is the perpendicular distance from the line of travel. Moving right,
                // d=(70,20) scores 70+20*2.2 = 114 and beats d=(140,0) at 140. d=(70,40) scores
                // 158 and loses to d=(140,0).
                float s = ahead + off * 2.2f;
                if (s < score)
                {
                    score = s;
                    best = kv.Key;
                }
            }
            return best;
        }

        /// <summary>
        /// The engine's selection is moved as well. Otherwise FollowSelection would see the old
        /// button still highlighted next frame and snap _selected back to it.
        /// </summary>
        private static void Pick(string id)
        {
            if (id == null)
            {
                return;
            }
            _selected = id;
            _sources = false;
            if (Buttons.TryGetValue(id, out GameObject b) && EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(b);
            }
            Detail();
            Ring();
        }

        /// <summary>
        /// In the switching pass it toggles the node whatever its state. Otherwise a take is sent
        /// only for an Open node, and any other state does nothing.
        /// </summary>
        private static void TakeSelected()
        {
            TreeNodeDef node = GreatTree.Def?.Of(_selected);
            if (node == null)
            {
                return;
            }
            if (_switching)
            {
                GreatTree.SwitchNode(node.Id);
            }
            else if (GreatTree.StateOf(node) == GreatTree.Spot.Open)
            {
                GreatTree.SendTake(node.Id);
            }
        }

        private static void BackSelected()
        {
            TreeNodeDef node = GreatTree.Def?.Of(_selected);
            // Takes a node back only when GreatTree.CanTakeBack allows it. The same check decides
            // whether Detail shows the take-back button.
            if (node != null && GreatTree.CanTakeBack(node))
            {
                GreatTree.SendBack(node.Id);
            }
        }

        // --- The board. -----------------------------------------------------------------------

        private static void Rebuild()
        {
            if (_panel == null)
            {
                return;
            }
            // Every child of the panel is destroyed. Unity's Destroy is deferred to the end of the
            // frame, which is why the dictionaries are cleared at once so no lookup reaches an old
            // button.
            for (int i = _panel.transform.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(_panel.transform.GetChild(i).gameObject);
            }
            Buttons.Clear();
            Spots.Clear();
            Sizes.Clear();
            _downTo = null;
            _leftTo = null;
            // The version is recorded before drawing, so the next Tick does not see the board as
            // stale.
            _shown = GreatTree.ViewVersion;

            // Sibling order is draw order, so detail draws above grid and grid above frame. Frame
            // runs first so _downTo and _leftTo exist before Grid calls Navigation to wire the
            // nodes.
            _frame = Layer("Frame");
            _grid = Layer("Grid");
            _detail = Layer("Detail");
            Frame();
            Grid();
            Detail();
            Ring();

            if (EventSystem.current != null)
            {
                // The previous selection is kept when its node is on this board. When there is
                // none, the controller branch below supplies one.
                GameObject first = Buttons.TryGetValue(_selected, out GameObject b) ? b : null;
                if (first == null && Buttons.Count > 0 && ControllerUi.Active())
                {
                    // The pad needs a place to start; without this the arrows do nothing until the stick moves.
                    string id = Lowest();
                    if (id != null)
                    {
                        _selected = id;
                        first = Buttons[id];
                    }
                }
                if (first != null)
                {
                    EventSystem.current.SetSelectedGameObject(first);
                }
            }
        }

        /// <summary>
        /// Builds an empty rect of full panel size with centred anchors, so anchoredPosition on its
        /// children means an offset from the panel centre.
        /// </summary>
        private static GameObject Layer(string name)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            RectTransform r = (RectTransform)go.transform;
            r.SetParent(_panel.transform, false);
            r.anchorMin = new Vector2(0.5f, 0.5f);
            r.anchorMax = new Vector2(0.5f, 0.5f);
            r.sizeDelta = new Vector2(Width, Height);
            r.anchoredPosition = Vector2.zero;
            return go;
        }

        /// <summary>
        /// Tolerates a null layer, so redraws before the first build or after Close do nothing.
        /// </summary>
        private static void Clear(GameObject layer)
        {
            if (layer == null)
            {
                return;
            }
            for (int i = layer.transform.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(layer.transform.GetChild(i).gameObject);
            }
        }

        /// <summary>
        /// Also called on its own when the reset is armed or lapses and when the switching pass is
        /// toggled. Each call recreates _downTo and _leftTo, so the node navigation is rewired at
        /// the end.
        /// </summary>
        private static void Frame()
        {
            Clear(_frame);
            GUIManager gui = GUIManager.Instance;
            TreeDef def = GreatTree.Def;

            Text(_frame, Loc.T("t21_ui_title"), new Vector2(0f, 372f), 34, 700f, 44f, gui.NorseBold, gui.ValheimOrange);
            Button(_frame, Loc.T("t21_ui_close"), new Vector2(610f, 372f), 130f, Close);

            TreeTally tally = GreatTree.Tally;
            Text(_frame, Loc.T("t21_ui_points",
                    GreatTree.Available.ToString(CultureInfo.InvariantCulture))
                + "      " + Loc.T("t21_ui_spent",
                    GreatTree.Spent.ToString(CultureInfo.InvariantCulture),
                    tally.Earned.ToString(CultureInfo.InvariantCulture)),
                new Vector2(0f, 334f), 20, 1200f, 28f, gui.AveriaSerifBold, gui.ValheimBeige);

            int top = GreatTree.LevelTop();
            // At or above the top level, the capped text is shown. Math.Min keeps the number shown
            // at the top level: with top 50 and level 53, it reads 50.
            string level = GreatTree.Level >= top
                ? Loc.T("t21_ui_level_top", Math.Min(GreatTree.Level, top).ToString(CultureInfo.InvariantCulture))
                : Loc.T("t21_ui_level",
                    GreatTree.Level.ToString(CultureInfo.InvariantCulture),
                    GreatTree.NextLevelNeed().ToString(CultureInfo.InvariantCulture),
                    UpgradeTree.SkillTotal(Player.m_localPlayer).ToString(CultureInfo.InvariantCulture));
            Text(_frame, level, new Vector2(0f, 308f), 16, 1200f, 24f);

            // The next ceiling is shown while it is above the current one. Any positive Over
            // replaces the whole line.
            string cap = tally.NextCeiling > tally.Ceiling
                ? Loc.T("t21_ui_ceiling",
                    tally.Ceiling.ToString(CultureInfo.InvariantCulture),
                    tally.NextCeiling.ToString(CultureInfo.InvariantCulture))
                : Loc.T("t21_ui_ceiling_top", tally.Ceiling.ToString(CultureInfo.InvariantCulture));
            if (GreatTree.Over > 0)
            {
                cap = Loc.T("t21_ui_over", GreatTree.Over.ToString(CultureInfo.InvariantCulture));
            }
            Text(_frame, cap, new Vector2(0f, 285f), 16, 1200f, 24f);

            if (def != null)
            {
                // Theme buttons run down the left side, 50 units apart from y 215. The current
                // page is marked and recorded as the left fallback for navigation.
                float y = 215f;
                foreach (TreeThemeDef t in def.Themes)
                {
                    string id = t.Id;
                    string label = GreatTree.Text(t.Name, t.Id) + (id == _page ? "  <" : "");
                    // id is a per-theme local, so each button's lambda turns to its own theme.
                    GameObject b = Button(_frame, label, new Vector2(-590f, y), 190f, () => ShowPage(id));
                    if (id == _page)
                    {
                        _leftTo = b;
                    }
                    y -= 50f;
                }

                TreeThemeDef page = def.Theme(_page);
                if (page != null)
                {
                    Text(_frame, GreatTree.Text(page.Name, page.Id) + "  (" + GreatTree.Text(page.Gloss, "") + ")",
                        new Vector2(-120f, 252f), 22, 700f, 30f, gui.AveriaSerifBold, gui.ValheimOrange);
                    Text(_frame, GreatTree.Text(page.Blurb, ""), new Vector2(-120f, 226f), 15, 700f, 24f);
                }
            }

            Bottom(gui);
            // The node buttons point at the frame buttons just made, so their links are wired again.
            Navigation();
        }

        /// <summary>Reset, copy / paste / plan, the sources and the switching pass: the things that are not spending a point on this tree.</summary>
        private static void Bottom(GUIManager gui)
        {
            float row = -335f;
            // The wait is in seconds and is shown in whole minutes, rounded up and at least 1. For
            // example, 61 becomes (61+59)/60 = 2 and 30 becomes 1. The label order is: confirm
            // when armed, then free reset, then waiting, then priced.
            long wait = GreatTree.ResetSecondsLeft();
            string label = _resetArmed > 0f
                ? Loc.T("t21_ui_reset_sure")
                : GreatTree.FreeResetLeft
                    ? Loc.T("t21_ui_reset_free")
                    : wait > 0
                        ? Loc.T("t21_ui_reset_wait", Math.Max(1L, (wait + 59) / 60).ToString(CultureInfo.InvariantCulture))
                        : Loc.T("t21_ui_reset", GreatTree.ResetPrice.ToString(CultureInfo.InvariantCulture));
            // Two presses are needed: the first arms the button for four seconds, and the second
            // sends the reset and disarms it. Either press redraws the frame so the label follows.
            _downTo = Button(_frame, label, new Vector2(-585f, row), 220f,
                () =>
                {
                    if (_resetArmed > 0f)
                    {
                        _resetArmed = 0f;
                        GreatTree.SendReset();
                    }
                    else
                    {
                        _resetArmed = UnityEngine.Time.unscaledTime + 4f;
                    }
                    Frame();
                });
            // Copy places GreatTree.CurrentCode on the system clipboard, where Paste reads it back
            // as a plan.
            Button(_frame, Loc.T("t21_ui_copy"), new Vector2(-350f, row), 220f,
                () => { GUIUtility.systemCopyBuffer = GreatTree.CurrentCode(); GreatTree.Tell(Loc.T("t21_msg_code_copied")); });
            Button(_frame, Loc.T("t21_ui_paste"), new Vector2(-115f, row), 220f, Paste);
            // The follow and clear buttons exist only while a plan is held.
            if (GreatTree.Plan.Count > 0)
            {
                Button(_frame, Loc.T("t21_ui_follow"), new Vector2(120f, row), 220f, GreatTree.SendFollow);
                Button(_frame, Loc.T("t21_ui_clear_plan"), new Vector2(355f, row), 220f, () => GreatTree.SetPlan(null));
            }
            Button(_frame, Loc.T("t21_ui_sources"), new Vector2(590f, row), 220f,
                () => { _sources = !_sources; Detail(); });
            // Shown only when AdminPanel allows switching. A toggle redraws the frame for the
            // label and the detail, which swaps the take and take-back buttons for the switch
            // button.
            if (AdminPanel.TreeSwitchAllowed)
            {
                Button(_frame, _switching ? Loc.T("t21_ui_switch_done") : Loc.T("t21_ui_switch"),
                    new Vector2(-590f, -270f), 200f,
                    () => { _switching = !_switching; Frame(); Detail(); });
            }

            string keys = ControllerUi.Active() ? Loc.T("t21_ui_pad") : Loc.T("t21_ui_keys");
            Text(_frame, keys, new Vector2(0f, -380f), 14, 1300f, 22f);
        }

        /// <summary>Reads the clipboard as a plan. Bad text says so and changes nothing.</summary>
        private static void Paste()
        {
            TreeDef def = GreatTree.Def;
            // A null clipboard reads as empty. A failed decode, or no definition, shows the
            // bad-code message and leaves the current plan untouched.
            string code = GUIUtility.systemCopyBuffer ?? "";
            if (def == null || !TreeModel.Decode(def, code, out List<string> plan, out int unknown))
            {
                GreatTree.Tell(Loc.T("t21_msg_code_bad"));
                return;
            }
            GreatTree.SetPlan(plan);
            string line = Loc.T("t21_msg_code_loaded", plan.Count.ToString(CultureInfo.InvariantCulture));
            // The unknown count from Decode is reported on a second line only when it is above
            // zero.
            if (unknown > 0)
            {
                line += "\n" + Loc.T("t21_msg_code_unknown", unknown.ToString(CultureInfo.InvariantCulture));
            }
            GreatTree.Tell(line);
        }

        private static void Grid()
        {
            Clear(_grid);
            TreeDef def = GreatTree.Def;
            if (def == null)
            {
                return;
            }
            List<TreeNodeDef> nodes = def.InTheme(_page);
            if (nodes.Count == 0)
            {
                return;
            }

            // These are the bounds of the theme's grid coordinates, before widening.
            int loX = int.MaxValue, hiX = int.MinValue, loY = int.MaxValue, hiY = int.MinValue;
            foreach (TreeNodeDef n in nodes)
            {
                loX = Math.Min(loX, n.X);
                hiX = Math.Max(hiX, n.X);
                loY = Math.Min(loY, n.Y);
                hiY = Math.Max(hiY, n.Y);
            }
            // The trunk is x 0, so the grid reads the same whichever side of it the theme grew to.
            loX = Math.Min(loX, -Math.Max(Math.Abs(loX), Math.Abs(hiX)));
            // The x range is made symmetric about 0. X from -1 to 3 becomes -3..3, seven columns,
            // and cell = min(700/7, 70) = 70. Rows divide the 490-unit height by the Y span plus
            // 2, capped at 56.
            hiX = Math.Max(hiX, Math.Max(Math.Abs(loX), Math.Abs(hiX)));
            float cell = Mathf.Min((GridRight - GridLeft) / (hiX - loX + 1), 70f);
            float row = Mathf.Min((GridTop - GridBottom) / (hiY - loY + 2), 56f);
            float mid = (GridLeft + GridRight) * 0.5f;
            // The first row sits one row above GridBottom, leaving room for the trunk at 0.85 of a
            // row below it.
            float rowBase = GridBottom + row;
            foreach (TreeNodeDef n in nodes)
            {
                // mid is -120, so X 0 sits on the trunk line. With cell 70, X 2 lands at x 20, and
                // the lowest Y lands at -290+row.
                Spots[n.Id] = new Vector2(mid + n.X * cell, rowBase + (n.Y - loY) * row);
            }
            Vector2 trunk = new Vector2(mid, rowBase - row * 0.85f);

            HashSet<string> drawn = new HashSet<string>(StringComparer.Ordinal);
            IReadOnlyCollection<string> owned = GreatTree.Held;
            foreach (TreeNodeDef n in nodes)
            {
                foreach (string nb in def.Neighbours(n.Id))
                {
                    // The key puts the two ids in ordinal order, so the edge from A to B and from
                    // B to A is drawn once.
                    string edge = string.CompareOrdinal(n.Id, nb) < 0 ? n.Id + "|" + nb : nb + "|" + n.Id;
                    if (!drawn.Add(edge))
                    {
                        continue;
                    }
                    bool lit;
                    Vector2 end;
                    // Edges to the root end at the trunk dot. Neighbours with no spot, meaning
                    // nodes not on this page, are skipped.
                    if (nb == def.Root)
                    {
                        end = trunk;
                        lit = Contains(owned, n.Id);
                    }
                    else
                    {
                        if (!Spots.TryGetValue(nb, out Vector2 p))
                        {
                            continue;
                        }
                        end = p;
                        lit = Contains(owned, n.Id) && Contains(owned, nb);
                    }
                    // Lines are created before any dot, so the dots draw over the line ends.
                    Line(Spots[n.Id], end, lit ? LineOn : LineOff, lit ? 4f : 3f);
                }
            }

            // The trunk.
            Dot(trunk, row * 0.5f, new Color(0.45f, 0.32f, 0.18f, 1f), RingSprite);
            // The trunk's name and gloss sit just below its dot.
            Text(_grid, GreatTree.Text(def.TrunkName, "") + " (" + GreatTree.Text(def.TrunkGloss, "") + ")",
                trunk + new Vector2(0f, -row * 0.55f), 13, 260f, 20f);

            foreach (TreeNodeDef n in nodes)
            {
                Node(n, row);
            }

            // The ring that marks the selection.
            _ring = Dot(Vector2.zero, row, Color.white, RingSprite).GetComponent<RectTransform>();
            _ring.GetComponent<Image>().raycastTarget = false;
            Navigation();
        }

        private static bool Contains(IReadOnlyCollection<string> held, string id)
        {
            foreach (string h in held)
            {
                if (h == id)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Grid passes the row height as cell. At row 56, a keystone is 50.4 across, a notable
        /// 40.32, and anything else 28.
        /// </summary>
        private static void Node(TreeNodeDef node, float cell)
        {
            float size = cell * (node.Kind == "keystone" ? 0.9f : node.Kind == "notable" ? 0.72f : 0.5f);
            Sizes[node.Id] = size;
            GreatTree.Spot spot = GreatTree.StateOf(node);
            Color face = ColorOf(spot);

            GameObject go = Dot(Spots[node.Id], size, face, Round);
            Button b = go.AddComponent<Button>();
            b.targetGraphic = go.GetComponent<Image>();
            // The face is coloured per node, so no tint goes on top of it.
            b.transition = Selectable.Transition.None;
            string id = node.Id;
            // again is read before Select sets _selected. A first press only selects, and a second
            // press on the same node under a controller takes it.
            b.onClick.AddListener(() =>
            {
                // Under a controller, pressing the node already selected takes it.
                bool again = _selected == id;
                Select(id);
                if (again && ControllerUi.Active())
                {
                    TakeSelected();
                }
            });
            Buttons[node.Id] = go;

            // Ornaments: a border for the milestones and a plan mark, both drawn rather than pictured.
            if (node.Kind != "small")
            {
                // The border is 6 larger and the plan ring 12 larger than the face. Both are drawn
                // after the face with raycasts off, so clicks still reach the face button. The
                // plan ring is not drawn on owned nodes.
                Color ring = node.Kind == "keystone" ? new Color(0.9f, 0.3f, 0.2f, 1f) : Gold;
                Dot(Spots[node.Id], size + 6f, ring, RingSprite).GetComponent<Image>().raycastTarget = false;
            }
            if (GreatTree.InPlan(node.Id) && spot != GreatTree.Spot.Owned)
            {
                Dot(Spots[node.Id], size + 12f, PlanBlue, RingSprite).GetComponent<Image>().raycastTarget = false;
            }
        }

        private static Color ColorOf(GreatTree.Spot spot)
        {
            switch (spot)
            {
                case GreatTree.Spot.Owned: return Gold;
                case GreatTree.Spot.Open: return Ready;
                case GreatTree.Spot.Short: return Dim;
                case GreatTree.Spot.Off: return Dead;
                // Switched off and still held.
                case GreatTree.Spot.OffOwned: return new Color(0.75f, 0.42f, 0.20f, 1f);
                default: return Shut;
            }
        }

        /// <summary>
        /// Every dot goes on the grid layer with centred anchors, so at is an offset from the panel
        /// centre.
        /// </summary>
        private static GameObject Dot(Vector2 at, float size, Color color, Sprite sprite)
        {
            GameObject go = new GameObject("TreeDot", typeof(RectTransform), typeof(Image));
            RectTransform r = (RectTransform)go.transform;
            r.SetParent(_grid.transform, false);
            r.anchorMin = new Vector2(0.5f, 0.5f);
            r.anchorMax = new Vector2(0.5f, 0.5f);
            r.sizeDelta = new Vector2(size, size);
            r.anchoredPosition = at;
            Image img = go.GetComponent<Image>();
            img.sprite = sprite;
            img.color = color;
            return go;
        }

        /// <summary>
        /// A bar as long as the span, centred on the midpoint and turned to its angle. From (0,0)
        /// to (30,40) gives length 50, centre (15,20) and about 53.13 degrees.
        /// </summary>
        private static void Line(Vector2 from, Vector2 to, Color color, float thickness)
        {
            GameObject go = new GameObject("TreeLine", typeof(RectTransform), typeof(Image));
            RectTransform r = (RectTransform)go.transform;
            r.SetParent(_grid.transform, false);
            r.anchorMin = new Vector2(0.5f, 0.5f);
            r.anchorMax = new Vector2(0.5f, 0.5f);
            Vector2 d = to - from;
            r.sizeDelta = new Vector2(d.magnitude, thickness);
            r.anchoredPosition = (from + to) * 0.5f;
            r.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
            Image img = go.GetComponent<Image>();
            img.color = color;
            img.raycastTarget = false;
        }

        /// <summary>Arrows go where the tree goes, and two of the returns the grid would not offer are
        /// fixed outright: left falls back to the page buttons and down to the reset button.</summary>
        private static void Navigation()
        {
            // Explicit links replace Unity's automatic navigation, so the pad follows the same
            // Nearest rule as the arrow keys. This runs from both Frame and Grid.
            foreach (KeyValuePair<string, GameObject> kv in Buttons)
            {
                Button b = kv.Value.GetComponent<Button>();
                if (b == null)
                {
                    continue;
                }
                // Grid adds each node to Spots before Node adds its button, so every button has a
                // spot.
                Vector2 at = Spots[kv.Key];
                UnityEngine.UI.Navigation nav = new UnityEngine.UI.Navigation
                {
                    mode = UnityEngine.UI.Navigation.Mode.Explicit,
                    selectOnUp = Neighbour(at, Vector2.up),
                    selectOnDown = Neighbour(at, Vector2.down) ?? (_downTo != null ? _downTo.GetComponent<Selectable>() : null),
                    selectOnLeft = Neighbour(at, Vector2.left) ?? (_leftTo != null ? _leftTo.GetComponent<Selectable>() : null),
                    selectOnRight = Neighbour(at, Vector2.right),
                };
                b.navigation = nav;
            }
        }

        /// <summary>
        /// Returns the button of the node Nearest picks that way, or null when there is none.
        /// </summary>
        private static Selectable Neighbour(Vector2 from, Vector2 way)
        {
            string id = Nearest(from, way);
            return id != null && Buttons.TryGetValue(id, out GameObject b) ? b.GetComponent<Selectable>() : null;
        }

        private static void Ring()
        {
            if (_ring == null)
            {
                return;
            }
            bool has = Spots.TryGetValue(_selected, out Vector2 at);
            _ring.gameObject.SetActive(has);
            if (!has)
            {
                return;
            }
            // The ring is 14 larger than the face, with 20 as the face size when none is stored. A
            // notable at 40.32 gets a 54.32 ring.
            float size = Sizes.TryGetValue(_selected, out float s) ? s : 20f;
            _ring.sizeDelta = new Vector2(size + 14f, size + 14f);
            _ring.anchoredPosition = at;
            // Moving the ring to last keeps it above the nodes.
            _ring.SetAsLastSibling();
        }

        private static void Detail()
        {
            // These are recorded first, so Tick stops asking for a redraw once this one has run,
            // even when it draws only hints.
            _shownDetail = GreatTree.ViewVersion;
            _shownSelected = _selected;
            Clear(_detail);
            if (_detail == null)
            {
                return;
            }
            GUIManager gui = GUIManager.Instance;
            if (_sources)
            {
                Sources(gui, 470f);
                return;
            }

            // With no node under the selection, including the empty one, two hint lines stand in
            // for the detail.
            TreeNodeDef node = GreatTree.Def?.Of(_selected);
            if (node == null)
            {
                Text(_detail, Loc.T("t21_ui_pick"), new Vector2(470f, 150f), 17, 360f, 60f);
                Text(_detail, Loc.T("t21_ui_trunk_hint"), new Vector2(470f, 80f), 15, 360f, 60f);
                return;
            }

            Text(_detail, GreatTree.NodeName(node), new Vector2(470f, 222f), 24, 380f, 32f, gui.AveriaSerifBold, gui.ValheimOrange);
            string gloss = GreatTree.NodeGloss(node);
            if (gloss.Length > 0)
            {
                Text(_detail, gloss, new Vector2(470f, 194f), 17, 380f, 24f);
            }
            string kind = Loc.T(node.Kind == "keystone" ? "t21_kind_keystone" : node.Kind == "notable" ? "t21_kind_notable" : "t21_kind_small");
            Text(_detail, kind, new Vector2(470f, 168f), 15, 380f, 22f,
                gui.AveriaSerif, node.Kind == "keystone" ? new Color(1f, 0.55f, 0.45f, 1f) : gui.ValheimBeige);
            Text(_detail, Loc.T("t21_ui_part_of", GreatTree.ClusterName(node)), new Vector2(470f, 145f), 14, 380f, 22f);

            // Every stat line the node grants; a line flagged as a drawback is shown in red.
            float y = 112f;
            // Stat lines stack 26 units apart from y 112, and the planned note takes the next slot
            // below them.
            foreach (KeyValuePair<string, bool> line in GreatTree.StatLines(node))
            {
                Text(_detail, line.Key, new Vector2(470f, y), 17, 380f, 24f, gui.AveriaSerif,
                    line.Value ? new Color(1f, 0.5f, 0.42f, 1f) : gui.ValheimBeige);
                y -= 26f;
            }
            if (GreatTree.InPlan(node.Id))
            {
                Text(_detail, Loc.T("t21_ui_planned"), new Vector2(470f, y), 15, 380f, 22f, gui.AveriaSerif, PlanBlue);
                y -= 24f;
            }
            // The status sits at a fixed height, whatever the number of stat lines above it.
            Text(_detail, Status(node), new Vector2(470f, -70f), 16, 380f, 52f);

            // The switching pass buys nothing and takes nothing back: one button turns the switch.
            if (_switching)
            {
                Text(_detail, Loc.T("t21_ui_switch_hint"), new Vector2(470f, -120f), 14, 380f, 44f);
                bool off = GreatTree.Off.Contains(node.Id);
                Button(_detail, off ? Loc.T("t21_ui_switch_on") : Loc.T("t21_ui_switch_off"),
                    new Vector2(470f, -180f), 300f, () => GreatTree.SwitchNode(node.Id));
                return;
            }

            // Take and take-back are checked separately, so a node can show either one, both, or
            // neither.
            if (GreatTree.StateOf(node) == GreatTree.Spot.Open)
            {
                Button(_detail, Loc.T("t21_ui_take", node.Cost.ToString(CultureInfo.InvariantCulture)),
                    new Vector2(470f, -130f), 260f, TakeSelected);
            }
            if (GreatTree.CanTakeBack(node))
            {
                int price = GreatTree.BackPrice(node);
                // A zero price shows the free label instead of a number.
                Button(_detail, price > 0 ? Loc.T("t21_ui_back", price.ToString(CultureInfo.InvariantCulture)) : Loc.T("t21_ui_back_free"),
                    new Vector2(470f, -185f), 260f, BackSelected);
            }
        }

        /// <summary>What is true of a node now.</summary>
        private static string Status(TreeNodeDef node)
        {
            // Maps each state to its text. The default case covers Open and any other state.
            switch (GreatTree.StateOf(node))
            {
                case GreatTree.Spot.Owned:
                    return Loc.T("t21_ui_owned");
                case GreatTree.Spot.OffOwned:
                    return Loc.T("t21_ui_off_owned");
                case GreatTree.Spot.Off:
                    return Loc.T("t21_ui_off");
                case GreatTree.Spot.Needs:
                    // When the feature is not in the definition, an empty string goes to
                    // GreatTree.Text along with the raw Needs id.
                    string feature = GreatTree.Def.Features.TryGetValue(node.Needs, out string found) ? found : "";
                    return Loc.T("t21_ui_needs", GreatTree.Text(feature, node.Needs));
                case GreatTree.Spot.Bosses:
                    return Loc.T("t21_ui_bosses", node.Bosses.ToString(CultureInfo.InvariantCulture));
                case GreatTree.Spot.Locked:
                    return Loc.T("t21_ui_locked");
                case GreatTree.Spot.Short:
                    return Loc.T("t21_ui_short", node.Cost.ToString(CultureInfo.InvariantCulture), GreatTree.Available.ToString(CultureInfo.InvariantCulture));
                default:
                    return Loc.T("t21_ui_open", node.Cost.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>Where the points come from, drawn from the same tally so the numbers agree.</summary>
        private static void Sources(GUIManager gui, float x)
        {
            TreeTally t = GreatTree.Tally;
            TreeDef def = GreatTree.Def;
            Text(_detail, Loc.T("t21_src_title"), new Vector2(x, 222f), 22, 380f, 30f, gui.AveriaSerifBold, gui.ValheimOrange);
            // Every value comes from the one tally, which the frame's points line also reads.
            string[] lines = new[]
            {
                Loc.T("t21_src_levels", t.FromLevels.ToString(CultureInfo.InvariantCulture)),
                Loc.T("t21_src_bosses", t.FromBosses.ToString(CultureInfo.InvariantCulture)),
                Loc.T("t21_src_mpbosses", t.FromMidgardBosses.ToString(CultureInfo.InvariantCulture)),
                Loc.T("t21_src_deeds", t.FromDeeds.ToString(CultureInfo.InvariantCulture)),
                Loc.T("t21_src_floors", t.FromFloors.ToString(CultureInfo.InvariantCulture)),
                Loc.T("t21_src_free", t.FromFree.ToString(CultureInfo.InvariantCulture)),
                Loc.T("t21_src_total", t.Raw.ToString(CultureInfo.InvariantCulture), t.Ceiling.ToString(CultureInfo.InvariantCulture)),
            };
            float y = 180f;
            foreach (string line in lines)
            {
                Text(_detail, line, new Vector2(x, y), 16, 380f, 40f);
                y -= 40f;
            }
            if (def != null)
            {
                // The "0.##" format gives at most two decimals: 1.5 prints as 1.5 and 2 prints as
                // 2.
                Text(_detail, Loc.T("t21_src_curve", def.CurveBase.ToString("0.##", CultureInfo.InvariantCulture), def.CurveSteep.ToString("0.##", CultureInfo.InvariantCulture)),
                    new Vector2(x, y - 30f), 14, 380f, 90f);
            }
        }

        // --- Plumbing. ------------------------------------------------------------------------

        private static void Text(GameObject parent, string value, Vector2 position, int size, float width, float height)
        {
            GUIManager gui = GUIManager.Instance;
            Text(parent, value, position, size, width, height, gui.AveriaSerif, gui.ValheimBeige);
        }

        /// <summary>
        /// Labels are centred and wrapped within width by height. With raycasts off, they never
        /// block clicks on buttons under them.
        /// </summary>
        private static void Text(GameObject parent, string value, Vector2 position, int size, float width, float height, Font font, Color color)
        {
            Text label = GUIManager.Instance.CreateText(value, parent.transform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), position, font, size, color,
                true, Color.black, width, height, false).GetComponent<Text>();
            if (label != null)
            {
                // Multi-line lore must wrap instead of running off the cell.
                label.alignment = TextAnchor.MiddleCenter;
                label.horizontalOverflow = HorizontalWrapMode.Wrap;
                label.raycastTarget = false;
            }
        }

        /// <summary>
        /// Every button is 40 tall with centred anchors. The action runs on each click.
        /// </summary>
        private static GameObject Button(GameObject parent, string value, Vector2 position, float width, Action action)
        {
            GameObject go = GUIManager.Instance.CreateButton(value, parent.transform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), position, width, 40f);
            Button b = go.GetComponent<Button>();
            if (b != null)
            {
                b.onClick.AddListener(() => action());
            }
            return go;
        }
    }
}
