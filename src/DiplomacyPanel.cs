/*
 * Builds and drives a full-screen diplomacy table on Jotunn's custom GUI layer. Open builds the
 * widgets once on first use, calls Diplomacy.Ask and draws the result. Tick keeps an open table
 * current: it calls Diplomacy.Ask again every AskEvery seconds and redraws whenever
 * Diplomacy.Version differs from the version last drawn, held in _shown. Render fills the side
 * rows from Diplomacy.Sides, then either blanks the detail area through Empty or fills it through
 * Detail for the side in _faction. Button callbacks change the static choice fields (_faction,
 * _action, _against) and call Render again, and Go passes those choices to Diplomacy.Act.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content;

/// <summary>The diplomacy table: every side the ledger knows of, with its standing, treaties and
/// the actions the player can take toward it.</summary>
/// <remarks>The calls the mod makes live in <see cref="Content.Diplomacy"/>; this file only asks a
/// question of the ledger and shows it. Slots fill in the order the ledger yields them.</remarks>
internal static class DiplomacyPanel
{
    // Every slot on the sheet, so nothing has to be rebuilt between openings.
    private const int Rows = 5;
    private const float AskEvery = 10f; // seconds
    /// <summary>
    /// Panel size in layout units. Every position in Build is an offset from the panel's centre, so
    /// the usable range is about ±560 across and ±360 down.
    /// </summary>
    private const float Width = 1120f;
    private const float Height = 720f;
    /// <summary>
    /// Length of a completely full bar. SetBar scales the fill's width against this value, and Bar
    /// sizes each bar's dark back to the same length.
    /// </summary>
    private const float BarWidth = 320f;

    // One colour per side id, indexed by id.
    internal static readonly Color[] Colours = {
        new Color(0.80f, 0.80f, 0.80f, 1f), new Color(0.95f, 0.76f, 0.32f, 1f),
        new Color(0.62f, 0.74f, 0.62f, 1f), new Color(0.70f, 0.72f, 0.80f, 1f),
        new Color(0.38f, 0.62f, 0.90f, 1f), new Color(0.50f, 0.76f, 0.38f, 1f),
    };

    private static readonly GameObject[] SideButtons = new GameObject[Rows];
    private static readonly Text[] SideTexts = new Text[Rows];
    /// <summary>
    /// Pick reads this array to turn a clicked row back into a side id, so Render must refill it
    /// every time it redraws the rows.
    /// </summary>
    private static readonly int[] SideIds = new int[Rows]; // which side each row shows, 0 for none
    /// <summary>
    /// Eight slots, one per action index 0 to 7. Name maps each index to its localisation suffix.
    /// </summary>
    private static readonly GameObject[] ActionButtons = new GameObject[8];
    private static readonly Text[] ActionTexts = new Text[8];

    private static GameObject _panel;
    private static Text _subtitle;
    private static Text _name;
    private static Image _swatch;
    private static Text _info;
    private static Text _standing;
    private static RectTransform _standingFill;
    private static Image _standingColour;
    private static Text _reasons;
    private static Text _about;
    private static Text _will;
    private static RectTransform _willFill;
    private static Image _willColour;
    private static GameObject _willBack;
    private static Text _pros;
    private static Text _cons;
    private static GameObject _go;
    private static Text _goText;
    private static GameObject _target;
    private static GameObject _realms;
    private static Text _targetText;

    /// <summary>
    /// Open only replaces this when it is given a valid id, so the last side shown stays selected
    /// between openings unless Render has to fall back.
    /// </summary>
    private static int _faction = 0; // the side on show, by id
    /// <summary>
    /// The selected action index. Index 5 is "help", the only action that needs a target in
    /// _against.
    /// </summary>
    private static int _action = 0;
    /// <summary>
    /// The enemy that the help action is aimed at. Zero when there is none. Detail and NextTarget
    /// keep it among the shown side's current foes.
    /// </summary>
    private static int _against;
    /// <summary>
    /// Diplomacy.Version as of the last Render. Tick compares the two to decide whether to redraw.
    /// </summary>
    private static int _shown = -1;
    /// <summary>
    /// Time.time at which Tick next calls Diplomacy.Ask. Open resets it so a fresh opening does not
    /// ask twice in quick succession.
    /// </summary>
    private static float _nextAsk;

    internal static bool IsOpen => _panel != null && _panel.activeSelf;

    internal static void Toggle()
    {
        // When the realms table is open, the key closes it and does not swap in the diplomacy
        // table. A second press then opens this one.
        if (IsOpen)
        {
            Close();
        }
        else if (RealmPanel.IsOpen)
        {
            RealmPanel.Close();
        }
        else
        {
            // Zero is only a request. Open keeps the previous side when FactionBook.Valid rejects
            // the id.
            Open(0);
        }
    }

    internal static void Open(int faction)
    {
        // Without a local player or the custom GUI root there is nothing to parent the panel to,
        // so the call does nothing.
        if (GUIManager.IsHeadless() || Player.m_localPlayer == null || GUIManager.CustomGUIFront == null)
        {
            return;
        }

        if (!Diplomacy.On)
        {
            // With diplomacy off, the realms table is offered instead when that is on.
            if (Realms.On)
            {
                RealmPanel.Open();
            }
            else
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, Diplomacy.OffText());
            }
            return;
        }

        // Only one of the two tables is open at a time.
        if (RealmPanel.IsOpen)
        {
            RealmPanel.Close();
        }

        if (_panel == null)
        {
            Build();
        }

        // The button that leads to the realms table is shown only while realms are switched on.
        // This is checked on every opening because that setting can change between openings.
        _realms.SetActive(Realms.On);
        if (FactionBook.Valid(faction))
        {
            _faction = faction;
        }

        if (!IsOpen)
        {
            _panel.SetActive(true);
            // Input blocking is switched on only when the panel goes from hidden to shown. Close
            // releases it only when the panel goes from shown to hidden, so the two calls stay
            // paired.
            GUIManager.BlockInput(true); // a full-screen panel
        }

        // A version that the ledger cannot hold, so nothing stale can count as already drawn.
        // Render replaces it straight away with the current version.
        _shown = -1; // force a redraw
        _nextAsk = Time.time + AskEvery;
        Diplomacy.Ask(); // the ledger as it stands
        Render();
        // Controller focus starts on the first side row, whichever side is selected.
        ControllerUi.Focus(_panel, SideButtons[0]);
    }

    internal static void Close()
    {
        if (_panel != null && _panel.activeSelf)
        {
            _panel.SetActive(false);
            GUIManager.BlockInput(false);
        }
    }

    /// <summary>Keeps the open table corrected until the player closes it.</summary>
    /// <remarks>Asks the ledger again every few seconds, and redraws the moment a new ledger lands.</remarks>
    internal static void Tick()
    {
        if (!IsOpen)
        {
            return;
        }

        // Besides the cancel input, the table also shuts itself when the player is gone or
        // diplomacy is turned off while it is open.
        if (Player.m_localPlayer == null || !Diplomacy.On || ControllerUi.CancelPressed())
        {
            Close();
            return;
        }

        if (Time.time >= _nextAsk)
        {
            _nextAsk = Time.time + AskEvery;
            Diplomacy.Ask();
        }

        // The redraw waits on a version change and not on the timer, so a ledger that arrives
        // between two asks is shown at once.
        if (_shown != Diplomacy.Version)
        {
            Render();
        }
    }

    private static void Build()
    {
        var manager = GUIManager.Instance;
        var centre = new Vector2(0.5f, 0.5f);

        // The panel is created hidden at the end of Build. All the helpers below parent their
        // widgets to _panel, so it has to exist before any of them is called.
        _panel = manager.CreateWoodpanel(GUIManager.CustomGUIFront.transform, centre, centre,
            Vector2.zero, Width, Height, false);
        _panel.name = "CysaRa_Diplomacy";
        PanelScale.Attach((RectTransform)_panel.transform, new Vector2(Width, Height), 0.3f, null);
        PanelScale.KeepOnScreen((RectTransform)_panel.transform, null);

        Text(Loc.T("diplo_title"), new Vector2(0f, 322f), 36, 700f, 48f,
            manager.NorseBold, manager.ValheimOrange);
        _subtitle = Text("", new Vector2(0f, 284f), 17, 900f, 26f, manager.AveriaSerif, manager.ValheimBeige);

        // The sides, each in its own colour.
        for (int i = 0; i < Rows; i++)
        {
            // The loop variable is copied because a C# for loop shares a single variable across
            // its iterations. Capturing i itself would give every lambda the value Rows.
            int row = i;
            // The rows stack 62 units apart. For example, rows 0 to 4 sit at y = 215, 153, 91, 29
            // and -33.
            SideButtons[i] = Button("", new Vector2(-405f, 215f - 62f * i), 250f, 54f, () => Pick(row));
            Text label = SideButtons[i].GetComponentInChildren<Text>();
            if (label != null)
            {
                // Rich text on the label lets Render colour each side's name and shrink its
                // standing line.
                label.supportRichText = true;
                label.fontSize = 17;
            }
            SideTexts[i] = label;
        }

        Button(Loc.T("diplo_close"), new Vector2(-405f, -300f), 180f, 42f, Close);
        _realms = Button(Loc.T("village_realm_button"), new Vector2(-405f, -252f), 180f, 42f, RealmPanel.Open);

        // The side on show.
        _swatch = Block(new Vector2(-232f, 240f), new Vector2(18f, 40f), Colours[0]);
        _name = Text("", new Vector2(40f, 240f), 30, 520f, 42f, manager.NorseBold, manager.ValheimOrange,
            TextAnchor.MiddleLeft);
        _info = Text("", new Vector2(145f, 160f), 16, 750f, 110f, manager.AveriaSerif, manager.ValheimBeige,
            TextAnchor.UpperLeft);
        _standing = Text("", new Vector2(-30f, 88f), 17, 400f, 28f, manager.AveriaSerif, manager.ValheimBeige,
            TextAnchor.MiddleLeft);
        Bar(new Vector2(355f, 88f), out _standingFill, out _standingColour);
        _reasons = Text("", new Vector2(145f, 50f), 15, 750f, 46f, manager.AveriaSerif, manager.ValheimBeige,
            TextAnchor.UpperLeft);

        // The eight actions, in two rows of four.
        for (int i = 0; i < 8; i++)
        {
            // Same per-iteration copy as the side rows, so each button passes its own action index
            // to Choose.
            int which = i;
            // Four columns 186 units apart, at x = -125, 61, 247 and 433. For example, i = 6 gives
            // column 2, so x = 247, and the second row, so y = -48.
            float x = -125f + 186f * (i % 4);
            float y = i < 4 ? -2f : -48f;
            ActionButtons[i] = Button("", new Vector2(x, y), 180f, 40f, () => Choose(which));
            Text label = ActionButtons[i].GetComponentInChildren<Text>();
            if (label != null)
            {
                label.fontSize = 14;
                // Best fit keeps longer translated action names, which also carry a cost, inside
                // the 180-unit button, at sizes from 10 to 15.
                label.resizeTextForBestFit = true;
                label.resizeTextMinSize = 10;
                label.resizeTextMaxSize = 15;
            }
            ActionTexts[i] = label;
        }

        _about = Text("", new Vector2(145f, -118f), 15, 750f, 78f, manager.AveriaSerif, manager.ValheimBeige,
            TextAnchor.UpperLeft);
        _will = Text("", new Vector2(-30f, -176f), 17, 400f, 28f, manager.AveriaSerif, manager.ValheimBeige,
            TextAnchor.MiddleLeft);
        // The will bar's back is kept so Detail can hide the whole bar when the chosen action is
        // not a proposal.
        _willBack = Bar(new Vector2(355f, -176f), out _willFill, out _willColour);
        _pros = Text("", new Vector2(-45f, -232f), 14, 370f, 70f, manager.AveriaSerif,
            new Color(0.62f, 0.85f, 0.50f, 1f), TextAnchor.UpperLeft);
        _cons = Text("", new Vector2(335f, -232f), 14, 370f, 70f, manager.AveriaSerif,
            new Color(0.90f, 0.50f, 0.42f, 1f), TextAnchor.UpperLeft);

        // The target button only matters for the help action. Each click moves to the next enemy
        // through NextTarget.
        _target = Button("", new Vector2(80f, -300f), 260f, 42f, NextTarget);
        _targetText = _target.GetComponentInChildren<Text>();
        _go = Button("", new Vector2(390f, -300f), 220f, 42f, Go);
        _goText = _go.GetComponentInChildren<Text>();

        _panel.SetActive(false);
    }

    private static Text Text(string value, Vector2 position, int size, float width, float height,
        Font font, Color colour, TextAnchor anchor = TextAnchor.MiddleCenter)
    {
        // Jotunn builds the text element. The component is fetched from what it returns, and the
        // settings below are applied only if that component is present.
        var text = GUIManager.Instance.CreateText(value, _panel.transform, new Vector2(0.5f, 0.5f),
            new Vector2(0.5f, 0.5f), position, font, size, colour, true, Color.black, width, height, false)
            .GetComponent<Text>();
        if (text != null)
        {
            text.alignment = anchor;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Long text wraps to the given width and is cut off at the given height, so a full
            // ledger cannot spill over the widgets beneath it.
            text.verticalOverflow = VerticalWrapMode.Truncate;
            text.supportRichText = true; // the sides' own colours carry into the talk
        }
        return text;
    }

    private static GameObject Button(string value, Vector2 position, float width, float height, Action action)
    {
        var button = GUIManager.Instance.CreateButton(value, _panel.transform, new Vector2(0.5f, 0.5f),
            new Vector2(0.5f, 0.5f), position, width, height);
        Button component = button.GetComponent<Button>();
        if (component != null)
        {
            // The callback is wrapped so that Build can pass either a method group or a lambda.
            component.onClick.AddListener(() => action());
        }
        return button;
    }

    /// <summary>A flat block with no border, sat on the panel: a swatch, or one half of a bar.</summary>
    private static Image Block(Vector2 position, Vector2 size, Color colour)
    {
        // A bare Image with no sprite, which draws as a flat rectangle in the given colour.
        var block = new GameObject("CysaRa_DiploBlock", typeof(RectTransform), typeof(Image));
        var rect = (RectTransform)block.transform;
        rect.SetParent(_panel.transform, false);
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = position;
        rect.sizeDelta = size;

        Image image = block.GetComponent<Image>();
        image.color = colour;
        // Swatches and bars do not catch raycasts, so they never swallow clicks meant for the
        // buttons near them.
        image.raycastTarget = false;
        return image;
    }

    /// <summary>A bar that fills from the left, drawn with a dark back and the part built over it.</summary>
    private static GameObject Bar(Vector2 position, out RectTransform fill, out Image colour)
    {
        // The fill is made a child of this back and anchored to its left edge, so it grows
        // rightward from the bar's start.
        Image back = Block(position, new Vector2(BarWidth, 16f), new Color(0.08f, 0.06f, 0.04f, 0.9f));

        var part = new GameObject("CysaRa_DiploFill", typeof(RectTransform), typeof(Image));
        fill = (RectTransform)part.transform;
        fill.SetParent(back.transform, false);
        // The fill's anchors stretch it over the back's full height, so a zero height offset fills
        // it top to bottom. Only its width changes.
        fill.anchorMin = new Vector2(0f, 0f);
        fill.anchorMax = new Vector2(0f, 1f);
        fill.pivot = new Vector2(0f, 0.5f);
        fill.anchoredPosition = Vector2.zero;
        fill.sizeDelta = new Vector2(0f, 0f);

        colour = part.GetComponent<Image>();
        colour.raycastTarget = false;

        // A marker at the bar's middle
        Block(position, new Vector2(2f, 22f), new Color(1f, 1f, 1f, 0.6f));
        return back.gameObject;
    }

    private static void SetBar(RectTransform fill, Image colour, float part, Color tint)
    {
        // The part is clamped to 0..1 before scaling. For example, a standing of 40 gives (40 +
        // 100) / 200 = 0.7, which is 224 of the 320 units.
        fill.sizeDelta = new Vector2(BarWidth * Mathf.Clamp01(part), 0f);
        colour.color = tint;
    }

    private static string Hex(Color colour)
    {
        // Returns six hex digits with no '#' and no alpha, so callers write the '#' into the
        // colour tag themselves.
        return ColorUtility.ToHtmlStringRGB(colour);
    }

    private static void Pick(int row)
    {
        // Rows outside the range are ignored, and so are rows whose stored id FactionBook.Valid
        // rejects. Hidden rows store 0.
        if (row < 0 || row >= Rows || !FactionBook.Valid(SideIds[row]))
        {
            return;
        }

        _faction = SideIds[row];
        _against = 0; // the target is picked anew among the new side's enemies
        Render();
    }

    private static void Choose(int action)
    {
        // Choosing an action only changes what the table shows. Nothing is sent until Go is
        // pressed.
        _action = action;
        Render();
    }

    private static void NextTarget()
    {
        List<int> enemies = Foes(_faction);
        if (enemies.Count == 0)
        {
            _against = 0;
            Render();
            return;
        }

        // IndexOf gives -1 when the current target is not among the foes, so the count starts
        // again at the first enemy. For example, with foes [2, 4, 5] and target 5, the next index
        // is 3 % 3 = 0, which gives side 2.
        int next = enemies.IndexOf(_against) + 1;
        _against = enemies[next % enemies.Count];
        Render();
    }

    /// <summary>The sides with which a given faction is at war, as the ledger knows them right now.</summary>
    private static List<int> Foes(int faction)
    {
        var foes = new List<int>();
        for (int i = 0; i < Diplomacy.Sides.Count; i++)
        {
            Diplomacy.Seen side = Diplomacy.Sides[i];
            // The list follows the order of Diplomacy.Sides. The side itself is left out even if
            // FactionBook reports it at war with itself.
            if (side.Id != faction && FactionBook.AtWar(faction, side.Id))
            {
                foes.Add(side.Id);
            }
        }
        return foes;
    }

    private static void Go()
    {
        Diplomacy.Seen side = Diplomacy.Of(_faction);
        // Nothing is sent for a side that is missing from the ledger or has stopped talking.
        // Detail hides this button for such sides anyway.
        if (side == null || !side.Talks)
        {
            return;
        }

        // When help is chosen and no valid target is set, the first foe is picked and shown before
        // the act is sent. If the side has no foes, the target stays 0.
        if (_action == 5 && !FactionBook.Valid(_against))
        {
            NextTarget();
        }
        Diplomacy.Act(_faction, _action, _against);
    }

    private static void Render()
    {
        if (_panel == null)
        {
            return;
        }

        // Recorded before drawing, so a ledger arriving during this call gets a newer version, and
        // Tick will draw it as well.
        _shown = Diplomacy.Version; // Tick redraws when a newer ledger lands, not on every frame

        List<Diplomacy.Seen> sides = Diplomacy.Sides;
        _subtitle.text = Diplomacy.Heard
            ? Loc.T("diplo_subtitle", Diplomacy.Today, Diplomacy.MyFame, Oaths.Name(Diplomacy.MyOath))
            : Loc.T("diplo_waiting");

        // Fall back to the first side when the one on show is gone
        if (Diplomacy.Of(_faction) == null && sides.Count > 0)
        {
            // The first side in the ledger becomes the selection. If the ledger is empty, the old
            // id stays and the detail area shows the waiting or pick text.
            _faction = sides[0].Id;
        }

        for (int i = 0; i < Rows; i++)
        {
            // Only the first Rows sides get a row. Sides beyond that are still used in Info's
            // relations and in Foes.
            Diplomacy.Seen side = i < sides.Count ? sides[i] : null;
            SideIds[i] = side != null ? side.Id : 0;
            SideButtons[i].SetActive(side != null);
            if (side == null || SideTexts[i] == null)
            {
                continue;
            }

            string mark = side.Id == _faction ? "> " : "";
            string tone = side.Talks ? Renown.Name(side.Standing) : Loc.T("standing_hated");
            // The side id indexes Colours directly, so every id shown must be below its six
            // entries. Rows for sides that no longer talk show the hated standing text instead of
            // their rank.
            SideTexts[i].text = mark + "<color=#" + Hex(Colours[side.Id]) + ">" + FactionBook.Name(side.Id)
                + "</color>\n<size=13>" + tone + "</size>";
        }

        Diplomacy.Seen shown = Diplomacy.Of(_faction);
        if (shown == null)
        {
            Empty(Diplomacy.Heard ? Loc.T("diplo_pick") : Loc.T("diplo_waiting"));
            return;
        }

        Detail(shown);
    }

    private static void Empty(string text)
    {
        _name.text = "";
        _info.text = text;
        _standing.text = "";
        _reasons.text = "";
        _about.text = "";
        _will.text = "";
        _pros.text = "";
        _cons.text = "";
        SetBar(_standingFill, _standingColour, 0f, Color.clear);
        SetBar(_willFill, _willColour, 0f, Color.clear);
        // Every action button is hidden, along with the go and target buttons, so nothing can be
        // sent while no side is selected.
        foreach (GameObject button in ActionButtons)
        {
            button.SetActive(false);
        }
        _go.SetActive(false);
        _target.SetActive(false);
    }

    private static void Detail(Diplomacy.Seen side)
    {
        int today = Diplomacy.Today;
        _swatch.color = Colours[side.Id];
        _name.text = "<color=#" + Hex(Colours[side.Id]) + ">" + FactionBook.Name(side.Id) + "</color>";
        _info.text = Info(side, today);

        // A side that no longer talks keeps its name and facts but loses its standing bar, actions
        // and will. Its will bar is hidden entirely.
        if (!side.Talks)
        {
            _standing.text = Loc.T("diplo_dead");
            _reasons.text = "";
            SetBar(_standingFill, _standingColour, 0f, Color.clear);
            foreach (GameObject button in ActionButtons)
            {
                button.SetActive(false);
            }
            _about.text = "";
            _will.text = "";
            _pros.text = "";
            _cons.text = "";
            SetBar(_willFill, _willColour, 0f, Color.clear);
            _willBack.SetActive(false);
            _go.SetActive(false);
            _target.SetActive(false);
            return;
        }

        _standing.text = Loc.T("diplo_standing", Renown.Name(side.Standing), side.Standing);
        // Standing is mapped from -100..100 onto the bar, so zero lands on the middle marker. For
        // example, -50 fills a quarter of it.
        SetBar(_standingFill, _standingColour, (side.Standing + 100f) / 200f, Renown.Colour(side.Standing));
        _reasons.text = Reasons(side);

        for (int i = 0; i < 8; i++)
        {
            ActionButtons[i].SetActive(true);
            if (ActionTexts[i] != null)
            {
                // Each label is looked up under "diplo_act_" plus Name(i), with the action's cost
                // from DiplomacyMath as an argument. The selected action gets the same "> " mark
                // as the selected side row.
                ActionTexts[i].text = (i == _action ? "> " : "") + Loc.T("diplo_act_" + Name(i), DiplomacyMath.Cost(i));
            }
        }

        _about.text = About(side, _action, today);

        bool helping = _action == 5;
        _target.SetActive(helping);
        if (helping)
        {
            List<int> enemies = Foes(side.Id);
            // Foes are worked out again on every draw because wars change between ledgers. A
            // target that is no longer at war with this side drops back to the first foe, or to 0
            // when there are none.
            if (!enemies.Contains(_against))
            {
                _against = enemies.Count > 0 ? enemies[0] : 0;
            }
            _targetText.text = FactionBook.Valid(_against)
                ? Loc.T("diplo_target", FactionBook.Name(_against))
                : Loc.T("diplo_target_none");
        }

        _go.SetActive(true);
        bool proposal = DiplomacyMath.Proposal(_action);
        _goText.text = Loc.T(proposal ? "diplo_propose" : "diplo_confirm");
        // The will bar and the pros and cons are shown only for proposals, because only proposals
        // carry a will to accept.
        _willBack.SetActive(proposal);
        if (!proposal)
        {
            // Not a proposal, so no will exists. Showing an empty bar would read as "no" when the
            // sentence is what's true.
            _will.text = Loc.T("diplo_will_none");
            _pros.text = "";
            _cons.text = "";
            return;
        }

        // Will uses the same -100..100 scale as standing. DiplomacyMath.Accepts decides whether
        // the bar is green or red.
        int will = side.Will[_action];
        bool agrees = DiplomacyMath.Accepts(will);
        _will.text = Loc.T(agrees ? "diplo_will_yes" : "diplo_will_no", will);
        SetBar(_willFill, _willColour, (will + 100f) / 200f, agrees
            ? new Color(0.45f, 0.78f, 0.35f, 1f)
            : new Color(0.85f, 0.35f, 0.25f, 1f));
        Factors(side, _action);
    }

    private static string Name(int action)
    {
        switch (action)
        {
            case 0: return "trade";
            case 1: return "pact";
            case 2: return "alliance";
            case 3: return "gift";
            case 4: return "demand";
            case 5: return "help";
            case 6: return "war";
            // Index 7, and any index past it, maps to "break".
            default: return "break";
        }
    }

    private static string Info(Diplomacy.Seen side, int today)
    {
        var text = new StringBuilder();
        if (side.Seat)
        {
            // The seat's x and z are rounded to whole numbers to give its place on the ground. Its
            // height is not shown.
            text.Append(Loc.T("diplo_capital", side.SeatName, Mathf.RoundToInt(side.SeatAt.x), Mathf.RoundToInt(side.SeatAt.z)));
        }
        else
        {
            text.Append(Loc.T("diplo_capital_none"));
        }
        text.Append('\n').Append(Loc.T("diplo_land", side.Villages, side.Levels, side.Pressed));

        var friends = new List<string>();
        var neutral = new List<string>();
        var foes = new List<string>();
        for (int i = 0; i < Diplomacy.Sides.Count; i++)
        {
            Diplomacy.Seen other = Diplomacy.Sides[i];
            if (other.Id == side.Id)
            {
                continue;
            }

            // Every other side in the ledger is sorted into one of three groups by its relation to
            // this side, not by its relation to the player.
            int relation = FactionBook.Relation(side.Id, other.Id);
            string name = "<color=#" + Hex(Colours[other.Id]) + ">" + FactionBook.Name(other.Id) + "</color>";
            // Allied sides are listed as friends and neutral ones as neutral; any other value is listed as a foe.
            if (relation == FactionBook.Allied)
            {
                friends.Add(name);
            }
            else if (relation == FactionBook.Neutral)
            {
                neutral.Add(name);
            }
            else
            {
                foes.Add(name);
            }
        }
        text.Append('\n').Append(Loc.T("diplo_relations", Joined(friends), Joined(neutral), Joined(foes)));
        text.Append('\n').Append(Treaties(side, today));
        return text.ToString();
    }

    private static string Joined(List<string> names)
    {
        // An empty group shows the localised "nobody" text instead of a blank.
        return names.Count == 0 ? Loc.T("diplo_nobody") : string.Join(", ", names.ToArray());
    }

    private static string Treaties(Diplomacy.Seen side, int today)
    {
        var standing = new List<string>();
        if (Diplomacy.MyOath == side.Id)
        {
            // This note counts as an entry, so a side the player is sworn to never shows "no
            // treaties".
            standing.Add(Loc.T("diplo_sworn_note"));
        }
        // War hides every other treaty. Otherwise an alliance hides a pact, and trade is listed
        // alongside either of them.
        if (DiplomacyMath.Active(side.WarUntil, today))
        {
            standing.Add(Loc.T("diplo_treaty_war", side.WarUntil, DiplomacyMath.DaysLeft(side.WarUntil, today)));
        }
        else
        {
            if (DiplomacyMath.Active(side.AllyUntil, today))
            {
                standing.Add(Loc.T("diplo_treaty_alliance", side.AllyUntil, DiplomacyMath.DaysLeft(side.AllyUntil, today)));
            }
            else if (DiplomacyMath.Active(side.PactUntil, today))
            {
                standing.Add(Loc.T("diplo_treaty_pact", side.PactUntil, DiplomacyMath.DaysLeft(side.PactUntil, today)));
            }
            if (DiplomacyMath.Active(side.TradeUntil, today))
            {
                standing.Add(Loc.T("diplo_treaty_trade", side.TradeUntil, DiplomacyMath.DaysLeft(side.TradeUntil, today)));
            }
        }
        if (standing.Count == 0)
        {
            standing.Add(Loc.T("diplo_treaty_none"));
        }
        // The broken count is added after the "none" check, so a side can show both "no treaties"
        // and its count of broken ones.
        if (side.Broken > 0)
        {
            standing.Add(Loc.T("diplo_broken_count", side.Broken));
        }
        return string.Join(". ", standing.ToArray());
    }

    /// <summary>The side's ledger: each fixed reason with its share of the standing, and the rest.</summary>
    private static string Reasons(Diplomacy.Seen side)
    {
        var lines = new List<string>();
        var body = new List<string>();
        int fixedRows = 0;
        // Codes 1 to 7 are fixed reasons. Code 0 is kept for whatever the fixed ones do not
        // explain.
        for (int code = 1; code < 8; code++)
        {
            if (side.Ledger[code] == 0)
            {
                continue;
            }
            fixedRows += side.Ledger[code];
            lines.Add(Loc.T("diplo_reason_" + code.ToString(System.Globalization.CultureInfo.InvariantCulture), Signed(side.Ledger[code])));
        }
        // The remainder makes the listed parts add up to the standing. For example, a standing of
        // 25 with ledger entries +10 and -5 gives a rest of 20, so the line reads +10, -5, +20.
        int rest = side.Standing - fixedRows;
        if (rest != 0)
        {
            lines.Add(Loc.T("diplo_reason_0", Signed(rest)));
        }

        string rows = lines.Count == 0 ? Loc.T("diplo_reason_none") : string.Join(", ", lines.ToArray());

        // A negative envy line or raid share means the ledger has no figure, so that sentence is
        // left out.
        if (side.EnvyLine >= 0)
        {
            body.Add(Loc.T(side.Hoard > side.EnvyLine ? "diplo_envy_over" : "diplo_envy_under", side.Hoard, side.EnvyLine));
        }
        if (side.Raids >= 0)
        {
            body.Add(Loc.T("diplo_raid_share", side.Raids));
        }
        return body.Count == 0 ? rows : rows + "\n" + string.Join(". ", body.ToArray());
    }

    private static string Signed(int value)
    {
        // Zero gets no sign. The invariant culture keeps the digits and the minus sign the same in
        // every language.
        return (value > 0 ? "+" : "") + value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    private static string About(Diplomacy.Seen side, int action, int today)
    {
        string detail;
        switch (action)
        {
            case 0:
                // The figures passed to these texts are fixed values given here. Rank turns a
                // standing threshold into its rank name through Diplomacy.RankKey.
                detail = Loc.T("diplo_about_trade", 150, Rank(-40), Percent(0.15f), Percent(0.1f), 10, 2);
                break;
            case 1:
                detail = Loc.T("diplo_about_pact", 300, Rank(-70), 20, -25, 3);
                break;
            case 2:
                detail = Loc.T("diplo_about_alliance", 600, Rank(40), 30, Percent(0.05f), 3);
                break;
            case 3:
                detail = Loc.T("diplo_about_gift", 100, 5, 2, 10, side.GiftsLeft);
                break;
            case 4:
                detail = Loc.T("diplo_about_demand", 60, 10, Percent(0.6f),
                    DiplomacyMath.DemandCoins(Diplomacy.MyFame), 10, 5, 15, 5);
                break;
            case 5:
                detail = Loc.T("diplo_about_help", 100, 4, 2);
                break;
            case 6:
                detail = Loc.T("diplo_about_war", -20, 3, 5);
                break;
            default:
                detail = Loc.T("diplo_about_break", -10, 3);
                break;
        }

        // When the side's ready day for this action is later than today, the day it opens again is
        // added on a new line.
        if (side.Ready[action] > today)
        {
            detail += "\n" + Loc.T("diplo_ready_wait", side.Ready[action]);
        }
        return detail;
    }

    private static string Rank(int standing)
    {
        return Loc.T(Diplomacy.RankKey(standing));
    }

    private static int Percent(float part)
    {
        // Turns a fraction into a whole percent. For example, 0.15 gives 15 and 0.05 gives 5.
        return Mathf.RoundToInt(part * 100f);
    }

    private static void Factors(Diplomacy.Seen side, int action)
    {
        List<int> codes = side.Codes[action];
        List<int> values = side.Values[action];

        var pros = new List<KeyValuePair<int, int>>();
        var cons = new List<KeyValuePair<int, int>>();
        // Codes and values are read in pairs up to the shorter list. Factors of zero go into
        // neither column.
        for (int i = 0; i < codes.Count && i < values.Count; i++)
        {
            if (values[i] > 0)
            {
                pros.Add(new KeyValuePair<int, int>(codes[i], values[i]));
            }
            else if (values[i] < 0)
            {
                cons.Add(new KeyValuePair<int, int>(codes[i], values[i]));
            }
        }
        pros.Sort((a, b) => b.Value.CompareTo(a.Value));
        // Pros are sorted from highest down and cons from most negative up, so each column starts
        // with its largest effect.
        cons.Sort((a, b) => a.Value.CompareTo(b.Value));

        _pros.text = Lines("diplo_pros", pros, side);
        _cons.text = Lines("diplo_cons", cons, side);
    }

    private static string Lines(string head, List<KeyValuePair<int, int>> factors, Diplomacy.Seen side)
    {
        var text = new StringBuilder(Loc.T(head));

        // At most three lines; the factors come biggest first, so what is cut moved the will least.
        for (int i = 0; i < factors.Count && i < 3; i++)
        {
            text.Append('\n').Append(Signed(factors[i].Value)).Append("  ").Append(Why(factors[i].Key, side));
        }
        return text.ToString();
    }

    private static string Why(int code, Diplomacy.Seen side)
    {
        // Two of these carry a number rather than a yes or no, so the player can see what is weighed.
        if (code == 10 && side.EnvyLine >= 0)
        {
            return Loc.T("diplo_why_envy_detail", side.Hoard, side.EnvyLine);
        }
        if (code == 12 && side.Raids >= 0)
        {
            return Loc.T("diplo_why_raids_detail", side.Raids);
        }

        return Loc.T("diplo_why_" + code.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
}
