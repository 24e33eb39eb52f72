/*
 * Holds a ward whose strength rises from 30 to 120 and whose rest time falls from 12 to 6 as the
 * item grows, together with effect names and tint. Describe prints both lerped values rounded to
 * whole numbers.
 */
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    // ── Svalinn ────────────────────────────────────────────────────────────

    internal sealed class SvalinnWard
    {
        internal float Ward = 30f;
        internal float GrownWard = 120f;

        internal float Rest = 12f;
        internal float GrownRest = 6f;

        internal float WardOf(float growth)
            => Mathf.Lerp(Ward, GrownWard, growth);

        /// <summary>
        /// At growth 0.5 the rest is 9; Mathf.Lerp clamps growth to 0..1, so values never pass
        /// these bounds.
        /// </summary>
        internal float RestOf(float growth)
            => Mathf.Lerp(Rest, GrownRest, growth);

        internal string Look = "fx_shield_start";

        internal string Ready = "vfx_StaffShield";
        internal string Sound = "sfx_shieldgenerator_startup";

        internal Color Tint = new Color(1.0f, 0.8f, 0.36f, 1f);
        internal float Glow = 2.2f;
        internal float Pvp = 0.5f;

        internal string Describe(ItemDrop.ItemData item)
        {
            float growth = AllarixUlfhednar.Growth(item);
            return Loc.T("legend_power_odins_alfodr_ward",
                Mathf.RoundToInt(WardOf(growth)).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(RestOf(growth)).ToString(CultureInfo.InvariantCulture));
        }
    }
}
