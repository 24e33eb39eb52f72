// The plug-in's own PoniesOfDoom, written from its users: the Sparkleguard set's lightning on every blow.
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Ponies of doom, a set power: with enough pieces of the set worn, each blow adds lightning worth
    /// Share of its damage, scaled by Pvp against players; the share grows from its base to its grown
    /// value as the pieces grow (growth 0 to 1).
    /// </summary>
    internal sealed class PoniesOfDoom : SparkleguardSetPower
    {
        internal float Share = 0.1f;
        internal float GrownShare = 0.25f;

        internal float ShareOf(float growth) => Mathf.Lerp(Share, GrownShare, growth);

        internal string Describe(ItemDrop.ItemData item)
        {
            float growth = AllarixUlfhednar.Growth(item);
            return Loc.T("legend_power_melbelio_sparkleguard_ponies_of_doom",
                MelbelioSparkleguard.WornOf("ponies_of_doom", Set).ToString(CultureInfo.InvariantCulture),
                Pieces.ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(ShareOf(growth) * 100f).ToString(CultureInfo.InvariantCulture));
        }
    }
}
