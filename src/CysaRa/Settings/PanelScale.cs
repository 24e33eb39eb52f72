using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content;

/// <summary>
///     Scales a Midgard panel from how big the game is drawing its interface on this screen. A panel carries
///     one scale, its own localScale, applied when it is attached, and the panel is rechecked once a second
///     since the screen, the game's interface scale and the room around it can change at run time.
/// </summary>
internal static class PanelScale
{
    /// <summary>
    /// Shared buffer reused by Room, which is only safe because it runs on the main thread.
    /// </summary>
    private static readonly Vector3[] RoomCorners = new Vector3[4];

    // How many watched panels are enabled right now. SharpText does nothing while there are none, so every
    // other text in the game keeps its own sharpness.
    private static int _live;
    private static FieldInfo _guiScaleField;
    private static bool _guiScaleLooked;

    private sealed class Watch : MonoBehaviour
    {
        /// <summary>
        /// One timing slot counts every watched panel's Update together.
        /// </summary>
        private static readonly int UpdateTiming = Timing.Part("Watch.Update, every one of them");

        public Vector2 Design;
        public float Minimum;
        public Action<Vector2> Moved;
        private float _next;
        /// <summary>
        /// Starts at -1 so the first check never matches and always fits the panel.
        /// </summary>
        private float _last = -1f;
        private int _width;
        private int _height;
        private Vector2 _room;

        private void OnEnable()
        {
            _live++;
        }

        private void OnDisable()
        {
            _live--;
        }

        private void Update()
        {
            long slot = Timing.Begin();
            try
            {
                // Unscaled time, so the check keeps running while the game is paused.
                if (Time.unscaledTime < _next)
                {
                    return;
                }

                _next = Time.unscaledTime + 1f;
                RectTransform panel = transform as RectTransform;
                if (panel == null)
                {
                    return;
                }

                RectTransform parent = panel.parent as RectTransform;
                // A panel with no rectangle as parent measures a room of zero, which still counts
                // as a change when that parent appears.
                Vector2 room = parent != null ? parent.rect.size : Vector2.zero;

                // The multiplier can change without the screen changing, so it is recomputed every check.
                float wanted = Multiplier(panel);
                // Refits only when the multiplier, screen size or parent's room changed since the
                // last fit.
                if (Mathf.Abs(wanted - _last) < 0.001f
                    && Screen.width == _width
                    && Screen.height == _height
                    && room == _room)
                {
                    return;
                }

                _last = wanted;
                _width = Screen.width;
                _height = Screen.height;
                _room = room;
                Fit(panel, Design, Minimum, Moved);
            }
            finally
            {
                Timing.Add(UpdateTiming, slot);
            }
        }
    }

    /// <summary>
    ///     Fits <paramref name="panel"/> now and keeps it fitted, rechecking once a second.
    /// </summary>
    internal static void Attach(RectTransform panel, Vector2 design, float minimum = 0.3f, Action<Vector2> moved = null)
    {
        if (panel == null)
        {
            return;
        }

        Watch watch = panel.GetComponent<Watch>();
        if (watch == null)
        {
            // Reused if already there, so attaching a panel again only updates its settings and
            // never adds a second watcher.
            watch = panel.gameObject.AddComponent<Watch>();
        }

        watch.Design = design;
        watch.Minimum = minimum;
        watch.Moved = moved;
        Fit(panel, design, minimum, moved);
    }

    /// <summary>
    ///     The scale for a panel: the screen height against 1080 pixels times the game's own GUI scale,
    ///     divided by the scale factor of the canvas the panel sits under, clamped between 1 and 3. A
    ///     configured value above 0 overrides it, clamped between 0.25 and 3.
    /// </summary>
    internal static float Multiplier(Transform window)
    {
        float forced = Plugin.PanelScaleSetting != null ? Plugin.PanelScaleSetting.Value : 0f;
        if (forced > 0f)
        {
            return Mathf.Clamp(forced, 0.25f, 3f);
        }

        // A 1440 pixel high screen with GUI scale 1 draws at 1.33; screens under 1080 count as 1.
        float drawn = Mathf.Clamp(Screen.height / 1080f, 1f, 3f) * GameGuiScale();
        Canvas shrink = window != null && window.parent != null ? window.parent.GetComponentInParent<Canvas>() : null;
        // Dividing out the canvas's own scale stops the panel being enlarged twice; a factor at or
        // under 0.01 is treated as 1.
        float under = shrink != null && shrink.scaleFactor > 0.01f ? shrink.scaleFactor : 1f;
        return Mathf.Clamp(drawn / under, 1f, 3f);
    }

