using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content;

/// <summary>
/// A search box added above the recipe list in the crafting panel, so a workbench with a hundred
/// recipes can be narrowed by typing.
///
/// The game rebuilds the recipe list on every refresh, so the filter runs after each rebuild:
/// rows whose recipe doesn't match are destroyed and dropped from <c>m_availableRecipes</c>,
/// and the remaining rows are moved up to close the gaps.
/// </summary>
internal static class CraftSearch
{
  /// <summary>
  /// The box height; the list area and scroll bar are lowered by this plus Gap.
  /// </summary>
  private const float FieldHeight = 32f;
  private const float Gap = 4f;

  private static readonly FieldInfo BuildSearchField = AccessTools.Field(typeof(BuildUi), "m_searchField");
  private static readonly FieldInfo ChatInputField = AccessTools.Field(typeof(Terminal), "m_input");
  private static readonly FieldInfo AvailableRecipes = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
  private static readonly FieldInfo RecipeListBaseSize = AccessTools.Field(typeof(InventoryGui), "m_recipeListBaseSize");
  private static readonly MethodInfo UpdateCraftingPanel = AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel");

  /// <summary>
  /// Found from the first entry's type and then kept; later entries are assumed to be of the same
  /// type.
  /// </summary>
  private static PropertyInfo _recipeProperty;
  private static PropertyInfo _elementProperty;
  // The entries' CanCraft property, read when a query asks for craftable recipes only.
  private static PropertyInfo _canCraft;

  private static bool On
  {
    get
    {
      // Wanted with crafting search on (and not set aside) or with hall crafting, but never
      // with the plain crafting panel.
      var deck = Plugin.CraftingSearch != null && Plugin.CraftingSearch.Value && !Plugin.CraftingSearch.Aside;
      return (deck || HallCrafting.On) && !Plugin.PlainCraftingWindowOn;
    }
  }

  private static TMP_InputField _field;
  private static InventoryGui _owner;
  private static RectTransform _scroll;
  /// <summary>
  /// The list area's top offset before the box was added, put back by Remove.
  /// </summary>
  private static Vector2 _scrollTop;
  private static RectTransform _bar;
  private static Vector2 _barTop;
  /// <summary>
  /// -1 means no base height was saved, so Remove leaves the game's value alone.
  /// </summary>
  private static float _baseSize = -1f;
  private static string _filter = "";

  // The frame the field was last seen focused; input is still treated as typing for one frame
  // after focus leaves.
  private static int _focusFrame = -10;

  internal static TMP_InputField Field { get { return _field; } }

  /// <summary>True while the field holds input — the panel's own hotkeys stand down then.</summary>
  internal static bool Typing
  {
    get
    {
      // Both checks are the same; a destroyed field compares equal to null under Unity's rules, so
      // one check covers both.
      if (_field == null || _field == null) return false;
      if (_field.isFocused) { _focusFrame = Time.frameCount; return true; }
      // The frame focus leaves still counts, so the key that ended the typing does not also fire a
      // panel hotkey.
      return Time.frameCount - _focusFrame <= 1;
    }
  }

  /// <summary>Will the next recipe refresh add or remove the field?</summary>
  internal static bool WillRebuild(InventoryGui gui)
  {
    if (gui == null) return false;
    // When switched off, a rebuild is due only if a box is still there to remove.
    if (!On) return _field != null || _owner != null;
    // A box built for another panel instance also needs rebuilding.
    return _field == null || _owner != gui;
  }

  internal static void Ensure(InventoryGui gui)
  {
    if (gui == null) return;
    if (!On)
    {
      if (_field != null || _owner != null) Remove();
      return;
    }
    // Already built for this panel: nothing to do.
    if (_field != null && _owner == gui) return;
    // Never a surviving field from another panel.
    Remove();
    try
    {
      Build(gui);
    }
    catch (Exception ex)
    {
      // The panel must not lose its recipe list over a missing search box.
      Plugin.Log?.LogWarning("Crafting search could not add its search field: " + ex.Message);
      Remove();
    }
  }

