/*
 * Shows on a barrel's lid panel the item with the largest combined stack in its container, that
 * total, and how many of the inventory's slots are filled. Start registers the container with
 * FoodBarrels, finds the lid's icon, bar and label, and schedules Refresh every second only for a
 * valid network view with a lid on a non-dedicated instance. Refresh builds a short key from what
 * it would show and updates the panel only when that key differs from the last one. OnDestroy
 * unregisters the container.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    // Because: a packed barrel looks the same whatever it holds; a small panel on its lid shows the item it holds
    //          most of, how many, and how full the barrel is, and stays hidden while there is nothing to show.
    // Perf: scans its own inventory once a second rather than reacting to every Add and every Remove, and only
    //       touches the panel when what it shows has changed.
    internal sealed class FoodBarrel : MonoBehaviour
    {
        public FoodBarrels.Kind m_kind;
        private Container _container;
        private ZNetView _view;
        private GameObject _lid;
        private Image _icon;
        private RectTransform _bar;
        private TextMeshProUGUI _label;
        /// <summary>
        /// Last key drawn. It starts null, so the first Refresh always proceeds, even for an empty
        /// barrel whose key is "", and hides the lid.
        /// </summary>
        private string _shown;
        private static readonly int RefreshTiming = Timing.Part("FoodBarrel.Refresh, every one of them");

        private void Start()
        {
            _container = GetComponent<Container>();
            _view = GetComponent<ZNetView>();
            // Registration happens before the lid checks, so a dedicated server or a barrel
            // without a lid still registers its container. OnDestroy's Forget is the matching
            // call.
            FoodBarrels.Know(_container, m_kind);
            Transform lid = transform.Find("MP_Lid");
            // Returning here skips InvokeRepeating and leaves _lid null, so this barrel's panel is
            // never driven.
            if (lid == null || _view == null || !_view.IsValid() || ZNet.instance != null && ZNet.instance.IsDedicated()) return;
            _lid = lid.gameObject;
            Transform icon = lid.Find("icon");
            _icon = icon != null ? icon.GetComponent<Image>() : null;
            _bar = lid.Find("bar") as RectTransform;
            _label = lid.GetComponentInChildren<TextMeshProUGUI>(true);
            InvokeRepeating(nameof(Refresh), 0.5f, 1f);
        }

        private void OnDestroy()
        {
            FoodBarrels.Forget(_container);
        }

        private void Refresh()
        {
            long began = Timing.Begin();
            try
            {
                Inventory inventory = _container != null ? _container.GetInventory() : null;
                if (inventory is null || _lid == null) return;
                ItemDrop.ItemData best = null;
                // Stacks are summed per shared m_name. best moves only when a running total
                // strictly beats the best so far. For stacks A 10, B 15, A 8, the totals go A 10,
                // then B 15, then A 18, and A ends as best with 18.
                Dictionary<string, int> tally = new(StringComparer.Ordinal);
                int bestTotal = 0;
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    if (item?.m_shared is null) continue;
                    tally.TryGetValue(item.m_shared.m_name, out int total);
                    total += item.m_stack;
                    tally[item.m_shared.m_name] = total;
                    if (total <= bestTotal) continue;
                    bestTotal = total;
                    best = item;
                }
                // Fill counts occupied slots, not items. For example, 8 stacks in a 8×4 grid give
                // 8 / 32 = 0.25. The Max(1) keeps an empty grid from dividing by zero.
                int grid = Mathf.Max(1, inventory.GetWidth() * inventory.GetHeight());
                float fill = Mathf.Clamp01(inventory.GetAllItems().Count / (float)grid);
                // Fill is rounded to two decimals in the key, so smaller changes do not redraw the
                // panel.
                string shown = best is null ? "" : string.Concat(best.m_shared.m_name, '/', bestTotal, '/', fill.ToString("0.00", CultureInfo.InvariantCulture));
                if (shown == _shown) return;
                _shown = shown;
                bool any = best is not null;
                if (_lid.activeSelf != any) _lid.SetActive(any);
                if (!any) return;
                if (_icon != null)
                {
                    Sprite sprite = ItemDrawer.IconOf(best);
                    _icon.sprite = sprite;
                    _icon.enabled = sprite != null;
                }
                // The bar never shrinks below 2% width, so a barely used barrel still shows a
                // sliver.
                if (_bar != null) _bar.localScale = new Vector3(Mathf.Max(0.02f, fill), 1f, 1f);
                // For example, a total of 1234 with fill 0.25 reads "1,234  25%".
                if (_label != null) _label.text = bestTotal.ToString("N0", CultureInfo.InvariantCulture) + "  " + Mathf.RoundToInt(fill * 100f).ToString(CultureInfo.InvariantCulture) + "%";
            }
            finally
            {
                // The finally records the time even on the early returns above.
                Timing.Add(RefreshTiming, began);
            }
        }
    }
}
