// The plug-in's own PackHide, written from its users: one of the Ulfhednar set's powers.
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The pack's trust: every ally within Radius takes Per off the blows the wearer takes, up to Most
    /// allies; Pvp scales it against players. Each grows to its grown value as the piece grows.
    /// The defaults are placeholders inside PackHideClass's bounds; the pack's numbers replace them.
    /// </summary>
    internal sealed class PackHide
    {
        internal float Per = 0.05f;
        internal float GrownPer = 0.08f;
        internal int Most = 3;
        internal int GrownMost = 5;
        internal float Radius = 10f;
        internal float GrownRadius = 15f;
        internal float Pvp = 0.5f;

        internal float PerOf(float growth) => Mathf.Lerp(Per, GrownPer, growth);

        internal int MostOf(float growth) => Mathf.RoundToInt(Mathf.Lerp(Most, GrownMost, growth));

        internal float RadiusOf(float growth) => Mathf.Lerp(Radius, GrownRadius, growth);

        internal string Describe(ItemDrop.ItemData item)
        {
            float growth = AllarixUlfhednar.Growth(item);
            return Loc.T("legend_power_allarix_ulfhednar_pack_hide",
                Mathf.RoundToInt(PerOf(growth) * 100f).ToString(CultureInfo.InvariantCulture),
                MostOf(growth).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(RadiusOf(growth)).ToString(CultureInfo.InvariantCulture));
        }
    }
}
