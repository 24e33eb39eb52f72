using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Naegling's charged overhead strike, which breaks the nail when it lands.
    /// </summary>
    internal sealed class Overtax
    {
        /// <summary>
        /// Whether a wind-up is gathering.
        /// </summary>
        internal bool Gathering
        {
            // Zero marks no wind-up; Tick and Forget reset the end time to zero.
            get { return _gatherEnd > 0f; }
        }

        /// <summary>
        /// Where the wind-up ends, 0 when none is gathering.
        /// </summary>
        private float _gatherEnd;

        /// <summary>
        /// Whether the big overhead swing is armed; it lapses after a few
        /// seconds unfired.
        /// </summary>
        internal bool Armed
        {
            get { return Time.time < _armedUntil; }
            // Arming sets a deadline three seconds ahead; disarming sets zero, which is always in
            // the past.
            set { _armedUntil = value ? Time.time + ArmedFor : 0f; }
        }

        private float _armedUntil;

        /// <summary>How long a called blow waits for the swing it was called for.</summary>
        private const float ArmedFor = 3f;

        /// <summary>
        /// The sound the wind-up starts with.
        /// </summary>
        internal string Start = "sfx_seeker_brute_groundslam_Start";

        /// <summary>
        /// Cancels a wind-up and an armed blow.
        /// </summary>
        internal void Forget()
        {
            _gatherEnd = 0f;
            Armed = false;
        }

        /// <summary>
        /// Sets the power up on a forged nail: shapes its head and teaches it
        /// the whole and the broken movesets.
        /// </summary>
        internal string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend)
        {
            _readyAt = 0f;
            _gatherEnd = 0f;
            Armed = false;
            Naegling.Shape(prefab, legend);
            LegendMoves held = new LegendMoves { Heavy = "swing", HeavyStamina = Stamina };
            LegendMoves broken = new LegendMoves
            {
                Grip = Grip,
                Heavy = "grip",
                Bite = BrokenBite,
                Force = 0.8f,
                Stamina = BrokenStamina,
                HeavyStamina = BrokenStamina * 1.6f,
            };
            // Both movesets must be learned, whole and broken, or the broken one is reported
            // missing.
            if (LegendStates.Learn(legend, shared, new LegendMoves[] { held, broken }) < 2)
            {
                return ", but it could not learn its broken moveset from " + Grip;
            }
            return ", and an overtaxed blow breaks it, after which it swings as a wreck held on "
                + Grip + "'s moveset";
        }

        /// <summary>
        /// When the next wind-up may start.
        /// </summary>
        private float _readyAt;

        /// <summary>
        /// The player's health during the wind-up, so a hit taken in the middle
        /// of it breaks the focus.
        /// </summary>
        private float _health;

        /// <summary>How the wind-up is marked while it lasts.</summary>
        internal string Charge = "fx_frozenking_chain_sparks";

        /// <summary>The effect the overhead lands with.</summary>
        internal string Look = "fx_JotunWitch_LightningBolt_Explosion";

        /// <summary>
        /// Runs a wind-up down, breaking it off if the player dies, staggers or
        /// is hurt. Returns true when it is complete.
        /// </summary>
        internal bool Tick(Player player, ItemDrop.ItemData item, Legend legend)
        {
            if (!Gathering)
            {
                return false;
            }
            if (player == null || player.IsDead() || player.IsStaggering()
                || player.GetHealth() < _health - 0.5f)
            {
                _gatherEnd = 0f;
                // A broken-off wind-up costs half the stamina and waits half the cooldown, e.g. 19
                // stamina and 1.25 s with the defaults.
                _readyAt = Time.time + Cooldown * 0.5f;
                if (player != null && !player.IsDead())
                {
                    player.UseStamina(Stamina * 0.5f);
                    NaeglingLook.Show("vfx_troll_rock_destroyed", Naegling.HeadAt(player), 0.35f,
                        NaeglingLook.Iron);
                    LegendKit.Shout(player, "legend_naegling_focus_lost");
                }
                return false;
            }
            _health = player.GetHealth();
            if (Time.time - _hummed > 0.14f)
            {
                _hummed = Time.time;
                NaeglingLook.Hand(Charge, Naegling.HeadAt(player), Naegling.Tone(legend));
            }
            if (Time.time < _gatherEnd)
            {
                return false;
            }
            _gatherEnd = 0f;
            return true;
        }

        /// <summary>
        /// Arms the overhead and starts its swing, or lands it at once if the
        /// swing cannot start.
        /// </summary>
        internal void Swing(Player player, ItemDrop.ItemData item, Legend legend)
        {
            Armed = true;
            // The overhead is armed before the swing so its trigger finds it; if no swing starts
            // it is disarmed and landed at once for its stamina.
            if (!Naegling.Through(() => player.StartAttack(null, true)))
            {
                Armed = false;
                if (!player.HaveStamina(Stamina))
                {
                    LegendKit.Say(player, "legend_naegling_tired");
                    return;
                }
                player.UseStamina(Stamina);
                Blow(player, item, legend);
            }
            // The cooldown starts even when the player was too tired, with at least 0.2 s between
            // wind-ups.
            _readyAt = Time.time + Mathf.Max(0.2f, Cooldown);
        }

        /// <summary>
        /// Lands the overhead on everything in the cone ahead; a blow that
        /// strikes something breaks the nail.
        /// </summary>
        internal void Blow(Player player, ItemDrop.ItemData item, Legend legend)
        {
            Armed = false;
            if (player == null || item == null || player.IsDead())
            {
                return;
            }
            Vector3 hit = OdinsRavens.Flat(player.transform.forward);
            float reach = Reach * LegendGrowth.Reach(item);
            Vector3 middle = player.transform.position + hit * reach * 0.55f + Vector3.up * 0.9f;
            Color tone = Naegling.Tone(legend);
            NaeglingLook.Show(Look, middle, LegendFx.Big(0.8f, 1.2f), tone);
            NaeglingLook.Sound(Sound, middle);
            List<Character> near = new List<Character>(8);
            OdinsTwinBlades.Around(player, middle, reach * 0.75f, near);
            bool struck = false;
            foreach (Character who in near)
            {
                Vector3 toward = OdinsRavens.Flat(who.transform.position - player.transform.position);
                // Targets are taken in a cone of this half-angle, clamped to 10 to 180 degrees,
                // around the flattened facing.
                if (Vector3.Angle(hit, toward) > Mathf.Clamp(Angle, 10f, 180f))
                {
                    continue;
                }
                struck = true;
                float magnitude = LegendKit.Roll(player, item, Share);
                JarlPowers.Strike(player, item, who, Naegling.Blow(magnitude, legend), Push, Stagger,
                    toward);
                NaeglingLook.Show("fx_lightningweapon_hit", who.GetCenterPoint(), 1.2f, tone);
                if (!who.IsDead())
                {
                    who.Stagger(toward);
                }
            }
            // Only a blow that struck something breaks the nail; a miss leaves it whole.
            if (struck)
            {
                Naegling.Break(player, item, legend);
                return;
            }
            LegendKit.Say(player, "legend_naegling_held");
        }

        /// <summary>
        /// Starts a wind-up, unless one is already away, the power is cooling
        /// down or the player lacks the stamina.
        /// </summary>
        /// <param name="player"></param>
        /// <param name="item"></param>
        /// <param name="legend"></param>
        internal void Begin(Player player, ItemDrop.ItemData item, Legend legend)
        {
            if (player == null || item == null || Gathering || Armed)
            {
                return;
            }
            if (Time.time < _readyAt)
            {
                LegendKit.Say(player, "legend_naegling_cooling",
                    Mathf.CeilToInt(_readyAt - Time.time));
                return;
            }
            if (!player.HaveStamina(Stamina))
            {
                LegendKit.Say(player, "legend_naegling_tired");
                return;
            }
            // The wind-up lasts between 0.2 and 3 seconds whatever Windup is set to.
            _gatherEnd = Time.time + Mathf.Clamp(Windup, 0.2f, 3f);
            _health = player.GetHealth();
            _hummed = 0f;
            NaeglingLook.Sound(Start, Naegling.Middle(player));
            LegendKit.Say(player, "legend_naegling_gathering");
        }

        /// <summary>
        /// When the wind-up's mark was last shown.
        /// </summary>
        private float _hummed;

        /// <summary>
        /// Describes the power to a tooltip.
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        internal string Describe(ItemDrop.ItemData item)
        {
            return Loc.T("legend_power_naegling_overtax",
                Windup.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture),
                Mathf.RoundToInt(LegendKit.Might(item) * Share)
                    .ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The sound the overhead lands with.
        /// </summary>
        internal string Sound = "sfx_jotunwarrior_impact_ground";

        /// <summary>
        /// How long the wind-up takes, in seconds.
        /// </summary>
        internal float Windup = 1f;

        /// <summary>
        /// The overhead's strength as a multiple of the weapon's might.
        /// </summary>
        internal float Share = 3.6f;

        /// <summary>
        /// The overhead's reach.
        /// </summary>
        internal float Reach = 3.4f;

        /// <summary>The half-angle of the cone the overhead strikes.</summary>
        internal float Angle = 70f;

        /// <summary>
        /// The weapon whose moveset the broken nail swings with.
        /// </summary>
        internal string Grip = "Battleaxe";

        /// <summary>The broken nail's damage factor.</summary>
        internal float BrokenBite = 0.78f;

        /// <summary>The broken nail's stamina cost.</summary>
        internal float BrokenStamina = 14f;

        internal float Push = 200f;

        internal float Stagger = 8f;

        /// <summary>
        /// The overhead's stamina cost.
        /// </summary>
        internal float Stamina = 38f;

        internal float Cooldown = 2.5f;
    }
}
