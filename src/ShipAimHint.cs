using System.Globalization;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    /// <summary>
    /// At the crossbow, what the harpoon ray the shooter is aiming would hit and how far away that is, green inside the 40 m
    /// the harpoon travels and soft red past it, so the range can be read off the screen instead of being guessed at between
    /// shots. Hidden whenever the ship weapons or ship combat are off, and in a headless process.
    /// </summary>
    [HarmonyLib.HarmonyPatch]
    internal static class ShipAimHint
    {
        private const float Every = 0.1f;
        /// <summary>
        /// The crossbow is found by comparing against this kind number.
        /// </summary>
        private const int CrossbowKind = 4;
        private const float ShotRange = 40f;
        private const float LookRange = 120f;

        private static readonly Color Near = new Color(0.56f, 0.82f, 0.56f);
        private static readonly Color Far = new Color(0.91f, 0.54f, 0.48f);

        private static Text _label;
        private static float _next;
        private static bool _failed;

        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPatch(typeof(Player), "Update")]
        private static void Tick(Player __instance)
        {
            if (__instance != Player.m_localPlayer) { return; }
            try
            {
                var gun = ShipCombat.Manned;
                // Every failed check hides the label at once, before the throttle below, so it
                // does not linger after leaving the crossbow.
                if (gun == null || gun.Kind != CrossbowKind || !ShipArms.On || !ShipCombat.On || gun.Owner == null
                    || GUIManager.IsHeadless()) { Hide(); return; }
                // Unscaled time keeps the tenth-of-a-second refresh going even when game time is
                // slowed or paused.
                if (Time.unscaledTime < _next) { return; }
                _next = Time.unscaledTime + Every;
                var aim = ShipCombat.AimDirection(__instance);
                // Looks out to 120 m, three times the shot range, so a target past reach is shown
                // in red instead of as nothing.
                var point = ShipArms.AimPoint(gun, __instance, aim, LookRange, out var hit);
                var label = Label();
                if (label == null) { return; }
                if (hit == null)
                {
                    // Nothing within the range at all: a shot would carry and land nowhere, which reads better than an empty line.
                    label.text = Loc.T("shiparms_aim_none", Mathf.RoundToInt(ShotRange));
                    label.color = Far;
                }
                else
                {
                    // Measured from the muzzle, not the player, because that is where the harpoon
                    // starts.
                    var reach = Vector3.Distance(ShipArms.Muzzle(gun, aim), point);
                    var inRange = reach <= ShotRange;
                    label.text = Loc.T(inRange ? "shiparms_aim_in" : "shiparms_aim_out",
                        Mathf.RoundToInt(reach).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(ShotRange));
                    label.color = inRange ? Near : Far;
                }
                label.gameObject.SetActive(true);
            }
            catch (System.Exception ex)
            {
                // After a failure the label hides on every later failure, but only the first is
                // logged.
                Hide();
                if (_failed) { return; }
                _failed = true;
                Plugin.Log.LogWarning("The harpoon range hint tripped up and stays hidden. " + ex.Message);
            }
        }

        private static Text Label()
        {
            if (_label != null) { return _label; }
            // Returns null until the GUI front layer exists, so the label is built on a later
            // tick.
            if (GUIManager.CustomGUIFront == null) { return null; }
            // Just below the middle of the screen.
            _label = ArmourPaintPanel.Label((RectTransform)GUIManager.CustomGUIFront.transform, "", 17, Near, TextAnchor.MiddleCenter, false);
            _label.raycastTarget = false;
            _label.horizontalOverflow = HorizontalWrapMode.Overflow;
            var r = _label.rectTransform;
            r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
            r.pivot = new Vector2(0.5f, 0.5f);
            r.sizeDelta = new Vector2(320f, 26f);
            // Centred and 46 units below the middle, clear of the crosshair.
            r.anchoredPosition = new Vector2(0f, -46f);
            return _label;
        }

        private static void Hide()
        {
            if (_label != null && _label.gameObject.activeSelf) { _label.gameObject.SetActive(false); }
        }
    }
}
