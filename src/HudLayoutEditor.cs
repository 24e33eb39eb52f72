using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CysaRa.Content
{
    // The on-screen editor behind the move-and-resize HUD option.
    //
    // Every HUD piece that HudLayout knows and that is currently drawn gets an
    // invisible handle the size of its rect, with a name plate and a small
    // orange resize tag in its bottom-right corner. Dragging the box moves the
    // piece, dragging the tag resizes it; moves snap to the screen's edges and
    // middle and to the nearest pieces. Where handles overlap, repeated clicks
    // cycle through the pieces under the pointer, smallest first.
    internal static class HudLayoutEditor
    {
        private sealed class Grab : MonoBehaviour, IPointerDownHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
        {
            public string Id;
            public bool Resize;

            public void OnPointerDown(PointerEventData eventData)
            {
                if (Resize)
                {
                    Pick(Id);
                }
                else
                {
                    Choose(Id, eventData.position, eventData.pressEventCamera);
                }
            }

            public void OnBeginDrag(PointerEventData eventData)
            {
                Start(_picked);
            }

            public void OnDrag(PointerEventData eventData)
            {
                Pull(Resize, eventData.delta);
            }

            public void OnEndDrag(PointerEventData eventData)
            {
                Stop();
            }
        }

        private sealed class Handle
        {
            public string Id;
            public RectTransform Rect;
            public Image Box;
            public Text Label;
            public GameObject Grip;

            // The dark plate behind the label, so the name reads against a
            // busy HUD.
            public RectTransform Back;

            // The piece's own rect in screen pixels, refreshed each frame.
            public Vector2 Middle;
            public Vector2 Size;
        }

        private static float Area(Handle handle)
        {
            return handle.Size.x * handle.Size.y;
        }

        // Largest first, so laying the handles out in this order keeps the
        // small pieces in front of the large ones around them.
        private static readonly List<Handle> Order = new List<Handle>();

        private const float SnapCatch = 6f;
        private const float SnapRelease = 14f;
        private const int Neighbours = 2;

        // How far each handle is shrunk on every side per piece stacked at
        // the same spot before it.
        private const float StackInset = 6f;

        private const float LabelTall = 22f;

        // Air between a name and the edge it is placed against.
        private const float LabelGap = 3f;

        // How far from the screen's top or bottom edge the editor's own panel sits.
        private const float BarDrop = 96f;

        // Keyboard and pad pulls carry a rate per second rather than a delta,
        // so each frame's share is that rate times the frame's own length.
        private const float StickSpeed = 400f;
        private const float StickGrow = 0.6f;

        // A piece larger than this share of the screen gets a small handle
        // instead of one over the whole screen.
        private const float HugePart = 0.45f;
        private const float HugeWide = 260f;
        private const float HugeTall = 60f;
        private static readonly HashSet<string> Huge = new HashSet<string>(StringComparer.Ordinal);

        private static GameObject _panel;
        private static RectTransform _room;

        // The editor's own panel with the title, hint, status and buttons.
        private static GameObject _bar;

        private static GUIManager _gui;
        private static Text _status;

        private static readonly List<Handle> Handles = new List<Handle>();

        private static string _picked;
        private static Vector2 _raw;
        private static bool _pulling;

        // Whether the editor's panel has been moved to the bottom of the screen.
        private static bool _low;

        // Set once the panel has stepped aside for the picked piece, so it does
        // not flip back and forth while the piece still overlaps it.
        private static bool _perched;

        private static readonly Color Backing = new Color(0f, 0f, 0f, 0.82f);
        private static readonly Color Plain = new Color(1f, 0.78f, 0.35f, 0.16f);
        private static readonly Color Chosen = new Color(1f, 0.78f, 0.35f, 0.38f);

        // The picked piece's scale while a resize drag is running.
        private static float _rawScale = 1f;

        // The name plates already placed this frame, in screen pixels.
        private static readonly List<Rect> Labels = new List<Rect>();

        private static readonly Vector3[] Corners = new Vector3[4];

        // The pieces under the pointer on a click, smallest first.
        private static readonly List<string> Under = new List<string>();

        // The line each axis is currently snapped to, and which part of the box
        // (low edge, middle or high edge) holds it.
        private static bool _holdAcross;
        private static float _lineAcross;
        private static int _partAcross;
        private static bool _holdUp;
        private static float _lineUp;
        private static int _partUp;

        internal static bool IsOpen
        {
            get { return _panel != null; }
        }

        internal static void Tick()
        {
            if (_panel != null)
            {
                // Losing the player, turning the option off, cancel, or pressing the key again all
                // close the editor and save the layout.
                if (Player.m_localPlayer == null || !HudLayout.On || ControllerUi.CancelPressed() ||
                    HudLayout.Down(Plugin.HudLayoutKey))
                {
                    Close(save: true);
                    return;
                }

                // Sync runs before Follow so handles made this frame are placed at once. Perch
                // runs after Follow so it uses this frame's rects.
                Sync();
                Follow();
                Perch();
                Pad();
                return;
            }

            // The key only opens the editor when no other window is blocking and the player is
            // alive.
            if (!HudLayout.Down(Plugin.HudLayoutKey) || Blocked())
            {
                return;
            }

            if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead())
            {
                return;
            }

            Open();
        }

        internal static void Open()
        {
            // Without a front GUI layer there is nothing to parent the editor to, so it stays
            // closed.
            if (GUIManager.IsHeadless() || GUIManager.CustomGUIFront == null || GUIManager.Instance == null)
            {
                return;
            }

            GUIManager gui = GUIManager.Instance;

            // A full-screen dimmer every handle is drawn over.
            _panel = new GameObject(
                "CysaRaHudLayout",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image));
            RectTransform room = _panel.transform as RectTransform;
            room.SetParent(GUIManager.CustomGUIFront.transform, worldPositionStays: false);
            room.anchorMin = Vector2.zero;
            room.anchorMax = Vector2.one;
            room.offsetMin = Vector2.zero;
            room.offsetMax = Vector2.zero;
            Image dimmer = _panel.GetComponent<Image>();
            dimmer.color = new Color(0f, 0f, 0f, 0.35f);

            Vector2 anchor = new Vector2(0.5f, 1f);

            _gui = gui;
            _room = room;

            GameObject bar = gui.CreateWoodpanel(room, anchor, anchor,
                new Vector2(0f, -BarDrop), 640f, 176f, draggable: false);
            _bar = bar;
            RectTransform frame = bar.transform as RectTransform;

            PanelScale.Attach(frame, new Vector2(640f, 176f), 0.5f);
            Text title = Line(gui, frame, Loc.T("hudlayout_title"), 22, new Vector2(0f, 64f), 600f, 30f);
            title.color = gui.ValheimOrange;
            Line(gui, frame, Hint(), 15, new Vector2(0f, 26f), 600f, 44f);
            _status = Line(gui, frame, "", 15, new Vector2(0f, -12f), 600f, 26f);

            // A button each for resetting the picked piece and resetting all,
            // and a third for closing; placements are saved as pieces are
            // dragged.
            Button(gui, frame, Loc.T("hudlayout_reset_one"), new Vector2(-206f, -50f), 196f,
                () => { if (_picked != null) { HudLayout.Reset(_picked); Told(); } });
            Button(gui, frame, Loc.T("hudlayout_reset_all"), new Vector2(0f, -50f), 196f,
                () => { HudLayout.ResetAll(); Told(); });
            Button(gui, frame, Loc.T("hudlayout_done"), new Vector2(206f, -50f), 196f,
                () => Close(save: true));

            // Handles are cleared before Sync so every piece drawn now gets a fresh handle under
            // the new panel.
            Handles.Clear();
            _low = false;
            _perched = false;
            Sync();

            // The panel's text and art stop answering clicks; only its buttons
            // keep doing so.
            Transparent(bar);

            // Game input is blocked while open and released again in Close.
            GUIManager.BlockInput(true);
            Told();
        }

        internal static void Close(bool save)
        {
            if (_panel == null)
            {
                return;
            }

            // Destroying the panel also removes every handle and the bar, since they are all its
            // children. The lists are then emptied to match.
            UnityEngine.Object.Destroy(_panel);
            _panel = null;
            _room = null;
            _bar = null;
            _gui = null;
            _status = null;
            _picked = null;
            _pulling = false;
            _low = false;
            _perched = false;
            Drop();

            Handles.Clear();
            Labels.Clear();
            GUIManager.BlockInput(false);

            // Without save the layout is left unsaved and no message is shown.
            if (!save)
            {
                return;
            }

            HudLayout.Save();

            Player player = Player.m_localPlayer;
            if (player != null)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("hudlayout_saved"), 0, null);
            }
        }

        private static bool Blocked()
        {
            return Ui.Blocking() || Ui.FullWindowOpen();
        }

        private static string Hint()
        {
            if (ControllerUi.Active())
            {
                return Loc.T("hudlayout_hint_pad");
            }

            string key = Plugin.HudLayoutKey != null && Plugin.HudLayoutKey.Value.MainKey != KeyCode.None
                ? Plugin.HudLayoutKey.Value.ToString()
                : Loc.T("hudlayout_nokey");
            return Loc.T("hudlayout_hint", key);
        }

        private static void Sync()
        {
            if (_room == null || _gui == null)
            {
                return;
            }

            // A handle whose piece no longer exists is removed, and with it a
            // pick that pointed at it.
            for (int i = Handles.Count - 1; i >= 0; i--)
            {
                Handle handle = Handles[i];
                if (handle.Rect != null && HudLayout.Found(handle.Id) != null)
                {
                    continue;
                }

                if (handle.Rect != null)
                {
                    UnityEngine.Object.Destroy(handle.Rect.gameObject);
                }

                Handles.RemoveAt(i);

                // A handle that disappears while picked clears the pick and any pull, so later
                // drags cannot act on a missing piece.
                if (string.Equals(handle.Id, _picked, StringComparison.Ordinal))
                {
                    _picked = null;
                    _pulling = false;
                    Drop();
                }
            }

            // Every piece that exists now and has no handle yet gets one.
            bool added = false;
            foreach (HudLayout.Spot spot in HudLayout.All)
            {
                if (HudLayout.Found(spot.Id) == null || Held(spot.Id))
                {
                    continue;
                }

                Make(_gui, _room, spot);
                added = true;
            }

            // New handles are added after the bar, so the bar is moved back to the end to stay
            // drawn over them.
            if (added && _bar != null)
            {
                _bar.transform.SetAsLastSibling();
            }

            // When nothing is picked, the first handle is chosen so keys and pad have something to
            // act on.
            if (_picked == null && Handles.Count > 0)
            {
                Pick(Handles[0].Id);
                return;
            }

            if (added)
            {
                Told();
            }
        }

        private static bool Held(string id)
        {
            for (int i = 0; i < Handles.Count; i++)
            {
                if (string.Equals(Handles[i].Id, id, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        private static void Make(GUIManager gui, RectTransform panel, HudLayout.Spot spot)
        {
            GameObject handle = new GameObject(
                "mp_hud_" + spot.Id,
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image));

            RectTransform rect = handle.transform as RectTransform;
            rect.SetParent(panel, worldPositionStays: false);
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);

            Image box = handle.GetComponent<Image>();
            box.color = Plain;

            Grab drag = handle.AddComponent<Grab>();
            drag.Id = spot.Id;
            drag.Resize = false;

            GameObject plaque = new GameObject(
                "mp_hud_back_" + spot.Id,
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image));

            RectTransform back = plaque.transform as RectTransform;
            back.SetParent(rect, worldPositionStays: false);
            back.anchorMin = new Vector2(0.5f, 0.5f);
            back.anchorMax = new Vector2(0.5f, 0.5f);
            back.pivot = new Vector2(0.5f, 0.5f);
            back.sizeDelta = new Vector2(120f, LabelTall);

            Image plate = plaque.GetComponent<Image>();
            plate.color = Backing;
            // The plate and label ignore clicks so a click on a name reaches the handle under it.
            plate.raycastTarget = false;

            Text label = Line(gui, rect, Loc.T(spot.NameKey), 15, Vector2.zero, 200f, 24f);
            label.raycastTarget = false;

            GameObject grip = new GameObject(
                "mp_hud_grip_" + spot.Id,
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image));

            RectTransform tag = grip.transform as RectTransform;
            tag.SetParent(rect, worldPositionStays: false);
            // The tag is pinned to the handle's bottom-right corner, so it follows every resize.
            tag.anchorMin = new Vector2(1f, 0f);
            tag.anchorMax = new Vector2(1f, 0f);
            tag.pivot = new Vector2(1f, 0f);
            tag.sizeDelta = new Vector2(LabelTall, LabelTall);
            tag.anchoredPosition = Vector2.zero;

            Image corner = grip.GetComponent<Image>();
            corner.color = gui.ValheimOrange;

            Grab hold = grip.AddComponent<Grab>();
            hold.Id = spot.Id;
            hold.Resize = true;

            Handles.Add(new Handle
            {
                Id = spot.Id,
                Rect = rect,
                Box = box,
                Label = label,
                Grip = grip,
                Back = back,
            });
        }

        // Stand each handle exactly over its piece every frame.
        private static void Follow()
        {
            Labels.Clear();
            for (int i = 0; i < Handles.Count; i++)
            {
                Handle handle = Handles[i];
                if (handle.Rect == null)
                {
                    continue;
                }

                HudLayout.Mover mover = HudLayout.Found(handle.Id);
                if (mover == null || !mover.Box(out Vector2 low, out Vector2 high))
                {
                    handle.Rect.gameObject.SetActive(false);
                    continue;
                }

                if (!handle.Rect.gameObject.activeSelf)
                {
                    handle.Rect.gameObject.SetActive(true);
                }

                // Screen pixels per point of the handle's own rect.
                float scale = handle.Rect.lossyScale.x;
                // A zero scale would make the later divisions blow up, so 1 is used in its place.
                if (scale < 0.0001f)
                {
                    scale = 1f;
                }

                handle.Middle = (low + high) * 0.5f;
                handle.Size = Fit(handle.Id, high - low, scale);

                // The stack count only looks at earlier handles in Handles, so the first of a
                // group stays full size and each later one shrinks by 6 more pixels on every side.
                int stack = Stack(i, handle);
                float inset = stack * StackInset;
                // The shrunk size is kept at 24 pixels or more, so a deep stack still leaves
                // something to click.
                float width = Mathf.Max(handle.Size.x - inset * 2f, 24f);
                float height = Mathf.Max(handle.Size.y - inset * 2f, 24f);
                handle.Rect.position = new Vector3(handle.Middle.x, handle.Middle.y, handle.Rect.position.z);
                // sizeDelta is in the handle's own points, so screen pixels are divided by scale.
                handle.Rect.sizeDelta = new Vector2(width / scale, height / scale);
                Name(handle, stack, scale);

                handle.Box.color = string.Equals(handle.Id, _picked, StringComparison.Ordinal) ? Chosen : Plain;
            }

            Layer();
        }

        private static Vector2 Fit(string id, Vector2 size, float scale)
        {
            // A piece is only shrunk when both of its sides pass 45% of the screen. A wide but
            // short bar keeps a full-size handle.
            if (size.x <= Screen.width * HugePart || size.y <= Screen.height * HugePart)
            {
                return size;
            }

            // The Add result makes the log line appear once per piece id for as long as the game
            // runs, not every frame.
            if (Huge.Add(id))
            {
                Plugin.Log.LogInfo("The HUD layout editor found the piece " + id + " covering " +
                                   Mathf.RoundToInt(size.x) + " by " + Mathf.RoundToInt(size.y) +
                                   " pixels of a " + Screen.width + " by " + Screen.height +
                                   " screen, so its handle is drawn small in the middle instead of over the " +
                                   "whole screen.");
            }

            // The cap is given in the handle's points, so it is multiplied by scale to get screen
            // pixels. Each side is still never made larger than the piece itself.
            return new Vector2(Mathf.Min(size.x, HugeWide * scale), Mathf.Min(size.y, HugeTall * scale));
        }

        // Orders the active handles by sibling index, largest first.
        private static void Layer()
        {
            Order.Clear();
            for (int i = 0; i < Handles.Count; i++)
            {
                // Hidden handles keep their place and are not ordered.
                if (Handles[i].Rect != null && Handles[i].Rect.gameObject.activeSelf)
                {
                    Order.Add(Handles[i]);
                }
            }

            Order.Sort(Larger);

            for (int i = 0; i < Order.Count; i++)
            {
                RectTransform rect = Order[i].Rect;
                // The sibling index is only set when it differs, to avoid reordering every frame.
                if (rect.GetSiblingIndex() != i)
                {
                    rect.SetSiblingIndex(i);
                }
            }

            Order.Clear();
        }

        // Places a handle's name plate just above or below the handle, on the
        // first rung that stays on screen and clear of the plates already
        // placed this frame; if none is free it keeps its first choice.
        private static void Name(Handle handle, int stack, float scale)
        {
            Text label = handle.Label;
            if (label == null)
            {
                return;
            }

            float WIDE = Mathf.Clamp(label.preferredWidth + SnapRelease, 48f, 280f);
            const float STEP = LabelTall + LabelGap;
            // The first rung sits just past the handle's edge. For example, a 100 pixel tall
            // handle with no stack gives 50 + 3 + 11 = 64 pixels from the middle. Each stacked
            // handle before it pushes the name one more 25 pixel step out.
            float off = handle.Size.y * 0.5f + LabelGap + LabelTall * 0.5f + stack * STEP;

            // The plate goes above by default when that fits on screen, and below otherwise.
            bool top = handle.Middle.y + off + LabelTall * 0.5f < Screen.height - 2f;
            float up = top ? off : -off;
            bool found = false;
            for (int rung = 0; rung < 5 && !found; rung++)
            {
                for (int lune = 0; lune < 2 && !found; lune++)
                {
                    float at = off + rung * STEP;
                    // This reads as (lune == 0) == top, so each rung tries the preferred side
                    // first and the other side second.
                    float candidate = lune == 0 == top ? at : -at;
                    float screenUp = handle.Middle.y + candidate;
                    if (screenUp - LabelTall * 0.5f < 2f ||
                        screenUp + LabelTall * 0.5f > Screen.height - 2f ||
                        Taken(Plate(handle.Middle.x, screenUp, WIDE)))
                    {
                        continue;
                    }

                    up = candidate;
                    found = true;
                }
            }

            // The plate is recorded even when no rung was free, so later handles this frame still
            // avoid it.
            Labels.Add(Plate(handle.Middle.x, handle.Middle.y + up, WIDE));

            Vector2 place = new Vector2(0f, up / scale);
            Vector2 size = new Vector2(WIDE / scale, LabelTall / scale);
            label.rectTransform.anchoredPosition = place;
            label.rectTransform.sizeDelta = size;
            if (handle.Back != null)
            {
                handle.Back.anchoredPosition = place;
                handle.Back.sizeDelta = size;
            }
        }

        private static Rect Plate(float across, float up, float wide)
        {
            return new Rect(across - wide * 0.5f, up - LabelTall * 0.5f, wide, LabelTall);
        }

        private static bool Taken(Rect box)
        {
            for (int i = 0; i < Labels.Count; i++)
            {
                if (Labels[i].Overlaps(box))
                {
                    return true;
                }
            }

            return false;
        }

        // Lets clicks pass through every graphic of the editor's panel that is
        // not part of a control, so only its buttons answer.
        private static void Transparent(GameObject bar)
        {
            if (bar == null)
            {
                return;
            }

            Graphic[] graphics = bar.GetComponentsInChildren<Graphic>(true);
            for (int i = 0; i < graphics.Length; i++)
            {
                // Anything under a Selectable, such as a button's own label, keeps answering
                // clicks.
                if (graphics[i] != null && graphics[i].GetComponentInParent<Selectable>() == null)
                {
                    graphics[i].raycastTarget = false;
                }
            }
        }

        // Moves the editor's panel to the other end of the screen when the
        // picked piece lies under it and would be clear there.
        private static void Perch()
        {
            RectTransform frame = _bar != null ? _bar.transform as RectTransform : null;
            if (frame == null || _picked == null)
            {
                return;
            }

            Handle picked = null;
            for (int i = 0; i < Handles.Count; i++)
            {
                if (string.Equals(Handles[i].Id, _picked, StringComparison.Ordinal) &&
                    Handles[i].Rect != null && Handles[i].Rect.gameObject.activeSelf)
                {
                    picked = Handles[i];
                    break;
                }
            }

            // A piece with no area has nothing to step aside for.
            if (picked == null || picked.Size.x < 1f || picked.Size.y < 1f)
            {
                return;
            }

            Rect piece = new Rect(picked.Middle.x - picked.Size.x * 0.5f,
                picked.Middle.y - picked.Size.y * 0.5f, picked.Size.x, picked.Size.y);
            frame.GetWorldCorners(Corners);
            Rect bar = Rect.MinMaxRect(Corners[0].x, Corners[0].y, Corners[2].x, Corners[2].y);
            // A panel with no area yet is not treated as overlapping anything.
            if (bar.width < 1f || bar.height < 1f)
            {
                _perched = false;
                return;
            }

            if (!bar.Overlaps(piece))
            {
                _perched = false;
                return;
            }

            // The panel stays where it stepped to until the picked piece stops overlapping it or
            // another piece is picked.
            if (_perched)
            {
                return;
            }

            // This is the bar's mirror image at the other end of the screen. The panel only moves
            // when the picked piece would be clear of it there.
            Rect screen = new Rect(bar.x, Screen.height - bar.yMax, bar.width, bar.height);
            if (screen.Overlaps(piece))
            {
                return;
            }

            _low = !_low;
            _perched = true;
            Settle(frame);
        }

        private static void Settle(RectTransform bar)
        {
            Vector2 place = new Vector2(0.5f, _low ? 0f : 1f);
            bar.anchorMin = place;
            bar.anchorMax = place;
            // The offset is measured inward from whichever edge is anchored, so BarDrop works for
            // both ends.
            bar.anchoredPosition = new Vector2(0f, _low ? BarDrop : -BarDrop);
            PanelScale.KeepOnScreen(bar);
        }

        // Counts the earlier handles sitting at nearly the same place and size
        // as this one, so their handles and labels step outward instead of
        // stacking.
        private static int Stack(int at, Handle handle)
        {
            // This is compared against squared distances, so middles and sizes within 8 pixels
            // count as the same spot.
            const float tight = 64f;
            int stack = 0;
            for (int i = 0; i < at; i++)
            {
                Handle other = Handles[i];
                if (other.Rect == null || !other.Rect.gameObject.activeSelf)
                {
                    continue;
                }

                if ((other.Middle - handle.Middle).sqrMagnitude < tight &&
                    (other.Size - handle.Size).sqrMagnitude < tight)
                {
                    stack++;
                }
            }

            return stack;
        }

        // A click picks the smallest handle under the pointer; further clicks
        // where handles overlap cycle through the others.
        private static void Choose(string id, Vector2 point, Camera eye)
        {
            // Order is shared with Layer and is emptied before and after use, so no entries are
            // left behind.
            Under.Clear();
            Order.Clear();
            for (int i = 0; i < Handles.Count; i++)
            {
                Handle handle = Handles[i];
                if (handle.Rect == null || !handle.Rect.gameObject.activeSelf)
                {
                    continue;
                }

                if (RectTransformUtility.RectangleContainsScreenPoint(handle.Rect, point, eye))
                {
                    Order.Add(handle);
                }
            }

            // Order sorts largest first, so it is read backwards to get the
            // smallest first.
            Order.Sort(Larger);
            for (int i = Order.Count - 1; i >= 0; i--)
            {
                Under.Add(Order[i].Id);
            }

            Order.Clear();

            // The click landed on a handle but no active rect reports containing the point. The
            // handle that received the click is picked instead.
            if (Under.Count == 0)
            {
                Pick(id);
                return;
            }

            if (Under.Count < 2)
            {
                Pick(Under[0]);
                return;
            }

            int at = Under.IndexOf(_picked);
            // If the current pick is not under the pointer, the smallest piece is picked.
            // Otherwise the pick moves to the next larger piece and wraps back to the smallest.
            Pick(at < 0 ? Under[0] : Under[(at + 1) % Under.Count]);
        }

        private static void Pick(string id)
        {
            // Picking the same piece again keeps the running pull and snap state.
            if (string.Equals(_picked, id, StringComparison.Ordinal))
            {
                return;
            }

            _picked = id;
            // A new pick ends any pull and lets go of held snap lines, so the next piece starts
            // fresh.
            _pulling = false;
            _perched = false;
            Drop();
            Told();
        }

        private static void Told()
        {
            if (_status == null)
            {
                return;
            }

            if (Handles.Count == 0)
            {
                _status.text = Loc.T("hudlayout_none");
                return;
            }

            _status.text = _picked == null
                ? ""
                : Loc.T("hudlayout_picked", HudLayout.NameOf(_picked));
        }

        private static void Start(string id)
        {
            HudLayout.Mover mover = HudLayout.Found(id);
            if (mover == null)
            {
                return;
            }

            _pulling = true;
            // The pull starts from the piece's stored offset and scale, and any held snap is let
            // go.
            _raw = mover.Offset;
            _rawScale = mover.Factor;
            Drop();
        }

        private static void Stop()
        {
            _pulling = false;
            Drop();
            // Each finished drag saves the layout, so a move is kept even if the editor later
            // closes without saving.
            HudLayout.Save();
        }

        private static void Drop()
        {
            _holdAcross = false;
            _holdUp = false;
        }

        // Applies a drag's delta to the picked piece: a resize changes its
        // scale, a move accumulates in the piece's parent frame and snaps.
        private static void Pull(bool resize, Vector2 delta)
        {
            string id = _picked;
            HudLayout.Mover mover = HudLayout.Found(id);
            if (mover == null)
            {
                return;
            }

            // A drag can reach here without OnBeginDrag having started a pull for this piece, for
            // example after a pick changed mid drag. Starting here picks up the piece's current
            // offset and scale first.
            if (!_pulling)
            {
                Start(id);
            }

            if (resize)
            {
                // Dragging right or down grows the piece and dragging left or up shrinks it. For
                // example, 100 pixels right gives +0.4, and the scale is held between 0.5 and 2.
                _rawScale = Mathf.Clamp(_rawScale + (delta.x - delta.y) * 0.004f, 0.5f, 2f);
                HudLayout.SetScale(id, _rawScale);
                return;
            }

            float room = Room(mover);
            // The pointer's delta is in screen pixels, but the offset lives in the parent's
            // points. With a parent scale of 2, a 10 pixel drag moves the raw offset by 5.
            _raw += delta / room;
            Vector2 placed = Settle(mover, _raw, room);
            HudLayout.SetOffset(id, placed);
            // _raw keeps the unsnapped position the pointer has reached, so a held snap can be
            // pulled free once the pointer goes past SnapRelease. Any gap between the stored
            // offset and placed is carried into it here.
            _raw += mover.Offset - placed;
        }

        // Screen pixels per point of the piece's parent; 1 when there is none.
        private static float Room(HudLayout.Mover mover)
        {
            RectTransform panel = mover != null ? mover.Rect : null;
            RectTransform frame = panel != null ? panel.parent as RectTransform : null;
            float scale = frame != null ? frame.lossyScale.x : 1f;
            return scale > 0.0001f ? scale : 1f;
        }

        // Where a moved piece may stand: if its box comes within SnapCatch of
        // a screen line or a neighbour's line it holds that line until the
        // pull takes it more than SnapRelease past it. With snapping off, or
        // for a piece without a box, it stands wherever it was dragged.
        private static Vector2 Settle(HudLayout.Mover mover, Vector2 wanted, float room)
        {
            // With snapping off, held lines are dropped so that turning it back on starts with
            // nothing held.
            if (Plugin.HudLayoutSnap == null || !Plugin.HudLayoutSnap.Value)
            {
                Drop();
                return wanted;
            }

            if (!mover.Box(out Vector2 low, out Vector2 high))
            {
                Drop();
                return wanted;
            }

            // The wanted offset is turned back into screen pixels relative to where the piece
            // stands now, so the box tested for snapping is the box as it would be after the move.
            // For example, wanted minus current of (5, 0) points at a room of 2 shifts the box 10
            // pixels right.
            Vector2 slip = (wanted - mover.Offset) * room;
            low += slip;
            high += slip;
            Lines(mover, low, high);

            float dx = Axis(low.x, high.x, Across, ref _holdAcross, ref _lineAcross, ref _partAcross);
            float dy = Axis(low.y, high.y, Up, ref _holdUp, ref _lineUp, ref _partUp);
            // The snap shift is worked out in screen pixels and divided by room to turn it back
            // into the parent's points before it joins the offset.
            return wanted + new Vector2(dx, dy) / room;
        }

        // The lines the picked box snaps to: the screen's edges and middle,
        // and the edges and middles of the two pieces nearest it.
        private static readonly List<float> Across = new List<float>();
        private static readonly List<float> Up = new List<float>();
        private static readonly List<Neighbour> Near = new List<Neighbour>();
        private static readonly Comparison<Handle> Larger = (a, b) => Area(b).CompareTo(Area(a));
        private static readonly Comparison<Neighbour> ByGap = (a, b) => a.Gap.CompareTo(b.Gap);

        private struct Neighbour
        {
            public Vector2 Low;
            public Vector2 High;
            public float Gap;
        }

        private static void Lines(HudLayout.Mover mover, Vector2 low, Vector2 high)
        {
            Across.Clear();
            Up.Clear();
            Near.Clear();

            Across.Add(0f);
            Across.Add(Screen.width * 0.5f);
            Across.Add(Screen.width);

            Up.Add(0f);
            Up.Add(Screen.height * 0.5f);
            Up.Add(Screen.height);

            Vector2 centre = (low + high) * 0.5f;
            foreach (HudLayout.Spot spot in HudLayout.All)
            {
                HudLayout.Mover other = HudLayout.Found(spot.Id);
                if (other == null || other == mover || !other.Box(out Vector2 low2, out Vector2 high2))
                {
                    continue;
                }

                Near.Add(new Neighbour
                {
                    Low = low2,
                    High = high2,
                    Gap = ((low2 + high2) * 0.5f - centre).sqrMagnitude,
                });
            }

            Near.Sort(ByGap);
            // Only the two nearest pieces, measured middle to middle, add lines besides the
            // screen's own.
            int take = Mathf.Min(Neighbours, Near.Count);
            for (int i = 0; i < take; i++)
            {
                Neighbour neighbour = Near[i];

                Across.Add(neighbour.Low.x);
                Across.Add((neighbour.Low.x + neighbour.High.x) * 0.5f);
                Across.Add(neighbour.High.x);

                Up.Add(neighbour.Low.y);
                Up.Add((neighbour.Low.y + neighbour.High.y) * 0.5f);
                Up.Add(neighbour.High.y);
            }
        }

        // One axis's snap. A held line stays held while the box's edge is
        // within SnapRelease of it; otherwise the nearest line within
        // SnapCatch of the box's low edge, middle or high edge is caught.
        private static float Axis(float low, float high, List<float> lines, ref bool holding, ref float line, ref int part)
        {
            // The held line is measured against the same part of the box that caught it, so a box
            // held by its middle stays held by its middle.
            if (holding)
            {
                float off = line - Edge(low, high, part);
                // Release is wider than catch (14 against 6), so a box resting near a line does
                // not flicker between snapped and free.
                if (Mathf.Abs(off) <= SnapRelease)
                {
                    return off;
                }

                holding = false;
            }

            float bend = 0f;
            // Only a line closer than SnapCatch can win. For example, a low edge at 3 against the
            // line 0 gives a shift of -3, and the box is pulled onto the line.
            float nearest = SnapCatch;
            float best = 0f;
            int pick = 0;

            for (int i = 0; i < lines.Count; i++)
            {
                for (int which = 0; which < 3; which++)
                {
                    float off = lines[i] - Edge(low, high, which);
                    float gap = Mathf.Abs(off);
                    if (gap < nearest)
                    {
                        nearest = gap;
                        bend = off;
                        best = lines[i];
                        pick = which;
                    }
                }
            }

            // Nothing came within SnapCatch, so the box moves freely and no line is held.
            if (nearest >= SnapCatch)
            {
                return 0f;
            }

            holding = true;
            line = best;
            part = pick;
            return bend;
        }

        /// <summary>
        /// Part 0 is the low edge, 2 is the high edge, and anything else is the middle.
        /// </summary>
        private static float Edge(float low, float high, int part)
        {
            const int LOW = 0;
            const int HIGH = 2;
            if (part == LOW)
            {
                return low;
            }

            if (part == HIGH)
            {
                return high;
            }

            return (low + high) * 0.5f;
        }

        private static void Pad()
        {
            if (Handles.Count == 0)
            {
                return;
            }

            // Shoulders step through the pieces.
            if (ControllerUi.LeftShoulderPressed())
            {
                Step(-1);
            }
            else if (ControllerUi.RightShoulderPressed())
            {
                Step(1);
            }

            if (_picked == null)
            {
                return;
            }

            HudLayout.Mover mover = HudLayout.Found(_picked);
            if (mover == null)
            {
                return;
            }

            // Joystick button 2 resets the picked piece.
            if (Keys.Down(KeyCode.JoystickButton2))
            {
                HudLayout.Reset(_picked);
                Told();
                return;
            }

            Vector2 slide = Stick();
            float grow = Grow();
            float time = Time.unscaledDeltaTime;

            if (slide != Vector2.zero)
            {
                // The stick gives a rate of up to 400 screen pixels a second. At 60 frames a
                // second that is about 6.7 pixels a frame, divided by room to get the parent's
                // points. These moves do not go through snapping.
                HudLayout.SetOffset(_picked, mover.Offset + slide * StickSpeed * time / Room(mover));
            }

            if (Mathf.Abs(grow) > 0.001f)
            {
                // Scale changes by up to 0.6 a second.
                HudLayout.SetScale(_picked, mover.Factor + grow * StickGrow * time);
            }
        }

        // The move from the arrow keys and, on a pad, the left stick.
        private static Vector2 Stick()
        {
            Vector2 slide = Vector2.zero;
            if (Keys.Held(KeyCode.LeftArrow)) { slide.x -= 1f; }
            if (Keys.Held(KeyCode.RightArrow)) { slide.x += 1f; }
            if (Keys.Held(KeyCode.UpArrow)) { slide.y += 1f; }
            if (Keys.Held(KeyCode.DownArrow)) { slide.y -= 1f; }

            if (ControllerUi.Active())
            {
                try
                {
                    float x = ZInput.GetJoyLeftStickX();
                    float y = -ZInput.GetJoyLeftStickY();
                    // Stick readings of 0.2 or less are ignored so a resting stick does not drift
                    // the piece.
                    if (Mathf.Abs(x) > 0.2f) { slide.x += x; }
                    if (Mathf.Abs(y) > 0.2f) { slide.y += y; }
                }
                catch (Exception)
                {
                }
            }

            // Keys and stick together are capped at length 1, so a diagonal or key plus stick is
            // no faster than one direction.
            return Vector2.ClampMagnitude(slide, 1f);
        }

        // Plus or equals grows the picked piece, minus shrinks it; on a pad the
        // right stick's height does the same.
        private static float Grow()
        {
            float grow = 0f;
            if (Keys.Held(KeyCode.KeypadPlus) || Keys.Held(KeyCode.Equals)) { grow += 1f; }
            if (Keys.Held(KeyCode.KeypadMinus) || Keys.Held(KeyCode.Minus)) { grow -= 1f; }

            if (ControllerUi.Active())
            {
                try
                {
                    float up = -ZInput.GetJoyRightStickY();
                    if (Mathf.Abs(up) > 0.25f)
                    {
                        grow += up;
                    }
                }
                catch (Exception)
                {
                }
            }

            // Key and stick together are capped at a full rate either way.
            return Mathf.Clamp(grow, -1f, 1f);
        }

        private static void Step(int way)
        {
            int at = 0;
            for (int i = 0; i < Handles.Count; i++)
            {
                if (string.Equals(Handles[i].Id, _picked, StringComparison.Ordinal))
                {
                    at = i;
                    break;
                }
            }

            int count = Handles.Count;
            // Adding count keeps the index non-negative when stepping back from 0. Pad returns
            // before this when there are no handles, so count is never 0 here. If the pick is not
            // found, stepping starts from the first handle.
            at = (at + way + count) % count;
            Pick(Handles[at].Id);
        }

        private static Text Line(GUIManager gui, RectTransform parent, string text, int size, Vector2 at, float wide, float tall)
        {
            Vector2 anchor = new Vector2(0.5f, 0.5f);
            GameObject plate = gui.CreateText(
                text, parent, anchor, anchor, at,
                gui.AveriaSerif, size, gui.ValheimBeige, true, Color.black, wide, tall, false);

            Text field = plate != null ? plate.GetComponent<Text>() : null;
            if (field != null)
            {
                field.alignment = TextAnchor.MiddleCenter;
                field.horizontalOverflow = HorizontalWrapMode.Wrap;
            }

            return field;
        }

        private static void Button(GUIManager gui, RectTransform parent, string text, Vector2 at, float wide, Action action)
        {
            Vector2 anchor = new Vector2(0.5f, 0.5f);
            GameObject created = gui.CreateButton(text, parent, anchor, anchor, at, wide, 34f);
            if (created == null)
            {
                return;
            }

            created.name = "mp_hudlayout_" + text;
            Button button = created.GetComponent<Button>();
            if (button != null)
            {
                // The action is wrapped in its own lambda so the button's listener calls it on
                // each click.
                button.onClick.AddListener(() => action());
            }
        }
    }
}
