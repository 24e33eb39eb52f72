/*
 * Keeps the player's list of heard legendary rumours and shows it in three places: a wooden panel
 * opened from a button on the large map, a hover box over rumour pins on that map, and a page
 * inserted into the Compendium. The heard ids are stored as one comma-separated string in the
 * player's custom data, and older tutorial-style seen flags are added to it when found. HeardBy is
 * the single source of the list. Write turns it into headings, lines and buttons for the panel,
 * and Entry formats one rumour for the panel, the hover box and the Compendium alike. A
 * Minimap.Update postfix shows the map button and drives the hover box every frame, using a pin
 * list rebuilt at most twice a second, and ZNet.Shutdown clears all of this state.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CysaRa.Content
{
    // A journal of the legendaries the player has heard rumours of. It has three faces: a panel opened from a
    // button on the large map, a hover box over the rumours' map pins, and a page added to the Compendium.
    [HarmonyPatch]
    internal static class RumourJournal
    {
        /// <summary>
        /// Custom-data key whose value is the heard ids in the order they were heard, joined by
        /// commas, for example "a,b,c".
        /// </summary>
        internal const string HeardKey = "MP_rumours_heard";
        /// <summary>
        /// Prefixed to a legend id to form a seen flag that HeardBy checks with HaveSeenTutorial.
        /// </summary>
        private const string SeenPrefix = "mp_rumour_";
        /// <summary>
        /// Seconds between rebuilds of Marked and _heardAny in Refresh.
        /// </summary>
        private const float HoverEvery = 0.5f;

        /// <summary>
        /// The open journal panel. IsOpen, Close and Hover treat a non-null value as "open".
        /// </summary>
        private static GameObject _panel;
        /// <summary>
        /// Scroll content that Line and Button add to. It is null outside Open, so late calls do
        /// nothing.
        /// </summary>
        private static RectTransform _content;
        private static GameObject _first;            // selected when the panel opens, so a controller has a place to start
        /// <summary>
        /// Button placed on the large map's root. OnMap toggles its active state rather than
        /// destroying it.
        /// </summary>
        private static GameObject _mapButton;
        /// <summary>
        /// The Minimap the current button and its parent belong to. When a different Minimap
        /// instance updates, the button is rebuilt for it.
        /// </summary>
        private static Minimap _buttonFor;
        private static GameObject _tip;
        private static RectTransform _tipRect;
        private static Text _tipText;
        private static Legend _tipFor;               // null when the hover box is shut
        /// <summary>
        /// Pairs each heard legend with its pin on the current map. Refresh fills it and Hover
        /// reads it.
        /// </summary>
        private static readonly List<KeyValuePair<Legend, Minimap.PinData>> Marked = new List<KeyValuePair<Legend, Minimap.PinData>>();
        // Marked is rebuilt every half second rather than every frame, since finding each rumour's pin is not free.
        private static float _nextMarks;
        /// <summary>
        /// Set after the first Warn. Reset does not clear it, so only one warning is logged for the
        /// whole session.
        /// </summary>
        private static bool _warned;
        /// <summary>
        /// The heard-anything result from the last Refresh, returned between refreshes.
        /// </summary>
        private static bool _heardAny;

        /// <summary>
        /// True only while the map button exists and is switched on.
        /// </summary>
        internal static bool MapButtonShown { get { return _mapButton != null && _mapButton.activeSelf; } }

        internal static bool IsOpen { get { return _panel != null; } }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static void Reset()
        {
            // Leaving the world must not leave the journal drawn on the main menu, and the object is about to go.
            Close();
            // Clearing the marks and the timer makes the first map update in the next world
            // rebuild them at once.
            Marked.Clear();
            _nextMarks = 0f;
            // Forces the hover box to rewrite its text the next time it points at a legend.
            _tipFor = null;
        }

        /// <summary>
        /// Adds one id to the player's heard list, keeping the order heard and skipping ids already
        /// present under an ordinal comparison.
        /// </summary>
        internal static void Heard(Player player, string id)
        {
            // A comma would split the id into two entries on the next read, so such ids are
            // refused.
            if (player == null || string.IsNullOrEmpty(id) || id.IndexOf(',') >= 0) return;
            string list;
            // An empty or missing list becomes "", whose split yields one empty part that can
            // never match the non-empty id.
            string have = player.m_customData.TryGetValue(HeardKey, out list) ? list : "";
            foreach (string part in have.Split(','))
            {
                if (string.Equals(part, id, StringComparison.Ordinal)) return;
            }
            // For example, "a,b" plus "c" gives "a,b,c", and an empty list plus "c" gives just
            // "c".
            player.m_customData[HeardKey] = have.Length > 0 ? have + "," + id : id;
        }

        // The rumours a player has heard: those in the player's own list, in its order, and then any whose seen flag
        // is set but which never made it into the list. Those are written back into the list.
        internal static List<Legend> HeardBy(Player player) { return HeardBy(player, true); }

        /// <summary>
        /// Builds the list in two passes, list order first and then flags, and filters it at the
        /// end. Map code calls this with dig false and the panel and Compendium call it with dig
        /// true.
        /// </summary>
        private static List<Legend> HeardBy(Player player, bool dig)
        {
            List<Legend> heard = new List<Legend>();
            // With rumours turned off, every caller sees an empty list, so the button, hover box
            // and Compendium page all stay away.
            if (player == null || !LegendRumours.On) return heard;

            // Every legendary there is to hear of, by id.
            Dictionary<string, Legend> pool = new Dictionary<string, Legend>(StringComparer.Ordinal);
            // When two legends share an id, the first one met is kept.
            foreach (Legend legend in SupporterLegendaries.All)
                if (legend != null && !String.IsNullOrEmpty(legend.Id) && !pool.ContainsKey(legend.Id)) pool[legend.Id] = legend;

            // Tracks ids already added so that a repeated or flagged id appears only once.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            string list;
            if (player.m_customData.TryGetValue(HeardKey, out list) && !string.IsNullOrEmpty(list))
            {
                foreach (string id in list.Split(','))
                {
                    Legend legend;
                    // Empty parts, ids with no matching legend, and repeats are skipped. For
                    // "b,x,b" with x unknown, the result is just b.
                    if (id.Length > 0 && pool.TryGetValue(id, out legend) && seen.Add(id)) heard.Add(legend);
                }
            }

            // The second pass picks up flagged legends missing from the stored list and appends
            // them after the listed ones.
            foreach (KeyValuePair<string, Legend> pair in pool)
            {
                if (seen.Contains(pair.Key)) continue;
                if (!player.HaveSeenTutorial(SeenPrefix + pair.Key)) continue;
                seen.Add(pair.Key);
                heard.Add(pair.Value);
                // Writing the id back means the next call finds it in the first pass, in a fixed
                // place.
                Heard(player, pair.Key);
            }

            // With dig, drop those that have no home; otherwise drop those marked homeless.
            heard.RemoveAll(delegate (Legend legend)
            {
                return dig ? LegendRumours.Home(legend) == null : LegendRumours.Homeless(legend);
            });
            return heard;
        }

        /// <summary>
        /// Uses the dig-false filter, the same one the map's Refresh applies.
        /// </summary>
        internal static bool Any(Player player) { return HeardBy(player, false).Count > 0; }

        /// <summary>
        /// Falls back to the biome enum name when the looked-up name is empty or starts with "$" or
        /// "[".
        /// </summary>
        private static string LandName(Heightmap.Biome land)
        {
            string name = SagaRecord.LandName(land);
            if (!string.IsNullOrEmpty(name) && !name.StartsWith("$", StringComparison.Ordinal) &&
                !name.StartsWith("[", StringComparison.Ordinal)) return name;
            return land.ToString();
        }

        // One rumour's entry: its name, whether it was found, its land, where the rumour came from, and the rumour.
        internal static string Entry(Legend legend, LegendHome home, Player player, bool found)
        {
            // Builds rich text. The name and the found state share the first line, and the land,
            // the source and the italic rumour each take a line of their own.
            StringBuilder text = new StringBuilder();
            text.Append("<color=#ffcc55>").Append(SupporterLegendaries.NameOf(legend)).Append("</color>   ");
            text.Append(found ? "<color=#a5d67a>" + Loc.T("rumourbook_found") + "</color>"
                              : "<color=#9a8f7a>" + Loc.T("rumourbook_missing") + "</color>");
            // Entry reads home.Land, player.transform and legend directly, so callers pass
            // non-null values. Every caller skips legends whose home is null.
            text.Append('\n').Append(Loc.T("rumourbook_land", LandName(home.Land)));
            text.Append('\n').Append(Loc.T("rumourbook_from", Loc.T("rumourbook_kind_" + LegendRumours.FromKind(home)), LegendRumours.Place(home)));
            // The rumour text is given the player's current position.
            text.Append('\n').Append("<i>").Append(LegendRumours.Rumour(legend, home, player.transform.position)).Append("</i>");
            return text.ToString();
        }

        // Writes the journal through the given heading, line and button writers; before runs ahead of each
        // show-on-map press.
        internal static void Write(Player player, Action<string> heading, Action<string> line, Action<string, Action> button, Action before)
        {
            // Order of output: title, then either the none line or a count line, a hint line, and
            // one block per legend with a home.
            heading(Loc.T("rumourbook_title"));
            List<Legend> heard = HeardBy(player);
            if (heard.Count == 0) { line(Loc.T("rumourbook_none")); return; }
            HashSet<string> found = LegendFinds.FoundBy(player);
            // Counts heard legends whose id is in the found set. For example, 3 heard with 1 of
            // them found gives rumourbook_count(3, 1).
            int won = 0;
            foreach (Legend legend in heard) if (found.Contains(legend.Id)) won++;
            line(Loc.T("rumourbook_count", heard.Count, won));
            line("<color=#9a8f7a>" + Loc.T(LegendRumours.Mapped ? "rumourbook_hint_map" : "rumourbook_hint") + "</color>");
            foreach (Legend legend in heard)
            {
                // HeardBy with dig already dropped legends without a home. This check repeats it
                // in case a home is gone by now.
                LegendHome home = LegendRumours.Home(legend);
                if (home == null) continue;
                line(" ");
                line(Entry(legend, home, player, found.Contains(legend.Id)));
                if (LegendRumours.Mapped)
                {
                    // Each button's delegate holds its own legend.
                    Legend chosen = legend;
                    // Open passes Close as before, so the panel is gone before the map shows the
                    // pin.
                    button(Loc.T("rumourbook_show"), delegate { if (before != null) before(); ShowOnMap(chosen); });
                }
            }
        }

        private static void ShowOnMap(Legend legend)
        {
            // Says so when the rumour could not be put back on the map: with nothing to show for the press, the
            // first guess is that it broke.
            Player player = Player.m_localPlayer;
            // The centre message appears only when ShowAgain reports false and a local player
            // exists. A thrown exception goes to Warn instead.
            try { if (!LegendRumours.ShowAgain(legend) && player != null) player.Message(MessageHud.MessageType.Center, Loc.T("rumourbook_show_fail")); }
            catch (Exception ex) { Warn("could not put a rumour back on the map", ex); }
        }

        internal static void Open()
        {
            Player player = Player.m_localPlayer;
            // Does nothing on a headless server, with no local player, with no custom GUI layer,
            // or with rumours off.
            if (GUIManager.IsHeadless() || player == null || GUIManager.CustomGUIFront == null || !LegendRumours.On) return;
            // Closing first means opening again replaces the panel rather than stacking a second
            // one, and it keeps BlockInput calls paired.
            Close();
            // Only one book open at a time.
            if (SagaBook.IsOpen) SagaBook.Close();
            // The large map goes back to the small one, so it does not sit over the panel.
            Minimap map = Minimap.instance;
            if (map != null && map.m_mode == Minimap.MapMode.Large) map.SetMapMode(Minimap.MapMode.Small);

            try
            {
                GUIManager ui = GUIManager.Instance;
                Vector2 mid = new Vector2(0.5f, 0.5f);
                _panel = ui.CreateWoodpanel(GUIManager.CustomGUIFront.transform, mid, mid, Vector2.zero, 880f, 680f);
                // Closer watches every frame for reasons to shut the panel.
                _panel.AddComponent<Closer>();
                PanelScale.Attach((RectTransform)_panel.transform, new Vector2(880f, 680f));
                PanelScale.KeepOnScreen((RectTransform)_panel.transform);
                // Paired with BlockInput(false) in Close, which every exit path reaches, including
                // the catch below.
                GUIManager.BlockInput(true);
                _first = null;

                Text title = ui.CreateText(Loc.T("rumourbook_title"), _panel.transform, mid, mid, new Vector2(0f, 300f),
                    ui.NorseBold, 32, ui.ValheimOrange, true, Color.black, 600f, 44f, false).GetComponent<Text>();
                if (title != null) title.alignment = TextAnchor.MiddleCenter;

                GameObject close = ui.CreateButton(Loc.T("rumourbook_close"), _panel.transform, mid, mid,
                    new Vector2(370f, 300f), 100f, 38f);
                close.GetComponent<Button>()?.onClick.AddListener(delegate { Close(); });
                // Close is the first control selected unless something below changes _first.
                _first = close;

                // The entries go in a scroll view below the title.
                GameObject scroll = ui.CreateScrollView(_panel.transform, false, true, 8f, 10f,
                    ui.ValheimScrollbarHandleColorBlock, new Color(0.1568628f, 0.1019608f, 0.0627451f, 1f), 820f, 560f);
                RectTransform scrollRect = (RectTransform)scroll.transform;
                scrollRect.anchorMin = mid;
                scrollRect.anchorMax = mid;
                scrollRect.anchoredPosition = new Vector2(0f, -30f);
                ScrollRect scrolls = scroll.GetComponentInChildren<ScrollRect>();
                // Lines and buttons are only added once this content rect exists. Without it the
                // panel keeps just its title and close button.
                _content = scrolls != null ? scrolls.content : null;
                if (_content == null) return;

                // Lines stack top to bottom at the content's width, and the content grows with them.
                VerticalLayoutGroup layout = _content.GetComponent<VerticalLayoutGroup>() ?? _content.gameObject.AddComponent<VerticalLayoutGroup>();
                layout.spacing = 4f;
                layout.padding = new RectOffset(14, 14, 10, 10);
                layout.childControlWidth = true;
                layout.childForceExpandWidth = true;
                layout.childControlHeight = true;
                layout.childForceExpandHeight = false;
                (_content.GetComponent<ContentSizeFitter>() ?? _content.gameObject.AddComponent<ContentSizeFitter>()).verticalFit =
                    ContentSizeFitter.FitMode.PreferredSize;

                Write(player, delegate (string value) { Line(value, 22, true); },
                    delegate (string value) { Line(value, 16, false); }, Button, Close);

                // Start at the top.
                if (scrolls != null) scrolls.verticalNormalizedPosition = 1f;

                if (_first != null && EventSystem.current != null) EventSystem.current.SetSelectedGameObject(_first);
                ControllerUi.Focus(_panel);
            }
            catch (Exception ex) { Warn("could not open the rumour journal", ex); Close(); }
        }

        /// <summary>
        /// Safe to call at any time. Input is unblocked only when a panel actually existed, so
        /// repeated calls never unbalance BlockInput.
        /// </summary>
        internal static void Close()
        {
            if (_panel != null)
            {
                // Destroying the panel also destroys its Closer, the title, the buttons and every
                // line in the content.
                UnityEngine.Object.Destroy(_panel);
                _panel = null;
                _content = null;
                _first = null;
                // Undoes the BlockInput(true) from Open.
                GUIManager.BlockInput(false);
            }
        }

        // One wrapped line of text in the panel's scroll content.
        private static void Line(string value, int size, bool heading)
        {
            // The layout group sets the final size. The 780 by 24 given here is only the starting
            // size.
            if (_content == null) return;
            GUIManager m = GUIManager.Instance;
            Text text = m.CreateText(value ?? "", _content, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero,
                heading ? m.NorseBold : m.AveriaSerif, size, heading ? m.ValheimOrange : m.ValheimBeige, true, Color.black,
                780f, 24f, false).GetComponent<Text>();
            if (text != null)
            {
                text.alignment = TextAnchor.UpperLeft;
                text.horizontalOverflow = HorizontalWrapMode.Wrap;
                text.verticalOverflow = VerticalWrapMode.Overflow;
                text.supportRichText = true;
            }
        }

        /// <summary>
        /// Adds a fixed-size button to the scroll content that runs the action when clicked.
        /// </summary>
        private static void Button(string value, Action action)
        {
            if (_content == null) return;
            GameObject button = GUIManager.Instance.CreateButton(value, _content, new Vector2(0f, 1f), new Vector2(0f, 1f),
                Vector2.zero, 300f, 34f);
            LayoutElement layout = button.GetComponent<LayoutElement>() ?? button.AddComponent<LayoutElement>();
            // A fixed height and width, so the layout group neither stretches nor squeezes the button.
            layout.minHeight = 34f;
            layout.preferredHeight = 34f;
            layout.preferredWidth = 300f;
            layout.flexibleWidth = 0f;
            Text text = button.GetComponentInChildren<Text>();
            if (text != null) text.fontSize = 15;
            // Routing the click through a delegate keeps the caller's action as given, for example
            // ShowOnMap preceded by Close.
            button.GetComponent<Button>()?.onClick.AddListener(delegate { action(); });
        }

        // ---------------------------------------------------------------- the map

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Minimap), "Update")]
        private static void OnMap(Minimap __instance)
        {
            // Runs after every Minimap.Update. The catch hides the hover box so a failure does not
            // leave it stuck on screen.
            try
            {
                // Only the live Minimap.instance in large mode counts, so a leftover map object
                // cannot show the button.
                bool large = __instance != null && __instance == Minimap.instance && __instance.m_mode == Minimap.MapMode.Large;
                Player player = Player.m_localPlayer;
                // Refresh runs only when the other conditions hold, so the throttle timer advances
                // only while the large map is open.
                bool shown = large && player != null && LegendRumours.On && Refresh(__instance, player);
                // Rebuilt when missing or when this is a new map instance.
                if (shown && (_mapButton == null || _buttonFor != __instance)) BuildButton(__instance);
                if (_mapButton != null && _mapButton.activeSelf != shown) _mapButton.SetActive(shown);
                // Hover is called even when off, so that it can hide the box.
                Hover(__instance, large && shown && LegendRumours.Mapped, player);
            }
            catch (Exception ex) { Warn("tripped up on the map", ex); if (_tip != null) _tip.SetActive(false); }
        }

        // The map's pin list and its screen-to-world conversion, looked up by name.
        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> MapPins = SafeAccess.FieldRef<Minimap, List<Minimap.PinData>>("m_pins");
        /// <summary>
        /// Either lookup may be null, and Hover then skips picking a pin. ScreenToWorldPoint
        /// converts the mouse position to a world point.
        /// </summary>
        private static readonly Func<Minimap, Vector3, Vector3> MapPoint = SafeAccess.Call<Func<Minimap, Vector3, Vector3>>(typeof(Minimap), "ScreenToWorldPoint");

        /// <summary>
        /// Returns whether the player has heard of anything. It rebuilds the marks only when the
        /// interval is up and otherwise returns the last answer.
        /// </summary>
        private static bool Refresh(Minimap map, Player player)
        {
            // For example, a refresh at 10.2 s sets the next one to 10.7 s, and calls in between
            // return the cached value.
            if (Time.unscaledTime < _nextMarks) return _heardAny;
            _nextMarks = Time.unscaledTime + HoverEvery;
            Marked.Clear();
            List<Legend> heard = HeardBy(player, false);
            _heardAny = heard.Count > 0;
            // Pins are only looked for when rumours are mapped. Otherwise Marked stays empty and
            // no hover box appears.
            if (LegendRumours.Mapped)
                foreach (Legend legend in heard)
                {
                    Minimap.PinData pin = LegendRumours.PinOf(map, legend);
                    if (pin != null) Marked.Add(new KeyValuePair<Legend, Minimap.PinData>(legend, pin));
                }
            return _heardAny;
        }

        private static void BuildButton(Minimap map)
        {
            // Rebuilt with no null check on the old one beyond this line, so there is only ever
            // one button.
            if (_mapButton != null) { UnityEngine.Object.Destroy(_mapButton); _mapButton = null; }  // one left from an earlier map
            _buttonFor = map;
            // _buttonFor is already set, so a missing large root leaves no button, and OnMap tries
            // again on later frames.
            if (map.m_largeRoot == null || GUIManager.Instance == null) return;
            Vector2 top = new Vector2(1f, 1f);
            _mapButton = GUIManager.Instance.CreateButton(Loc.T("rumourbook_open"), map.m_largeRoot.transform,
                top, top, new Vector2(-120f, -70f), 190f, 36f);
            _mapButton.name = "CysaRaRumourJournal";
            _mapButton.GetComponent<Button>()?.onClick.AddListener(delegate { Open(); });
            Text text = _mapButton.GetComponentInChildren<Text>();
            if (text != null) text.fontSize = 15;
        }

        /// <summary>
        /// Finds the marked pin nearest the cursor within a pick radius, then shows, fills and
        /// places the box. It clears everything when no pin is near.
        /// </summary>
        private static void Hover(Minimap map, bool on, Player player)
        {
            Legend point = null;
            // No hover box while the journal panel is open.
            if (on && MapPoint != null && Marked.Count > 0 && _panel == null)
            {
                Vector3 at = MapPoint(map, Input.mousePosition);
                // The pick radius grows with zoom. For example, m_removeRadius 10 and LargeZoom
                // 0.5 give 10 world units. A pin is picked only when it is closer than the best
                // distance so far.
                float best = map.m_removeRadius * (map.LargeZoom * 2f);
                List<Minimap.PinData> all = MapPins != null ? MapPins(map) : null;
                foreach (KeyValuePair<Legend, Minimap.PinData> mark in Marked)
                {
                    Minimap.PinData pin = mark.Value;
                    // Marked can be up to half a second old, so pins removed from the map since
                    // then are skipped.
                    if (pin == null || (all != null && !all.Contains(pin))) continue;  // pins no longer on the map
                    // Pins whose icon is hidden or missing cannot be pointed at.
                    if (pin.m_uiElement == null || !pin.m_uiElement.gameObject.activeInHierarchy) continue;
                    float distance = Utils.DistanceXZ(at, pin.m_pos);
                    if (distance < best) { best = distance; point = mark.Key; }
                }
            }

            if (point == null)
            {
                _tipFor = null;
                if (_tip != null && _tip.activeSelf) _tip.SetActive(false);
                return;
            }
            // A box parented to an earlier map's root is rebuilt. Clearing _tipFor makes the new
            // box get its text.
            if (_tip == null || _tip.transform.parent != map.m_largeRoot.transform) { BuildTip(map); _tipFor = null; }
            if (_tip == null) return;

            // The text and size are rebuilt only when the pointed legend changes, not every frame.
            if (!ReferenceEquals(_tipFor, point))
            {
                _tipFor = point;
                LegendHome home = LegendRumours.Home(point);
                if (home == null) { _tip.SetActive(false); return; }
                _tipText.text = Entry(point, home, player, LegendFinds.FoundBy(player).Contains(point.Id));
                // The box is sized to its text.
                float height = LayoutUtility.GetPreferredHeight(_tipText.rectTransform);
                // For example, text 100 high gives a box 120 high. Short text still gets at least
                // 40.
                _tipRect.sizeDelta = new Vector2(440f, Mathf.Max(40f, height + 20f));
            }
            if (!_tip.activeSelf) _tip.SetActive(true);
            // Drawn last among its siblings so that it sits over the pins.
            _tip.transform.SetAsLastSibling();          // over the pins
            Place(map);
        }

        private static void BuildTip(Minimap map)
        {
            // Any earlier box is destroyed, so at most one exists.
            if (_tip != null) { UnityEngine.Object.Destroy(_tip); _tip = null; }
            if (map.m_largeRoot == null || GUIManager.Instance == null) return;
            GUIManager ui = GUIManager.Instance;

            // The box and its label do not take raycasts, so clicks still reach the map beneath.
            _tip = new GameObject("CysaRaRumourTip", typeof(RectTransform), typeof(Image));
            _tip.transform.SetParent(map.m_largeRoot.transform, false);
            _tipRect = (RectTransform)_tip.transform;
            _tipRect.anchorMin = new Vector2(0.5f, 0.5f);
            _tipRect.anchorMax = new Vector2(0.5f, 0.5f);
            _tipRect.pivot = new Vector2(0f, 1f);
            _tipRect.sizeDelta = new Vector2(440f, 120f);
            Image panel = _tip.GetComponent<Image>();
            panel.color = new Color(0.06f, 0.04f, 0.02f, 0.88f);
            panel.raycastTarget = false;

            // Pivoted at its top centre at x = 220 with width 416, the label spans 12 to 428 of
            // the 440-wide box, a 12-unit margin on each side.
            GameObject label = ui.CreateText("", _tip.transform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(220f, -10f), ui.AveriaSerif, 16, ui.ValheimBeige, true, Color.black, 416f, 24f, false);
            label.transform.GetComponent<RectTransform>().pivot = new Vector2(0.5f, 1f);
            _tipText = label.GetComponent<Text>();
            _tipText.alignment = TextAnchor.UpperLeft;
            _tipText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _tipText.verticalOverflow = VerticalWrapMode.Overflow;
            _tipText.supportRichText = true;
            _tipText.raycastTarget = false;
            // Starts hidden. Hover switches it on once it has text.
            _tip.SetActive(false);
        }

        // The box sits beside the cursor and opens toward the middle of the screen, so it stays on screen near
        // the edges.
        private static void Place(Minimap map)
        {
            // The cursor is converted into the large root's local space, where the box's
            // localPosition is measured.
            RectTransform root = map.m_largeRoot.transform as RectTransform;
            if (root == null) return;
            Canvas canvas = _tip.GetComponentInParent<Canvas>();
            // For an overlay canvas the conversion needs a null camera. Other render modes use the
            // canvas camera.
            Camera camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;

            Vector3 mouse = Input.mousePosition;
            Vector2 local;
            // If the point cannot be mapped, the box keeps its last place.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(root, mouse, camera, out local)) return;

            // For example, on a 1920-wide screen a cursor past x = 1152 counts as right. On a
            // 1080-high screen one below y = 432 counts as low.
            bool right = mouse.x > Screen.width * 0.6f;
            bool low = mouse.y < Screen.height * 0.4f;
            // The pivot corner nearest the cursor is anchored 24 units away from it, so the box
            // grows away from the near edges.
            _tipRect.pivot = new Vector2(right ? 1f : 0f, low ? 0f : 1f);
            _tipRect.localPosition = new Vector3(local.x + (right ? -24f : 24f), local.y + (low ? 24f : -24f), 0f);
        }

        // ------------------------------------------------------------ compendium

        [HarmonyPostfix]
        [HarmonyPatch(typeof(TextsDialog), "UpdateTextsList")]
        private static void Compendium(List<TextsDialog.TextInfo> ___m_texts)
        {
            // Runs after TextsDialog.UpdateTextsList and adds the journal page to its m_texts
            // list. Nothing is added when there is no player, rumours are off, or nothing has been
            // heard.
            try
            {
                Player player = Player.m_localPlayer;
                if (___m_texts == null || player == null || !LegendRumours.On) return;
                List<Legend> heard = HeardBy(player);
                if (heard.Count == 0) return;

                HashSet<string> found = LegendFinds.FoundBy(player);
                StringBuilder body = new StringBuilder();
                // The Compendium page has no buttons. Only the hint text differs by whether
                // rumours are mapped.
                body.Append(Loc.T(LegendRumours.Mapped ? "rumourbook_hint_map" : "rumourbook_hint"));
                foreach (Legend legend in heard)
                {
                    LegendHome home = LegendRumours.Home(legend);
                    if (home == null) continue;
                    body.Append("\n\n").Append(Entry(legend, home, player, found.Contains(legend.Id)));
                }

                // Second in the list, just after the first entry.
                int at = Mathf.Min(1, ___m_texts.Count);
                ___m_texts.Insert(at, new TextsDialog.TextInfo(Loc.T("rumourbook_title"), body.ToString()));
            }
            catch (Exception ex) { Warn("could not add the rumours to the compendium", ex); }
        }

        // Logs the first thing that breaks inside the journal, then stays quiet.
        private static void Warn(string what, Exception ex)
        {
            // Warn is shared by the map, the panel, the Compendium and show-on-map, so after the
            // first failure anywhere, later ones go unlogged.
            if (_warned) return;
            _warned = true;
            Plugin.Log.LogWarning("Rumour journal " + what + ". Everything else carries on, and this is only logged once. " + ex.Message);
        }

        /// <summary>
        /// Lives on the panel and closes the journal when the player is gone or dead, when cancel
        /// is pressed, or when rumours are turned off.
        /// </summary>
        private sealed class Closer : MonoBehaviour
        {
            private void Update()
            {
                Player player = Player.m_localPlayer;
                if (player == null || player.IsDead() || ControllerUi.CancelPressed() || !LegendRumours.On) RumourJournal.Close();
            }
        }
    }
}
