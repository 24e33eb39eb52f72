// The plug-in's own HuntersStride, written from its users: one of the Ulfhednar set's powers.
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The quick foot: the wearer runs faster by Speed and is heard over a range cut by Quiet, each
    /// growing to its grown value as the piece grows. The defaults are placeholders inside
    /// HuntersStrideClass's bounds; the pack's numbers replace them.
    /// </summary>
    internal sealed class HuntersStride
    {
        internal float Speed = 0.1f;
        internal float GrownSpeed = 0.2f;
        internal float Quiet = 0.3f;
        internal float GrownQuiet = 0.5f;

        internal float SpeedOf(float growth) => Mathf.Lerp(Speed, GrownSpeed, growth);

        internal float QuietOf(float growth) => Mathf.Lerp(Quiet, GrownQuiet, growth);

        internal string Describe(ItemDrop.ItemData item)
        {
            float growth = AllarixUlfhednar.Growth(item);
            return Loc.T("legend_power_allarix_ulfhednar_hunters_stride",
                Mathf.RoundToInt(SpeedOf(growth) * 100f).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(QuietOf(growth) * 100f).ToString(CultureInfo.InvariantCulture));
        }
    }
}
