/*
 * Draws a row of boxes on the HUD for the enabled quick and food equipment slots, each showing the
 * slot's icon, stack count, key label and a coloured frame for legendary or favourite items. Tick
 * runs every frame. Step checks whether the bar is wanted, creates the root on first need, and at
 * most every 0.2 seconds of unscaled time collects the enabled cells. Boxes are rebuilt only when
 * that set of cells changes, and the root is moved only when the screen size or build HUD state
 * changes. Every box is refilled from its slot on each refresh.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content;

// A row of the quick and food equipment slots, drawn on the HUD next to the hotbar.
internal static class QuickBar
{
    private const float Size = 46f;
    private const float Spacing = 4f;
    private const float RefreshEvery = 0.2f;

    private static readonly Color Empty = new Color(0f, 0f, 0f, 0.35f);
    private static readonly Color Filled = new Color(0f, 0f, 0f, 0.55f);
    private static readonly Color FavouriteFrame = new Color(1f, 0.88f, 0.68f, 0.85f);
    private static readonly Color LegendFrame = new Color(1f, 0.72f, 0.18f, 1f);

    private static GameObject _root;
    private static RectTransform _rect;
    private static readonly List<Box> Boxes = new List<Box>();
    /// <summary>
    /// Bit mask of the enabled cells the current boxes were built for; -1 matches no real mask, so
    /// the first refresh always builds.
    /// </summary>
    private static int _layout = -1;
    private static float _next;
    private static bool _failed;
    /// <summary>
    /// Reused on each refresh; the capacity covers two kinds of six slots each.
    /// </summary>
    private static readonly List<EquipmentSlots.Cell> Cells = new List<EquipmentSlots.Cell>(2 * 6);

    private static readonly EquipmentSlots.Kind[] Kinds =
    {
        EquipmentSlots.Kind.Quick,
        EquipmentSlots.Kind.Food,
    };

    private sealed class Box
    {
        /// <summary>
        /// Kind and Index let Fill look up the slot again on each refresh instead of keeping the
        /// cell itself.
        /// </summary>
        public EquipmentSlots.Kind Kind;
        public int Index;
        public RectTransform Rect;
        public Image Back;
        public Image Frame;
        public Image Icon;
        public Text Amount;
        public Text Key;
    }

    internal static RectTransform LayoutRect
    {
        get { return _root == null ? null : _rect; }
    }

    internal static PlayerOption<bool> Enabled;

    internal static bool On { get { return Enabled != null && Enabled.Value; } }

    internal static void Tick()
    {
        try { Step(); }
        catch (System.Exception ex)
        {
            if (!_failed)
            {
                _failed = true;
                Plugin.Log.LogError("The quick slot bar tripped up. The game carries on, and this is only logged once. " + ex);
            }
            // Hidden on every failure, not only the first, so a broken bar does not stay on
            // screen.
            if (_root != null) _root.SetActive(false);
        }
    }

    private static void Step()
    {
        if (!Wanted())
        {
            if (_root != null && _root.activeSelf) _root.SetActive(false);
            return;
        }

        if (_root == null) Create();
        if (_root == null) return;

        // The throttle applies only while the bar is visible, so a hidden bar is refreshed on the
        // same frame it becomes wanted again.
        if (Time.unscaledTime < _next && _root.activeSelf) return;
        _next = Time.unscaledTime + RefreshEvery;

        List<EquipmentSlots.Cell> cells = Cells;
        cells.Clear();
        int shape = 0;
        // Quick slots first, then food slots.
        for (int k = 0; k < Kinds.Length; k++)
        {
            EquipmentSlots.Kind kind = Kinds[k];
            for (int i = 0; i < 6; i++)
            {
                EquipmentSlots.Cell cell = EquipmentSlots.Find(kind, i);
                if (cell == null || !EquipmentSlots.Enabled(cell)) continue;
                cells.Add(cell);
                // Bit k * 6 + i marks a cell: quick slot 2 sets bit 2 and food slot 0 sets bit 6,
                // so quick 0 and 2 with food 0 give 1 + 4 + 64 = 69.
                shape |= 1 << (k * 6 + i);
            }
        }

        if (cells.Count == 0) { if (_root.activeSelf) _root.SetActive(false); return; }
        // Boxes are rebuilt only when this mask differs from the last one; otherwise the existing
        // boxes are just refilled.
        if (shape != _layout) { _layout = shape; Rebuild(cells); }
        if (!_root.activeSelf) _root.SetActive(true);

        Place();

        foreach (Box box in Boxes)
        {
            Fill(box);
        }
    }

    private static bool Wanted()
    {
        if (!On) return false;
        Player player = Player.m_localPlayer;
        if (player == null || Hud.instance == null || GUIManager.IsHeadless() || Hud.IsUserHidden()) return false;
        // While the HUD layout editor is open, the bar stays visible even though the UI is
        // blocking.
        if (player.IsDead() || (Ui.Blocking() && !HudLayoutEditor.IsOpen)) return false;

        if (EquipmentSlots.ReservedFrom(player.GetInventory()) < 0) return false;

        return true;
    }

    private static void Create()
    {
        if (Hud.instance == null || Hud.instance.m_rootObject == null) return;

        // Its own object under the HUD root; Place() sets its position and Rebuild() its size.
        _root = new GameObject("CysaRaQuickBar", typeof(RectTransform));
        _rect = (RectTransform)_root.transform;
        _rect.SetParent(Hud.instance.m_rootObject.transform, false);
        _rect.anchorMin = new Vector2(0.5f, 0.5f);
        _rect.anchorMax = new Vector2(0.5f, 0.5f);
        // Centre anchors with a top-left pivot: Place sets the top-left corner relative to the
        // parent's centre, and the size Rebuild sets grows to the right and downwards.
        _rect.pivot = new Vector2(0f, 1f);
        // Resetting both markers makes the next Step rebuild the boxes and place the new root.
        _layout = -1;
        _placedFor = -1;
        Boxes.Clear();
    }

    // Beside the hotbar while the build HUD shows, below it otherwise. Only placed again
    // when the screen size or the build HUD changes.
    private static int _placedFor = -1;

    private static void Place()
    {
        bool overflow = BuildHudShowing();

        // Packs the screen size and the build HUD flag into one key: 1920 by 1080 with no build
        // HUD gives (1920 * 7919 + 1080) * 2 = 30411120, and 30411121 with it.
        int environment = (Screen.width * 7919 + Screen.height) * 2 + (overflow ? 1 : 0);
        if (environment == _placedFor || _rect == null) return;
        RectTransform parent = _rect.parent as RectTransform;
        if (parent == null) return;
        _placedFor = environment;

        Rect screen = parent.rect;
        // Fallback when no usable hotbar is found: 24 units in from the parent's left edge and 130
        // down from its top.
        Vector2 home = new Vector2(screen.xMin + 24f, screen.yMax - 130f);

        HotkeyBar bar = Hud.instance != null ? Hud.instance.GetComponentInChildren<HotkeyBar>(true) : null;
        RectTransform hotbar = bar != null ? bar.transform as RectTransform : null;
        if (hotbar != null)
        {
            Vector3[] corners = new Vector3[4];
            HudLayout.Mover mover = HudLayout.Found("hotbar");
            // When the mover found under "hotbar" has this hotbar as its Rect, its Home corners
            // are used instead of the hotbar's current world corners.
            if (mover != null && mover.Rect == hotbar) mover.Home(corners);
            else hotbar.GetWorldCorners(corners);
            // Corners come in the order bottom-left, top-left, top-right, bottom-right, so 0 and 2
            // are opposite corners; both are converted into the parent's space.
            Vector2 lowLeft = (Vector2)parent.InverseTransformPoint(corners[0]);
            Vector2 highRight = (Vector2)parent.InverseTransformPoint(corners[2]);

            if (highRight.x - lowLeft.x > 1f && highRight.y - lowLeft.y > 1f)
            {
                // With the build HUD up, the bar's top-left sits 12 units right of the hotbar's
                // right edge, level with its top. Otherwise it sits at the hotbar's left edge, 8
                // units below its bottom.
                home = overflow
                    ? new Vector2(Mathf.Max(lowLeft.x, highRight.x) + 12f, Mathf.Max(lowLeft.y, highRight.y))
                    : new Vector2(Mathf.Min(lowLeft.x, highRight.x), Mathf.Min(lowLeft.y, highRight.y) - 8f);
            }
        }
        // home is in the parent's rect space, and with centre anchors anchoredPosition is measured
        // from the parent's centre, hence the subtraction.
        _rect.anchoredPosition = home - screen.center;
    }

    private static bool BuildHudShowing()
    {
        Hud hud = Hud.instance;
        if (hud == null || hud.m_buildHud == null || !hud.m_buildHud.activeSelf) return false;
        Player player = Player.m_localPlayer;
        return player != null && player.InPlaceMode();
    }

    private static void Rebuild(List<EquipmentSlots.Cell> cells)
    {
        foreach (Box old in Boxes)
        {
            if (old.Rect != null) Object.Destroy(old.Rect.gameObject);
        }
        Boxes.Clear();

        float width = 0f;
        float x = 0f;
        EquipmentSlots.Kind? previous = null;
        foreach (EquipmentSlots.Cell cell in cells)
        {
            // A wider gap between the two runs than between slots of the same one.
            if (previous.HasValue && previous.Value != cell.Kind) x += 12f;
            previous = cell.Kind;

            Box box = Make(cell, x);
            if (box != null) Boxes.Add(box);
            x += Size + Spacing;
            // With three quick and two food cells, boxes sit at x 0, 50 and 100, then at 162 and
            // 212 after the 12-unit gap. x ends at 262, and the width becomes 262 - 4 = 258, the
            // right edge of the last box.
            width = x;
        }
        _rect.sizeDelta = new Vector2(Mathf.Max(Size, width - Spacing), Size);
    }

    private static Box Make(EquipmentSlots.Cell cell, float x)
    {
        GameObject go = new GameObject("CysaRaQuickSlot", typeof(RectTransform), typeof(Image));
        RectTransform rect = (RectTransform)go.transform;
        rect.SetParent(_rect, false);

        // Anchored to the root's top-left corner.
        rect.anchorMin = new Vector2(0f, 1f);
        rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        rect.sizeDelta = new Vector2(Size, Size);
        rect.anchoredPosition = new Vector2(x, 0f);

        Image back = go.GetComponent<Image>();
        back.sprite = null;
        back.color = Empty;
        back.raycastTarget = false;

        // The frame fills the box and starts hidden; Fill turns it on for legendary or favourite
        // items.
        Image frame = Child<Image>(rect, "Frame", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        frame.sprite = null;
        frame.raycastTarget = false;
        frame.enabled = false;

        // Inset 2 units on each side, so the frame's colour shows only as a 2-unit border around
        // it.
        Image inner = Child<Image>(frame.rectTransform, "Inner", Vector2.zero, Vector2.one, new Vector2(2f, 2f), new Vector2(-2f, -2f));
        inner.sprite = null;
        inner.color = Filled;
        inner.raycastTarget = false;

        Image icon = Child<Image>(rect, "Icon", Vector2.zero, Vector2.one, new Vector2(5f, 5f), new Vector2(-5f, -5f));
        icon.preserveAspect = true;
        icon.raycastTarget = false;
        icon.enabled = false;

        Text amount = Label(rect, "Amount", TextAnchor.LowerRight, 13);
        Text key = Label(rect, "Key", TextAnchor.UpperLeft, 12);
        return new Box
        {
            Kind = cell.Kind,
            Index = cell.Index,
            Rect = rect,
            Back = back,
            Frame = frame,
            Icon = icon,
            Amount = amount,
            Key = key,
        };
    }

    private static T Child<T>(RectTransform parent, string name, Vector2 min, Vector2 max, Vector2 low, Vector2 high) where T : Component
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(T));
        RectTransform rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        rect.anchorMin = min;
        rect.anchorMax = max;
        rect.offsetMin = low;
        rect.offsetMax = high;
        return go.GetComponent<T>();
    }

    private static Text Label(RectTransform parent, string name, TextAnchor anchor, int size)
    {
        Text label = Child<Text>(parent, name, Vector2.zero, Vector2.one, new Vector2(3f, 2f), new Vector2(-3f, -2f));
        GUIManager gui = GUIManager.Instance;
        if (gui != null)
        {
            // Jotunn's font and colour are applied only when GUIManager.Instance exists; otherwise
            // the Text keeps its defaults.
            label.font = gui.AveriaSerifBold;
            label.color = gui.ValheimBeige;
        }
        label.fontSize = size;
        label.alignment = anchor;
        label.raycastTarget = false;
        // Overflow on both axes, so a long count or key label is drawn past the box instead of
        // being cut off.
        label.horizontalOverflow = HorizontalWrapMode.Overflow;
        label.verticalOverflow = VerticalWrapMode.Overflow;
        label.gameObject.AddComponent<Outline>().effectColor = Color.black;
        return label;
    }

    private static void Fill(Box box)
    {
        // The cell is looked up again on each refresh, so a slot that has vanished since the last
        // rebuild shows as empty.
        EquipmentSlots.Cell cell = EquipmentSlots.Find(box.Kind, box.Index);
        ItemDrop.ItemData slot = cell != null ? EquipmentSlots.ItemIn(cell) : null;
        string keyText = EquipmentPanel.KeyLabel(EquipmentSlots.KeyFor(box.Kind, box.Index)) ?? "";
        if (box.Key.text != keyText) box.Key.text = keyText;

        if (slot == null || slot.m_shared == null)
        {
            box.Back.color = Empty;
            box.Frame.enabled = false;
            box.Icon.enabled = false;
            if (box.Amount.text.Length > 0) box.Amount.text = "";
            return;
        }

        box.Back.color = Filled;
        box.Icon.enabled = true;
        Sprite icon = slot.GetIcon();
        if (box.Icon.sprite != icon) box.Icon.sprite = icon;
        box.Icon.color = slot.m_equipped ? new Color(1f, 1f, 0.85f, 1f) : Color.white;

        // Only items that stack show a count.
        string count = slot.m_shared.m_maxStackSize > 1 ? slot.m_stack.ToString() : "";
        if (box.Amount.text != count) box.Amount.text = count;

        // A legendary's frame wins over a favourite's.
        bool legend = SupporterLegendaries.Is(slot);
        bool favourite = !legend && Favourites.Is(slot);
        box.Frame.enabled = legend || favourite;
        if (box.Frame.enabled) box.Frame.color = legend ? LegendFrame : FavouriteFrame;
    }
}
