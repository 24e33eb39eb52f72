using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    // Every few blows the spear sends its spirit out and back along the aim, and the scythe
    // throws a fan of wing shards instead.
    internal sealed class SkySpear
    {
        private int _swings;
        private float _next;
        internal int Thrown;
        internal int Shed;

        // Share of the blow thrown, bigger up the refining ladder.
        internal float ShareOf(ItemDrop.ItemData item)
        {
            return Mathf.Lerp(Share, GrownShare, Dalretor.Growth(item));
        }

        // Share of the blow the shards carry, also up the ladder.
        internal float ShardShareOf(ItemDrop.ItemData item)
        {
            return Mathf.Lerp(ShardShare, GrownShardShare, Dalretor.Growth(item));
        }

        // Log out or put the spear away mid-chain: the count and the cooldown start over.
        internal void Forget()
        {
            _swings = 0;
            _next = 0f;
        }

        // True when a throw went out. The middle blow of a chain always throws, other blows
        // only every Nth one, and never before the cooldown is over.
        internal bool Swing(Player player, ItemDrop.ItemData item, Legend legend, bool scythe, bool middle)
        {
            if (player == null || item == null || player.IsDead())
            {
                return false;
            }
            // The count grows even during cooldown, so a throw is due as soon as the cooldown
            // ends.
            _swings++;
            // Every is floored at 1 so a zero or negative setting throws on each blow instead of
            // never.
            if ((!middle && _swings < Mathf.Max(1, Every)) || Time.time < _next)
            {
                return false;
            }
            // Both the count and the cooldown reset only when a throw actually goes out.
            _swings = 0;
            // The cooldown is floored at 0.2 seconds whatever the setting.
            _next = Time.time + Mathf.Max(0.2f, Cooldown);
            Vector3 from = player.GetCenterPoint() + Vector3.up * 0.35f;
            Vector3 aim = player.GetAimDir(from);
            // A near-zero aim falls back to facing so Normalize has a real direction to work with.
            if (aim.sqrMagnitude < 0.01f)
            {
                aim = player.transform.forward;
            }
            aim.Normalize();
            if (scythe)
            {
                return Wing(player, item, from, aim);
            }
            Thrown++;
            DalretorSky.Spread(player, 1, from, aim, Range, false);
            Supporters.Run(DalretorSky.Fly(player, item, legend, from, aim, this));
            return true;
        }

        // The scythe's throw: wing shards cast in a fan, the damage rolled once and shared
        // between them.
        private bool Wing(Player player, ItemDrop.ItemData item, Vector3 from, Vector3 aim)
        {
            GameObject prefab = LegendKit.Prefab(Source);
            if (prefab == null)
            {
                return false;
            }
            // The damage is rolled once for the whole fan, so all shards share the same amount.
            float amount = LegendKit.Roll(player, item, ShardShareOf(item));
            int shards = Mathf.Max(1, Shards);
            for (int i = 0; i < shards; i++)
            {
                // A fan across the swing's own direction.
                float bearing = shards == 1 ? 0f : Mathf.Lerp(-Fan * 0.5f, Fan * 0.5f, i / (float)(shards - 1));
                Vector3 dir = Quaternion.AngleAxis(bearing, Vector3.up) * aim;
                // Lifetime is range over speed plus a small margin: 16 / 36 + 0.1 is about 0.54
                // seconds; speed is floored at 1 to avoid dividing by zero.
                Projectile shot = LegendKit.Shoot(prefab, player, item, from + dir * 0.8f, dir, ShardSpeed,
                    Dalretor.Bite(amount * 0.4f, true), Push, ShardRange / Mathf.Max(1f, ShardSpeed) + 0.1f);
                // A shard that could not be spawned is skipped; the rest of the fan still goes
                // out.
                if (shot == null)
                {
                    continue;
                }
                if (!LegendFx.Blind)
                {
                    LegendKit.Drench(shot.gameObject, Tint, Glow, false);
                }
                shot.m_onHit = delegate (Collider col, Vector3 point, bool water)
                {
                    Dalretor.Look(Hit, point, 0.6f, Tint, Glow);
                    foreach (Character near in Dalretor.Near(player, point, ShardBlast))
                    {
                        // Each shard lands 40 percent directly and 60 percent as splash on
                        // everyone within ShardBlast of the hit point.
                        Dalretor.Hit(player, item, near, amount * 0.6f, true, Push, 0.5f,
                            near.transform.position - point, Pvp);
                    }
                };
            }
            Shed++;
            DalretorSky.Spread(player, 2, from, aim, ShardRange, true);
            return true;
        }

        internal string Forge()
        {
            // Forging resets the chain so an old count does not carry over to the new weapon.
            Forget();
            return ", the middle blow of a chain sends the spear's spirit "
                + Range.ToString("0", CultureInfo.InvariantCulture) + " m and back, or the scythe throws "
                + Shards.ToString(CultureInfo.InvariantCulture) + " wing shards";
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            float might = LegendKit.Might(item);
            return Loc.T("legend_power_dalretor_spear",
                Every.ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Range).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(might * ShareOf(item)).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(might * ShareOf(item) * Back).ToString(CultureInfo.InvariantCulture),
                Shards.ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(might * ShardShareOf(item)).ToString(CultureInfo.InvariantCulture));
        }

        internal int Every = 3;                     // every Nth regular blow throws
        internal float Share = 0.3f;
        internal float GrownShare = 0.6f;
        internal float Back = 0.5f;                 // damage on the return leg
        internal float Speed = 30f;
        internal float Range = 22f;
        internal float Lane = 1.1f;
        internal float Push = 12f;
        // The scythe's shape:
        internal int Shards = 3;                    // wing shards thrown per swing
        internal float Fan = 26f;                   // spread across the swing's own direction, degrees
        internal float ShardSpeed = 36f;
        internal float ShardRange = 16f;
        internal float ShardShare = 0.2f;           // share of the blow the shards carry
        internal float GrownShardShare = 0.4f;      // same, up the refining ladder
        internal float ShardBlast = 1.6f;           // neighbours caught where a shard lands
        internal float Cooldown = 1.2f;
        internal float Size = 1f;
        internal float Pvp = 0.5f;
        internal string Source = "fallenvalkyrie_feather_projectile";
        internal string Cast = "sfx_spear_throw";
        internal string ShardCast = "sfx_fallenvalkyrie_wingflap";
        internal string Hit = "fx_lightningweapon_hit";
        internal Color Tint = new Color(0.45f, 0.72f, 1f, 1f);
        internal float Glow = 0.9f;
    }
}
