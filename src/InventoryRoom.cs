using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    // Measures what the game's own inventory screen takes up, so the armor panel and the
    // Minimize backpack can sit in the empty space around it. The screen is adapted to the
    // game's uiScale, so the spare room depends on that scale and the window size.
    internal static class InventoryRoom
    {
        /// <summary>
        /// Share of the room's area above which a panel counts as background and is not kept, for
        /// example more than 600 of a 1000-unit room.
        /// </summary>
        private const float Crowding = 0.6f;

        /// <summary>
        /// Reused for every measurement, so these calls are only valid on the main thread and never
        /// nested.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];
        private static readonly System.Collections.Generic.List<Selectable> Buttons =
            new System.Collections.Generic.List<Selectable>();

        /// <summary>
        /// The child's rectangle in the parent's local space, from its bottom-left and top-right
        /// world corners. Min and max are taken so a flipped or rotated parent still gives a
        /// positive size.
        /// </summary>
        internal static Rect Bounds(RectTransform parent, RectTransform child)
        {
            child.GetWorldCorners(Corners);
            Vector2 a = parent.InverseTransformPoint(Corners[0]);
            Vector2 c = parent.InverseTransformPoint(Corners[2]);
            return Rect.MinMaxRect(Mathf.Min(a.x, c.x), Mathf.Min(a.y, c.y),
                Mathf.Max(a.x, c.x), Mathf.Max(a.y, c.y));
        }

        internal static SlotMath.Box Box(Rect rect)
        {
            return new SlotMath.Box(rect.xMin, rect.yMin, rect.width, rect.height);
        }

        internal static bool Up(Component part)
        {
            return part != null && part.gameObject.activeInHierarchy;
        }

        internal static bool Huge(Rect bounds, Rect room)
        {
            return bounds.width * bounds.height > room.width * room.height * Crowding;
        }

        internal static void Panel(System.Collections.Generic.List<SlotMath.Box> busy,
            RectTransform parent, RectTransform panel, Rect room)
        {
            // A hidden panel or a missing parent adds nothing to the busy list.
            if (!Up(panel) || parent == null) return;
            Rect bounds = Bounds(parent, panel);
            // A panel that covers most of the room is the screen's background.
            if (!Huge(bounds, room)) busy.Add(Box(bounds));
            ButtonsOf(busy, parent, panel, bounds);
        }

        // Buttons that stick out of a panel claim their own box, so they stay clear too,
        // even when the panel itself is too big to be kept.
        internal static void ButtonsOf(System.Collections.Generic.List<SlotMath.Box> busy,
            RectTransform parent, RectTransform panel, Rect bounds)
        {
            // Only active children are gathered, and the shared list is filled in place rather
            // than allocated each call.
            panel.GetComponentsInChildren(false, Buttons);
            for (int i = 0; i < Buttons.Count; i++)
            {
                Selectable button = Buttons[i];
                if (button == null || !button.isActiveAndEnabled) continue;
                RectTransform rt = button.transform as RectTransform;
                if (rt == null) continue;
                Rect box = Bounds(parent, rt);
                // Buttons smaller than one unit either way take up no room worth keeping clear.
                if (box.width < 1f || box.height < 1f) continue;
                bool inside = box.xMin >= bounds.xMin && box.xMax <= bounds.xMax
                              && box.yMin >= bounds.yMin && box.yMax <= bounds.yMax;
                if (!inside) busy.Add(Box(box));
            }
            // Emptied so the shared list holds no stale buttons between calls.
            Buttons.Clear();
        }

        // The Armor and Weight boxes at the top of the screen belong with the paper doll even
        // when they hang a little high of it. Their right edge is what the row after the
        // trinkets has to start clear of.
        internal static void Stats(System.Collections.Generic.List<SlotMath.Box> busy,
            RectTransform parent, InventoryGui gui, ref float beside)
        {
            Stat(busy, parent, gui.m_armor, ref beside);
            Stat(busy, parent, gui.m_weight, ref beside);
        }

        private static void Stat(System.Collections.Generic.List<SlotMath.Box> busy,
            RectTransform parent, Component stat, ref float beside)
        {
            if (stat == null) return;
            // The box measured is the stat's parent, which holds its frame as well as its text.
            RectTransform rt = stat.transform.parent as RectTransform;
            if (rt == null || !rt.gameObject.activeInHierarchy) return;
            Rect box = Bounds(parent, rt);
            busy.Add(Box(box));
            // Only ever widens the edge passed in, so the caller must start it at its own lowest
            // value.
            beside = Mathf.Max(beside, box.xMax);
        }

        // The highest sibling index among the game's own panels under the given parent, or -1
        // when none of them sits there. The top sibling is the last panel drawn.
        internal static int Above(InventoryGui gui, Transform parent)
        {
            int top = -1;
            top = Higher(top, gui.m_player, parent);
            top = Higher(top, gui.m_info, parent);
            top = Higher(top, gui.m_crafting, parent);
            return top;
        }

        private static int Higher(int top, Transform panel, Transform parent)
        {
            if (panel != null && panel.parent == parent)
            {
                // Panels under another parent are ignored, which is why -1 comes back when none of
                // them matches.
                top = Mathf.Max(top, panel.GetSiblingIndex());
            }
            return top;
        }

        // True when one of the game's own dialogs is showing: a full-window overlay,
        // the split-stack dialog or the variant dialog. Read from what is showing rather
        // than from a flag that is kept by hand.
        internal static bool DialogOpen(InventoryGui gui)
        {
            if (gui == null) return false;
            return Ui.FullWindowOpen() || Up(gui.m_splitDialog) || Up(gui.m_variantDialog);
        }
    }
}
