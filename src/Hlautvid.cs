/*
 * Three charged attacks share one base type, and a tracker and a combined cast link them. Each lot
 * creates a held visual in Begin and resizes it in Hold as the charge t rises from 0 to 1. Loose
 * releases that visual, then strikes with damage, reach, push and stagger scaled by t, the
 * caller's gain and the item's growth, and adds extras only when t is at least 0.999. HlautReading
 * stamps each lot's cast time and becomes fated once all three were cast at a third of a charge or
 * more within Window seconds; the next Cast consumes it. LotIsCast runs stone, blades and embers
 * in one coroutine 0.15 s apart and throws embers through GlodLot.Shoot, so the Glod lot's Forge
 * must have built Made first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

/*
 * Hlautvid: three charged lots, the reading that links them, and the cast of
 * all three at once.
 *
 *   1 Steinn   (the stone)    blunt sweep; a full charge cracks the ground
 *   2 Egg      (the egg)      spectral sword: arc slash, or a thrust while running
 *   3 Glod     (the ember)    fireball thrown from the palm
 */

namespace CysaRa.Content
{
    // --- 1. STEINN: the stone, shaped to the hand ---
    //
    // A blunt sweep ahead of the player. At full charge the ground cracks as
    // well.
    internal sealed class SteinnLot : HlautLot
    {
        /// <summary>
        /// Reach is the sweep length before scaling: Loose multiplies it by 0.75 to 1 with charge
        /// and by item growth, so at t = 0.5 and growth 1 the sweep runs 3.4 × 0.875 = 2.975 m.
        /// Width is scaled by 0.8 to 1.2 with charge.
        /// </summary>
        internal float Reach = 3.4f, Width = 1.2f;
        /// <summary>
        /// Crack is the crack radius before growth. CrackShare is the damage share at the centre,
        /// and the falloff in Cracking halves it toward the rim.
        /// </summary>
        internal float Crack = 9f, CrackShare = 1.0f;
        /// <summary>
        /// Effect and sound prefab names, passed to Hlautvid.Show, Hlautvid.Ground and Sweep.
        /// </summary>
        internal string Look = "vfx_stonegolem_attack_hit";
        internal string Sound = "sfx_stonegolem_attack_hit";
        internal string Swing = "sfx_stonegolem_attack_wosh";
        internal string Slam = "vfx_troll_groundslam";
        internal string Boom = "sfx_seeker_brute_groundslam_impact";

        internal SteinnLot()
        {
            Charge = 1.3f;
            Floor = 0.45f;
            Share = 1.7f;
            // Push and Stagger are the full-charge values that Loose scales down, and Share
            // multiplies item might in Describe.
            Push = 140f;
            Stagger = 4f;
            Stamina = 18f;
            Drain = 4f;
            Tone = new Color(0.95f, 0.78f, 0.42f, 1f);
        }

        internal override int Index { get { return 0; } }
        internal override string Word { get { return "steinn"; } }

        /// <summary>
        /// Returns a fragment beginning with a comma so it can be appended to a longer line. It
        /// quotes the radius without item growth.
        /// </summary>
        internal string Forge(Legend legend)
        {
            return ", Steinn cracks the ground " + Mathf.RoundToInt(Crack).ToString(CultureInfo.InvariantCulture) +
                   " m wide at a full charge";
        }

        internal override void Begin(Player player)
        {
            // End runs first so any earlier held object is released before Held is replaced with a
            // new orb.
            End();
            Held = HlautvidLooks.Orb(Tone);
        }

        internal override void Hold(Player player, float t)
        {
            // The orb sits at the fist and grows from 0.12 at no charge to 0.5 at full charge.
            HlautvidLooks.Size(Held, Hlautvid.Fist(player, false), Mathf.Lerp(0.12f, 0.5f, t), t);
        }

