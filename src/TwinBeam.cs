/*
 * Counts swings and, after a random number of them, opens a timed window in which holding attack
 * long enough starts a channelled beam. Forge builds the beam through ChannelBeam.Make and rolls
 * the first target count. Swung advances the count and opens the window. Tick runs each frame with
 * the held item, adding up hold time and starting the beam at most once per press. Warm, Pressed
 * and Tried carry state from Swung to Tick.
 */
using System;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class TwinBeam
    {
        /// <summary>
        /// Swings counts hits since the last roll, and Wants is the count that must be reached
        /// before the window opens.
        /// </summary>
        internal int Swings;
        internal int Wants;
        /// <summary>
        /// Warm holds the Time.time at which the window closes, and zero means no window is open.
        /// Pressed is the seconds the button has been held, and Tried blocks a second start until
        /// the button is let go.
        /// </summary>
        internal float Warm;
        internal float Pressed;
        internal bool Tried;

        /// <summary>
        /// Low and High are inclusive bounds for the swing count, and Roll accepts them in either
        /// order.
        /// </summary>
        internal int Low = 7;
        internal int High = 10;
        internal float Hold = 0.35f;
        internal float Window = 6f;
        internal BeamRule Rule = new BeamRule
        {
            Item = "", Projectile = "projectile_beam", Other = "hatchling_cold_projectile",
            FirstKind = 3, SecondKind = 4, Bolts = 22, Gap = 0.08f, Speed = 44f, Spread = 1.4f,
            Share = 0.12f, Cooldown = 14f, Life = 2f, Ahead = 1.4f, Lift = 0.4f,
            Hit = "fx_goblinking_beam_hit"
        };

        internal string Forge(Legend legend)
        {
            // If the beam prefab cannot be made, the caller's summary gets an empty string.
            if (ChannelBeam.Make(legend.Prefab + "_TwinBeam", Rule) == null) return "";
            Roll();
            return ", and a beam of fire and frost that wakes every " + Low.ToString(System.Globalization.CultureInfo.InvariantCulture) + " to " + High.ToString(System.Globalization.CultureInfo.InvariantCulture) + " swings";
        }

        private void Roll()
        {
            Swings = 0;
            // The int overload of Range excludes its maximum, hence the +1. With 7 and 10 it
            // yields 7, 8, 9 or 10.
            Wants = UnityEngine.Random.Range(Mathf.Min(Low, High), Mathf.Max(Low, High) + 1);
        }

        internal void Swung(Player player)
        {
            if (Rule.Made == null || player == null) return;
            Swings++;
            // At least two swings are needed even when Wants is 0 or 1.
            if (Swings < Mathf.Max(2, Wants)) return;
            // A new count is rolled before the cooldown check, so swings made during cooldown
            // still use up the count.
            Roll();
            if (ChannelBeam.CoolLeft(Rule) > 0f) return;
            Warm = Time.time + Window;
            Pressed = 0f;
            // Tried starts true, so a button already held when the window opens must be released
            // before hold time counts.
            Tried = true;
            player.Message(MessageHud.MessageType.TopLeft, Loc.T("legend_zero_twinaxes_beam_warm"));
            Plugin.Detail("Supporter legendaries: Ember and Rime are ready to pour their beam.");
        }

        internal void Tick(Player player, ItemDrop.ItemData item)
        {
            if (Warm <= 0f || Rule.Made == null) return;
            if (player == null || player.IsDead() || Time.time > Warm) { Warm = 0f; return; }
            // While a menu, console or chat has focus, hold time resets but Tried is kept.
            if (item == null || Ui.Busy() || global::Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus()))
            {
                Pressed = 0f;
                return;
            }
            if (!(Keys.Button("Attack") || Keys.Button("JoyAttack")))
            {
                Pressed = 0f;
                Tried = false;
                return;
            }
            if (Tried) return;
            Pressed += Time.deltaTime;
            // Hold is 0.35 s, so at 60 frames a second roughly 21 frames of holding are needed.
            if (Pressed < Hold) return;
            Tried = true;
            // If the beam does not start, the window stays open and Tried stays true, so the
            // player must release and press again.
            if (ChannelBeam.Start(player, item, Rule))
            {
                Warm = 0f;
                player.Message(MessageHud.MessageType.Center, Loc.T("legend_zero_twinaxes_beam"));
                Plugin.Detail("Supporter legendaries: Ember and Rime poured the beam of fire and frost.");
            }
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            return Loc.T("legend_power_zero_beam", Low.ToString(System.Globalization.CultureInfo.InvariantCulture), High.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Mathf.RoundToInt(ChannelBeam.PerBolt(item, Rule) * Rule.Bolts).ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}
