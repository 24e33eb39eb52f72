// The plug-in's own SvafrlamisDoom, written from its users: Tyrfing's held strike, Svafrlami's doom.
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Svafrlami's doom: the key held for Hold seconds (Tyrfing.Curse counts it, humming meanwhile)
    /// looses a ring that strikes every foe within Radius for Share of the sword's might, pushed and
    /// staggered, at a cost of Stamina. For Lasts seconds after, the doom runs: each blow the sword
    /// lands bites away Bite of the struck one's most health (at most Cap), and the wielder cannot
    /// heal (Tyrfing.Locked). Then it rests for Cooldown.
    /// </summary>
    internal sealed class SvafrlamisDoom
    {
        internal float Hold = 1.2f;
        internal float Lasts = 6f;
        internal float Bite = 0.05f;
        internal float Cap = 400f;
        internal float Radius = 8f;
        internal float Share = 1.5f;
        internal float Push = 120f;
        internal float Stagger = 4f;
        internal float Stamina = 30f;
        internal float Cooldown = 30f;
        internal string Charge = "";
        internal string Sound = "";
        internal string Split = "";
        internal string Ring = "";
        internal string Hit = "";

        private float _readyAt;
        private float _runUntil;
        private float _humAt;
        // Up while the doom's own bite lands, so that blow is not bitten again.
        private static bool _biting;

        internal bool Ready => Time.time >= _readyAt;

        internal bool Running => Time.time < _runUntil;

        /// <summary>The charge hums about the wielder while the key is held.</summary>
        internal void Hum(Player player, float held)
        {
            if (player == null || string.IsNullOrEmpty(Charge) || Time.time < _humAt) return;
            _humAt = Time.time + 0.3f;
            float scale = Mathf.Lerp(0.6f, 1.4f, Mathf.Clamp01(held / Mathf.Max(0.2f, Hold)));
            LegendFx.Steady(Charge, player.GetCenterPoint(), Quaternion.identity, scale, 1f, FxNear.Hand);
        }

        /// <summary>Loose the doom; false when it rests, runs already, or the wielder lacks the stamina.</summary>
        internal bool Loose(Player player, ItemDrop.ItemData held, Legend legend)
        {
            if (player == null || held == null || !Ready || Running) return false;
            if (Stamina > 0f && !player.HaveStamina(Stamina))
            {
                LegendKit.Say(player, "legend_tyrfing_doom_tired");
                return false;
            }
            if (Stamina > 0f) player.UseStamina(Stamina);
            _readyAt = Time.time + Cooldown;
            _runUntil = Time.time + Lasts;
            Vector3 feet = player.transform.position;
            float might = LegendKit.Roll(player, held, Share);
            if (!string.IsNullOrEmpty(Split)) LegendFx.Show(Split, feet, Quaternion.identity, 1f, 3f, FxNear.Ground);
            if (!string.IsNullOrEmpty(Ring)) LegendFx.Show(Ring, feet, Quaternion.identity, Mathf.Clamp(Radius / 6f, 0.6f, 3f), 3f, FxNear.Ground);
            OdinsTwinBlades.Show(Sound, player.GetCenterPoint());
            foreach (Character who in Character.GetAllCharacters())
            {
                if (who == null || who == player || who.IsDead()) continue;
                if (Vector3.Distance(who.transform.position, feet) > Radius) continue;
                bool pvp = who.IsPlayer();
                if (pvp ? !CysaRa.Api.PowerApi.CanHit(player, who, true) : !LegendPowers.Foe(player, who)) continue;
                Vector3 away = who.transform.position - feet;
                away.y = 0f;
                var hit = new HitData();
                hit.m_damage.m_slash = might;
                hit.m_pushForce = Push;
                hit.m_staggerMultiplier = Stagger;
                hit.m_blockable = false;
                hit.m_dodgeable = false;
                hit.m_hitType = HitData.HitType.PlayerHit;
                hit.m_point = who.GetCenterPoint();
                hit.m_dir = away.sqrMagnitude < 0.01f ? player.transform.forward : away.normalized;
                hit.SetAttacker(player);
                who.Damage(hit);
            }
            LegendKit.Shout(player, "legend_tyrfing_doom_loosed");
            return true;
        }

        /// <summary>A blow of the sword landed while the doom runs: it bites a share of the struck one's life.</summary>
        internal void Landed(Player player, ItemDrop.ItemData held, Character target)
        {
            if (_biting || !Running || player == null || target == null || target.IsDead() || Bite <= 0f) return;
            float bite = Mathf.Min(target.GetMaxHealth() * Bite, Cap);
            if (bite <= 0f) return;
            _biting = true;
            try
            {
                var hit = new HitData();
                hit.m_damage.m_damage = bite;
                hit.m_blockable = false;
                hit.m_dodgeable = false;
                hit.m_hitType = HitData.HitType.PlayerHit;
                hit.m_point = target.GetCenterPoint();
                hit.m_dir = player.transform.forward;
                hit.SetAttacker(player);
                target.Damage(hit);
                if (!string.IsNullOrEmpty(Hit)) LegendFx.Show(Hit, target.GetCenterPoint(), Quaternion.identity, 1f, 2f, FxNear.Push);
            }
            finally
            {
                _biting = false;
            }
        }

        internal void Forget()
        {
            _readyAt = 0f;
            _runUntil = 0f;
            _humAt = 0f;
        }

        internal string Forge(Legend legend)
        {
            Forget();
            return ", and the held key looses Svafrlami's doom on all within " + Mathf.RoundToInt(Radius).ToString(CultureInfo.InvariantCulture)
                + " m, after which every blow bites for " + Mathf.RoundToInt(Lasts).ToString(CultureInfo.InvariantCulture) + " s";
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            return Loc.T("legend_power_tyrfing_svafrlamis_doom",
                Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Radius).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Bite * 100f).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Lasts).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Cooldown).ToString(CultureInfo.InvariantCulture));
        }
    }
}