    /// <summary>
    ///     The game's own <c>GuiScaler.m_largeGuiScale</c>, read by reflection, or 1 when it cannot be read.
    /// </summary>
    private static float GameGuiScale()
    {
        // The lookup runs once; a missing type or field stays null and every later call returns 1.
        if (!_guiScaleLooked)
        {
            _guiScaleLooked = true;
            Type type = AccessTools.TypeByName("GuiScaler");
            _guiScaleField = type != null ? AccessTools.Field(type, "m_largeGuiScale") : null;
        }

        if (_guiScaleField != null)
        {
            try
            {
                float value = (float)_guiScaleField.GetValue(null);
                if (value > 0.01f)
                {
                    return value;
                }
            }
            catch (Exception)
            {
                // A value that will not read back falls back to 1 below.
            }
        }

        return 1f;
    }

    /// <summary>
    ///     The scale <paramref name="panel"/> should have: <see cref="Multiplier"/>, capped so the design fits
    ///     inside its parent with a margin, but never below <paramref name="minimum"/>.
    /// </summary>
    internal static float Wanted(RectTransform panel, Vector2 design, float minimum)
    {
        float scale = Multiplier(panel);
        RectTransform parent = panel != null ? panel.parent as RectTransform : null;
        if (parent != null && design.x > 1f && design.y > 1f)
        {
            Vector2 room = parent.rect.size;
            if (room.x > 1f && room.y > 1f)
            {
                // Keeps 12 pixels clear on each side: a 800 by 600 design in a 1000 by 700 room
                // fits up to about 1.13.
                float fits = Mathf.Min((room.x - 24f) / design.x, (room.y - 24f) / design.y);
                // Minimum wins over the fit, so a panel may still spill over a very small room,
                // which KeepOnScreen then centres.
                scale = Mathf.Max(minimum, Mathf.Min(scale, fits));
            }
        }

        return scale;
    }

    /// <summary>
    ///     Scales <paramref name="panel"/> once to <paramref name="scale"/> and refreshes its text.
    /// </summary>
    internal static void Rescale(RectTransform panel, float scale)
    {
        if (panel == null || scale <= 0.01f)
        {
            return;
        }

        panel.localScale = new Vector3(scale, scale, 1f);
        Sharpen(panel);
    }

    /// <summary>
    ///     Sets <paramref name="panel"/>'s scale to <see cref="Wanted"/>, refreshes its text when the scale
    ///     changed, and keeps it inside its parent.
    /// </summary>
    private static void Fit(RectTransform panel, Vector2 design, float minimum, Action<Vector2> moved)
    {
        float wanted = Wanted(panel, design, minimum);
        RectTransform parent = panel.parent as RectTransform;
        bool container = parent != null && design.x > 1f && design.y > 1f;
        // Text is only regenerated on a real change, since it costs a rebuild of every text in the
        // panel.
        bool changed = Mathf.Abs(panel.localScale.x - wanted) > 0.0001f
            || Mathf.Abs(panel.localScale.y - wanted) > 0.0001f;

        panel.localScale = new Vector3(wanted, wanted, 1f);
        if (changed)
        {
            Sharpen(panel);
        }

        if (container)
        {
            KeepOnScreen(panel, moved);
        }
    }

    // The product of the scales of the watched panels above a text, at most eight deep, so the text can be
    // rasterised at the size it is actually drawn.
    private static float TextScale(Transform start)
    {
        float scale = 1f;
        Watch watcher = start.GetComponentInParent<Watch>(true);
        // Each watched panel's scale multiplies in, so a panel inside a panel at 2 and 1.5 renders
        // text at 3.
        for (int depth = 0; watcher != null && depth < 8; depth++)
        {
            float x = watcher.transform.localScale.x;
            if (x > 0.01f)
            {
                scale *= x;
            }

            Transform parent = watcher.transform.parent;
            watcher = parent != null ? parent.GetComponentInParent<Watch>(true) : null;
        }

        // Kept between 0.1 and 9 whatever the chain gives.
        return Mathf.Clamp(scale, 0.1f, 9f);
    }

    /// <summary>
    ///     Marks every text in <paramref name="panel"/> dirty so it is generated again at the new scale.
    /// </summary>
    private static void Sharpen(RectTransform panel)
    {
        Text[] texts = panel.GetComponentsInChildren<Text>(true);
        for (int i = 0; i < texts.Length; i++)
        {
        if (texts[i] != null)
        {
            texts[i].SetAllDirty();
        }
        }
    }

