/*
 * Draws the upgrade tree window and keeps it in step with UpgradeTree. Open hands off to
 * GreatTreePanel when GreatTree is on. Otherwise it builds a wood panel, blocks game input and
 * calls Refresh. Tick must run while the panel is open: it closes the panel when the player is
 * gone, the tree is off or cancel is pressed, and otherwise rebuilds when ViewVersion or Available
 * no longer match the values cached at the last Refresh. Refresh destroys every child and redraws
 * the whole panel. Branch and node clicks change _branch or _selected and refresh at once, while
 * spending and respec only send requests and rely on Tick to notice the new state.
 */
using System;
using System.Globalization;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CysaRa.Content
{
    internal static class UpgradeTreePanel
    {
        private static GameObject _panel;
        private static GameObject _first;
        /// <summary>
        /// -1 holds until the first Refresh overwrites it with the real view version.
        /// </summary>
        private static int _shownState = -1;
        private static int _shownPoints = -1;
        private static string _branch = "ein";
        /// <summary>
        /// Detail shows the pick prompt when UpgradeTree.Of returns null for this key.
        /// </summary>
        private static string _selected = "";

        internal static bool IsOpen => _panel != null;

        internal static void Open()
        {
            // This check comes before the guards below, so the great tree panel opens even if this
            // panel is already open.
            if (GreatTree.On)
            {
                GreatTreePanel.Open();
                return;
            }
            // Does nothing when headless, with no local player, when already open, or with no
            // custom GUI root.
            if (GUIManager.IsHeadless() || Player.m_localPlayer == null || _panel != null || GUIManager.CustomGUIFront == null) return;
            if (!UpgradeTree.On)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, Loc.T("tree_off"));
                return;
            }
            GUIManager gui = GUIManager.Instance;
            Vector2 center = new Vector2(0.5f, 0.5f);
            _panel = gui.CreateWoodpanel(GUIManager.CustomGUIFront.transform, center, center, Vector2.zero, 1040, 700);
            // Registers the panel's design size with PanelScale and keeps it inside the screen.
            PanelScale.Attach((RectTransform)_panel.transform, new Vector2(1040, 700), 0.30f);
            PanelScale.KeepOnScreen((RectTransform)_panel.transform);
            // Only Close releases this block, so every exit path goes through Close.
            GUIManager.BlockInput(true);
            Refresh();
        }

        internal static void Tick()
        {
            if (_panel == null) return;
            if (Player.m_localPlayer == null || !UpgradeTree.On || ControllerUi.CancelPressed())
            {
                Close();
                return;
            }
            // The panel reads the tree again whenever the view or the points change.
            if (_shownState != UpgradeTree.ViewVersion || _shownPoints != UpgradeTree.Available) Refresh();
        }

        internal static void Close()
        {
            if (_panel != null)
            {
                UnityEngine.Object.Destroy(_panel);
                // Destroy takes effect at frame end, but nulling _panel now makes IsOpen false at
                // once and lets Open build again.
                _panel = null;
                GUIManager.BlockInput(false);
            }
        }

        private static void Refresh()
        {
            if (_panel == null) return;
            // Removes the old contents from the last child down; destruction is deferred, so the
            // new elements are built beside the old ones for the rest of this frame.
            for (int i = _panel.transform.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(_panel.transform.GetChild(i).gameObject);
            // Caching these values stops Tick from rebuilding again until something changes.
            _shownState = UpgradeTree.ViewVersion;
            _shownPoints = UpgradeTree.Available;
            // The close button at the top is the first button built, so it becomes _first and
            // takes controller focus after every rebuild.
            _first = null;
            GUIManager gui = GUIManager.Instance;
            Title(gui, Loc.T("tree_panel_title"));
            Button(gui, Loc.T("tree_panel_close"), new Vector2(435, 315), 100, Close);
            Text(gui, Loc.T("tree_panel_points", UpgradeTree.Available.ToString(CultureInfo.InvariantCulture), UpgradeTree.Points.ToString(CultureInfo.InvariantCulture), UpgradeTree.Cap.ToString(CultureInfo.InvariantCulture)), new Vector2(0, 277), 20, 900, 28);
            Text(gui, Loc.T("tree_panel_earned", UpgradeTree.Level.ToString(CultureInfo.InvariantCulture), UpgradeTree.Milestones.ToString(CultureInfo.InvariantCulture)), new Vector2(0, 247), 16, 900, 24);
            Branches(gui);
            Nodes(gui);
            Detail(gui);
            Bottom(gui);
            if (_first != null && EventSystem.current != null) EventSystem.current.SetSelectedGameObject(_first);
            ControllerUi.Focus(_panel);
        }

        private static void Branches(GUIManager gui)
        {
            // Tabs start at x -400 and step 200, so five keys sit at -400, -200, 0, 200 and 400,
            // and the width of 190 leaves a gap of 10.
            float x = -400f;
            foreach (string key in UpgradeTree.BranchKeys)
            {
                string id = key;
                string label = UpgradeTree.BranchName(id) + (id == _branch ? "  <" : "");
                // Switching branch clears the node selection, because the selected key belonged to
                // the old branch.
                Button(gui, label, new Vector2(x, 200), 190, () => { _branch = id; _selected = ""; Refresh(); });
                x += 200;
            }
        }

        private static void Nodes(GUIManager gui)
        {
            // A 470 by 330 list on the left half of the panel; the details column sits on the
            // right at x 255.
            GameObject content = gui.CreateScrollView(_panel.transform, false, true, 8, 10, gui.ValheimScrollbarHandleColorBlock, new Color(0.156862751f, 0.101960786f, 0.0627451f, 1f), 470, 330);
            RectTransform rect = (RectTransform)content.transform;
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = new Vector2(-260, -10);
            ScrollRect scroll = content.GetComponentInChildren<ScrollRect>();
            RectTransform target = scroll != null ? scroll.content : null;
            // Without a scroll content there is nowhere to put rows, so the list stays empty.
            if (target == null) return;
            VerticalLayoutGroup layout = target.GetComponent<VerticalLayoutGroup>();
            layout.spacing = 6;
            layout.padding = new RectOffset(8, 8, 8, 8);
            // Rows stretch to the full width, and each row's height comes from the LayoutElement
            // that Height sets.
            layout.childControlWidth = true;
            layout.childForceExpandWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandHeight = false;
            // The content grows with its rows so the scroll view can scroll through them.
            target.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            foreach (UpgradeTree.Node node in UpgradeTree.InBranch(_branch))
            {
                UpgradeTree.Node target2 = node;
                GameObject item = gui.CreateButton(RowText(target2), target, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, 410, 46);
                Height(item, 46);
                // Selecting a node rebuilds the panel, and RowText then marks this row with "  <".
                item.GetComponent<Button>()?.onClick.AddListener(delegate { _selected = target2.Key; Refresh(); });
                if (_first == null) _first = item;
            }
        }

        private static void Detail(GUIManager gui)
        {
            Text(gui, UpgradeTree.BranchName(_branch), new Vector2(255, 150), 22, 470, 30, gui.NorseBold, gui.ValheimOrange);
            Text(gui, UpgradeTree.BranchBlurb(_branch), new Vector2(255, 100), 16, 470, 70);
            UpgradeTree.Node node = UpgradeTree.Of(_selected);
            if (node == null)
            {
                Text(gui, Loc.T("tree_panel_pick"), new Vector2(255, 10), 17, 470, 60);
                return;
            }
            Text(gui, UpgradeTree.NodeName(node), new Vector2(255, 30), 20, 470, 28, gui.NorseBold, gui.ValheimOrange);
            Text(gui, UpgradeTree.NodeText(node), new Vector2(255, -10), 16, 470, 54);
            Text(gui, Status(node), new Vector2(255, -64), 16, 470, 48);
            // The take button appears only for a node that is not owned, can be unlocked and is
            // affordable, which matches the ready case in Status.
            if (!UpgradeTree.Has(node.Key) && UpgradeTree.Unlockable(node.Key) && UpgradeTree.Available >= node.Cost)
            {
                UpgradeTree.Node target = node;
                // Only sends the request; the redraw comes from Tick once ViewVersion or Available
                // changes.
                Button(gui, Loc.T("tree_panel_take", target.Cost.ToString(CultureInfo.InvariantCulture)), new Vector2(255, -120), 220, delegate { UpgradeTree.SendSpend(target.Key); });
            }
        }

        private static void Bottom(GUIManager gui)
        {
            long wait = UpgradeTree.RespecSecondsLeft();
            // Seconds become minutes, rounded up: 61 s gives ceil(1.02) = 2, and 30 s gives
            // ceil(0.5) = 1.
            string respec = wait > 0 ? Loc.T("tree_panel_respec_wait", Mathf.Max(1, Mathf.CeilToInt(wait / 60f)).ToString(CultureInfo.InvariantCulture)) : Loc.T("tree_panel_respec", UpgradeTree.RespecPrice.ToString(CultureInfo.InvariantCulture));
            Text(gui, Loc.T("tree_panel_spent", UpgradeTree.Spent.ToString(CultureInfo.InvariantCulture)), new Vector2(-260, -212), 16, 470, 24);
            // While the wait runs, respec is plain text and cannot be clicked.
            if (wait > 0) Text(gui, respec, new Vector2(255, -212), 16, 470, 24);
            else Button(gui, respec, new Vector2(255, -212), 260, UpgradeTree.SendRespec);
            Button(gui, Loc.T("tree_panel_close"), new Vector2(0, -280), 180, Close);
        }

        private static string Status(UpgradeTree.Node node)
        {
            // Checks run in order: owned, then locked, which names the parent or an empty string
            // if none is found, then short of points, then ready.
            if (UpgradeTree.Has(node.Key)) return Loc.T("tree_panel_owned");
            if (!UpgradeTree.Unlockable(node.Key))
            {
                UpgradeTree.Node parent = UpgradeTree.Of(UpgradeTree.Parent(node));
                return Loc.T("tree_panel_needs", parent != null ? UpgradeTree.NodeName(parent) : "");
            }
            if (UpgradeTree.Available < node.Cost) return Loc.T("tree_panel_short", node.Cost.ToString(CultureInfo.InvariantCulture));
            return Loc.T("tree_panel_ready", node.Cost.ToString(CultureInfo.InvariantCulture));
        }

        private static string RowText(UpgradeTree.Node node)
        {
            // Each row shows one of three marks: owned, open to unlock, or shut.
            string mark = UpgradeTree.Has(node.Key) ? Loc.T("tree_row_owned") : UpgradeTree.Unlockable(node.Key) ? Loc.T("tree_row_open") : Loc.T("tree_row_shut");
            string pick = node.Key == _selected ? "  <" : "";
            return mark + " " + UpgradeTree.NodeName(node) + pick;
        }

        private static void Title(GUIManager gui, string value)
        {
            Text(gui, value, new Vector2(0, 315), 36, 620, 48, gui.NorseBold, gui.ValheimOrange);
        }

        private static void Text(GUIManager gui, string value, Vector2 position, int size, float width, float height)
        {
            Text(gui, value, position, size, width, height, gui.AveriaSerif, gui.ValheimBeige);
        }

        private static void Text(GUIManager gui, string value, Vector2 position, int size, float width, float height, Font font, Color color)
        {
            // Every text is anchored at the panel centre, so positions are offsets from the
            // middle.
            Text text = gui.CreateText(value, _panel.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), position, font, size, color, true, Color.black, width, height, false).GetComponent<Text>();
            if (text != null)
            {
                text.alignment = TextAnchor.MiddleCenter;
                text.horizontalOverflow = HorizontalWrapMode.Wrap;
            }
        }

        private static void Button(GUIManager gui, string value, Vector2 position, float width, Action action)
        {
            GameObject button = gui.CreateButton(value, _panel.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), position, width, 42);
            // Skips the listener if the created object has no Button.
            button.GetComponent<Button>()?.onClick.AddListener(delegate { action(); });
            if (_first == null) _first = button;
        }

        private static void Height(GameObject item, float value)
        {
            // Reuses an existing LayoutElement or adds one, so the vertical layout gives the row
            // exactly this height.
            LayoutElement layout = item.GetComponent<LayoutElement>() ?? item.AddComponent<LayoutElement>();
            layout.minHeight = value;
            layout.preferredHeight = value;
        }
    }
}
