using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class PortalMapPick
    {
        internal static PlayerOption<bool> Enabled;

        private static readonly System.Func<Minimap, Minimap.PinData> ClosestPin =
            SafeAccess.Call<System.Func<Minimap, Minimap.PinData>>(typeof(Minimap), "GetClosestPinToCursor");

        /// <summary>True while the next click on the real map should be read as a choice between
        /// portals rather than a pin.</summary>
        private static bool _picking;

        /// <summary>True while the map mode is being changed from here, so that change is not
        /// read as the player leaving the map.</summary>
        private static bool _switching;

        private static bool On => Enabled != null && Enabled.Value;

        internal static void AddButton(GameObject panel, int portals)
        {
            _picking = false;
            // Any earlier pick is cancelled first, so a panel opened without the button never
            // carries a stale pick.
            if (!On || panel == null || portals == 0 || GUIManager.Instance == null || ClosestPin == null)
            {
                return;
            }

            // The panel's last child is moved right to make room for the new button, which goes to
            // the left of the panel's bottom centre.
            var close = (panel.transform.childCount > 0 ? panel.transform.GetChild(panel.transform.childCount - 1) : null) as RectTransform;
            if (close != null)
            {
                close.anchoredPosition = new Vector2(100f, close.anchoredPosition.y);
            }

            var below = new Vector2(0.5f, 0f);
            GUIManager.Instance
                .CreateButton(Loc.T("im_portal_on_map"), panel.transform, below, below,
                    new Vector2(-100f, 44f), 180f, 42f)
                .GetComponent<Button>()
                ?.onClick.AddListener(Start);
        }

        private static void Start()
        {
            var panel = PortalPicker.Panel;
            var minimap = Minimap.instance;
            if (panel == null || minimap == null)
            {
                return;
            }

            // The panel is hidden and input released so the map can take the click.
            panel.SetActive(false);
            GUIManager.BlockInput(false);
            _picking = true;
            // Setting the mode from here also runs AfterMode; the flag stops that from reading it
            // as the map being left, and finally clears it even if the call throws.
            _switching = true;
            try
            {
                minimap.SetMapMode(Minimap.MapMode.Large);
            }
            finally
            {
                _switching = false;
            }
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Loc.T("im_portal_click_mark"));
        }

        /// <summary>Reads the click before the map's own handler does, when the click is on one
        /// of the portal markers made here; any other click passes on untouched.</summary>
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.OnMapLeftClick))]
        [HarmonyPrefix]
        private static bool BeforeClick(Minimap __instance)
        {
            if (!_picking)
            {
                return true;
            }

            // If the picker closed some other way, the pick is dropped and the click goes to the
            // map as usual.
            if (!PortalPicker.IsOpen)
            {
                _picking = false;
                return true;
            }

            var pin = ClosestPin != null ? ClosestPin(__instance) : null;
            // Only a marker that PortalPicker made for an entry is taken; any other click falls
            // through to the map's own handling.
            if (pin == null || !PortalPicker.PinEntries.TryGetValue(pin, out var entry))
            {
                return true;
            }

            _picking = false;
            _switching = true;
            try
            {
                // The mode is changed before GoTo, and returning false stops the map from also
                // treating the click as a pin.
                __instance.SetMapMode(Minimap.MapMode.Small);
            }
            finally
            {
                _switching = false;
            }
            PortalPicker.GoTo(entry);
            return false;
        }

        [HarmonyPatch(typeof(Minimap), nameof(Minimap.SetMapMode))]
        [HarmonyPostfix]
        private static void AfterMode(Minimap.MapMode mode)
        {
            if (!_picking || _switching || mode == Minimap.MapMode.Large)
            {
                return;
            }

            // Large shows the real map, which is where the pins were clicked; anything else
            // closes the map, and shows the panel again.
            _picking = false;
            var panel = PortalPicker.Panel;
            if (panel != null)
            {
                panel.SetActive(true);
                GUIManager.BlockInput(true);
            }
        }
    }
}
