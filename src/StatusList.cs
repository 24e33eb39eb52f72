using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Logger = Jotunn.Logger;

namespace CysaRa.Content
{
    /// <summary>
    /// Turns the status effect HUD icons into a single-file list.
    ///
    /// Each row is rebuilt as one horizontal line — icon and name on the
    /// left, the time on the right — and the rows are sorted by time left.
    ///
    /// When the option is off or stepped aside, rows this layout shaped are
    /// dropped once so the game rebuilds them, and the game's own rows only
    /// get room for their names.
    /// </summary>
    [HarmonyPatch]
    internal static partial class StatusList
    {
        internal static PlayerOption<bool> Compact;
        internal static PlayerOption<bool> TextOnly;
        internal static ConfigEntry<float> IconSize;
        internal static ConfigEntry<string> Hidden;

        /// <summary>
        /// Key under which this feature can be stepped aside; CompactOn treats that the same as the
        /// option being off.
        /// </summary>
        internal const string AsideKey = "1 - Quality of Life/Compact status effects";

        /// <summary>
        /// Row height before scaling; each row is placed Row * Size below the previous one, so 0.75
        /// gives 30 units.
        /// </summary>
        private const float Row = 40f;
        private const float Icon = 30f;
        private const float Gap = 7f;

        // Space between the name's right edge and the time.
        private const float TimeGap = 8f;

        private const float NameFont = 22f;
        private const float TimeFont = 25f;
        private const float NameMost = 340f;

        // Timed effects with less than this left flash.
        private const float FlashSeconds = 10f;

        // Config input is materialized once per edit.
        private static string _hiddenFrom;
        private static bool _shaped;

        /// <summary>
        /// False when the option is unset, turned off or stepped aside, which is what Shape uses to
        /// decide between restoring and shaping.
        /// </summary>
        private static bool CompactOn
        {
            get { return Compact != null && Compact.Value && !StepAside.IsAside(AsideKey); }
        }

        private static bool Bare
        {
            get { return TextOnly != null && TextOnly.Value; }
        }

        private static float Size
        {
            // Without a config entry the scale is 0.75; a configured value is kept in 0.5..1.5, so
            // 3 becomes 1.5.
            get
            {
                if (IconSize == null) return 0.75f;

                return Mathf.Clamp(IconSize.Value, 0.5f, 1.5f);
            }
        }

        // Keyed by the rect. Past 64 entries destroyed rows are shed first,
        // and everything if that is not enough.
        private static Parts PartsFor(RectTransform rect)
        {
            Parts parts;
            if (PartsOf.TryGetValue(rect, out parts)) return parts;

            // Destroyed Unity objects compare equal to null, so those keys can be found and
            // removed here without touching live rows.
            if (PartsOf.Count > 64)
            {
                Gone.Clear();
                foreach (RectTransform key in PartsOf.Keys)
                {
                    if (key == null) Gone.Add(key);
                }

                foreach (RectTransform key in Gone) PartsOf.Remove(key);

                Gone.Clear();
                // Live rows still above the limit lose all their cached parts; they are rebuilt
                // from the hierarchy on the next lookup.
                if (PartsOf.Count > 64) PartsOf.Clear();
            }

            parts = new Parts();
            PartsOf[rect] = parts;

            return parts;
        }

        // The first text child of the row; it is remembered only when it is
        // not the time text.
        private static TMP_Text FirstText(RectTransform rect)
        {
            Parts parts = PartsFor(rect);
            // A cached text that has gone inactive is looked up again rather than trusted.
            if (parts.First != null && parts.First.gameObject.activeInHierarchy) return parts.First;

            TMP_Text found = rect.GetComponentInChildren<TMP_Text>();
            // The time text is returned to the caller but not cached, so the next call searches
            // again.
            parts.First = found != null && found.gameObject.name != "TimeText" ? found : null;

            return found;
        }
    }
}
