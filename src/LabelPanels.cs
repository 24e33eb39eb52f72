using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CysaRa.Content
{
    // One in the UI layer, like the chest panel and every
    // interaction screen in the mod: self-destroying, freeing
    // input on the way out, refusing in headless.
    internal static class LabelPanels
    {
        /// <summary>
        /// True exactly while a panel object exists; Close clears it.
        /// </summary>
        internal static bool IsOpen { get { return _panel != null; } }

        private const float Gap = 8f;

        private const float RowHeight = 40f;
        private const float NameWidth = 150f;
        private const float ListWidth = 250f;
        private const float StandOff = 8f;

        private static GameObject _panel;
        // The table revision the open editor was drawn from.
        private static uint _revision = uint.MaxValue;
        private static LabelStationPiece _station;

        // The chest the picker labels; null for the station screen.
        private static Container _chest;

        internal static void OpenStation(LabelStationPiece station)
        {
            if (GUIManager.IsHeadless() || Player.m_localPlayer == null
                || GUIManager.CustomGUIFront == null || station == null || !station.Placed)
                return;

            // Only one screen is open at a time; any earlier one is closed and its input block
            // released first.
            Close();
            _station = station;
            _chest = null;
            BuildStation();
        }

        internal static void OpenPicker(Container chest, LabelStationPiece station)
        {
            if (GUIManager.IsHeadless() || Player.m_localPlayer == null
                || GUIManager.CustomGUIFront == null || station == null || !station.Placed || chest == null)
                return;

            Close();
            _station = station;
            _chest = chest;
            BuildPicker();
        }

        // Closes whatever is open when the station goes, the player
        // walks away, cancel is pressed or labels are switched off.
        private static void Watch()
        {
            if (_panel == null) return;

            var player = Player.m_localPlayer;
            if (player == null || _station == null || !_station.Placed || ControllerUi.CancelPressed() || !LabelStation.On)
            {
                Close();
                return;
            }

            var at = _chest != null ? _chest.transform : _station.transform;
            // The picker is measured from the chest and the station screen from the station; more
            // than 8 units away closes it.
            if (at == null || Vector3.Distance(player.transform.position, at.position) > 8f)
            {
                Close();
                return;
            }

            // The station screen redraws when its table changes.
            if (_chest == null && _station.View.GetZDO().DataRevision != _revision)
                BuildStation();
        }

        internal static void Close()
        {
            if (_panel != null)
            {
                Object.Destroy(_panel);
                _panel = null;
                // Input is released only when a panel was really destroyed, so block and release
                // stay paired.
                GUIManager.BlockInput(false);
            }
            // The targets are cleared even with no panel, so a later Watch finds nothing to keep.
            _station = null;
            _chest = null;
        }

        // A wood panel in the middle of the screen with its title on
        // top; input is blocked while it is up.
        private static GameObject Frame(float width, float tall, string title)
        {
            var gui = GUIManager.Instance;
            var anchor = new Vector2(0.5f, 0.5f);
            var panel = gui.CreateWoodpanel(GUIManager.CustomGUIFront.transform, anchor, anchor,
                Vector2.zero, width, tall, false);
            panel.name = "CysaRaLabels";
            panel.AddComponent<Keeper>();

            // A window that kept its pixel size while the now-larger screen
            // shrank around it cut a pane large enough to type into in half.
            PanelScale.Attach((RectTransform)panel.transform, new Vector2(width, tall));
            PanelScale.KeepOnScreen((RectTransform)panel.transform);
            GUIManager.BlockInput(true);

            var heading = gui.CreateText(title, panel.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -36f), gui.NorseBold, 30, gui.ValheimOrange, true, Color.black, width - RowHeight, 44f, false).GetComponent<Text>();
            if (heading != null) heading.alignment = TextAnchor.MiddleCenter;

            return panel;
        }

        private static void Line(GameObject panel, string text, float y, float width)
        {
            var gui = GUIManager.Instance;
            var line = gui.CreateText(text, panel.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, y), gui.AveriaSerifBold, 16, Color.white, true, Color.black, width, RowHeight, false).GetComponent<Text>();
            if (line != null)
            {
                line.alignment = TextAnchor.MiddleCenter;
                line.horizontalOverflow = HorizontalWrapMode.Wrap;
                line.verticalOverflow = VerticalWrapMode.Truncate;
                line.raycastTarget = false;
            }
        }

        // Buttons share one height and take their label size from
        // the caller.
        private static GameObject Press(GameObject panel, string text, float x, float y, float width,
            System.Action click, int size)
        {
            var gui = GUIManager.Instance;
            var anchor = new Vector2(0.5f, 1f);
            var go = gui.CreateButton(text, panel.transform, anchor, anchor, new Vector2(x, y), width, 34f);
            var button = go.GetComponent<Button>();
            if (button != null) button.onClick.AddListener(() => click());

            // The label keeps the given size, shows no markup, and
            // wraps and cuts what does not fit the button.
            var label = go.GetComponentInChildren<Text>();
            if (label != null)
            {
                label.resizeTextForBestFit = false;
                label.fontSize = size;
                label.supportRichText = false;
                label.horizontalOverflow = HorizontalWrapMode.Wrap;
                label.verticalOverflow = VerticalWrapMode.Truncate;
            }

            return go;
        }

        // Name and list share one row, each opening a text input on
        // its value. Slots number from 1.
        private static void BuildStation()
        {
            var station = _station;
            if (station == null || !station.Placed) { Close(); return; }

            if (_panel != null)
            {
                Object.Destroy(_panel);
                _panel = null;
                // The old panel goes before Frame blocks input again, keeping one block per panel.
                GUIManager.BlockInput(false);
            }

            var zdo = station.View.GetZDO();
            // Records the revision this drawing shows, so Watch redraws only on a later change.
            _revision = zdo.DataRevision;

            const int columns = 10;
            const float column = 408f;
            // Two columns of 408 plus 24 margin and 40 for a row; 880 in all.
            float width = column * 2f + 24f + RowHeight;
            // Sixty, where an earlier thirty overlapped the title and the
            // first label.
            float tall = NameWidth + RowHeight * columns + 60f;
            _panel = Frame(width, tall, Loc.T("lbl_station_title"));
            _station = station;

            Line(_panel, Loc.T("lbl_station_help"), -80f, width - 60f);

            // Twenty slots in two columns of ten.
            GameObject firstButton = null;
            for (var slot = 0; slot < 20; slot++)
            {
                var side = slot / columns;
                var row = slot % columns;
                var x = -width / 2f + 20f + Gap + side * (column + Gap);
                var y = -120f - RowHeight * row;

                var name = LabelStation.LabelName(zdo, slot);
                var list = LabelStation.LabelList(zdo, slot);
                // A copy per pass so each button's closure keeps its own slot.
                var index = slot;
                var nameButton = Press(_panel, name.Length > 0 ? name : Loc.T("lbl_unnamed", slot + 1),
                    x + NameWidth / 2f, y, NameWidth,
                    () => Ask(station, index, false), 16);
                Press(_panel, LabelStation.Shown(list), x + NameWidth + Gap + ListWidth / 2f, y, ListWidth,
                    () => Ask(station, index, true), 13);

                if (firstButton == null) firstButton = nameButton;
            }

            Press(_panel, Loc.T("lbl_close"), 0f, -tall + 50f, 200f, Close, 18);

            if (firstButton != null && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(firstButton);

            ControllerUi.Focus(_panel);
        }

        // Closes the screen and asks for the slot's name or list.
        private static void Ask(LabelStationPiece station, int slot, bool list)
        {
            // The screen closes first so the text input gets the keyboard; SetText reopens it.
            Close();
            if (TextInput.instance == null || station == null || !station.Placed) return;

            var asker = new Asker { Station = station, Slot = slot, List = list };
            if (list)
                TextInput.instance.RequestText(asker, Loc.T("lbl_ask_list", 12), 240);
            else
                TextInput.instance.RequestText(asker, Loc.T("lbl_ask_name"), 16);
        }

        // Receives the typed name or list for one slot, writes it
        // and reopens the station screen.
        private sealed class Asker : TextReceiver
        {
            public LabelStationPiece Station;
            public int Slot;
            public bool List;
            public string GetText()
            {
                // A removed station gives a null ZDO to the label readers.
                var zdo = Station != null && Station.Placed ? Station.View.GetZDO() : null;
                return List ? LabelStation.LabelList(zdo, Slot) : LabelStation.LabelName(zdo, Slot);
            }

            public void SetText(string text)
            {
                if (Station == null || !Station.Placed) return;

                // One field at a time: the other is passed as null.
                if (List) LabelStation.WriteLabel(Station.View, Slot, null, text);
                else LabelStation.WriteLabel(Station.View, Slot, text, null);

                // Reopening redraws from the updated table.
                OpenStation(Station);
            }
        }

        // Lists the named slots a chest can be labelled with, or none.
        private static void BuildPicker()
        {
            var station = _station;
            var chest = _chest;

            var zdo = station.View.GetZDO();
            var shown = new List<int>();
            for (var slot = 0; slot < 20; slot++)
                if (LabelStation.LabelName(zdo, slot).Length > 0) shown.Add(slot);

            // Two same-size columns, so the list needs half the rows.
            var rows = Mathf.Max(1, Mathf.CeilToInt(shown.Count / 2f));
            float column = 230f;
            float width = column * 2f + 24f + RowHeight;
            float tall = 140f + RowHeight * (rows + 1) + 30f;
            _panel = Frame(width, tall, Loc.T("lbl_pick_title"));

            Line(_panel, Loc.T("lbl_pick_help"), -80f, width - 60f);

            GameObject firstButton = null;
            for (var at = 0; at < shown.Count; at++)
            {
                var slot = shown[at];
                // The first rows entries fill the left column, the rest the right.
                var side = at / rows;
                var row = at % rows;
                float posX = side == 0 ? -(column + Gap) / 2f : (column + Gap) / 2f;
                var button = Press(_panel, LabelStation.LabelName(zdo, slot),
                    posX, -120f - RowHeight * row, column, () => Pick(chest, station, slot), 16);
                if (firstButton == null) firstButton = button;
            }

            var last = -120f - RowHeight * rows - 10f;
            // Slot -1 stands for removing the chest's label.
            Press(_panel, Loc.T("lbl_pick_none"), -(column + Gap) / 2f, last, column, () => Pick(chest, station, -1), 16);
            Press(_panel, Loc.T("lbl_close"), (column + Gap) / 2f, last, column, Close, 16);

            if (firstButton != null && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(firstButton);

            ControllerUi.Focus(_panel);
        }

        private static void Pick(Container chest, LabelStationPiece station, int slot)
        {
            var player = Player.m_localPlayer;
            // The player is read before closing, and the chest and permission are checked again
            // after, since either may have changed while the picker was open.
            Close();
            if (player == null || chest == null || !LabelStation.MayLabel(player, chest, true)) return;

            LabelStation.Pin(chest, station, slot);
        }

        // Dies with the panel it sits on and watches it every frame.
        private sealed class Keeper : MonoBehaviour
        {
            /// <summary>
            /// Watch runs every frame while the panel exists, and the Keeper is destroyed with it.
            /// </summary>
            private void Update() { Watch(); }
        }
    }
}
