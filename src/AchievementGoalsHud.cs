/*
 * Draws a board at the right of the screen under the game's HUD root, with one row per pinned
 * achievement showing its icon, name, progress line and bar. AchievementGoals.Tick calls Tick with
 * the local player. Tick hides the board when there is no player or HUD, or when nothing is pinned
 * and the layout editor is closed. Otherwise it builds the board once, keeps it sized and on
 * screen, and at most every half second reads progress. Assign refills the rows from the pins
 * whenever AchievementGoals.PinsVersion moves. Update then asks AchievementGoals.Count for each
 * row and rewrites it only when the counted numbers change. Forget, run on shutdown, drops every
 * object so the next Tick builds afresh.
 */
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content;

/// <summary>
/// The pinned achievements, on the screen while a character plays with this turned on: up to
/// three rows at the right of the screen.
///
/// It does no work of its own: it asks <see cref="AchievementGoals"/> for a progress value twice
/// a second and puts it on a bar.
/// </summary>
internal static class AchievementGoalsHud
{
    /// <summary>The width of the board.</summary>
    private const float Wide = 290f;

    /// <summary>The height of the heading above the rows.</summary>
    private const float HeadTall = 26f;

    /// <summary>Tall enough for the name, the progress line and the bar.</summary>
    private const float RowTall = 46f;

    /// <summary>
    /// BarWide is 250, which leaves room on the right for the 30-wide icon plus an 8 gap. The name,
    /// the progress line and the bar all share that width from 38 in, so 38 + 250 = 288 fits within
    /// the 290 board.
    /// </summary>
    private const float IconSize = 30f;
    private const float BarTall = 5f;
    private const float BarWide = Wide - 40f;

    /// <summary>Top and right of the highest one.</summary>
    private static readonly Vector2 Home = new(-24f, 150f);

    /// <summary>
    /// Gold fills a bar still in progress, Green marks a completed row, and Dim is for the progress
    /// line and the empty note.
    /// </summary>
    private static readonly Color Gold = new(1f, 0.8f, 0.333f, 1f);
    private static readonly Color Green = new(0.647f, 0.839f, 0.478f, 1f);
    private static readonly Color Dim = new(0.604f, 0.561f, 0.478f, 1f);

    /// <summary>
    /// One row's objects, plus the numbers last shown, so Update can tell when nothing has changed
    /// and skip the rewrite.
    /// </summary>
    private sealed class Slot
    {
        public GameObject Root = null!;
        public Image Icon = null!;
        public Text Name = null!;
        public Text Progress = null!;
        public RectTransform Fill = null!;
        public Image FillImage = null!;

        /// <summary>Which achievement is in this row now, or none.</summary>
        public string? Id;

        /// <summary>Whether the achievement was complete the last time it was asked about.</summary>
        public bool Done;

        /// <summary>Whether any progress has been read since the row was filled.</summary>
        public bool Known;

        /// <summary>
        /// These are the numbers as displayed, with distances already divided by 100. The -1 start
        /// never equals a real read, and Assign sets them back to -1.
        /// </summary>
        public int Met = -1;
        public int Total = -1;
        public int Value = -1;
        public int Target = -1;
    }

    /// <summary>
    /// Exactly MostPins rows; row i shows Pinned[i].
    /// </summary>
    private static readonly Slot[] Slots = new Slot[AchievementGoals.MostPins];

    private static GameObject? _root;
    private static RectTransform? _rect;
    private static Text? _head;
    private static Text? _empty;

    /// <summary>
    /// These hold the last screen size and the PinsVersion the rows were filled for, where -1
    /// forces a refill. They also hold the row count the board is sized for and the Time.time of
    /// the next read.
    /// </summary>
    private static int _acrossWas;
    private static int _upWas;
    private static int _builtFor = -1;
    private static int _rowsShown = -1;
    private static float _next;

    internal static bool Showing => _root != null && _root.activeSelf;

    /// <summary>
    /// Null until the board is built, or after Forget.
    /// </summary>
    internal static RectTransform? LayoutRect => _root != null ? _rect : null;

    internal static void Hide()
    {
        if (_root != null && _root.activeSelf)
        {
            _root.SetActive(false);
        }
    }

