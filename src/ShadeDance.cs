/*
 * Loose adds Steps to the legend's tally and starts the Dance coroutine. Dance runs for a clamped
 * time. On each tick it places a shade at a turning point around the player and strikes whatever
 * stands near that shade. When the time runs out, it ends with one wider, harder burst centred on
 * the player. No state is kept between calls. The public fields are read while the coroutine runs.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Shades that dance around the player for a while, striking what is near each one, before falling in together
    /// in one final burst.
    /// </summary>
    internal sealed class ShadeDance
    {
        /// <summary>
        /// Lasts and Every are seconds. Radius, Spread and FinalRadius are metres before the item's
        /// reach factor.
        /// </summary>
        internal float Lasts = 5f, Every = 0.55f, Share = 0.35f, Radius = 4.5f, Spread = 6f, Push = 40f, Stagger = 1.5f;
        internal float FinalShare = 0.9f, FinalRadius = 9f;
        internal int Steps = 4;
        internal string Shade = "vfx_aspect_summoned_prespawn", Look = "fx_fallenfalkyrie_spin", Blast = "fx_fenring_icenova";
        internal string Sound = "sfx_fallenvalkyrie_attack_spin_charge";

        internal string Forge(Legend legend)
        {
            return ", and a full bar sets shades dancing around you for "
                + Mathf.RoundToInt(Lasts).ToString(CultureInfo.InvariantCulture) + " s before they fall in together";
        }

        internal void Loose(Player player, ItemDrop.ItemData item, Legend legend)
        {
            if (player == null || item == null || player.IsDead())
            {
                return;
            }
            // With no tally, no steps are added. Max keeps a negative Steps from being passed on.
            OdinsSwiftBlades.TallyOf(legend)?.Add(player, Mathf.Max(0, Steps));
            Supporters.Run(Dance(player, item, legend));
        }

        private IEnumerator Dance(Player player, ItemDrop.ItemData item, Legend legend)
        {
            // Both timings are clamped, so a tick comes every 0.1 to 3 seconds and the dance lasts
            // 1 to 20 seconds.
            float wait = Mathf.Clamp(Every, 0.1f, 3f);
            float until = Time.time + Mathf.Clamp(Lasts, 1f, 20f);
            float reach = LegendGrowth.Reach(item);
            OdinsSwiftBlades.Show(Sound, OdinsSwiftBlades.Middle(player));
            int turn = 0;
            // With the defaults, ticks fall at about 0, 0.55, and so on up to 4.95 s, so around
            // ten shades appear before the burst.
            while (Time.time < until)
            {
                if (player == null || player.IsDead())
                {
                    yield break;
                }
                turn++;
                // Turning 137 degrees each tick scatters the shades instead of repeating a few
                // fixed spots. Each shade sits Spread × 0.5, which is 3 m, from the player and 0.9
                // m up.
                Vector3 offset = Quaternion.Euler(0f, turn * 137f, 0f) * Vector3.forward;
                Vector3 here = player.transform.position + offset * Spread * 0.5f + Vector3.up * 0.9f;
                OdinsSwiftBlades.Show(Shade, here);
                OdinsSwiftBlades.Show(Look, here, LegendFx.Big(0.5f, 0.9f));
                // Each shade rolls its own Share of damage. The final burst rolls FinalShare once
                // instead.
                float roll = LegendKit.Roll(player, item, Share) * OdinsSwiftBlades.BonusOf(legend);
                HitData.DamageTypes bite = OdinsSwiftBlades.Bite(legend, roll);
                List<Character> struck = new List<Character>(16);
                OdinsTwinBlades.Around(player, here, Radius * reach, struck);
                foreach (Character one in struck)
                {
                    // Targets are pushed away from the shade, not from the player.
                    JarlPowers.Strike(player, item, one, bite, Push, Stagger, one.transform.position - here);
                }
                yield return new WaitForSeconds(wait);
            }
            // The burst happens only if the player is still alive when the time has run out.
            if (player == null || player.IsDead())
            {
                yield break;
            }
            Vector3 burst = player.transform.position + Vector3.up * 0.6f;
            OdinsSwiftBlades.Show(Blast, burst, LegendFx.Big(0.7f, 1.2f));
            LegendFlourish.Land(player.transform.position, FinalRadius * reach, new Color(0.55f, 0.84f, 1f, 1f), 1.4f);
            float last = LegendKit.Roll(player, item, FinalShare) * OdinsSwiftBlades.BonusOf(legend);
            HitData.DamageTypes blow = OdinsSwiftBlades.Bite(legend, last);
            List<Character> hit = new List<Character>(16);
            OdinsTwinBlades.Around(player, burst, FinalRadius * reach, hit);
            foreach (Character one in hit)
            {
                // The burst pushes and staggers harder. With the defaults, push is 60 and stagger
                // is 2.25.
                JarlPowers.Strike(player, item, one, blow, Push * 1.5f, Stagger * 1.5f, one.transform.position - burst);
            }
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            // The arguments are the duration, the final burst's damage and the final burst's
            // reach.
            return Loc.T("legend_power_swift_shade_dance",
                Mathf.RoundToInt(Lasts).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(LegendKit.Might(item) * FinalShare).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(FinalRadius * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture));
        }
    }
}
