// The plug-in's own ShortAndStout, written from its users: the Sparkleguard's stand against big hits.
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Short and stout: the wearer is staggered and pushed less by Stagger; a hit worth more than Above
    /// of their health charges the next melee swing with Share of it, at most Most, for Lasts seconds,
    /// then rests for Rest before it charges again. Each number grows from its base to its grown value
    /// as the piece grows (growth 0 to 1); the rest shortens as it grows.
    /// </summary>
    internal sealed class ShortAndStout
    {
        internal float Stagger = 0.3f;
        internal float GrownStagger = 0.5f;
        internal float Above = 0.15f;
        internal float Share = 0.5f;
        internal float GrownShare = 1f;
        internal float Most = 40f;
        internal float GrownMost = 80f;
        internal float Lasts = 8f;
        internal float Rest = 6f;
        internal float GrownRest = 3f;
        internal string Look = "";
        internal string Strike = "";
        internal string Sound = "";
        internal Color Tint = new Color(1f, 0.8f, 0.3f, 1f);
        internal float Glow = 2f;
        internal float Pvp = 0.5f;

        internal float StaggerOf(float growth) => Mathf.Lerp(Stagger, GrownStagger, growth);

        internal float ShareOf(float growth) => Mathf.Lerp(Share, GrownShare, growth);

        internal float MostOf(float growth) => Mathf.Lerp(Most, GrownMost, growth);

        internal float RestOf(float growth) => Mathf.Lerp(Rest, GrownRest, growth);

        internal string Describe(ItemDrop.ItemData item)
        {
            float growth = AllarixUlfhednar.Growth(item);
            return Loc.T("legend_power_melbelio_sparkleguard_short_and_stout",
                Mathf.RoundToInt(StaggerOf(growth) * 100f).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Above * 100f).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(ShareOf(growth) * 100f).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(MostOf(growth)).ToString(CultureInfo.InvariantCulture));
        }
    }
}
