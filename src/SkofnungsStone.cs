/*
 * Guards the wielder against one blow and strikes back. Raise spends stamina and opens a short
 * window during which Guarding reads true. Void then shuts that window, starts the cooldown and
 * launches the Answering coroutine. The answer waits a frame, strikes the first foe or the nearest
 * one ahead, wounds it, chains frost arcs if it was dark when the blow was voided, and then Close
 * mends the wielder. _until and _readyAt are the only shared state, and both are measured against
 * Time.time.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    // Skjöfn's Stone – Stundar. Raised with the secondary, it voids the next
    // hit that would fall for a short window and answers that blow at the
    // foe who struck it.

    internal sealed class SkofnungsStone
    {
        internal float Window = 0.7f;         // seconds the stone stands between blows
        internal float NightWindow = 1f;         // the window after dark
        internal float Share = 2.6f;          // the answering blow, share of sword might
        internal float Stamina = 10f;
        internal float Cooldown = 4f;
        internal float Heal = 0.08f;             // share of max health mended
        internal float Reach = 4f;
        internal float Push = 70f;
        internal float Stagger = 4f;
        internal float Open = 6f;             // seconds the wound stays open
        internal float Wound = 0.25f;
        internal int Arcs = 2;                   // the chain in the dark
        internal string Look = "fx_GP_Stone";
        internal string Answer = "vfx_perfectblock";
        internal string Sound = "sfx_perfectblock";
        internal string Mend = "vfx_Potion_health_medium";
        internal string Bolt = "fx_chainlightning_hit";
        private float _readyAt;
        private float _until;
        /// <summary>
        /// The window is open while the clock is before _until, so setting _until to zero or any
        /// past time closes it at once.
        /// </summary>
        internal bool Guarding { get { return Time.time < _until; } }
        internal string Forge(Legend legend)
        {
            // Clearing both timers means a freshly forged stone can be raised immediately.
            _readyAt = 0f; _until = 0f;
            return ", a secondary that voids one blow for "
                + Window.ToString("0.#", CultureInfo.InvariantCulture) + " s and answers it "
                + Share.ToString("0.#", CultureInfo.InvariantCulture) + " times over";
        }
        /// <summary>
        /// Only an open window is dropped here; a running cooldown in _readyAt survives.
        /// </summary>
        internal void Forget() { _until = 0f; }

        internal void Raise(Player player, ItemDrop.ItemData item, Legend legend)
        {
            // Raising while already guarding is ignored, with no message and no cost, so pressing
            // the secondary again cannot stretch the window.
            if (player == null || item == null || player.IsDead() || Guarding) return;
            if (Time.time < _readyAt)
            {
                // The remaining wait is rounded up, so 0.2 s left reads as 1.
                LegendKit.Say(player, "legend_skofnung_stone_cooling",
                    Mathf.CeilToInt(_readyAt - Time.time));
                return;
            }
            if (!player.HaveStamina(Stamina)) { LegendKit.Say(player, "legend_skofnung_stone_tired"); return; }
            player.UseStamina(Stamina);
            // The cooldown starts only in Void, not here, so a window that runs out unhit costs
            // stamina but leaves the stone ready again.
            _until = Time.time + (Skofnung.Dark ? NightWindow : Window);
            Skofnung.Hand(Look, Skofnung.Middle(player));
        }

        // Called once a blow has been voided: the stone closes, goes on
        // cooldown and answers the foe who struck.
        internal void Void(Player player, ItemDrop.ItemData item, Legend legend, Character foe)
        {
            _until = 0f;
            _readyAt = Time.time + Mathf.Max(0f, Cooldown);
            // Darkness is sampled now, not when the answer lands a frame later.
            Supporters.Run(Answering(player, item, legend, foe, Skofnung.Dark));
        }
        private IEnumerator Answering(Player player, ItemDrop.ItemData item, Legend legend,
            Character foe, bool dark)
        {
            // The void already ate the blow: wait a frame before the answer.
            yield return null;
            if (player == null || item == null || player.IsDead()) yield break;
            Skofnung.Show(Sound, Skofnung.Middle(player));
            Character target = foe;
            float reach = Reach * LegendGrowth.Reach(item);
            // The striker is kept only while alive and within 2.5 times the reach, since 6.25 is
            // 2.5 squared; at Reach 4 and a growth factor of 1 that is 10 m. Otherwise the nearest
            // creature within reach of a point half the reach ahead at chest height is taken
            // instead.
            if (target == null || target.IsDead() ||
                (target.transform.position - player.transform.position).sqrMagnitude
                    > reach * reach * 6.25f)
                target = LegendKit.Nearest(player, player.transform.position
                    + OdinsRavens.Flat(player.transform.forward) * reach * 0.5f
                    + Vector3.up * 0.9f, reach, null);
            if (target != null)
            {
                float bite = LegendKit.Roll(player, item, Share);
                JarlPowers.Strike(player, item, target, Skofnung.Bite(bite), Push, Stagger,
                    target.transform.position - player.transform.position);
                Skofnung.Show(Answer, target.GetCenterPoint());
                // The wound lasts Open seconds from now and never ends in the past.
                Skofnung.Wound(target, Time.time + Mathf.Max(0f, Open));
                SkofnungLooks.Swipe(Skofnung.Middle(player), target.GetCenterPoint(),
                    legend.HaloColour, 1.2f, 0.2f);
                if (dark && Arcs > 0)
                {
                    // After dark the answer chains out of the answered blow
                    // onto what stands nearest next.
                    var gone = new HashSet<Character> { target };
                    var from = target;
                    // Each hop searches 6 m around the previous target, skips every creature
                    // already struck, and stops early when none is left. It deals 0.4 of the
                    // answering bite as frost with 0.3 of the push, so a bite of 100 gives 40 per
                    // arc.
                    for (int i = 0; i < Arcs; i++)
                    {
                        var next = LegendKit.Nearest(player, from.GetCenterPoint(),
                            6f, gone);
                        if (next == null) break;
                        gone.Add(next);
                        JarlPowers.Strike(player, item, next,
                            LegendKit.Bite(HitData.DamageType.Frost, bite * 0.4f),
                            Push * 0.3f, 1f, next.transform.position - from.transform.position);
                        LegendChain.Link(from, from.GetCenterPoint(), next,
                            next.GetCenterPoint(), 0.4f, legend.HaloColour, 0.05f);
                        Skofnung.Show(Bolt, next.GetCenterPoint());
                        from = next;
                    }
                }
            }
            // Mending happens whether or not any target was found.
            Close(player);
            LegendKit.Say(player, "legend_skofnung_stone_answered");
        }
        private void Close(Player player)
        {
            // The heal is capped at half of max health; at 0.08 and 100 max health the wielder
            // regains 8.
            if (Heal > 0f)
                player.Heal(player.GetMaxHealth() * Mathf.Clamp(Heal, 0f, 0.5f), true);
            var se = player.GetSEMan();
            if (se != null)
            {
                se.RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
                se.RemoveStatusEffect(SEMan.s_statusEffectPoison, true);
                se.RemoveStatusEffect(SEMan.s_statusEffectSpirit, true);
                se.RemoveStatusEffect(SEMan.s_statusEffectFrost, true);
            }
            Skofnung.Show(Mend, player.GetCenterPoint());
        }
        internal string Describe(ItemDrop.ItemData item)
        {
            // The tooltip shows only the daytime Window, and shows Wound scaled by 100 and
            // rounded, so 0.25 reads as 25.
            return Loc.T("legend_power_skofnung_stone",
                Window.ToString("0.#", CultureInfo.InvariantCulture),
                Mathf.RoundToInt(LegendKit.Might(item) * Share)
                    .ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Wound * 100f).ToString(CultureInfo.InvariantCulture));
        }
    }
}
