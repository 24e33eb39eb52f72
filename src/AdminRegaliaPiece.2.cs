using System.Globalization;
using HarmonyLib;
using Jotunn;
using UnityEngine;

namespace CysaRa.Content
{
    // One piece of the head admin's regalia, and the line that says what it adds.
    internal sealed class AdminRegaliaPiece
    {
        // "crown", "robe", "boots" or "cape": which piece this is, so the effects list can say
        // what it adds.
        internal string Piece = "crown";
        /// <summary>
        /// A multiplier; 1.25 is shown as 25 on the boots line.
        /// </summary>
        internal float Run = 1.25f;
        /// <summary>
        /// Shown rounded to a whole number on the cape line; 14 shows as 14.
        /// </summary>
        internal float Light = 14f;

        internal string Describe()
        {
            // Anything other than robe, boots or cape, including an unknown name, gets the crown
            // line.
            switch (Piece)
            {
                case "robe":
                    return Loc.T("legend_power_admin_regalia_robe");
                case "boots":
                    // Example: Run 1.25 gives (1.25 - 1) × 100 = 25; invariant culture keeps the
                    // digits free of local separators.
                    return Loc.T("legend_power_admin_regalia_boots", Mathf.RoundToInt((Run - 1f) * 100f).ToString(CultureInfo.InvariantCulture));
                case "cape":
                    return Loc.T("legend_power_admin_regalia_cape", Mathf.RoundToInt(Light).ToString(CultureInfo.InvariantCulture));
                default:
                    return Loc.T("legend_power_admin_regalia_crown");
            }
        }
    }
}
