/*
 * Shows a modal wood panel for the character import flow, built on the Jotunn GUIManager. Open
 * creates the panel once, blocks game input and asks CharacterImport for a preview unless a
 * request is already pending. Tick closes the panel when the player is gone, import is off or
 * cancel is pressed, and otherwise redraws whenever CharacterImport.ViewVersion differs from the
 * version last drawn. Refresh destroys every child and rebuilds the title, the body text from Kind
 * and Body, and the buttons, whose callbacks send commit, undo or preview requests or toggle
 * ClearWanted. The static fields are shared by all of these, and Close is where input blocking is
 * undone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CysaRa.Content
{
    // Chooses what happens to the character.
    internal static class CharacterImportPanel
    {
        /// <summary>
        /// A null panel means closed; IsOpen, Tick, Close and Refresh all test this field.
        /// </summary>
        private static GameObject _panel;
        /// <summary>
        /// The ViewVersion drawn by the last Refresh; Tick compares it with the current version to
        /// decide on a redraw.
        /// </summary>
        private static int _shown = -1;
        /// <summary>
        /// The first button created in the current Refresh; it receives the EventSystem selection
        /// so a controller starts on it.
        /// </summary>
        private static GameObject _first;

        // An undo waits for a second press.
        private static bool _sure;

        internal static bool IsOpen { get { return _panel != null; } }

        internal static void Open()
        {
            // Nothing is drawn without a local player or on a headless instance.
            if (GUIManager.IsHeadless() || Player.m_localPlayer == null) return;
            if (GUIManager.CustomGUIFront == null) return;
            if (!CharacterImport.On)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                    Loc.T("importer_off"));
                return;
            }
            // The panel and the input block are created only while closed, so a second Open on an
            // open panel does not call BlockInput(true) twice; Close makes the matching
            // BlockInput(false) call.
            if (_panel == null)
            {
                Vector2 middle = new Vector2(0.5f, 0.5f);
                _panel = GUIManager.Instance.CreateWoodpanel(
                    GUIManager.CustomGUIFront.transform, middle, middle,
                    Vector2.zero, 900f, 640f, false);
                PanelScale.Attach(_panel.transform as RectTransform,
                    new Vector2(900f, 640f));
                PanelScale.KeepOnScreen(_panel.transform as RectTransform);
                GUIManager.BlockInput(true);
            }
            // Reopening always drops a pending undo confirmation.
            _sure = false;
            // When CharacterImport.Waiting is set, no new preview request is sent on top of the
            // one already pending.
            if (!CharacterImport.Waiting)
                CharacterImport.Ask("preview", "", false);
            Refresh();
        }

        // Re-renders when the view changes, and closes on cancel.
        internal static void Tick()
        {
            if (_panel == null) return;
            // Losing the player, turning the importer off or pressing cancel all close the panel
            // instead of redrawing it.
            if (Player.m_localPlayer == null || !CharacterImport.On || ControllerUi.CancelPressed())
            {
                Close();
                return;
            }
            if (_shown != CharacterImport.ViewVersion) Refresh();
        }

        internal static void Close()
        {
            if (_panel != null)
            {
                // The reference is cleared right after Destroy so that IsOpen reports false
                // immediately, even though Unity removes the object at the end of the frame.
                UnityEngine.Object.Destroy(_panel);
                _panel = null;
                GUIManager.BlockInput(false);
            }
        }

        private static void Refresh()
        {
            if (_panel == null) return;
            // Every old widget is removed, walking children from the last index down, because the
            // whole panel is rebuilt from scratch.
            for (int i = _panel.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(_panel.transform.GetChild(i).gameObject);
            // The version is recorded before drawing, so Tick will not redraw again until
            // CharacterImport moves to a newer view.
            _shown = CharacterImport.ViewVersion;
            // Cleared so that the first Button call of this pass becomes the focus target.
            _first = null;

            GUIManager gui = GUIManager.Instance;
            Text(gui, Loc.T("importer_title"), new Vector2(0f, 285f), 34,
                760f, 46f, gui.NorseBold, gui.ValheimOrange, TextAnchor.MiddleCenter);

            CharacterImport.View view = CharacterImport.Current;
            // One state string decides both the body text and which action buttons appear.
            string state = Kind(view);
            Text(gui, Body(view, state), new Vector2(0f, 25f), 17,
                820f, 430f, gui.AveriaSerif, gui.ValheimBeige, TextAnchor.UpperLeft);

            if (state == "preview")
            {
                // The label is chosen from ClearWanted at draw time; the click flips the flag.
                Button(gui, Loc.T(CharacterImport.ClearWanted ? "importer_clear_on" : "importer_clear_off"),
                    new Vector2(0f, -215f), 760f, delegate { CharacterImport.ClearWanted = !CharacterImport.ClearWanted; });
                Button(gui, Loc.T("importer_go"), new Vector2(-170f, -270f), 300f,
                    delegate { CharacterImport.Ask("commit", "", false); });
            }
            else if (state == "done")
            {
                // Undo needs two presses: the first sets _sure and redraws with the confirmation
                // label, and the second clears _sure and sends the undo request.
                Button(gui, Loc.T(_sure ? "importer_undo_sure" : "importer_undo"),
                    new Vector2(-170f, -270f), 300f, delegate
                    {
                        if (_sure)
                        {
                            _sure = false;
                            CharacterImport.Ask("undo", "", false);
                            return;
                        }
                        _sure = true;
                        Refresh();
                    });
            }
            else if (state == "reset" || state == "none" || state == "timeout")
            {
                // Reset, none and timeout states offer a fresh preview request.
                Button(gui, Loc.T("importer_again"), new Vector2(-170f, -270f), 300f,
                    delegate { CharacterImport.Ask("preview", "", false); });
            }
            // Close is present in every state and is created last, so it is the focus target only
            // when no other button was made.
            Button(gui, Loc.T("importer_close"), new Vector2(170f, -270f), 220f,
                delegate { Close(); });
            if (_first != null && EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(_first);
            }
            ControllerUi.Focus(_panel);
        }

        internal static string Kind(CharacterImport.View view)
        {
            // A pending request outranks any stored view. Without a view, the result is "timeout"
            // only if CharacterImport reports a timeout, otherwise "wait".
            if (CharacterImport.Waiting) return "wait";
            if (view == null) return CharacterImport.TimedOut ? "timeout" : "wait";
            // An "already" answer carrying a record maps to that record's stored state, so an
            // earlier finished import can show as "done".
            if (view.Status == "already" && view.Record != null) return view.Record.State;
            if (view.Status == "done" || view.Status == "undone" ||
                view.Status == "reset" || view.Status == "preview") return view.Status;
            if (view.Status == "none" && view.Op == "status") return "none";
            return view.Status;
        }

        /// <summary>
        /// Builds the panel text for a state from Kind; any state without its own case, including
        /// "none", uses the importer_panel_none text.
        /// </summary>
        internal static string Body(CharacterImport.View view, string state)
        {
            StringBuilder sb = new StringBuilder();
            switch (state)
            {
                case "wait":
                    sb.Append(Loc.T("importer_panel_wait"));
                    break;
                case "timeout":
                    sb.Append(Loc.T("importer_no_answer"));
                    break;
                case "off":
                    sb.Append(Loc.T("importer_off"));
                    break;
                case "not_yours":
                    sb.Append(Loc.T("importer_not_yours"));
                    break;
                case "nothing":
                    sb.Append(Loc.T("importer_nothing"));
                    Blocked(sb);
                    break;
                case "preview":
                    sb.Append(Loc.T("importer_panel_preview"));
                    Lines(sb, view, true);
                    Blocked(sb);
                    sb.Append("\n\n").Append(Loc.T("importer_safety"));
                    break;
                case "done":
                    sb.Append(Loc.T("importer_panel_done"));
                    Lines(sb, view, false);
                    sb.Append("\n\n").Append(Loc.T("importer_undo_note"));
                    break;
                case "undone":
                    sb.Append(Loc.T("importer_panel_undone"));
                    break;
                case "reset":
                    sb.Append(Loc.T("importer_panel_reset"));
                    break;
                default:
                    sb.Append(Loc.T("importer_panel_none"));
                    break;
            }
            return sb.ToString();
        }

        // What was found, how the tree grows and how much the level gives.
        private static void Lines(StringBuilder sb, CharacterImport.View view, bool found)
        {
            // Returns with nothing appended when the view, its record or the record's plan is
            // missing.
            ImportMath.Plan plan = view != null ? view.Record?.Plan : null;
            if (plan == null) return;

            if (found)
            {
                // Only the preview lists each found source: "pov" shows level and spent, "epicmmo"
                // shows level, and any other source shows its skill count.
                foreach (ImportMath.Summary s in CharacterImport.LastFound)
                {
                    sb.Append("\n");
                    if (s.Source == "pov")
                        sb.Append(Loc.T("importer_found_pov",
                            s.Level.ToString(CultureInfo.InvariantCulture),
                            s.Spent.ToString(CultureInfo.InvariantCulture)));
                    else if (s.Source == "epicmmo")
                        sb.Append(Loc.T("importer_found_mmo",
                            s.Level.ToString(CultureInfo.InvariantCulture)));
                    else
                        sb.Append(Loc.T("importer_found_brain",
                            s.Skills.Count.ToString(CultureInfo.InvariantCulture)));
                }
            }

            // The progress itself.
            sb.Append("\n");
            // With the tree off, only one line is shown; otherwise the level, milestone and refund
            // lines appear only when above zero, while gain against cap is always shown.
            if (!view.TreeOn)
            {
                sb.Append("\n").Append(Loc.T("importer_tree_off"));
            }
            else
            {
                if (view.TreeLevel > 0)
                    sb.Append("\n").Append(Loc.T("importer_tree_level",
                        view.TreeLevel.ToString(CultureInfo.InvariantCulture)));
                if (view.Milestones > 0)
                    sb.Append("\n").Append(Loc.T("importer_tree_bosses",
                        view.Milestones.ToString(CultureInfo.InvariantCulture)));
                if (view.Refund > 0)
                    sb.Append("\n").Append(Loc.T("importer_tree_refund",
                        view.Refund.ToString(CultureInfo.InvariantCulture)));
                sb.Append("\n").Append(Loc.T("importer_tree_gain",
                    view.TreeGain.ToString(CultureInfo.InvariantCulture),
                    view.TreeCap.ToString(CultureInfo.InvariantCulture)));
            }

            // Skills are joined as name and value pairs, so entries ("a", 20) and ("b", 15) become
            // SkillName("a") + " 20, " + SkillName("b") + " 15".
            if (plan.Skills.Count > 0)
            {
                List<string> parts = new List<string>();
                foreach (KeyValuePair<string, int> pair in plan.Skills)
                    parts.Add(CharacterImport.SkillName(pair.Key) + " " +
                        pair.Value.ToString(CultureInfo.InvariantCulture));
                sb.Append("\n").Append(Loc.T("importer_skills", string.Join(", ", parts.ToArray())));
            }
            // A megin line appears only for a non-empty Megin string.
            if (plan.Megin.Length > 0)
                sb.Append("\n").Append(Loc.T("importer_megin", CharacterImport.MeginName(plan.Megin)));
            if (plan.Specialised)
                sb.Append("\n").Append(Loc.T("importer_class"));
            if (found)
            {
                // Item counts are summed over all found sources and shown only in the preview,
                // e.g. sources with 3 and 5 items give 8.
                int items = 0;
                foreach (ImportMath.Summary s in CharacterImport.LastFound) items += s.Items;
                if (items > 0)
                    sb.Append("\n").Append(Loc.T("importer_items",
                        items.ToString(CultureInfo.InvariantCulture)));
            }
        }

        private static void Blocked(StringBuilder sb)
        {
            string blocked = CharacterImport.Blocked;
            // Plain substring checks, so both blocked notices can appear together.
            if (blocked.Contains("pov")) sb.Append("\n\n").Append(Loc.T("importer_blocked_pov"));
            if (blocked.Contains("epicmmo")) sb.Append("\n\n").Append(Loc.T("importer_blocked_mmo"));
        }

        private static void Text(GUIManager gui, string value, Vector2 position, int size,
                                 float width, float height, Font font, Color color, TextAnchor anchor)
        {
            // Text is anchored to the panel centre, with position as the offset from it.
            GameObject go = gui.CreateText(value, _panel.transform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), position,
                font, size, color, true, Color.black, width, height, false);
            Text t = go.GetComponent<Text>();
            if (t != null)
            {
                t.alignment = anchor;
                t.horizontalOverflow = HorizontalWrapMode.Wrap;
                t.verticalOverflow = VerticalWrapMode.Truncate;
                // Best fit lets long text shrink from the requested size down to 11 points, and
                // anything still too tall is cut off.
                t.resizeTextForBestFit = true;
                t.resizeTextMinSize = 11;
                t.resizeTextMaxSize = size;
            }
        }

        private static void Button(GUIManager gui, string value, Vector2 position, float width, System.Action action)
        {
            GameObject button = gui.CreateButton(value, _panel.transform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), position, width, 42f);
            Button b = button.GetComponent<Button>();
            // Without a Button component the click action is never attached.
            if (b != null) b.onClick.AddListener(delegate { action(); });
            // Only the first button of a Refresh is recorded, so the earliest one created per
            // state gets focus.
            if (_first == null) _first = button;
        }
    }
}
