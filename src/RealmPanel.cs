/*
 * Builds a wooden panel that lists up to eight realms from what Realms last heard, and shows one
 * of them in detail. Open builds the controls on first use, shows the panel, blocks game input,
 * asks Realms for news and renders. Tick closes the panel on cancel or when the player is gone,
 * asks again every ten seconds, and redraws only when Realms.Version differs from the version last
 * drawn. Render fills the row buttons, picks the realm to show through _realm, and writes its
 * name, seat, standing bar, relations and marching bands. A row click goes through Pick, which
 * sets _realm and renders again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    /// <summary>
    ///   The portable lore book's world page. It draws nothing the player has not earned with their
    ///   own eyes: the page is empty until they have stood at a hearth and heard what the jarls
    ///   brought back, and then it is what was heard. A jarl's name and where he sits are lore any
    ///   visitor spoke of, with a bearing from here; what the realm is doing to the others and the
    ///   bands it has marching are shown beside them.
    /// </summary>
    internal static class RealmPanel
    {
        internal static bool IsOpen
        {
            // _panel stays null until the first Open, because Build runs lazily.
            get { return _panel != null && _panel.activeSelf; }
        }

        internal static void Toggle()
        {
            if (IsOpen)
            {
                Close();
            }
            else
            {
                Open();
            }
        }

        internal static void Open()
        {
            // On a headless server, without a local player, or before the front GUI canvas exists,
            // nothing is built and the call just returns.
            if (GUIManager.IsHeadless() || Player.m_localPlayer == null || GUIManager.CustomGUIFront == null)
            {
                return;
            }

            // If the realm system is off and no news of it has been heard, the player gets a
            // centred message instead of an empty page.
            if (!Realms.On && !Realms.HeardOn)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, Realms.OffText(), 0, null);
                return;
            }

            // the other books swap with this one
            if (DiplomacyPanel.IsOpen)
            {
                DiplomacyPanel.Close();
            }

            // Build runs once; after that the same panel is only shown or hidden.
            if (_panel == null)
            {
                Build();
            }

            // Input is blocked only when the panel goes from hidden to shown, so each
            // BlockInput(true) pairs with the BlockInput(false) in Close.
            if (!IsOpen)
            {
                _panel.SetActive(true);
                GUIManager.BlockInput(true);
            }

            _shown = -1;
            // The asking clock restarts, so Tick's next ask comes AskEvery seconds after this one.
            _nextAsk = Time.time + AskEvery;
            Realms.Ask();
            Render();
            // Gamepad focus starts on the first realm row.
            ControllerUi.Focus(_panel, Rows[0]);
        }

        internal static void Close()
        {
            // Input is released only for a visible panel, which matches the guard in Open.
            if (_panel != null && _panel.activeSelf)
            {
                _panel.SetActive(false);
                GUIManager.BlockInput(false);
            }
        }

        // The page asks while it is open and redraws when what it heard has changed.
        internal static void Tick()
        {
            if (!IsOpen)
            {
                return;
            }

            if (Player.m_localPlayer == null || ControllerUi.CancelPressed())
            {
                Close();
                return;
            }

            // With AskEvery at 10, a page opened at time 100 asks at 110, 120 and so on for as
            // long as it stays open.
            if (Time.time >= _nextAsk)
            {
                _nextAsk = Time.time + AskEvery;
                Realms.Ask();
            }

            // A report with an unchanged version costs no redraw; Open and Pick render directly
            // instead of waiting for this check.
            if (_shown != Realms.Version)
            {
                Render();
            }
        }

        // --- the page ---

        private static void Build()
        {
            GUIManager gui = GUIManager.Instance;
            Vector2 middle = new Vector2(0.5f, 0.5f);
            // The panel is centred on the front canvas with middle anchors, so every position
            // passed to Text, Button and Block below is an offset from the panel's centre.
            _panel = gui.CreateWoodpanel(GUIManager.CustomGUIFront.transform, middle, middle, Vector2.zero,
                Width, Height, false);
            _panel.name = "CysaRa_Realms";
            PanelScale.Attach(_panel.transform as RectTransform, new Vector2(Width, Height), 0.3f);
            PanelScale.KeepOnScreen(_panel.transform as RectTransform);

            Text(Loc.T("village_realm_title"), new Vector2(0f, 322f), 36, 700f, 48f, gui.NorseBold, gui.ValheimOrange,
                TextAnchor.MiddleCenter);
            _subtitle = Text("", new Vector2(0f, 284f), 17, 900f, 26f, gui.AveriaSerif, gui.ValheimBeige,
                TextAnchor.MiddleCenter);

            // Eight fixed row buttons run down the left column, 58 units apart: row 0 sits at y
            // 225 and row 7 at 225 - 406 = -181, above the Close button at -300.
            for (int i = 0; i < 8; i++)
            {
                // The loop index is copied so each click handler captures its own row; a for loop
                // shares one variable, so capturing i would hand every lambda 8, which Pick
                // rejects.
                int row = i;
                Rows[i] = Button("", new Vector2(-405f, 225f - 58f * i), 250f, 50f, () => Pick(row));
                RowTexts[i] = Rows[i].GetComponentInChildren<Text>();
                if (RowTexts[i] != null)
                {
                    RowTexts[i].supportRichText = true;
                    RowTexts[i].fontSize = 16;
                }
            }

            Button(Loc.T("diplo_close"), new Vector2(-405f, -300f), 180f, 42f, Close);

            // the side's name and seat
            _swatch = Block(new Vector2(-232f, 240f), new Vector2(18f, 40f), Colours[0]);
            _name = Text("", new Vector2(40f, 240f), 30, 520f, 42f, gui.NorseBold, gui.ValheimOrange,
                TextAnchor.MiddleLeft);
            _info = Text("", new Vector2(145f, 165f), 16, 750f, 100f, gui.AveriaSerif, gui.ValheimBeige,
                TextAnchor.UpperLeft);

            // the standing under one roof
            _standing = Text("", new Vector2(-30f, 95f), 17, 400f, 28f, gui.AveriaSerif, gui.ValheimBeige,
                TextAnchor.MiddleLeft);
            Bar(new Vector2(355f, 95f), out _standingFill, out _standingColour);

            // the wars, the truces and the feuds
            _relations = Text("", new Vector2(145f, -20f), 15, 750f, 200f, gui.AveriaSerif, gui.ValheimBeige,
                TextAnchor.UpperLeft);

            // the armies out of earshot
            _marching = Text("", new Vector2(145f, -175f), 15, 750f, 90f, gui.AveriaSerif, gui.ValheimBeige,
                TextAnchor.UpperLeft);

            _how = Text("", new Vector2(145f, -275f), 14, 750f, 70f, gui.AveriaSerif,
                new Color(0.75f, 0.72f, 0.62f, 1f), TextAnchor.UpperLeft);

            // The panel is built hidden, and Open is what shows it.
            _panel.SetActive(false);
        }

        private static Text Text(string value, Vector2 position, int size, float width, float height,
            Font font, Color colour, TextAnchor anchor)
        {
            GameObject go = GUIManager.Instance.CreateText(value, _panel.transform, new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f), position, font, size, colour, true, Color.black, width, height, false);
            Text text = go.GetComponent<Text>();
            if (text != null)
            {
                text.alignment = anchor;
                // Text wraps to the box width, and lines past the box height are cut off instead
                // of spilling over the fields below.
                text.horizontalOverflow = HorizontalWrapMode.Wrap;
                text.verticalOverflow = VerticalWrapMode.Truncate;
                text.supportRichText = true;
            }
            return text;
        }

        private static GameObject Button(string value, Vector2 position, float width, float height, Action action)
        {
            GameObject go = GUIManager.Instance.CreateButton(value, _panel.transform, new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f), position, width, height);
            Button button = go.GetComponent<Button>();
            if (button != null)
            {
                // The Action is wrapped in a lambda because onClick takes a UnityAction.
                button.onClick.AddListener(() => action());
            }
            return go;
        }

        // a flat block: the seat's swatch and the standing drawn as a colour filled along its width
        private static Image Block(Vector2 position, Vector2 size, Color colour)
        {
            GameObject go = new GameObject("CysaRa_RealmBlock", typeof(RectTransform), typeof(Image));
            RectTransform rect = go.transform as RectTransform;
            rect.SetParent(_panel.transform, false);
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;

            Image image = go.GetComponent<Image>();
            image.color = colour;
            // Blocks don't catch raycasts, so the swatch and the bar never swallow clicks meant
            // for the controls.
            image.raycastTarget = false;
            return image;
        }

        private static void Bar(Vector2 position, out RectTransform fill, out Image colour)
        {
            // The dark back is BarWidth by 16. The fill is its child, starts with zero width, and
            // SetBar widens it later.
            Image back = Block(position, new Vector2(BarWidth, 16f), new Color(0.08f, 0.06f, 0.04f, 0.9f));

            GameObject go = new GameObject("CysaRa_RealmFill", typeof(RectTransform), typeof(Image));
            fill = go.transform as RectTransform;
            fill.SetParent(back.transform, false);
            // With the x anchors both at the left edge and the y anchors spanning 0 to 1, the fill
            // always matches the back's height. The left pivot means a wider sizeDelta.x grows it
            // to the right only.
            fill.anchorMin = new Vector2(0f, 0f);
            fill.anchorMax = new Vector2(0f, 1f);
            fill.pivot = new Vector2(0f, 0.5f);
            fill.anchoredPosition = Vector2.zero;
            fill.sizeDelta = new Vector2(0f, 0f);

            colour = go.GetComponent<Image>();
            colour.raycastTarget = false;

            // This thin mark sits at the bar's centre, which is where a standing of 0 lands once
            // Render maps -100..100 onto 0..1.
            Block(position, new Vector2(2f, 22f), new Color(1f, 1f, 1f, 0.6f));
        }

        // One colour per realm: red, blue, gold, green, purple, white, orange, teal.
        internal static readonly Color[] Colours =
        {
            new Color(0.78f, 0.25f, 0.20f, 1f),
            new Color(0.30f, 0.50f, 0.82f, 1f),
            new Color(0.85f, 0.70f, 0.25f, 1f),
            new Color(0.35f, 0.65f, 0.35f, 1f),
            new Color(0.60f, 0.38f, 0.70f, 1f),
            new Color(0.85f, 0.85f, 0.82f, 1f),
            new Color(0.85f, 0.50f, 0.20f, 1f),
            new Color(0.30f, 0.70f, 0.72f, 1f),
        };

        internal static Color ColourOf(int id)
        {
            // Ids outside 0..7 are clamped, so -1 gets red and 12 gets teal; realms past the
            // eighth all share the last colour.
            return Colours[Mathf.Clamp(id, 0, Colours.Length - 1)];
        }

        private static string Hex(Color colour)
        {
            return ColorUtility.ToHtmlStringRGB(colour);
        }

        private static void Pick(int row)
        {
            // Hidden rows carry RowIds of -1, so a click that reaches one does nothing.
            if (row < 0 || row >= 8 || RowIds[row] < 0)
            {
                return;
            }
            _realm = RowIds[row];
            Render();
        }

        internal static string StandingWord(int standing)
        {
            // RealmMath.Tier turns the standing into a tier, which is written with invariant
            // digits into a localisation key: tier 2 reads "village_realm_rank_2".
            return Loc.T("village_realm_rank_" + RealmMath.Tier(standing).ToString(CultureInfo.InvariantCulture));
        }

        // The two sides as the relations it names: peace, a truce running and when it runs out, a
        // war and how long it has run, or a feud.
        private static string StateLine(Realms.Seen side, Realms.Seen other)
        {
            // As the switch reads it, state 1 is war, 2 is truce, 3 is feud, and any other value
            // is peace.
            int state = Realms.SeenState(side.Id, other.Id);
            // since is how many days the state has held, counted up to the day last heard, and
            // never negative.
            int since = Mathf.Max(0, Realms.HeardDay - Realms.SeenSince(side.Id, other.Id));
            string word;
            switch (state)
            {
                case 1:
                    word = Loc.T("village_realm_state_war", since);
                    break;
                case 2:
                    // The truce countdown is 3 - since, with 1 as the floor. A truce begun on day
                    // 10 and heard on day 11 shows 2; heard on day 13 or later it still shows 1.
                    word = Loc.T("village_realm_state_truce", Mathf.Max(1, 3 - since));
                    break;
                case 3:
                    word = Loc.T("village_realm_state_feud");
                    break;
                default:
                    word = Loc.T("village_realm_state_peace");
                    break;
            }
            // The other side's name is wrapped in a rich-text colour tag with that realm's colour.
            return "<color=#" + Hex(ColourOf(other.Id)) + ">" + other.Name + "</color>: " + word;
        }

        private static void Render()
        {
            // The version is recorded first, so Tick won't redraw until Realms.Version moves on.
            _shown = Realms.Version;

            List<Realms.Seen> sides = Realms.Sides;
            // standing counts the sides that have not fallen, for the subtitle.
            int standing = 0;
            foreach (Realms.Seen side in sides)
            {
                if (!side.Fallen)
                {
                    standing++;
                }
            }

            _subtitle.text = Realms.HeardOn ? Loc.T("village_realm_subtitle", standing, Realms.HeardDay) : Realms.OffText();

            Realms.Seen shown = null;
            int rows = 0;
            // Sides past the eighth get no row. The side chosen is the one whose id equals _realm;
            // if none is chosen yet (_realm < 0), the first side is taken.
            foreach (Realms.Seen side in sides)
            {
                if (rows >= 8)
                {
                    break;
                }
                RowIds[rows] = side.Id;
                Rows[rows].SetActive(true);
                if (RowTexts[rows] != null)
                {
                    RowTexts[rows].text = "<color=#" + Hex(ColourOf(side.Id)) + ">" + side.Name + "</color>"
                        + (side.Fallen ? " " + Loc.T("village_realm_fallen_tag") : "");
                }
                // If _realm names an id that isn't among the listed sides, shown stays null and
                // the empty page below is drawn.
                if (_realm == side.Id || (_realm < 0 && shown == null))
                {
                    shown = side;
                }
                rows++;
            }
            // Leftover rows are hidden and marked -1, so Pick ignores them.
            for (; rows < 8; rows++)
            {
                RowIds[rows] = -1;
                Rows[rows].SetActive(false);
            }

            // The empty page shows the first colour, blank fields and a grey bar filled halfway.
            if (shown == null)
            {
                _swatch.color = Colours[0];
                _name.text = Loc.T("village_realm_none");
                _info.text = Realms.HeardOn ? Loc.T("village_realm_none_yet") : "";
                _standing.text = "";
                SetBar(0.5f, new Color(0.5f, 0.5f, 0.5f, 1f));
                _relations.text = "";
                _marching.text = "";
                _how.text = "";
                return;
            }

            // Fixing _realm to the shown id keeps later redraws on the same realm, even when the
            // order of the sides changes.
            _realm = shown.Id;
            _swatch.color = ColourOf(shown.Id);
            _name.text = shown.Name;

            StringBuilder info = new StringBuilder();
            info.Append(Loc.T("village_realm_jarl", shown.Jarl, FactionBook.Name(shown.Clan)));
            info.Append('\n').Append(shown.Fallen
                ? Loc.T("village_realm_fallen_line")
                : Loc.T("village_realm_seat", shown.SeatName, shown.Villages));
            // The bearing line appears only for a standing realm with a known seat; Vector3.zero
            // counts as no seat.
            if (!shown.Fallen && Player.m_localPlayer != null && shown.Seat != Vector3.zero)
            {
                Vector3 me = Player.m_localPlayer.transform.position;
                info.Append('\n').Append(Loc.T("village_realm_where",
                    VillageLore.Distance(me, shown.Seat), VillageLore.Direction(me, shown.Seat)));
            }
            _info.text = info.ToString();

            _standing.text = Loc.T("village_realm_standing", StandingWord(shown.Standing), shown.Standing);
            // Standing maps from -100..100 onto 0..1: -100 is empty, 0 reaches the centre mark,
            // and 50 fills 0.75 of 320, which is 240 units. The fill is red at -50 or below, green
            // at 25 or above, and amber in between.
            SetBar((shown.Standing + 100f) / 200f, shown.Standing <= -50 ? new Color(0.80f, 0.30f, 0.25f, 1f)
                                                 : shown.Standing >= 25 ? new Color(0.45f, 0.75f, 0.40f, 1f)
                                                 : new Color(0.85f, 0.75f, 0.45f, 1f));

            StringBuilder relations = new StringBuilder(Loc.T("village_realm_relations"));
            foreach (Realms.Seen side in sides)
            {
                // Relations are listed only between two standing realms; a fallen realm shows the
                // header alone.
                if (side.Id != shown.Id && !side.Fallen && !shown.Fallen)
                {
                    relations.Append('\n').Append(StateLine(shown, side));
                }
            }
            _relations.text = relations.ToString();

            StringBuilder marching = new StringBuilder();
            foreach (Realms.SeenBand band in Realms.Marching)
            {
                // Only bands the shown realm sent or is the target of are kept. The other party is
                // looked up, and a band is skipped if that party is unknown.
                if (band.Realm != shown.Id && band.Against != shown.Id)
                {
                    continue;
                }
                Realms.Seen other = Realms.SeenOf(band.Realm == shown.Id ? band.Against : band.Realm);
                if (other == null)
                {
                    continue;
                }
                if (marching.Length > 0)
                {
                    marching.Append('\n');
                }
                // The "out" text is used when the shown realm sent the band, the "in" text when it
                // is the target.
                marching.Append(Loc.T(band.Realm == shown.Id ? "village_realm_band_out" : "village_realm_band_in",
                    band.Target, other.Name));
            }
            // If no band touched this realm, a fixed none text is shown instead.
            _marching.text = marching.Length > 0 ? marching.ToString() : Loc.T("village_realm_band_none");
            _how.text = Loc.T("village_realm_how");
        }

        private static void SetBar(float part, Color tint)
        {
            // The fill width is BarWidth times the clamped part, so values outside 0..1 from
            // Render still stay inside the back. The height stays 0 because the anchors already
            // stretch the fill vertically.
            _standingFill.sizeDelta = new Vector2(BarWidth * Mathf.Clamp01(part), 0f);
            _standingColour.color = tint;
        }

        private const float Width = 1120f;
        private const float Height = 720f;
        private const float BarWidth = 320f;
        private const float AskEvery = 10f;

        private static GameObject _panel;
        private static Text _subtitle;
        private static Text _name;
        private static Image _swatch;
        private static Text _info;
        private static Text _standing;
        private static RectTransform _standingFill;
        private static Image _standingColour;
        private static Text _relations;
        private static Text _marching;
        private static Text _how;

        /// <summary>
        /// Row i's button, its label, and the realm id it stands for share index i; an id of -1
        /// marks an empty row.
        /// </summary>
        private static readonly GameObject[] Rows = new GameObject[8];
        private static readonly Text[] RowTexts = new Text[8];
        private static readonly int[] RowIds = new int[8];

        /// <summary>
        /// _realm is the chosen realm id, with -1 meaning none is chosen yet. _shown is the
        /// Realms.Version last rendered, and -1 matches no version.
        /// </summary>
        private static int _realm = -1;
        private static int _shown = -1;
        /// <summary>
        /// _nextAsk is the Time.time at or after which Tick asks Realms again.
        /// </summary>
        private static float _nextAsk;
    }
}
