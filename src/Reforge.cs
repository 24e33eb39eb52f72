using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Naegling's reforge: blows landed while the nail is broken are counted,
    /// and when the count is met the nail is whole again and a little harder,
    /// with a snap that strikes everything around it. The bonus is kept per
    /// world and read by the patch on <c>GetDamage</c>.
    /// </summary>
    internal sealed class Reforge
    {
        /// <summary>
        /// How many times the nail has been reforged in this world; reset when
        /// the world changes.
        /// </summary>
        internal static int Cycles
        {
            get
            {
                ZNet net = ZNet.instance;
                // The count belongs to the current network instance; a new ZNet, as on changing
                // world, restarts it at zero.
                if (net != _world)
                {
                    _world = net;
                    _cycles = 0;
                }
                return _cycles;
            }
        }

        private static int _cycles;

        private static ZNet _world;

        /// <summary>
        /// How many broken blows turn the nail whole again.
        /// </summary>
        internal int Hits = 6;

        /// <summary>
        /// The bonus each reforge adds to the nail's damage.
        /// </summary>
        internal float Bonus = 0.04f;

        /// <summary>
        /// How many reforges count towards the bonus at most.
        /// </summary>
        internal int Most = 8;

        /// <summary>
        /// The radius of the snap the reforge makes.
        /// </summary>
        internal float Snap = 4.5f;

        /// <summary>And the share of the weapon's might the snap deals.</summary>
        internal float SnapShare = 0.6f;

        internal float Push = 90f;

        internal float Stagger = 3f;

        /// <summary>
        /// What marks the reforge.
        /// </summary>
        internal string Look = "fx_frozenking_chain_rush_impact";

        /// <summary>And the marker each counted blow raises.</summary>
        internal string Tick = "fx_frozenking_chain_sparks";

        internal string Forge(Legend legend)
        {
            _count = 0;
            _last = null;
            return ", and "
                + Hits.ToString(CultureInfo.InvariantCulture)
                + " broken blows hammer it whole again, "
                + Mathf.RoundToInt(Bonus * 100f).ToString(CultureInfo.InvariantCulture)
                + " per cent harder each time";
        }

        internal void Forget()
        {
            _count = 0;
            _last = null;
        }

        internal float Factor()
        {
            // The bonus grows with cycles up to Most, e.g. 0.04 with 5 cycles gives 1.2, and with
            // Most 8 it stops at 1.32.
            return 1f + Mathf.Max(0f, Bonus) * Mathf.Min(Cycles, Mathf.Max(1, Most));
        }

        /// <summary>
        /// How many broken blows have been counted so far.
        /// </summary>
        private int _count;

        /// <summary>
        /// The attack the last blow was counted for, so a blow carrying several
        /// victims counts once.
        /// </summary>
        private Attack _last;

        /// <summary>Counts a blow toward the nail being whole.</summary>
        internal void Landed(Player player, ItemDrop.ItemData item, Legend legend, Attack now)
        {
            // A blow landed on a whole nail clears the count rather than adding to it.
            if (!Naegling.Broken(legend))
            {
                _count = 0;
                return;
            }
            if (now == null || now == _last)
            {
                return;
            }
            _last = now;
            _count++;
            NaeglingLook.Show(Tick, Naegling.HeadAt(player), 0.6f, Naegling.Tone(legend));
            // Hits below 1 is treated as 1, so every broken blow reforges.
            if (_count < Mathf.Max(1, Hits))
            {
                LegendKit.Say(player, "legend_naegling_reforging", _count, Hits);
                return;
            }
            _count = 0;
            Again(player, item, legend);
        }

        /// <summary>The reforge itself: the nail whole, and the mark, and a small snap.</summary>
        private void Again(Player player, ItemDrop.ItemData item, Legend legend)
        {
            // Cycles is read first so a changed world restarts the count before it is raised.
            _cycles = Cycles + 1;
            LegendStates.Soon(player, legend, 0);
            Vector3 middle = player.transform.position + Vector3.up * 0.8f;
            NaeglingLook.Show(Look, Naegling.HeadAt(player), LegendFx.Big(0.7f, 1f), Naegling.Tone(legend));
            if (Snap > 0f)
            {
                List<Character> near = new List<Character>(12);
                OdinsTwinBlades.Around(player, middle, Snap * LegendGrowth.Reach(item), near);
                foreach (Character who in near)
                {
                    // The push points from the foe towards the player.
                    Vector3 away = OdinsRavens.Flat(player.transform.position - who.transform.position);
                    float magnitude = LegendKit.Roll(player, item, SnapShare);
                    JarlPowers.Strike(player, item, who, Naegling.Blow(magnitude, legend), Push,
                        Stagger, away);
                }
            }
            LegendKit.Shout(player, "legend_naegling_reforged", _cycles);
        }

        /// <summary>Forgets the count so far, for when the nail is next broken.</summary>
        internal void Reset()
        {
            _count = 0;
            _last = null;
        }

        /// <summary>Describes the power to a tooltip.</summary>
        /// <param name="item"></param>
        /// <returns></returns>
        internal string Describe(ItemDrop.ItemData item)
        {
            return Loc.T("legend_power_naegling_reforge",
                Hits.ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Bonus * 100f).ToString(CultureInfo.InvariantCulture),
                Cycles.ToString(CultureInfo.InvariantCulture));
        }
    }
}