    /// <summary>Gone with the world; the objects die with the scene.</summary>
    internal static void Forget()
    {
        if (_root != null)
        {
            // The Slots entries are nulled too, so nothing points at destroyed rows and Create
            // makes new ones on the next Tick.
            Object.Destroy(_root);
        }

        _root = null;
        _rect = null;
        _head = null;
        _empty = null;
        for (int i = 0; i < Slots.Length; i++)
        {
            Slots[i] = null!;
        }

        _builtFor = -1;
        _rowsShown = -1;
    }

    internal static void Tick(Player? player)
    {
        int pinned = AchievementGoals.Pinned.Count;
        // While the layout editor is open the board stays up even with no pins, so it can be
        // moved.
        bool editing = HudLayoutEditor.IsOpen;
        if (player == null || Hud.instance == null || Hud.instance.m_rootObject == null
            || (pinned == 0 && !editing))
        {
            Hide();
            return;
        }

        if (_root == null)
        {
            Create();
            // Create leaves _root null when GUIManager.Instance is missing; the next Tick tries
            // again.
            if (_root == null)
            {
                return;
            }
        }

        if (!_root.activeSelf)
        {
            _root.SetActive(true);
            // A zero time makes the first Tick after showing read at once instead of waiting up to
            // half a second.
            _next = 0f;
        }

        // Put back home and kept on-screen whenever the screen size changes.
        if (Screen.width != _acrossWas || Screen.height != _upWas)
        {
            _acrossWas = Screen.width;
            _upWas = Screen.height;
            _rect!.anchoredPosition = Home;
            PanelScale.KeepOnScreen(_rect);
        }

        // At least one row, so the editor has something to grab when nothing is pinned.
        int rows = pinned == 0 ? 1 : pinned;
        // For example, two pins give 26 + 46 × 2 = 118 high; no pins gives one row, 72 high.
        if (rows != _rowsShown)
        {
            _rowsShown = rows;
            _rect!.sizeDelta = new Vector2(Wide, HeadTall + RowTall * rows);
        }

        // The "none" note shows only while nothing is pinned, in the place of the first row.
        if (_empty != null && _empty.gameObject.activeSelf != (pinned == 0))
        {
            _empty.gameObject.SetActive(pinned == 0);
        }

        if (Time.time < _next)
        {
            return;
        }

        // The stats change only when the game records something, so twice a second is enough.
        _next = Time.time + 0.5f;

        if (_builtFor != AchievementGoals.PinsVersion)
        {
            // Assign answers false while a pinned id is not found because the game's list is still
            // empty. _builtFor then stays -1, and the rows are filled again on the next read half
            // a second later.
            _builtFor = Assign() ? AchievementGoals.PinsVersion : -1;
        }

        for (int i = 0; i < Slots.Length; i++)
        {
            Update(Slots[i], player);
        }
    }

    // The screen --------------------------------------------------------------

    /// <summary>
    /// Built under the game's own HUD root.
    /// </summary>
    private static void Create()
    {
        GUIManager? gui = GUIManager.Instance;
        if (gui == null)
        {
            return;
        }

        _root = new GameObject("CysaRa_Goals", typeof(RectTransform));
        _rect = (RectTransform)_root.transform;
        // Anchored to the middle of the right edge with a top-right pivot, so Home puts the
        // board's top-right corner 24 in from the edge and 150 above the middle.
        _rect.SetParent(Hud.instance.m_rootObject.transform, false);
        _rect.anchorMin = new Vector2(1f, 0.5f);
        _rect.anchorMax = new Vector2(1f, 0.5f);
        _rect.pivot = new Vector2(1f, 1f);
        _rect.sizeDelta = new Vector2(Wide, HeadTall + RowTall);
        _rect.anchoredPosition = Home;

        _head = Label(gui, _rect, Loc.T("goals_hud_title"), new Vector2(0f, 0f), Wide, HeadTall,
            gui.NorseBold, 20, gui.ValheimOrange, TextAnchor.MiddleRight);

        _empty = Label(gui, _rect, Loc.T("goals_hud_none"), new Vector2(0f, -HeadTall), Wide, RowTall * 0.6f,
            gui.AveriaSerif, 15, Dim, TextAnchor.MiddleRight);

        for (int i = 0; i < Slots.Length; i++)
        {
            Slots[i] = MakeSlot(gui, i);
        }

        // A zero screen size makes the next Tick place and clamp the board; the -1 values force a
        // resize and an Assign.
        _acrossWas = 0;
        _upWas = 0;
        _builtFor = -1;
        _rowsShown = -1;
        _next = 0f;
    }

