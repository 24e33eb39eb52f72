using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Jotunn.Managers;

namespace CysaRa.Content
{
    /// <summary>
    /// The autobuild console - a woodpanel with text and buttons for naming a body before it saves,
    /// telling saved ones apart, spawning one, renaming it, or throwing a record away. A controller's B
    /// closes it, but never while the naming prompt is up - see <see cref="Naming"/>.
    /// </summary>
    /// <remarks>
    /// Client only: the list is this player's own records.
    /// </remarks>
    internal static class AutobuildPanel
    {
        /// <summary>
        /// This is the prompt callback. The game's text input calls GetText for the initial value
        /// and SetText with the result.
        /// </summary>
        private sealed class Namer : TextReceiver
        {
            internal bool Asking;

            /// <summary>`null` when the prompt names a new body; the saved one's name otherwise.</summary>
            internal string Renaming;

            /// <summary>
            /// A rename starts from the current name. A new save starts blank.
            /// </summary>
            public string GetText() => Renaming ?? "";

            public void SetText(string text)
            {
                // The flags are cleared before Named runs, because Named may open the prompt again
                // or rebuild the panel.
                Asking = false;
                // For three frames after the prompt closes, a B press is not read as closing the
                // console.
                _calmUntil = Time.frameCount + 3;
                // Renaming is copied out before it is cleared, so Named still knows which record
                // to rename.
                string renaming = Renaming;
                Renaming = null;
                Named(renaming, text);
            }
        }

        // ===== Layout =====
        private const float Width = 760f;
        private const float RowHeight = 58f;
        private const float ButtonWidth = 112f;

        // ===== State =====
        private static GameObject _panel;
        private static readonly Namer Asker = new Namer();
        private static int _page;
        private static int _calmUntil; // frame count until which a controller's B is not read as a close
        /// <summary>The record whose delete is waiting on its second press.</summary>
        private static string _deleteArmed;
        private static readonly List<GameObject> Buttons = new List<GameObject>();

        /// <summary>
        /// The panel's existence is the only open flag, which Close clears.
        /// </summary>
        internal static bool IsOpen => _panel != null;
        /// <summary>True while the naming prompt is open or has only just closed, so a controller's B
        /// that answered the prompt does not also close the console.</summary>
        internal static bool Naming => Asker.Asking || Time.frameCount < _calmUntil;

        /// <summary>Rows built this time - a joypad has to be able to reach every one of them.</summary>
        internal static int Rows { get; private set; }

        internal static void Open()
        {
            // No panel is made on a headless server, without a local player, without the GUI root,
            // or while the feature is off.
            if (GUIManager.IsHeadless() || Player.m_localPlayer == null ||
                GUIManager.CustomGUIFront == null || !Autobuild.On)
                return;
            // Every opening starts on page one with no delete armed.
            _page = 0;
            _deleteArmed = null;
            Build();
        }

        /// <summary>Rebuilds the list if it is on screen - after a save, a spawn or a rename, so a new
        /// name goes in its place rather than waiting for the next opening.</summary>
        internal static void Refresh()
        {
            // Refresh never opens the panel. It only redraws a panel that is already shown.
            if (_panel != null)
                Build();
        }

        internal static void Close()
        {
            if (_panel != null)
            {
                // Destroy is deferred to the end of the frame, so _panel is nulled at once to make
                // IsOpen false now.
                UnityEngine.Object.Destroy(_panel);
                _panel = null;
                Buttons.Clear();
                // This undoes the input block set when the panel was first built.
                GUIManager.BlockInput(false);
            }
            // Prompt state is reset even when no panel existed, so a stale Asking flag cannot hold
            // Naming true.
            Asker.Asking = false;
            Asker.Renaming = null;
            _deleteArmed = null;
        }

        /// <summary>Per frame while it is open: closes it when its player is gone or dead, or a controller's B
        /// asks - but never while a prompt is up.</summary>
        internal static void Tick()
        {
            if (_panel == null)
                return;
            // A cancelled prompt never calls SetText, so its end is found here once both editors
            // have shut.
            if (Asker.Asking)
            {
                // The prompt counts as open until its editor has shut.
                if (Ui.TextBoxUp() || TextInput.IsVisible())
                    return;
                Asker.Asking = false;
                Asker.Renaming = null;
                // This gives the same three-frame calm as SetText, so the B that cancelled the
                // prompt does not also close the console.
                _calmUntil = Time.frameCount + 3;
            }
            Player player = Player.m_localPlayer;
            // Death or a missing player closes the panel at any time. B closes it only once the
            // calm frames have passed.
            if (player == null || player.IsDead() || Time.frameCount >= _calmUntil && ControllerUi.CancelPressed())
                Close();
        }

        // ===== Naming =====

