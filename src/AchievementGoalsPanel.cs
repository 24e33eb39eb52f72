/*
 * Shows an in-game window that lists every achievement with its progress, lets the player filter
 * the list, reveal secrets and pin up to three goals, and explains one selected achievement in
 * detail. Open builds the panel once, and Build lays out the widgets and calls Refill. Tick then
 * polls a progress hash about once a second and calls Refill again when that hash changes. Refill
 * rebuilds the left list through FillList and Row, and the right side through ShowDetails and its
 * section helpers, which all end in Line. All state lives in static fields, and Close drops the
 * widget references.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CysaRa.Content;

/// <summary>
/// Only one window can exist at a time, because every widget reference and setting is a static
/// field shared by all the methods below.
/// </summary>
internal static class AchievementGoalsPanel
{
    /// <summary>
    /// NextFilter cycles through these in the order All, Left, Earned and back to All; Left hides
    /// achievements that are done, and Earned hides those that are not.
    /// </summary>
    private enum Filter
    {
        All,
        Left,
        Earned
    }

    /// <summary>
    /// Sizes are in panel units around the centre; ListWide is also used as the x offset of the
    /// close button in Build.
    /// </summary>
    private const float Width = 1000f;
    private const float Tall = 680f;
    private const float ListWide = 420f;
    private const float DetailWide = 520f;
    /// <summary>
    /// A requirement section with at most this many rows lists every row; a longer one lists only
    /// the names still unmet.
    /// </summary>
    private const int ShortList = 24;
    /// <summary>
    /// Unmet names are joined this many to a text line, and at most MostNames of them are shown;
    /// for example, 450 unmet names give 10 lines of 40, and the last line ends with a note that 50
    /// more remain.
    /// </summary>
    private const int NamesPerLine = 40;
    private const int MostNames = 400;

    /// <summary>
    /// The panel is open exactly when this is non-null; IsOpen, Tick and Refill all test it.
    /// </summary>
    private static GameObject? _panel;
    private static RectTransform? _list;
    private static RectTransform? _details;
    private static ScrollRect? _listScroll;
    private static ScrollRect? _detailScroll;
    private static Text? _summary;
    private static Text? _note;
    private static Text? _filterLabel;
    private static Text? _secretLabel;
    private static Text? _pinLabel;
    /// <summary>
    /// The selected achievement id, filter and secret toggle are not reset by Close, so reopening
    /// the window keeps them.
    /// </summary>
    private static string? _selected;
    private static Filter _filter = Filter.All;
    private static bool _secrets;
    /// <summary>
    /// The hash that was last drawn, compared by Tick against a fresh Signature to decide whether
    /// to redraw.
    /// </summary>
    private static int _signature;
    /// <summary>
    /// The unscaled time before which Tick skips its check.
    /// </summary>
    private static float _nextCheck;
    /// <summary>
    /// The list row that gamepad selection should land on; FillList sets it and Build and Refill
    /// hand it to the EventSystem.
    /// </summary>
    private static GameObject? _first;

    internal static bool IsOpen => _panel != null;

    internal static void Open()
    {
        Player player = Player.m_localPlayer;
        // Does nothing without a local player or a front canvas, or on a headless server.
        if (GUIManager.IsHeadless() || player == null || GUIManager.CustomGUIFront == null)
        {
            return;
        }
        // A second call while the window is open leaves the existing panel alone.
        if (_panel != null)
        {
            return;
        }

        AchievementGoals.All();
        // If the remembered selection no longer resolves, the first pinned goal becomes the
        // selection, or nothing when no goal is pinned.
        if (AchievementGoals.Find(_selected) == null)
        {
            _selected = AchievementGoals.Pinned.Count > 0 ? AchievementGoals.Pinned[0] : null;
        }

        Build();
    }

    /// <summary>
    /// The panel is destroyed and input is unblocked only if a panel exists, but every reference is
    /// cleared in either case, so later calls to Refill or FillList return early.
    /// </summary>
    internal static void Close()
    {
        if (_panel != null)
        {
            UnityEngine.Object.Destroy(_panel);
            _panel = null;
            GUIManager.BlockInput(false);
        }
        _list = null;
        _details = null;
        _listScroll = null;
        _detailScroll = null;
        _summary = null;
        _note = null;
        _filterLabel = null;
        _secretLabel = null;
        _pinLabel = null;
        _first = null;
    }

    /// <summary>
    /// Closes the window when the player is gone or dead or cancel is pressed, and otherwise checks
    /// for changes at most once per second.
    /// </summary>
    internal static void Tick()
    {
        if (_panel == null)
        {
            return;
        }

        Player? player = Player.m_localPlayer;
        if (player == null || player.IsDead() || ControllerUi.CancelPressed())
        {
            Close();
            return;
        }

        if (Time.unscaledTime < _nextCheck)
        {
            return;
        }
        // Unscaled time keeps the polling going while the game's time scale is changed; a check at
        // 10.3 s schedules the next one at 11.3 s.
        _nextCheck = Time.unscaledTime + 1f;
        if (Signature() != _signature)
        {
            Refill();
        }
    }

    // Changes whenever pins or progress change, so the window knows when to redraw
    private static int Signature()
    {
        // The pin version enters with a large weight, and each achievement is folded in order with
        // a factor of 31 plus its met count and, for numeric goals, its whole value. Fractional
        // gains below one unit therefore cause no redraw. For example, pin version 2 with one
        // non-numeric achievement at 1 met gives 15838 * 31 + 17 = 490995. Overflow wraps in C#'s
        // default unchecked arithmetic.
        int value = AchievementGoals.PinsVersion * 7919;
        IReadOnlyList<Achievement> all = AchievementGoals.All();
        for (int i = 0; i < all.Count; i++)
        {
            AchievementGoals.Tally tally = AchievementGoals.Count(all[i]);
            value = (value * 31) + (tally.Met * 17) + (tally.Numeric ? Mathf.FloorToInt(tally.Value) : 0);
        }
        return value;
    }

    // The panel

    private static void Build()
    {
        // Creates a centred wood panel on the front canvas, keeps it scaled and on screen, and
        // blocks game input until Close.
        GUIManager gui = GUIManager.Instance;
        Vector2 middle = new Vector2(0.5f, 0.5f);
        _panel = gui.CreateWoodpanel(GUIManager.CustomGUIFront.transform, middle, middle, Vector2.zero, Width, Tall, true);
        _panel.name = "MP_AchievementGoals";
        PanelScale.Attach((RectTransform)_panel.transform, new Vector2(Width, Tall));
        PanelScale.KeepOnScreen((RectTransform)_panel.transform);
        GUIManager.BlockInput(true);
        // Cleared before Refill so that only a row from this build can become the focus target.
        _first = null;

        Label(_panel.transform, Loc.T("goals_title"), new Vector2(0f, 304f), 32, 600f, 44f, gui.NorseBold, gui.ValheimOrange, TextAnchor.MiddleCenter);
        _summary = Label(_panel.transform, "", new Vector2(0f, 272f), 16, 700f, 24f, gui.AveriaSerif, gui.ValheimBeige, TextAnchor.MiddleCenter);
        // These buttons start with empty text; Refill writes the filter and secret labels, and
        // SetPin writes the pin label.
        _filterLabel = TopButton(gui, "", new Vector2(-375f, 234f), 190f, NextFilter);
        _secretLabel = TopButton(gui, "", new Vector2(-175f, 234f), 190f, ToggleSecrets);
        _pinLabel = TopButton(gui, "", new Vector2(350f, 234f), 240f, PinSelected);
        TopButton(gui, Loc.T("goals_close"), new Vector2(ListWide, 304f), 110f, Close);

        // Both scroll views are placed around the centre, and their ScrollRects are captured
        // through the out parameters so that scroll positions can be saved and restored.
        _list = Scroll(gui, new Vector2(-270f, -38f), ListWide, 490f, out _listScroll);
        _details = Scroll(gui, new Vector2(220f, -38f), DetailWide, 490f, out _detailScroll);
        _note = Label(_panel.transform, "", new Vector2(0f, -312f), 13, 940f, 36f, gui.AveriaSerif, gui.ValheimBeige, TextAnchor.MiddleCenter);
        ControllerUi.FollowSelection(_listScroll);

        // Refill must run before the focus call, because it creates the rows and sets _first.
        Refill();
        if (_first != null && EventSystem.current != null)
        {
            EventSystem.current.SetSelectedGameObject(_first);
        }
        ControllerUi.Focus(_panel);
    }

    /// <summary>
    /// Returns the button's Text so the caller can relabel it later; the click listener wraps the
    /// given action.
    /// </summary>
    private static Text TopButton(GUIManager gui, string value, Vector2 position, float width, Action action)
    {
        Vector2 middle = new Vector2(0.5f, 0.5f);
        GameObject button = gui.CreateButton(value, _panel!.transform, middle, middle, position, width, 36f);
        Text? text = button.GetComponentInChildren<Text>();
        if (text != null)
        {
            text.fontSize = 15;
            text.supportRichText = true;
        }
        button.GetComponent<Button>()?.onClick.AddListener(() => action());
        return text!;
    }

    /// <summary>
    /// Returns the scroll view's content transform, or null when no ScrollRect or content is found,
    /// in which case FillList and ShowDetails draw nothing into it.
    /// </summary>
    private static RectTransform? Scroll(GUIManager gui, Vector2 position, float width, float height, out ScrollRect? scroll)
    {
        GameObject view = gui.CreateScrollView(_panel!.transform, false, true, 8f, 10f, gui.ValheimScrollbarHandleColorBlock, new Color(0.156862751f, 0.1019608f, 0.0627451f, 1f), width, height);
        RectTransform rect = (RectTransform)view.transform;
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = position;

        scroll = view.GetComponentInChildren<ScrollRect>();
        RectTransform? content = scroll != null ? scroll.content : null;
        if (content == null)
        {
            return null;
        }

        // The layout group stacks children vertically at full width and takes each child's height
        // from its LayoutElement, as set by Height.
        VerticalLayoutGroup layout = content.GetComponent<VerticalLayoutGroup>() ?? content.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.spacing = 4f;
        layout.padding = new RectOffset(8, 8, 8, 8);
        layout.childControlWidth = true;
        layout.childForceExpandWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandHeight = false;
        // The size fitter grows the content to the stacked height so the scrollbar can reach every
        // row.
        ContentSizeFitter fitter = content.GetComponent<ContentSizeFitter>() ?? content.gameObject.AddComponent<ContentSizeFitter>();
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        return content;
    }

    private static Text? Label(Transform parent, string value, Vector2 position, int size, float width, float height, Font font, Color color, TextAnchor anchor)
    {
        Vector2 middle = new Vector2(0.5f, 0.5f);
        GameObject text = GUIManager.Instance.CreateText(value, parent, middle, middle, position, font, size, color, true, Color.black, width, height, false);
        Text? t = text.GetComponent<Text>();
        if (t != null)
        {
            t.alignment = anchor;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.supportRichText = true;
        }
        return t;
    }

    /// <summary>
    /// Removes all children of a content area before it is redrawn; a null area is ignored.
    /// </summary>
    private static void Clear(RectTransform? content)
    {
        if (content == null)
        {
            return;
        }
        for (int i = content.childCount - 1; i >= 0; i--)
        {
            UnityEngine.Object.Destroy(content.GetChild(i).gameObject);
        }
    }

    private static void Height(GameObject item, float value)
    {
        // Setting the minimum and preferred height to the same value fixes the child's height
        // inside the vertical layout.
        LayoutElement element = item.GetComponent<LayoutElement>() ?? item.AddComponent<LayoutElement>();
        element.minHeight = value;
        element.preferredHeight = value;
    }

    /// <summary>
    /// Adds one wrapped text block to a content area, with header styling when asked.
    /// </summary>
    private static void Line(RectTransform parent, string value, float width, int size = 15, bool header = false)
    {
        GUIManager gui = GUIManager.Instance;
        Vector2 middle = new Vector2(0.5f, 0.5f);
        GameObject text = gui.CreateText(value, parent, middle, middle, Vector2.zero, header ? gui.NorseBold : gui.AveriaSerif, size, header ? gui.ValheimOrange : gui.ValheimBeige, true, Color.black, width, 20f, false);
        Text? t = text.GetComponent<Text>();
        if (t != null)
        {
            t.alignment = TextAnchor.UpperLeft;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.supportRichText = true;
            // The text is created 20 units tall and then resized to its wrapped height plus 4,
            // with a floor of 22; a block with a preferred height of 60 gets 64.
            Height(text, Mathf.Max(22f, t.preferredHeight + 4f));
        }
    }

    // Gold is what counts, green is done, grey is left

    private static string Gold(string text)
    {
        return "<color=#ffcc55>" + text + "</color>";
    }

    private static string Dim(string text)
    {
        return "<color=#9a8f7a>" + text + "</color>";
    }

    private static string Green(string text)
    {
        return "<color=#a5d67a>" + text + "</color>";
    }

    // A secret stays hidden until it is earned, unless secrets are shown

    private static bool Hidden(Achievement achievement, AchievementGoals.Tally tally)
    {
        return achievement.m_isSecret && !tally.Done && !_secrets;
    }

    private static string ShownName(Achievement achievement, AchievementGoals.Tally tally)
    {
        return Hidden(achievement, tally) ? SagaRecord.Localize("$inventory_achievement_secret") : AchievementGoals.Name(achievement);
    }

    /// <summary>
    /// Completed goals show the done text. Numeric goals show value against target, formatted with
    /// their unit. Other goals show met criteria against total criteria.
    /// </summary>
    private static string Short(AchievementGoals.Tally tally)
    {
        if (tally.Done)
        {
            return Loc.T("goals_hud_done");
        }
        return tally.Numeric
            ? Loc.T("goals_count", AchievementGoals.Number(tally.Value, tally.Unit), AchievementGoals.Number(tally.Target, tally.Unit))
            : Loc.T("goals_count", tally.Met, tally.Total);
    }

    // The lists

    private static void Refill()
    {
        if (_panel == null)
        {
            return;
        }
        // The signature is taken before drawing so Tick does not redraw the same state again a
        // second later.
        _signature = Signature();

        Player? player = Player.m_localPlayer;
        IReadOnlyList<Achievement> all = AchievementGoals.All();
        int done = 0;
        for (int i = 0; i < all.Count; i++)
        {
            if (AchievementGoals.Count(all[i]).Done)
            {
                done++;
            }
        }

        if (_summary != null)
        {
            // The summary shows earned and total counts, the player name, and the pinned count
            // against the limit of 3 that ShowDetails also enforces.
            _summary.text = Loc.T("goals_summary", done, all.Count, player != null ? player.GetPlayerName() : "") + "     " + Gold(Loc.T("goals_pinned", AchievementGoals.Pinned.Count, 3));
        }
        if (_filterLabel != null)
        {
            _filterLabel.text = Loc.T(_filter == Filter.Left ? "goals_filter_todo" : _filter == Filter.Earned ? "goals_filter_done" : "goals_filter_all");
        }
        if (_secretLabel != null)
        {
            _secretLabel.text = Loc.T(_secrets ? "goals_secrets_hide" : "goals_secrets_show");
        }
        if (_note != null)
        {
            // The footer shows a dim hint while AchievementGoals.Counting is true, and a gold
            // notice otherwise.
            _note.text = AchievementGoals.Counting()
                ? Dim(Loc.T("goals_hint"))
                : Gold(Loc.T("goals_not_counting"));
        }

        FillList(all);
        ShowDetails();
        // Focus is moved back to the list only while a gamepad is active.
        if (_first != null && EventSystem.current != null && ZInput.IsGamepadActive())
        {
            EventSystem.current.SetSelectedGameObject(_first);
        }
    }

    private static void FillList(IReadOnlyList<Achievement> all)
    {
        if (_list == null)
        {
            return;
        }

        // The scroll position is saved before the rows are destroyed and restored afterwards, so a
        // periodic redraw does not jump the list.
        float scroll = _listScroll != null ? _listScroll.verticalNormalizedPosition : 1f;
        Clear(_list);
        GameObject? first = null;
        GameObject? current = null;
        int shown = 0;
        for (int i = 0; i < all.Count; i++)
        {
            Achievement achievement = all[i];
            AchievementGoals.Tally tally = AchievementGoals.Count(achievement);
            // The filter is applied per achievement using its current tally.
            if (_filter == Filter.Left && tally.Done)
            {
                continue;
            }
            if (_filter == Filter.Earned && !tally.Done)
            {
                continue;
            }
            shown++;
            GameObject row = Row(achievement, tally);
            if (first == null)
            {
                first = row;
            }
            if (achievement.m_id == _selected)
            {
                current = row;
            }
        }
        // An empty result still gets a placeholder line.
        if (shown == 0)
        {
            Line(_list, Dim(Loc.T("goals_nothing")), 390f);
        }
        // Focus prefers the selected row, then the first shown row, and otherwise keeps the
        // previous value.
        _first = current ?? first ?? _first;
        if (_listScroll != null)
        {
            _listScroll.verticalNormalizedPosition = scroll;
        }
    }

    /// <summary>
    /// Builds a clickable row from a plus or minus mark, the name (gold when pinned, bold when
    /// selected) and short progress.
    /// </summary>
    private static GameObject Row(Achievement achievement, AchievementGoals.Tally tally)
    {
        GUIManager gui = GUIManager.Instance;
        bool pinned = AchievementGoals.IsPinned(achievement.m_id);
        bool selected = achievement.m_id == _selected;
        string name = ShownName(achievement, tally);
        string mark = tally.Done ? Green("+ ") : Dim("- ");
        string line = pinned ? Gold(name) : name;
        if (selected)
        {
            line = "<b>" + line + "</b>";
        }

        // Masked secrets show "?" instead of a count, so their progress is not revealed.
        string text = mark + line + "   " + (tally.Done ? Green(Short(tally)) : Dim(Hidden(achievement, tally) ? "?" : Short(tally)));
        Vector2 middle = new Vector2(0.5f, 0.5f);
        GameObject item = gui.CreateButton(text, _list!, middle, middle, Vector2.zero, 390f, 40f);
        Height(item, 40f);
        Text? label = item.GetComponentInChildren<Text>();
        if (label != null)
        {
            label.alignment = TextAnchor.MiddleLeft;
            label.fontSize = 15;
            label.supportRichText = true;
            label.resizeTextForBestFit = true;
            label.resizeTextMinSize = 10;
            label.resizeTextMaxSize = 15;
            RectTransform rect = label.rectTransform;
            // The label's left edge moves in 48 units to clear the 32-unit icon centred 24 units
            // from the left.
            rect.offsetMin = new Vector2(48f, rect.offsetMin.y);
        }
        // Earned achievements show their normal icon; the rest show the locked icon.
        Picture(item.transform, tally.Done ? achievement.m_icon : achievement.m_iconLocked, 32f, new Vector2(24f, 0f));

        // The id is copied to a local so each click handler keeps its own row's id.
        string id = achievement.m_id;
        Button? button = item.GetComponent<Button>();
        button?.onClick.AddListener(() => Select(id));
        return item;
    }

    /// <summary>
    /// Adds an image anchored to the parent's left middle; with no sprite, nothing is added.
    /// </summary>
    private static void Picture(Transform parent, Sprite? icon, float size, Vector2 left)
    {
        if (icon == null)
        {
            return;
        }
        GameObject holder = new GameObject("icon", typeof(RectTransform));
        RectTransform rect = (RectTransform)holder.transform;
        rect.SetParent(parent, false);
        rect.anchorMin = new Vector2(0f, 0.5f);
        rect.anchorMax = new Vector2(0f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = new Vector2(size, size);
        rect.anchoredPosition = left;
        Image image = holder.AddComponent<Image>();
        image.sprite = icon;
        image.preserveAspect = true;
        // Raycasts are off so clicks on the icon reach the button underneath.
        image.raycastTarget = false;
    }

    /// <summary>
    /// Makes the clicked achievement current and redraws both halves.
    /// </summary>
    private static void Select(string id)
    {
        _selected = id;
        // A new entry starts at its top
        if (_detailScroll != null)
        {
            // Setting the position to the top before Refill makes ShowDetails save and restore the
            // top instead of the previous entry's offset; the second assignment repeats it once
            // the new content exists.
            _detailScroll.verticalNormalizedPosition = 1f;
        }
        Refill();
        if (_detailScroll != null)
        {
            _detailScroll.verticalNormalizedPosition = 1f;
        }
    }

    private static void NextFilter()
    {
        // Cycles All, then Left, then Earned, then All again.
        _filter = _filter == Filter.All ? Filter.Left : _filter == Filter.Left ? Filter.Earned : Filter.All;
        if (_listScroll != null)
        {
            // The list goes back to the top so FillList restores the top and not the old offset.
            _listScroll.verticalNormalizedPosition = 1f;
        }
        Refill();
    }

    private static void ToggleSecrets()
    {
        _secrets = !_secrets;
        Refill();
    }

    /// <summary>
    /// Unpinning is always allowed. Pinning is refused for earned or masked achievements, the same
    /// cases ShowDetails disables.
    /// </summary>
    private static void PinSelected()
    {
        Achievement? achievement = AchievementGoals.Find(_selected);
        Player? player = Player.m_localPlayer;
        if (achievement == null || player == null)
        {
            return;
        }
        AchievementGoals.Tally tally = AchievementGoals.Count(achievement);
        if (AchievementGoals.IsPinned(achievement.m_id))
        {
            AchievementGoals.Unpin(achievement.m_id);
        }
        else
        {
            if (tally.Done || Hidden(achievement, tally))
            {
                return;
            }
            // When Pin refuses, the player gets a centre message and nothing is redrawn.
            if (!AchievementGoals.Pin(achievement.m_id))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("goals_full_note"));
                return;
            }
        }
        Refill();
    }

    // The right half

    private static void ShowDetails()
    {
        if (_details == null)
        {
            return;
        }
        float scroll = _detailScroll != null ? _detailScroll.verticalNormalizedPosition : 1f;
        Clear(_details);
        Achievement? achievement = AchievementGoals.Find(_selected);
        // Detail text is 30 units narrower than the scroll view, giving 490.
        float wide = DetailWide - 30f;

        // With no selection, the pin button is disabled and a prompt to pick an entry is shown.
        if (achievement == null)
        {
            SetPin(Dim(Loc.T("goals_pin")), false);
            Line(_details, Loc.T("goals_pick"), wide);
            return;
        }

        AchievementGoals.Tally tally = AchievementGoals.Count(achievement);
        bool secret = Hidden(achievement, tally);
        bool pinned = AchievementGoals.IsPinned(achievement.m_id);
        // The pin button state is checked in order: pinned allows unpinning, and earned, masked or
        // full at 3 pins disable it; only otherwise can the goal be pinned.
        if (pinned)
        {
            SetPin(Loc.T("goals_unpin"), true);
        }
        else if (tally.Done)
        {
            SetPin(Dim(Loc.T("goals_earned_already")), false);
        }
        else if (secret)
        {
            SetPin(Dim(Loc.T("goals_secret_pin")), false);
        }
        else if (AchievementGoals.Pinned.Count >= 3)
        {
            SetPin(Dim(Loc.T("goals_full")), false);
        }
        else
        {
            SetPin(Loc.T("goals_pin"), true);
        }

        Line(_details, ShownName(achievement, tally), wide, 24, true);
        string description = secret ? SagaRecord.Localize("$inventory_achievement_secret_description") : SagaRecord.Localize(achievement.m_description);
        if (description.Length > 0)
        {
            Line(_details, "<i>" + description + "</i>", wide);
        }
        // The share is clamped to the range 0 to 1 and floored to a whole percent; a share of
        // 0.376 shows as 37.
        int percent = Mathf.FloorToInt(Mathf.Clamp01(tally.Share) * 100f);
        string progress = tally.Done ? Green(Loc.T("goals_earned")) : Gold(Loc.T("goals_progress", tally.Met, tally.Total, percent));
        if (pinned)
        {
            progress = progress + "   " + Dim(Loc.T("goals_is_goal"));
        }
        Line(_details, progress, wide, 16);

        // A masked secret shows only its name, masked description and progress, with no
        // requirement breakdown.
        if (secret)
        {
            return;
        }
        // The difficulty it must be earned on
        if (achievement.m_difficultyRequirement != DifficultyRequirement.Always && achievement.m_difficultyRequirement != DifficultyRequirement.Easy)
        {
            Line(_details, Dim(Loc.T("goals_difficulty", AchievementGoals.Difficulty(achievement.m_difficultyRequirement))), wide, 14);
        }

        // The stats bucket may be null, so each dictionary is passed with ?. and the helpers treat
        // null as no progress.
        PlayerProfile.PlayerStats stats = AchievementGoals.Bucket(achievement);
        Stats(achievement, stats, wide);
        Enemies(achievement, stats, wide);
        Section("goals_kind_craft", achievement.m_itemCraftTriggers, stats?.m_itemCraftStats, wide);
        Section("goals_kind_pickup", achievement.m_itemPickupTriggers, stats?.m_itemPickupStats, wide);
        Section("goals_kind_eat", achievement.m_foodEatenTriggers, stats?.m_foodEatenStats, wide);
        Section("goals_kind_pick", achievement.m_pickableTriggers, stats?.m_pickableStats, wide);
        Section("goals_kind_build", achievement.m_piecePlacedTriggers, stats?.m_piecesPlacedStats, wide);
        Section("goals_kind_world", achievement.m_knownWorldTriggers, stats?.m_knownWorlds, wide);
        Section("goals_kind_worldkey", achievement.m_knownWorldKeysTriggers, stats?.m_knownWorldKeys, wide);
        Section("goals_kind_command", achievement.m_knownCommandsTriggers, stats?.m_knownCommands, wide);
        Others(achievement, wide);

        if (_detailScroll != null)
        {
            _detailScroll.verticalNormalizedPosition = scroll;
        }
    }

    /// <summary>
    /// Relabels the pin button and enables or disables the Button found on the label's parents.
    /// </summary>
    private static void SetPin(string text, bool active)
    {
        if (_pinLabel == null)
        {
            return;
        }
        _pinLabel.text = text;
        Button? button = _pinLabel.GetComponentInParent<Button>();
        if (button != null)
        {
            button.interactable = active;
        }
    }

    /// <summary>
    /// A met row is green with its mark; an unmet row dims only the mark and leaves the name in the
    /// default colour.
    /// </summary>
    private static string Row(bool met, string name, string progress)
    {
        return (met ? Green("+ " + name) : Dim("- ") + name) + "   " + Dim(progress);
    }

    /// <summary>
    /// Section heading, followed by that section's met count against its total in gold.
    /// </summary>
    private static void Heading(string key, int met, int total, float wide)
    {
        Line(_details, Loc.T(key) + "   " + Gold(Loc.T("goals_count", met, total)), wide, 18, true);
    }

    /// <summary>
    /// Lists every player-stat threshold on its own line, without the name-only summary that Rows
    /// uses for long sections.
    /// </summary>
    private static void Stats(Achievement achievement, PlayerProfile.PlayerStats? stats, float wide)
    {
        List<Achievement.PlayerStatRequirement> list = achievement.m_statTrigger;
        if (list == null || list.Count == 0)
        {
            return;
        }
        int met = 0;
        StringBuilder rows = new StringBuilder();
        foreach (Achievement.PlayerStatRequirement requirement in list)
        {
            float value = 0f;
            // A missing stat leaves the value at 0 and counts as unmet; a stat counts as met only
            // when it is at or above the threshold.
            bool done = stats != null && stats.m_stats != null && stats.m_stats.TryGetValue(requirement.m_stat, out value) && value >= requirement.m_amountAboveEquals;
            if (done)
            {
                met++;
            }
            AchievementGoals.Unit unit = AchievementGoals.UnitOf(requirement.m_stat);
            if (rows.Length > 0)
            {
                rows.Append('\n');
            }
            // The shown value is capped at the target, so 1500 against a target of 1000 reads as
            // 1000 of 1000.
            rows.Append(Row(done, AchievementGoals.StatName(requirement.m_stat), Loc.T("goals_count", AchievementGoals.Number(Mathf.Min(value, requirement.m_amountAboveEquals), unit), AchievementGoals.Number(requirement.m_amountAboveEquals, unit))));
        }
        Heading("goals_kind_stat", met, list.Count, wide);
        Line(_details, rows.ToString(), wide);
    }

    /// <summary>
    /// Each kill requirement is checked against the enemy stats picked by its modifier, and the
    /// matching count comes back through the out value.
    /// </summary>
    private static void Enemies(Achievement achievement, PlayerProfile.PlayerStats? stats, float wide)
    {
        List<Achievement.EnemyStatRequirement> all = achievement.m_enemyStatsTriggers;
        if (all == null || all.Count == 0)
        {
            return;
        }
        List<KeyValuePair<string, string>> rows = new List<KeyValuePair<string, string>>(all.Count);
        List<string> left = new List<string>();
        int met = 0;
        foreach (Achievement.EnemyStatRequirement requirement in all)
        {
            bool done = AchievementGoals.Met(AchievementGoals.Enemies(stats, requirement.m_modifier), requirement.m_stat, requirement.m_amount, requirement.m_operator, out float count);
            string name = AchievementGoals.Word(requirement.m_stat);
            // Normal and Reach10 requirements keep the plain enemy name; other modifiers get a
            // localized suffix.
            if (requirement.m_modifier != KillModifiers.Normal && requirement.m_modifier != KillModifiers.Reach10)
            {
                name = name + " " + Loc.T("goals_mod_" + requirement.m_modifier);
            }
            if (done)
            {
                met++;
            }
            else
            {
                left.Add(name);
            }
            // Each entry pairs the full formatted row with the bare name, so Rows can switch to a
            // list of names only.
            rows.Add(new KeyValuePair<string, string>(Row(done, name, Loc.T("goals_count", AchievementGoals.Number(Mathf.Min(count, requirement.m_amount), AchievementGoals.Unit.None), AchievementGoals.Number(requirement.m_amount, AchievementGoals.Unit.None))), name));
        }
        Heading("goals_kind_kill", met, all.Count, wide);
        Rows(rows, left, wide);
    }

    // A list of things, one line each while it is short, the rest by name

    private static void Section(string key, List<Achievement.DictStatRequirement>? list, Dictionary<string, float>? dict, float wide)
    {
        if (list == null || list.Count == 0)
        {
            return;
        }
        List<KeyValuePair<string, string>> rows = new List<KeyValuePair<string, string>>(list.Count);
        List<string> left = new List<string>();
        int met = 0;
        foreach (Achievement.DictStatRequirement requirement in list)
        {
            bool done = AchievementGoals.Met(dict, requirement.m_stat, requirement.m_amount, requirement.m_operator, out float count);
            string name = AchievementGoals.Word(requirement.m_stat);
            if (done)
            {
                met++;
            }
            else
            {
                left.Add(name);
            }
            rows.Add(new KeyValuePair<string, string>(Row(done, name, Loc.T("goals_count", AchievementGoals.Number(Mathf.Min(count, requirement.m_amount), AchievementGoals.Unit.None), AchievementGoals.Number(requirement.m_amount, AchievementGoals.Unit.None))), name));
        }
        Heading(key, met, list.Count, wide);
        Rows(rows, left, wide);
    }

    /// <summary>
    /// Up to ShortList rows are drawn as one text block. Longer sections show either an all-done
    /// line or the unmet names, sorted case-insensitively in the current culture.
    /// </summary>
    private static void Rows(List<KeyValuePair<string, string>> rows, List<string> left, float wide)
    {
        if (rows.Count <= ShortList)
        {
            StringBuilder text = new StringBuilder();
            foreach (KeyValuePair<string, string> row in rows)
            {
                if (text.Length > 0)
                {
                    text.Append('\n');
                }
                text.Append(row.Key);
            }
            Line(_details, text.ToString(), wide);
            return;
        }
        if (left.Count == 0)
        {
            Line(_details, Green(Loc.T("goals_all_done")), wide);
            return;
        }
        left.Sort(StringComparer.CurrentCultureIgnoreCase);
        Line(_details, Gold(Loc.T("goals_left", left.Count)), wide);
        int cap = Mathf.Min(left.Count, MostNames);
        for (int start = 0; start < cap; start += NamesPerLine)
        {
            int count = Mathf.Min(NamesPerLine, cap - start);
            string row = string.Join(", ", left.GetRange(start, count).ToArray());
            // Only the last drawn line gets the remaining count, and only when names were cut off
            // at MostNames.
            if (start + count >= cap && left.Count > cap)
            {
                row = row + ", " + Loc.T("goals_more", left.Count - cap);
            }
            Line(_details, row, wide, 14);
        }
    }

    // Other achievements that must be earned first

    private static void Others(Achievement achievement, float wide)
    {
        List<Achievement> others = achievement.m_otherAchievementTriggers;
        if (others == null || others.Count == 0)
        {
            return;
        }
        int met = 0;
        StringBuilder rows = new StringBuilder();
        foreach (Achievement other in others)
        {
            // Null entries are skipped, although the heading total still uses the full list count.
            if (other == null)
            {
                continue;
            }
            AchievementGoals.Tally tally = AchievementGoals.Count(other);
            if (tally.Done)
            {
                met++;
            }
            if (rows.Length > 0)
            {
                rows.Append('\n');
            }
            rows.Append(Row(tally.Done, ShownName(other, tally), Short(tally)));
        }
        Heading("goals_kind_other", met, others.Count, wide);
        Line(_details, rows.ToString(), wide);
    }
}
