/*
 * Builds and runs the Saga Book panel: a scrolling, tabbed record of the local character's kills,
 * items, lands, bosses, skills, lore stones, deeds, bounties and totals. Each Tick checks On
 * first, then advances SagaRecord, SagaDeeds, RedEyeSaga and SagaBounties, then reads keys to open
 * or close the panel. Open builds a Jotunn wood panel and calls Refresh, which tears down and
 * rebuilds every child from static state (_chapter, _note, _source) and hands the page to one
 * chapter writer. Chapter writers only add text and buttons through Line, Heading and Button, so
 * they work only inside Refresh once _content is set. Close destroys the panel and releases the
 * input block that Open took.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using static CysaRa.Content.SagaRecord;
using static CysaRa.Plugin;

namespace CysaRa.Content;

/// <summary>
/// The Saga Book: one panel that reads back what this character has met,
/// found, travelled, fought and read. While Almanac is loaded it stays out
/// of the way.
/// </summary>
internal static class SagaBook
{
    /// <summary>
    /// Synced setting that turns the book on. On reads its Value, and the stepped-aside notice also
    /// looks at LocalValue. While it is null, On is false, so nothing here runs before it is bound.
    /// </summary>
    internal static Synced<bool> Enabled;

    /// <summary>
    /// Shortcut that opens the book and, while it is open, closes it again. A null key disables
    /// both.
    /// </summary>
    internal static ConfigEntry<KeyboardShortcut> Key;

    /// <summary>The Almanac mod's id.</summary>
    internal const string AlmanacGuid = "RustyMods.Almanac";

    /// <summary>
    /// Key passed to StepAside.IsAside. While that reports true, On is false and the next Tick
    /// closes any open panel.
    /// </summary>
    internal const string AsideKey = "0 - Features/Saga Book";

    /// <summary>
    /// The root wood panel, and the test behind IsOpen. Close nulls it together with _content and
    /// _scroller, so every writer checks _content before adding children.
    /// </summary>
    private static GameObject _panel;
    private static RectTransform _content;
    private static ScrollRect _scroller;
    /// <summary>
    /// First button made during the current Refresh, selected afterwards so a controller has a
    /// starting point. The close button is made before any other, so it is normally this one.
    /// </summary>
    private static GameObject _first;

    /// <summary>Which board the open book was asked from - whose offers it shows.</summary>
    private static char _source;

    /// <summary>Where that was, so a way off is a way off.</summary>
    private static Vector3 _sourceAt;
    /// <summary>
    /// Earliest Time.time at which Keys may rebuild an open bounties page. Refresh sets it two
    /// seconds ahead, so a record that changes every frame costs at most one rebuild per two
    /// seconds.
    /// </summary>
    private static float _nextRefresh;

    internal static bool IsOpen => _panel != null;

    /// <summary>
    /// Tab order, left to right. Each name is also the key Refresh switches on and the suffix of
    /// the tab's label key. A new chapter needs an entry here, a case in Refresh and, if it can be
    /// hidden, a case in Visible.
    /// </summary>
    private static readonly string[] Chapters =
    {
        "creatures", "items", "lands", "bosses", "skills", "sagas", "redeye",
        "deeds", "bounties", "rumours", "unlocks", "fishing", "tally"
    };

    /// <summary>
    /// Static, so the book reopens on the page it was last left on unless Open is given a chapter.
    /// </summary>
    private static string _chapter = Chapters[0];
    /// <summary>
    /// Message shown in gold above the current page. Accepting a bounty sets it, and a tab change
    /// or Open clears it.
    /// </summary>
    private static string _note = "";

    /// <summary>SagaRecord's version when the panel was last written.</summary>
    private static int _shownVersion = -1;
    /// <summary>
    /// Reflection handle on SpawnSystem's private m_instances list, read by Homes.
    /// AccessTools.Field gives null if the field is absent, and Homes checks for that.
    /// </summary>
    private static readonly FieldInfo SpawnInstances = AccessTools.Field(typeof(SpawnSystem), "m_instances");
    /// <summary>
    /// Set the first time the stepped-aside notice is logged, so the notice is written once.
    /// </summary>
    private static bool _toldAside;

    /// <summary>
    /// Vanilla boss prefab names, matched by index to VanillaKeys. Bosses reads both arrays with
    /// the same i, so they must keep the same order and length.
    /// </summary>
    private static readonly string[] VanillaBosses =
        { "Eikthyr", "gd_king", "Bonemass", "Dragon", "GoblinKing", "SeekerQueen", "Fader" };

    /// <summary>
    /// Keys paired by index with VanillaBosses. Each is checked as a world key through
    /// BossTales.Fallen and as the player's unique key.
    /// </summary>
    private static readonly string[] VanillaKeys =
    {
        "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon",
        "defeated_goblinking", "defeated_queen", "defeated_fader"
    };

    internal static bool On
    {
        get
        {
            if (Enabled == null) return false;
            // Stepping aside wins over the setting. The notice is logged only when the book would
            // otherwise be on, by either the synced or the local value, so a player who turned the
            // book off sees no notice.
            if (StepAside.IsAside(AsideKey))
            {
                if (!_toldAside && (Enabled.Value || Enabled.LocalValue))
                {
                    _toldAside = true;
                    Log.LogInfo("Saga Book: Almanac is loaded, so the Saga Book, its deeds and its bounties stay out of the way while it is. " +
                                "Nothing of this character's saga is lost.");
                }
                return false;
            }
            // Otherwise the synced value alone decides; LocalValue is not read on this path.
            return Enabled.Value;
        }
    }

    /// <summary>
    /// Drops the panel and all recorded saga state. Clearing _homes makes the next creatures page
    /// read the spawn lists again instead of reusing the old map.
    /// </summary>
    internal static void Reset()
    {
        Close();
        _homes = null;
        SagaRecord.Reset();
        SagaDeeds.Reset();
        SagaBounties.Reset();
        RedEyeSaga.Reset();
    }

    internal static void Tick(Player player)
    {
        // Only the local player's update drives the book; any other player returns at once.
        if (player == null || player != Player.m_localPlayer) return;
        try
        {
            // If the book is switched off or steps aside while a panel is open, the panel is
            // closed here and none of the records advance.
            if (!On)
            {
                if (_panel != null) Close();
                return;
            }
            // The records advance before Keys runs, so a page opened or refreshed this frame reads
            // this frame's counts.
            SagaRecord.Tick(player, Time.deltaTime);
            SagaDeeds.Tick(player);
            RedEyeSaga.Tick(player);
            // Want is called only while bounties are on. SagaBounties.Tick runs whether or not
            // they are.
            if (SagaBounties.On) SagaBounties.Want();
            SagaBounties.Tick(player);
            Keys(player);
        }
        catch (Exception e)
        {
            // Only the first failure is logged; later ones are swallowed. Because the catch wraps
            // the whole body, a throw in one step skips the remaining steps for that frame.
            if (!_warned) { _warned = true; Log.LogWarning("The Saga Book tripped up on its tick. It keeps trying. " + e); }
        }
    }

    private static bool _warned;

    /// <summary>
    /// With the panel open, the close checks come first, and a refresh is considered only when none
    /// of them fired. With it closed, the key opens a free-standing book with no board and a zero
    /// position, and only when no other UI is busy or covering the screen.
    /// </summary>
    private static void Keys(Player player)
    {
        // The 8-metre leash applies only when a board opened the book (_source not '\0'); a book
        // opened by key ignores _sourceAt. The book's key does not close it while the game menu is
        // visible. The automatic refresh rebuilds only the bounties chapter, and only once
        // SagaRecord.Version has moved and _nextRefresh has passed.
        if (_panel != null)
        {
            // Cancel, the book's own key, death or walking away from the board closes it.
            if (ControllerUi.CancelPressed() || (Key != null && Shortcuts.Down(Key.Value) && !Menu.IsVisible()) ||
                player.IsDead() || (_source != '\0' && Vector3.Distance(player.transform.position, _sourceAt) > 8f))
                Close();
            else if (Time.time >= _nextRefresh && _shownVersion != SagaRecord.Version && _chapter == "bounties") Refresh();
        }
        else if (Key != null && Shortcuts.Down(Key.Value) && !Ui.Busy() && !Ui.FullWindowOpen()) Open('\0', Vector3.zero, null);
    }

    // ----- the panel -------------------------------------------------------

    internal static void Open(char source, Vector3 at, string chapter)
    {
        Player player = Player.m_localPlayer;
        // Nothing is built on a headless instance, without a local player, or before Jotunn's
        // front GUI layer exists.
        if (GUIManager.IsHeadless() || player == null || GUIManager.CustomGUIFront == null) return;
        // A switched-off book answers with a centre-screen message instead of opening.
        if (!On) { player.Message(MessageHud.MessageType.Center, Loc.T("book_off")); return; }
        // Closing first keeps one panel at a time and keeps the BlockInput calls paired. Close
        // also clears _source, which is why the new source is stored after it.
        Close();
        _source = source;
        _sourceAt = at;
        _note = "";
        if (!string.IsNullOrEmpty(chapter)) _chapter = chapter; // opened at a given page
        // A remembered or requested chapter that is hidden now, for example bounties turned off or
        // no rumours known, falls back to creatures.
        if (!Visible(_chapter)) _chapter = "creatures";
        GUIManager gui = GUIManager.Instance;
        Vector2 middle = new Vector2(0.5f, 0.5f);
        // The panel is 1060 by 720, centred and not draggable, and PanelScale is handed the same
        // size.
        _panel = gui.CreateWoodpanel(
            parent: GUIManager.CustomGUIFront.transform,
            anchorMin: middle, anchorMax: middle, position: Vector2.zero,
            width: 1060f, height: 720f, draggable: false);
        PanelScale.Attach(_panel.transform as RectTransform, new Vector2(1060f, 720f));
        PanelScale.KeepOnScreen(_panel.transform as RectTransform);
        // Game input stays blocked for as long as the panel lives. In this class, Close is the
        // only place that releases it.
        GUIManager.BlockInput(true);
        Refresh();
    }

    internal static void Close()
    {
        // BlockInput(false) is sent only when a panel existed, matching the single true sent from
        // Open. Close with no panel only clears the source.
        if (_panel != null)
        {
            Object.Destroy(_panel);
            _panel = null;
            _content = null;
            _scroller = null;
            GUIManager.BlockInput(false);
        }
        // Clearing the source ends the distance check in Keys and hides board offers on the next
        // bounties page.
        _source = '\0';
    }

    /// <summary>
    /// Chapters whose feature is off, or which have nothing to show yet, get no tab; every other
    /// name is visible. Open and Refresh both filter through this.
    /// </summary>
    private static bool Visible(string chapter) =>
        chapter switch
        {
            "deeds" => SagaDeeds.On,
            "bounties" => SagaBounties.On,
            "fishing" => Fishing.On,
            "unlocks" => UnlockLog.On,
            "rumours" => RumourJournal.Any(Player.m_localPlayer),
            "redeye" => RedEyeSaga.Any(Player.m_localPlayer),
            _ => true
        };

    private static void Refresh()
    {
        // Rebuilds the whole panel from scratch. Open, every tab and page button, and Keys (for a
        // changed bounties page) all call it.
        if (_panel == null) return;
        Player player = Player.m_localPlayer;
        if (player == null) { Close(); return; }
        // Rearms the two-second throttle and records the version now shown, so Keys waits for the
        // next change.
        _nextRefresh = Time.time + 2f;
        _shownVersion = SagaRecord.Version;
        // The scroll position is read before the old view is destroyed, so the rebuilt page opens
        // where the reader was. With no scroller yet, it starts at the top (1).
        float keepScroll = _scroller != null ? _scroller.verticalNormalizedPosition : 1f;
        // Children are destroyed back to front. Object.Destroy takes effect later in the frame, so
        // the old children still exist while the new ones are added.
        for (int i = _panel.transform.childCount - 1; i >= 0; i--)
            Object.Destroy(_panel.transform.GetChild(i).gameObject);
        // Cleared so that the first button made in this build, the close button, becomes the
        // selection.
        _first = null;

        GUIManager gui = GUIManager.Instance;
        // WornTitle is asked for only while deeds are on. An empty title drops the worn prefix
        // from the header line.
        string title = SagaDeeds.On ? SagaDeeds.WornTitle(player) : "";
        Place(gui, Loc.T("book_title", player.GetPlayerName()), new Vector2(0f, 322f), 34, 800f, 46f,
              gui.NorseBold, gui.ValheimOrange);
        // Header line: the worn title, earned and total deeds (both 0 while deeds are off), and
        // played time from the time counter.
        Place(gui, (title.Length > 0 ? Loc.T("book_worn", title) + "   " : "") +
                   Loc.T("book_line",
                         SagaDeeds.On ? SagaDeeds.EarnedCount : 0,
                         SagaDeeds.On ? SagaDeeds.List.Count : 0,
                         Clock(Count("time"))),
              new Vector2(0f, 288f), 16, 900f, 24f, gui.AveriaSerif, gui.ValheimBeige);

        PanelButton(gui, Loc.T("book_close"), new Vector2(460f, 322f), 90f, Close);

        // Tabs are centred in a 990-wide strip, at most 110 wide each. With all 13 visible, each
        // is 990/13 ≈ 76.2 wide and the first centre sits at -76.2×12/2 ≈ -457. With 8 visible,
        // each is capped at 110 and the first sits at -385.
        List<string> open = Chapters.Where(Visible).ToList();
        float tabWidth = Mathf.Min(110f, 990f / Mathf.Max(1, open.Count));
        float at = -tabWidth * (open.Count - 1) * 0.5f;
        foreach (string name in open)
        {
            // Copied so that each tab's delegate keeps its own chapter name.
            string key = name;
            string label = Loc.T("book_tab_" + key);
            // The current chapter's label is tinted gold.
            PanelButton(gui, key == _chapter ? "<color=#ffcc55>" + label + "</color>" : label,
                        new Vector2(at, 250f), tabWidth - 4f, delegate
                        {
                            _chapter = key;
                            _note = "";
                            // Forcing the old scroller to the top first makes Refresh read 1 as
                            // the position to keep. The second assignment sets the rebuilt
                            // scroller, so a newly chosen chapter opens at its top.
                            if (_scroller != null) _scroller.verticalNormalizedPosition = 1f;
                            Refresh();
                            if (_scroller != null) _scroller.verticalNormalizedPosition = 1f;
                        });
            at += tabWidth;
        }

        // Scroll view 980 by 520, vertical only, placed 45 below the panel's centre so it sits
        // under the tabs.
        GameObject scrollView = gui.CreateScrollView(
            _panel.transform, false, true,
            8f, 10f, gui.ValheimScrollbarHandleColorBlock,
            new Color(0.1568628f, 0.1019608f, 0.0627451f, 1f),
            980f, 520f);
        RectTransform scrollRect = scrollView.transform as RectTransform;
        scrollRect.anchorMin = new Vector2(0.5f, 0.5f);
        scrollRect.anchorMax = new Vector2(0.5f, 0.5f);
        scrollRect.anchoredPosition = new Vector2(0f, -45f);
        // Lines go into the ScrollRect's content. Without one, the page is left with only the
        // header and tabs.
        _scroller = scrollView.GetComponentInChildren<ScrollRect>();
        _content = _scroller != null ? _scroller.content : null;
        if (_content == null) return;

        // The content stacks its children top to bottom at full width, each at its preferred
        // height. The fitter grows the content to their total height so the scroller has something
        // to scroll.
        VerticalLayoutGroup layout = _content.GetComponent<VerticalLayoutGroup>()
                                     ?? _content.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.spacing = 4f;
        layout.padding = new RectOffset(14, 14, 10, 10);
        layout.childControlWidth = true;
        layout.childForceExpandWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandHeight = false;
        ContentSizeFitter fitter = _content.GetComponent<ContentSizeFitter>()
                                   ?? _content.gameObject.AddComponent<ContentSizeFitter>();
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        // A pending note, such as the reply to accepting a bounty, heads the page above the
        // chapter's own lines.
        if (_note.Length > 0) Line(Gold(_note), 18, false);
        try
        {
            // Pages written by other classes are handed Heading, Line and, for rumours, Button and
            // Close as callbacks, so they write into this same content. Any chapter name not
            // listed falls through to creatures.
            switch (_chapter)
            {
                case "items": Items(player); break;
                case "lands": Lands(player); break;
                case "bosses": Bosses(player); break;
                case "skills": SkillsChapter(player); break;
                case "sagas": Sagas(player); break;
                case "redeye": RedEyeSaga.Write(player, Heading, s => Line(s)); break;
                case "deeds": Deeds(player); break;
                case "bounties": Bounties(player); break;
                case "fishing": FishingJournal.Write(player, Heading, s => Line(s)); break;
                case "tally": Tally(player); break;
                case "unlocks": UnlockLog.Write(player, Heading, s => Line(s)); break;
                case "rumours": RumourJournal.Write(player, Heading, s => Line(s), Button, Close); break;
                default: Creatures(player); break;
            }
        }
        catch (Exception e)
        {
            // A throw in a chapter writer keeps what was already written, adds a notice line and
            // logs the chapter name.
            Line(Loc.T("book_broken"));
            Log.LogWarning("The Saga Book could not write its " + _chapter + " page: " + e);
        }

        // Restores the position read before the teardown.
        if (_scroller != null) _scroller.verticalNormalizedPosition = keepScroll;
        // The first button built is selected for keyboard and controller navigation.
        if (_first != null && EventSystem.current != null) EventSystem.current.SetSelectedGameObject(_first);
        ControllerUi.Focus(_panel);
    }

    /// <summary>
    /// Writes fixed-position text on the panel itself, not the scroll content. The text is centred
    /// on the given offset from the panel's middle, wrapped within the width, with rich text
    /// allowed for colour tags.
    /// </summary>
    private static void Place(GUIManager gui, string value, Vector2 position, int size,
                              float width, float height, Font font, Color color)
    {
        GameObject o = gui.CreateText(value, _panel.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                                      position, font, size, color, true, Color.black, width, height, false);
        Text text = o.GetComponent<Text>();
        if (text != null) { text.alignment = TextAnchor.MiddleCenter; text.horizontalOverflow = HorizontalWrapMode.Wrap; text.supportRichText = true; }
    }

    /// <summary>
    /// Makes a 38-high button on the panel at a fixed offset. The first one made in a Refresh is
    /// remembered in _first.
    /// </summary>
    private static void PanelButton(GUIManager gui, string value, Vector2 position, float width, Action action)
    {
        GameObject o = gui.CreateButton(value, _panel.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), position, width, 38f);
        Text text = o.GetComponentInChildren<Text>();
        if (text != null) { text.supportRichText = true; text.fontSize = 15; }
        o.GetComponent<Button>()?.onClick.AddListener(() => action());
        if (_first == null) _first = o;
    }

    // ----- lines -----------------------------------------------------------

    private static void Line(string value, int size = 16, bool heading = false)
    {
        // Does nothing outside a Refresh, when there is no content to write into.
        if (_content == null) return;
        GUIManager gui = GUIManager.Instance;
        // Long text is written in blocks of 30 lines, one Text each.
        const int MaxBlock = 30;
        // A 65-line value makes three Texts of 30, 30 and 5 lines. A null or empty value still
        // makes one empty Text.
        string[] all = (value ?? "").Split('\n');
        for (int start = 0; start < all.Length; start += MaxBlock)
        {
            string chunk = string.Join("\n", all.Skip(start).Take(MaxBlock));
            // Anchored top-left and 940 wide. Headings switch to the bold font, size 24 and orange
            // whatever size was passed. Vertical overflow, set below, lets a block grow past the
            // 24 it is created with, and the layout reads its preferred height.
            GameObject line = gui.CreateText(chunk, _content,
                                             new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero,
                                             heading ? gui.NorseBold : gui.AveriaSerif,
                                             heading ? 24 : size,
                                             heading ? gui.ValheimOrange : gui.ValheimBeige,
                                             true, Color.black, 940f, 24f, false);
            Text text = line.GetComponent<Text>();
            if (text != null)
            {
                text.alignment = TextAnchor.UpperLeft;
                text.horizontalOverflow = HorizontalWrapMode.Wrap;
                text.verticalOverflow = VerticalWrapMode.Overflow;
                text.supportRichText = true;
            }
        }
    }

    private static void Heading(string value) => Line(value, 24, true);

    private static void Button(string value, Action action)
    {
        // Page buttons flow with the lines in layout order, so a writer places a button directly
        // under the line it belongs to.
        if (_content == null) return;
        GUIManager gui = GUIManager.Instance;
        GameObject o = gui.CreateButton(value, _content, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, 420f, 36f);
        // A fixed size in the layout, rather than the full width of the page.
        LayoutElement sizing = o.GetComponent<LayoutElement>() ?? o.AddComponent<LayoutElement>();
        sizing.minHeight = 36f;
        sizing.preferredHeight = 36f;
        sizing.preferredWidth = 420f;
        sizing.flexibleWidth = 0f;
        Text text = o.GetComponentInChildren<Text>();
        if (text != null) { text.fontSize = 15; text.supportRichText = true; }
        o.GetComponent<Button>()?.onClick.AddListener(() => action());
        if (_first == null) _first = o;
    }

    /// <summary>
    /// Rich-text colour wrappers: gold for titles and totals, dim for secondary text, green for
    /// marks of things done.
    /// </summary>
    private static string Gold(string text) => "<color=#ffcc55>" + text + "</color>";
    private static string Dim(string text) => "<color=#9a8f7a>" + text + "</color>";
    private static string Green(string text) => "<color=#a5d67a>" + text + "</color>";
    /// <summary>
    /// Whole number with grouping and no decimals, the same in every culture: 1234567 becomes
    /// "1,234,567".
    /// </summary>
    private static string N(long value) => value.ToString("N0", CultureInfo.InvariantCulture);

    // ----- reading the game back to itself ---------------------------------

    /// <summary>
    /// Which land each creature is from, read out of the game's own spawn
    /// definitions. A creature listed under two is listed with the first.
    /// Found once and kept.
    /// </summary>
    private static Dictionary<string, Heightmap.Biome> _homes;

    /// <summary>
    /// Built on first use and kept until Reset. Each spawn entry's prefab is filed under the first
    /// land in SagaRecord.Lands whose flag it shares. A prefab already filed is skipped, so the
    /// first spawn entry met decides. On a failure the dictionary keeps what it had reached, and
    /// creatures without a home fall into the elsewhere group.
    /// </summary>
    private static Dictionary<string, Heightmap.Biome> Homes()
    {
        if (_homes != null) return _homes;
        _homes = new Dictionary<string, Heightmap.Biome>(StringComparer.Ordinal);
        try
        {
            // SpawnSystem keeps its instances in a private static.
            if (SpawnInstances != null &&
                SpawnInstances.GetValue(null) is List<SpawnSystem> systems)
            {
                foreach (SpawnSystem system in systems)
                {
                    if (system == null || system.m_spawnLists == null) continue;
                    foreach (SpawnSystemList list in system.m_spawnLists)
                    {
                        if (list == null || list.m_spawners == null) continue;
                        foreach (SpawnSystem.SpawnData spawn in list.m_spawners)
                        {
                            if (spawn?.m_prefab == null) continue;
                            if (_homes.ContainsKey(spawn.m_prefab.name)) continue;
                            foreach (Heightmap.Biome land in SagaRecord.Lands)
                                if ((spawn.m_biome & land) != 0) { _homes[spawn.m_prefab.name] = land; break; }
                        }
                    }
                }
            }
        }
        catch (Exception e)
        {
            Log.LogWarning("The Saga Book could not read where creatures live, so they are all listed together. " + e.Message);
        }
        return _homes;
    }

    private static void Creatures(Player player)
    {
        Heading(Loc.T("book_tab_creatures"));
        Line(Loc.T("book_creatures_hint"));
        // Without the scene's prefab list there is nothing to read, and only the heading and hint
        // show.
        if (ZNetScene.instance == null) return;
        Dictionary<string, Heightmap.Biome> home = Homes();
        Dictionary<string, Heightmap.Biome> found = new Dictionary<string, Heightmap.Biome>(StringComparer.Ordinal);
        foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
        {
            if (prefab == null) continue;
            Character character = prefab.GetComponent<Character>();
            // A creature here is a non-player Character with a BaseAI whose display token begins
            // with $enemy_. Every other prefab is skipped.
            if (character == null || character is Player || prefab.GetComponent<BaseAI>() == null) continue;
            if (string.IsNullOrEmpty(character.m_name) || !character.m_name.StartsWith("$enemy_", StringComparison.Ordinal)) continue;
            // A creature with a known land is kept there over one without.
            home.TryGetValue(prefab.name, out Heightmap.Biome home2);
            // Entries are keyed by display token, so several prefabs sharing one token count as
            // one creature. A later prefab replaces the kept land only when the kept land is None
            // (0) and the new one is known.
            if (!found.TryGetValue(character.m_name, out Heightmap.Biome already) || (already == 0 && home2 != 0))
                found[character.m_name] = home2;
        }

        int seen = 0;
        // Lands are walked in SagaRecord.Lands order, with None last as the elsewhere group. A
        // land with no creatures gets no block.
        foreach (Heightmap.Biome land in SagaRecord.Lands.Concat(new[] { Heightmap.Biome.None }))
        {
            List<string> here = found.Where(t => t.Value == land).Select(t => t.Key).ToList();
            if (here.Count == 0) continue;
            // Only creatures with more than zero kills are listed, most killed first; the rest go
            // into one unslain line. For example, 12 creatures with 5 killed gives a count of 5 of
            // 12, five rows and an unslain line for 7.
            List<KeyValuePair<string, float>> slain = here.Select(t => new KeyValuePair<string, float>(t, EnemyKills(t)))
                                                          .Where(k => k.Value > 0f).OrderByDescending(k => k.Value).ToList();
            // Totals the creatures with kills across all groups, for the closing line against
            // found.Count.
            seen += slain.Count;
            string name = land == 0
                ? Loc.T("book_elsewhere")
                : LandName(land);
            StringBuilder block = new StringBuilder();
            block.Append(Gold(name + "   " + Loc.T("book_count", slain.Count, here.Count)));
            foreach (KeyValuePair<string, float> pair in slain)
                block.Append('\n').Append("   " + Localize(pair.Key) + "   " + Dim(Loc.T("book_slain", N((long)pair.Value))));
            int unslain = here.Count - slain.Count;
            if (unslain > 0) block.Append('\n').Append("   " + Dim(Loc.Plural("book_unslain", unslain)));
            Line(block.ToString());
        }
        Line(Gold(Loc.T("book_creatures_total", seen, found.Count)), 18);
    }

    /// <summary>
    /// Maps the game's item type onto the groups of the items page; any type not listed returns
    /// other. Every name returned here must appear in the order array in Items, which keys its
    /// dictionaries by these names.
    /// </summary>
    private static string Kind(ItemDrop.ItemData.SharedData shared)
    {
        switch (shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Material: return "materials";
            case ItemDrop.ItemData.ItemType.Consumable: return "food";
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: return "weapons";
            case ItemDrop.ItemData.ItemType.Helmet:
            case ItemDrop.ItemData.ItemType.Chest:
            case ItemDrop.ItemData.ItemType.Legs:
            case ItemDrop.ItemData.ItemType.Shoulder:
            case ItemDrop.ItemData.ItemType.Utility:
            case ItemDrop.ItemData.ItemType.Trinket: return "armour";
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool: return "tools";
            case ItemDrop.ItemData.ItemType.Ammo:
            case ItemDrop.ItemData.ItemType.AmmoNonEquipable: return "ammo";
            case ItemDrop.ItemData.ItemType.Trophy: return "trophies";
            default: return "other";
        }
    }

    private static void Items(Player player)
    {
        Heading(Loc.T("book_tab_items"));
        Line(Loc.T("book_items_hint"));
        if (ObjectDB.instance == null) return;

        // Order of the groups on the page and the full set of keys Kind can return. A new Kind
        // result needs a place here, or the known[kind] lookup below throws.
        string[] order = { "materials", "food", "weapons", "armour", "tools", "ammo", "trophies", "other" };
        Dictionary<string, List<string>> have = order.ToDictionary(o => o, o => new List<string>());
        Dictionary<string, int> known = order.ToDictionary(o => o, o => 0);
        HashSet<string> seenNames = new HashSet<string>(StringComparer.Ordinal);
        foreach (GameObject prefab in ObjectDB.instance.m_items)
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            ItemDrop.ItemData.SharedData shared = drop?.m_itemData?.m_shared;
            // Items with no name or no icon are left out.
            if (shared == null || string.IsNullOrEmpty(shared.m_name) ||
                shared.m_icons == null || shared.m_icons.Length == 0) continue;
            if (!seenNames.Add(shared.m_name)) continue; // one name, however many prefabs carry it
            string readable = Localize(shared.m_name);
            // Names that still begin with $ or [ after Localize are skipped, so they count neither
            // as known nor as had.
            if (readable.StartsWith("$", StringComparison.Ordinal) || readable.StartsWith("[", StringComparison.Ordinal)) continue;
            string kind = Kind(shared);
            known[kind]++;
            // Every remaining item adds to its group's total; only items the player knows as a
            // material go on the list.
            if (player.IsKnownMaterial(shared.m_name)) have[kind].Add(readable);
        }

        int totalHave = 0, totalKnown = 0;
        foreach (string kind in order)
        {
            // Groups with no items at all are left out of both the page and the totals.
            if (known[kind] == 0) continue;
            totalHave += have[kind].Count;
            totalKnown += known[kind];
            // Names sort alphabetically in the current culture, ignoring case.
            List<string> names = have[kind].OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();
            string body = names.Count == 0 ? Dim(Loc.T("book_none_yet")) : string.Join(", ", names);
            Line(Gold(Loc.T("book_items_" + kind) + "   " + Loc.T("book_count", names.Count, known[kind])) + "\n" + body);
        }
        Line(Gold(Loc.T("book_items_total", totalHave, totalKnown)), 18);
    }

    private static void Lands(Player player)
    {
        Heading(Loc.T("book_tab_lands"));
        StringBuilder body = new StringBuilder();
        foreach (Heightmap.Biome land in SagaRecord.Lands)
        {
            // A land not yet visited shows a placeholder instead of its name, and no kill count.
            bool seen = Visited(player, land);
            long n = Count(LandKey(land));
            body.Append(seen ? Green("+ ") : Dim("- "));
            body.Append(seen ? LandName(land) : Dim(Loc.T("book_land_unknown")));
            body.Append("   ");
            body.Append(Dim(seen ? Loc.T("book_land_kills", N(n)) : ""));
            body.Append('\n');
        }
        Line(body.ToString().TrimEnd('\n'));
        // Number of lands visited against the length of SagaRecord.Lands.
        Line(Gold(Loc.T("book_lands_total", LandsVisited(player, true), SagaRecord.Lands.Length)), 18);

        // Land names the player knows, from KnownLands. A null or empty set skips the section.
        // Each name goes through Localize, and duplicate results are merged.
        HashSet<string> named = KnownLands(player);
        if (named != null && named.Count > 0)
        {
            List<string> townsfolk = named.Select(Localize).Distinct().OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();
            Line(Gold(Loc.T("book_lands_named", townsfolk.Count)) + "\n" + string.Join(", ", townsfolk));
        }
    }

    private static void Bosses(Player player)
    {
        Heading(Loc.T("book_tab_bosses"));
        StringBuilder body = new StringBuilder();
        body.Append(Gold(Loc.T("book_bosses_forsaken")));
        // A boss whose token cannot be found is skipped. The mark turns green once the boss has
        // any kills, or once the player holds its key while BossProgress is on. The world note and
        // own note are added independently of each other.
        for (int i = 0; i < VanillaBosses.Length; i++)
        {
            string token = CreatureToken(VanillaBosses[i]);
            if (string.IsNullOrEmpty(token)) continue;
            long n = (long)EnemyKills(token);
            bool fallen = BossTales.Fallen(VanillaKeys[i]);
            bool ownAlso = BossProgress.On && player.HaveUniqueKey(VanillaKeys[i]);
            body.Append('\n');
            body.Append(n > 0 || ownAlso ? Green("+ ") : Dim("- "));
            body.Append(Localize(token));
            body.Append("   ");
            body.Append(Dim(Loc.T("book_slain", N(n)) +
                            (fallen ? "   " + Loc.T("book_boss_world") : "") +
                            (ownAlso ? "   " + Loc.T("book_boss_own") : "")));
        }
        Line(body.ToString());

        body.Length = 0;
        body.Append(Gold(Loc.T("book_bosses_ours")));
        // Prefab names and localization stems are paired by index. The kill counter key is mp_
        // plus the prefab name, and the fall line appears only after a kill.
        string[] ours = { "MP_Mosskin", "MP_Vordr", "MP_Gravejarl", "MP_Ulfarr", "MP_Hraevengr", "MP_Bokr", "MP_Thogn", "MP_RedOne" };
        string[] names = { "mosskin", "vordr", "gravejarl", "ulfarr", "hraevengr", "bokr", "thogn", "redone" };
        for (int i = 0; i < ours.Length; i++)
        {
            long n = Count("mp_" + ours[i]);
            body.Append('\n');
            body.Append(n > 0 ? Green("+ ") : Dim("- "));
            body.Append(Loc.T(names[i] + "_name"));
            body.Append("   ");
            body.Append(Dim(Loc.T("book_slain", N(n))));
            if (n > 0) body.Append("\n      <i>" + Loc.T(names[i] + "_fall") + "</i>");
        }
        string[] keys = { "bosses_name_mosskin", "bosses_name_reedwarden", "bosses_name_frostwarden", "bosses_name_bloodstandard" };
        for (int i = 0; i < keys.Length; i++)
        {
            // The four extra bosses are numbered 1 to 4 against keys by index, so counter extra_1
            // pairs with keys[0].
            long n = Count("extra_" + (i + 1));
            // A retired boss is listed only once it has been slain.
            if (n <= 0 && CysaRa.Content.Bosses.IsRetired(i + 1)) continue;
            body.Append('\n');
            body.Append(n > 0 ? Green("+ ") : Dim("- "));
            body.Append(Loc.T(keys[i]));
            body.Append("   ");
            body.Append(Dim(Loc.T("book_slain", N(n))));
        }
        Line(body.ToString());
        Line(Dim(Loc.T("book_bosses_hint")));
    }

    private static void SkillsChapter(Player player)
    {
        Heading(Loc.T("book_tab_skills"));
        Skills skills = player.GetSkills();
        if (skills == null) return;
        StringBuilder body = new StringBuilder();
        float total = 0f;
        // Sorted highest level first. The total adds the raw fractional levels and is floored once
        // at the end.
        foreach (Skills.Skill skill in skills.GetSkillList().OrderByDescending(s => s.m_level))
        {
            total += skill.m_level;
            int level = Mathf.FloorToInt(skill.m_level);
            // Ten-slot bar with one stroke per ten whole levels: level 47 draws 4 strokes and 6
            // dim dots, and 100 or more fills all 10.
            int bars = Mathf.Clamp(level / 10, 0, 10);
            string chart = new string('|', bars) + Dim(new string('.', 10 - bars));
            // The label token is $skill_ plus the lower-cased name of the skill type.
            string label = Localize("$skill_" + skill.m_info.m_skill.ToString().ToLowerInvariant());
            body.Append(chart + "   " + level.ToString(CultureInfo.InvariantCulture) + "   " + label + "\n");
        }
        Line(body.ToString().TrimEnd('\n'));
        Line(Gold(Loc.T("book_skills_total", Mathf.FloorToInt(total))), 18);
    }

    // ----- Odin's lore -----------------------------------------------------

    internal static int StonesTotal => Saga.Stones.Sum(s => s.Texts.Length);

    /// <summary>
    /// Counts lore texts read across all stones. The key checked for text i of a stone is MP_Saga_,
    /// its Prefab, an underscore and i. Sagas builds the same key, so the two must change together.
    /// </summary>
    internal static int StonesRead(Player player)
    {
        if (player == null) return 0;
        // The known text keys go into a set once, so each check below is a single lookup.
        HashSet<string> known = new HashSet<string>(player.GetKnownTexts().Select(t => t.Key), StringComparer.Ordinal);
        int count = 0;
        foreach (Saga.Stone stone in Saga.Stones)
            for (int i = 0; i < stone.Texts.Length; i++)
                if (known.Contains("MP_Saga_" + stone.Prefab + "_" + i)) count++;
        return count;
    }

    private static void Sagas(Player player)
    {
        Heading(Loc.T("book_tab_sagas"));
        Line(Loc.T("book_sagas_hint"));
        List<KeyValuePair<string, string>> known = player.GetKnownTexts();
        HashSet<string> keys = new HashSet<string>(known.Select(t => t.Key), StringComparer.Ordinal);

        foreach (Saga.Stone stone in Saga.Stones)
        {
            StringBuilder block = new StringBuilder();
            int read = 0;
            // Read texts are listed in stone order with their topic and body; unread texts are
            // only counted.
            for (int i = 0; i < stone.Texts.Length; i++)
            {
                if (!keys.Contains("MP_Saga_" + stone.Prefab + "_" + i)) continue;
                read++;
                block.Append("\n" + Green(Loc.T(stone.Topics[i])) + "\n<i>" + Loc.T(stone.Texts[i]) + "</i>");
            }
            int unread = stone.Texts.Length - read;
            if (unread > 0) block.Append("\n" + Dim(Loc.Plural("book_sagas_unread", unread)));
            // One block per stone, headed by its land and read count. Topics and Texts are indexed
            // together and must stay the same length.
            Line(Gold(LandName(stone.Biome) + "   " + Loc.T("book_count", read, stone.Texts.Length)) + block);
        }

        // Known texts that are not this mod's.
        int theirs = known.Count(t => !t.Key.StartsWith("MP_", StringComparison.Ordinal));
        // The totals reuse StonesRead and StonesTotal, followed by the count of other known texts.
        Line(Gold(Loc.T("book_sagas_total", StonesRead(player), StonesTotal)) +
             "\n" + Dim(Loc.T("book_sagas_other", theirs)), 18);
    }

    // ----- deeds -----------------------------------------------------------

    /// <summary>
    /// One page per family, and a button to wear an earned title.
    /// </summary>
    private static void Deeds(Player player)
    {
        Heading(Loc.T("book_tab_deeds"));
        Line(Loc.T("book_deeds_hint", Loc.T("deed_hugin_label")));
        // When SagaDeeds.Counts reports false, a notice line heads the page.
        if (!SagaDeeds.Counts()) Line(Gold(Loc.T("book_deeds_cheat")));
        // Id of the deed whose title is worn, read through Get under MP_Saga_Title. It is compared
        // below to choose each button's wording.
        string worn = Get(player, "MP_Saga_Title");
        // Groups appear in SagaDeeds.Groups order, and a group with no deeds is skipped.
        foreach (string group in SagaDeeds.Groups)
        {
            List<SagaDeeds.Deed> deeds = SagaDeeds.List.Where(d => d.Group == group).ToList();
            if (deeds.Count == 0) continue;
            int done = deeds.Count(d => SagaDeeds.Has(d.Id));
            Line(Gold(Loc.T("book_deeds_group_" + group) + "   " + Loc.T("book_count", done, deeds.Count)), 18);
            foreach (SagaDeeds.Deed deed in deeds)
            {
                bool earned = SagaDeeds.Has(deed.Id);
                // Progress is capped at the target, so an overshoot shows as 10 of 10 rather than
                // 13 of 10.
                long have = Math.Min(SagaDeeds.Progress(deed, player), deed.Target);
                string reward = SagaDeeds.RewardText(deed);
                Line((earned ? Green("+ " + deed.Name) : "- " + deed.Name) +
                     "   " + Dim(earned ? Loc.T("book_deed_done") : Loc.T("book_deed_progress", N(have), N(deed.Target))) +
                     "\n   " + deed.Text + (reward.Length > 0 ? "\n   " + Dim(reward) : ""));
                // Only earned deeds that carry a title get a button. It offers to take off the
                // worn title and to put on any other, and its delegate passes the copied id to
                // Wear and then rebuilds.
                if (earned && deed.Title)
                {
                    string id = deed.Id;
                    Button(worn == id ? Loc.T("book_title_off", deed.TitleText) : Loc.T("book_title_on", deed.TitleText),
                           delegate { SagaDeeds.Wear(Player.m_localPlayer, id); Refresh(); });
                }
            }
        }
    }

    // ----- bounties --------------------------------------------------------

    /// <summary>
    /// The bounty being hunted, the offers of the board the book was opened
    /// from, and the bounties that are over.
    /// </summary>
    private static void Bounties(Player player)
    {
        Heading(Loc.T("book_tab_bounties"));
        // The active bounty, if any, comes first. If its hunt can no longer be found, nothing is
        // written for it.
        SagaBounties.Active now = SagaBounties.Current(player);
        if (now != null)
        {
            SagaBounties.Hunt hunt = SagaBounties.Find(now.Id);
            if (hunt != null)
            {
                // Flat XZ distance, to the spawn site once the target has spawned and to the pin
                // before that.
                float away = Utils.DistanceXZ(player.transform.position, now.Spawned ? now.Site : now.Pin);
                Line(Gold(Loc.T("book_bounty_now", hunt.Name)) + "\n" + Describe(hunt, now.Source) +
                     "\n" + Loc.T("book_bounty_where", LandName(hunt.Biome), Mathf.RoundToInt(away), Clock(SagaBounties.TimeLeft(now))) +
                     (now.Spawned ? "\n" + Green(Loc.T("book_bounty_seen")) : ""), 17);
                // Abandon acts on the local player at the moment of the click, then rebuilds the
                // page.
                Button(Loc.T("book_bounty_abandon"),
                       delegate { SagaBounties.Abandon(Player.m_localPlayer); Refresh(); });
            }
        }
        else
        {
            // With no active bounty, a rest time above zero is shown; at zero, the none line is
            // shown instead.
            long rest = SagaBounties.RestLeft(player);
            Line(rest > 0 ? Loc.T("bounty_rest", Clock(rest)) : Loc.T("book_bounty_none"), 17);
        }

        // Offers need a board, so a book opened by key only says where to go. While a bounty is
        // active, no offers are shown.
        if (_source == '\0') Line(Dim(Loc.T("book_bounty_where_to")));
        else if (now == null)
        {
            // Source 'v' takes the village heading and any other board character the board
            // heading. The writ tag below also appears only for 'v'.
            Line(Gold(Loc.T(_source == 'v' ? "book_bounty_village" : "book_bounty_board")), 18);
            List<SagaBounties.Hunt> offers = SagaBounties.Offers(player, _source);
            if (offers.Count == 0) Line(Loc.T("book_bounty_no_offers"));
            foreach (SagaBounties.Hunt offer in offers)
            {
                // The hunt and board are copied into locals so the delegate accepts this offer at
                // the board the page was built from, even if _source has changed before the click.
                // The text Accept returns becomes the note at the top of the rebuilt page.
                SagaBounties.Hunt picked = offer;
                Line(Gold(offer.Name) + (offer.Herald ? "   " + Green(Loc.T("book_bounty_herald")) :
                     offer.Writ && _source == 'v' ? "   " + Green(Loc.T("book_bounty_writ")) : "") +
                     "\n" + Describe(offer, _source) +
                     "\n   " + Dim(Far(player, offer)));
                char board = _source;
                Button(Loc.T("book_bounty_accept", offer.Name),
                       delegate { _note = SagaBounties.Accept(Player.m_localPlayer, picked, board); Refresh(); });
            }
        }

        // History pairs a hunt id with how the hunt ended. The ending picks the label key, and an
        // id that can no longer be found is printed as it is.
        List<KeyValuePair<string, string>> history = SagaBounties.History(player);
        if (history.Count > 0)
        {
            StringBuilder body = new StringBuilder(Gold(Loc.T("book_bounty_history")));
            foreach (KeyValuePair<string, string> rung in history)
            {
                SagaBounties.Hunt from = SagaBounties.Find(rung.Key);
                body.Append("\n   " + (from != null ? from.Name : rung.Key) + "   " + Dim(Loc.T("book_bounty_end_" + rung.Value)));
            }
            Line(body.ToString());
        }
        Line(Dim(Loc.T("book_bounty_count", N(Count("bounties")))));
    }

    /// <summary>
    /// NearestLand's result is used only when it is zero or more. Without a player, -1 stands in
    /// and the none wording is chosen.
    /// </summary>
    private static string Far(Player player, SagaBounties.Hunt hunt)
    {
        int land = player != null ? SagaBounties.NearestLand(player.transform.position, hunt.Biome) : -1;
        return land >= 0
            ? Loc.T("book_bounty_far", LandName(hunt.Biome), land)
            : Loc.T("book_bounty_far_none", LandName(hunt.Biome));
    }

    /// <summary>
    /// Stars are drawn as asterisks clamped to 0 through 5. Escorts add up the Minions values, so
    /// two of one kind and three of another give 5. The pay line depends on the source.
    /// </summary>
    private static string Describe(SagaBounties.Hunt hunt, char source)
    {
        string creature = Localize(CreatureToken(hunt.Creature));
        string danger = new string('*', Mathf.Clamp(hunt.Stars, 0, 5));
        int escorts = hunt.Minions.Sum(m => m.Value);
        string line = Loc.T("book_bounty_line", creature, danger, LandName(hunt.Biome), escorts);
        return "   " + line + "\n   " + Dim(Loc.T("book_bounty_pays", SagaBounties.RewardText(hunt, source)));
    }

    // ----- the tally -------------------------------------------------------

    /// <summary>
    /// One column of numbers: the things a saga is measured by that are not
    /// kills, lands or bosses.
    /// </summary>
    private static void Tally(Player player)
    {
        Heading(Loc.T("book_tab_tally"));
        StringBuilder body = new StringBuilder();
        // Time and bounties come from this mod's counters, deaths from DeathCounter, and the other
        // rows mostly from player stats through Stat.
        Row(body, "book_tally_time", Clock(Count("time")));
        Row(body, "book_tally_deaths", N(DeathCounter.Deaths()));
        Row(body, "book_tally_kills", N((long)Stat(PlayerStatType.EnemyKills)));
        Row(body, "book_tally_bosses", N((long)Stat(PlayerStatType.BossKills)));
        Row(body, "book_tally_stars", N(Count("stars")));
        // Walking and running distances are added together into one row.
        Row(body, "book_tally_walked", Distance(Stat(PlayerStatType.DistanceWalk) + Stat(PlayerStatType.DistanceRun)));
        Row(body, "book_tally_sailed", Distance(Stat(PlayerStatType.DistanceSail)));
        Row(body, "book_tally_air", Distance(Stat(PlayerStatType.DistanceAir)));
        Row(body, "book_tally_jumps", N((long)Stat(PlayerStatType.Jumps)));
        Row(body, "book_tally_built", N((long)Stat(PlayerStatType.Builds)));
        Row(body, "book_tally_crafted", N((long)Stat(PlayerStatType.Crafts)));
        Row(body, "book_tally_trees", N((long)Stat(PlayerStatType.Tree)));
        Row(body, "book_tally_fish", N((long)Stat((PlayerStatType)160)));
        Row(body, "book_tally_best_days", N((long)Stat((PlayerStatType)129)));
        Row(body, "book_tally_bounties", N(Count("bounties")));
        // While deeds are off, this row shows a dim off marker instead of a number.
        Row(body, "book_tally_deeds", SagaDeeds.On ? N(SagaDeeds.EarnedCount) : Dim(Loc.T("book_off_short")));
        Line(body.ToString().TrimEnd('\n'), 17);
        Line(Dim(Loc.T("book_tally_hint")));
    }

    /// <summary>
    /// Appends one label and gold value with a trailing newline; Tally trims the final newline
    /// before writing.
    /// </summary>
    private static void Row(StringBuilder text, string key, string value)
        => text.Append(Loc.T(key) + "   " + Gold(value) + "\n");
}
