using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace CysaRa.Content
{
    /// <summary>
    /// The outline materials, the time color, the caches kept per row, and the
    /// read of the game's own HUD rows.
    /// </summary>
    internal static partial class StatusList
    {
        /// <summary>
        /// Applied to the time text in Style; names are white.
        /// </summary>
        private static readonly Color TimeColor = new Color32(255, 214, 94, 255);

        // Cached so each source material is copied only once.
        private static readonly Dictionary<Material, Material> Outlines = new Dictionary<Material, Material>();

        /// <summary>
        /// Rows already styled for the compact layout; cleared when rows are destroyed or more than
        /// 64 pile up.
        /// </summary>
        private static readonly HashSet<RectTransform> Styled = new HashSet<RectTransform>();
        private static readonly Dictionary<RectTransform, Parts> PartsOf = new Dictionary<RectTransform, Parts>();
        /// <summary>
        /// Reused scratch list for destroyed keys, since the dictionary cannot be changed while
        /// being enumerated.
        /// </summary>
        private static readonly List<RectTransform> Gone = new List<RectTransform>();

        // The game's status effect rows.
        private static readonly AccessTools.FieldRef<Hud, List<RectTransform>> Shown =
            SafeAccess.FieldRef<Hud, List<RectTransform>>("m_statusEffects");

        /// <summary>
        /// What this mod has read out of a row's children, and the inputs of
        /// its last measure.
        /// </summary>
        private sealed class Parts
        {
            public TMP_Text First;
            // Whether the name and time texts have been looked for.
            public bool Looked;
            public TMP_Text Name;
            public TMP_Text Time;
            public Image Icon;
            /// <summary>
            /// Set false whenever the row is restyled or its texts are looked up again, forcing a
            /// fresh layout.
            /// </summary>
            public bool Measured;
            public string NameText;
            public string TimeText;
            public bool TimeOn;
            /// <summary>
            /// The row's width from the last measure.
            /// </summary>
            public float X;
            /// <summary>
            /// Whether the row was last drawn text-only; Plain and Measure both compare against it.
            /// </summary>
            public bool Bare;
        }
    }
}
