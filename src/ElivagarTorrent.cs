using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The Elivagar torrent: while the secondary attack is held, a hand-orb
    /// swells over the palms through the windup, then a beam pours along the
    /// aim, sweeping damage on a fixed cadence at a share of might that rises
    /// across the hold and costing stamina per second. It stops when the key
    /// is let go, stamina runs out or the longest hold has passed, and then
    /// rests for a cooldown.
    /// </summary>
    internal sealed class ElivagarTorrent
    {
        /// <summary>The windup, longest hold, reach, width, tick gap and the damage share at the start and end of the hold.</summary>
        internal float Windup = 0.35f, Most = 4f, Range = 40f, Width = 1.3f, Every = 0.2f, Start = 0.1f;
        internal float End = 0.24f, Push = 20f;

        /// <summary>The hold's fee per second, the opening fee, and the cooldown.</summary>
        internal float Stamina = 10f, Open = 12f, Cooldown = 7f;

        /// <summary>The gap between the beam's visible bolts and their speed.</summary>
        internal float Gap = 0.18f, Speed = 80f;
        internal HitData.DamageType Element = HitData.DamageType.Frost;

        /// <summary>The beam's projectile, its hit effect, the hand charge and its sound.</summary>
        internal string Source = "projectile_beam", Hit = "fx_goblinking_beam_hit",
            Charge = "fx_goblinking_nova_hand", Sound = "sfx_goblinking_beam";

        /// <summary>The beam's cloned prefab, and whether the key is down.</summary>
        internal GameObject Made;
        internal bool Held;

        /// <summary>The hand-orb and its light, its size, whether the torrent is on, when it began, and the clocks of the ticks, bolts, hit effect, cooldown and messages.</summary>
        private GameObject _orb;
        private Light _orbLamp;
        private float _orbSize;
        private bool _on;
        private float _since, _nextTick, _nextBolt, _nextHit, _readyAt, _toldAt;

        /// <summary>Whether the torrent is pouring.</summary>
        internal bool On => _on;

        /// <summary>The torrent's make, for the report line.</summary>
        internal string Forge(Legend legend)
        {
            _on = false;
            _readyAt = 0f;
            _tint = legend.HaloColour;
            Made = MagicGloves.Clone(legend, "_Torrent", Source, legend.HaloColour, OrbBright, "", true);
            if (Made == null)
                return ", no Elivagar torrent (the game has no " + Source + ")";
            return ", and the secondary attack pours the Elivagar torrent from both palms";
        }

        /// <summary>The held torrent, once a frame: opens it when the key is down and the wielder is free, then pays the stamina, shows the beam and deals its damage on the tick.</summary>
        internal void Tick(Player player, ItemDrop.ItemData item)
        {
            // Any frame with the key up or no beam prefab ends the torrent and begins the cooldown
            // if it was pouring.
            if (!Held || Made == null) { Stop(); return; }
            if (!_on)
            {
                // It does not open while the wielder is busy or unsteady; it waits silently and
                // tries next frame.
                if (player.InAttack() || player.IsStaggering() || player.InDodge() || !player.IsOnGround()
                    || player.IsSwimming() || player.IsAttached()) return;
                if (Time.time < _readyAt)
                {
                    Tell(player, Loc.T("legend_elivagar_rest", Mathf.CeilToInt(_readyAt - Time.time)));
                    return;
                }
                // Opening needs the opening fee plus a quarter second of hold fee: 12 + 2.5 = 14.5
                // with the defaults.
                if (!player.HaveStamina(Open + Stamina * 0.25f))
                {
                    if (Hud.instance != null) Hud.instance.StaminaBarEmptyFlash();
                    return;
                }
                player.UseStamina(Open);
                _on = true;
                _since = Time.time;
                // Ticks, bolts and hit effects all wait out the windup, while only the orb grows.
                _nextTick = Time.time + Windup;
                _nextBolt = Time.time + Windup;
                _nextHit = Time.time + Windup;
                Kindle(player);
                OdinsTwinBlades.Show(Sound, player.GetCenterPoint());
                return;
            }
            if (player.IsDead() || player.IsStaggering() || player.IsSwimming()
                || player.IsAttached() || player.IsTeleporting())
            {
                Stop();
                return;
            }
            float held = Time.time - _since;
            // Defaults end the hold 4.35 s after it began: windup plus longest hold.
            if (held >= Windup + Most)
            {
                Stop();
                return;
            }
            player.FaceLookDirection();
            Glow(player, held);
            if (held < Windup) return;
            // The hold's stamina fee, per second.
            float fee = Stamina * Time.deltaTime;
            if (fee > 0f)
            {
                // Once stamina can't meet a frame's fee the torrent stops and the cooldown starts.
                if (!player.HaveStamina(fee))
                {
                    Stop();
                    return;
                }
                player.UseStamina(fee);
            }
            var hands = MagicGloves.Palms(player);
            var dir = ((Humanoid)player).GetAimDir(hands);
            if (dir.sqrMagnitude < 0.01f)
                dir = player.transform.forward;
            dir.Normalize();
            var grown = LegendGrowth.Reach(item);
            float reach = MagicGloves.Lane(hands, dir, Range * grown);
            // The beam's visible bolts down the lane, carrying no damage; the
            // sweep below is the damage.
            while (Time.time >= _nextBolt)
            {
                _nextBolt += LegendFx.Slow(Gap, Gap * 0.5f);
                JarlPowers.Shoot(Made, player, item, hands + dir * OrbAhead, dir, Speed, default(HitData.DamageTypes),
                    0f, Mathf.Max(0.05f, reach / Speed));
            }
            if (Time.time >= _nextHit)
            {
                _nextHit = Time.time + LegendFx.Slow(OrbFull, 0.3f);
                MagicGloves.Look(Hit, hands + dir * reach, Quaternion.LookRotation(-dir),
                    LegendFx.Big(0.7f, 1f), 0.6f);
            }
            if (Time.time < _nextTick) return;
            // Steps on from the last tick, not from now, so a late frame is made up and ticks stay
            // 0.2 s apart on average.
            _nextTick = _nextTick + Every;
            // 0 when the windup ends, 1 at the longest hold; Most under 0.1 is taken as 0.1 so the
            // share stays finite.
            float done = Mathf.Clamp01((held - Windup) / Mathf.Max(0.1f, Most));
            var blunt = OdinsTwinBlades.Roll(player, item, Mathf.Lerp(Start, End, done));
            int struck = MagicGloves.Sweep(player, item, hands, dir, reach, Width * grown,
                JarlPowers.Of(Element, blunt), Push);
            if (struck > 0)
                Plugin.Detail("Supporter legendaries: the Elivagar torrent washed over " + struck + ".");
        }

        /// <summary>The torrent lets go; the talent rests a moment.</summary>
        internal void Stop()
        {
            Quench();
            // The orb is always cleared; the cooldown is set only when the torrent was really
            // pouring.
            if (!_on) return;
            _on = false;
            _readyAt = Time.time + Cooldown;
        }

        /// <summary>The kindled hand-orb in the torrent's tint.</summary>
        private void Kindle(Player player)
        {
            Quench();
            _orb = MagicGloves.HandOrb(_tint);
            if (_orb == null) return;
            _orb.transform.position = MagicGloves.Palms(player);
            _orbSize = LegendFx.Big(OrbSize, OrbFull);
            // The orb starts at a tenth of its size and swells in Glow.
            _orb.transform.localScale = Vector3.one * (_orbSize * 0.1f);
            if (LegendFx.Soft)
            {
                // The sphere's inward pull is left out in the soft mode.
                var pull = _orb.transform.Find("MP_GloveSphere/pull");
                if (pull != null) pull.gameObject.SetActive(false);
            }
            _orbLamp = _orb.GetComponentInChildren<Light>();
            if (_orbLamp != null)
            {
                _orbLamp.range = OrbReach;
                _orbLamp.intensity = OrbBright * 0.4f;
            }
            _orb.SetActive(true);
            // Kept past the longest hold by one second, so a forgotten orb still goes away.
            LegendFx.Keep(_orb, Windup + Most + 1f);
        }

        /// <summary>The orb's size, full size, pulse, beat, light reach and brightness.</summary>
        private const float OrbSize = 0.32f, OrbFull = 0.45f, OrbPulse = 0.08f, OrbBeat = 11f, OrbReach = 4.5f, OrbBright = 2.2f;

        /// <summary>The orb's tint, taken at Forge.</summary>
        private Color _tint = Color.cyan;

        /// <summary>How far ahead of the palms the bolts start.</summary>
        private const float OrbAhead = 0.15f;

        /// <summary>The orb follows the palms, swells to full across the windup and breathes once the beam is out.</summary>
        private void Glow(Player player, float held)
        {
            if (_orb == null) return;
            _orb.transform.position = MagicGloves.Palms(player);
            float swell = Windup > 0f ? Mathf.Clamp01(held / Windup) : 1f;
            float breath = held < Windup ? 1f : 1f + OrbPulse * Mathf.Sin((held - Windup) * OrbBeat);
            // Never shrinks below the starting tenth, even when the pulse dips.
            _orb.transform.localScale = Vector3.one * Mathf.Max(_orbSize * 0.1f, _orbSize * swell * breath);
            if (_orbLamp != null)
                _orbLamp.intensity = OrbBright * (0.4f + 0.6f * swell) * breath;
        }

        /// <summary>The hand-orb away.</summary>
        private void Quench()
        {
            if (_orb != null) Object.Destroy(_orb);
            _orb = null;
            _orbLamp = null;
        }

        /// <summary>A refusal message, once per second and a half at most.</summary>
        private void Tell(Player player, string text)
        {
            if (Time.time < _toldAt) return;
            _toldAt = Time.time + 1.5f;
            player.Message(MessageHud.MessageType.TopLeft, text);
        }

        /// <summary>The per-level damage line: the damage per second at the start and end, the reach, the longest hold and the stamina per second.</summary>
        internal string Describe(ItemDrop.ItemData item)
        {
            float s = OdinsTwinBlades.Might(item);
            return Loc.T("legend_power_elivagar_torrent",
                Mathf.RoundToInt(s * Start / Every).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(s * End / Every).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Range * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture),
                Most.ToString("0.#", CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Stamina).ToString(CultureInfo.InvariantCulture));
        }
    }
}
