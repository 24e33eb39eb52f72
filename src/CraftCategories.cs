using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CysaRa.Content;

/// <summary>
/// The crafting window's own filter row: a tab per recipe category that cuts the recipe list the
/// window has just built down to the picked category.
/// </summary>
internal static class CraftCategories
{
    private const float RowHeight = 30f;
    private const float Gap = 4f;
    private const float HallRow = 22f;
    private const float HallFont = 11f;
    private const float HallGap = 6f;
    private const float HallPad = 16f;

    private static readonly string[] Ids =
    {
        "all", "weapons", "armour", "tools", "food", "materials", "other"
    };

    // What each tab wears: the icon of a vanilla item prefab for its kind; the first tab has none.
    private static readonly string[] Icons =
    {
        "", "SwordIron", "ArmorIronChest", "Hammer", "CookedMeat", "Wood", "TrophyDeer"
    };

    // The private bookkeeping InventoryGui keeps its list and base height in.
    private static readonly FieldInfo AvailableRecipes = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
    private static readonly FieldInfo RecipeListBaseSize = AccessTools.Field(typeof(InventoryGui), "m_recipeListBaseSize");
    private static readonly MethodInfo UpdateCraftingPanel = AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel");

    private static PropertyInfo _recipeProperty;
    private static PropertyInfo _elementProperty;

    private static RectTransform _row;
    private static Button[] _tabs;
    private static InventoryGui _owner;
    private static int _current;
    private static float _baseSize = -1f;

    // The recipe list and its scrollbar are pushed down by the row's height; their tops are kept
    // so Remove can restore them.
    private static RectTransform _scroll;
    private static Vector2 _scrollTop;
    private static RectTransform _bar;
    private static Vector2 _barTop;

    internal static Button[] Tabs => _tabs;

    /// <summary>The tab id at an index, or the first one when the index is out of range.</summary>
    internal static string IdAt(int index)
    {
        return index >= 0 && index < Ids.Length ? Ids[index] : Ids[0];
    }

    internal static void Ensure(InventoryGui gui)
    {
        if (gui == null)
        {
            return;
        }

        if (!On)
        {
            if (_row != null || _owner != null)
            {
                Remove();
            }

            return;
        }

        if (_row != null && _owner == gui)
        {
            return;
        }

        Remove();

        try
        {
            Build(gui);
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning($"Craft category tabs could not be added: {ex.Message}");
            Remove();
        }
    }

