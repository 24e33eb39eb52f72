/*
 * Counts the wielder's swings and, on every Every-th swing or on a chain's middle blow, lets one
 * through once the cooldown has passed. The spear then hands the throw to DalretorSky.Fly as a
 * coroutine, and the scythe fans wing shards that each burst on impact. The swing count and the
 * next-ready time are the only state kept between calls; Forget clears both, and Forge calls it
 * before returning its summary. Describe builds the localized text from the same fields.
 */
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    // Every few swings, or on the middle blow of a chain, the spear throws its spirit and
    // the scythe throws wing shards.
    internal sealed class SkySpear
    {
        internal int Every = 3;
        internal float Share = 0.3f;
        internal float GrownShare = 0.6f;
        internal float Back = 0.5f;
        internal float Speed = 30f;
        internal float Range = 22f;
        internal float Lane = 1.1f;
        internal float Push = 12f;
        internal int Shards = 3;
        internal float Fan = 26f;
        internal float ShardSpeed = 36f;
        internal float ShardRange = 16f;
        internal float ShardShare = 0.2f;
        internal float GrownShardShare = 0.4f;
        internal float ShardBlast = 1.6f;
        internal float Cooldown = 1.2f;
        internal float Size = 1f;
        internal float Pvp = 0.5f;
        internal string Source = "fallenvalkyrie_feather_projectile";
        internal string Cast = "sfx_spear_throw";
        internal string ShardCast = "sfx_fallenvalkyrie_wingflap";
        internal string Hit = "fx_lightningweapon_hit";
        internal Color Tint = new Color(0.45f, 0.72f, 1f, 1f);
        internal float Glow = 0.9f;
        internal int Thrown;
        internal int Shed;

        private int _swings;
        private float _next;

        /// <summary>
        /// Lerp between the base and grown share by the item's growth, which Mathf.Lerp clamps to
        /// 0..1; at growth 0.5 this gives 0.3 + 0.5 × 0.3 = 0.45.
        /// </summary>
        internal float ShareOf(ItemDrop.ItemData item) { return Mathf.Lerp(Share, GrownShare, Dalretor.Growth(item)); }
        internal float ShardShareOf(ItemDrop.ItemData item) { return Mathf.Lerp(ShardShare, GrownShardShare, Dalretor.Growth(item)); }

        internal void Forget()
        {
            _swings = 0;
            _next = 0f;
        }

        // Returns false when the swing carried nothing.
        internal bool Swing(Player player, ItemDrop.ItemData item, Legend legend, bool scythe, bool middle)
        {
            if (player == null || item == null || player.IsDead()) return false;
            _swings++;
            // A middle blow skips the count but not the cooldown. With Every 3, swings one and two
            // return here and the third goes on.
            if (!middle && _swings < Mathf.Max(1, Every)) return false;
            // A swing blocked here keeps its count, so the first swing after the cooldown fires
            // without counting up again.
            if (Time.time < _next) return false;
            _swings = 0;
            // The cooldown is floored at 0.2 s, and it is set before the scythe path runs, so a
            // volley that fails for a missing prefab still spends it.
            _next = Time.time + Mathf.Max(0.2f, Cooldown);
            Vector3 from = player.GetCenterPoint() + Vector3.up * 0.35f;
            Vector3 aim = player.GetAimDir(from);
            // A near-zero aim falls back to the body's forward so Normalize has a real direction
            // to work on.
            if (aim.sqrMagnitude < 0.01f) aim = player.transform.forward;
            aim.Normalize();
            if (scythe) return Wing(player, item, from, aim);
            Thrown++;
            // The spear throws its own spirit.
            DalretorSky.Spread(player, 1, from, aim, Range, false);
            Supporters.Run(DalretorSky.Fly(player, item, legend, from, aim, this));
            return true;
        }

        // The scythe throws no long spear; it throws wing shards.
        private bool Wing(Player player, ItemDrop.ItemData item, Vector3 from, Vector3 aim)
        {
            GameObject source = LegendKit.Prefab(Source);
            if (source == null) return false;
            // The amount is rolled once per volley, and every shard's direct hit and burst use
            // that same roll.
            float amount = LegendKit.Roll(player, item, ShardShareOf(item));
            int count = Mathf.Max(1, Shards);
            for (int i = 0; i < count; i++)
            {
                // The shards spread evenly across Fan degrees around the aim: 3 shards over 26°
                // fly at -13°, 0° and 13°, and a single shard flies straight.
                float angle = count == 1 ? 0f : Mathf.Lerp(-Fan * 0.5f, Fan * 0.5f, i / (float)(count - 1));
                Vector3 way = Quaternion.AngleAxis(angle, Vector3.up) * aim;
                // The lifetime is range over speed plus a small margin, 16 / 36 + 0.1 ≈ 0.54 s, so
                // a shard dies near ShardRange. A direct hit deals 0.4 of the amount.
                Projectile shard = LegendKit.Shoot(source, player, item, from + way * 0.8f, way, ShardSpeed, Dalretor.Bite(amount * 0.4f, true), Push, ShardRange / Mathf.Max(1f, ShardSpeed) + 0.1f);
                if (shard == null) continue;
                if (!LegendFx.Blind) LegendKit.Drench(shard.gameObject, Tint, Glow);
                // Each shard's hit handler keeps the player, item and rolled amount, and deals 0.6
                // of the amount to every foe within ShardBlast of the impact point, pushed away
                // from it.
                shard.m_onHit = (collider, point, water) =>
                {
                    Dalretor.Look(Hit, point, 0.6f, Tint, Glow);
                    foreach (Character foe in Dalretor.Near(player, point, ShardBlast))
                        Dalretor.Hit(player, item, foe, amount * 0.6f, true, Push, 0.5f, foe.transform.position - point, Pvp);
                };
            }
            // Shed counts volleys rather than shards.
            Shed++;
            DalretorSky.Spread(player, 2, from, aim, ShardRange, true);
            return true;
        }

        internal string Forge()
        {
            Forget();
            return ", the middle blow of a chain sends the spear's spirit " + Range.ToString("0", CultureInfo.InvariantCulture)
                + " m and back, or the scythe throws " + Shards.ToString(CultureInfo.InvariantCulture) + " wing shards";
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            float might = LegendKit.Might(item);
            // Arguments in order are Every, range, the throw's damage, the return blow's damage
            // (share times Back), shard count and shard damage. With might 100 and share 0.3 that
            // gives 30 and 15.
            return Loc.T("legend_power_dalretor_spear",
                Every.ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Range).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(might * ShareOf(item)).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(might * ShareOf(item) * Back).ToString(CultureInfo.InvariantCulture),
                Shards.ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(might * ShardShareOf(item)).ToString(CultureInfo.InvariantCulture));
        }
    }
}
