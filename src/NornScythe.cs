/*
 * Defines a scythe weapon form with two attacks. Swung hits characters in a frontal arc around the
 * chest. Struck hits everyone within a radius, then starts the Reap coroutine, which waits briefly
 * and hits a smaller circle again. All reaches scale with LegendGrowth.Reach of the item.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class NornScythe : NornForm
    {
        internal override string Key { get { return "norn_scythe"; } }
        internal override string Word { get { return "ljar"; } }

        /// <summary>
        /// Damage shares are passed to LegendKit.Roll. ReapShare feeds Swung's hits, HarvestShare
        /// feeds Reap's, and Struck uses a fixed 1.
        /// </summary>
        internal float ReapShare = 0.45f;
        internal float ReapReach = 4.2f;
        internal float ReapAngle = 150f;
        internal float Radius = 9f;
        internal float Pull = 60f;
        internal float HarvestShare = 1.3f;
        internal float HarvestReach = 4.5f;
        internal float Push = 40f;
        internal float Stagger = 2.5f;
        internal string Look = "fx_fenring_icenova";
        internal string Sweep = "fx_frozenking_chainwhirl";
        internal string Sound = "sfx_frozenking_frozentwirl_wind";
        internal string Hit = "vfx_ice_hit";

        internal NornScythe()
        {
            Grip = "Battleaxe";
            Element = HitData.DamageType.Frost; Cut = HitData.DamageType.Slash; Uses = 10; Weight = 14f;
            Bite = 1.05f; Stamina = 16f; HeavyStamina = 26f;
        }

        internal override void Swung(Player player, ItemDrop.ItemData item, Legend legend)
        {
            // With a growth factor of 1 the reach stays at 4.2. A larger factor widens both the
            // hit sphere and the effect scale below.
            float reach = ReapReach * LegendGrowth.Reach(item);
            Vector3 facing = OdinsRavens.Flat(player.transform.forward);
            Vector3 chest = player.transform.position + Vector3.up * 0.9f;
            Color tone = Nornahjol.Tone(legend, Element);

            // The sweep effect sits 45% of the reach ahead of the chest, and its size is scaled by
            // reach/4.
            NaeglingLook.Show(Sweep, chest + facing * reach * 0.45f, LegendFx.Big(0.7f, 1.1f) * reach / 4f, tone);

            List<Character> cut = new List<Character>(12);
            OdinsTwinBlades.Around(player, chest, reach, cut);
            foreach (Character who in cut)
            {
                Vector3 from = OdinsRavens.Flat(who.transform.position - player.transform.position);
                // This is the arc test. ReapAngle is clamped to 10..360 and halved, so the default
                // 150 admits targets up to 75° either side of facing. At 360 the limit is 180°, so
                // every target passes.
                if (Vector3.Angle(facing, from) > Mathf.Clamp(ReapAngle, 10f, 360f) * 0.5f) { continue; }

                // -from points from the target back toward the player. The force is Push*0.4,
                // which is 16 with the defaults.
                Nornahjol.Strike(player, item, who, Blow(LegendKit.Roll(player, item, ReapShare), legend), Push * 0.4f, 1f, -from);
                NaeglingLook.Show(Hit, who.GetCenterPoint(), 1f, tone);
            }
        }

        internal override void Struck(Player player, ItemDrop.ItemData item, Legend legend)
        {
            float radius = Radius * LegendGrowth.Reach(item);
            Vector3 center = player.transform.position + Vector3.up * 0.8f;
            Color tone = Nornahjol.Tone(legend, Element);

            NaeglingLook.Show(Look, LegendKit.Ground(player.transform.position), LegendFx.Big(0.9f, 1.4f) * radius / 6f, tone);
            NaeglingLook.Show(Sweep, center, LegendFx.Big(1f, 1.5f) * radius / 5f, tone);
            NaeglingLook.Sound(Sound, center);

            List<Character> swept = new List<Character>(24);
            OdinsTwinBlades.Around(player, center, radius, swept);
            foreach (Character who in swept)
            {
                // This direction runs from the target toward the player, and it is passed with
                // Pull and 0.5.
                Vector3 in_ = OdinsRavens.Flat(player.transform.position - who.transform.position);
                Nornahjol.Strike(player, item, who, Blow(LegendKit.Roll(player, item, 1f), legend), Pull, 0.5f, in_);
            }

            // The follow-up hit runs as a coroutine so it lands after the pull strike instead of
            // at the same moment.
            Supporters.Run(Reap(player, item, legend));
        }

        private IEnumerator Reap(Player player, ItemDrop.ItemData item, Legend legend)
        {
            yield return new WaitForSeconds(0.28f);
            // The player can die or be destroyed during the 0.28 s wait, so the follow-up is
            // abandoned.
            if (player == null || player.IsDead()) { yield break; }

            float reach = HarvestReach * LegendGrowth.Reach(item);
            Vector3 center = player.transform.position + Vector3.up * 0.8f;
            Color tone = Nornahjol.Tone(legend, Element);

            NaeglingLook.Show(Look, LegendKit.Ground(player.transform.position), LegendFx.Big(0.8f, 1.2f) * reach / 3f, tone);

            List<Character> got = new List<Character>(24);
            OdinsTwinBlades.Around(player, center, reach, got);
            foreach (Character who in got)
            {
                // This direction runs opposite to Struck's: outward from the player, passed with
                // Push and Stagger.
                Vector3 in_ = OdinsRavens.Flat(who.transform.position - player.transform.position);
                Nornahjol.Strike(player, item, who, Blow(LegendKit.Roll(player, item, HarvestShare), legend), Push, Stagger, in_);
                NaeglingLook.Show(Hit, who.GetCenterPoint(), 1.2f, tone);
            }
        }

        internal override string Describe(ItemDrop.ItemData item)
        {
            // The shown number is the scaled radius, for example 9 at a growth factor of 1.
            return Loc.T("legend_power_nornahjol_ljar", N(Radius * LegendGrowth.Reach(item)));
        }
    }
}