    /// <summary>
    /// Runs where the window draws the list: counts each category, arranges the tabs, and with a
    /// category picked removes the rows of every other kind and stacks the rest again.
    /// </summary>
    internal static void Filter(InventoryGui gui)
    {
        if (!On || gui == null || gui != _owner || _row == null || _tabs == null)
        {
            return;
        }

        if (AvailableRecipes?.GetValue(gui) is not IList list)
        {
            return;
        }

        int[] counts = new int[Ids.Length];

        foreach (object pair in list)
        {
            // The "all" slot also counts here but is overwritten just below with the full list
            // length.
            counts[CategoryOf(RecipeOf(pair))]++;
        }

        // The first tab always shows the whole list, whatever the per-kind counts say.
        counts[0] = list.Count;

        // A remembered pick falls back to "all" when it is out of range or its category is empty
        // in this list, so the player is never left looking at an empty list.
        if (_current <= 0 || _current >= Ids.Length || counts[_current] == 0)
        {
            _current = 0;
        }

        Arrange(counts);

        if (_current == 0)
        {
            return;
        }

        // The rows of other kinds are destroyed, not only deactivated, and dropped from the list;
        // the survivors are then stacked again, since the window laid them out for the whole list.
        for (int i = list.Count - 1; i >= 0; i--)
        {
            object pair = list[i];
            if (CategoryOf(RecipeOf(pair)) == _current)
            {
                continue;
            }

            GameObject element = ElementOf(pair);
            if (element != null)
            {
                // Deactivated first so the row disappears this frame; Destroy only takes effect at
                // the end of the frame.
                element.SetActive(false);
                UnityEngine.Object.Destroy(element);
            }

            // Dropped from the window's own list too, so anything that indexes it afterwards sees
            // only the survivors.
            list.RemoveAt(i);
        }

        for (int i = 0; i < list.Count; i++)
        {
            GameObject element = ElementOf(list[i]);
            if (element != null && element.transform is RectTransform rt)
            {
                // Same spacing the window uses: with a space of 30, the third survivor sits at
                // -60.
                rt.anchoredPosition = new Vector2(0f, i * -gui.m_recipeListSpace);
            }
        }

        // The list root never gets shorter than the base height, so a short filtered list still
        // fills the view.
        float baseSize = RecipeListBaseSize != null ? (float)RecipeListBaseSize.GetValue(gui) : 0f;
        gui.m_recipeListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,
            Mathf.Max(baseSize, list.Count * gui.m_recipeListSpace));
    }

    /// <summary>
    /// Which tab takes a recipe: weapons, shields and ammunition; armour and trinkets; tools; food;
    /// materials; and everything else, including anything not an item at all, goes to the last tab.
    /// </summary>
    internal static int CategoryOf(Recipe recipe)
    {
        if (recipe?.m_item?.m_itemData?.m_shared is not { } shared)
        {
            // Recipes with no item data land on the last tab.
            return 6;
        }

        // Several search groups fold into one tab; any group not named here falls through to
        // "other".
        return SearchWords.Group(shared.m_itemType) switch
        {
            "weapons" or "shields" or "ammo" => 1,
            "armour" or "trinkets" => 2,
            "tools" => 3,
            "food" => 4,
            "materials" => 5,
            _ => 6
        };
    }

    /// <summary>Puts the recipe list back the way the window built it.</summary>
    internal static void Remove()
    {
        if (_row != null)
        {
            UnityEngine.Object.Destroy(_row.gameObject);
        }

        if (_scroll != null)
        {
            // The saved tops are restored before the bookkeeping fields are cleared below, since
            // nothing else remembers them.
            _scroll.offsetMax = _scrollTop;
        }

        if (_bar != null)
        {
            _bar.offsetMax = _barTop;
        }

        // Give back exactly the base height that was taken.
        if (_owner != null && RecipeListBaseSize != null && _baseSize >= 0f)
        {
            // _baseSize stays -1 until Build has read the real value, so a row that never got that
            // far restores nothing.
            RecipeListBaseSize.SetValue(_owner, _baseSize);
        }

        _row = null;
        _tabs = null;
        _owner = null;
        _scroll = null;
        _bar = null;
        // -1 marks "nothing taken", which the restore check above relies on.
        _baseSize = -1f;
    }

    private static void Build(InventoryGui gui)
    {
        RectTransform list = gui.m_recipeListRoot;
        if (list == null)
        {
            return;
        }

        ScrollRect scroll = list.GetComponentInParent<ScrollRect>();
        // Falls back to the root's parent when no ScrollRect is found above it.
        RectTransform listRect = scroll != null ? scroll.transform as RectTransform : list.parent as RectTransform;
        if (listRect == null || listRect.parent is not RectTransform parent)
        {
            return;
        }

        GameObject rowObject = new GameObject("CysaRaCraftCategories", typeof(RectTransform));
        RectTransform row = (RectTransform)rowObject.transform;
        row.SetParent(parent, false);
        // The row is anchored to the top edge of the list's area and hangs down by Span from the
        // list's old top.
        row.anchorMin = new Vector2(listRect.anchorMin.x, listRect.anchorMax.y);
        row.anchorMax = listRect.anchorMax;
        row.pivot = new Vector2(0.5f, 1f);
        row.localScale = Vector3.one;
        row.offsetMax = listRect.offsetMax;
        row.offsetMin = new Vector2(listRect.offsetMin.x, listRect.offsetMax.y - Span);
        // Placed just after the list among its siblings so it draws above it.
        row.SetSiblingIndex(listRect.GetSiblingIndex() + 1);

        Button[] tabs = new Button[Ids.Length];
        for (int i = 0; i < Ids.Length; i++)
        {
            int index = i;
            Button tab = CraftSort.TabLike(gui, "CysaRaCraftCategory_" + Ids[i], () => Pick(index));
            if (tab == null)
            {
                // If any tab cannot be made, every tab made so far and the row are torn down, and
                // no state is recorded.
                foreach (Button made in tabs)
                {
                    if (made != null)
                    {
                        UnityEngine.Object.Destroy(made.gameObject);
                    }
                }
                UnityEngine.Object.Destroy(rowObject);
                return;
            }

            tab.transform.SetParent(row, false);

            RectTransform rt = (RectTransform)tab.transform;
            rt.anchorMin = new Vector2(0f, 0.5f);
            rt.anchorMax = new Vector2(0f, 0.5f);
            rt.pivot = new Vector2(0f, 0.5f);

            Dress(tab, i);
            tabs[i] = tab;
        }

        // The list is pushed down by the row plus one gap: 30 + 4 = 34 normally, 48 + 4 = 52 in
        // the hall layout.
        float rowHeight = Span + Gap;
        // Recorded only now, after every tab exists, so an early return leaves nothing for Remove
        // to undo.
        _scroll = listRect;
        _scrollTop = listRect.offsetMax;
        listRect.offsetMax = new Vector2(listRect.offsetMax.x, listRect.offsetMax.y - rowHeight);

        // The scrollbar, when it is not inside the list, comes down with the list's top.
        RectTransform bar = gui.m_recipeListScroll != null ? gui.m_recipeListScroll.transform as RectTransform : null;
        if (bar != null && !bar.IsChildOf(listRect))
        {
            _bar = bar;
            _barTop = bar.offsetMax;
            bar.offsetMax = new Vector2(bar.offsetMax.x, bar.offsetMax.y - rowHeight);
        }

        // The list's base height shrinks by the row's height, never below zero.
        if (RecipeListBaseSize != null)
        {
            _baseSize = (float)RecipeListBaseSize.GetValue(gui);
            // With a base of 400 and a 34 row the list gets 366; a base below the row height
            // becomes 0.
            RecipeListBaseSize.SetValue(gui, Mathf.Max(0f, _baseSize - rowHeight));
        }

        // These three are set last; Ensure and Filter treat a non-null _row with a matching _owner
        // as a finished build.
        _row = row;
        _tabs = tabs;
        _owner = gui;
    }

    /// <summary>The tooltip prefab the player grid's element uses, or null where there is none.</summary>
    private static GameObject TipPrefab()
    {
        InventoryGui gui = InventoryGui.instance;
        GameObject element = gui != null && gui.m_playerGrid != null ? gui.m_playerGrid.m_elementPrefab : null;
        UITooltip tooltip = element != null ? element.GetComponentInChildren<UITooltip>(true) : null;
        return tooltip != null ? tooltip.m_tooltipPrefab : null;
    }

    private static void Dress(Button tab, int index)
    {
        string label = Loc.T("craftcat_" + Ids[index]);

        // The label shrinks to fit its tab, down to an eight-point floor.
        TMP_Text text = tab.GetComponentInChildren<TMP_Text>(true);

        // A tab with an icon shows no text; the label then lives in the tooltip.
        Sprite sprite = IconFor(index);
        if (text != null)
        {
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Ellipsis;
            text.enableAutoSizing = true;
            text.fontSizeMin = 8f;

            // Auto-size may grow the label to its existing size but no higher, and to at least 10.
            text.fontSizeMax = Mathf.Max(10f, text.fontSize);
            text.text = sprite != null ? "" : label;
        }

        if (sprite != null)
        {
            GameObject iconObject = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            RectTransform icon = (RectTransform)iconObject.transform;
            icon.SetParent(tab.transform, false);
            icon.anchorMin = new Vector2(0.5f, 0.5f);
            icon.anchorMax = new Vector2(0.5f, 0.5f);
            icon.pivot = new Vector2(0.5f, 0.5f);
            icon.sizeDelta = new Vector2(24f, 24f);

            Image art = iconObject.GetComponent<Image>();
            art.sprite = sprite;
            art.preserveAspect = true;
            // The icon takes no raycasts so clicks reach the button beneath it.
            art.raycastTarget = false;
        }

        GameObject tipPrefab = TipPrefab();
        if (tipPrefab != null)
        {
            try
            {
                UITooltip tooltip = tab.gameObject.GetComponent<UITooltip>();
                if (tooltip == null)
                {
                    tooltip = tab.gameObject.AddComponent<UITooltip>();
                }

                tooltip.m_tooltipPrefab = tipPrefab;
                // The tooltip carries the label, which is the only place it shows on an icon tab.
                tooltip.Set(label, "", null, default(Vector2));
            }
            catch (Exception ex)
            {
                // A tooltip failure only loses the tooltip; the tab itself is kept.
                Plugin.Detail($"Craft category tabs: the tab tooltip could not be set up: {ex.Message}");
            }
        }
    }

    /// <summary>The seven category icons, by prefab; null where the prefab is not there, so the tab draws its word.</summary>
    private static Sprite IconFor(int index)
    {
        string item = Icons[index];
        if (item.Length == 0 || ObjectDB.instance == null)
        {
            return null;
        }

        GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
        Sprite[] sprites = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_icons : null;
        return sprites is { Length: > 0 } ? sprites[0] : null;
    }

    /// <summary>Picks a tab and has the window redraw its crafting panel through the cut.</summary>
    private static void Pick(int index)
    {
        _current = index;

        // Clearing the selection stops the clicked tab from staying highlighted as the selected
        // control.
        if (EventSystem.current != null)
        {
            EventSystem.current.SetSelectedGameObject(null);
        }

        // The panel is redrawn only while the window is showing for a local player; otherwise the
        // pick just waits for the next draw.
        if (_owner != null && Player.m_localPlayer != null && InventoryGui.IsVisible())
        {
            UpdateCraftingPanel?.Invoke(_owner, new object[] { false });
        }
    }

    /// <summary>
    /// The row's width, bounded at the scroll view's left edge when that edge lies inside the row.
    /// </summary>
    private static float Usable(float width)
    {
        RectTransform scrollRect = _owner != null && _owner.m_recipeListScroll != null
            ? _owner.m_recipeListScroll.transform as RectTransform
            : null;

        if (scrollRect == null || !scrollRect.gameObject.activeInHierarchy)
        {
            return width;
        }

        scrollRect.GetWorldCorners(Corners);
        // Left edge of the scroll view in the row's local space, measured from the row's left and
        // less one gap.
        float edge = _row.InverseTransformPoint(Corners[0]).x - _row.rect.xMin - Gap;

        // Trusted only when it is actually inside the strip.
        return edge > 60f && edge < width ? edge : width;
    }

    private static readonly Vector3[] Corners = new Vector3[4];

    /// <summary>
    /// The hall layout: each tab is as wide as its caption plus padding, the tabs wrap onto a
    /// second line when they do not fit, and each line shrinks its captions (to a seven-point
    /// floor) and shares out its spare width over its tabs.
    /// </summary>
    private static void ArrangeHall(System.Collections.Generic.List<Button> shown,
        System.Collections.Generic.List<int> ids, float width)
    {
        // The usable width may be narrower than the row when the scroll view starts inside it.
        width = Usable(width);
        int n = shown.Count;
        TMP_Text[] texts = new TMP_Text[n];
        float[] words = new float[n];

        for (int i = 0; i < n; i++)
        {
            TMP_Text text = shown[i].GetComponentInChildren<TMP_Text>(true);
            texts[i] = text;

            string word = Loc.T("hall_cat_" + Ids[ids[i]]);
            if (text != null)
            {
                text.text = word;
                text.textWrappingMode = TextWrappingModes.NoWrap;
                text.overflowMode = TextOverflowModes.Overflow;
                text.enableAutoSizing = false;
                text.fontSize = HallFont;
                text.margin = Vector4.zero;
                text.alignment = TextAlignmentOptions.Center;

                RectTransform rt = text.rectTransform;
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;

                words[i] = text.GetPreferredValues(word).x;
            }
            else
            {
                // A tab without a text component still gets a small nominal width so the layout
                // maths stay positive.
                words[i] = 6f;
            }
        }

        // Lines break where the next tab would overrun the width; more than two lines become two,
        // the second beginning at the midpoint.
        var lines = new System.Collections.Generic.List<int> { 0 };
        float line = 0f;
        for (int i = 0; i < n; i++)
        {
            // Each tab costs its caption plus padding, with a gap before every tab but the first
            // on a line.
            float cell = words[i] + HallPad + (line > 0f ? HallGap : 0f);
            // The first tab on a line is always placed, even when it alone is wider than the line.
            if (line > 0f && line + cell > width)
            {
                lines.Add(i);
                line = words[i] + HallPad;
            }
            else
            {
                line += cell;
            }
        }

        if (lines.Count > 2)
        {
            // With seven tabs shown, a three-line result becomes lines starting at 0 and 4.
            lines = new System.Collections.Generic.List<int> { 0, (n + 1) / 2 };
        }

        for (int l = 0; l < lines.Count; l++)
        {
            int from = lines[l];
            int upto = l + 1 < lines.Count ? lines[l + 1] : n;
            int wide = upto - from;
            if (wide <= 0)
            {
                continue;
            }

            float used = 0f;
            for (int i = from; i < upto; i++)
            {
                used += words[i];
            }

            // The captions shrink to fit first; what width is left is shared out as padding.
            float free = width - 6f * (wide - 1) - HallPad * wide;
            // Captions needing 240 of that 218 scale to 11 × 218 / 240 × 0.97 ≈ 9.7 points; they
            // never grow past 11.
            float size = used > 0f ? Mathf.Min(HallFont, HallFont * free / used * 0.97f) : HallFont;
            size = Mathf.Max(7f, size);
            float perLetter = size / HallFont;
            // Captions are assumed to scale in proportion to font size; any width still spare is
            // split evenly as extra padding.
            float extra = free - used * perLetter;
            float pad = extra > 0f ? extra / wide : 0f;

            // Lines sit 26 apart: a 22 row plus a 4 margin, within the 48 the hall row is given.
            float top = -l * 26f;
            float x = 0f;
            for (int i = from; i < upto; i++)
            {
                float cell = words[i] * perLetter + HallPad + pad;
                RectTransform rt = (RectTransform)shown[i].transform;
                rt.anchorMin = new Vector2(0f, 1f);
                rt.anchorMax = new Vector2(0f, 1f);
                rt.pivot = new Vector2(0f, 1f);
                rt.sizeDelta = new Vector2(cell, HallRow);
                rt.anchoredPosition = new Vector2(x, top);
                x += cell + 6f;

                if (texts[i] != null)
                {
                    texts[i].fontSize = size;
                }
            }
        }
    }

    /// <summary>Empty tabs switched off, the rest spread over the width, and the current one not interactable.</summary>
    private static void Arrange(int[] counts)
    {
        List<Button> shown = new List<Button>();
        List<int> ids = new List<int>();

        for (int i = 0; i < _tabs.Length; i++)
        {
            Button tab = _tabs[i];
            if (tab == null)
            {
                continue;
            }

            // The first tab always shows; any other shows only when its category has recipes.
            bool on = i == 0 || counts[i] > 0;
            if (tab.gameObject.activeSelf != on)
            {
                tab.gameObject.SetActive(on);
            }

            // The picked tab is made non-interactable, which marks it as current.
            tab.interactable = i != _current;

            if (on)
            {
                shown.Add(tab);
                ids.Add(i);
            }
        }

        float width = _row.rect.width;
        // A row not yet laid out has zero width; the tabs are left as they are until it has one.
        if (shown.Count == 0 || width <= 0f)
        {
            return;
        }

        if (HallCrafting.On)
        {
            ArrangeHall(shown, ids, width);
            return;
        }

        // Tabs share the width evenly but are never narrower than they are tall: 600 wide with
        // seven tabs gives (600 - 24) / 7 ≈ 82.
        float cell = Mathf.Max(RowHeight, (width - Gap * (shown.Count - 1)) / shown.Count);
        for (int i = 0; i < shown.Count; i++)
        {
            RectTransform rt = (RectTransform)shown[i].transform;
            rt.anchorMin = new Vector2(0f, 0.5f);
            rt.anchorMax = new Vector2(0f, 0.5f);
            rt.pivot = new Vector2(0f, 0.5f);
            rt.sizeDelta = new Vector2(cell, RowHeight);
            rt.anchoredPosition = new Vector2(i * (cell + Gap), 0f);
        }
    }

    /// <summary>
    /// The list entries' recipe and element are read by property name, resolved once per runtime type.
    /// </summary>
    private static Recipe RecipeOf(object pair)
    {
        if (pair == null)
        {
            return null;
        }

        // The cached property is re-resolved whenever an entry's runtime type differs from its
        // declaring type.
        if (_recipeProperty == null || _recipeProperty.DeclaringType != pair.GetType())
        {
            _recipeProperty = AccessTools.Property(pair.GetType(), "Recipe");
        }

        return _recipeProperty?.GetValue(pair) as Recipe;
    }

    private static GameObject ElementOf(object pair)
    {
        if (pair == null)
        {
            return null;
        }

        if (_elementProperty == null || _elementProperty.DeclaringType != pair.GetType())
        {
            _elementProperty = AccessTools.Property(pair.GetType(), "InterfaceElement");
        }

        return _elementProperty?.GetValue(pair) as GameObject;
    }

    // The row's height: two caption lines in the hall layout, one tab row otherwise.
    private static float Span => HallCrafting.On ? 48f : RowHeight;

    /// <summary>
    /// The hall mode turns the tabs on even when the setting is off or set aside, and the plain
    /// crafting window turns them off in every case.
    /// </summary>
    private static bool On => (Plugin.CraftCategoryTabs != null && Plugin.CraftCategoryTabs.Value &&
                               !Plugin.CraftCategoryTabs.Aside || HallCrafting.On) &&
                              !Plugin.PlainCraftingWindowOn;
}
