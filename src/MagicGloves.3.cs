/*
 * Three weapon powers that share one pattern: Forge resets their state and returns a clause of the
 * item's description, and Describe fills a localized text from the item's might and reach growth.
 * ElivagarTorrent is stepped every frame through Tick. While Held stays true it charges a hand
 * orb, then drains stamina, fires bolts, shows beam hits and sweeps damage, each on its own timer,
 * until Stop starts its cooldown. RuneFlurry counts the hits passed to Land, and on the last hit
 * of a chain runs a coroutine of quick blows followed by an area burst. YmirFall starts a
 * coroutine from Leap that forces the wearer down until landing, then strikes in widening rings
 * scaled by the height of the fall.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using Jotunn;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using CysaRa.Data;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The supporter legendary siblings. The Elivagar torrent holds the secondary attack a breath
    /// and then pours streams of frost bolts at the reach of the throw until the charge runs out.
    /// The rune flurry reads the primary attack and every fifth punch in a chain earns a torrent
    /// of six blows before the burst strikes. Ymir's Fall is a secondary attack in the air: the
    /// wearer comes down fast and hits harder the further he fell, the rings running outwards
    /// under the strikes.
    /// </summary>
    internal sealed class ElivagarTorrent
    {
        // A breath held and then the streams, so a click is never the power.
        internal float Windup = 0.35f, Most = 4f, Range = 40f, Width = 1.3f, Every = 0.2f;
        /// <summary>
        /// Start and End are fractions of a rolled hit per damage tick, blended over the hold, and
        /// Every is the tick interval in seconds. Open is the stamina paid once to begin and
        /// Stamina the drain per second. Cooldown runs from the moment the torrent stops.
        /// </summary>
        internal float Start = 0.1f, End = 0.24f, Push = 20f, Stamina = 10f, Open = 12f, Cooldown = 7f;
        // The frost bolts.
        internal float Gap = 0.18f, Speed = 80f;
        internal HitData.DamageType Element = HitData.DamageType.Frost;
        internal string Source = "projectile_beam", Hit = "fx_goblinking_beam_hit", Charge = "fx_goblinking_nova_hand", Sound = "sfx_goblinking_beam";

        // A readied copy of the Elivagar bolt, so the game's own bolt is never touched.
        internal GameObject Made;
        /// <summary>
        /// Tick reads this as the button state, and the first frame it is false Tick calls Stop.
        /// </summary>
        internal bool Held;
        private Color _tint = Color.cyan;

        // Both hands held out at once: a swirling sphere grows between them the longer the
        // secondary attack is held, the way the bolt's charge grows in front of the wearer.
        private GameObject _orb;
        private Light _orbLamp;
        private float _orbSize;
        /// <summary>
        /// Kindle picks the orb's full size between OrbSize and OrbFull, and a tenth of it is the
        /// smallest scale the orb is ever drawn at. OrbFull is also the base gap between beam-hit
        /// effects.
        /// </summary>
        private const float OrbSize = 0.32f, OrbFull = 0.45f, OrbPulse = 0.08f, OrbBeat = 11f, OrbReach = 4.5f, OrbBright = 2.2f, OrbAhead = 0.15f;
        private bool _on;
        /// <summary>
        /// _readyAt is when the cooldown ends; _toldAt throttles messages so they cannot repeat
        /// every frame.
        /// </summary>
        private float _since, _nextTick, _nextBolt, _nextHit, _readyAt, _toldAt;
        internal bool On => _on;

        /// <summary>
        /// Resetting _readyAt clears any cooldown left over from an earlier forging. Made stays
        /// null if the clone fails, and Tick then never starts.
        /// </summary>
        internal string Forge(Legend legend)
        {
            _on = false;
            _readyAt = 0f;
            _tint = legend.HaloColour;
            Made = MagicGloves.Clone(legend, "_Torrent", Source, legend.HaloColour, 2.2f);
            return Made == null
                ? ", no Elivagar torrent (the game has no " + Source + ")"
                : ", and the secondary attack pours the Elivagar torrent from both palms";
        }

        internal void Tick(Player player, ItemDrop.ItemData item)
        {
            // Stop is safe to call every idle frame, because it adds a cooldown only when the
            // torrent was running.
            if (!Held || Made == null) { Stop(); return; }

            if (!_on)
            {
                // Too busy to begin: mid-swing, flinching, rolling, airborne, treading water, or tied down.
                if (player.InAttack() || player.IsStaggering() || player.InDodge() || !player.IsOnGround()
                    || player.IsSwimming() || player.IsAttached()) return;
                // While cooling down, the wait in whole seconds is reported, for example 3 when
                // 2.1 s remain.
                if (Time.time < _readyAt) { Tell(player, Loc.T("legend_elivagar_rest", Mathf.CeilToInt(_readyAt - Time.time))); return; }
                // Starting needs Open plus a quarter second of drain: with the defaults that is 12
                // + 2.5 = 14.5 stamina, but only 12 is taken now.
                if (!player.HaveStamina(Open + Stamina * 0.25f))
                {
                    if (Hud.instance != null) Hud.instance.StaminaBarEmptyFlash();
                    return;
                }
                player.UseStamina(Open);
                _on = true;
                _since = Time.time;
                // All three timers start after the windup, so no bolt, hit effect or damage
                // happens during the breath.
                _nextTick = Time.time + Windup;
                _nextBolt = Time.time + Windup;
                _nextHit = Time.time + Windup;
                Kindle(player);
                OdinsTwinBlades.Show(Sound, player.GetCenterPoint());
                return;
            }

            // Once running, leaving the ground or swinging no longer stops the torrent; only these
            // states do.
            if (player.IsDead() || player.IsStaggering() || player.IsSwimming() || player.IsAttached() || player.IsTeleporting()) { Stop(); return; }
            float held = Time.time - _since;
            // Hard limit: with the defaults 0.35 + 4 = 4.35 s after starting, Stop ends it and the
            // cooldown begins.
            if (held >= Windup + Most) { Stop(); return; }
            player.FaceLookDirection();
            Glow(player, held);
            // During the windup only the orb grows.
            if (held < Windup) return;

            // The per-frame cost scales with frame time, so the drain is Stamina per second
            // whatever the frame rate. The torrent stops the first frame the wearer cannot pay.
            float drain = Stamina * Time.deltaTime;
            if (drain > 0f)
            {
                if (!player.HaveStamina(drain)) { Stop(); return; }
                player.UseStamina(drain);
            }

            Vector3 from = MagicGloves.Palms(player);
            Vector3 aim = player.GetAimDir(from);
            if (aim.sqrMagnitude < 0.01f) aim = player.transform.forward;
            aim.Normalize();
            float growth = LegendGrowth.Reach(item);
            // reach is whatever Lane returns for a throw of Range scaled by growth. It sets the
            // bolts' lifetime, the place of the hit effect and the length of the damage sweep.
            float reach = MagicGloves.Lane(from, aim, Range * growth);

            // _nextBolt advances from its own schedule, not from the current time, so a long frame
            // fires every bolt it missed in one go. Each bolt lives reach / Speed seconds, with a
            // floor of 0.05; a 40 m reach gives 0.5 s.
            while (Time.time >= _nextBolt)
            {
                _nextBolt += LegendFx.Slow(Gap, Gap * 0.5f);
                JarlPowers.Shoot(Made, player, item, from + aim * OrbAhead, aim, Speed, default, 0f, Mathf.Max(0.05f, reach / Speed));
            }
            if (Time.time >= _nextHit)
            {
                // Unlike the bolts, the hit effect is rescheduled from now, so missed effects are
                // dropped rather than replayed.
                _nextHit = Time.time + LegendFx.Slow(OrbFull, 0.3f);
                MagicGloves.Look(Hit, from + aim * reach, Quaternion.LookRotation(-aim), LegendFx.Big(0.7f, 1f), 0.6f);
            }

            if (Time.time < _nextTick) return;
            _nextTick += Every;
            // grown runs from 0 to 1 across Most. Held 2.35 s gives (2.35 - 0.35) / 4 = 0.5, so
            // each tick rolls at the midpoint of Start and End, 0.17.
            float grown = Mathf.Clamp01((held - Windup) / Mathf.Max(0.1f, Most));
            HitData.DamageTypes power = JarlPowers.Of(Element, OdinsTwinBlades.Roll(player, item, Mathf.Lerp(Start, End, grown)));
            int touched = MagicGloves.Sweep(player, item, from, aim, reach, Width * growth, power, Push);
            if (touched > 0) Plugin.Detail("Supporter legendaries: the Elivagar torrent washed over " + touched + ".");
        }

        internal void Stop()
        {
            // The orb is removed even when idle, so a Kindle that ran without a full start leaves
            // nothing behind.
            Quench();
            if (!_on) return;
            _on = false;
            _readyAt = Time.time + Cooldown;
        }

        /// <summary>
        /// Any old orb is removed first, so only one orb ever exists per torrent. If HandOrb
        /// returns null the torrent still runs without a visual.
        /// </summary>
        private void Kindle(Player player)
        {
            Quench();
            _orb = MagicGloves.HandOrb(_tint);
            if (_orb == null) return;
            _orb.transform.position = MagicGloves.Palms(player);
            _orbSize = LegendFx.Big(OrbSize, OrbFull);
            _orb.transform.localScale = Vector3.one * (_orbSize * 0.1f);
            // In soft effects mode the child named "pull" under the sphere is switched off.
            if (LegendFx.Soft)
            {
                Transform pull = _orb.transform.Find("MP_GloveSphere/pull");
                if (pull != null) pull.gameObject.SetActive(false);
            }
            _orbLamp = _orb.GetComponentInChildren<Light>();
            if (_orbLamp != null) { _orbLamp.range = OrbReach; _orbLamp.intensity = OrbBright * 0.4f; }
            _orb.SetActive(true);
            // The lifetime passed is one second longer than the longest possible run.
            LegendFx.Keep(_orb, Windup + Most + 1f);
        }

        private void Glow(Player player, float held)
        {
            if (_orb == null) return;
            _orb.transform.position = MagicGloves.Palms(player);
            // Over the windup the orb scales from nothing to full: half the windup, 0.175 s, gives
            // half size. With a zero windup it starts full.
            float grown = Windup > 0f ? Mathf.Clamp01(held / Windup) : 1f;
            // After the windup the size pulses by 8% either way on a sine at 11 radians per
            // second, and the lamp brightens and dims with it.
            float beat = held < Windup ? 1f : 1f + OrbPulse * Mathf.Sin((held - Windup) * OrbBeat);
            _orb.transform.localScale = Vector3.one * Mathf.Max(_orbSize * 0.1f, _orbSize * grown * beat);
            if (_orbLamp != null) _orbLamp.intensity = OrbBright * (0.4f + 0.6f * grown) * beat;
        }

        private void Quench()
        {
            if (_orb != null) UnityEngine.Object.Destroy(_orb);
            _orb = null;
            _orbLamp = null;
        }

        private void Tell(Player player, string text)
        {
            // At most one message every 1.5 seconds.
            if (Time.time < _toldAt) return;
            _toldAt = Time.time + 1.5f;
            player.Message(MessageHud.MessageType.TopLeft, text);
        }

        /// <summary>
        /// Per-tick fractions are divided by Every to give per-second figures: might 100 gives 100
        /// × 0.1 / 0.2 = 50 rising to 120.
        /// </summary>
        internal string Describe(ItemDrop.ItemData item)
        {
            float might = OdinsTwinBlades.Might(item);
            return Loc.T("legend_power_elivagar_torrent",
                Mathf.RoundToInt(might * Start / Every).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(might * End / Every).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Range * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture),
                Most.ToString("0.#", CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Stamina).ToString(CultureInfo.InvariantCulture));
        }
    }

    internal sealed class RuneFlurry
    {
        /// <summary>
        /// Chain hits make a flurry, and each hit must land within Window seconds of the one before
        /// it.
        /// </summary>
        internal int Chain = 5;
        internal float Window = 2.5f;
        internal int Blows = 6;
        internal float Gap = 0.09f;
        internal float Share = 0.12f;
        internal float Burst = 0.5f;
        internal float Radius = 3.5f;
        internal float Push = 120f;
        internal float Stagger = 2.5f;
        internal HitData.DamageType Element = HitData.DamageType.Fire;
        internal string Tap = "vfx_HitSparks", Look = "fx_JotunWitch_MagicBlast", Sound = "sfx_jotunwitch_attackblast";

        private int _count;
        private float _last;
        /// <summary>
        /// True while a flurry coroutine runs; hits that land meanwhile are not counted.
        /// </summary>
        private bool _busy;

        internal string Forge()
        {
            // Clears any half-built chain and an unfinished flurry's busy flag.
            _count = 0;
            _busy = false;
            return ", and every " + Chain.ToString(CultureInfo.InvariantCulture) + "th punch in a chain looses the rune flurry";
        }

        // Asked of Patches past the vanilla strike, which is already dealt: this never stands
        // between a punch and its damage, it only counts.
        internal void Land(Player player, ItemDrop.ItemData item, Character target)
        {
            if (player == null || item == null || target == null || _busy) return;
            // The window is measured from the last hit, so a chain lasts as long as no gap exceeds
            // 2.5 s.
            if (Time.time - _last > Window) _count = 0;
            _last = Time.time;
            // With Chain 5 the fifth counted hit fires the flurry and the count starts again from
            // zero.
            if (++_count < Chain) return;
            _count = 0;
            _busy = true;
            Supporters.Run(Flurry(player, item, target));
        }

        /// <summary>
        /// The blows run for everyone it is called for, but the burst only for the local player.
        /// </summary>
        private IEnumerator Flurry(Player player, ItemDrop.ItemData item, Character target)
        {
            Vector3 at = target.GetCenterPoint();
            // The torrent, landing on the same target.
            for (int i = 0; i < Blows; i++)
            {
                // The blows stop early if the player, item or target is gone or dead; the
                // remaining blows are lost.
                if (player == null || player.IsDead() || item == null || target == null || target.IsDead()) break;
                at = target.GetCenterPoint();
                HitData.DamageTypes blow = default;
                // Each blow is pure blunt at Share of a rolled hit; six blows at 0.12 add up to
                // 0.72 of one hit.
                blow.m_blunt = OdinsTwinBlades.Roll(player, item, Share);
                MagicGloves.Strike(player, item, target, blow, 8f, 0.4f, target.transform.position - player.transform.position);
                Vector2 at2 = UnityEngine.Random.insideUnitCircle * 0.35f;
                // The spark offset is in the world's x/y plane, not turned to the wearer's facing.
                OdinsTwinBlades.Show(Tap, at + new Vector3(at2.x, at2.y * 0.6f, 0f));
                yield return new WaitForSeconds(Gap);
            }
            // Cleared before the burst, so counting resumes at once even if the burst is skipped
            // below.
            _busy = false;
            if (player == null || player.IsDead() || item == null || player != Player.m_localPlayer) yield break;
            // If the target has vanished, the burst lands at the last point a blow struck.
            if (target != null) at = target.GetCenterPoint();

            // The burst, around where the last blow landed.
            MagicGloves.Look(Look, at, Quaternion.identity, LegendFx.Big(0.55f, 1f), 4f);
            OdinsTwinBlades.Show(Sound, at);
            List<Character> near = new List<Character>(16);
            OdinsTwinBlades.Around(player, at, Radius * LegendGrowth.Reach(item), near);
            HitData.DamageTypes power = JarlPowers.Of(Element, OdinsTwinBlades.Roll(player, item, Burst));
            // Each character found is pushed away from the burst centre, not from the player.
            foreach (Character c in near) MagicGloves.Strike(player, item, c, power, Push, Stagger, c.transform.position - at);
            player.Message(MessageHud.MessageType.TopLeft, Loc.T("legend_rune_flurry"));
            Plugin.Detail("Supporter legendaries: the rune flurry burst over " + near.Count + ".");
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            float might = OdinsTwinBlades.Might(item);
            return Loc.T("legend_power_rune_flurry",
                Chain.ToString(CultureInfo.InvariantCulture), Blows.ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(might * Share).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(might * Burst).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Radius * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture));
        }
    }

    internal sealed class YmirFall
    {
        /// <summary>
        /// Share is the damage fraction at the centre and Outer at the edge. Bonus adds to the
        /// multiplier for each metre fallen past the first, and Cap limits what it can add.
        /// </summary>
        internal float Radius = 13f, Gap = 0.12f, Share = 0.8f, Outer = 0.4f, Bonus = 0.25f, Cap = 1f, Push = 160f, Stagger = 3f, Stamina = 30f, Cooldown = 8f;
        internal int Rings = 3;
        internal float Drop = 14f; // the fall is driven down while it lasts
        internal HitData.DamageType Element = HitData.DamageType.Frost;
        internal string Look = "fx_goblinking_groundpunch", Ring = "fx_DvergerMage_Nova_ring", Sound = "sfx_frozenking_punchaoe_punch_first", Hit = "vfx_ColdBall_Hit";

        private float _readyAt;
        /// <summary>
        /// Blocks a second leap while a fall is still running.
        /// </summary>
        private bool _falling;

        internal string Forge()
        {
            _readyAt = 0f;
            _falling = false;
            return ", and a secondary attack in the air falls as Ymir's Fall, " + Mathf.RoundToInt(Radius).ToString(CultureInfo.InvariantCulture) + " m around";
        }

        // Asked of Patches once the secondary has passed the guards.
        internal void Leap(Player player, ItemDrop.ItemData item)
        {
            if (_falling || player == null || item == null) return;
            if (Time.time < _readyAt)
            {
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("legend_ymir_fall_rest", Mathf.CeilToInt(_readyAt - Time.time)));
                return;
            }
            if (!player.HaveStamina(Stamina)) { if (Hud.instance != null) Hud.instance.StaminaBarEmptyFlash(); return; }
            player.UseStamina(Stamina);
            // The cooldown starts at the leap, not at landing.
            _readyAt = Time.time + Cooldown;
            _falling = true;
            Supporters.Run(Fall(player, item));
        }

        private IEnumerator Fall(Player player, ItemDrop.ItemData item)
        {
            // Without a rigidbody the fall is not driven, but the loop still waits for the ground.
            Rigidbody body = player.GetComponent<Rigidbody>();
            // top begins at the leap height and keeps the highest point seen, so rising first adds
            // to the height.
            float top = player.transform.position.y, until = Time.time + 2.5f;
            // Down until the ground is reached: two and a half seconds is more than any jump takes.
            while (player != null && !player.IsDead() && !player.IsOnGround() && !player.IsSwimming() && Time.time < until)
            {
                top = Mathf.Max(top, player.transform.position.y);
                if (body != null)
                {
                    Vector3 v = body.linearVelocity;
                    // Min leaves a faster fall as it is and replaces any upward speed with the
                    // forced drop.
                    v.y = Mathf.Min(v.y, -Drop);
                    body.linearVelocity = v;
                }
                yield return null;
            }
            // The loop also ends on swimming, death or the 2.5 s limit, and a timeout still
            // strikes from wherever the wearer is.
            _falling = false;
            if (player == null || player.IsDead() || item == null || player != Player.m_localPlayer) yield break;
            float height = Mathf.Max(0f, top - player.transform.position.y);
            // A 3 m fall gives 1 + 0.25 × 2 = 1.5; from 5 m the bonus reaches the cap of 1,
            // doubling the damage.
            float more = 1f + Mathf.Min(Cap, Bonus * Mathf.Max(0f, height - 1f));
            Vector3 feet = player.transform.position;
            float growth = LegendGrowth.Reach(item);

            MagicGloves.Look(Look, feet, Quaternion.identity, LegendFx.Big(1.6f, 1.6f), 4f);
            OdinsTwinBlades.Show(Sound, feet);
            HashSet<Character> struck = new HashSet<Character>();
            List<Character> near = new List<Character>(32);
            // At least one ring is struck even if Rings is set to zero or less.
            int rings = Mathf.Max(1, Rings);
            for (int i = 1; i <= rings; i++)
            {
                if (player == null || player.IsDead()) yield break;
                // Rings reach evenly out to the full radius: with growth 1 that is about 4.3, 8.7
                // and 13 m.
                float out_ = Radius * growth * i / rings;
                // Only the first and last rings are drawn unless loud effects are on.
                if (i == 1 || i == rings || LegendFx.Loud)
                    MagicGloves.Look(Ring, feet + Vector3.up * 0.2f, Quaternion.identity, Mathf.Max(0.5f, out_ / 5f), 4f, FxNear.Ground);
                OdinsTwinBlades.Around(player, feet, out_, near);
                foreach (Character c in near)
                {
                    // near is reused for every ring, so this set makes sure a character caught by
                    // an inner ring is not struck again by the outer ones.
                    if (!struck.Add(c)) continue;
                    Vector3 away = c.transform.position - feet;
                    // Damage falls off linearly with distance: at 6.5 m of a 13 m radius, t is 0.5
                    // and the fraction is 0.6 times the fall multiplier.
                    float t = Mathf.Clamp01(away.magnitude / Mathf.Max(0.1f, Radius * growth));
                    HitData.DamageTypes power = JarlPowers.Of(Element, OdinsTwinBlades.Roll(player, item, Mathf.Lerp(Share, Outer, t) * more));
                    MagicGloves.Strike(player, item, c, power, Push, Stagger, away);
                    OdinsTwinBlades.Show(Hit, c.GetCenterPoint());
                }
                // The pause comes only between rings, never after the last one.
                if (Gap > 0f && i < rings) yield return new WaitForSeconds(Gap);
            }
            player.Message(MessageHud.MessageType.TopLeft, Loc.T("legend_ymir_fall"));
            Plugin.Detail("Supporter legendaries: Ymir's Fall broke the ground under " + struck.Count + " from " + height.ToString("0.0", CultureInfo.InvariantCulture) + " m.");
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            float might = OdinsTwinBlades.Might(item);
            // The damage shown is the centre fraction without any fall bonus.
            return Loc.T("legend_power_ymir_fall",
                Mathf.RoundToInt(Radius * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(might * Share).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Stamina).ToString(CultureInfo.InvariantCulture));
        }
    }
}
