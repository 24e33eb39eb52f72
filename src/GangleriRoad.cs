/*
 * Holds speed and stamina bonuses as fractions that lerp from base to grown value by the item's
 * growth. Describe shows both as whole percents, so at growth 0.5 speed 0.10 shows as 10 and
 * stamina 0.2 as 20.
 */
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    // ── Gangleri's road ────────────────────────────────────────────────────
    //
    // More speed and stamina, growing with the item.

    internal sealed class GangleriRoad
    {
        internal float Speed = 0.05f;
        internal float GrownSpeed = 0.15f;

        internal float Stamina = 0.1f;
        internal float GrownStamina = 0.3f;

        /// <summary>
        /// Growth is clamped to 0..1 by Mathf.Lerp.
        /// </summary>
        internal float SpeedOf(float growth)
            => Mathf.Lerp(Speed, GrownSpeed, growth);

        internal float StaminaOf(float growth)
            => Mathf.Lerp(Stamina, GrownStamina, growth);

        internal string Describe(ItemDrop.ItemData item)
        {
            float growth = AllarixUlfhednar.Growth(item);
            return Loc.T("legend_power_odins_alfodr_road",
                Mathf.RoundToInt(SpeedOf(growth) * 100f).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(StaminaOf(growth) * 100f).ToString(CultureInfo.InvariantCulture));
        }
    }
}
