using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// <para>Moves the status effect icon row out from under the small minimap. Once a
    /// frame, after Hud.Update, it measures the map and the live icons in the row's own
    /// parent and shifts the row so that it sits beside and below the map. When the
    /// feature is turned off, the row goes back to where it was before it was moved.</para>
    /// </summary>
    [HarmonyPatch]
    internal static class StatusFollow
    {
        /// <summary>
        /// Null until the option is registered, which counts as off.
        /// </summary>
        internal static PlayerOption<bool> Enabled;

        /// <summary>The space kept between the bottom of the map and the top of the row.</summary>
        private const float Gap = 10f;

        /// <summary>
        /// Null when the field cannot be found; Follow then does nothing.
        /// </summary>
        private static readonly AccessTools.FieldRef<Hud, List<RectTransform>> Rows =
            SafeAccess.FieldRef<Hud, List<RectTransform>>("m_statusEffects");

        /// <summary>The status effect root last seen.</summary>
        private static RectTransform _root;

        /// <summary>Where it sat before we moved it, to go back to when the feature is turned off.</summary>
        private static Vector2 _home;

        /// <summary>Whether a remembered <see cref="_home"/> is ours and still meaningful.</summary>
        private static bool _moved;

        /// <summary>
        /// Limits the failure warning to a single log line for the whole session.
        /// </summary>
        private static bool _warned;

        /// <summary>
        /// Shared scratch buffer for GetWorldCorners, filled anew by each call.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];

        private static bool On { get { return Enabled != null && Enabled.Value && !Enabled.Aside; } }

        /// <summary>
        /// <para>Runs last after Hud.Update; a failure is logged once and leaves the icons
        /// where they are.</para>
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(Hud), "Update")]
        private static void AfterHud(Hud __instance)
        {
            try
            {
                Follow(__instance);
            }
            catch (System.Exception e)
            {
                // Later failures are ignored silently once the warning has been logged.
                if (_warned) return;
                _warned = true;
                Plugin.Log.LogWarning("Status icons follow the minimap tripped up and leaves the icons where they are: " + e.Message);
            }
        }

        /// <summary>
        /// <para>The drag offset HudLayout holds for the row when it manages this root;
        /// zero otherwise.</para>
        /// </summary>
        private static Vector2 Nudge()
        {
            var mover = HudLayout.Found("status");
            // The offset only counts when HudLayout's "status" mover drives this same root;
            // another rect's offset must not be subtracted.
            if (mover == null || mover.Rect != _root) return Vector2.zero;
            return mover.Offset;
        }

        private static void Follow(Hud hud)
        {
            RectTransform root = hud != null ? hud.m_statusEffectListRoot : null;
            // Checked before the On test so a replaced root is never restored to a position taken
            // from the old one.
            if (root != _root)
            {
                // A new root; what we moved before is not something to undo any more.
                _root = root;
                _moved = false;
            }
            // Turning the feature off restores the row once; _moved stops later frames from
            // writing again.
            if (!On)
            {
                Restore();
                return;
            }
            // Nothing moves unless the small minimap is showing, so the large map or a hidden map
            // leaves the row alone.
            if (root == null || !root.gameObject.activeInHierarchy || Rows == null) return;

            var parent = root.parent as RectTransform;
            Minimap map = Minimap.instance;
            if (parent == null || map == null || map.m_mode != Minimap.MapMode.Small ||
                map.m_smallRoot == null || !map.m_smallRoot.activeInHierarchy) return;
            var mapRect = map.m_smallRoot.transform as RectTransform;
            if (mapRect == null) return;

            List<RectTransform> rows = Rows(hud);
            Vector2 rowsLow, rowsHigh;
            // With no live icons there is nothing to measure, and the row stays put.
            if (rows == null || !Box(rows, parent, out rowsLow, out rowsHigh)) return;

            mapRect.GetWorldCorners(Corners);
            // Corner 0 is bottom-left and 2 is top-right; min and max keep the edges right even
            // under flips or rotation.
            var a = (Vector2)parent.InverseTransformPoint(Corners[0]);
            var b = (Vector2)parent.InverseTransformPoint(Corners[2]);
            float across, up;
            StatusFollowMath.Shift(Mathf.Min(a.x, b.x), Mathf.Max(a.x, b.x), Mathf.Min(a.y, b.y),
                rowsLow.x, rowsHigh.x, rowsHigh.y, parent.rect.center.x, Gap, out across, out up);
            // A shift of half a unit or less is skipped so the row does not jitter each frame.
            if (!StatusFollowMath.Worth(across, up)) return;

            var nudge = Nudge();
            if (!_moved)
            {
                _moved = true;
                // The home position is taken once, before the first move and without the HudLayout
                // offset, so Restore returns to the pre-move spot.
                _home = root.anchoredPosition - nudge;
            }
            root.anchoredPosition = root.anchoredPosition + new Vector2(across, up) - nudge;
        }

        /// <summary>The hull of the live icons in the row's parent; false when there are none.</summary>
        private static bool Box(List<RectTransform> rows, RectTransform parent, out Vector2 low, out Vector2 high)
        {
            // Starts inverted so the first corner seen sets both bounds.
            low = new Vector2(float.MaxValue, float.MaxValue);
            high = new Vector2(float.MinValue, float.MinValue);
            bool any = false;
            foreach (RectTransform row in rows)
            {
                // Inactive icons are left out so hidden effects do not stretch the hull.
                if (row == null || !row.gameObject.activeInHierarchy) continue;
                row.GetWorldCorners(Corners);
                for (int i = 0; i < 4; i++)
                {
                    var p = (Vector2)parent.InverseTransformPoint(Corners[i]);
                    low = Vector2.Min(low, p);
                    high = Vector2.Max(high, p);
                }
                any = true;
            }
            return any;
        }

        private static void Restore()
        {
            // Does nothing unless this code moved the current root.
            if (!_moved) return;
            _moved = false;
            if (_root != null) _root.anchoredPosition = _home;
        }
    }

    /// <summary>
    /// <para>The core of the status icon follow: by how much to move the row relative to
    /// the map. Plain floats, so that the rule can be checked without a Unity canvas.</para>
    /// </summary>
    internal static class StatusFollowMath
    {
        /// <summary>
        /// <para>Horizontally the row is lined up with the map's right edge when the map's
        /// centre is at or right of <paramref name="middle"/>, otherwise with its left edge.
        /// Vertically the row's top is put one <paramref name="gap"/> below the map's bottom.</para>
        /// </summary>
        internal static void Shift(float mapLeft, float mapRight, float mapBottom,
            float rowsLeft, float rowsRight, float rowsTop, float middle, float gap,
            out float across, out float up)
        {
            // Ties go right: a map centred exactly on the middle lines up by its right edge.
            bool map = (mapLeft + mapRight) * 0.5f >= middle;
            across = map ? mapRight - rowsRight : mapLeft - rowsLeft;
            // Parent space has y upward, so the row's top ends gap units under the map's bottom;
            // e.g. bottom 100, gap 10, top 130 gives -40.
            up = mapBottom - gap - rowsTop;
        }

        /// <summary>
        /// <para>Whether the move is large enough to be worth writing; tiny moves leave the
        /// row where it is.</para>
        /// </summary>
        internal static bool Worth(float across, float up)
        {
            // Squared length over 0.25 means the move is longer than 0.5 units.
            return across * across + up * up > 0.25f;
        }
    }
}