        internal override void Loose(Player player, ItemDrop.ItemData item, Legend legend, float t, float gain)
        {
            // The held orb is released before the strike, so nothing lingers at the fist after the
            // swing.
            End();
            float grown = LegendGrowth.Reach(item);
            Vector3 ahead = Hlautvid.Ahead(player);
            Vector3 mid = player.GetCenterPoint();
            float len = Reach * Mathf.Lerp(0.75f, 1f, t) * grown;
            HitData.DamageTypes bite = LegendKit.Bite(HitData.DamageType.Blunt, LegendKit.Roll(player, item, Bite(t) * gain));
            Hlautvid.Show(Swing, mid, 1f);
            // Sweep returns how many were hit. Push is scaled from 35% to 100% of its value with
            // charge, and stagger from 40% to 100%.
            int hit = Hlautvid.Sweep(player, item, mid, ahead, len,
                Width * Mathf.Lerp(0.8f, 1.2f, t), bite,
                Push * Mathf.Lerp(0.35f, 1f, t), Stagger * Mathf.Lerp(0.4f, 1f, t), Look);
            // The hit effect sits at most 1.6 m ahead, even when the sweep reaches further. Its
            // sound plays only when something was struck.
            Vector3 at = mid + ahead * Mathf.Min(len, 1.6f);
            Hlautvid.Show(Look, at, Mathf.Lerp(0.8f, 1.8f, t));
            if (hit > 0) Hlautvid.Show(Sound, at, 1f);
            // The 0.999 threshold tolerates float rounding of a full charge. The crack runs as a
            // coroutine through Supporters.Run, so Loose returns before it lands.
            if (t >= 0.999f && Crack > 0f) Supporters.Run(Cracking(player, item, ahead, grown, gain));
            Plugin.Detail("Supporter legendaries: Steinn landed on " + hit + " at " + Mathf.RoundToInt(t * 100f) + "% charge.");
        }

        // The ground cracks ahead of the player and everything inside the
        // radius takes a blunt hit that falls off with distance.
        private IEnumerator Cracking(Player player, ItemDrop.ItemData item, Vector3 ahead, float grown, float gain)
        {
            // After the short delay the player may have died or the item may be gone, so both are
            // checked before anything is shown or struck.
            yield return new WaitForSeconds(0.06f);
            if (player == null || player.IsDead() || item == null) yield break;
            // The crack is centred 1.6 m ahead, the same distance as the swing's hit effect, and
            // snapped to the ground.
            Vector3 at = LegendKit.Ground(player.transform.position + ahead * 1.6f);
            float r = Crack * grown;
            HlautvidLooks.Cracks(at, r, Tone, 11);
            // The slam effect scales with radius, at a quarter of r but never below 1.
            Hlautvid.Ground(Slam, at, Mathf.Max(1f, r / 4f));
            Hlautvid.Show(Boom, at, 1f);
            HlautvidLooks.Shake(at, 2.5f);

            List<Character> near = new List<Character>(32);
            // Around fills near with characters inside r of a point lifted 0.8 m off the ground.
            OdinsTwinBlades.Around(player, at + Vector3.up * 0.8f, r, near);
            foreach (Character c in near)
            {
                Vector3 away = c.transform.position - at;
                // For example, with r = 9 a target 4.5 m away gets 0.75, and anything at or beyond
                // r gets 0.5. The Max(0.5, r) keeps a zero radius from dividing by zero.
                float falloff = Mathf.Lerp(1f, 0.5f, Mathf.Clamp01(away.magnitude / Mathf.Max(0.5f, r)));
                HitData.DamageTypes bite = LegendKit.Bite(HitData.DamageType.Blunt,
                    LegendKit.Roll(player, item, CrackShare * falloff * gain));
                // Knockback points away from the crack centre, tilted upward, at 80% of the lot's
                // push.
                JarlPowers.Strike(player, item, c, bite, Push * 0.8f, Stagger, away + Vector3.up * 0.5f);
            }
            // Reports how many characters the crack caught.
            LegendKit.Say(player, "legend_hlautvid_crack", near.Count);
        }

