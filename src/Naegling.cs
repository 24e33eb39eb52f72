/*
 * Two powers of the Naegling weapon, each keeping its tuning in internal fields and its timing
 * state per instance. ShardBurst.Forge shapes the prefab, clones and tunes a shard projectile and
 * returns a phrase for the description; Loose then throws a fan of shards on each swing, but only
 * once the legend is broken and its cooldown has run out. Hondgemot counts swings and, on every
 * Nth one past its cooldown, starts a delayed coroutine that slams the ground, hits everyone in
 * range (harder in the inner ring) and wears the weapon while it is unbroken. Both Describe
 * methods fill localised text with numbers scaled by the item's growth.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class ShardBurst
    {
        internal GameObject Made;
        /// <summary>
        /// Earliest time the next burst may fire.
        /// </summary>
        private float _next;

        internal string Forge(GameObject prefab, Legend legend)
        {
            // Forging resets the cooldown.
            _next = 0f;
            Naegling.Shape(prefab, legend);

            // If the clone fails, the description gains nothing and Loose does nothing, because
            // Made stays null.
            Made = LegendKit.Clone(legend.Prefab + "_Shard", Source, legend.HaloColour, 0f, 0f);
            if (Made == null) return "";

            Projectile p = Made.GetComponent<Projectile>();
            // Shards fly without drag or area damage and vanish on any hit.
            p.m_gravity = Gravity; p.m_drag = 0f; p.m_aoe = 0f; p.m_rayRadius = 0.3f;
            p.m_stayAfterHitStatic = false; p.m_stayAfterHitDynamic = false; p.m_canHitWater = false;

            // Dress is applied only once, so forging again adds no second component.
            if (Made.GetComponent<NaeglingShards>() == null)
                NaeglingShards.Dress(Made,
                    Naegling.Tone(legend), Size);

            // With Shards 3 and Range 14 this reads ", and once it is broken every swing throws 3
            // of its own pieces 14 m".
            return ", and once it is broken every swing throws " + Shards.ToString(CultureInfo.InvariantCulture) +
                   " of its own pieces " + Mathf.RoundToInt(Range).ToString(CultureInfo.InvariantCulture) + " m";
        }

        internal void Loose(Player player, ItemDrop.ItemData item, Legend legend)
        {
            if (Made == null || player == null || item == null || player.IsDead()) return;
            if (!Naegling.Broken(legend)) return;
            if (Time.time < _next) return;
            // The cooldown never drops below 0.05 s, even if Cooldown is zero or negative.
            _next = Time.time + Mathf.Max(0.05f, Cooldown);

            Vector3 hand = player.GetCenterPoint() + Vector3.up * 0.3f;
            Vector3 aim = player.GetAimDir(hand);
            // An aim that is nearly zero falls back to the way the player faces.
            if (aim.sqrMagnitude < 0.01f) aim = player.transform.forward;
            aim.Normalize();

            int count = Mathf.Clamp(Shards, 1, 8);
            float reach = Range * LegendGrowth.Reach(item);

            for (int i = 0; i < count; i++)
            {
                // With 3 shards and Fan 11 the angles are -11, 0 and 11 degrees; a single shard
                // flies straight.
                float angle = count == 1 ? 0f : Mathf.Lerp(-Fan, Fan, i / (float)(count - 1));
                Vector3 dir = Quaternion.AngleAxis(angle, Vector3.up) * aim;
                dir.y += 0.06f; dir.Normalize();    // they rise a little before they fall

                // Each carries its own run of Naegling's hits, spent the instant it lands.
                HitData.DamageTypes hit = Naegling.Blow(LegendKit.Roll(player, item, Share), legend);

                // Shards start 0.9 m ahead of the hand. Their lifetime covers the reach, e.g. 14 /
                // 34 + 0.1 ≈ 0.51 s at growth 1.
                Projectile shard = LegendKit.Shoot(Made, player, item, hand + dir * 0.9f, dir, Speed, hit, Push,
                    reach / Speed + 0.1f);
                if (shard == null) continue;
                // Copied to a local so each callback uses the sound set at firing time.
                string impact = Hit;
                shard.m_onHit = (collider, point, water) => { NaeglingLook.Sound(impact, point); };
            }

            NaeglingLook.Hand(Cast, Naegling.HeadAt(player), Naegling.Tone(legend));
            NaeglingLook.Sound(Sound, hand);
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            // Shows the count, the damage per shard (Might × Share, rounded) and the grown range.
            return Loc.T("legend_power_naegling_shards", Shards.ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Range * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture));
        }

        internal int Shards = 3;
        internal float Share = 0.42f;
        internal float Speed = 34f;
        internal float Range = 14f;
        internal float Fan = 11f;
        internal float Push = 35f;
        internal float Size = 1f;
        internal float Gravity = 2.5f;
        internal float Cooldown = 0.2f;
        internal string Source = "troll_throw_projectile";
        internal string Cast = "fx_frozenking_chain_sparks";
        internal string Hit = "vfx_stonegolem_attack_hit";
        internal string Sound = "sfx_stonegolem_attack_wosh";
    }

    internal sealed class Hondgemot
    {
        /// <summary>
        /// Swings since the last forge or Forget, and the earliest time of the next slam.
        /// </summary>
        private int _count;
        private float _readyAt;

        internal string Forge(Legend legend)
        {
            _count = 0;
            _readyAt = 0f;
            return ", every " + Every.ToString(CultureInfo.InvariantCulture) + " slams a Hondgemot " +
                   Mathf.RoundToInt(Radius).ToString(CultureInfo.InvariantCulture) + " m across";
        }

        internal void Forget()
        {
            // Resets the count but not the cooldown.
            _count = 0;
        }

        internal void Swung(Player player, ItemDrop.ItemData item, Legend legend)
        {
            // Every ≤ 0 turns the slam off and avoids a modulo by zero.
            if (player == null || item == null || Every <= 0) return;
            _count++;
            // With Every 3, swings 3, 6, 9… slam. A matching swing during the cooldown is lost, so
            // the next chance is Every swings later.
            if (_count % Every != 0) return;
            if (Time.time < _readyAt) return;
            _readyAt = Time.time + Cooldown;
            // The slam lands a beat after the swing.
            Supporters.Run(Slam(player, item, legend));
        }

        private System.Collections.IEnumerator Slam(Player player, ItemDrop.ItemData item,
            Legend legend)
        {
            // The player may die during the 0.08 s delay, so the check follows the wait.
            yield return new WaitForSeconds(0.08f);
            if (player == null || player.IsDead()) yield break;

            bool broken = Naegling.Broken(legend);
            // A broken weapon hits at Broken (0.55) of its strength.
            float ruin = broken ? Broken : 1f;

            Vector3 facing = OdinsRavens.Flat(player.transform.forward);
            // The slam centres 1.4 m ahead of the player, on the ground.
            Vector3 here = LegendKit.Ground(player.transform.position + facing * 1.4f);
            float reach = Radius * LegendGrowth.Reach(item);
            float ring = Inner * LegendGrowth.Reach(item);
            Color burn = Naegling.Tone(legend);

            // Three layers, so it reads on a busy server too.
            NaeglingLook.Plain(Look, here, LegendFx.Big(0.8f, 1.2f) * reach / 10f);
            NaeglingLook.Plain(Ring, here, LegendFx.Big(0.8f, 1.2f) * reach / 8f);
            NaeglingLook.Show(Flash, here + Vector3.up * 0.3f, LegendFx.Big(0.7f, 1.1f), burn);
            NaeglingLook.Sound(Sound, here);

            // Four to eight towers are spread evenly around the inner ring; four land at 0, 90,
            // 180 and 270 degrees.
            int towers = LegendFx.Many(4, 8);
            for (int i = 0; i < towers; i++)
            {
                Vector3 at = here + Quaternion.Euler(0f, 360f * i / towers, 0f) * Vector3.forward * ring;
                NaeglingLook.Show("fx_lightningweapon_hit",
                    LegendKit.Ground(at) + Vector3.up * 0.2f, 0.8f, burn);
            }

            // The hits - everybody near, and the heart of it harder, as live blows the player
            // sees and pays for.
            List<Character> everybody = new List<Character>(24);
            OdinsTwinBlades.Around(player, here + Vector3.up * 0.6f, reach, everybody);
            foreach (Character one in everybody)
            {
                Vector3 away = OdinsRavens.Flat(one.transform.position - here);
                // The inner test uses full 3D distance, while the push direction is flattened.
                bool inner = (one.transform.position - here).magnitude <= ring;
                // Unbroken, the inner ring takes 1.5× a roll and the outer 0.35×; broken, these
                // become 0.825× and 0.1925×.
                float dealt = LegendKit.Roll(player, item, (inner ? Share : Outer) * ruin);
                // The inner ring is pushed 140, everyone else 35 % of that (49).
                JarlPowers.Strike(player, item, one, Naegling.Blow(dealt, legend), inner ? Push : Push * 0.35f, Stagger, away);
                if (!one.IsDead()) one.Stagger(away);
            }

            // An unbroken weapon loses 3 % of its maximum durability per slam, never dropping
            // below 1. At maximum 200 and durability 100 it falls to 94, and 47 is reported.
            if (!broken && Wear > 0f && item.m_shared != null && item.m_shared.m_useDurability)
            {
                float full = item.GetMaxDurability();
                item.m_durability = Mathf.Max(1f, item.m_durability - full * Wear);
                LegendKit.Say(player, "legend_naegling_worn", Mathf.RoundToInt(100f * item.m_durability / Mathf.Max(1f, full)));
            }
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            // Fills in the swing count, grown radius, inner damage (Might × Share) and grown inner
            // ring.
            return Loc.T("legend_power_naegling_hondgemot", Every.ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Radius * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Inner * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture));
        }

        internal int Every = 3;
        internal float Radius = 16f;
        internal float Inner = 4f;
        internal float Share = 1.5f;
        internal float Outer = 0.35f;
        internal float Push = 140f;
        internal float Stagger = 4f;
        internal float Wear = 0.03f;
        internal float Broken = 0.55f;
        internal float Cooldown = 3f;
        internal string Look = "vfx_troll_groundslam";
        internal string Ring = "fx_goblinbrute_groundslam";
        internal string Flash = "fx_JotunWitch_LightningBolt_Explosion";
        internal string Sound = "sfx_trollfire_attack_slam_impact";
    }
}
