/*
 * Shows an in-game panel that lists every indexed item matching a search and, for a picked item,
 * draws where it is made, where it comes from, what it goes into and what it builds. Tick watches
 * the shortcut and the hovered inventory slot and calls Open or Toggle. Open builds the panel
 * once, and Show draws one entry into the right-hand column. Search edits only raise a flag, which
 * Tick turns into a list rebuild. The panel and its two scroll contents exist only while it is
 * open, while the query, the shown entry and History outlive Close, so reopening restores the
 * search and the last entry.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content;

// A world you can read: every item and recipe, and from any of them the ones around
// it — what it is made of, what it goes into, where it comes from, what it fits.
// It reads the recipes as the game has them, so it says what the game would.
//
// It is for play as well as for wanting to know: you pull something up from the
// world rather than hunting for it, and until you know an item exists it is not there.
public static class ItemBrowser
{
    /// <summary>
    /// Reflected GetHoveredElement of InventoryGrid; HoveredItem checks it for null before invoking
    /// it.
    /// </summary>
    static readonly MethodInfo Hovered = AccessTools.Method(typeof(InventoryGrid), "GetHoveredElement");
    /// <summary>
    /// Field accessor for the player's known recipe names; Known checks both the accessor and its
    /// result for null.
    /// </summary>
    static readonly AccessTools.FieldRef<Player, HashSet<string>> KnownRecipes = SafeAccess.FieldRef<Player, HashSet<string>>("m_knownRecipes");

    internal static PlayerOption<bool> Enabled;
    internal static ConfigEntry<KeyboardShortcut> Key;
    internal static Synced<bool> OnlyKnown;
    /// <summary>
    /// When StepAside reports this key as aside, On is false, so Tick closes an open panel and
    /// ignores the shortcut.
    /// </summary>
    internal const string AsideKey = "1 - Quality of Life/Item and recipe browser";

    const float Width = 1000f;
    const float Tall = 680f;
    /// <summary>
    /// Cap on rows in the result list; matches past it are counted and reported on one closing
    /// line.
    /// </summary>
    const int MostRows = 150;

    /// <summary>
    /// Ids of shown entries, oldest last-removed; Show keeps at most 30 and drops from the front.
    /// </summary>
    static readonly List<string> History = new();
    static GameObject _panel;
    static InputField _search;
    /// <summary>
    /// Kept after Close so Build can put the last search back into the new input field.
    /// </summary>
    static string _query = "";
    static RectTransform _list;
    static RectTransform _details;
    /// <summary>
    /// The entry on screen, or one asked for before the panel existed, which Build then draws.
    /// </summary>
    static string _shown;
    /// <summary>
    /// The query the list was last filled for; FillList skips work when it equals _query, and Build
    /// sets it to null to force a fill.
    /// </summary>
    static string _listedFor;
    /// <summary>
    /// Raised by the search listener and cleared by Tick, so many edits between two Ticks cause one
    /// rebuild.
    /// </summary>
    static bool _needList;

    public static bool IsOpen => _panel != null;

    static bool On => Enabled != null && Enabled.Value && !StepAside.IsAside(AsideKey);

    public static void Toggle()
    {
        if (IsOpen) Close();
        else Open(null);
    }

    public static void Open(string prefab)
    {
        // Does nothing unless the feature is on, a local player and the front canvas exist and the
        // index is ready; an existing panel is reused rather than rebuilt.
        if (!On || GUIManager.IsHeadless() || Player.m_localPlayer == null || GUIManager.CustomGUIFront == null || !ItemIndex.Ready()) return;
        if (_panel == null) Build();
        if (!string.IsNullOrEmpty(prefab)) Show(prefab);
    }

    public static void Close()
    {
        if (_panel != null)
        {
            // Destroying the panel takes the scroll contents with it, and input is unblocked to
            // match the BlockInput(true) in Build.
            UnityEngine.Object.Destroy(_panel);
            _panel = null;
            GUIManager.BlockInput(false);
        }
        // Cleared even without a panel, so Typing and FillList never touch objects from a
        // destroyed panel.
        _search = null;
        _list = null;
        _details = null;
    }

    internal static void Tick()
    {
        // Cancel closes the panel only while the search field is not focused, so cancel while
        // typing stays with the field.
        if (_panel != null && (!On || Player.m_localPlayer == null || (ControllerUi.CancelPressed() && !Typing()))) { Close(); return; }
        // Deferred rebuild requested by the search listener.
        if (_panel != null && _needList) { _needList = false; FillList(); }
        // The shortcut counts only when a key is bound, it was pressed this tick and the search
        // field is not being typed in.
        if (!On || Key == null || Key.Value.MainKey == KeyCode.None || !Shortcuts.Down(Key.Value) || Typing()) return;
        // Also ignored while the console, chat, a text prompt or the menu is showing.
        if (Console.IsVisible() || Chat.instance != null && Chat.instance.HasFocus() || TextInput.IsVisible() || Menu.IsVisible()) return;

        // With the pointer over an item in your stock or an open container, that item
        // is opened; otherwise the panel is toggled.
        string holding = HoveredItem();
        // A hovered item opens even when the panel is already open, because Open reuses the panel
        // and shows that item in it.
        if (holding != null) Open(holding);
        else Toggle();
    }

    static bool Typing() => _search != null && _search.isFocused;

    // The item under the pointer in your own stock or a container you have open.
    static string HoveredItem()
    {
        InventoryGui gui = InventoryGui.instance;
        if (gui == null || !InventoryGui.IsVisible() || Hovered == null) return null;

        // The player's grid is checked before the container grid, and the first hovered slot
        // holding an item wins.
        foreach (InventoryGrid grid in new[] { gui.m_playerGrid, gui.ContainerGrid })
        {
            if (grid == null || grid.GetInventory() == null) continue;
            // Skips the grid when the reflected call returns null or anything that is not an
            // InventoryElement.
            if (Hovered.Invoke(grid, null) is not InventoryElement element) continue;
            ItemDrop.ItemData item = grid.GetInventory().GetItemAt(element.Position.x, element.Position.y);
            // The drop prefab's name is the id that Show looks up in ItemIndex.ById.
            if (item?.m_dropPrefab != null) return item.m_dropPrefab.name;
        }
        return null;
    }

    internal static bool Known(ItemIndex.Entry entry)
    {
        if (entry == null) return false;
        // With the filter off, or no local player, every non-null entry counts as known.
        if (OnlyKnown == null || !OnlyKnown.Value) return true;

        Player player = Player.m_localPlayer;
        if (player == null) return true;

        string name = entry.Data.m_shared.m_name;
        // Known when the player knows the item's shared name as a material, or the known-recipe
        // set holds that name.
        return player.IsKnownMaterial(name) || KnownRecipes != null && KnownRecipes(player) != null && KnownRecipes(player).Contains(name);
    }

    // A link carries a prefab; it is known when the item entry for that prefab is.
    static bool Known(GameObject prefab)
    {
        // Prefabs without an index entry are treated as unknown.
        return prefab != null && ItemIndex.ById.TryGetValue(prefab.name, out ItemIndex.Entry entry) && Known(entry);
    }

    // ---- Building ----

    static void Build()
    {
        GUIManager gui = GUIManager.Instance;
        Vector2 center = new(0.5f, 0.5f);

        _panel = gui.CreateWoodpanel(GUIManager.CustomGUIFront.transform, center, center, Vector2.zero, Width, Tall, true);
        _panel.name = "MP_ItemBrowser";
        PanelScale.Attach((RectTransform)_panel.transform, new Vector2(Width, Tall));
        PanelScale.KeepOnScreen((RectTransform)_panel.transform);
        // Input stays blocked until Close.
        GUIManager.BlockInput(true);

        Label(_panel.transform, Loc.T("qol_browser_title"), new Vector2(0f, 306f), 26, 960f, 36f, gui.AveriaSerifBold, gui.ValheimOrange, TextAnchor.MiddleCenter);

        _search = gui.CreateInputField(_panel.transform, center, center, new Vector2(-270f, 260f), InputField.ContentType.Standard, Loc.T("qol_browser_search"), 16, 400f, 34f)
            .GetComponent<InputField>();
        if (_search != null)
        {
            _search.text = _query;
            // The listener only records the text and asks for a rebuild; Tick does the refill.
            _search.onValueChanged.AddListener(text => { _query = text ?? ""; _needList = true; });
        }
        Label(_panel.transform, Loc.T("qol_browser_help"), new Vector2(-270f, -314f), 12, 420f, 34f, gui.AveriaSerif, gui.ValheimBeige, TextAnchor.MiddleLeft);

        // The result and the entry, side by side. Each scrolls on its own.
        _list = Scroll(gui, new Vector2(-270f, -12f), 420f, 510f);
        // Positions are offsets from the panel's center: list on the left, details on the right.
        _details = Scroll(gui, new Vector2(210f, -24f), 540f, 590f);

        gui.CreateButton(Loc.T("qol_browser_close"), _panel.transform, center, center, new Vector2(420f, 306f), 110f, 36f)
            .GetComponent<Button>()?.onClick.AddListener(Close);
        gui.CreateButton(Loc.T("qol_browser_back"), _panel.transform, center, center, new Vector2(300f, 306f), 110f, 36f)
            .GetComponent<Button>()?.onClick.AddListener(Back);

        // Without this reset, FillList would skip a new panel whose query matches the list drawn
        // in a previous one.
        _listedFor = null;
        FillList();

        // The pending or last entry is redrawn without adding it to History a second time.
        if (_shown != null) { string id = _shown; _shown = null; Show(id, remember: false); }
        else Hint();
    }

    static RectTransform Scroll(GUIManager gui, Vector2 position, float width, float height)
    {
        // A vertical-only scroll view with the given size.
        GameObject scroll = gui.CreateScrollView(_panel.transform, false, true, 8f, 10f, gui.ValheimScrollbarHandleColorBlock, new Color(0.1568628f, 0.1019608f, 0.0627451f, 1f), width, height);
        RectTransform rt = (RectTransform)scroll.transform;
        rt.anchorMin = new Vector2(0.5f, 0.5f);
        rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = position;

        ScrollRect scrolls = scroll.GetComponentInChildren<ScrollRect>();
        RectTransform content = scrolls != null ? scrolls.content : null;
        // Returns null when no content is found; Clear and FillList both return early on a null
        // target.
        if (content == null) return null;

        // Children are stacked, stretched to the content width, and given the height their own
        // layout element asks for, while the content grows to fit them.
        VerticalLayoutGroup layout = content.GetComponent<VerticalLayoutGroup>() ?? content.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.spacing = 4f;
        layout.padding = new RectOffset(8, 8, 8, 8);
        layout.childControlWidth = true;
        layout.childForceExpandWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandHeight = false;
        (content.GetComponent<ContentSizeFitter>() ?? content.gameObject.AddComponent<ContentSizeFitter>()).verticalFit =
            ContentSizeFitter.FitMode.PreferredSize;
        return content;
    }

    static Text Label(Transform parent, string value, Vector2 position, int size, float width, float height, Font font, Color color, TextAnchor anchor)
    {
        Text text = GUIManager.Instance.CreateText(value, parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), position,
            font, size, color, true, Color.black, width, height, false).GetComponent<Text>();
        if (text != null)
        {
            text.alignment = anchor;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.supportRichText = true;
        }
        return text;
    }

    static void Clear(RectTransform content)
    {
        if (content == null) return;
        // Removes every child of the content, walking from the last index down.
        for (int i = content.childCount - 1; i >= 0; i--)
            UnityEngine.Object.Destroy(content.GetChild(i).gameObject);
    }

    // Each line gets a layout height of its own, so a line that wraps takes the room
    // it needs instead of being drawn over the one below it.
    static void Height(GameObject item, float value)
    {
        LayoutElement element = item.GetComponent<LayoutElement>() ?? item.AddComponent<LayoutElement>();
        // Min and preferred are equal so the vertical layout gives the line exactly this height.
        element.minHeight = value;
        element.preferredHeight = value;
    }

    // ---- Lists ----

    static void FillList()
    {
        if (_list == null || _listedFor == _query) return;
        _listedFor = _query;
        Clear(_list);

        // The query is parsed once per fill, not once per entry.
        SearchWords.Query words = SearchWords.Parse(_query);
        int shown = 0;
        int more = 0;

        foreach (ItemIndex.Entry entry in ItemIndex.All)
        {
            if (!Known(entry) || !SearchWords.Matches(words, entry.Data, entry.Prefab)) continue;
            // Past the cap matches are only counted: 200 matches give 150 rows and a closing line
            // reporting 50 more.
            if (shown >= MostRows) { more++; continue; }
            shown++;
            ItemRow(_list, entry.Data.GetIcon(), entry.Name, entry.Id, 380f);
        }

        if (more > 0) Line(_list, Loc.T("qol_browser_more", more), 380f, 15, false);
        // An empty result gets a single message line instead.
        if (shown == 0) Line(_list, Loc.T("qol_browser_nothing"), 380f, 15, false);
    }

    static void ItemRow(RectTransform parent, Sprite icon, string text, string id, float width)
    {
        GameObject row = GUIManager.Instance.CreateButton(text, parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
            Vector2.zero, width, 38f);
        Height(row, 38f);
        Text label = row.GetComponentInChildren<Text>();
        if (label != null)
        {
            label.alignment = TextAnchor.MiddleLeft;
            label.fontSize = 16;
            RectTransform rt = label.rectTransform;
            // The label's left edge moves to 46 so it clears the 30-pixel icon centered at 24,
            // which spans 9 to 39.
            rt.offsetMin = new Vector2(46f, rt.offsetMin.y);
        }
        Picture(row.transform, icon, 30f, new Vector2(24f, 0f));

        // The id is copied into a local for the click handler.
        string target = id;
        row.GetComponent<Button>()?.onClick.AddListener(() => Show(target));
    }

    static void Picture(Transform parent, Sprite icon, float size, Vector2 left)
    {
        if (icon == null) return;
        // The icon is anchored to the parent's left edge at mid height and ignores raycasts, so
        // clicks still reach the button under it; a null sprite adds nothing.
        GameObject gameObject = new("icon", typeof(RectTransform));
        RectTransform rt = (RectTransform)gameObject.transform;
        rt.SetParent(parent, false);
        rt.anchorMin = new Vector2(0f, 0.5f);
        rt.anchorMax = new Vector2(0f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = new Vector2(size, size);
        rt.anchoredPosition = left;
        Image image = gameObject.AddComponent<Image>();
        image.sprite = icon;
        image.preserveAspect = true;
        image.raycastTarget = false;
    }

    static void Line(RectTransform parent, string value, float width, int size = 15, bool header = false)
    {
        GUIManager gui = GUIManager.Instance;
        GameObject gameObject = gui.CreateText(value, parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero,
            header ? gui.AveriaSerifBold : gui.AveriaSerif, size, header ? gui.ValheimOrange : gui.ValheimBeige, true, Color.black, width, 20f, false);
        Text text = gameObject.GetComponent<Text>();
        if (text != null)
        {
            text.alignment = TextAnchor.UpperLeft;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.supportRichText = true;
            // Sized from the wrapped text plus 4, never below 22.
            Height(gameObject, Mathf.Max(22f, text.preferredHeight + 4f));
        }
    }

    // Links are small and many, so they tile in a grid: three to a row, and the
    // grid grows with the list. A widget's own preferred height is not reliable before
    // the layout has been built, which is why this is sized here instead.
    static void Chips(RectTransform parent, List<KeyValuePair<GameObject, string>> chips)
    {
        if (chips.Count == 0) return;

        GameObject holder = new("chips", typeof(RectTransform));
        holder.transform.SetParent(parent, false);
        GridLayoutGroup grid = holder.AddComponent<GridLayoutGroup>();
        grid.cellSize = new Vector2(165f, 34f);
        grid.spacing = new Vector2(4f, 4f);
        grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        grid.constraintCount = 3;
        // Rounds up to whole rows: 4 chips give (4 + 2) / 3 = 2 rows, a height of 76.
        int rows = (chips.Count + 2) / 3;
        Height(holder, rows * 38f);

        GUIManager gui = GUIManager.Instance;
        foreach (KeyValuePair<GameObject, string> link in chips)
        {
            GameObject prefab = link.Key;
            bool known = Known(prefab);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // An unknown or non-item prefab shows the placeholder name and, below, gets no icon or
            // click.
            string name = known && drop != null ? ItemIndex.Local(drop.m_itemData.m_shared.m_name) : Loc.T("qol_browser_unknown");

            // The suffix carries the amount, such as " x4 (+2)", or nothing.
            GameObject chip = gui.CreateButton(name + link.Value, holder.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, 165f, 34f);

            // The text starts to the right of the picture, so the words are not under it.
            Text label = chip.GetComponentInChildren<Text>();
            if (label != null)
            {
                label.alignment = TextAnchor.MiddleLeft;
                label.fontSize = 13;
                label.resizeTextForBestFit = true;
                label.resizeTextMinSize = 9;
                label.resizeTextMaxSize = 13;
                RectTransform rt = label.rectTransform;
                rt.offsetMin = new Vector2(36f, rt.offsetMin.y);
            }

            if (known && drop != null)
            {
                Picture(chip.transform, drop.m_itemData.GetIcon(), 26f, new Vector2(18f, 0f));
                string target = prefab.name;
                chip.GetComponent<Button>()?.onClick.AddListener(() => Show(target));
            }
        }
    }

    static void Hint()
    {
        Clear(_details);
        Line(_details, Loc.T("qol_browser_pick"), 500f, 15, false);
    }

    static void Back()
    {
        // Needs the current entry and one before it; with [A, B, C] it drops C, reads B and drops
        // it too because Show adds it back, leaving [A, B].
        if (History.Count < 2) return;
        History.RemoveAt(History.Count - 1);
        string previous = History[History.Count - 1];
        History.RemoveAt(History.Count - 1);
        Show(previous);
    }

    // ---- An entry ----

    static void Show(string id, bool remember = true)
    {
        // A null or unindexed id returns silently and leaves the panel as it is.
        if (!ItemIndex.ById.TryGetValue(id ?? "", out ItemIndex.Entry entry)) return;

        // Without a panel, remember the entry and draw it when the panel comes up.
        if (_panel == null) { _shown = id; return; }

        // Repeating the same entry is not recorded twice in a row; above 30 the oldest is dropped.
        if (remember && (History.Count == 0 || History[History.Count - 1] != id))
        {
            History.Add(id);
            if (History.Count > 30) History.RemoveAt(0);
        }
        _shown = id;

        Clear(_details);

        // An unknown entry is still recorded in History but shows only a placeholder line.
        if (!Known(entry)) { Line(_details, Loc.T("qol_browser_not_known"), 500f, 15, false); return; }

        ItemDrop.ItemData.SharedData shared = entry.Data.m_shared;
        Line(_details, "<size=22>" + entry.Name + "</size>", 500f, 22, true);
        string mod = SearchWords.Mod(entry.Prefab);
        // The mod id "valheim" is shown capitalized; any other mod id is shown as it is.
        Line(_details, Loc.T("qol_browser_kind", Loc.T("qol_group_" + SearchWords.Group(shared.m_itemType)), entry.Id, mod == "valheim" ? "Valheim" : mod), 500f, 13, false);

        string description = ItemIndex.Local(shared.m_description);
        // The description line is left out when the localized text is empty.
        if (description.Length > 0) Line(_details, "<i>" + description + "</i>", 500f, 14, false);
        Stock(shared);

        // Sections appear in this order, and each one is skipped when its map has nothing for this
        // id.
        ShowRecipes(Loc.T("qol_browser_made_at"), ItemIndex.MadeBy, entry.Id, made: true);
        ShowSources(Loc.T("qol_browser_comes_from"), ItemIndex.From, entry.Id);
        ShowRecipes(Loc.T("qol_browser_used_in"), ItemIndex.UsedBy, entry.Id, made: false);
        ShowSources(Loc.T("qol_browser_goes_into"), ItemIndex.Into, entry.Id);
        ShowPieces(entry.Id);
    }

    static void Stock(ItemDrop.ItemData.SharedData shared)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;

        // Counts by the item's shared name; no inventory counts as 0.
        int carried = player.GetInventory()?.CountItems(shared.m_name) ?? 0;
        // The search radius comes from the config, or 20 when that entry is missing.
        float range = Plugin.ChestSearchRange != null ? Plugin.ChestSearchRange.Value : 20f;
        int boxes = Nearby.Count(player.transform.position, range, shared.m_name);
        Line(_details, Loc.T("qol_browser_stock", carried, boxes, Mathf.RoundToInt(range)), 500f, 14, false);
    }

    static void ShowRecipes(string title, Dictionary<string, List<Recipe>> map, string id, bool made)
    {
        if (!map.TryGetValue(id, out List<Recipe> recipes) || recipes.Count == 0) return;

        bool started = false;
        int count = 0;

        foreach (Recipe recipe in recipes)
        {
            // Disabled recipes and those without an item are skipped, and the heading is written
            // only at the first usable one, so a list of only disabled recipes shows nothing.
            if (recipe is not { m_enabled: true } || recipe.m_item == null) continue;
            if (!started) { started = true; Line(_details, title, 500f, 17, true); }

            // The 13th usable recipe prints the "and more" line and ends the section.
            if (++count > 12) { Line(_details, Loc.T("qol_browser_and_more"), 500f, 13, false); return; }

            // The amount suffix appears only for more than one made.
            string amount = recipe.m_amount > 1 ? " x" + recipe.m_amount : "";
            // For made recipes the line is the station plus amount; for uses it names the item the
            // recipe makes, or the placeholder when that item is unknown.
            Line(_details, made ? ItemIndex.Station(recipe) + amount : Loc.T("qol_browser_recipe_for", Known(recipe.m_item.gameObject) ? ItemIndex.Local(recipe.m_item.m_itemData.m_shared.m_name) : Loc.T("qol_browser_unknown"), ItemIndex.Station(recipe)),
                500f, 14, false);

            List<KeyValuePair<GameObject, string>> links = new();
            if (made)
            {
                foreach (Piece.Requirement req in recipe.m_resources)
                {
                    // Only ingredients with a positive amount become chips; a per-level cost is
                    // added in parentheses, so 4 with 2 per level reads " x4 (+2)".
                    if (req?.m_resItem != null && req.m_amount > 0)
                        links.Add(new KeyValuePair<GameObject, string>(req.m_resItem.gameObject, " x" + req.m_amount + (req.m_amountPerLevel > 0 ? " (+" + req.m_amountPerLevel + ")" : "")));
                }
            }
            else links.Add(new KeyValuePair<GameObject, string>(recipe.m_item.gameObject, ""));

            Chips(_details, links);
        }
    }

    static void ShowSources(string title, Dictionary<string, List<ItemIndex.Source>> map, string id)
    {
        if (!map.TryGetValue(id, out List<ItemIndex.Source> list) || list.Count == 0) return;

        Line(_details, title, 500f, 17, true);
        int count = 0;
        List<KeyValuePair<GameObject, string>> others = new();

        foreach (ItemIndex.Source source in list)
        {
            // The 26th source prints the "and more" line and stops, but the chips gathered so far
            // are still drawn.
            if (++count > 25) { Line(_details, Loc.T("qol_browser_and_more"), 500f, 13, false); break; }
            Line(_details, "<b>" + source.Where + "</b>  " + source.Detail, 500f, 14, false);

            // Other prefabs are compared by reference so each appears as one chip.
            if (source.Other != null && !others.Exists(other => other.Key == source.Other))
                others.Add(new KeyValuePair<GameObject, string>(source.Other, ""));
        }

        Chips(_details, others);
    }

    static void ShowPieces(string id)
    {
        if (!ItemIndex.BuiltWith.TryGetValue(id, out List<ItemIndex.PieceUse> list) || list.Count == 0) return;

        Line(_details, Loc.T("qol_browser_builds"), 500f, 17, true);
        List<string> parts = new();
        foreach (ItemIndex.PieceUse use in list)
        {
            // Disabled pieces are skipped and do not count toward the 40-name cap.
            if (use.Piece != null && use.Piece.m_enabled)
                parts.Add(ItemIndex.Local(use.Piece.m_name) + " x" + use.Amount);
            if (parts.Count >= 40) { parts.Add(Loc.T("qol_browser_and_more")); break; }
        }
        // All piece names go into one wrapped line joined by commas.
        Line(_details, string.Join(", ", parts.ToArray()), 500f, 14, false);
    }
}