    /// <summary>
    ///     The part of <paramref name="parent"/>'s own rectangle that lies inside the root canvas, in
    ///     <paramref name="parent"/>'s coordinates, or the whole rectangle when that cannot be worked out.
    /// </summary>
    internal static Rect Room(RectTransform parent)
    {
        Rect free = parent != null ? parent.rect : new Rect();
        Canvas own = parent != null ? parent.GetComponentInParent<Canvas>() : null;
        RectTransform root = own != null && own.rootCanvas != null ? own.rootCanvas.transform as RectTransform : null;
        // With no root canvas, or the parent being the root, the whole parent rectangle is the
        // room.
        if (root == null || root == parent)
        {
            return free;
        }

        Vector3[] corners = RoomCorners;
        root.GetWorldCorners(corners);
        Vector2 low = parent.InverseTransformPoint(corners[0]);
        Vector2 high = parent.InverseTransformPoint(corners[2]);
        // Min and max of both corners are taken so a flipped or rotated parent still gives a
        // proper rectangle, clipped to the parent's own.
        float left = Mathf.Max(free.xMin, Mathf.Min(low.x, high.x));
        float right = Mathf.Min(free.xMax, Mathf.Max(low.x, high.x));
        float bottom = Mathf.Max(free.yMin, Mathf.Min(low.y, high.y));
        float top = Mathf.Min(free.yMax, Mathf.Max(low.y, high.y));

        // An overlap under a pixel falls back to the whole rectangle.
        if (right - left < 1f || top - bottom < 1f)
        {
            return free;
        }

        return Rect.MinMaxRect(left, bottom, right, top);
    }

    /// <summary>
    ///     Moves the panel so its drawn rectangle fits inside <see cref="Room"/> with a small margin: pushed
    ///     back in along whichever axis it has gone over, and centred along an axis it is wider than the room.
    ///     Works in the parent's coordinates, which do not follow the panel's own scale. Reports the new
    ///     position to <paramref name="moved"/> when it moved.
    /// </summary>
    internal static void KeepOnScreen(RectTransform panel, Action<Vector2> moved = null)
    {
        RectTransform parent = panel != null ? panel.parent as RectTransform : null;
        if (parent == null)
        {
            return;
        }

        Rect room = Room(parent);
        if (room.width <= 1f || room.height <= 1f)
        {
            return;
        }

        // A fresh array, not RoomCorners, because Room fills that one during this same call.
        Vector3[] corners = new Vector3[4];
        panel.GetWorldCorners(corners);
        Vector2 low = parent.InverseTransformPoint(corners[0]);
        Vector2 high = parent.InverseTransformPoint(corners[2]);
        Vector2 shift = Vector2.zero;
        const float margin = 8f;
        shift.x = Shift(low.x, high.x, room.xMin + margin, room.xMax - margin);
        shift.y = Shift(low.y, high.y, room.yMin + margin, room.yMax - margin);

        if (shift != Vector2.zero)
        {
            panel.anchoredPosition += shift;
            moved?.Invoke(panel.anchoredPosition);
        }
    }

    private static float Shift(float low, float high, float min, float max)
    {
        if (high - low > max - min)
        {
            // Too big for the room: centred instead, so both edges stick out equally.
            return (min + max) * 0.5f - (low + high) * 0.5f;
        }

        if (low < min)
        {
            return min - low;
        }

        // A panel that fits is pushed in by its overshoot only, so one that is already inside
        // never moves.
        return high > max ? max - high : 0f;
    }

    /// <summary>
    ///     Raises the pixels per unit of dynamic-font text inside a watched panel by the panel's scale, so it
    ///     stays sharp. While no watched panel is enabled the getter's result is left unchanged.
    /// </summary>
    [HarmonyPatch(typeof(Text), "pixelsPerUnit", MethodType.Getter)]
    private static class SharpText
    {
        private static void Postfix(Text __instance, ref float __result)
        {
            // Leaves every other text in the game untouched while no watched panel is enabled.
            if (_live <= 0 || __instance == null)
            {
                return;
            }

            Font faces = __instance.font;
            // Bitmap fonts are skipped; only dynamic fonts can be rasterised at a larger size.
            if (faces != null && !faces.dynamic)
            {
                return;
            }

            if (__instance.canvas == null)
            {
                return;
            }

            float scale = TextScale(__instance.transform);
            // Near 1 the result is left as the game computed it.
            if (Mathf.Abs(scale - 1f) > 0.001f)
            {
                __result *= scale;
            }
        }
    }
}