        private static void Ask(string renaming)
        {
            if (Player.m_localPlayer == null || TextInput.instance == null)
                return;
            // Asking is set before the request, so Tick treats the prompt as open from this frame.
            Asker.Asking = true;
            Asker.Renaming = renaming;
            // The 40-character cap matches the trimming in AutobuildMath.Unused.
            TextInput.instance.RequestText(Asker, renaming == null ? Loc.T("ab_name_prompt") : Loc.T("ab_rename_prompt"), 40);
        }

        private static void Named(string renaming, string text)
        {
            Player player = Player.m_localPlayer;
            // Blank or whitespace-only input does nothing, and the panel is left as it was.
            if (player == null || string.IsNullOrEmpty(text) || text.Trim().Length == 0)
                return;
            if (renaming != null)
                Autobuild.Say(player, Autobuild.Rename(player, renaming, text));
            else
            {
                // The target is looked up again when the name arrives, because the player may have
                // moved while typing.
                Contraption contraption = Target(player);
                string note;
                Autobuild.SaveBody(player, text, contraption, out note);
                if (note != null)
                    Autobuild.Say(player, note);
            }
            Refresh();
        }

        /// <summary>The contraption the player is aiming at, or the one they are standing on if they are not
        /// aiming at one.</summary>
        internal static Contraption Target(Player player)
        {
            ContraptionPart part = Contraptions.AimedPart(player);
            Contraption aimed = part != null ? part.GetComponentInParent<Contraption>() : null;
            // An aimed contraption is preferred. The one the player stands on is the fallback.
            return aimed != null ? aimed : Contraption.For(player);
        }

        // ===== Actions =====

        internal static void Spawn(string name)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
                return;
            // The panel closes before Begin, so placement happens with input unblocked.
            Close();
            string note = Autobuild.Begin(player, name);
            // When Begin returns no note, the placement hint is shown instead.
            Autobuild.Say(player, note ?? Loc.T("ab_place_hint"));
        }

        // ===== Construction of window =====

