// The plug-in's own BloodDebt, written from its users: Tyrfing's debt of blood.
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Tyrfing's blood debt: drawn, the sword must kill within Window seconds. Past that the debt
    /// stands and climbs a step every Every seconds, up to Steps: each step the wielder bleeds Bleed
    /// health (never the last of it) and stamina comes back slower, by Regen at the top step. A kill
    /// pays the debt; drawing blood without killing holds off the next step. A bound debt that
    /// stands keeps the sword in hand (Tyrfing.Keeping).
    /// </summary>
    internal sealed class BloodDebt
    {
        internal float Window = 60f;
        internal float Every = 10f;
        internal int Steps = 5;
        internal float Regen = 0.3f;
        internal float Bleed = 5f;
        internal bool Bound;
        internal string Warn = "legend_tyrfing_debt_rising";
        internal string Look = "";

        // When the sword last had its due (or was drawn), and the next time the standing debt climbs.
        private float _paidAt = -1f;
        private float _nextStep;
        private int _step;

        /// <summary>Whether the debt stands: the sword went unfed for longer than its window.</summary>
        internal bool Standing => _step > 0;

        /// <summary>How much slower stamina comes back while the debt stands.</summary>
        internal float Slower => Steps > 0 ? Regen * _step / Steps : 0f;

        /// <summary>The frame's count while the sword is in hand.</summary>
        internal void Tick(Player player, ItemDrop.ItemData held)
        {
            if (player == null || player.IsDead()) return;
            float now = Time.time;
            if (_paidAt < 0f)
            {
                _paidAt = now;
                return;
            }
            if (_step == 0)
            {
                if (now - _paidAt < Window) return;
                Climb(player, now);
                return;
            }
            if (now >= _nextStep) Climb(player, now);
        }

        /// <summary>A blow of the sword landed on a living creature; slain when it killed.</summary>
        internal void Fed(Player player, bool slain)
        {
            if (slain)
            {
                Paid(player);
                return;
            }
            // Blood drawn holds the debt where it is for one more spell.
            if (_step > 0) _nextStep = Time.time + Every;
        }

        /// <summary>A kill paid the debt: it falls and the window starts again.</summary>
        internal void Paid(Player player)
        {
            bool stood = _step > 0;
            _step = 0;
            _paidAt = Time.time;
            if (stood && player != null) LegendKit.Say(player, "legend_tyrfing_debt_paid");
        }

        internal void Forget()
        {
            _paidAt = -1f;
            _nextStep = 0f;
            _step = 0;
        }

        private void Climb(Player player, float now)
        {
            if (_step < Steps)
            {
                _step++;
                if (!string.IsNullOrEmpty(Warn)) LegendKit.Say(player, Warn, _step.ToString(CultureInfo.InvariantCulture));
            }
            _nextStep = now + Every;
            float health = player.GetHealth();
            if (Bleed > 0f && health > 1f) player.SetHealth(Mathf.Max(1f, health - Bleed));
            if (!string.IsNullOrEmpty(Look)) LegendFx.Steady(Look, player.GetCenterPoint(), Quaternion.identity, 1f, 2f, FxNear.Ground);
        }

        internal string Forge(Legend legend)
        {
            Forget();
            return ", and drawn it must kill within " + Mathf.RoundToInt(Window).ToString(CultureInfo.InvariantCulture)
                + " s or its debt of blood falls on you";
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            return Loc.T("legend_power_tyrfing_blood_debt",
                Mathf.RoundToInt(Window).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Bleed).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Every).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Regen * 100f).ToString(CultureInfo.InvariantCulture));
        }
    }
}
