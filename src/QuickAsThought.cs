/*
 * Sidesteps an incoming blow while Megingjord is on and charged. Dodge filters the hit, then tries
 * both sides of the blow's line with Clear, starting with a different side each time. On success
 * it starts the cooldown, spends belt power and runs the Aside coroutine, which slides the player
 * over 0.07 s. Only a true result means the hit was put aside.
 */
using System.Collections;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// An attack that lands on the player while Megingjord is whole is put to the side instead,
    /// one step to one side, under a lightning strike.
    /// </summary>
    internal sealed class QuickAsThought
    {
        private float _readyAt;
        private bool _left;

        /// <summary>
        /// Belt power needed, clamped to 0..1.
        /// </summary>
        internal float Need = 1f;
        internal float Cooldown = 6f;
        internal float Step = 2.6f;
        internal float Cost = 0.35f;
        internal string Look = "vfx_lightningstaff_fire";
        internal string Sound = "sfx_staff_lightning_fire";

        internal bool Ready { get { return Time.time >= _readyAt; } }

        /// <summary>How the power is stated.</summary>
        internal string Forge(Legend legend)
        {
            _readyAt = 0f;
            return ", and while Megingjord is at full strength the next blow finds nobody there, once every " +
                   Mathf.RoundToInt(Cooldown).ToString(CultureInfo.InvariantCulture) + " s";
        }

        /// <summary>True when the hit has been put aside.</summary>
        internal bool Dodge(Player player, Megingjord belt, HitData hit)
        {
            if (player == null || belt == null || hit == null || !Ready || !belt.On) return false;
            // The 0.001 tolerance lets a belt at Need within float error count; with Need 1, power
            // of 0.999 passes.
            if (belt.Power < Mathf.Clamp01(Need) - 0.001f) return false;
            var attacker = hit.GetAttacker();
            // Only dodgeable hits from non-player attackers other than the player themselves
            // qualify.
            if (attacker == null || attacker == player || attacker.IsPlayer() || !hit.m_dodgeable) return false;
            if (hit.GetTotalDamage() <= 0f) return false;
            var toward = OdinsRavens.Flat(hit.m_dir);
            // A flat hit direction falls back to the line from attacker to player, and then to the
            // player's facing.
            if (toward.sqrMagnitude < 0.01f) toward = OdinsRavens.Flat(player.transform.position - attacker.transform.position);
            if (toward.sqrMagnitude < 0.01f) toward = player.transform.forward;
            toward.Normalize();
            // Up crossed with the blow's direction gives a horizontal vector at right angles to
            // it, the sideways axis for the step.
            var normal = Vector3.Cross(Vector3.up, toward);
            var side = normal.normalized;
            // The side flips before the tries, so successive dodges lead with opposite sides.
            _left = !_left;
            var from = player.transform.position;
            var far = Mathf.Clamp(Step, 0.8f, 6f);
            var to = from;
            var found = false;
            for (var tries = 0; tries < 2 && !found; tries++)
            {
                // When _left is true the first try uses +side and the second -side, and the
                // reverse when it is false; the 0.25 of toward tilts the step a little along the
                // hit's direction.
                var pick = ((tries == 0) == _left ? side : -side) + toward * 0.25f;
                found = Clear(from, pick.normalized, far, out to);
            }
            // If neither side is clear, nothing is spent and the cooldown does not start.
            if (!found) return false;
            _readyAt = Time.time + Mathf.Max(0.5f, Cooldown);
            belt.Spend(Cost);
            Supporters.Run(Aside(player, from, to));
            var up = Vector3.up * 1f;
            ThrudhendrArc.Strike(from + up, to + up, 0.3f, 0.06f, 0.2f, 3f);
            ThrudhendrLooks.Show(Look, from + up);
            Thrudhendr.Show(Sound, from);
            LegendKit.Say(player, "legend_thrudhendr_reflex");
            return true;
        }

        /// <summary>A step to one side, as far as it goes without a wall, a drop or a rise in the way.</summary>
        private static bool Clear(Vector3 from, Vector3 way, float far, out Vector3 at)
        {
            at = from;
            // Tries the longest step first and shortens it by 0.5 m down to 1 m; Step 2.6 tries
            // 2.6, 2.1, 1.6 and 1.1.
            for (var d = far; d >= 1f; d -= 0.5f)
            {
                var step = from + way * d;
                step.y = VegtamrLooks.Floor(step, from.y);
                // Rejects a floor more than 1.2 m above or below the start.
                if (Mathf.Abs(step.y - from.y) > 1.2f) continue;
                // A waist-high line to the spot must be free of solid geometry, and a capsule of
                // radius 0.35 from 0.5 to 1.6 m up must fit there.
                if (Physics.Linecast(from + Vector3.up * 0.9f, step + Vector3.up * 0.9f,
                    OdinsRavens.Solid, QueryTriggerInteraction.Ignore)) continue;
                if (Physics.CheckCapsule(step + Vector3.up * 0.5f, step + Vector3.up * 1.6f, 0.35f,
                    OdinsRavens.Solid, QueryTriggerInteraction.Ignore)) continue;
                at = step;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Holds the original rotation and lerps to the target over 0.07 s, stopping early if the
        /// player dies or is gone.
        /// </summary>
        private static IEnumerator Aside(Player player, Vector3 from, Vector3 to)
        {
            var began = Time.time;
            var facing = player.transform.rotation;
            while (player != null && !player.IsDead())
            {
                var p = Mathf.Clamp01((Time.time - began) / 0.07f);
                var at = Vector3.Lerp(from, to, p);
                CreatureMover.Move(player, at, facing);
                Vegtamr.Settle(player, at.y);
                if (p >= 1f) yield break;
                yield return null;
            }
        }

        /// <summary>The localised description of the power.</summary>
        internal string Describe(ItemDrop.ItemData item)
        {
            return Loc.T("legend_power_thrudhendr_reflex",
                Mathf.RoundToInt(Cooldown).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Step).ToString(CultureInfo.InvariantCulture));
        }
    }
}
