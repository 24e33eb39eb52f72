using BepInEx.Logging;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    /// <summary>
    /// The ship's health, as a bar on the HUD under the top centre, for the ship the local player is at
    /// the helm of or standing on.
    ///
    /// It is built once on the HUD and switched on and off, never removed. It shows the share of the
    /// ship's life that is left as the width and colour of its fill, with the ship's name, that share as
    /// a figure and the number of holes written over it.
    /// </summary>
    internal static class ShipHullBar
    {
        /// <summary>
        /// Width of both the frame and a full fill, in HUD units. The fill is this times the shown
        /// share, so at a share of 0.5 it is 120 wide.
        /// </summary>
        private const float Width = 240f;
        private const float Height = 9f;

        private static GameObject _bar;
        private static RectTransform _rect;
        private static RectTransform _fill;
        private static Image _fillImage;
        private static Text _text;
        private static string _shownText;
        /// <summary>
        /// Below zero means nothing has been shown since the bar was built, so the next tick snaps
        /// the fill straight to the ship's share.
        /// </summary>
        private static float _shownShare = -1f;
        /// <summary>
        /// The ship the fill last followed. Hide clears it, so coming back to the same ship after
        /// the bar was off also snaps rather than slides.
        /// </summary>
        private static Ship _last;
        /// <summary>
        /// Set once and never cleared, so a fault that repeats every frame is logged only the first
        /// time.
        /// </summary>
        private static bool _toldTrouble;

        /// <summary>
        /// Its layout rectangle, for the layout editor. Null before it has been built.
        /// </summary>
        internal static RectTransform LayoutRect => _bar != null ? _rect : null;

        /// <summary>
        /// Called each frame on the HUD Update. Builds the bar the first time it is needed, and once the
        /// bar exists switches it on or off as the ship at the helm comes and goes, and fills it to the
        /// ship's health.
        /// </summary>
        internal static void Tick(Hud hud)
        {
            try
            {
                // The ship the local player is at the helm of, or failing that one they are standing on.
                Player player = Player.m_localPlayer;
                Ship ship = player != null && !player.IsDead()
                    ? player.GetControlledShip() ?? player.GetStandingOnShip()
                    : null;

                // Shown while there is a ship to read, and while the layout editor is open, so the bar
                // can be put where it should go even with no ship in reach. Not on a headless server,
                // where there is no HUD at all.
                bool editing = HudLayoutEditor.IsOpen;
                if (!ShipHull.LooksOn || hud == null || GUIManager.IsHeadless() || Hud.IsUserHidden()
                    || (ship == null && !editing))
                {
                    Hide();
                    return;
                }

                if (_bar == null)
                {
                    Build(hud);
                    // Build leaves the bar unmade when the HUD has no root yet. The next frame
                    // tries again.
                    if (_bar == null)
                    {
                        return;
                    }
                }

                if (!_bar.activeSelf)
                {
                    _bar.SetActive(true);
                }

                // With no ship, which only happens while the layout editor is open, the bar shows
                // full.
                float share = ship != null ? ShipHull.Share(ship) : 1f;
                if (ship != _last || _shownShare < 0f)
                {
                    // A new ship, or the first fill: snap to it rather than sliding from the last one.
                    _last = ship;
                    _shownShare = share;
                }

                // The fill slides toward the real share at 0.8 of the full width per second, so a
                // drop from 1.0 to 0.6 takes half a second. The colour and the figure follow the
                // real share at once.
                _shownShare = Mathf.MoveTowards(_shownShare, share, Time.deltaTime * 0.8f);

                // The fill grows from the left, and its colour follows the share that is left.
                _fill.sizeDelta = new Vector2(Width * _shownShare, Height);
                // The colour is taken from the real share, not the sliding one, so it changes as
                // soon as the hit lands.
                _fillImage.color = ShipHull.Colour(share);

                // The name and the share of it left, and its holes where there are any. The editor's
                // example name shows while there is no ship to show. Set only when it changes.
                string text = (ship != null ? ShipHull.Name(ship) : Loc.T("shiphull_ship"))
                    + "  " + Mathf.CeilToInt(share * 100f) + "%";
                // Minus one stands for no ship, and the holes part is only added when the count is
                // above zero.
                int holes = ship != null ? ShipHull.Holes(ship) : -1;
                if (holes > 0)
                {
                    text += "  " + Loc.T("shiphull_holes", holes);
                }

                // Writing the same string every frame would make the text rebuild its layout each
                // time, so it is only written when it differs.
                if (text != _shownText && _text != null)
                {
                    _shownText = text;
                    _text.text = text;
                }
            }
            catch (System.Exception ex)
            {
                // This runs every frame. If it comes off the rails it hides itself, and says so once in
                // the log.
                Hide();
                if (!_toldTrouble)
                {
                    _toldTrouble = true;
                    Plugin.Log.LogWarning("The ship health bar stumbled and hid itself. " + ex);
                }
            }
        }

        /// <summary>
        /// Take the bar off. It stays built, so it is there again the next time there is a ship to
        /// read.
        /// </summary>
        private static void Hide()
        {
            // Forgetting the ship makes the next showing snap to its share instead of sliding from
            // whatever was shown before.
            _last = null;
            if (_bar != null && _bar.activeSelf)
            {
                _bar.SetActive(false);
            }
        }

        /// <summary>
        /// Build the bar: a frame under the top centre of the HUD, a fill that grows from its left, and a
        /// line of text over it, on the HUD's own root.
        /// </summary>
        private static void Build(Hud hud)
        {
            GUIManager gui = GUIManager.Instance;
            if (hud.m_rootObject == null || gui == null)
            {
                // No HUD yet. The bar is built the first time there is one to put it on.
                return;
            }

            _bar = new GameObject("MP_ShipHullBar", typeof(RectTransform));
            _bar.transform.SetParent(hud.m_rootObject.transform, false);
            _rect = _bar.GetComponent<RectTransform>();

            _rect.anchorMin = _rect.anchorMax = new Vector2(0.5f, 1f);
            _rect.pivot = new Vector2(0.5f, 0.5f);
            _rect.sizeDelta = new Vector2(Width, Height);
            // 150 units down from the top edge, centred across the screen. The layout editor can
            // move it from here.
            _rect.anchoredPosition = new Vector2(0f, -150f);

            Image frame = _bar.AddComponent<Image>();
            frame.color = new Color(0f, 0f, 0f, 0.6f);
            frame.raycastTarget = false;

            GameObject fillObj = new("Fill", typeof(RectTransform));
            fillObj.transform.SetParent(_bar.transform, false);
            _fill = fillObj.GetComponent<RectTransform>();

            // Anchored to its left edge, so it grows from there to the right.
            _fill.anchorMin = new Vector2(0f, 0.5f);
            _fill.anchorMax = new Vector2(0f, 0.5f);
            _fill.pivot = new Vector2(0f, 0.5f);
            // Starts at full width. The first tick sets the real width.
            _fill.sizeDelta = new Vector2(Width, Height);
            _fill.anchoredPosition = Vector2.zero;

            _fillImage = fillObj.AddComponent<Image>();
            _fillImage.raycastTarget = false;

            // Above the bar's centre, in Valheim's serif and beige, outlined so the figure stays
            // readable over whatever lies behind it.
            Vector2 centre = new Vector2(0.5f, 0.5f);
            GameObject textObj = gui.CreateText(
                "",
                _bar.transform,
                centre,
                centre,
                new Vector2(0f, 14f),
                gui.AveriaSerif,
                15,
                gui.ValheimBeige,
                true,
                Color.black,
                320f,
                24f,
                false);
            _text = textObj != null ? textObj.GetComponent<Text>() : null;
            if (_text != null)
            {
                _text.alignment = TextAnchor.MiddleCenter;
                _text.raycastTarget = false;

                // A long name and its holes can be wider than the text box, and would otherwise wrap onto
                // a second line.
                _text.horizontalOverflow = HorizontalWrapMode.Overflow;
            }

            // A rebuilt bar has empty text, so this forces the first tick to write the text and
            // snap the fill.
            _shownText = null;
            _shownShare = -1f;
        }
    }
}
