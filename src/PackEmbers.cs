// The plug-in's own PackEmbers, written from its users: one of the Ulfhednar set's powers.
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The pair's bond: with enough pieces of the set worn, Share of each blow's damage is added as
    /// fire, growing to GrownShare; Pvp scales it against players. The defaults are placeholders
    /// inside PackEmbersClass's bounds; the pack's numbers replace them.
    /// </summary>
    internal sealed class PackEmbers : UlfhednarSetPower
    {
        internal float Share = 0.1f;
        internal float GrownShare = 0.2f;

        internal float ShareOf(float growth) => Mathf.Lerp(Share, GrownShare, growth);

        internal string Describe(ItemDrop.ItemData item)
        {
            float growth = AllarixUlfhednar.Growth(item);
            return Loc.T("legend_power_allarix_ulfhednar_pack_embers",
                AllarixUlfhednar.WornOf("pack_embers", Set).ToString(CultureInfo.InvariantCulture),
                Pieces.ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(ShareOf(growth) * 100f).ToString(CultureInfo.InvariantCulture));
        }
    }
}
