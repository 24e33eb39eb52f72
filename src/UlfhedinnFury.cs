// The plug-in's own UlfhedinnFury, written from its users: the Ulfhednar set's fury after kills.
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The fury the Ulfhednar set wakes: after so many kills the wearer howls, hits harder by Bonus,
    /// and for so many shots their blows leap on as piercing barbs to foes within Reach. Each
    /// number grows from its base to its grown value as the pieces grow (growth 0 to 1); fewer
    /// kills are needed when grown. The pack's numbers replace the defaults here, within the
    /// bounds its class holds them to.
    /// </summary>
    internal sealed class UlfhedinnFury : UlfhednarSetPower
    {
        internal int Kills = 5;
        internal int GrownKills = 3;
        internal int Shots = 3;
        internal int GrownShots = 6;
        internal float Bonus = 0.2f;
        internal float GrownBonus = 0.4f;
        internal float Pierce = 0.3f;
        internal float GrownPierce = 0.5f;
        internal float Reach = 8f;
        internal float GrownReach = 12f;
        internal Color Tint = new Color(0.8f, 0.15f, 0.1f, 1f);
        internal string Look = "";
        internal string Howl = "";

        internal int KillsOf(float growth) => Mathf.Max(1, Mathf.RoundToInt(Mathf.Lerp(Kills, GrownKills, growth)));

        internal int ShotsOf(float growth) => Mathf.Max(1, Mathf.RoundToInt(Mathf.Lerp(Shots, GrownShots, growth)));

        internal float BonusOf(float growth) => Mathf.Lerp(Bonus, GrownBonus, growth);

        internal float PierceOf(float growth) => Mathf.Lerp(Pierce, GrownPierce, growth);

        internal float ReachOf(float growth) => Mathf.Lerp(Reach, GrownReach, growth);

        internal string Describe(ItemDrop.ItemData item)
        {
            float growth = AllarixUlfhednar.Growth(item);
            return Loc.T("legend_power_allarix_ulfhednar_ulfhedinn_fury",
                AllarixUlfhednar.WornOf("ulfhedinn_fury", Set).ToString(CultureInfo.InvariantCulture),
                Pieces.ToString(CultureInfo.InvariantCulture),
                KillsOf(growth).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(BonusOf(growth) * 100f).ToString(CultureInfo.InvariantCulture),
                ShotsOf(growth).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(PierceOf(growth) * 100f).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(ReachOf(growth)).ToString(CultureInfo.InvariantCulture));
        }
    }
}
