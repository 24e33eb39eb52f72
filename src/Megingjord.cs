/*
 * Runs a toggled belt buff: Toggle pays a stamina cost to switch it on, Tick raises its power each
 * frame and charges upkeep, and Loosen switches it off and removes the cloak visual. While on,
 * power climbs from Start toward 1 over Rise seconds and jumps by PerHit on each Landed call,
 * while Spend lowers it. Quicker, Swifter and Bite scale their boosts with that power, and the
 * static Worn exposes the instance currently switched on. Switching off by hand, or running out of
 * both eitr and stamina, sets a cooldown that Toggle checks before it will switch on again.
 */
using System;
using System.Globalization;
using UnityEngine;

using Time = UnityEngine.Time;
namespace CysaRa.Content
{
    internal sealed class Megingjord
    {
        internal float Speed = 0.25f;
        internal float Haste = 0.3f;
        internal float Share = 0.2f;

        internal float Start = 0.45f;
        internal float Rise = 6f;
        internal float PerHit = 0.07f;
        internal float Drain = 3f;
        internal float Eitr = 2.5f;
        internal float Stamina = 15f;
        internal float Cooldown = 1.5f;
        internal string Look = "vfx_lightningstaff_fire";
        internal string Spark = "fx_lightningweapon_hit";
        internal string Sound = "sfx_weapons_lightning_enable";
        internal string Full = "sfx_staff_lightning_fire";

        private bool _on;
        private float _power;
        private float _readyAt;
        private float _owed;
        private float _paidAt;
        private bool _saidFull;
        private ThrudhendrCloak _cloak;

        /// <summary>
        /// Shared across instances: the last one switched on claims it, and Loosen clears it only
        /// while it still points at the loosening instance, so one instance switching off never
        /// drops another's claim.
        /// </summary>
        private static Megingjord _worn;
        internal static Megingjord Worn
        {
            // Gives null while the stored instance is off, so callers need only a null check.
            get { return _worn != null && _worn._on ? _worn : null; }
        }
        internal bool On
        {
            get { return _on; }
        }

        internal float Power
        {
            get { return _on ? _power : 0f; }
        }

        internal bool AtFull
        {
            // Uses the same 0.999 threshold as Grow's full announcement.
            get { return _on && _power >= 0.999f; }
        }

        internal string Forge(Legend legend)
        {
            // Called with no player, so nothing is said and no cloak is shed; resetting _readyAt
            // lets a freshly forged belt be switched on at once.
            Loosen(null, null);
            _readyAt = 0f;
            return ", and blocking while striking girds Megingjord, the belt of strength: " +
                Mathf.RoundToInt(Speed * 100f).ToString(CultureInfo.InvariantCulture) +
                "% quicker feet and lightning on every blow while stamina or eitr lasts";
        }

        internal void Forget()
        {
            Loosen(null, null);
        }

        internal void Toggle(Player player, ItemDrop.ItemData item)
        {
            if (player == null || player.IsDead())
            {
                return;
            }

            if (_on)
            {
                Loosen(player, "legend_thrudhendr_cloak_off");
                // A manual switch-off waits at least 0.2 s; with Cooldown 1.5 that is 1.5 s.
                _readyAt = Time.time + Mathf.Max(0.2f, Cooldown);
                return;
            }

            if (Time.time < _readyAt)
            {
                LegendKit.Say(player, "legend_thrudhendr_cloak_cooling",
                    Mathf.CeilToInt(_readyAt - Time.time));
                return;
            }
            // The switch-on cost is checked before it is taken, so a player short of Stamina is
            // told and nothing else changes.
            if (!player.HaveStamina(Stamina))
            {
                LegendKit.Say(player, "legend_thrudhendr_cloak_tired");
                return;
            }
            player.UseStamina(Stamina);

            _on = true;
            // Claims the shared Worn slot, replacing any other instance.
            _worn = this;
            _power = Mathf.Clamp01(Start);
            _owed = 0f;
            _paidAt = Time.time;
            _saidFull = false;
            _cloak = ThrudhendrCloak.Wear(player);
            _cloak?.Feel(_power);

            Vector3 at = player.GetCenterPoint();
            ThrudhendrLooks.Show(Look, at, LegendFx.Big(0.9f, 1.3f));
            Thrudhendr.Show(Sound, at);
            ThrudhendrRing.Burst(player.transform.position, 0.3f, 3.2f, 0.35f,
                ThrudhendrLooks.Hot, 0.1f);
            for (int i = 0; i < 3; i++)
            {
                // Three arcs start at random points within a unit sphere centred 2.5 m above the
                // player's centre and end at that centre; only the first gets the nonzero last
                // argument.
                ThrudhendrArc.Strike(at + Vector3.up * 2.5f + UnityEngine.Random.insideUnitSphere, at, 0.3f,
                    0.06f, 0.3f, i == 0 ? 3f : 0f);
            }
            LegendKit.Shout(player, "legend_thrudhendr_cloak_on");
        }

