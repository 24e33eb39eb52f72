// The plug-in's own DvalinsRansom, written from its users: Tyrfing's curse that claims a life for every life.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Dvalin's ransom: a kill with the sword, off Cooldown, strikes the nearest foes within Radius in
    /// turn, Gap seconds apart and at most Most of them, each for Share of the sword's might, pushed and
    /// staggered, and marks them owed for Life seconds. A kill of a foe the ransom holds owed also pays
    /// down the blood debt (Tyrfing.Landed).
    /// </summary>
    internal sealed class DvalinsRansom
    {
        /// <summary>
        /// Measured from the player's position with Vector3.Distance.
        /// </summary>
        internal float Radius = 8f;
        /// <summary>
        /// The fraction of the sword's might that LegendKit.Roll deals per strike and that Describe
        /// shows.
        /// </summary>
        internal float Share = 0.6f;
        internal float Push = 60f;
        internal float Stagger = 2f;
        /// <summary>
        /// The wait starts only when at least one foe was found to strike.
        /// </summary>
        internal float Cooldown = 6f;
        /// <summary>
        /// Seconds a struck foe stays owed; also how long the Mark effect lasts.
        /// </summary>
        internal float Life = 6f;
        internal int Most = 3;
        /// <summary>
        /// Seconds between one strike and the next in the chain.
        /// </summary>
        internal float Gap = 0.12f;
        /// <summary>
        /// An empty Look, Flash or Mark skips that effect. Sound goes to OdinsTwinBlades.Show
        /// whatever it holds.
        /// </summary>
        internal string Look = "";
        internal string Flash = "";
        internal string Sound = "";
        internal string Mark = "";

        /// <summary>
        /// Foe to the Time.time its debt runs out. Expired entries linger until Prune or Forget.
        /// </summary>
        private readonly Dictionary<Character, float> _owed = new Dictionary<Character, float>();
        /// <summary>
        /// The Time.time before which a kill claims nothing; 0 means ready now.
        /// </summary>
        private float _readyAt;

        /// <summary>Whether the ransom holds this one owed now.</summary>
        internal bool Owed(Character who)
        {
            // An entry whose time has passed answers false even before Prune removes it.
            return who != null && _owed.TryGetValue(who, out float until) && Time.time < until;
        }

        /// <summary>The sword took a life: the ransom claims the next ones near.</summary>
        internal void Killed(Player player, ItemDrop.ItemData held, Legend legend)
        {
            if (player == null || held == null || Time.time < _readyAt) return;
            var near = new List<Character>();
            Vector3 feet = player.transform.position;
            foreach (Character who in Character.GetAllCharacters())
            {
                // Players, the dead and the killer are never claimed; LegendPowers.Foe must also
                // accept the one found.
                if (who == null || who == player || who.IsDead() || who.IsPlayer()) continue;
                if (Vector3.Distance(who.transform.position, feet) > Radius || !LegendPowers.Foe(player, who)) continue;
                near.Add(who);
            }
            // With nobody near, no cooldown starts, so the next kill may claim at once.
            if (near.Count == 0) return;
            _readyAt = Time.time + Cooldown;
            // Nearest first, then cut to Most. For example, with 5 foes near and Most 3, the two
            // farthest go free.
            near.Sort((a, b) => Vector3.Distance(a.transform.position, feet).CompareTo(Vector3.Distance(b.transform.position, feet)));
            if (near.Count > Most) near.RemoveRange(Most, near.Count - Most);
            if (!string.IsNullOrEmpty(Look)) LegendFx.Show(Look, player.GetCenterPoint(), Quaternion.identity, 1f, 2f, FxNear.Push);
            OdinsTwinBlades.Show(Sound, player.GetCenterPoint());
            // The strikes run as a coroutine through Supporters.Run, one every Gap seconds.
            Supporters.Run(Claim(player, held, near));
        }

        private IEnumerator Claim(Player player, ItemDrop.ItemData held, List<Character> near)
        {
            foreach (Character who in near)
            {
                // The chain stops if the player dies partway; the foes already struck stay owed.
                if (player == null || player.IsDead()) yield break;
                if (who != null && !who.IsDead())
                {
                    // A fresh claim restarts the debt even if the foe was owed already.
                    _owed[who] = Time.time + Life;
                    if (!string.IsNullOrEmpty(Mark)) LegendFx.Show(Mark, who.GetCenterPoint() + Vector3.up, Quaternion.identity, 1f, Life, FxNear.Push);
                    if (!string.IsNullOrEmpty(Flash)) LegendFx.Show(Flash, who.GetCenterPoint(), Quaternion.identity, 1f, 2f, FxNear.Push);
                    Vector3 away = who.transform.position - player.transform.position;
                    away.y = 0f;
                    var hit = new HitData();
                    // Slash damage only, rolled from the held sword. The hit cannot be blocked or
                    // dodged.
                    hit.m_damage.m_slash = LegendKit.Roll(player, held, Share);
                    hit.m_pushForce = Push;
                    hit.m_staggerMultiplier = Stagger;
                    hit.m_blockable = false;
                    hit.m_dodgeable = false;
                    hit.m_hitType = HitData.HitType.PlayerHit;
                    hit.m_point = who.GetCenterPoint();
                    // A foe standing within 0.1 m of the player is pushed along the player's
                    // facing instead.
                    hit.m_dir = away.sqrMagnitude < 0.01f ? player.transform.forward : away.normalized;
                    hit.SetAttacker(player);
                    who.Damage(hit);
                }
                // The wait runs even for a foe that died before its turn.
                yield return new WaitForSeconds(Gap);
            }
            // Clears expired and dead entries once the chain ends.
            Prune();
        }

        private void Prune()
        {
            var gone = new List<Character>();
            foreach (KeyValuePair<Character, float> pair in _owed)
            {
                if (pair.Key == null || pair.Key.IsDead() || Time.time >= pair.Value) gone.Add(pair.Key);
            }
            foreach (Character who in gone) _owed.Remove(who);
        }

        internal void Forget()
        {
            _owed.Clear();
            _readyAt = 0f;
        }

        /// <summary>
        /// Resets the debts and the cooldown. With Most 3 and Radius 8, it returns ", and each kill
        /// claims a ransom of up to 3 more within 8 m".
        /// </summary>
        internal string Forge(Legend legend)
        {
            Forget();
            return ", and each kill claims a ransom of up to " + Most.ToString(CultureInfo.InvariantCulture) + " more within "
                + Mathf.RoundToInt(Radius).ToString(CultureInfo.InvariantCulture) + " m";
        }

        /// <summary>
        /// For example, a might of 100 and a Share of 0.6 show 60 damage per strike.
        /// </summary>
        internal string Describe(ItemDrop.ItemData item)
        {
            return Loc.T("legend_power_tyrfing_dvalins_ransom",
                Most.ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Radius).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Cooldown).ToString(CultureInfo.InvariantCulture));
        }
    }
}
