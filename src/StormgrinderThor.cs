/*
 * Turns a held attack with the legend's weapon into either a storm call or, when a legend charge
 * is ready and the weapon carries a Wrath, the Thunderer's Wrath. StormgrinderThor.Tick adds
 * Time.deltaTime each call, times the hold against whichever power is ready, and fires at most
 * once per hold. The two Class types read each power's tuning from the legend's data dictionary
 * and keep it within bounds. ThunderWrath.Loose starts a coroutine that calls StormCall.Strike on
 * a beat until time runs out, then sets off a closing lightning sphere and a ring of bolts. One
 * static deadline, set by the Wrath and read by Tick, keeps the attack key from doing anything
 * else while the Wrath runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The Thunderer's wrath: a timed storm of strikes around the player, closed by a final lightning blast and a ring of bolts.
    /// </summary>
    internal sealed class ThunderWrath
    {
        /// <summary>
        /// Set for the length of the Wrath plus a second, and cleared when it ends or the player is lost.
        /// </summary>
        private static float _ragingUntil;

        /// <summary>
        /// Compared against Time.time on every read, so it turns false by itself once the mark
        /// passes even if nothing clears it; Tick reads it to ignore the attack key while the Wrath
        /// runs.
        /// </summary>
        internal static bool Raging => Time.time < ThunderWrath._ragingUntil;

       /// <summary>
       /// Clears the shared deadline whenever this power is forged, and returns the phrase that
       /// ThunderWrathClass.Forge passes on for the item's text.
       /// </summary>
       internal string Forge(Legend legend)
        {
            ThunderWrath._ragingUntil = 0.0f;
            return ", and on a full storm held attack raises the hammer for the Thunderer's wrath";
        }

     /// <summary>
     /// Returns false without side effects if any argument is null; otherwise it starts everything
     /// at once and returns true, which Tick takes as the sign to spend the charge.
     /// </summary>
     internal bool Loose(Player player, ItemDrop.ItemData item, StormCall storm)
        {
            if (player == null || item == null || storm == null)
            {
                return false;
            }

            // Set before the coroutine starts, so Tick ignores the key from this very frame on.
            ThunderWrath._ragingUntil = Time.time + this.Lasts + 1f;
            JarlPowers.Show(this.Raise, player.transform.position, player.transform.forward);
            // The dark sky is asked for three seconds beyond the strikes, so with the default
            // Lasts of 10 it is 13 seconds.
            LegendKit.Darken(player, this.Env, this.Lasts + 3f);
            Supporters.Run(this.Rage(player, item, storm));
            LegendKit.Shout(player, "legend_odins_stormgrinder_wrath");
            return true;
        }

        /// <summary>
        /// Coroutine behind the Wrath: one strike per beat until Lasts has passed, then the closing
        /// blast. It owns the shared deadline from here on and clears it on every way out.
        /// </summary>
        private IEnumerator Rage(Player player, ItemDrop.ItemData item, StormCall storm)
        {
            float  until  = Time.time + this.Lasts;
            GameObject  sky    = LegendKit.Prefab(storm.Sky);
            // Stays empty: it is handed to Nearest on every beat and nothing in this method adds
            // to it.
            HashSet<Character> none  = new HashSet<Character>();
            List<Character> near  = new List<Character>(16);
            int  beat;
            beat = 0;
            while (Time.time < until)
            {
                // Checked every beat, because the player can die or be lost while the coroutine
                // waits.
                if (player == null || player.IsDead() || item == null)
                {
                    ThunderWrath._ragingUntil = 0.0f;
                    yield break;
                }
                // Recomputed every beat, so the reach is read from the item as it is at that
                // moment.
                float  range = this.Range * LegendGrowth.Reach(item);
                Character  at    = LegendKit.Nearest(player, player.transform.position, range, none);
                Vector3 strike;
                // With a target in range, three beats in four on average strike at an enemy;
                // otherwise, or with nobody near, the bolt lands at a random spot around the
                // player.
                if (at != null && UnityEngine.Random.value < 0.75f)
                {
                    OdinsTwinBlades.Around(player, player.transform.position, range, near);
                    // Picks a random character found by Around, and falls back to the nearest one
                    // if Around found none.
                    strike = near.Count > 0 ? near[UnityEngine.Random.Range(0, near.Count)].transform.position : at.transform.position;
                }
                else
                {
                    // A full turn in radians, and a distance from 3 up to the range: with Range 22
                    // and reach 1, anywhere from 3 to 22 metres out.
                    float  angle = UnityEngine.Random.Range(0f, 6.28318548f);
                    strike = player.transform.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * UnityEngine.Random.Range(3f, range);
                }

                // The last argument is true on one beat in two when LegendFx.Loud, one in four
                // when Soft, otherwise one in three: beats 0, 3, 6 and so on at the default.
                storm.Strike(player, item, LegendKit.Ground(strike), sky, this.Share, beat % (LegendFx.Loud ? 2 : LegendFx.Soft ? 4 : 3) == 0);
                beat++;
                // The 0.05 floor matches the lower bound ThunderWrathClass puts on Every; at the
                // default 0.25 and Lasts 10 that is about forty strikes.
                yield return new WaitForSeconds(Mathf.Max(0.05f, this.Every));
            }

            // Cleared before the closing blast, so Tick can answer the key again as soon as the
            // strikes end.
            ThunderWrath._ragingUntil = 0.0f;
            if (player == null || player.IsDead() || item == null)
            {
                yield break;
            }
            Vector3 at2   = player.transform.position;
            // Flattens the facing, with Vector3.forward as the fallback when it has no flat part,
            // so the effect is shown 2.5 metres ahead on level ground.
            Vector3 fwd = JarlPowers.Flat(player.transform.forward, Vector3.forward);
            JarlPowers.Show(this.Judgement, at2 + fwd * 2.5f, fwd, LegendFx.Big(0.7f, 1f));
            HitData.DamageTypes lightning = new HitData.DamageTypes
            {
                m_lightning = LegendKit.Roll(player, item, this.FinalShare)
            };
            storm.Flash(at2);
            // Raised only around the sphere hit; the finally lowers it again even when Sphere
            // throws, so the count cannot stay raised.
            StormgrinderPowers.Striking++;
            try
            {
                OdinsTwinBlades.Sphere(player, item, lightning, at2 + Vector3.up, this.Final * LegendGrowth.Reach(item), 180f, Vector3.zero, null);
            }
            finally
            {
                StormgrinderPowers.Striking--;
            }

            GameObject  bolt     = LegendKit.Prefab(this.Bolt);
            // A missing bolt prefab or a Bolts of zero skips the ring and leaves only the sphere.
            if (bolt != null && this.Bolts > 0)
            {
                HitData.DamageTypes cloud = new HitData.DamageTypes { m_lightning = LegendKit.Roll(player, item, this.BoltShare) };
                // The value after 40f is the final radius over 34 plus 0.3: with Final 12 and
                // reach 1 that is 12 / 34 + 0.3, about 0.65.
                LegendKit.Radial(bolt, player, item, player.GetCenterPoint(), this.Bolts, 34f, cloud, 40f,
                    this.Final * LegendGrowth.Reach(item) / 34f + 0.3f, 0.05f, 0f);
            }
        }
        /// <summary>
        /// Fills the text with the hold to one decimal, the length, the strike range, strike
        /// damage, closing radius and closing damage; with might 100 the damages read 40 and 120 at
        /// the default shares.
        /// </summary>
        internal string Describe(ItemDrop.ItemData item) => Loc.T("legend_odins_stormgrinder_power_wrath",
            this.Hold.ToString("0.#", CultureInfo.InvariantCulture), Mathf.RoundToInt(this.Lasts).ToString(CultureInfo.InvariantCulture),
            Mathf.RoundToInt(this.Range * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(LegendKit.Might(item) * this.Share).ToString(CultureInfo.InvariantCulture),
            Mathf.RoundToInt(this.Final * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(LegendKit.Might(item) * this.FinalShare).ToString(CultureInfo.InvariantCulture));

        /// <summary>
        /// Defaults, each replaced within bounds by ThunderWrathClass.Attach. Hold, Lasts and Every
        /// are seconds; Range and Final are scaled by the item's reach wherever they are used; the
        /// shares multiply the item's rolled or described might.
        /// </summary>
        internal float Hold = 1f;
        internal float Lasts = 10f;
        internal float Every = 0.25f;
        internal float Range = 22f;
        internal float Share = 0.4f;
        internal float Final = 12f;
        internal float FinalShare = 1.2f;
        internal int Bolts = 16;
        internal float BoltShare = 0.25f;
        /// <summary>
        /// Names of the environment, effects and projectile, each looked up by name when used.
        /// </summary>
        internal string Env = "ThunderStorm";
        internal string Raise = "fx_eikthyr_stomp";
        internal string Judgement = "fx_eikthyr_forwardshockwave";
        internal string Bolt = "staff_lightning_projectile";
    }

    /// <summary>
    /// The hammer's storm call, read from the legend's data.
    /// </summary>
    internal sealed class StormCallClass : StormgrinderClass
    {
        internal const string Key = "storm_call";

        internal override string Name => StormCallClass.Key;

        /// <summary>
        /// Builds a StormCall from the data and returns it as the power's state.
        /// </summary>
        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
                // Refusing here leaves the state null, and Forge and Describe below then give
                // empty strings.
                if (legend.Vaulted)
                {
                    problems.Add("legend " + legend.Id + " storm_call makes a new network prefab, so it works only on a shipped legendary, not in a slot");
                    return null;
                }
                var s = new StormCall();
                // Each value is read with the StormCall's default and the lower and upper bounds
                // given as the last two arguments.
                s.Hold = StormgrinderClass.Clamp(p, "hold", s.Hold, 0.2f, 5f);
                s.Cooldown = StormgrinderClass.Clamp(p, "cooldown", s.Cooldown, 0f, 300f);
                s.Strikes = StormgrinderClass.Count(p, "strikes", s.Strikes, 1, 80);
                s.Lasts = StormgrinderClass.Clamp(p, "lasts", s.Lasts, 0.5f, 20f);
                s.Radius = StormgrinderClass.Clamp(p, "radius", s.Radius, 2f, 40f);
                s.Blast = StormgrinderClass.Clamp(p, "blast", s.Blast, 0.5f, 10f);
                s.Share = StormgrinderClass.Clamp(p, "share", s.Share, 0f, 3f);
                s.Push = StormgrinderClass.Clamp(p, "push", s.Push, 0f, 500f);
                s.Hunt = StormgrinderClass.Clamp(p, "hunt", s.Hunt, 0f, 1f);
                s.Bolt = LegendDefinitions.Str(p, "bolt", s.Bolt);
                s.Sky = LegendDefinitions.Str(p, "sky", s.Sky);
                s.Cast = LegendDefinitions.Str(p, "cast", s.Cast);
                s.Sound = LegendDefinitions.Str(p, "sound", s.Sound);
                return s;
        }

        /// <summary>
        /// Both overrides hand over only when the state really is a StormCall, and give an empty
        /// string otherwise.
        /// </summary>
        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend,
            object state)
            => state is StormCall s ? s.Forge(legend) : "";

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
            => state is StormCall s ? s.Describe(item) : "";
    }

    internal sealed class ThunderWrathClass : StormgrinderClass
    {
        internal const string Key = "thunder_wrath";

        internal override string Name => ThunderWrathClass.Key;

        /// <summary>
        /// Unlike the storm call, there is no check for a vaulted legend here.
        /// </summary>
        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
                var w = new ThunderWrath();
                w.Hold = StormgrinderClass.Clamp( p, "hold", w.Hold, 0.2f, 5f );
                w.Lasts = StormgrinderClass.Clamp( p, "lasts", w.Lasts, 1f, 30f );
                // Its 0.05 lower bound matches the floor Rage puts on the wait between beats.
                w.Every = StormgrinderClass.Clamp( p, "every", w.Every, 0.05f, 3f );
                w.Range = StormgrinderClass.Clamp( p, "range", w.Range, 4f, 50f );
                w.Share = StormgrinderClass.Clamp( p, "share", w.Share, 0f, 3f );
                w.Final = StormgrinderClass.Clamp( p, "final", w.Final, 2f, 40f );
                w.FinalShare = StormgrinderClass.Clamp( p, "final_share", w.FinalShare, 0f, 5f );
                // Zero is allowed, and turns the closing ring of bolts off.
                w.Bolts = StormgrinderClass.Count( p, "bolts", w.Bolts, 0, 48 );
                w.BoltShare = StormgrinderClass.Clamp( p, "bolt_share", w.BoltShare, 0f, 3f );
                w.Env = LegendDefinitions.Str( p, "env", w.Env );
                w.Raise = LegendDefinitions.Str( p, "raise", w.Raise );
                w.Judgement = LegendDefinitions.Str( p, "judgement", w.Judgement );
                w.Bolt = LegendDefinitions.Str( p, "bolt", w.Bolt );

                return w;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend,
            object state)
            => state is ThunderWrath w ? w.Forge(legend) : "";

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
            => state is ThunderWrath w ? w.Describe(item) : "";
    }

    /// <summary>
    /// The driver: watches the attack key for the local player and, once it has been held long enough, calls the storm or looses the Wrath.
    /// </summary>
    internal static class StormgrinderThor
    {
        internal const string ThunderTail = "_Thunder";

        /// <summary>
        /// Seconds the key has been down, accumulated in Tick.
        /// </summary>
        private static float _pressed;

        /// <summary>Set when the current hold has already been tried, so that one hold fires at most once.</summary>
        private static bool _tried = true;
        private static bool _told;

        /// <summary>
        /// Polls the attack key for the local player and fires one power per hold. A frame that is
        /// blocked, released or not yet long enough returns early; reaching the needed hold fires
        /// once, and the hold must end before another can start.
        /// </summary>
        internal static void Tick()
        {
            Player player  = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            // A bare hand gives no item and no legend, and then no storm state, which leads to the
            // blocked branch below.
            ItemDrop.ItemData item    = player.GetCurrentWeapon();
            Legend            legend  = item == null ? null : SupporterLegendaries.Of(item);
            StormCall           storm    = LegendLibrary.StateOf<StormCall>(legend, StormCallClass.Key);
            ThunderWrath       wrath    = LegendLibrary.StateOf<ThunderWrath>(legend, ThunderWrathClass.Key);
            bool              held     = Keys.Button("Attack") || Keys.Button("JoyAttack");
            // While blocked, _tried follows the key, so a key already down when the block lifts
            // fires nothing until it has been released and pressed again.
            if (storm == null || LegendKit.Busy(player) || ThunderWrath.Raging || ReturningThrow.IsOut(item))
            {
                StormgrinderThor._pressed = 0f;
                StormgrinderThor._tried   = held;
                StormgrinderThor._told    = false;
                return;
            }
            // Releasing the key is the one step that arms the next hold.
            if (!held)
            {
                StormgrinderThor._pressed = 0f;
                StormgrinderThor._tried   = false;
                StormgrinderThor._told    = false;
                return;
            }
            // One attempt per hold.
            if (StormgrinderThor._tried)
            {
                return;
            }
            WorthRule worth = WorthyLift.RuleOf(item);
            // While the item's worth rule is not met, the hold does not build up, but it also
            // stays armed.
            if (worth != null && !WorthyLift.Lifted(worth, item))
            {
                return;
            }

            StormgrinderThor._pressed += Time.deltaTime;
            // The Wrath, where there is one, answers to the same hold at its own length; there is no second key.
            bool   wrathReady = wrath != null && LegendCharge.Ready;
            // The hold needed is the Wrath's when a charge is ready, else the storm's: at the
            // Wrath's default of 1 second that is about 60 frames at 60 fps.
            float needed    = wrathReady ? wrath.Hold : storm.Hold;
            if (StormgrinderThor._pressed < needed)
            {
                return;
            }
            // Marked before firing, so a throw below still ends this hold and is not retried every
            // frame.
            StormgrinderThor._tried = true;
            try
            {
                if (wrathReady)
                {
                    // A failed Loose returns without calling the storm, and the charge is kept.
                    if (wrath.Loose(player, item, storm))
                    {
                        LegendCharge.Spend();
                        // The drop prefab's name is reported, or "Stormgrinder" when the item has
                        // none.
                        LegendHold.Loosed((item.m_dropPrefab != null ? item.m_dropPrefab.name : "Stormgrinder"), true);
                    }
                    return;
                }
                storm.Call(player, item);
            }
            catch (Exception e)
            {
                // Any exception from either power is logged and swallowed, so it does not leave
                // Tick.
                LegendKit.Warn("the storm would not come", e);
            }
        }
    }
}
