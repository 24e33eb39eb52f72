/*
 * Adds a button to the crafting window that cycles how the recipe list is ordered, and reorders
 * the list when the grouped mode is chosen. A Harmony prefix on UpdateRecipeList builds, reuses or
 * removes the button each time the list updates. A postfix on the same method rewrites the recipe
 * list order and positions when grouping is on. The chosen order is kept as key-value entries on
 * the local player, read by Current and Grouped and written by Cycle. The button, its label and
 * the window that owns it are held in static fields that Remove clears together.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class CraftSort
    {
        /// <summary>
        /// Player key whose value is a SortMethod name; no key means None.
        /// </summary>
        private const string UniqueKey = "sortcraft";
        /// <summary>
        /// Only the presence of this player key matters; its value is never read.
        /// </summary>
        private const string GroupKey = "MP_craftgroup";

        private static bool On
        {
            // False when the config entry is missing, turned off, set aside, or when the plain
            // crafting window option is on.
            get { return Plugin.CraftSortButton != null && Plugin.CraftSortButton.Value && !Plugin.CraftSortButton.Aside && !Plugin.PlainCraftingWindowOn; }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
        private static void AddButton(InventoryGui __instance)
        {
            Ensure(__instance);
        }

        private static void Ensure(InventoryGui gui)
        {
            if (gui == null) return;
            // With the feature off, any leftover button is destroyed so it never lingers after the
            // setting changes.
            if (!On)
            {
                if (_button != null || _owner != null) Remove();
                return;
            }
            // The same window keeps its button; only the label text is brought up to date.
            if (_button != null && _owner == gui)
            {
                Refresh();
                return;
            }
            // A different window instance means the old button belongs elsewhere, so it is dropped
            // before building anew.
            Remove();
            try
            {
                Build(gui);
                Refresh();
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("Craft sort button could not be added: " + ex.Message);
                // Clears any half-built state so the next list update tries again from scratch.
                Remove();
            }
        }

        private static void Build(InventoryGui gui)
        {
            Button up = gui.m_tabUpgrade;
            RectTransform crafting = gui.m_crafting;
            // Without the upgrade tab, its parent bar or the crafting panel there is nothing to
            // copy or align to, and no button is made.
            if (up == null || crafting == null) return;
            RectTransform bar = up.transform.parent as RectTransform;
            if (bar == null) return;

            Button b = TabLike(gui, "CysaRaCraftSort", Cycle);
            if (b == null) return;
            GameObject go = b.gameObject;
            RectTransform t = (RectTransform)go.transform;
            RectTransform model = (RectTransform)up.transform;
            t.sizeDelta = new Vector2(Width, model.rect.height);

            Vector3[] corners = new Vector3[4];
            // Unity returns the corners as bottom-left, top-left, top-right, bottom-right, so
            // index 2 is the panel's top-right corner.
            crafting.GetWorldCorners(corners);
            Vector3 rightEdge = bar.InverseTransformPoint(corners[2]);
            Vector3 tabCenter = bar.InverseTransformPoint(model.TransformPoint(model.rect.center));

            // Places the button's right side RightMargin inside the panel's right edge; with pivot
            // x 0.5 this is rightEdge.x - 10 - 75.
            float x = rightEdge.x - RightMargin - Width * (1f - t.pivot.x);
            // Aligns the button's vertical centre with the upgrade tab's centre whatever the
            // button's pivot is.
            float y = tabCenter.y + (t.pivot.y - 0.5f) * model.rect.height;
            t.localPosition = new Vector3(x, y, model.localPosition.z);

            go.SetActive(true);

            _label = go.GetComponentInChildren<TMP_Text>(true);
            if (_label != null)
            {
                _label.textWrappingMode = TextWrappingModes.NoWrap;
                _label.overflowMode = TextOverflowModes.Ellipsis;
            }
            _button = b;
            _owner = gui;
        }

        internal static RectTransform Showing
        {
            get
            {
                // Null unless the button exists and is active in the scene, so callers get no
                // rectangle for a hidden button.
                if (_button == null || !_button.gameObject.activeInHierarchy) return null;
                return (RectTransform)_button.transform;
            }
        }

        internal static Button TabLike(InventoryGui gui, string name, UnityAction click)
        {
            Button model = gui != null ? gui.m_tabUpgrade : null;
            RectTransform bar = model == null ? null : model.transform.parent as RectTransform;
            if (model == null || bar == null) return null;

            // Clones the upgrade tab into its own bar, keeping local position and scale settings.
            GameObject go = UnityEngine.Object.Instantiate(model.gameObject, bar, false);
            go.name = name;

            // Gamepad hint components and their hint objects are stripped from the clone, inactive
            // children included.
            UIGamePad[] pads = go.GetComponentsInChildren<UIGamePad>(true);
            for (int i = 0; i < pads.Length; i++)
            {
                if (pads[i].m_hint != null) UnityEngine.Object.DestroyImmediate(pads[i].m_hint);
                UnityEngine.Object.DestroyImmediate(pads[i]);
            }
            Component[] comps = go.GetComponentsInChildren<Component>(true);
            for (int i = 0; i < comps.Length; i++)
            {
                Component c = comps[i];
                // Matched by type name only, so any component whose class is named Localize is
                // removed, inactive ones included.
                if (c != null && c.GetType().Name == "Localize") UnityEngine.Object.DestroyImmediate(c);
            }
            LayoutElement[] layouts = go.GetComponents<LayoutElement>();
            // Layout groups skip elements marked ignoreLayout, so the bar will not move the
            // manually placed clone.
            for (int i = 0; i < layouts.Length; i++) layouts[i].ignoreLayout = true;

            Button b = go.GetComponent<Button>();
            if (b == null)
            {
                // A clone with no Button is destroyed and the caller gets null.
                UnityEngine.Object.Destroy(go);
                return null;
            }
            // A fresh event drops every listener copied from the upgrade tab, leaving only the
            // given click handler.
            b.onClick = new Button.ButtonClickedEvent();
            b.onClick.AddListener(click);
            b.interactable = true;
            b.navigation = new Navigation { mode = Navigation.Mode.None };
            go.transform.localScale = Vector3.one;
            return b;
        }

        private static void Remove()
        {
            if (_button != null) UnityEngine.Object.Destroy(_button.gameObject);
            _button = null;
            _label = null;
            _owner = null;
        }

        private static InventoryGui.SortMethod Current()
        {
            Player p = Player.m_localPlayer;
            string raw;
            InventoryGui.SortMethod m;
            // Parsing ignores case, and the range check rejects numeric strings outside None to
            // Weight; anything else falls back to None.
            if (p != null && p.TryGetUniqueKeyValue(UniqueKey, out raw) && Enum.TryParse(raw, true, out m) && m >= InventoryGui.SortMethod.None && m <= InventoryGui.SortMethod.Weight)
                return m;
            return InventoryGui.SortMethod.None;
        }

        private static bool Grouped()
        {
            Player p = Player.m_localPlayer;
            string raw;
            return p != null && p.TryGetUniqueKeyValue(GroupKey, out raw);
        }

        private static void Cycle()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            bool grouped = Grouped();
            InventoryGui.SortMethod m = Current();

            p.RemoveUniqueKeyValue(UniqueKey);
            p.RemoveUniqueKeyValue(GroupKey);
            // Order of states: None, each method up to Weight, then grouped, then back to None
            // because grouped clears both keys and adds neither.
            if (!grouped && m == InventoryGui.SortMethod.Weight)
                p.AddUniqueKeyValue(GroupKey, "1");
            else if (!grouped)
            {
                // Steps to the next value and wraps to zero past Weight; a result of None stores
                // no key.
                InventoryGui.SortMethod next = (InventoryGui.SortMethod)(((int)m + 1) % ((int)InventoryGui.SortMethod.Weight + 1));
                if (next != InventoryGui.SortMethod.None) p.AddUniqueKeyValue(UniqueKey, next.ToString());
            }

            // Clearing the selection stops the clicked button staying selected in the event
            // system.
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
            Refresh();
            // Rebuilds the crafting panel through reflection only while the owning window is
            // visible and the method was found.
            if (_owner != null && InventoryGui.IsVisible() && UpdateCraftingPanel != null)
                UpdateCraftingPanel.Invoke(_owner, new object[] { false });
        }

        private static void Refresh()
        {
            if (_label == null) return;
            string order;
            if (Grouped()) order = Loc.T("qol_craftsort_group");
            else switch (Current())
            {
                case InventoryGui.SortMethod.Name: order = Loc.T("craftsort_name"); break;
                case InventoryGui.SortMethod.Type: order = Loc.T("craftsort_type"); break;
                case InventoryGui.SortMethod.Weight: order = Loc.T("craftsort_weight"); break;
                default: order = Loc.T("craftsort_original"); break;
            }
            _label.text = Loc.T("craftsort_label", order);
        }

        private static readonly FieldInfo Available = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
        private static readonly MethodInfo UpdateCraftingPanel = AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel");
        private static PropertyInfo _recipe, _canCraft, _element;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
        [HarmonyPriority(Priority.Low)]
        private static void GroupRecipes(InventoryGui __instance)
        {
            // Runs only when the feature is on, the recipe field was found and grouping is chosen.
            if (!On || __instance == null || Available == null || !Grouped()) return;
            IList list = Available.GetValue(__instance) as IList;
            // An empty or single-entry list needs no reordering.
            if (list == null || list.Count < 2) return;
            List<object> buffer = new List<object>();
            foreach (object piece in list) buffer.Add(piece);
            Type piecesType = buffer[0].GetType();
            // Property lookups are cached and redone only when the element type differs from the
            // cached one.
            if (_recipe == null || _recipe.DeclaringType != piecesType)
            {
                _recipe = AccessTools.Property(piecesType, "Recipe");
                _canCraft = AccessTools.Property(piecesType, "CanCraft");
                _element = AccessTools.Property(piecesType, "InterfaceElement");
            }
            // CanCraft is optional; without it every entry counts as not craftable and only group
            // and name decide.
            if (_recipe == null || _element == null) return;
            buffer.Sort(delegate(object a, object b)
            {
                // Craftable recipes first, then by item group, then by localized name.
                bool ca = _canCraft != null && _canCraft.GetValue(a) is bool flag1 && flag1;
                bool cb = _canCraft != null && _canCraft.GetValue(b) is bool flag2 && flag2;
                // cb.CompareTo(ca) is -1 when a is craftable and b is not, so craftable entries
                // come first.
                if (ca != cb) return cb.CompareTo(ca);

                Recipe r1 = _recipe.GetValue(a) as Recipe;
                Recipe r2 = _recipe.GetValue(b) as Recipe;
                ItemDrop.ItemData.SharedData s1 = r1?.m_item?.m_itemData?.m_shared;
                ItemDrop.ItemData.SharedData s2 = r2?.m_item?.m_itemData?.m_shared;
                // Entries without item data sort after those with it; two such entries compare
                // equal.
                if (s1 == null || s2 == null) return (s1 == null).CompareTo(s2 == null);
                int byType = SearchWords.GroupOrder(s1.m_itemType).CompareTo(SearchWords.GroupOrder(s2.m_itemType));
                if (byType != 0) return byType;
                string n1 = Localization.instance != null ? Localization.instance.Localize(s1.m_name) : s1.m_name;
                string n2 = Localization.instance != null ? Localization.instance.Localize(s2.m_name) : s2.m_name;
                return string.Compare(n1, n2, StringComparison.CurrentCultureIgnoreCase);
            });
            for (int i = 0; i < buffer.Count; i++)
            {
                // Writes the sorted order back into the same list and moves each row down by the
                // list spacing, so row 3 sits at y = -3 * m_recipeListSpace.
                list[i] = buffer[i];
                GameObject go = _element.GetValue(buffer[i]) as GameObject;
                if (go != null && go.transform is RectTransform rt)
                    rt.anchoredPosition = new Vector2(0f, i * -__instance.m_recipeListSpace);
            }
        }

        /// <summary>
        /// Button width and gap from the crafting panel's right edge, used by Build.
        /// </summary>
        private const float Width = 150f;
        private const float RightMargin = 10f;
        /// <summary>
        /// Shared state for the current button, its text and its window; Remove resets all three at
        /// once.
        /// </summary>
        private static Button _button;
        private static TMP_Text _label;
        private static InventoryGui _owner;
    }
}