    /// <summary>
    /// Puts the label's top-right corner at topRight from the parent's top-right corner. Rich text
    /// is off so names show as written, and raycastTarget is off so the text does not take pointer
    /// events.
    /// </summary>
    private static Text Label(GUIManager gui, RectTransform parent, string value, Vector2 topRight, float width,
        float height, Font font, int size, Color color, TextAnchor anchor)
    {
        Vector2 corner = new(1f, 1f);
        GameObject obj = gui.CreateText(value, parent, corner, corner, Vector2.zero, font, size, color, true,
            Color.black, width, height, false);
        RectTransform rt = (RectTransform)obj.transform;
        rt.pivot = corner;
        rt.anchoredPosition = topRight;

        Text text = obj.GetComponent<Text>();
        if (text != null)
        {
            text.alignment = anchor;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.supportRichText = false;
            text.raycastTarget = false;
        }

        return text;
    }

    private static Slot MakeSlot(GUIManager gui, int index)
    {
        Slot slot = new();
        slot.Root = new GameObject("goal" + index, typeof(RectTransform));
        RectTransform rect = (RectTransform)slot.Root.transform;
        rect.SetParent(_rect, false);
        rect.anchorMin = new Vector2(1f, 1f);
        rect.anchorMax = new Vector2(1f, 1f);
        rect.pivot = new Vector2(1f, 1f);
        rect.sizeDelta = new Vector2(Wide, RowTall);
        // Row tops sit under the heading at -26, -72 and -118.
        rect.anchoredPosition = new Vector2(0f, -HeadTall - (RowTall * index));

        GameObject icon = new("icon", typeof(RectTransform), typeof(Image));
        RectTransform iconRect = (RectTransform)icon.transform;
        iconRect.SetParent(rect, false);
        iconRect.anchorMin = new Vector2(1f, 1f);
        iconRect.anchorMax = new Vector2(1f, 1f);
        iconRect.pivot = new Vector2(1f, 1f);
        iconRect.sizeDelta = new Vector2(IconSize, IconSize);
        iconRect.anchoredPosition = new Vector2(0f, -4f);
        slot.Icon = icon.GetComponent<Image>();
        slot.Icon.preserveAspect = true;
        slot.Icon.raycastTarget = false;

        float leftSet = IconSize + 8f;
        slot.Name = Label(gui, rect, "", new Vector2(-leftSet, -1f), BarWide, 20f, gui.AveriaSerif, 15,
            gui.ValheimBeige, TextAnchor.MiddleRight);
        slot.Progress = Label(gui, rect, "", new Vector2(-leftSet, -19f), BarWide, 16f, gui.AveriaSerif, 13,
            Dim, TextAnchor.MiddleRight);

        GameObject track = new("bar", typeof(RectTransform), typeof(Image));
        RectTransform trackRect = (RectTransform)track.transform;
        trackRect.SetParent(rect, false);
        trackRect.anchorMin = new Vector2(1f, 1f);
        trackRect.anchorMax = new Vector2(1f, 1f);
        trackRect.pivot = new Vector2(1f, 1f);
        trackRect.sizeDelta = new Vector2(BarWide, BarTall);
        trackRect.anchoredPosition = new Vector2(-leftSet, -37f);
        Image trackImage = track.GetComponent<Image>();
        trackImage.color = new Color(0f, 0f, 0f, 0.55f);
        trackImage.raycastTarget = false;

        GameObject bit = new("fill", typeof(RectTransform), typeof(Image));
        slot.Fill = (RectTransform)bit.transform;
        slot.Fill.SetParent(trackRect, false);
        // The fill hangs from the track's left edge and stretches to its full height. Update sets
        // only its width, through sizeDelta.x.
        slot.Fill.anchorMin = new Vector2(0f, 0f);
        slot.Fill.anchorMax = new Vector2(0f, 1f);
        slot.Fill.pivot = new Vector2(0f, 0.5f);
        slot.Fill.anchoredPosition = Vector2.zero;
        slot.Fill.sizeDelta = new Vector2(0f, 0f);
        slot.FillImage = bit.GetComponent<Image>();
        slot.FillImage.color = Gold;
        slot.FillImage.raycastTarget = false;

        // Rows stay hidden until Assign finds an achievement for them.
        slot.Root.SetActive(false);
        return slot;
    }

