/*
 * Runs an area attack that a cooldown holds back. Landed fires only when the legend's tally is
 * full and the cooldown has ended. It then starts the Turn coroutine, which strikes everything
 * within a set width around the player, once per ring, with a short pause between rings. _readyAt
 * is the only shared state. Slipped clears it while a cooldown runs, and Forge resets it as it
 * builds its text.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Once the combo tally is full, a landed hit sets off rings of damage around the player. A cooldown follows, and
    /// a clean dodge during the cooldown makes the whirl ready again.
    /// </summary>
    internal sealed class AuroraWhirl
    {
        /// <summary>
        /// Radius and Grown are metres before the item's reach factor, and Cooldown is in seconds.
        /// </summary>
        internal float Radius = 7f, Grown = 4f, Share = 0.65f, Push = 70f, Stagger = 2f, Cooldown = 8f;
        internal int Rings = 2;
        internal float Gap = 0.16f;
        internal string Look = "fx_frozenking_spin", Ring = "fx_DvergerMage_Nova_ring", Sound = "sfx_frozenking_frozentwirl_wind", Hit = "fx_iceshard_hit";

        /// <summary>
        /// Time.time after which the whirl may fire again. Zero or any past time means it is ready.
        /// </summary>
        private float _readyAt;

        internal string Forge(Legend legend)
        {
            _readyAt = 0f;
            return ", a whirl out to " + Mathf.RoundToInt(Radius + Grown).ToString(CultureInfo.InvariantCulture)
                + " m at a full dance, and a clean dodge makes it ready again";
        }

        internal void Slipped(Player player, ItemDrop.ItemData item, Legend legend)
        {
            // Only a running cooldown is cleared, so a dodge while the whirl is already ready
            // changes nothing and shows no message.
            if (_readyAt > Time.time)
            {
                _readyAt = 0f;
                LegendKit.Say(player, "legend_odins_swiftblades_whirl_ready");
            }
        }

        internal void Landed(Player player, ItemDrop.ItemData item, Legend legend, Character struck)
        {
            Untouched tally = OdinsSwiftBlades.TallyOf(legend);
            // Held below Steps means the tally is not full. The cooldown is then left untouched.
            if (player == null || item == null || tally == null || tally.Held < tally.Steps || Time.time < _readyAt)
            {
                return;
            }
            // The cooldown is set before the rings start, so hits landed during them cannot start
            // a second whirl.
            _readyAt = Time.time + Cooldown;
            Supporters.Run(Turn(player, item, legend, tally.Full));
            LegendKit.Say(player, "legend_odins_swiftblades_whirl");
        }

        private IEnumerator Turn(Player player, ItemDrop.ItemData item, Legend legend, float full)
        {
            int rings = Mathf.Clamp(Rings, 1, 8);
            // With full at 0.5 and reach 1, wide is (7 + 4 × 0.5) × 1 = 9 m. Every ring uses this
            // same width.
            float reach = LegendGrowth.Reach(item);
            // The spread grows with how full the dance is, while the count of rings stays fixed.
            float wide = (Radius + Grown * full) * reach;
            OdinsSwiftBlades.Show(Sound, OdinsSwiftBlades.Middle(player));
            for (int i = 0; i < rings; i++)
            {
                // Checked before each ring, so a player who dies mid-whirl gets no further rings.
                if (player == null || player.IsDead())
                {
                    yield break;
                }
                Vector3 here = player.transform.position + Vector3.up * 0.6f;
                OdinsSwiftBlades.Show(Look, here, LegendFx.Big(0.6f, 1f));
                OdinsSwiftBlades.Show(Ring, here, LegendFx.Big(0.6f, 1f) * wide / 6f);
                // Share is divided by the ring count. With 2 rings, each roll uses 0.325.
                float roll = LegendKit.Roll(player, item, Share / rings) * OdinsSwiftBlades.BonusOf(legend);
                HitData.DamageTypes bite = OdinsSwiftBlades.Bite(legend, roll);
                List<Character> struck = new List<Character>(16);
                OdinsTwinBlades.Around(player, here, wide, struck);
                foreach (Character one in struck)
                {
                    JarlPowers.Strike(player, item, one, bite, Push, Stagger, one.transform.position - player.transform.position);
                    OdinsSwiftBlades.Show(Hit, one.GetCenterPoint());
                }
                yield return new WaitForSeconds(Mathf.Clamp(Gap, 0.05f, 2f));
            }
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            // Shows the reach at a full dance, which is 11 m at reach 1.
            return Loc.T("legend_power_swift_whirl",
                Mathf.RoundToInt((Radius + Grown) * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(CultureInfo.InvariantCulture));
        }
    }
}