        private static GameObject Label(string text, Vector2 at, Font font, int size, Color color, float width, float height, TextAnchor anchor)
        {
            GameObject go = GUIManager.Instance.CreateText(text, _panel.transform,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), at, font, size, color, true, Color.black, width, height, false);
            Text t = go.GetComponent<Text>();
            if (t != null)
            {
                t.alignment = anchor;
                t.supportRichText = true;
                t.horizontalOverflow = HorizontalWrapMode.Wrap;
                t.verticalOverflow = VerticalWrapMode.Truncate;
            }
            return go;
        }

        private static GameObject Button(string text, Vector2 at, float width, float height, Action click, string name)
        {
            GameObject go = GUIManager.Instance.CreateButton(text, _panel.transform,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), at, width, height);
            go.name = name;
            // The lambda calls click at press time. Buttons without a Button component are still
            // tracked but do nothing.
            go.GetComponent<UnityEngine.UI.Button>()?.onClick.AddListener(() => click());
            Buttons.Add(go);
            return go;
        }

        private static void SaveCurrent()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
                return;
            // The naming prompt opens only when there is something to save.
            if (Target(player) == null)
            {
                Autobuild.Say(player, Loc.T("ct_none_near"));
                return;
            }
            Ask(null);
        }

        private static void Remove(string name)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
                return;
            // The first press on a name only arms it and redraws the row with its confirm label.
            // Arming another name disarms the first.
            if (_deleteArmed != name)
            {
                _deleteArmed = name;
                Build();
                return;
            }
            // The arm is cleared before deleting, so a third press starts the cycle again.
            _deleteArmed = null;
            Autobuild.Say(player, Autobuild.Delete(player, name));
            Build();
        }

        private static void Build()
        {
            Player player = Player.m_localPlayer;
            if (player == null || !Autobuild.On)
            {
                Close();
                return;
            }
            List<string> names = Autobuild.Names(player);
            // The page is clamped again, since a delete or rename may have shrunk the list below
            // the current page.
            _page = AutobuildMath.Page(_page, names.Count);
            int first = _page * AutobuildMath.PageSize;
            // The row count for this page: with 10 names on page 1 (0-based), first = 8 and shown
            // = 2.
            int shown = Mathf.Max(0, Mathf.Min(AutobuildMath.PageSize, names.Count - first));
            Rows = shown;
            // Height is 200 plus one row per name, with one row kept for the empty message. Eight
            // rows give 664.
            float height = 200f + RowHeight * Mathf.Max(1, shown);
            GUIManager gui = GUIManager.Instance;

            // The window is created once. Later builds reuse it and only replace its children and
            // size.
            if (_panel == null)
            {
                _panel = gui.CreateWoodpanel(GUIManager.CustomGUIFront.transform,
                    new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Width, height, false);
                _panel.name = "CysaRa_AutobuildPanel";
                PanelScale.Attach((RectTransform)_panel.transform, new Vector2(Width, height), 0.3f, null);
                PanelScale.KeepOnScreen((RectTransform)_panel.transform, null);
                // World input is blocked only on creation, balanced by the single unblock in
                // Close.
                GUIManager.BlockInput(true);
            }
            else
            {
                // Children are cleared in reverse, since Destroy is deferred and the indices stay
                // valid during the loop.
                for (int i = _panel.transform.childCount - 1; i >= 0; i--)
                    UnityEngine.Object.Destroy(_panel.transform.GetChild(i).gameObject);
                ((RectTransform)_panel.transform).sizeDelta = new Vector2(Width, height);
            }
            // Old button references are dropped before new ones are added, so Buttons[0] is from
            // this build.
            Buttons.Clear();

            Label(Loc.T("ab_title"), new Vector2(0f, -38f), gui.NorseBold, 30, gui.ValheimOrange, 720f, 44f, TextAnchor.MiddleCenter);
            Label(Loc.T("ab_limits", Autobuild.PartLimit, Mathf.RoundToInt(Autobuild.SizeLimit), AutobuildMath.RunCap(Autobuild.RunCapSetting)),
                new Vector2(0f, -72f), gui.AveriaSerif, 15, gui.ValheimBeige, 700f, 24f, TextAnchor.MiddleCenter);

            float top = -110f;
            // An empty list shows a message in the reserved row.
            if (shown == 0)
                Label(Loc.T("ab_empty"), new Vector2(0f, top - RowHeight * 0.5f + 6f), gui.AveriaSerif, 17, gui.ValheimBeige, 680f, RowHeight, TextAnchor.MiddleCenter);

            int rowTextWidth = 340;
            float textX = 30f - Width * 0.5f + rowTextWidth * 0.5f;
            for (int i = 0; i < shown; i++)
            {
                string name = names[first + i];
                List<ContraptionMath.Spec> body = Autobuild.Find(player, name);
                int parts = body != null ? body.Count : 0;
                // The cost text is blank for a name whose record could not be found.
                string cost = body != null ? Autobuild.CostText(player, Contraptions.Cost(body), out _) : "";
                float bandTop = top - RowHeight * i;
                Label("<b>" + name + "</b>  " + Loc.T("ab_parts", parts), new Vector2(textX, bandTop - 4f),
                    gui.AveriaSerif, 18, gui.ValheimOrange, rowTextWidth, 26f, TextAnchor.MiddleLeft);
                Label(cost, new Vector2(textX, bandTop - 30f), gui.AveriaSerif, 14, gui.ValheimBeige, rowTextWidth, 26f, TextAnchor.UpperLeft);
                float x = RowHeight;
                // Each row's lambdas capture their own copy of the name, not the loop variable.
                string chosen = name;
                Button(Loc.T("ab_spawn"), new Vector2(x, bandTop - 14f), ButtonWidth, 44f, () => Spawn(chosen), "mp_autobuild_spawn_" + i);
                Button(Loc.T("ab_rename"), new Vector2(x + ButtonWidth + 6f, bandTop - 14f), ButtonWidth, 44f, () => Ask(chosen), "mp_autobuild_rename_" + i);
                Button(Loc.T(_deleteArmed == chosen ? "ab_delete_sure" : "ab_delete"), new Vector2(x + (ButtonWidth + 6f) * 2f, bandTop - 14f), ButtonWidth, 44f, () => Remove(chosen), "mp_autobuild_delete_" + i);
            }

            // The footer sits below the last row, or below the reserved row when the list is
            // empty.
            float bottom = top - RowHeight * Mathf.Max(1, shown) - 26f;
            int pages = AutobuildMath.Pages(names.Count);
            Button(Loc.T("ab_save_current"), new Vector2(-240f, bottom), 220f, 42f, SaveCurrent, "mp_autobuild_save");
            // Paging buttons appear only with more than one page. Prev and next wrap around at the
            // ends.
            if (pages > 1)
            {
                // Adding pages before the modulo keeps the result non-negative when stepping back
                // from page 0.
                Button("<", new Vector2(-40f, bottom), 56f, 42f, () => { _page = (_page + pages - 1) % pages; Build(); }, "mp_autobuild_prev");
                Label((_page + 1) + " / " + pages, new Vector2(30f, bottom - 4f), gui.AveriaSerif, 16, gui.ValheimBeige, 70f, 30f, TextAnchor.MiddleCenter);
                Button(">", new Vector2(100f, bottom), 56f, 42f, () => { _page = (_page + 1) % pages; Build(); }, "mp_autobuild_next");
            }
            Button(Loc.T("ab_close"), new Vector2(270f, bottom), 160f, 42f, Close, "mp_autobuild_close");

            // A joypad has to land somewhere when the window opens.
            GameObject first2 = Buttons.Count > 0 ? Buttons[0] : null;
            // The first button built gets controller focus, which is the first row's Spawn when
            // any rows exist.
            if (first2 != null && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(first2);
            ControllerUi.Focus(_panel);
        }
    }
}
