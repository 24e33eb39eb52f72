using System.Collections;
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    // An attack out of a sprint leaps the wielder forward over the foes and brings them down
    // in a ring of wind and lightning. The travel is moved by hand along an arc. Something solid
    // in the way cuts the leap short. After landing the fall waits briefly for the blow to
    // connect, then the ring goes off where the wielder stands.
    internal sealed class Skyfall
    {
        private float _readyAt;
        private bool _struck;

        internal bool Leaping;
        internal int Falls;

        internal float RadiusOf(ItemDrop.ItemData item)
        {
            return Mathf.Lerp(Radius, GrownRadius, Dalretor.Growth(item));
        }

        internal float ShareOf(ItemDrop.ItemData item)
        {
            return Mathf.Lerp(Share, GrownShare, Dalretor.Growth(item));
        }

        internal float CooldownOf(ItemDrop.ItemData item)
        {
            return Mathf.Lerp(Cooldown, GrownCooldown, Dalretor.Growth(item));
        }

        // Log out or drop the spear mid-leap: the cooldown and the leap start over.
        internal void Forget()
        {
            _readyAt = 0f;
            _struck = false;
            Leaping = false;
        }

        // Called when the blow lands, so the fall knows the blow connected.
        internal void Struck()
        {
            if (Leaping)
            {
                _struck = true;
            }
        }

        // True when the fall took off.
        internal bool Start(Player player, ItemDrop.ItemData item, bool scythe)
        {
            // No leap while airborne or swimming, during a leap, or during cooldown, so one leap
            // always finishes before another begins.
            if (player == null || item == null || player.IsDead() || Leaping || Time.time < _readyAt
                || player.IsSwimming() || !player.IsOnGround())
            {
                return false;
            }
            // Cooldown starts at take-off, so a leap cut short still costs its full cooldown.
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
            way = way.sqrMagnitude < 0.01f ? Vector3.forward : way.normalized;
            Vector3 start = player.transform.position;
            float reach = Leap;
            // Only solid things stop the leap; triggers are ignored.
            if (Physics.SphereCast(start + Vector3.up, 0.4f, way, out RaycastHit wall, Leap, OdinsRavens.Solid, QueryTriggerInteraction.Ignore))
            {
                reach = Mathf.Max(0f, wall.distance - 0.6f);
            }
            DalretorSky.Spread(player, 5, start, way, 1f, scythe);
            float began = Time.time;
            // Span is floored at 0.15 seconds so the arc always lasts a few frames and t never
            // divides by zero.
            float span = Mathf.Max(0.15f, Span);
            while (player != null && !player.IsDead() && Time.time - began < span)
            {
                float t = Mathf.Clamp01((Time.time - began) / span);
                // 4t(1-t) peaks at 1 when t is 0.5, so the arc tops out at Lift; with 2.4 m the
                // peak is 2.4 m up mid-leap.
                Vector3 spot = start + way * (reach * t) + Vector3.up * (Lift * 4f * t * (1f - t));
                // The arc is held on or above the ground so slopes do not sink the wielder into
                // terrain.
                spot.y = Mathf.Max(spot.y, LegendKit.Ground(spot).y);
                player.transform.position = spot;
                Dalretor.Still(player);
                yield return null;
            }
            // Leaping is cleared on every exit path so Start can run again.
            if (player == null || player.IsDead())
            {
                Leaping = false;
                yield break;
            }
            // The final spot is set exactly, since the last frame usually stops short of t = 1.
            Vector3 coming = start + way * reach;
            coming.y = Mathf.Max(coming.y, LegendKit.Ground(coming).y);
            player.transform.position = coming;
            Dalretor.Still(player);
            float until = Time.time + Mathf.Max(0f, Wait);
            // The ring waits for the blow, the Wait time, or the attack ending, whichever comes
            // first.
            while (!_struck && Time.time < until && player != null && !player.IsDead() && player.InAttack())
            {
                yield return null;
            }
            // Leaping is cleared before the ring, so a Struck call from the ring's own hits does
            // not count.
            Leaping = false;
            if (player == null || player.IsDead())
            {
                yield break;
            }
            // A failure in the ring is logged rather than thrown, so the coroutine ends and the
            // leap state is already cleared.
            try
            {
                Vector3 here = player.transform.position;
                float size = RadiusOf(item);
                DalretorSky.Spread(player, 6, here, way, size, scythe);
                float amount = LegendKit.Roll(player, item, ShareOf(item));
                foreach (Character near in Dalretor.Near(player, here, size))
                {
                    Dalretor.Hit(player, item, near, amount, scythe, Push, Stagger,
                        near.transform.position - here, Pvp);
                }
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
            return ", an attack from a sprint leaps " + Leap.ToString("0", CultureInfo.InvariantCulture)
                + " m and comes down in a ring of wind and lightning "
                + GrownRadius.ToString("0", CultureInfo.InvariantCulture) + " m out";
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            return Loc.T("legend_power_dalretor_skyfall",
                Mathf.RoundToInt(Leap).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(RadiusOf(item)).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(LegendKit.Might(item) * ShareOf(item)).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(CooldownOf(item)).ToString(CultureInfo.InvariantCulture));
        }

        internal float Leap = 7f;                // metres it carries the wielder, stopped short of whatever is in the way
        internal float Lift = 2.4f;              // height of the arc
        internal float Span = 0.5f;              // seconds to cross that leap
        internal float Wait = 0.4f;              // seconds for the blow to land before the ring goes off
        internal float Radius = 6f;              // the ring where the wielder lands, also up the ladder
        internal float GrownRadius = 8f;
        internal float Share = 0.5f;             // share of the blow all of them take
        internal float GrownShare = 1f;
        internal float Push = 45f;
        internal float Stagger = 1.5f;
        internal float Cooldown = 10f;           // seconds before the leap is ready again, shorter up the ladder
        internal float GrownCooldown = 6f;
        internal float Pvp = 0.5f;
        internal string Rise = "fx_DvergerMage_Support_start";
        internal string Look = "fx_eikthyr_stomp";
        internal string Hit = "fx_lightningweapon_hit";
        internal string Sound = "sfx_fallenvalkyrie_wingflap";
        internal string Land = "sfx_weapons_lightning_impact";
        internal Color Tint = new Color(0.45f, 0.72f, 1f, 1f);
        internal float Glow = 0.8f;
    }
}
