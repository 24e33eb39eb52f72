// The plug-in's own BareTheBlade, written from its users: Tyrfing's lunge on the secondary attack.
using System.Collections;
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Bare the blade: the secondary attack, off Cooldown and for Stamina, becomes a lunge. Hold seconds
    /// after it starts, every foe within Reach of the line Range metres ahead, and within Angle of the
    /// wielder's facing, is struck for Share of the sword's might, pushed and staggered.
    /// </summary>
    internal sealed class BareTheBlade
    {
        /// <summary>
        /// Length in metres of the line ahead that the strike sweeps. Forge and Describe show it
        /// rounded to whole metres.
        /// </summary>
        internal float Range = 4f;
        internal float Share = 1.2f;
        internal float Angle = 60f;
        internal float Reach = 2f;
        internal float Push = 80f;
        internal float Stagger = 3f;
        internal float Stamina = 15f;
        internal float Cooldown = 4f;
        internal float Hold = 0.3f;
        internal string Start = "";
        internal string Look = "";
        internal string Sound = "";

        /// <summary>
        /// Time.time at which the next lunge may start. Zero means it is ready now.
        /// </summary>
        private float _readyAt;

        internal void Lunge(Player player, ItemDrop.ItemData item, Legend legend)
        {
            // A lunge still on cooldown returns before any stamina is spent.
            if (player == null || item == null || Time.time < _readyAt) return;
            // A Stamina of zero or less skips both the check and the cost.
            if (Stamina > 0f && !player.HaveStamina(Stamina)) return;
            if (Stamina > 0f) player.UseStamina(Stamina);
            // The cooldown is set when the lunge starts, not when it lands, so a lunge cut short
            // by the wielder's death still uses it up.
            _readyAt = Time.time + Cooldown;
            if (!string.IsNullOrEmpty(Start)) LegendFx.Show(Start, player.GetCenterPoint(), player.transform.rotation, 1f, 2f, FxNear.Hand);
            Supporters.Run(Strike(player, item));
        }

        /// <summary>
        /// The blow waits Hold seconds, then reads the wielder's position and facing at that
        /// moment, not at the start of the lunge.
        /// </summary>
        private IEnumerator Strike(Player player, ItemDrop.ItemData item)
        {
            yield return new WaitForSeconds(Hold);
            if (player == null || player.IsDead()) yield break;
            Vector3 from = player.transform.position;
            Vector3 facing = player.transform.forward;
            facing.y = 0f;
            // Facing is flattened to the ground. A facing with no horizontal part falls back to
            // world forward.
            facing = facing.sqrMagnitude < 0.0001f ? Vector3.forward : facing.normalized;
            Vector3 end = from + facing * Range;
            if (!string.IsNullOrEmpty(Look)) LegendFx.Show(Look, end + Vector3.up, Quaternion.LookRotation(facing), 1f, 2f, FxNear.Push);
            OdinsTwinBlades.Show(Sound, player.GetCenterPoint());
            // Might is rolled once, so every foe struck by this lunge takes the same slash damage.
            float might = LegendKit.Roll(player, item, Share);
            foreach (Character who in Character.GetAllCharacters())
            {
                if (who == null || who == player || who.IsDead()) continue;
                Vector3 to = who.transform.position - from;
                to.y = 0f;
                // The foe's offset is projected onto the line and clamped to 0..Range, giving the
                // nearest point on the segment. With Range 4 and a foe 6 m straight ahead, along
                // is 4 and off is 2, which is not above a Reach of 2, so the foe is reached.
                float along = Mathf.Clamp(Vector3.Dot(to, facing), 0f, Range);
                Vector3 nearest = from + facing * along;
                Vector3 off = who.transform.position - nearest;
                off.y = 0f;
                if (off.magnitude > Reach) continue;
                // Angle is the whole cone, half on each side of the facing. A foe within 0.1 m of
                // the wielder skips this test.
                if (to.sqrMagnitude > 0.01f && Vector3.Angle(facing, to) > Angle * 0.5f) continue;
                bool pvp = who.IsPlayer();
                // Players are checked with PowerApi.CanHit; all other characters are checked with
                // LegendPowers.Foe.
                if (pvp ? !CysaRa.Api.PowerApi.CanHit(player, who, true) : !LegendPowers.Foe(player, who)) continue;
                var hit = new HitData();
                hit.m_damage.m_slash = might;
                hit.m_pushForce = Push;
                hit.m_staggerMultiplier = Stagger;
                hit.m_blockable = true;
                hit.m_dodgeable = true;
                hit.m_hitType = HitData.HitType.PlayerHit;
                hit.m_point = who.GetCenterPoint();
                hit.m_dir = facing;
                hit.SetAttacker(player);
                who.Damage(hit);
            }
        }

        internal void Forget()
        {
            _readyAt = 0f;
        }

        internal string Forge(Legend legend)
        {
            // Forging clears any cooldown left over.
            Forget();
            return ", and its secondary attack lunges " + Mathf.RoundToInt(Range).ToString(CultureInfo.InvariantCulture) + " m ahead";
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            return Loc.T("legend_power_tyrfing_bare_the_blade",
                Mathf.RoundToInt(Range).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Stamina).ToString(CultureInfo.InvariantCulture),
                Cooldown.ToString("0.#", CultureInfo.InvariantCulture));
        }
    }
}
