/*
 * Leaps the wielder forward in an arc and then stomps everything around the landing spot. Start
 * checks the cooldown, the ground and that no leap is running, sets the cooldown and Leaping, and
 * runs Fall as a coroutine. Fall moves the player along the arc over Span seconds, stopping short
 * of any wall. After landing it waits up to Wait seconds for Struck to report the swing has
 * landed, then hits foes in a radius that grows with the item. Leaping and the struck flag are
 * shared between Start, Struck and Fall, and Forget clears them.
 */
using System.Collections;
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    // An attack leaps the wielder forward and comes down in a stomp of wind and lightning.
    internal sealed class Skyfall
    {
        internal float Leap = 7f;
        internal float Lift = 2.4f;
        internal float Span = 0.5f;
        internal float Wait = 0.4f;
        internal float Radius = 6f;
        internal float GrownRadius = 8f;
        internal float Share = 0.5f;
        internal float GrownShare = 1f;
        internal float Push = 45f;
        internal float Stagger = 1.5f;
        internal float Cooldown = 10f;
        internal float GrownCooldown = 6f;
        internal float Pvp = 0.5f;
        internal string Rise = "fx_DvergerMage_Support_start";
        internal string Look = "fx_eikthyr_stomp";
        internal string Hit = "fx_lightningweapon_hit";
        internal string Sound = "sfx_fallenvalkyrie_wingflap";
        internal string Land = "sfx_weapons_lightning_impact";
        internal Color Tint = new Color(0.45f, 0.72f, 1f, 1f);
        internal float Glow = 0.8f;
        internal bool Leaping;
        internal int Falls;

        private float _readyAt;
        private bool _struck;

        internal float RadiusOf(ItemDrop.ItemData item) { return Mathf.Lerp(Radius, GrownRadius, Dalretor.Growth(item)); }
        internal float ShareOf(ItemDrop.ItemData item) { return Mathf.Lerp(Share, GrownShare, Dalretor.Growth(item)); }
        /// <summary>
        /// The cooldown shrinks with growth, from 10 s toward 6 s; at growth 0.5 it is 8 s.
        /// </summary>
        internal float CooldownOf(ItemDrop.ItemData item) { return Mathf.Lerp(Cooldown, GrownCooldown, Dalretor.Growth(item)); }

        internal void Forget()
        {
            _readyAt = 0f;
            _struck = false;
            Leaping = false;
        }

        // The swing has landed while leaping, so the stomp need not wait longer.
        internal void Struck()
        {
            // A hit reported outside a leap is ignored, so a stale hit cannot cut short the next
            // stomp's wait.
            if (Leaping) _struck = true;
        }

        internal bool Start(Player player, ItemDrop.ItemData item, bool scythe)
        {
            if (player == null || item == null || player.IsDead()) return false;
            // Leaping blocks a second leap even once the cooldown has passed, because a slow
            // landing can outlast it.
            if (Leaping || Time.time < _readyAt) return false;
            if (player.IsSwimming() || !player.IsOnGround()) return false;
            // The cooldown starts when the leap starts, so a leap cut short by death still spends
            // it.
            _readyAt = Time.time + CooldownOf(item);
            Falls++;
            Leaping = true;
            _struck = false;
            Supporters.Run(Fall(player, item, scythe));
            return true;
        }

        private IEnumerator Fall(Player player, ItemDrop.ItemData item, bool scythe)
        {
            Vector3 way = player.transform.forward;
            way.y = 0f;
            // Only the flat heading is used; a heading that is nearly vertical falls back to world
            // forward.
            way = way.sqrMagnitude < 0.01f ? Vector3.forward : way.normalized;
            Vector3 start = player.transform.position;

            float reach = Leap;
            // The sphere is cast from 1 m above the feet with a 0.4 m radius. A wall 3 m ahead
            // cuts the reach to 3 − 0.6 = 2.4 m, and a wall closer than 0.6 m cuts it to 0.
            if (Physics.SphereCast(start + Vector3.up * 1f, 0.4f, way, out RaycastHit wall, Leap, OdinsRavens.Solid, QueryTriggerInteraction.Ignore))
                reach = Mathf.Max(0f, wall.distance - 0.6f);

            DalretorSky.Spread(player, 5, start, way, 1f, scythe);

            float began = Time.time;
            // The span is floored at 0.15 s so t always moves forward and the division stays
            // finite.
            float span = Mathf.Max(0.15f, Span);
            while (player != null && !player.IsDead() && Time.time - began < span)
            {
                float t = Mathf.Clamp01((Time.time - began) / span);
                // The height Lift × 4t(1 − t) is 0 at both ends and peaks at t = 0.5 at exactly
                // Lift, 2.4 m.
                Vector3 at = start + way * (reach * t) + Vector3.up * (Lift * 4f * t * (1f - t));
                // The arc is lifted wherever terrain rises above it, so the wielder never passes
                // through the ground.
                at.y = Mathf.Max(at.y, LegendKit.Ground(at).y);
                player.transform.position = at;
                Dalretor.Still(player);
                yield return null;
            }
            // Death mid-leap clears Leaping so a later Start is not blocked forever.
            if (player == null || player.IsDead())
            {
                Leaping = false;
                yield break;
            }

            Vector3 down = start + way * reach;
            down.y = Mathf.Max(down.y, LegendKit.Ground(down).y);
            // The landing spot is set explicitly because the last frame of the loop may end short
            // of t = 1.
            player.transform.position = down;
            Dalretor.Still(player);

            // The stomp waits a moment for the swing it came from.
            float until = Time.time + Mathf.Max(0f, Wait);
            // The wait ends on whichever comes first: the swing landing, the timeout, death, or
            // the attack ending.
            while (!_struck && Time.time < until && player != null && !player.IsDead() && player.InAttack())
                yield return null;
            // Leaping is cleared before the damage, so a Struck call from here on changes nothing.
            Leaping = false;
            if (player == null || player.IsDead()) yield break;

            // Any exception in the stomp is logged through Warn instead of escaping the coroutine.
            try
            {
                Vector3 landed = player.transform.position;
                float radius = RadiusOf(item);
                DalretorSky.Spread(player, 6, landed, way, radius, scythe);
                // One roll serves every foe in the ring, and each is pushed away from the landing
                // point.
                float amount = LegendKit.Roll(player, item, ShareOf(item));
                foreach (Character foe in Dalretor.Near(player, landed, radius))
                    Dalretor.Hit(player, item, foe, amount, scythe, Push, Stagger, foe.transform.position - landed, Pvp);
                LegendKit.Say(player, "legend_dalretor_skyfall");
            }
            catch (System.Exception e)
            {
                LegendKit.Warn("the skyfall missed the ground", e);
            }
        }

        internal string Forge()
        {
            Forget();
            // The summary quotes GrownRadius, the fully grown figure, not the item's current
            // radius.
            return ", an attack from a sprint leaps " + Leap.ToString("0", CultureInfo.InvariantCulture)
                + " m and comes down in a ring of wind and lightning " + GrownRadius.ToString("0", CultureInfo.InvariantCulture) + " m out";
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            return Loc.T("legend_power_dalretor_skyfall",
                Mathf.RoundToInt(Leap).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(RadiusOf(item)).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(LegendKit.Might(item) * ShareOf(item)).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(CooldownOf(item)).ToString(CultureInfo.InvariantCulture));
        }
    }
}
