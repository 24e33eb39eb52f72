using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    /// <summary>
    /// Shows what is in a drawer on its front: the item's icon on the image named "icon",
    /// the count on its labels, and the other images as a board behind them while
    /// something is shown.
    /// </summary>
    internal sealed class ItemDrawer : MonoBehaviour
    {
        /// <summary>
        /// Both timings add up the time spent across every drawer, so one total covers them all
        /// rather than one per drawer.
        /// </summary>
        private static readonly int TurnTiming = Timing.Part("ItemDrawer.Turn, every one of them");
        private static readonly int RefreshTiming = Timing.Part("ItemDrawer.Refresh, every one of them");

        private Container _container;
        private ZNetView _view;
        private Inventory _inventory;
        private Image[] _icons;
        /// <summary>
        /// The surfaces behind them. These are turned on while an item is shown and off
        /// when nothing is, so an empty drawer leaves a bare front.
        /// </summary>
        private Image[] _boards;
        private Transform[] _faces;
        private TextMeshProUGUI[] _labels;
        private Color _shownColour = Color.white;
        private string _shownName = "";
        private int _shownCount = -1;
        private bool _showing;
        /// <summary>
        /// Item names a drawer has already been unable to get an icon for, so the reason goes
        /// to the log once each.
        /// </summary>
        internal static readonly HashSet<string> NoIcon = new HashSet<string>();

        private void Start()
        {
            _container = GetComponent<Container>();
            _view = GetComponent<ZNetView>();

            // Any image named "icon" takes the item's sprite. Every other image in the drawer,
            // inactive ones included, becomes board, so a new decorative image added to the prefab
            // turns on and off with the board.
            var icons = new List<Image>();
            var boards = new List<Image>();
            foreach (Image image in GetComponentsInChildren<Image>(true))
            {
                if (image == null) continue;
                if (image.gameObject.name == "icon") icons.Add(image);
                else boards.Add(image);
            }

            _icons = icons.ToArray();
            _boards = boards.ToArray();

            // Each canvas is a face that Turn shows or hides on its own, so a drawer with a canvas
            // on each side shows only the one facing the camera.
            var faces = new List<Transform>();
            foreach (Canvas canvas in GetComponentsInChildren<Canvas>(true))
            {
                if (canvas != null) faces.Add(canvas.transform);
            }
            _faces = faces.ToArray();
            _labels = GetComponentsInChildren<TextMeshProUGUI>(true);

            _inventory = _container != null ? _container.GetInventory() : null;
            // A drawer with no inventory or no valid network view registers nothing and never
            // refreshes. OnDestroy then sees a null inventory only when the inventory itself was
            // missing.
            if (_inventory == null || _view == null || !_view.IsValid()) return;

            // Registering here lets code holding only the inventory find its container. The entry
            // is removed in OnDestroy, so it lives only as long as this component.
            ItemDrawers.ByInventory[_inventory] = _container;
            _inventory.m_onChanged += Changed;

            // A dedicated server has no camera and draws nothing, so it keeps the change hook that
            // records contents but skips both timers.
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
            // The start delays are staggered, 0.2 s and 0.3 s, so the first Refresh sets _showing
            // before the first Turn reads it.
            InvokeRepeating(nameof(Refresh), 0.2f, RefreshEvery);
            InvokeRepeating(nameof(Turn), 0.3f, 0.2f);
        }

        private const float RefreshEvery = 0.5f;

        /// <summary>
        /// Shows each of this drawer's canvases only while something is shown and the
        /// camera is on the side it is read from.
        /// </summary>
        private void Turn()
        {
            long began = Timing.Begin();
            try
            {
                if (_faces == null || _faces.Length == 0) return;

                Camera camera = Utils.GetMainCamera();
                if (camera == null) return;

                Vector3 place = camera.transform.position;
                foreach (Transform face in _faces)
                {
                    if (face == null) continue;
                    // A positive dot product means the camera is behind the canvas plane, on the
                    // side its forward points away from, which is the side the text reads
                    // correctly from. With nothing shown, every face is turned off whatever the
                    // angle.
                    bool toward = _showing && Vector3.Dot(face.forward, face.position - place) > 0.0f;
                    // Comparing before SetActive avoids touching the object five times a second
                    // when nothing has changed.
                    if (face.gameObject.activeSelf != toward) face.gameObject.SetActive(toward);
                }
            }
            finally { Timing.Add(TurnTiming, began); }
        }

        private void OnDestroy()
        {
            if (_inventory == null) return;
            ItemDrawers.ByInventory.Remove(_inventory);
            // Unhooking matters because the inventory can outlive this component, and a leftover
            // handler would call into a destroyed drawer.
            _inventory.m_onChanged -= Changed;
        }

        /// <summary>
        /// Whenever the inventory changes, the owner records the drawer's contents, except
        /// while the drawer is being loaded.
        /// </summary>
        private void Changed()
        {
            // Only the owner writes, so peers do not record the same contents against each other.
            // Skipping while ItemDrawers.Loading is this inventory stops the load from writing
            // back what it is reading.
            if (_view != null && _view.IsValid() && _view.IsOwner() && ItemDrawers.Loading != _inventory) ItemDrawers.Remember(_container);
        }

        /// <summary>
        /// The item's own art. GetIcon() picks through the item's variant; when it gives
        /// nothing, the first sprite the item has is used. An item with no art at all is
        /// reported once.
        /// </summary>
        internal static Sprite IconOf(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return null;

            try
            {
                Sprite found = item.GetIcon();
                if (found != null) return found;
            }
            catch
            {
                // GetIcon() reads the variant's sprite, and a sheet with fewer sprites in it
                // than the variant points at would throw rather than return. Keep what is there.
            }

            Sprite[] icons = item.m_shared.m_icons;
            if (icons != null)
            {
                // The first non-null sprite is used, so a sheet with empty leading slots still
                // yields art.
                foreach (Sprite sprite in icons)
                {
                    if (sprite != null) return sprite;
                }
            }

            // HashSet.Add returns false for a name already seen, so each item name is warned about
            // once per session across all drawers.
            if (NoIcon.Add(item.m_shared.m_name))
            {
                Plugin.Log.LogWarning("The item drawer could not get an icon for " + item.m_shared.m_name +
                    ", so its board stays blank and only the count is shown. The item still goes in and " +
                    "comes out. The missing art belongs to the item, not to the drawer.");
            }

            return null;
        }

        private void Refresh()
        {
            long began = Timing.Begin();
            try
            {
                if (_inventory == null || _view == null || !_view.IsValid()) return;

                string name = "";
                Sprite icon = null;
                int count = 0;

                // The first item with shared data stands for the drawer. The count comes from
                // ItemDrawers.Total, not from this stack, so it can exceed one stack.
                ItemDrop.ItemData first = _inventory.GetAllItems().FirstOrDefault(i => i?.m_shared != null);
                if (first != null)
                {
                    name = first.m_shared.m_name;
                    icon = IconOf(first);
                    count = ItemDrawers.Total(_container);
                }
                else
                {
                    // Empty, but the drawer still remembers which item it holds and how many are banked.
                    ItemDrop prefab = ItemDrawers.PrefabItem(_view.GetZDO().GetString("MP_DrawerItem", ""));
                    if (prefab?.m_itemData?.m_shared != null)
                    {
                        name = prefab.m_itemData.m_shared.m_name;
                        icon = IconOf(prefab.m_itemData);
                        // The drawer falls back to the remembered item so that an emptied drawer
                        // whose stock is banked still shows what it holds and how many.
                        count = ItemDrawers.Banked(_container);
                    }
                }

                // With hide-empty on, an empty drawer shows neither words nor board.
                if (count <= 0 && ItemDrawers.HideEmpty != null && ItemDrawers.HideEmpty.Value)
                {
                    name = "";
                    icon = null;
                }

                // Colour belongs in this comparison, so a colour-only change still redraws the face.
                Color colour = ItemDrawers.Colour();
                // _shownCount starts at -1, which no real count matches, so the first call always
                // draws.
                if (name == _shownName && count == _shownCount && colour == _shownColour) return;

                _shownColour = colour;
                _shownName = name;
                _shownCount = count;
                // Whether anything is shown rests on the name, not the icon, so an item without
                // art still shows its board and count.
                _showing = name.Length != 0;

                foreach (Image image in _icons)
                {
                    if (image == null) continue;
                    image.sprite = icon;
                    image.enabled = icon != null;
                }

                foreach (Image image in _boards)
                {
                    if (image != null) image.enabled = _showing;
                }

                // Turn is called at once so the faces match _showing now, rather than up to 0.2 s
                // later.
                Turn();

                // "N0" with the invariant culture gives 12345 as "12,345" on every machine,
                // whatever the player's locale.
                string text = name.Length == 0 ? "" : count.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
                foreach (TextMeshProUGUI label in _labels)
                {
                    if (label == null) continue;
                    label.text = text;
                    label.color = _shownColour;
                }
            }
            finally { Timing.Add(RefreshTiming, began); }
        }
    }
}
