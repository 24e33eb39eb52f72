using System;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    /// <summary>
    /// With the small map shown, the wheel zooms the small map instead of the camera: over the
    /// small map while the pointer is shown, or with the modifier key held otherwise.
    /// A camera zoom that still gets through while the key is held is logged.
    /// </summary>
    [HarmonyPatch]
    internal static class MinimapWheel
    {
        private const float Notch = 0.1f;

        // Most camera zooms this will log in one session.
        private const int MostLeaks = 3;

        private static bool _reading;
        private static int _frame = -1;
        private static bool _active;
        private static float _wheel;
        private static int _leaks;
        private static string _leakSaid;

        internal static PlayerOption<bool> Enabled;

        internal static ConfigEntry<KeyboardShortcut> Modifier;

        private static readonly AccessTools.FieldRef<GameCamera, float> Distance = SafeAccess.FieldRef<GameCamera, float>("m_distance");

        private static bool On
        {
            get { return Enabled != null && Enabled.Value; }
        }

        internal static bool Active()
        {
            // Decided once a frame: the camera, the map and the wheel patch all ask.
            int frame = Time.frameCount;
            // The result is kept for the rest of the frame, so every caller in one frame gets the
            // same answer.
            if (frame != _frame)
            {
                _frame = frame;
                _active = Compute();
            }
            return _active;
        }

        private static bool Compute()
        {
            if (!On) return false;
            Player player = Player.m_localPlayer;
            Minimap map = Minimap.instance;
            if (player == null || map == null || map.m_mode != Minimap.MapMode.Small) return false;
            if (map.m_smallRoot == null || !map.m_smallRoot.activeInHierarchy) return false;
            if (player.InPlaceMode() || Ui.Busy() || Hud.InRadial() || Hud.IsPieceSelectionVisible())
                return false;
            if (KeyActions.Typing() || CraftSearch.Typing) return false;

            // With the pointer shown it has to be over the small map; otherwise the key is held.
            if (Cursor.visible && Cursor.lockState != CursorLockMode.Locked)
                return Over(map);
            return Modifier != null && Shortcuts.Held(Modifier.Value);
        }

        private static bool Over(Minimap map)
        {
            RectTransform area = map.m_mapImageSmall != null
                ? map.m_mapImageSmall.rectTransform
                : map.m_smallRoot.transform as RectTransform;
            if (area == null) return false;
            Canvas canvas = area.GetComponentInParent<Canvas>();
            // A screen-space overlay canvas needs no camera for the point test; other modes use
            // the canvas camera.
            Camera camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            return RectTransformUtility.RectangleContainsScreenPoint(area, Input.mousePosition, camera);
        }

        // The camera reads the wheel through ZInput: it gets none while the wheel zooms the map.
        // This class's own reads are let through.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZInput), "Internal_GetMouseScrollWheel")]
        private static void KeepTheWheel(ref float __result)
        {
            // Reads from this class set _reading, so they still see the wheel while the camera
            // gets 0.
            if (!_reading && __result != 0f && Active()) __result = 0f;
        }

        // While the modifier key is held and the wheel turns, remember the camera distance so a
        // camera zoom that gets through can be noticed afterwards.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
        private static void WatchCamera(GameCamera __instance, out Watch __state)
        {
            __state = default(Watch);
            // Stops watching once the log limit is reached.
            if (!On || _leaks >= MostLeaks || __instance == null || Distance == null || Modifier == null)
                return;

            try
            {
                KeyCode key = Modifier.Value.MainKey;
                if (key == KeyCode.None || !Keys.Held(key)) return;

                // The flag lets this read see the real wheel, past the patch that zeroes it.
                _reading = true;
                try
                {
                    __state.Wheel = ZInput.GetMouseScrollWheel();
                }
                finally
                {
                    _reading = false;
                }
                if (__state.Wheel == 0f) return;

                __state.On = true;
                __state.Was = Distance(__instance);
                __state.Active = Active();
            }
            catch (Exception)
            {
                __state.On = false;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
        private static void CameraMoved(GameCamera __instance, Watch __state)
        {
            if (!__state.On || __instance == null || Distance == null) return;
            try
            {
                float now = Distance(__instance);
                // Changes under 0.001 count as no move.
                if (Mathf.Abs(now - __state.Was) < 0.001f) return;
                // Logged once per distinct set of reasons, and at most MostLeaks times.
                string said = Reasons(__state);
                if (said == _leakSaid) return;
                _leakSaid = said;
                _leaks++;
                Plugin.Log.LogWarning("Minimap wheel zoom: the camera moved from " + __state.Was.ToString("0.00")
                    + " to " + now.ToString("0.00") + " while the minimap key was held. "
                    + said + ". Logged at most " + MostLeaks + " times.");
            }
            catch (Exception)
            {
                // After an error, logging stops for the session.
                _leaks = MostLeaks;
            }
        }

        // The same reasons Active decides on, spelled out for the log when a zoom leaks.
        private static string Reasons(Watch watch)
        {
            Player player = Player.m_localPlayer;
            Minimap map = Minimap.instance;
            string mode = map == null ? "none" : map.m_mode.ToString();
            bool shown = map != null && map.m_smallRoot != null && map.m_smallRoot.activeInHierarchy;
            bool placing = player != null && player.InPlaceMode();
            bool typing = KeyActions.Typing() || CraftSearch.Typing;
            bool pointer = Cursor.visible && Cursor.lockState != CursorLockMode.Locked;
            bool held = Modifier != null && Shortcuts.Held(Modifier.Value);
            bool over = pointer && map != null && map.m_smallRoot != null && Over(map);
            return "Wheel zoom active " + watch.Active
                + ", wheel " + watch.Wheel.ToString("0.000")
                + ", map " + mode
                + ", small map shown " + shown
                + ", placing " + placing
                + ", a window open " + Ui.Busy()
                + ", radial " + Hud.InRadial()
                + ", build menu " + Hud.IsPieceSelectionVisible()
                + ", typing " + typing
                + ", pointer shown " + pointer
                + ", over the map " + over
                + ", key and modifiers match " + held;
        }

        // Each notch of the wheel zooms the small map in or out by half of its current zoom.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Minimap), "Update")]
        private static void Zoom(Minimap __instance)
        {
            if (__instance == null || !Active())
            {
                _wheel = 0f;
                return;
            }

            _reading = true;
            float turn;
            try
            {
                turn = ZInput.GetMouseScrollWheel();
            }
            finally
            {
                _reading = false;
            }
            _wheel += turn;
            // Turns build up until they pass one notch of 0.1, then reset; one notch in halves
            // SmallZoom, one out raises it by half, e.g. 0.2 goes to 0.1 or 0.3.
            if (_wheel >= Notch)
            {
                _wheel = 0f;
                __instance.SmallZoom -= __instance.SmallZoom * 0.5f;
                return;
            }
            if (_wheel <= -Notch)
            {
                _wheel = 0f;
                __instance.SmallZoom += __instance.SmallZoom * 0.5f;
            }
        }

        internal struct Watch
        {
            public bool On;
            public float Was;
            public bool Active;
            public float Wheel;
        }
    }
}
