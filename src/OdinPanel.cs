/*
 * Draws a tabbed wooden book through Jotunn's GUIManager and keeps at most one copy alive in
 * static fields. Open always closes any old panel and builds the frame, five tabs, a scroll area
 * and a close button. It then lets Fill add the chosen page's lines and rows into the scroll
 * content. Every tab click and every admin button calls Open again, so each change redraws the
 * whole book from current state. Input stays blocked while the book is open, and a Harmony postfix
 * on Player.Update closes it on Escape, the B button or the local player's death.
 */
using System;
using System.Globalization;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CysaRa.Content
{
    // ── Allfather's codex ───────────────────────────────────────────────────
    //
    // A book with five pages: a welcome, the world's features and whether
    // each one is on, the bosses with their state and gate, the features
    // that are still off, and the last boss. Someone who may change the
    // server sees buttons on the pages and can turn a feature on from here.

    [HarmonyPatch]
    internal static class OdinPanel
    {
        /// <summary>
        /// Values follow the tab order: Open casts each tab index to a Page, so the order here must
        /// match its id array.
        /// </summary>
        internal enum Page
        {
            Welcome,
            World,
            Champions,
            More,
            Last
        }

        private const float Width = 920f;
        private const float Height = 700f;

        private static GameObject _panel;
        private static RectTransform _content;
        /// <summary>
        /// Set on each Open and left as is by Close.
        /// </summary>
        internal static Page Current = Page.Welcome;

        internal static bool IsOpen => _panel != null;

        /// <summary>
        /// Does nothing when closed, so BlockInput(false) only runs to undo the BlockInput(true) of
        /// an open panel.
        /// </summary>
        internal static void Close()
        {
            if (_panel != null)
            {
                UnityEngine.Object.Destroy(_panel);
                _panel = null;
                // Cleared with the panel, since Line and Row write into _content.
                _content = null;
                GUIManager.BlockInput(false);
            }
        }

        internal static void Open(Page page)
        {
            // Closing first makes a reopen replace the book; if the GUI is not ready it returns
            // with nothing open and input unblocked.
            Close();
            if (GUIManager.CustomGUIFront == null || GUIManager.Instance == null)
                return;

            Current = page;
            GUIManager gui = GUIManager.Instance;
            Vector2 center = new Vector2(0.5f, 0.5f);

            _panel = gui.CreateWoodpanel(
                GUIManager.CustomGUIFront.transform, center, center,
                Vector2.zero, Width, Height, false);
            PanelScale.Attach((RectTransform)_panel.transform, new Vector2(Width, Height), 0.3f, null);
            // Undone by BlockInput(false) in Close.
            GUIManager.BlockInput(true);

            Plain(gui.CreateText(Loc.T("odin_name"), _panel.transform,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -44f),
                gui.NorseBold, 40, gui.ValheimOrange, true, Color.black, 860f, 52f, false),
                TextAnchor.MiddleCenter);

            // The five pages, the open one marked in orange
            string[] ids = { "odin_tab_welcome", "odin_tab_world",
                "odin_tab_bosses", "odin_tab_more", "odin_tab_last" };
            // Tab i sits at x = -344 + 172i, so the five 166-wide tabs run from -344 to 344 around
            // the centre with 6 units between them.
            for (int i = 0; i < ids.Length; i++)
            {
                // Copied inside the loop because a for-loop variable is shared by all iterations;
                // capturing i would make every listener see its final value 5.
                Page target = (Page)i;
                GameObject tab = gui.CreateButton(Loc.T(ids[i]),
                    _panel.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                    new Vector2(-344f + i * 172f, -100f), 166f, 40f);
                Text label = tab.GetComponentInChildren<Text>();
                if (label != null)
                {
                    label.fontSize = 16;
                    // Only the tab of the page being opened turns orange; the rest keep the
                    // default colour.
                    if (target == page)
                        label.color = gui.ValheimOrange;
                }
                Button btn = tab.GetComponent<Button>();
                btn?.onClick.AddListener(() => Open(target));
            }

            // The page itself, scrollable for a long page
            GameObject scroll = gui.CreateScrollView(_panel.transform, false, true, 8f, 10f,
                gui.ValheimScrollbarHandleColorBlock,
                new Color(0.1568628f, 0.1019608f, 0.0627451f, 1f),
                860f, 470f);
            RectTransform scrollRect = (RectTransform)scroll.transform;
            scrollRect.anchorMin = center;
            scrollRect.anchorMax = center;
            // Centred and lowered by 22 so the 470-high view sits between the tabs and the close
            // button.
            scrollRect.anchoredPosition = new Vector2(0f, -22f);

            ScrollRect sr = scroll.GetComponentInChildren<ScrollRect>();
            // Without a ScrollRect no content exists and Fill is skipped, leaving the page blank.
            _content = sr != null ? sr.content : null;
            if (_content != null)
            {
                VerticalLayoutGroup vlg = _content.GetComponent<VerticalLayoutGroup>()
                    ?? _content.gameObject.AddComponent<VerticalLayoutGroup>();
                vlg.spacing = 10f;
                vlg.padding = new RectOffset(14, 14, 12, 12);
                vlg.childControlWidth = true;
                vlg.childForceExpandWidth = true;
                vlg.childControlHeight = true;
                // Children keep their own preferred heights, which Line and Row set from their
                // text.
                vlg.childForceExpandHeight = false;
                ContentSizeFitter fitter = _content.GetComponent<ContentSizeFitter>()
                    ?? _content.gameObject.AddComponent<ContentSizeFitter>();
                // The content then grows to the sum of its rows, which the scroll view needs in
                // order to scroll a long page.
                fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

                // Runs only after the layout group and fitter are in place, so the rows it adds
                // are stacked.
                Fill(page);
            }

            GameObject close = gui.CreateButton(Loc.T("odin_close"),
                _panel.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(0f, 40f), 200f, 44f);
            Button closeButton = close.GetComponent<Button>();
            closeButton?.onClick.AddListener(Close);

            ControllerUi.Focus(_panel);
        }

        private static readonly Color Green = new Color(0.55f, 0.95f, 0.55f, 1f);
        private static readonly Color Grey = new Color(0.62f, 0.62f, 0.62f, 1f);

        // A line on a page. Plain word-wrapped text with rich text on, and a
        // line can be as long as its sentence without being cut off.
        private static void Plain(GameObject go, TextAnchor anchor)
        {
            // Only Text components are changed; other objects pass untouched.
            Text text = go.GetComponent<Text>();
            if (text != null)
            {
                text.alignment = anchor;
                text.supportRichText = true;
                text.horizontalOverflow = HorizontalWrapMode.Wrap;
                text.verticalOverflow = VerticalWrapMode.Overflow;
            }
        }

        /// <summary>
        /// A line of the book, deep enough to hold its whole sentence.
        /// The rows are separate layout children, so the 'ContentSizeFitter' grows
        /// the book with every row instead of drawing lines over each other.
        /// </summary>
        private static Text Line(string body, int size, Color colour)
        {
            GUIManager gui = GUIManager.Instance;
            GameObject go = gui.CreateText(body, _content,
                new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero,
                gui.AveriaSerifBold, size, colour, true, Color.black, 800f, 30f, false);
            Plain(go, TextAnchor.UpperLeft);
            LayoutElement element = go.AddComponent<LayoutElement>();
            Text text = go.GetComponent<Text>();
            // The text's preferred height is measured with wrapping at its 800 width, plus 6 of
            // margin, and is never under 28.
            element.preferredHeight = Mathf.Max(28f, text.preferredHeight + 6f);
            return text;
        }

        /// <summary>
        /// A row with a button on it. The row is a child of the book, so the
        /// 'ContentSizeFitter' grows the book with it instead of stamping a text 
        /// over the lines above it.
        /// </summary>
        private static void Row(string body, Color colour, string button, Action click)
        {
            GUIManager gui = GUIManager.Instance;
            // A bare object with a RectTransform, so the vertical group lays it out as one child
            // of the content.
            GameObject row = new GameObject("OdinRow", typeof(RectTransform));
            row.transform.SetParent(_content, false);
            HorizontalLayoutGroup h = row.AddComponent<HorizontalLayoutGroup>();
            h.spacing = 10f;
            h.childControlWidth = true;
            h.childForceExpandWidth = false;
            h.childControlHeight = true;
            h.childForceExpandHeight = false;
            h.childAlignment = TextAnchor.MiddleLeft;

            GameObject go = gui.CreateText(body, row.transform,
                new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), Vector2.zero,
                gui.AveriaSerifBold, 17, colour, true, Color.black, 640f, 30f, false);
            Plain(go, TextAnchor.MiddleLeft);
            Text text = go.GetComponent<Text>();
            LayoutElement el = go.AddComponent<LayoutElement>();
            // With a button the text takes 650, so 650 + 10 spacing + 130 for the button fills
            // about the 800 of a plain line.
            el.preferredWidth = button != null ? 650f : 800f;
            el.flexibleWidth = 1f;
            el.preferredHeight = Mathf.Max(30f, text.preferredHeight + 4f);

            LayoutElement rowEl = row.AddComponent<LayoutElement>();
            // At least 40 so the 36-high button fits, or the text's height plus 8 when it wraps to
            // more lines.
            rowEl.preferredHeight = Mathf.Max(40f, text.preferredHeight + 8f);

            if (button != null)
            {
                GameObject wake = gui.CreateButton(button, row.transform,
                    new Vector2(1f, 0.5f), new Vector2(1f, 0.5f), Vector2.zero, 130f, 36f);
                LayoutElement wakeEl = wake.AddComponent<LayoutElement>();
                wakeEl.preferredWidth = 130f;
                wakeEl.preferredHeight = 36f;
                Button btn = wake.GetComponent<Button>();
                // The wrapping lambda tolerates a null click.
                btn?.onClick.AddListener(() => click?.Invoke());
            }
        }

        /// <summary>
        /// The hex colours are the same shades as the Green and Grey fields.
        /// </summary>
        private static string Mark(bool on)
            => on ? "<color=#8CF28C>" + Loc.T("odin_on") + "</color>"
                  : "<color=#9E9E9E>" + Loc.T("odin_off") + "</color>";

        private static void Fill(Page page)
        {
            GUIManager gui = GUIManager.Instance;
            Color words = gui.ValheimBeige;
            switch (page)
            {
                case Page.Welcome:
                    Line(Loc.T("odin_welcome", Guide.FeatureCount().ToString(CultureInfo.InvariantCulture)),
                        19, words);

                    Line(Loc.T("odin_welcome_pages"), 17, Grey);
                    break;

                case Page.World:
                    Line(Loc.T("odin_world_head", Guide.FeatureCount().ToString(CultureInfo.InvariantCulture)),
                        18, words);

                    // One row per feature, with its on or off mark in front of its localized name.
                    foreach (OdinStones.Wake wake in OdinStones.Wakes)
                        Row(Mark(OdinStones.Awake(wake)) + "   "
                            + Loc.T("odin_wake_" + wake.Id), words, null, null);

                    Line(Loc.T("odin_world_launcher"), 16, Grey);
                    break;

                case Page.Champions:
                    Line(Loc.T("odin_bosses_head"), 18, words);

                    foreach (OdinStones.Champion boss in OdinStones.Champions)
                    {
                        bool beaten = OdinStones.Beaten(boss.Gate);
                        string gate = Localization.instance.Localize(boss.GateName);
                        // Two lines per boss: its name, then its own on mark and whether its gate
                        // boss is beaten.
                        string state = Mark(OdinStones.ChampionOn(boss)) + "   "
                            + (beaten ? "<color=#8CF28C>" + Loc.T("odin_gate_open", gate) + "</color>"
                                      : "<color=#9E9E9E>" + Loc.T("odin_gate_shut", gate) + "</color>");
                        Row(Loc.T("odin_boss_" + boss.Id) + "\n" + state, words,
                            null, null);
                    }
                    break;

                case Page.More:
                {
                    // Read once per fill; a player sees the same rows with no button.
                    bool admin = AdminPanel.CanChangeServer();
                    Line(Loc.T("odin_more_head"), 18, words);
                    Line(Loc.T(admin ? "odin_more_admin" : "odin_more_player"), 16, Grey);

                    int shown = 0;
                    foreach (OdinStones.Wake wake in OdinStones.Wakes)
                    {
                        // Only features still off are listed.
                        if (OdinStones.Awake(wake))
                            continue;
                        shown++;
                        OdinStones.Wake picked = wake;
                        Row(Loc.T("odin_wake_" + wake.Id), words,
                            admin ? Loc.T("odin_turn_on") : null,
                            () =>
                            {
                                foreach (string path in picked.Keys)
                                {
                                    // Each key holds a section and a name split by '|', and both
                                    // are turned on with the feature's shared Value; a key needs
                                    // at least one '|'.
                                    string[] told = path.Split('|');
                                    AdminPanel.TurnOn(told[0], told[1], picked.Value);
                                }
                                Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                                    Loc.T("odin_turned_on"));
                                // Redraws the page so the feature just turned on can drop off the
                                // list.
                                Open(Page.More);
                            });
                    }
                    // No row shown means every feature is already on.
                    if (shown == 0)
                        Line(Loc.T("odin_more_none"), 17, Green);
                    break;
                }

                case Page.Last:
                {
                    // The last entry of Champions is the final boss, so the array must not be
                    // empty.
                    OdinStones.Champion last = OdinStones.Champions[OdinStones.Champions.Length - 1];
                    Line(Loc.T("odin_last"), 19, words);

                    // Three states in order: the boss is off, with a wake button for an admin; its
                    // gate is beaten, so it can be fought; otherwise a count of the seven listed
                    // bosses not yet beaten.
                    if (!OdinStones.ChampionOn(last))
                    {
                        Line(Loc.T("odin_last_asleep"), 17, Grey);
                        if (AdminPanel.CanChangeServer())
                            Row(Loc.T("odin_last_wake"), words, Loc.T("odin_turn_on"), () =>
                            {
                                // Turns the last boss on directly by its section and name, then
                                // reopens this page to show its new state.
                                AdminPanel.TurnOn("0 - Features", "Red One boss", "true");
                                Open(Page.Last);
                            });
                        break;
                    }

                    if (OdinStones.Beaten(last.Gate))
                    {
                        Line(Loc.T("odin_last_ready"), 18, new Color(1f, 0.45f, 0.3f, 1f));
                        break;
                    }

                    int waiting = 0;
                    foreach (string needed in new[] { "defeated_eikthyr", "defeated_gdking",
                        "defeated_bonemass", "defeated_dragon", "defeated_goblinking",
                        "defeated_queen", "defeated_fader" })
                        if (!OdinStones.Beaten(needed)) waiting++;
                    // With four of the seven beaten the text gets 3.
                    Line(Loc.T("odin_last_wait", waiting.ToString(CultureInfo.InvariantCulture)),
                        17, words);
                    break;
                }
            }
        }

        // Escape, B or death closes the book
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Update")]
        private static void Keys(Player __instance)
        {
            // The postfix runs on every Player each frame, so it acts only for the local player
            // while the book is open.
            if (_panel == null || __instance != Player.m_localPlayer)
                return;
            if (CysaRa.Keys.ZDown(KeyCode.Escape) || CysaRa.Keys.ButtonDown("JoyButtonB")
                || __instance.IsDead())
                Close();
        }
    }
}
