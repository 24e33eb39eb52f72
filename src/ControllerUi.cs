/*
 * Gamepad helpers for menu panels: pick a control to select in a panel, scroll a ScrollRect so the
 * selected control stays in view, read the cancel and shoulder buttons, and move the selection by
 * directional presses. FollowSelection attaches a Follow component that eases the scroll position
 * toward the selection every frame, while KeepVisible jumps there once per call. Drive is meant to
 * run once per frame and shares `_leftOn` and `_gameNavigates` across calls to notice when
 * something else is already moving the selection inside the panel, after which it stops acting.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CysaRa.Content
{
    internal static class ControllerUi
    {
        internal static void FollowSelection(ScrollRect scroll)
        {
            if (scroll == null) return;

            var follow = scroll.gameObject.GetComponent<Follow>();

            // Reuses an existing Follow, so repeated calls on one ScrollRect never stack
            // components and only retarget the one instance.
            if (follow == null) follow = scroll.gameObject.AddComponent<Follow>();

            follow.Scroll = scroll;
        }

        private sealed class Follow : MonoBehaviour
        {
            public ScrollRect Scroll;

            private static readonly int UpdateTiming = Timing.Part("Follow.Update, every one of them");

            private void Update()
            {
                var t = Timing.Begin();
                // The finally block hands the start value to Timing.Add on every exit, including
                // each early return below.
                try
                {
                    if (Scroll == null || Scroll.content == null || Scroll.viewport == null
                        || EventSystem.current == null || !ZInput.IsGamepadActive()) return;

                    var selected = EventSystem.current.currentSelectedGameObject;

                    if (selected == null || !selected.transform.IsChildOf(Scroll.content)) return;

                    var range = Scroll.content.rect.height - Scroll.viewport.rect.height;

                    // A content barely taller than the viewport has nothing to scroll, and this
                    // also keeps the division below away from a zero or near-zero range.
                    if (range <= 1f) return;

                    if (!(selected.transform is RectTransform item)) return;

                    // Negating the item's local y gives its distance down from the content origin;
                    // subtracting half its height moves that from the pivot to the upper edge.
                    var top = -Scroll.content.InverseTransformPoint(item.position).y - item.rect.height * 0.5f;
                    // Aims to centre the item: with content 1000 and viewport 400, range is 600,
                    // and top 500 gives 1 - (500 - 200) / 600 = 0.5, while top 100 gives 1.17,
                    // clamped to 1, the very top.
                    var wanted = Mathf.Clamp01(1f - (top - Scroll.viewport.rect.height * 0.5f) / range);

                    // Covers 35% of the remaining gap each frame, so going from 1 toward 0.5 the
                    // first frame lands on 0.825.
                    Scroll.verticalNormalizedPosition = Mathf.Lerp(Scroll.verticalNormalizedPosition, wanted, 0.35f);
                }
                finally { Timing.Add(UpdateTiming, t); }
            }
        }

        internal static bool CancelPressed() => Keys.Down(KeyCode.Escape) || Keys.Down(KeyCode.JoystickButton1)
                                                || Pressed("JoyButtonB");

        internal static bool Active()
        {
            // Any exception from the gamepad check counts as no gamepad.
            try { return ZInput.IsGamepadActive(); }
            catch (System.Exception) { return false; }
        }

        internal static bool LeftShoulderPressed() => Keys.Down(KeyCode.JoystickButton4) || Pressed("JoyLBumper")
                                                       || Pressed("JoyTabLeft");
        internal static bool RightShoulderPressed() => Keys.Down(KeyCode.JoystickButton5) || Pressed("JoyRBumper")
                                                        || Pressed("JoyTabRight");

        private static bool Pressed(string name)
        {
            // A failing lookup, such as a name the input layer rejects, reads as not pressed.
            try { return Keys.ButtonDown(name); }
            catch (System.Exception) { return false; }
        }

        internal static void Focus(GameObject panel, GameObject preferred)
        {
            if (EventSystem.current == null || !Active()) return;

            var wanted = preferred != null ? preferred.GetComponent<Selectable>() : null;

            // The preferred object is used only when it carries an active, interactable
            // Selectable; otherwise the panel's own choice applies.
            if (wanted != null && wanted.IsActive() && wanted.IsInteractable())
            {
                EventSystem.current.SetSelectedGameObject(preferred);

                return;
            }

            Focus(panel);
        }

        internal static void KeepVisible(ScrollRect scroller)
        {
            if (scroller == null || EventSystem.current == null || !Active()) return;

            var content = scroller.content;
            var viewport = scroller.viewport;
            var selected = EventSystem.current.currentSelectedGameObject;
            var item = selected != null ? selected.transform as RectTransform : null;

            if (content == null || viewport == null || item == null || !item.IsChildOf(content)) return;

            var range = content.rect.height;
            var shown = viewport.rect.height;

            if (range <= shown + 1f) return;

            // anchoredPosition is measured from the item's anchors, not through the content
            // transform as in Follow, and the result is applied at once without easing.
            var top = -item.anchoredPosition.y;

            scroller.verticalNormalizedPosition = Mathf.Clamp01(1f - (top - shown * 0.5f) / (range - shown));
        }

        internal static void Focus(GameObject panel)
        {
            if (panel == null || EventSystem.current == null || !Active()) return;

            Selectable first = null;

            // Passing false skips inactive children; a Button wins even if other selectables come
            // earlier, else the first usable one is taken.
            foreach (var item in panel.GetComponentsInChildren<Selectable>(false))
            {
                if (item == null || !item.IsActive() || !item.IsInteractable()) continue;

                if (item is Button)
                {
                    EventSystem.current.SetSelectedGameObject(item.gameObject);

                    return;
                }

                if (first == null) first = item;
            }

            if (first != null) EventSystem.current.SetSelectedGameObject(first.gameObject);
        }

        private static GameObject _leftOn;
        private static bool _gameNavigates;

        internal static void Drive(GameObject panel)
        {
            if (panel == null || !panel.activeInHierarchy || EventSystem.current == null || !Active())
            {
                _leftOn = null;

                return;
            }

            var current = EventSystem.current.currentSelectedGameObject;

            // The selection moved to another object in the panel since the last call without this
            // method doing it, so the game handles navigation here; once set, nothing here clears
            // the flag.
            if (_leftOn != null && current != _leftOn && current != null && current.transform.IsChildOf(panel.transform))
                _gameNavigates = true;

            if (_gameNavigates)
            {
                _leftOn = null;

                return;
            }

            var right = Pressed("JoyDPadRight") || Pressed("JoyLStickRight") ? 1 : 0;
            var left = Pressed("JoyDPadLeft") || Pressed("JoyLStickLeft") ? 1 : 0;
            var across = right - left;
            var down = Pressed("JoyDPadDown") || Pressed("JoyLStickDown") ? 1 : 0;
            var up = Pressed("JoyDPadUp") || Pressed("JoyLStickUp") ? 1 : 0;
            var along = down - up;
            var accept = Pressed("JoyButtonA");
            var inside = current != null && current.transform.IsChildOf(panel.transform);
            var item = inside ? current.GetComponent<Selectable>() : null;

            // When nothing usable inside the panel is selected, any direction or accept press only
            // brings focus into the panel and is otherwise consumed.
            if (item == null || !item.IsActive() || !item.IsInteractable())
            {
                if ((across != 0 || along != 0) || accept) Focus(panel);

                _leftOn = EventSystem.current.currentSelectedGameObject;

                return;
            }

            Selectable next = null;

            // Vertical input wins over horizontal, and opposite presses cancel to zero.
            if (along < 0)
                next = item.FindSelectableOnUp();
            else if (along > 0)
                next = item.FindSelectableOnDown();
            else if (across < 0)
                next = item.FindSelectableOnLeft();
            else if (across > 0)
                next = item.FindSelectableOnRight();

            // A move wins over accept; the button is clicked only when no valid neighbour inside
            // the panel was found.
            if (next != null && next.transform.IsChildOf(panel.transform) && next.IsActive() && next.IsInteractable())
                EventSystem.current.SetSelectedGameObject(next.gameObject);
            else if (accept && item is Button clicked)
                clicked.onClick.Invoke();

            // Remembered so the next call can tell whether something else changed the selection.
            _leftOn = EventSystem.current.currentSelectedGameObject;
        }
    }
}