        internal void Loosen(Player player, string said)
        {
            // Remembered so the message below plays only when the belt was actually on.
            bool was = _on;
            _on = false;
            _power = 0f;
            if (_worn == this)
            {
                _worn = null;
            }
            if (_cloak != null)
            {
                UnityEngine.Object.Destroy(_cloak.gameObject);
            }
            _cloak = null;
            if (player != null)
            {
                ThrudhendrCloak.Shed(player);
                if (was && said != null)
                {
                    LegendKit.Say(player, said);
                }
            }
        }

        internal void Tick(Player player)
        {
            if (!_on)
            {
                return;
            }
            if (player == null || player.IsDead())
            {
                Loosen(player, null);
                return;
            }

            float now = Time.time;
            float dt = Time.deltaTime;
            // Rate that takes power from Start to 1 in Rise seconds: (1 - 0.45) / 6 ≈ 0.092 per
            // second, so with no hits power is full about 6 s after switching on. Rise is floored
            // at 0.5 s.
            float quick = (1f - Mathf.Clamp01(Start)) / Mathf.Max(0.5f, Rise);
            Grow(player, quick * dt);

            // Upkeep accrues as elapsed time and is settled every 0.25 s, so each payment covers
            // the whole interval: about 0.25 × 2.5 = 0.625 eitr, or 0.25 × 3 = 0.75 stamina.
            _owed += dt;
            if (now - _paidAt >= 0.25f)
            {
                _paidAt = now;
                float toll = Mathf.Max(0f, Eitr) * _owed;
                float run = Mathf.Max(0f, Drain) * _owed;
                _owed = 0f;
                // Eitr pays when the player has an eitr pool and enough in it for the toll;
                // otherwise stamina pays, and when neither can, the belt drops.
                if (toll > 0f && player.GetMaxEitr() > 0f && player.HaveEitr(toll))
                {
                    player.UseEitr(toll);
                }
                else if (run <= 0f || player.HaveStamina(run))
                {
                    player.UseStamina(run);
                }
                else
                {
                    Loosen(player, "legend_thrudhendr_cloak_spent");
                    // Running dry doubles the cooldown: 1.5 × 2 = 3 s.
                    _readyAt = Time.time + Mathf.Max(0.2f, Cooldown) * 2f;
                    return;
                }
            }

            // Asks for a cloak again on every tick until one is returned, then keeps its look in
            // step with power.
            if (_cloak == null)
            {
                _cloak = ThrudhendrCloak.Wear(player);
            }
            _cloak?.Feel(_power);
        }

        internal void Grow(Player player, float by)
        {
            if (!_on || by <= 0f)
            {
                return;
            }
            _power = Mathf.Clamp01(_power + by);
            // Full is announced once; the flag clears only when power falls below 0.95 here or in
            // Spend, so small dips and regrowth do not repeat the announcement.
            if (_power >= 0.999f && !_saidFull && player != null)
            {
                _saidFull = true;
                Thrudhendr.Show(Full, player.GetCenterPoint());
                ThrudhendrRing.Burst(player.transform.position, 0.3f, 2.4f, 0.3f,
                    ThrudhendrLooks.Hot, 0.08f);
                LegendKit.Say(player, "legend_thrudhendr_cloak_full");
            }
            else if (_power < 0.95f)
            {
                _saidFull = false;
            }
        }

        internal void Spend(float by)
        {
            // Negative amounts count as zero, so Spend can never raise power.
            _power = Mathf.Clamp01(_power - Mathf.Max(0f, by));
            if (_power < 0.95f)
            {
                _saidFull = false;
            }
        }

        internal void Landed(Player player)
        {
            Grow(player, Mathf.Max(0f, PerHit));
        }

        internal float Bite(Player player, ItemDrop.ItemData item)
        {
            if (!_on)
            {
                return 0f;
            }
            // The share rises with power: 0.2 × (0.6 + 0.4 × 0.45) = 0.156 at switch-on, 0.2 at
            // full.
            return LegendKit.Roll(player, item, Share * (0.6f + 0.4f * _power));
        }

        internal float Quicker
        {
            get
            {
                if (!_on)
                {
                    return 1f;
                }
                // Haste is clamped to 0..1 and half of it applies even at zero power: 1.2175 at
                // power 0.45, 1.3 at full.
                return 1f + Mathf.Clamp(Haste, 0f, 1f) * (0.5f + 0.5f * _power);
            }
        }

        internal float Swifter
        {
            get
            {
                if (!_on)
                {
                    return 1f;
                }
                // With Speed 0.25 this gives 1.195 at power 0.45 and 1.25 at full.
                return 1f + Mathf.Clamp(Speed, 0f, 1f) * (0.6f + 0.4f * _power);
            }
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            // The third figure is the item's Might times Share, rounded.
            return Loc.T("legend_power_thrudhendr_cloak",
                Mathf.RoundToInt(Speed * 100f).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Haste * 100f).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(CultureInfo.InvariantCulture));
        }
    }
}
