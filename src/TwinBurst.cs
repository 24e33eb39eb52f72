/*
 * Every fifth landed hit, or Every hits, sets off a burst at the target that alternates between
 * fire and frost. Forge clones the frost nova area prefab once per legend. Land counts hits, flips
 * FrostNext, and scatters a ring of shards of the chosen element. It then either spawns the nova
 * with frost damage or shows a fire effect and applies a fire sphere. Landed and FrostNext persist
 * between calls, so the count and the alternation carry over from one target to the next.
 */
using System;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class TwinBurst
    {
        internal int Every = 5;
        internal string FireLook = "fx_fireball_staff_explosion";
        internal float FireRadius = 3f;
        internal float FireShare = 0.45f;
        internal string FrostArea = "FenringIceNova_aoe";
        internal float FrostRadius = 5f;
        internal float FrostShare = 0.35f;
        internal float Push = 40f;
        internal int Shards = 6;
        internal float ShardShare = 0.12f;
        internal float ShardSpeed = 24f;
        internal string FireShard = "Imp_fireball_projectile";
        internal string FrostShard = "hatchling_cold_projectile";
        internal GameObject Nova;
        /// <summary>
        /// ShardReach is a travel distance in metres, and Scatter turns it into a lifetime by
        /// dividing by ShardSpeed.
        /// </summary>
        private const float ShardReach = 21f;
        internal int Landed;
        /// <summary>
        /// FrostNext starts false, so the first burst is fire.
        /// </summary>
        internal bool FrostNext;

        internal string Forge(Legend legend)
        {
            var name = legend.Prefab + "_FrostNova";
            var made = PrefabManager.Instance.GetPrefab(name);
            if (made == null)
            {
                var original = PrefabManager.Instance.GetPrefab(FrostArea);
                // When the nova cannot be made, Nova stays null and every burst is fire.
                if (original == null || original.GetComponent<Aoe>() == null)
                    Plugin.Log.LogWarning("Supporter legendaries: the game has no " + FrostArea + " for " + legend.Prefab + "'s frost nova, so every fifth blow only bursts in fire. Everything else is unaffected.");
                else
                {
                    made = PrefabManager.Instance.CreateClonedPrefab(name, original);
                    if (made != null) { ZeroTwinAxes.Tame(made.GetComponent<Aoe>(), name); PrefabManager.Instance.AddPrefab(new CustomPrefab(made, false)); }
                }
            }
            Nova = made;
            return ", every " + Every.ToString(System.Globalization.CultureInfo.InvariantCulture) + "th blow a fire burst and a frost nova in turn";
        }

        internal void Land(Player player, ItemDrop.ItemData item, Character target)
        {
            Landed++;
            // At least two landed hits are needed even if Every is set below 2.
            if (Landed < Mathf.Max(2, Every)) return;
            Landed = 0;
            var spot = target.transform.position;
            var reach = LegendGrowth.Reach(item);
            // FrostNext flips even when Nova is null, but cold needs Nova, so without it the burst
            // is always fire.
            var cold = FrostNext && Nova != null;
            FrostNext = !FrostNext;
            // The shards share the burst's element.
            Scatter(player, item, target, cold);
            if (cold)
            {
                var frost = new HitData.DamageTypes();
                frost.m_frost = ZeroTwinAxes.Roll(player, item, FrostShare);
                // The area callback sets the rolled frost damage, FrostRadius scaled by reach, and
                // the push force.
                ZeroTwinAxes.Area(Nova, player, item, spot, area => { area.m_damage = frost; area.m_radius = FrostRadius * reach; area.m_attackForce = Push; });
            }
            else
            {
                LegendFx.Show(FireLook, target.GetCenterPoint(), Quaternion.identity, LegendFx.Big(0.6f, 1f), 4f, FxNear.Push);
                var fire = new HitData.DamageTypes();
                fire.m_fire = ZeroTwinAxes.Roll(player, item, FireShare);
                // The fire sphere is centred 0.8 m above the target's position, with FireRadius
                // scaled by reach.
                ZeroTwinAxes.Sphere(player, item, fire, spot + Vector3.up * 0.8f, FireRadius * reach, Push);
            }
        }

        private void Scatter(Player player, ItemDrop.ItemData item, Character target, bool frost)
        {
            if (Shards <= 0 || player == null || item == null || target == null) return;
            var look = LegendKit.Prefab(frost ? FrostShard : FireShard);
            if (look == null || look.GetComponent<Projectile>() == null) return;
            var dam = new HitData.DamageTypes();
            var damage = ZeroTwinAxes.Roll(player, item, ShardShare);
            if (frost) dam.m_frost = damage;
            else dam.m_fire = damage;
            var spot = target.GetCenterPoint() + Vector3.up * 0.3f;
            // Lifetime is distance over speed. At reach 1 that is 21 / 24, or 0.875 s.
            var reach = ShardReach * LegendGrowth.Reach(item) / ShardSpeed;
            LegendKit.Radial(look, player, item, spot, Shards, ShardSpeed, dam, 15f, reach, 0.05f, UnityEngine.Random.Range(0f, 60f));
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            // Each shown damage is Might times its share. With a Might of 100, fire shows 45 and
            // frost 35.
            var might = ZeroTwinAxes.Might(item);
            var reach = LegendGrowth.Reach(item);
            return Loc.T("legend_power_zero_burst",
                Every.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Mathf.RoundToInt(FireRadius * reach).ToString(System.Globalization.CultureInfo.InvariantCulture), Mathf.RoundToInt(might * FireShare).ToString(System.Globalization.CultureInfo.InvariantCulture),
                Mathf.RoundToInt(FrostRadius * reach).ToString(System.Globalization.CultureInfo.InvariantCulture), Mathf.RoundToInt(might * FrostShare).ToString(System.Globalization.CultureInfo.InvariantCulture),
                Shards.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}