  /// <summary>Narrow what was just rendered. Runs after <c>UpdateRecipeList</c> in every refresh.</summary>
  internal static void Filter(InventoryGui gui)
  {
    if (!On || gui == null || gui != _owner || _field == null) return;

    var needle = _filter.Trim();
    // An empty or all-space search leaves the list untouched.
    if (needle.Length == 0) return;

    var available = AvailableRecipes?.GetValue(gui) as IList;
    if (available == null) return;

    needle = needle.ToLowerInvariant();

    // The query, once per filter pass — not once per recipe.
    var query = SearchWords.Parse(needle);
    // Walking backwards keeps the remaining indexes valid while entries are removed.
    for (int i = available.Count - 1; i >= 0; i--)
    {
      object pair = available[i];
      bool keep = query.Special ? Rich(RecipeOf(pair), query, pair) : Matches(RecipeOf(pair), needle);
      if (keep) continue;

      var element = ElementOf(pair);
      if (element != null)
      {
        // The row goes together with its entry.
        element.SetActive(false);
        UnityEngine.Object.Destroy(element);
      }
      // The entry must go along with its row, or later code would reach a destroyed object.
      available.RemoveAt(i);
    }

    // Close up the gaps the removed rows leave behind; row i sits at -i * m_recipeListSpace.
    for (int i = 0; i < available.Count; i++)
    {
      var element = ElementOf(available[i]);
      var rect = element == null ? null : element.transform as RectTransform;
      // Each kept row is placed by its new index; the third row left sits at -2 ×
      // m_recipeListSpace.
      if (rect != null) rect.anchoredPosition = new Vector2(0f, i * -gui.m_recipeListSpace);
    }

    // The list keeps at least its base height and otherwise follows the filtered rows.
    float baseSize = RecipeListBaseSize != null ? (float)RecipeListBaseSize.GetValue(gui) : 0f;
    // With a base of 400 and a spacing of 32, 20 rows give 640 and 5 rows give 400.
    gui.m_recipeListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(baseSize, available.Count * gui.m_recipeListSpace));
  }

  /// <summary>Every way the panel can go away clears the filter and the focus.</summary>
  internal static void Closed()
  {
    _filter = "";
    if (_field == null) return;
    // Focus is dropped before the text is cleared so the empty text does not restart editing.
    if (_field.isFocused) _field.DeactivateInputField(false);
    // Cleared without notification, so closing the panel does not start a panel refresh.
    _field.SetTextWithoutNotify("");
    _focusFrame = -10;
  }

  private static void Build(InventoryGui gui)
  {
    RectTransform rows = gui.m_recipeListRoot;
    if (rows == null) return;

    var scroll = rows.GetComponentInParent<ScrollRect>();
    RectTransform scrollTransform = scroll != null ? scroll.transform as RectTransform : rows.parent as RectTransform;
    var container = scrollTransform == null ? null : scrollTransform.parent as RectTransform;
    if (container == null) return;

    var template = Template();
    if (template == null) return;

    // The clone goes in the list area's parent, beside the list and not inside it.
    var widget = UnityEngine.Object.Instantiate(template.gameObject, container, false);
    widget.name = "CysaRaCraftSearch";

    // The clone's own hint is hidden; the placeholder set below carries ours.
    var hintNode = widget.transform.Find("SearchBarHint");
    if (hintNode != null) hintNode.gameObject.SetActive(false);
    widget.SetActive(true);
    var field = widget.GetComponent<TMP_InputField>();
    if (field == null) { UnityEngine.Object.Destroy(widget); return; }

    // Keep the clone out of the container's layout; the box is placed by hand below.
    foreach (var le in widget.GetComponents<LayoutElement>()) le.ignoreLayout = true;

    var fieldTransform = (RectTransform)widget.transform;
    // The box is anchored to the top edge of the list area and spans its full width.
    fieldTransform.anchorMin = new Vector2(scrollTransform.anchorMin.x, scrollTransform.anchorMax.y);
    fieldTransform.anchorMax = scrollTransform.anchorMax;
    fieldTransform.pivot = new Vector2(0.5f, 1f);
    fieldTransform.localScale = Vector3.one;
    fieldTransform.offsetMax = scrollTransform.offsetMax;
    // The box covers the top FieldHeight of the space the list area took up before it was lowered.
    fieldTransform.offsetMin = new Vector2(scrollTransform.offsetMin.x, scrollTransform.offsetMax.y - FieldHeight);
    // Placed right after the list area, so it draws over it.
    fieldTransform.SetSiblingIndex(scrollTransform.GetSiblingIndex() + 1);

    // The clone's events still point at its original owner, so it starts with empty ones.
    field.onValueChanged = new TMP_InputField.OnChangeEvent();
    field.onEndEdit = new TMP_InputField.SubmitEvent();
    field.onSelect = new TMP_InputField.SelectionEvent();
    field.onDeselect = new TMP_InputField.SelectionEvent();
    field.onSubmit = new TMP_InputField.SubmitEvent();
    // One line with no navigation keeps Enter and arrow keys from leaving the box or moving focus.
    field.lineType = TMP_InputField.LineType.SingleLine;
    field.contentType = TMP_InputField.ContentType.Standard;
    field.characterLimit = 40;
    // Escape keeps the typed text; clearing is left to Closed.
    field.restoreOriginalTextOnEscape = false;
    field.navigation = new Navigation { mode = Navigation.Mode.None };
    field.SetTextWithoutNotify("");

    var text = field.placeholder as TMP_Text;
    if (text != null) text.text = Loc.T("craftsearch_placeholder"); else
    {
      var legacy = field.placeholder as Text;
      if (legacy != null) legacy.text = Loc.T("craftsearch_placeholder");
    }

    // Added only after the events were replaced, so the listener is the only one.
    field.onValueChanged.AddListener(OnChanged);

    // Only the list area moves: its top edge is pushed down to make room for the box.
    float shift = FieldHeight + Gap;
    _scroll = scrollTransform;
    _scrollTop = scrollTransform.offsetMax;
    scrollTransform.offsetMax = new Vector2(scrollTransform.offsetMax.x, scrollTransform.offsetMax.y - shift);

    var bar = gui.m_recipeListScroll != null ? gui.m_recipeListScroll.transform as RectTransform : null;
    // A bar inside the list area already moves with it and must not be lowered twice.
    if (bar != null && !bar.IsChildOf(scrollTransform))
    {
      _bar = bar;
      _barTop = bar.offsetMax;
      bar.offsetMax = new Vector2(bar.offsetMax.x, bar.offsetMax.y - shift);
    }
    if (RecipeListBaseSize != null)
    {
      // The list's base height shrinks by the same amount; Remove puts it back.
      _baseSize = (float)RecipeListBaseSize.GetValue(gui);
      // Not below zero: with a base of 20, the 36 shift gives 0.
      RecipeListBaseSize.SetValue(gui, Mathf.Max(0f, _baseSize - shift));
    }

    _field = field;
    _owner = gui;
    _filter = "";
  }

  private static void Remove()
  {
    // Destroy takes effect at the end of the frame; the references are dropped now so On and
    // WillRebuild see no box.
    if (_field != null) UnityEngine.Object.Destroy(_field.gameObject);
    if (_scroll != null) _scroll.offsetMax = _scrollTop;
    if (_bar != null) _bar.offsetMax = _barTop;
    // Only restored when a base height was saved, and only on the panel that was changed.
    if (_owner != null && RecipeListBaseSize != null && _baseSize >= 0f) RecipeListBaseSize.SetValue(_owner, _baseSize);
    _field = null;
    _owner = null;
    _scroll = null;
    _bar = null;
    _baseSize = -1f;
    _filter = "";
    _focusFrame = -10;
  }

  /// <summary>The build menu's own field, so the box looks like the game's other search boxes.
  /// Chat's field is the fallback; without either there is no box.</summary>
  private static TMP_InputField Template()
  {
    TMP_InputField template = null;
    if (Hud.instance != null && Hud.instance.m_buildUi != null && BuildSearchField != null)
    {
      template = BuildSearchField.GetValue(Hud.instance.m_buildUi) as TMP_InputField;
    }
    if (template == null && Chat.instance != null && ChatInputField != null)
    {
      template = ChatInputField.GetValue(Chat.instance) as TMP_InputField;
    }
    return template;
  }

  /// <summary>Push the box's text through to the crafting list.</summary>
  private static void OnChanged(string text)
  {
    // A null text becomes empty, which turns the filter off.
    _filter = text ?? "";

    // The panel refresh rebuilds the recipe list and then comes back through Filter, which
    // narrows it.
    if (_owner == null || Player.m_localPlayer == null || !InventoryGui.IsVisible() || UpdateCraftingPanel == null) return;
    UpdateCraftingPanel.Invoke(_owner, new object[] { false });
  }

  // --- Matching --------------------------------------------------------------

  /// <summary>
  /// Match a recipe row against a query with special words, which may ask for craftable
  /// recipes only.
  /// </summary>
  private static bool Rich(Recipe recipe, SearchWords.Query query, object pair)
  {
    if (recipe == null || recipe.m_item == null) return false;

    // Defaults to true, so a query without the craftable word, or an entry without CanCraft, does
    // not exclude the row.
    bool onlyCraftable = true;
    if (query.OnlyCraftable && pair != null)
    {
      // The entry type isn't referenced here, so CanCraft is read by reflection.
      if (_canCraft == null || _canCraft.DeclaringType != pair.GetType()) _canCraft = pair.GetType().GetProperty("CanCraft");
      if (_canCraft != null && _canCraft.GetValue(pair) is bool canCraft) onlyCraftable = canCraft;
    }
    return SearchWords.Matches(query, recipe.m_item.m_itemData, recipe.m_item.gameObject, onlyCraftable);
  }

  /// <summary>Does the recipe's item name, as shown, contain the search? The fast path when no special words were typed.</summary>
  private static bool Matches(Recipe recipe, string needle)
  {
    if (recipe == null || recipe.m_item == null) return false;

    var shared = recipe.m_item.m_itemData.m_shared;
    // The localized name, as the recipe row shows it.
    string display = Localization.instance != null ? Localization.instance.Localize(shared.m_name) : shared.m_name;
    // Matched on the localized name, so the search uses the language the player sees.
    return display != null && display.ToLowerInvariant().Contains(needle);
  }

  // --- Entry accessors -------------------------------------------------------

  private static Recipe RecipeOf(object pair)
  {
    if (pair == null) return null;
    if (_recipeProperty == null) _recipeProperty = AccessTools.Property(pair.GetType(), "Recipe");
    return _recipeProperty?.GetValue(pair) as Recipe;
  }

  private static GameObject ElementOf(object pair)
  {
    if (pair == null) return null;
    if (_elementProperty == null) _elementProperty = AccessTools.Property(pair.GetType(), "InterfaceElement");
    return _elementProperty?.GetValue(pair) as GameObject;
  }
}
