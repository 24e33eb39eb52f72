/*
 * Draws a bow-draw progress bar on the HUD and takes over the game's timed removal of items left
 * on the ground. DrawBar builds its UI objects on the first Tick that wants them, then resizes and
 * recolours them on each call, and hides the bar when it is not wanted or when anything throws.
 * DroppedItemsPatches catches ItemDrop.TimedDestruction whenever DroppedItems.Active is true and
 * passes the drop to Decide. Decide waits out the configured minutes and then keeps, stores or
 * destroys the item. Both classes keep their state in static fields.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using BepInEx.Logging;

namespace CysaRa.Content
{
    internal static class DrawBar
    {
        private static readonly Color Back = new Color(0f, 0f, 0f, 0.6f);
        private static readonly Color Drawing = new Color(0.93f, 0.86f, 0.7f, 0.9f);
        private static readonly Color Full = new Color(1f, 0.78f, 0.25f, 1f);
        private static readonly Color Heavy = new Color(1f, 0.5f, 0.1f, 0.95f);
        private static readonly Color Frost = new Color(0.45f, 0.95f, 1f, 1f);
        private static readonly Color Mark = new Color(1f, 1f, 1f, 0.95f);

        private const float Width = 140f;
        private const float Height = 7f;
        private const float TickWidth = 2f;

        /// <summary>
        /// Player option; Wanted treats a missing option the same as off.
        /// </summary>
        internal static PlayerOption<bool> Shown;

        private static GameObject _bar;
        private static RectTransform _rect;
        private static RectTransform _fill;
        private static Image _fillImage;
        private static RectTransform _hold;
        private static RectTransform _lance;
        private static RectTransform _volley;
        /// <summary>
        /// Set by the first caught exception, so the warning is logged once while every later
        /// failure still hides the bar.
        /// </summary>
        private static bool _toldTrouble;

        /// <summary>
        /// Gives the rect only after the bar exists; Unity's overloaded null check also reports a
        /// destroyed bar as missing.
        /// </summary>
        internal static RectTransform LayoutRect => _bar != null ? _rect : null;

        private static bool Wanted(Player player)
        {
            if (Archery.Stood || Shown == null || !Shown.Value) return false;
            if (Plugin.WeaponReadoutEnabled == null || !Plugin.WeaponReadoutEnabled.Value) return false;
            if (player == null || player.IsDead() || Hud.IsUserHidden() || GUIManager.IsHeadless()) return false;
            // While the layout editor is open, the bar shows without a drawn bow, as long as the
            // checks above passed.
            if (HudLayoutEditor.IsOpen) return true;
            return !Ui.Busy() && player.IsDrawingBow();
        }

        internal static void Tick(Player player, Hud hud, float draw)
        {
            try
            {
                if (!Wanted(player) || hud == null)
                {
                    Hide();
                    return;
                }
                // A bar destroyed along with its HUD compares equal to null under Unity's
                // operator, so it is rebuilt here. If Build found no HUD root, the call gives up
                // and tries again on the next Tick.
                if (_bar == null)
                {
                    Build(hud);
                    if (_bar == null) return;
                }
                if (!_bar.activeSelf) _bar.SetActive(true);

                // The draw is clamped to 0..1 and the fill grows from the left edge, so a draw of
                // 0.5 gives a fill 70 wide out of 140.
                float portion = Mathf.Clamp01(draw);
                _fill.sizeDelta = new Vector2(Width * portion, Height);
                // Full draw takes the full colour first; below full, BowStrength.Heavy chooses
                // between the heavy and normal colours.
                _fillImage.color = portion >= 1f ? Full : BowStrength.Heavy(player) ? Heavy : Drawing;

                float marked, at, most;
                if (portion >= 1f && ZeroBow.HoldMarks(player, out marked, out at, out most))
                {
                    // Marks are scaled against the larger of the two positions, with a floor of
                    // 0.1 so the division never uses zero. Example: marked 1, at 2, most 4 gives
                    // full 4, a hold strip 35 wide, and ticks with left edges at 69 and 139.
                    float full = Mathf.Max(0.1f, Mathf.Max(at, most));
                    _hold.gameObject.SetActive(true);
                    _hold.sizeDelta = new Vector2(Width * Mathf.Clamp01(marked / full), Height);
                    Place(_lance, at, full);
                    Place(_volley, most, full);
                }
                else
                {
                    _hold.gameObject.SetActive(false);
                    _lance.gameObject.SetActive(false);
                    _volley.gameObject.SetActive(false);
                }
            }
            catch (Exception ex)
            {
                // Any failure hides the bar rather than letting the exception escape the HUD
                // update.
                Hide();
                if (!_toldTrouble)
                {
                    _toldTrouble = true;
                    Plugin.Log.LogWarning("The draw bar stumbled and hid itself. " + ex);
                }
            }
        }

        private static void Place(RectTransform tick, float at, float most)
        {
            // A negative position hides its tick; positions beyond most are clamped to the right
            // end of the bar.
            if (at < 0f)
            {
                tick.gameObject.SetActive(false);
                return;
            }
            tick.gameObject.SetActive(true);
            // Half the tick width is subtracted so the tick is centred on its point.
            tick.anchoredPosition = new Vector2(Width * Mathf.Clamp01(at / most) - TickWidth * 0.5f, 0f);
        }

        private static void Hide()
        {
            if (_bar != null && _bar.activeSelf) _bar.SetActive(false);
        }

        private static void Build(Hud hud)
        {
            // Without a HUD root nothing is created and _bar stays null, which Tick takes as a
            // reason to retry.
            if (hud.m_rootObject == null) return;

            _bar = new GameObject("MP_DrawBar", typeof(RectTransform));
            _bar.transform.SetParent(hud.m_rootObject.transform, false);

            _rect = _bar.GetComponent<RectTransform>();
            var middle = new Vector2(0.5f, 0.5f);
            _rect.anchorMin = middle;
            _rect.anchorMax = middle;
            _rect.pivot = middle;
            _rect.sizeDelta = new Vector2(Width, Height);
            _rect.anchoredPosition = new Vector2(0f, -38f);

            var back = _bar.AddComponent<Image>();
            back.color = Back;
            back.raycastTarget = false;

            _fill = Strip("Fill", Drawing, out _fillImage);

            Image image;
            _hold = Strip("Hold", Frost, out image);
            _lance = Strip("Lance", Mark, out image);
            // The ticks are taller than the bar so they stick out above and below it; all three
            // strips start hidden until Tick has marks to show.
            _lance.sizeDelta = new Vector2(TickWidth, Height + 6f);
            _volley = Strip("Volley", Frost, out image);
            _volley.sizeDelta = new Vector2(TickWidth + 1f, Height + 8f);
            _hold.gameObject.SetActive(false);
            _lance.gameObject.SetActive(false);
            _volley.gameObject.SetActive(false);
        }

        private static RectTransform Strip(string name, Color color, out Image image)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(_bar.transform, false);
            var rect = go.GetComponent<RectTransform>();
            // Anchor and pivot sit on the left edge at mid height, so sizeDelta.x stretches a
            // strip rightward from the bar's start and anchoredPosition.x counts from that edge.
            rect.anchorMin = new Vector2(0f, 0.5f);
            rect.anchorMax = new Vector2(0f, 0.5f);
            rect.pivot = new Vector2(0f, 0.5f);
            rect.sizeDelta = new Vector2(0f, Height);
            rect.anchoredPosition = Vector2.zero;
            image = go.AddComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return rect;
        }
    }

    internal static class DroppedItems
    {
        internal const int GameMinutes = 60;

        internal static Synced<int> VanishMinutes;
        internal static Synced<bool> SafePlaces;
        internal static Synced<bool> IntoChests;

        private const float PlayerNear = 25f;
        private const float GraveNear = 20f;
        private const float ChestReach = 10f;
        private const float GraveListEvery = 5f;

        /// <summary>
        /// Reflection handles; Active counts the feature as off if any one of them is null.
        /// </summary>
        private static readonly Func<ItemDrop, double> SinceSpawned =
            SafeAccess.Call<Func<ItemDrop, double>>(typeof(ItemDrop), "GetTimeSinceSpawned");
        private static readonly Func<ItemDrop, bool> InsideBase =
            SafeAccess.Call<Func<ItemDrop, bool>>(typeof(ItemDrop), "IsInsideBase");
        private static readonly AccessTools.FieldRef<ItemDrop, ZNetView> DropView =
            SafeAccess.FieldRef<ItemDrop, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<System.Collections.Generic.List<PrivateArea>> AllWards =
            SafeAccess.StaticFieldRef<System.Collections.Generic.List<PrivateArea>>(typeof(PrivateArea), "m_allAreas");
        private static readonly System.Collections.Generic.List<Vector3> Graves =
            new System.Collections.Generic.List<Vector3>();
        private static float _gravesAt = -100f;

        /// <summary>
        /// True only when the handles resolved and some setting differs from the game: a vanish
        /// time other than 60 minutes, or either toggle on. Otherwise the game's own
        /// TimedDestruction runs.
        /// </summary>
        internal static bool Active =>
            SinceSpawned != null && InsideBase != null && DropView != null &&
            (((VanishMinutes != null ? VanishMinutes.Value : GameMinutes) != GameMinutes)
                || (SafePlaces != null && SafePlaces.Value)
                || (IntoChests != null && IntoChests.Value));

        internal static void Decide(ItemDrop drop)
        {
            var view = DropView(drop);
            // Only the owner of the drop's network view decides; peers that do not own it leave
            // the item alone.
            if (view == null || !view.IsValid() || !view.IsOwner() || drop.m_itemData == null || drop.m_itemData.m_shared == null)
                return;

            // Negative minutes count as zero, and zero means the drop never vanishes through this
            // path.
            int minutes = Mathf.Max(0, VanishMinutes != null ? VanishMinutes.Value : GameMinutes);
            if (minutes == 0) return;

            // Minutes are compared as seconds, so 30 minutes waits until 1800 seconds after spawn.
            if (SinceSpawned(drop) < minutes * 60.0) return;

            var at = drop.transform.position;
            if (InsideBase(drop) || Player.IsPlayerInRange(at, PlayerNear) || drop.InTar() || drop.IsPiece()) return;

            // Keeping is checked before storing, so protected items stay where they lie. An item
            // that is neither kept nor stored is destroyed through its view.
            if (SafePlaces != null && SafePlaces.Value && Kept(drop, at)) return;
            if (IntoChests != null && IntoChests.Value && GroundStore.StoreNow(drop, at, ChestReach)) return;

            view.Destroy();
        }

        private static bool Kept(ItemDrop drop, Vector3 at)
        {
            var item = drop.m_itemData;

            // Crafted items, rarity-tiered items and items SupporterLegendaries accepts are kept
            // anywhere. Other items are kept only inside a player-base area, an enabled ward, or
            // near a tombstone.
            if (item.m_crafterID != 0 || !string.IsNullOrEmpty(item.m_crafterName)) return true;
            if (LootRarity.TierOf(item) > 0 || SupporterLegendaries.Is(item)) return true;
            if (EffectArea.IsPointInsideArea(at, EffectArea.Type.PlayerBase) != null) return true;
            if (InWard(at)) return true;
            return NearGrave(at);
        }

        private static bool InWard(Vector3 at)
        {
            var all = AllWards != null ? AllWards() : null;
            if (all == null) return false;
            foreach (var ward in all)
            {
                // Distance is measured on the ground plane only, and a ward in range counts only
                // if its ZDO says it is enabled.
                if (ward == null || Utils.DistanceXZ(ward.transform.position, at) >= ward.m_radius) continue;
                var view = ward.GetComponent<ZNetView>();
                var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                if (zdo != null && zdo.GetBool(ZDOVars.s_enabled)) return true;
            }
            return false;
        }

        private static bool NearGrave(Vector3 at)
        {
            // The tombstone list is rebuilt at most every five seconds of game time, so drops
            // checked close together share one scene-wide search; _gravesAt starts far back so the
            // first call fills it.
            if (Time.time - _gravesAt > GraveListEvery)
            {
                _gravesAt = Time.time;
                Graves.Clear();
                foreach (var stone in UnityEngine.Object.FindObjectsOfType<TombStone>())
                {
                    if (stone != null) Graves.Add(stone.transform.position);
                }
            }
            foreach (var grave in Graves)
            {
                if (Utils.DistanceXZ(grave, at) < GraveNear) return true;
            }
            return false;
        }
    }

    [HarmonyPatch]
    internal static class DroppedItemsPatches
    {
        [HarmonyPatch(typeof(ItemDrop), "TimedDestruction")]
        [HarmonyPrefix]
        private static bool OwnClock(ItemDrop __instance)
        {
            // Returning true lets the game's method run while the feature is idle. Otherwise the
            // original is skipped, even when Decide throws, and the error is only logged at debug
            // level.
            if (__instance == null || !DroppedItems.Active) return true;
            try
            {
                DroppedItems.Decide(__instance);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Could not decide whether a dropped item vanishes: " + ex.Message);
            }
            return false;
        }
    }
}
