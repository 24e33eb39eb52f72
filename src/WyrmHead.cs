using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Naegling's held-key power: one swing at the nearest foe ahead that grows
    /// with every reforge. A broken nail is made whole for the swing and breaks
    /// again when it lands, misses or lapses.
    /// </summary>
    internal sealed class WyrmHead
    {
        private float _readyAt;

        private float _hummed;

        private float _armedUntil;

        /// <summary>
        /// Whether the nail was broken when the swing was loosed.
        /// </summary>
        private bool _wasBroken;

        /// <summary>
        /// Whether the swing is armed; it lapses after a few seconds unfired.
        /// </summary>
        internal bool Armed
        {
            get { return Time.time < _armedUntil; }
            set { _armedUntil = value ? Time.time + 3f : 0f; }
        }

        /// <summary>
        /// Ends an armed swing that lapsed unfired, breaking the nail again if
        /// it was broken before.
        /// </summary>
        internal void Lapse(Player player, Legend legend)
        {
            // Zero means never armed or already settled; the lapse runs once, after the deadline
            // passes.
            if (_armedUntil <= 0f || Time.time < _armedUntil)
            {
                return;
            }
            _armedUntil = 0f;
            if (_wasBroken)
            {
                _wasBroken = false;
                LegendStates.Soon(player, legend, 1);
            }
        }

        /// <summary>Whether the cooldown has run out.</summary>
        internal bool Ready
        {
            get { return Time.time >= _readyAt; }
        }

        internal string Forge(Legend legend)
        {
            _readyAt = 0f;
            Armed = false;
            return ", and one swing at the wyrm's skull that grows with every reforge and breaks it";
        }

        internal void Forget()
        {
            Armed = false;
        }

        /// <summary>
        /// Marks the nail's head while the key is held.
        /// </summary>
        internal void Hum(Player player, Legend legend, float held)
        {
            if (player == null || held < 0.2f || Time.time - _hummed < 0.3f)
            {
                return;
            }
            _hummed = Time.time;
            NaeglingLook.Hand(Charge, Naegling.HeadAt(player), Naegling.Tone(legend));
        }

        /// <summary>
        /// Looses the swing; returns whether it began.
        /// </summary>
        internal bool Loose(Player player, ItemDrop.ItemData item, Legend legend)
        {
            if (player == null || item == null || player.IsDead() || !Ready)
            {
                return false;
            }
            if (!player.HaveStamina(Stamina))
            {
                LegendKit.Say(player, "legend_naegling_wyrm_tired");
                return false;
            }
            // The cooldown is at least one second and starts as soon as the swing is loosed, even
            // if it later misses.
            _readyAt = Time.time + Mathf.Max(1f, Cooldown);
            LegendKit.Shout(player, "legend_naegling_wyrm");
            _wasBroken = Naegling.Broken(legend);
            if (_wasBroken)
            {
                // A broken nail is made whole for the swing, and _wasBroken remembers to break it
                // again on a miss or lapse.
                LegendStates.Become(player, legend, 0);
            }
            Armed = true;
            // If no attack starts, the strike lands at once and pays its stamina here; otherwise
            // the secondary trigger lands it.
            if (!Naegling.Through(() => player.StartAttack(null, true)))
            {
                player.UseStamina(Stamina);
                Strike(player, item, legend);
            }
            return true;
        }

        /// <summary>
        /// Strikes the nearest foe in the cone ahead, larger foes counting as
        /// a little nearer.
        /// </summary>
        internal void Strike(Player player, ItemDrop.ItemData item, Legend legend)
        {
            Armed = false;
            if (player == null || item == null || player.IsDead())
            {
                return;
            }
            Vector3 ahead = OdinsRavens.Flat(player.transform.forward);
            float reach = Reach * LegendGrowth.Reach(item);
            List<Character> near = new List<Character>(12);
            OdinsTwinBlades.Around(player,
                player.transform.position + ahead * reach * 0.5f + Vector3.up * 0.8f, reach, near);
            Character target = null;
            float best = float.MaxValue;
            foreach (Character who in near)
            {
                Vector3 toward = OdinsRavens.Flat(who.transform.position - player.transform.position);
                if (Vector3.Angle(ahead, toward) > Mathf.Clamp(Angle, 10f, 180f))
                {
                    continue;
                }
                // Larger foes count nearer by their maximum health, e.g. 2000 health counts one
                // metre closer.
                float distance = toward.magnitude - who.GetMaxHealth() * 0.0005f;
                if (distance < best)
                {
                    best = distance;
                    target = who;
                }
            }
            if (target == null)
            {
                if (_wasBroken)
                {
                    LegendStates.Soon(player, legend, 1);
                }
                LegendKit.Say(player, "legend_naegling_wyrm_missed");
                return;
            }
            Color tone = Naegling.Tone(legend);
            // Each reforge adds Per to the multiple, e.g. 3 cycles with 0.6 give 2.8 times the
            // rolled strength.
            float magnitude = LegendKit.Roll(player, item, Share) * (1f + Mathf.Max(0f, Per) * Reforge.Cycles);
            Vector3 push = OdinsRavens.Flat(target.transform.position - player.transform.position);
            NaeglingLook.Show(Sky, target.transform.position, 1f, tone);
            NaeglingLook.Show(Look, target.GetCenterPoint(), LegendFx.Big(0.9f, 1.3f), tone);
            NaeglingLook.Sound(Sound, target.GetCenterPoint());
            JarlPowers.Strike(player, item, target, Naegling.Blow(magnitude, legend), Push, Stagger, push);
            if (!target.IsDead())
            {
                target.Stagger(push);
            }
            // Break returns early on a nail still broken; a nail made whole for the swing is
            // broken again here and its reforge count restarts.
            Naegling.Break(player, item, legend);
        }

        /// <summary>Describes the power to a tooltip.</summary>
        internal string Describe(ItemDrop.ItemData item, Legend legend)
        {
            return Loc.T("legend_power_naegling_wyrm",
                Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Per * 100f).ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>How long the key must be held, in seconds.</summary>
        internal float Hold = 1.3f;

        /// <summary>
        /// The swing's strength as a multiple of the weapon's might.
        /// </summary>
        internal float Share = 4.5f;

        /// <summary>
        /// The share added to the swing for each reforge.
        /// </summary>
        internal float Per = 0.6f;

        /// <summary>
        /// The swing's reach.
        /// </summary>
        internal float Reach = 4.5f;

        /// <summary>The half-angle of the cone a target is looked for in.</summary>
        internal float Angle = 55f;

        internal float Push = 300f;

        internal float Stagger = 12f;

        internal float Stamina = 30f;

        internal float Cooldown = 20f;

        /// <summary>The mark shown while the key is held.</summary>
        internal string Charge = "fx_JotunWitch_MagicBlast_Charge";

        /// <summary>
        /// The lightning that falls on the target.
        /// </summary>
        internal string Sky = "fx_Lightning";

        /// <summary>The effect the swing lands with.</summary>
        internal string Look = "fx_JotunWitch_LightningBolt_Explosion";

        /// <summary>And its sound.</summary>
        internal string Sound = "sfx_frozenking_doubleslam_explosion";
    }
}