        /// <summary>
        /// Gives two numbers, item might times Share and the crack radius after growth, both
        /// rounded.
        /// </summary>
        internal string Describe(ItemDrop.ItemData item)
        {
            return Loc.T("legend_power_hlautvid_steinn",
                Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Crack * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture));
        }
    }

    // --- 2. EGG: the egg, a single shell ---
    //
    // A spectral sword held at the fist. Loosed it slashes an arc ahead; while
    // running forward it thrusts along the aim instead.
    internal sealed class EggLot : HlautLot
    {
        /// <summary>
        /// This refers to the same object as Held. It is kept so Hold can call Set, and End nulls
        /// it.
        /// </summary>
        private HlautBlade _blade;

        internal float Reach = 4.5f, Arc = 150f;
        internal float Thrust = 7f, Width = 0.9f;
        /// <summary>
        /// Run is the forward speed along the flat facing above which Loose thrusts instead of
        /// slashing.
        /// </summary>
        internal float Run = 2.5f;
        internal string Look = "fx_seeker_melee_hit";
        internal string Sound = "sfx_sword_swing";
        internal string Stab = "sfx_knife_swing";
        internal string Ring = "sfx_perfectblock";

        internal EggLot()
        {
            Charge = 1.0f;
            Floor = 0.40f;
            Share = 1.4f;
            Push = 40f;
            Stagger = 1.5f;
            Stamina = 15f;
            Drain = 3f;
            Tone = new Color(0.55f, 0.82f, 1f, 1f);
        }

        internal override int Index { get { return 1; } }
        internal override string Word { get { return "egg"; } }

        internal string Forge(Legend legend)
        {
            return ", Egg grows a spectral sword " + Mathf.RoundToInt(Reach).ToString(CultureInfo.InvariantCulture) + " m long from the fist";
        }

        internal override void Begin(Player player)
        {
            End();
            _blade = HlautvidLooks.Blade(Tone);
            // Held takes the blade's GameObject so the base End can release it like the other
            // lots' orbs.
            Held = _blade.gameObject;
        }

        internal override void Hold(Player player, float t)
        {
            // Hold can still be called after End has cleared the blade, and then it does nothing.
            if (_blade == null) return;
            Vector3 fist = Hlautvid.Fist(player, false), aim = Hlautvid.Aim(player, fist);
            // The blade starts 6 cm along the aim and grows with charge, from 0.35 to 1.7 long and
            // from 0.14 to 0.3 wide.
            _blade.Set(fist + aim * 0.06f, Quaternion.LookRotation(aim, Vector3.up),
                Mathf.Lerp(0.35f, 1.7f, t), Mathf.Lerp(0.14f, 0.3f, t), t);
        }

        /// <summary>
        /// The blade reference is dropped before base.End so a later Hold cannot touch a released
        /// object.
        /// </summary>
        internal override void End()
        {
            _blade = null;
            base.End();
        }

        internal override void Loose(Player player, ItemDrop.ItemData item, Legend legend, float t, float gain)
        {
            End();
            float grown = LegendGrowth.Reach(item);
            Vector3 mid = player.GetCenterPoint(), ahead = Hlautvid.Ahead(player);
            // Vertical speed is removed so jumping or falling never counts toward running.
            Vector3 vel = player.GetVelocity(); vel.y = 0f;
            // Running at 5 m/s straight ahead gives a dot of 5, which is above 2.5, so the lot
            // thrusts. Strafing sideways gives about 0, so it slashes.
            bool running = Vector3.Dot(vel, ahead) > Run;
            HitData.DamageTypes bite = LegendKit.Bite(HitData.DamageType.Slash, LegendKit.Roll(player, item, Bite(t) * gain));
            float push = Push * Mathf.Lerp(0.4f, 1f, t), stagger = Stagger * Mathf.Lerp(0.5f, 1f, t);
            int hit;
            if (running)
            {
                // The thrust follows the aim, which can tilt, while the slash uses the flat
                // facing.
                Vector3 aim = Hlautvid.Aim(player, mid);
                // With growth 1 the thrust is 7 m at full charge and 4.2 m at no charge.
                float len = Thrust * Mathf.Lerp(0.6f, 1f, t) * grown;
                hit = Hlautvid.Sweep(player, item, mid, aim, len, Width, bite, push, stagger, Look);
                HlautvidLooks.Thrust(mid, aim, len, Mathf.Lerp(0.3f, 0.45f, t), Tone);
                Hlautvid.Show(Stab, mid, 1f);
            }
            else
            {
                // With growth 1 the slash reaches 4.5 m at full charge and 2.7 m at none, across a
                // 150-degree arc.
                float reach = Reach * Mathf.Lerp(0.6f, 1f, t) * grown;
                hit = Hlautvid.Arc(player, item, mid, ahead, reach, Arc, bite, push, stagger, Look);
                HlautvidLooks.Slash(mid, ahead, reach, Arc, Mathf.Lerp(0.3f, 0.45f, t), Tone);
                Hlautvid.Show(Sound, mid, 1f);
            }
            // The ring sound marks a full charge in either mode.
            if (t >= 0.999f) Hlautvid.Show(Ring, mid, 1f);
            Plugin.Detail("Supporter legendaries: Egg " + (running ? "thrust" : "slashed") + " through " + hit +
                          " at " + Mathf.RoundToInt(t * 100f) + "% charge.");
        }

        /// <summary>
        /// Reach comes before might here, the reverse of the other two lots, to match this key's
        /// placeholders.
        /// </summary>
        internal string Describe(ItemDrop.ItemData item)
        {
            return Loc.T("legend_power_hlautvid_egg",
                Mathf.RoundToInt(Reach * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(CultureInfo.InvariantCulture));
        }
    }

    // --- 3. GLOD: the ember, caught and thrown ---
    //
    // Throws a clone of the game's firestaff projectile from the palm. Its
    // blast, size and flight grow with the charge.
    internal sealed class GlodLot : HlautLot
    {
        /// <summary>
        /// Made is the cloned projectile prefab built in Forge. It stays null when the source
        /// prefab is missing, and then Shoot throws nothing.
        /// </summary>
        internal GameObject Made;
        /// <summary>
        /// _flared holds the time of the last charge-up effect. Begin resets it to 0 so the first
        /// Hold shows the effect at once.
        /// </summary>
        private float _flared;

        internal float Speed = 38f, Range = 45f;
        internal float Blast = 1.6f, BlastFull = 5f;
        internal float Size = 1f;
        internal string Source = "staff_fireball_projectile";
        internal string Launch = "sfx_imp_fireball_launch";
        internal string Burst = "fx_fireball_staff_explosion";
        internal string Big = "fx_lavabomb_explosion";
        internal string Sound = "sfx_imp_fireball_explode";
        internal string Gather = "fx_charred_firestaff_chargeup";

        internal GlodLot()
        {
            Charge = 1.2f;
            Floor = 0.35f;
            Share = 1.3f;
            Push = 30f;
            Stagger = 1.5f;
            Stamina = 15f;
            Drain = 3f;
            Tone = new Color(1f, 0.38f, 0.08f, 1f);
        }

        internal override int Index { get { return 2; } }
        internal override string Word { get { return "glod"; } }

        internal string Forge(Legend legend)
        {
            // The clone is named after the legend's prefab plus "_Ember" and tinted with Tone.
            Made = LegendKit.Clone(legend.Prefab + "_Ember", Source, Tone, 0f, 0f);
            if (Made == null) return ", no ember (the game has no " + Source + ")";
            Projectile p = Made.GetComponent<Projectile>();
            // The ember is removed on any hit instead of sticking, and it can strike water.
            p.m_stayAfterHitStatic = false;
            p.m_stayAfterHitDynamic = false;
            p.m_canHitWater = true;
            ZNetView view = Made.GetComponent<ZNetView>();
            // Scale syncing lets the charge-dependent size set in Shoot reach other clients.
            if (view != null) view.m_syncInitialScale = true;
            ZSyncTransform sync = Made.GetComponent<ZSyncTransform>();
            if (sync != null) sync.m_syncScale = true;
            return ", Glod throws a fireball from the palm " + Mathf.RoundToInt(Range).ToString(CultureInfo.InvariantCulture) + " m out";
        }

        internal override void Begin(Player player)
        {
            End();
            Held = HlautvidLooks.Orb(Tone);
            _flared = 0f;
        }

        internal override void Hold(Player player, float t)
        {
            // Fist with true gives the palm position, which is also where Loose throws from.
            Vector3 palm = Hlautvid.Fist(player, true);
            HlautvidLooks.Size(Held, palm, Mathf.Lerp(0.15f, 0.6f * Size, t), t);
            // Refresh the charge-up effect every 0.45 s while held.
            if (Time.time - _flared > 0.45f)
            {
                _flared = Time.time;
                LegendFx.Show(Gather, palm, Quaternion.identity, Mathf.Lerp(0.5f, 1f, t), 1f, FxNear.Hand);
            }
        }

        internal override void Loose(Player player, ItemDrop.ItemData item, Legend legend, float t, float gain)
        {
            End();
            Vector3 palm = Hlautvid.Fist(player, true);
            Shoot(player, item, palm, Hlautvid.Aim(player, palm), t, Bite(t) * gain);
        }

        // Also used by LotIsCast to throw a fan of embers.
        internal Projectile Shoot(Player player, ItemDrop.ItemData item, Vector3 palm, Vector3 aim, float t, float share)
        {
            // Returns null without throwing when the prefab, player or item is missing. Callers
            // count only non-null results.
            if (Made == null || player == null || item == null) return null;
            float grown = LegendGrowth.Reach(item);
            Vector3 at = Hlautvid.Clear(player, palm, aim, 1.1f);
            // Speed runs from 70% to 100% of 38 m/s with charge.
            float speed = Speed * Mathf.Lerp(0.7f, 1f, t);
            HitData.DamageTypes bite = LegendKit.Bite(HitData.DamageType.Fire, LegendKit.Roll(player, item, share));
            // The last argument is flight time, range divided by speed. At full charge that is 45
            // / 38 ≈ 1.18 s, and at no charge 45 / 26.6 ≈ 1.69 s, so range stays 45 m either way.
            Projectile p = LegendKit.Shoot(Made, player, item, at, aim, speed, bite,
                Push * Mathf.Lerp(0.5f, 1f, t), Range * grown / Mathf.Max(1f, speed));
            Hlautvid.Show(Launch, at, 1f);
            // The launch sound has already played even when the projectile failed to spawn.
            if (p == null) return null;
            // The blast grows from 1.6 to 5 with charge, times growth. A fuller charge also flies
            // flatter, with less gravity, and has a wider hit ray.
            p.m_aoe = Mathf.Lerp(Blast, BlastFull, t) * grown;
            p.m_gravity = Mathf.Lerp(3f, 0.8f, t);
            p.m_rayRadius = Mathf.Lerp(0.2f, 0.6f, t);
            float scale = Mathf.Lerp(0.8f, 2.2f, t) * Size;
            ZNetView view = p.GetComponent<ZNetView>();
            // The scale is set through a valid net view so it syncs, and otherwise on the local
            // transform.
            if (view != null && view.IsValid()) view.SetLocalScale(Vector3.one * scale);
            else p.transform.localScale = Vector3.one * scale;
            // The follower waits 0.5 s beyond the flight time so the burst still appears if the
            // projectile lives to its end.
            Supporters.Run(Follow(p.gameObject, t, p.m_aoe, Range * grown / Mathf.Max(1f, speed) + 0.5f));
            return p;
        }

        // Tracks the projectile until it is gone or its flight time is up,
        // then shows the burst where it was last seen.
        private IEnumerator Follow(GameObject made, float t, float blast, float most)
        {
            // The starting position covers a projectile destroyed before the first frame. The null
            // check in the loop uses Unity's destroyed-object test.
            Vector3 last = made.transform.position;
            float until = Time.time + most;
            while (made != null && Time.time < until)
            {
                last = made.transform.position;
                yield return null;
            }
            Hlautvid.Show(Burst, last, Mathf.Max(1f, blast / 2.5f));
            // The large blast, sound and shake need a full charge. LotIsCast passes t = 1, so each
            // of its embers gets them.
            if (t >= 0.999f)
            {
                Hlautvid.Show(Big, last, Mathf.Max(1f, blast / 4f));
                Hlautvid.Show(Sound, last, 1f);
                HlautvidLooks.Shake(last, 1.2f);
            }
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            return Loc.T("legend_power_hlautvid_glod",
                Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(BlastFull * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture));
        }
    }

    // --- the reading: the history read across all three lots ---
    //
    // Each punch primes up to a cap. Casting all three lots at a third of a
    // charge or more within the window fates the next cast, which clears the
    // reading again.
    internal sealed class HlautReading
    {
        /// <summary>
        /// Prime is added per punch up to Most. Window is in seconds, and Gain appears in Describe
        /// as a percentage.
        /// </summary>
        internal float Prime = 0.15f, Most = 0.6f, Window = 10f, Gain = 0.5f;
        internal string Look = "vfx_perfectblock";
        internal string Sound = "sfx_perfectblock";
        internal string Spark = "vfx_HitSparks";

        /// <summary>
        /// Last cast time for each lot index, 0 to 2. The -999 marks a lot as never cast, far
        /// enough back to fail the Window test.
        /// </summary>
        private readonly float[] _cast = { -999f, -999f, -999f };
        private float _primed;
        private bool _fated;

        internal float Primed { get { return _primed; } }
        internal bool Fated { get { return _fated; } }

        internal string Forge()
        {
            // Forge starts each forged legend from a blank reading.
            Forget();
            return ", every punch primes the next lot, and three lots cast inside " +
                   Mathf.RoundToInt(Window).ToString(CultureInfo.InvariantCulture) + " s fate the fourth";
        }

        internal void Forget()
        {
            _primed = 0f;
            _fated = false;
            for (int i = 0; i < _cast.Length; i++) _cast[i] = -999f;
        }

        internal void Punched(Player player)
        {
            // Punches add nothing while fated or when Prime is zero or below.
            if (_fated || Prime <= 0f) return;
            float before = _primed;
            // At 0.15 per punch with a cap of 0.6, four punches reach the cap, and a fifth changes
            // nothing and shows no spark.
            _primed = Mathf.Min(Most, _primed + Prime);
            if (_primed > before) LegendFx.Show(Spark, Hlautvid.Fist(player, false), Quaternion.identity, 0.8f, 1f, FxNear.Hand);
        }

        internal void Cast(Player player, int lot, float t)
        {
            // Every cast consumes the prime and the fate. A fated cast also wipes the times, so it
            // never counts toward the next fate.
            bool fated = _fated;
            _fated = false;
            _primed = 0f;
            if (fated)
            {
                for (int i = 0; i < _cast.Length; i++) _cast[i] = -999f;
                return;
            }
            // Casts under 0.34 charge and out-of-range lot indices stamp nothing.
            if (t < 0.34f || lot < 0 || lot >= _cast.Length) return;
            _cast[lot] = Time.time;
            // A single stale or never-cast lot ends the check here.
            for (int i = 0; i < _cast.Length; i++) if (Time.time - _cast[i] > Window) return;
            // Stone at 10 s, egg at 14 s and ember at 18 s all lie within 10 s of 18, so the next
            // cast is fated. Stone at 7 s would be 11 s old, and nothing happens.
            _fated = true;
            // The times are wiped so the next fate needs three fresh casts.
            for (int i = 0; i < _cast.Length; i++) _cast[i] = -999f;
            Vector3 at = player.GetCenterPoint();
            LegendFx.Show(Look, at, Quaternion.identity, 1.4f, 2f, FxNear.Push);
            Hlautvid.Show(Sound, at, 1f);
            LegendKit.Shout(player, "legend_hlautvid_fated");
        }

        internal string Describe()
        {
            // Prime and Gain are shown as whole percentages, and Window in seconds.
            return Loc.T("legend_power_hlautvid_reading", Mathf.RoundToInt(Prime * 100f).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Window).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(Gain * 100f).ToString(CultureInfo.InvariantCulture));
        }
    }

    // --- the key to the lot: all three at once ---
    //
    // Casts all three lots in turn: the stone cracks the ground around the
    // player, a ring of blades cuts everything close, then a fan of embers is
    // thrown along the aim. Costs stamina and has its own cooldown.
    internal sealed class LotIsCast
    {
        internal float Hold = 1.2f;
        internal float Radius = 12f;
        internal float StoneShare = 1.4f;
        /// <summary>
        /// Blades is how many blade visuals form the ring. Embers is the number thrown, with at
        /// least one, spread across Fan degrees.
        /// </summary>
        internal int Blades = 8;
        internal float BladeReach = 8f, BladeShare = 0.9f;
        internal int Embers = 3;
        internal float Fan = 24f, EmberShare = 1.2f;
        internal float Push = 140f, Stagger = 4f;
        internal float Stamina = 30f, Cooldown = 2f;
        internal string Build = "sfx_jotunwitch_attackbuildup";
        internal string Boom = "sfx_frozenking_doubleslam_explosion";
        internal string Slam = "vfx_troll_groundslam";

        /// <summary>
        /// _readyAt is the time the cooldown ends. Forge sets it to 0 so a freshly forged legend is
        /// ready.
        /// </summary>
        private float _readyAt;
        /// <summary>
        /// _triad is the gathering visual, created by the first Gather and destroyed by Quench.
        /// </summary>
        private HlautTriad _triad;

        internal bool Ready { get { return Time.time >= _readyAt; } }

        internal string Forge(Legend legend)
        {
            _readyAt = 0f;
            Quench();
            return ", and a full bar held on the form key casts all three lots at once";
        }

        internal void Gather(Player player, Color[] tones, float t)
        {
            // Gather is called repeatedly while charging, but the visual and build sound are
            // created only once.
            if (_triad == null)
            {
                _triad = HlautvidLooks.Triad(player, tones);
                Hlautvid.Show(Build, player.GetCenterPoint(), 1f);
            }
            // Each call passes the current charge to the visual.
            _triad.T = t;
        }

        internal void Quench()
        {
            if (_triad != null) UnityEngine.Object.Destroy(_triad.gameObject);
            _triad = null;
        }

        internal bool Loose(Player player, ItemDrop.ItemData item, Legend legend, Color[] tones, GlodLot ember)
        {
            // The gathering visual is removed even when the cast is refused.
            Quench();
            if (player == null || item == null || player.IsDead() || !Ready) return false;
            if (!player.HaveStamina(Stamina))
            {
                // A tired player gets the stamina bar flash and a message, and no stamina or
                // cooldown is spent.
                if (Hud.instance != null) Hud.instance.StaminaBarEmptyFlash();
                LegendKit.Say(player, "legend_hlautvid_cast_tired");
                return false;
            }
            player.UseStamina(Stamina);
            // The cooldown starts when the cast begins, not when the coroutine ends.
            _readyAt = Time.time + Cooldown;
            LegendKit.Shout(player, "legend_hlautvid_cast");
            Hlautvid.Swing(player, item);
            Supporters.Run(Casting(player, item, tones, ember));
            return true;
        }

        /// <summary>
        /// Three stages run 0.15 s apart. tones[0] and tones[1] are read, so the array needs at
        /// least two entries.
        /// </summary>
        private IEnumerator Casting(Player player, ItemDrop.ItemData item, Color[] tones, GlodLot ember)
        {
            float grown = LegendGrowth.Reach(item);
            // The stone stage is centred where the player stood when the cast began.
            Vector3 at = player.transform.position;
            float r = Radius * grown;
            HlautvidLooks.Cracks(LegendKit.Ground(at), r, tones[0], 16);
            Hlautvid.Ground(Slam, at, Mathf.Max(1f, r / 4f));
            Hlautvid.Show(Boom, at, 1f);
            HlautvidLooks.Shake(at, 4f);
            List<Character> near = new List<Character>(48);
            OdinsTwinBlades.Around(player, at + Vector3.up * 0.8f, r, near);
            foreach (Character c in near)
            {
                Vector3 away = c.transform.position - at;
                // This uses the same falloff as Steinn's crack: with r = 12, a target 6 m away
                // takes 0.75 of the share.
                float falloff = Mathf.Lerp(1f, 0.5f, Mathf.Clamp01(away.magnitude / Mathf.Max(0.5f, r)));
                JarlPowers.Strike(player, item, c, LegendKit.Bite(HitData.DamageType.Blunt, LegendKit.Roll(player, item, StoneShare * falloff)), Push, Stagger, away + Vector3.up * 0.5f);
            }
            // The stone count is saved before near is passed to Around again for the blades.
            int stones = near.Count;
            yield return new WaitForSeconds(0.15f);
            // Each wait is followed by a check, since the player may have died or the item may be
            // gone meanwhile.
            if (player == null || player.IsDead() || item == null) yield break;
            Vector3 mid = player.GetCenterPoint();
            float br = BladeReach * grown;
            HlautvidLooks.Ring(mid, Blades, br, tones[1]);
            OdinsTwinBlades.Around(player, mid, br, near);
            foreach (Character c in near)
            {
                // Blades push outward from the player's centre at 40% push and half stagger.
                JarlPowers.Strike(player, item, c, LegendKit.Bite(HitData.DamageType.Slash, LegendKit.Roll(player, item, BladeShare)), Push * 0.4f, Stagger * 0.5f, c.transform.position - mid);
                Hlautvid.Show("fx_seeker_melee_hit", c.GetCenterPoint(), 1f);
            }
            int blades = near.Count;
            yield return new WaitForSeconds(0.15f);
            if (player == null || player.IsDead() || item == null) yield break;
            int thrown = 0;
            if (ember != null && ember.Made != null)
            {
                Vector3 palm = Hlautvid.Fist(player, true), aim = Hlautvid.Aim(player, palm);
                int n = Mathf.Max(1, Embers);
                for (int i = 0; i < n; i++)
                {
                    // With Fan 24 and three embers the angles are −12, 0 and 12 degrees. A single
                    // ember flies straight along the aim.
                    float step = n == 1 ? 0f : Mathf.Lerp(-Fan * 0.5f, Fan * 0.5f, i / (float)(n - 1));
                    Vector3 dir = Quaternion.AngleAxis(step, Vector3.up) * aim;
                    // Every ember is thrown as a full charge at EmberShare, and only successful
                    // throws are counted.
                    if (ember.Shoot(player, item, palm, dir, 1f, EmberShare) != null) thrown++;
                }
            }
            Plugin.Detail("Supporter legendaries: the lot was cast, the stone broke under " + stones +
                          ", the blades cut " + blades + " and " + thrown + " ember(s) flew.");
        }

        internal string Describe(ItemDrop.ItemData item, Legend legend)
        {
            // Falls back to 12 when the legend or its bar is missing.
            int full = legend != null && legend.Bar != null ? legend.Bar.Full : 12;
            return Loc.T("legend_power_hlautvid_cast", full.ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Radius * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture), Blades.ToString(CultureInfo.InvariantCulture), Embers.ToString(CultureInfo.InvariantCulture));
        }
    }
}