    /// <summary>
    /// The heading and the note are re-read here as well, so a language change shows the next time
    /// the pins change.
    /// </summary>
    private static bool Assign()
    {
        bool catalogue = true;
        if (_head != null)
        {
            _head.text = Loc.T("goals_hud_title");
        }

        if (_empty != null)
        {
            _empty.text = Loc.T("goals_hud_none");
        }

        for (int i = 0; i < Slots.Length; i++)
        {
            Slot slot = Slots[i];
            if (slot == null)
            {
                continue;
            }

            string? id = i < AchievementGoals.Pinned.Count ? AchievementGoals.Pinned[i] : null;
            Achievement? achievement = AchievementGoals.Find(id);
            // The id is kept only if the game's list has it; a row with an unknown id stays hidden
            // and is skipped by Update.
            slot.Id = achievement != null ? id : null;
            slot.Met = -1;
            slot.Total = -1;
            slot.Value = -1;
            slot.Target = -1;
            // Clearing Known makes the next Update treat the row as freshly filled, so an
            // already-complete pin is not announced.
            slot.Known = false;
            slot.Done = false;

            slot.Root.SetActive(achievement != null);
            if (achievement == null)
            {
                // Read again, so a catalogue that was not there when the save was loaded
                // is caught up with once there is one to read.
                catalogue &= id == null || AchievementGoals.All().Count > 0;
            }
            else
            {
                // The name now; the rest once progress is read.
                slot.Name.text = AchievementGoals.Name(achievement);
            }
        }

        return catalogue;
    }

    private static void Update(Slot? slot, Player? player)
    {
        if (slot == null || slot.Id == null)
        {
            return;
        }

        Achievement? achievement = AchievementGoals.Find(slot.Id);
        if (achievement == null)
        {
            return;
        }

        AchievementGoals.Tally tally = AchievementGoals.Count(achievement);
        // Distances are compared in steps of 100, the 0.1 km the text shows. For example, 1234 and
        // 1299 both give 12, so no rewrite happens between them.
        int value = tally.Numeric
            ? Mathf.FloorToInt(tally.Unit == AchievementGoals.Unit.Distance ? tally.Value / 100f : tally.Value)
            : 0;
        int target = tally.Numeric ? Mathf.FloorToInt(tally.Target) : 0;

        if (slot.Known && tally.Met == slot.Met && tally.Total == slot.Total
            && value == slot.Value && target == slot.Target)
        {
            return;
        }

        // The first read after a row is filled says nothing; only a completion arriving from
        // progress is announced.
        bool reach = slot.Known && !slot.Done;
        // Whether the row was already complete at the last read.
        bool was = slot.Known && slot.Done;
        slot.Known = true;
        slot.Met = tally.Met;
        slot.Total = tally.Total;
        slot.Value = value;
        slot.Target = target;
        slot.Done = tally.Done;

        // The unlocked icon shows once done. The Image is turned off when the achievement has no
        // sprite, so no blank square is drawn.
        slot.Icon.sprite = tally.Done ? achievement.m_icon : achievement.m_iconLocked;
        slot.Icon.enabled = slot.Icon.sprite != null;
        slot.Name.color = tally.Done ? Green : GUIManager.Instance.ValheimBeige;

        if (tally.Done)
        {
            slot.Progress.text = Loc.T("goals_hud_done");
        }
        else if (tally.Numeric)
        {
            slot.Progress.text = Loc.T("goals_count", AchievementGoals.Number(tally.Value, tally.Unit),
                AchievementGoals.Number(tally.Target, tally.Unit));
        }
        else
        {
            slot.Progress.text = Loc.T("goals_count", tally.Met, tally.Total);
        }

        // With BarWide 250, a share of 0.004 gives 1, which is raised to the 2-wide sliver, and a
        // share of 0.5 gives 125.
        slot.Progress.color = tally.Done ? Green : Dim;

        // A sliver as soon as there is any progress, so "some" does not read as nothing.
        slot.Fill.sizeDelta = new Vector2(Mathf.Max(tally.Share > 0f ? 2f : 0f, BarWide * Mathf.Clamp01(tally.Share)), 0f);
        slot.FillImage.color = tally.Done ? Green : Gold;

        // Announced only when a row read earlier as not done now reads as done, so each completion
        // is told once per filling of the row.
        if (reach && !was && tally.Done && player != null)
        {
            player.Message(MessageHud.MessageType.TopLeft, Loc.T("goals_reached", AchievementGoals.Name(achievement)));
            Plugin.Log.LogInfo("Achievement goals: the goal " + achievement.m_id + " is reached for this character.");
        }
    }
}
