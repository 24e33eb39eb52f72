/*
 * Defines the red lantern's powers and their status effects, registering them with LanternPowers.
 * Register builds the status effects, binds each power to a slot, and adds the state-bit source,
 * the rush mover and one effect handler per effect id. Cast methods do the gameplay work and then
 * call LanternPowers.Fx with an id, a position and a packed Vector3; the matching Show method
 * later unpacks that vector into sizes, directions or counts. Static timers (_hideUntil,
 * _gangUntil, _rushUntil) and the rush direction are shared between the cast methods, Bits, Move
 * and the delayed callbacks, and a registered reset zeroes all three timers.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
///   The red lantern's powers: bolts that bleed, a charged maul, a blood nova, a boar's rush, the
///   bear's hide, the war cry, a summoned bear, the wolf pack, a leap and the berserker's fury.
/// </summary>
internal static class LanternBerserk
{
    /// <summary>
    /// Colour index for this lantern, used both to register powers and to pick the tint from
    /// LanternRing.Tones.
    /// </summary>
    internal const int Colour = 2;
    /// <summary>
    /// Effect ids sent through LanternPowers.Fx; each has a Show handler registered in Register,
    /// and every id passed to Fx must have one.
    /// </summary>
    const int FxBolt = 301, FxMaul = 302, FxNova = 303, FxRush = 304, FxHide = 305, FxCry = 306,
        FxBear = 307, FxGang = 308, FxBlast = 309;
    const int FxBleed = 313, FxClaw = 314, FxRoar = 315;
    /// <summary>
    /// The rush lasts 0.45 s at 26 units per second, covering about 11.7 units on flat ground.
    /// </summary>
    const float RushTime = 0.45f, RushSpeed = 26f;
    /// <summary>
    /// Stable name hashes of the status effects that Hide removes from the caster.
    /// </summary>
    static readonly int[] Burns = { "Burning".GetStableHashCode(), "Poison".GetStableHashCode() };
    /// <summary>
    /// One shared windup drives the maul charge across MaulStart, MaulHold and MaulRelease.
    /// </summary>
    static readonly LanternWindup Maul = new();
    /// <summary>
    /// Foes already struck during the current rush; Rush clears it, and Move hits a foe only when
    /// Add returns true, so each foe is hit once per rush.
    /// </summary>
    static readonly HashSet<Character> Trampled = new();
    /// <summary>
    /// Status effects built in Register; they stay null until Register runs.
    /// </summary>
    static StatusEffect _hide, _shaken, _blood, _gang;
    internal static StatusEffect Passive;
    /// <summary>
    /// Game-time deadlines for the bear hide, the fury and the rush; a value of zero or anything in
    /// the past means the power is inactive.
    /// </summary>
    static float _hideUntil, _gangUntil, _rushUntil;
    static Vector3 _rushWay;
    /// <summary>
    /// Accessor for the character's private rigidbody field, which Leap uses to refuse the leap
    /// when no body is found.
    /// </summary>
    static readonly HarmonyLib.AccessTools.FieldRef<Character, Rigidbody> RigOf =
        SafeAccess.FieldRef<Character, Rigidbody>("m_body");
    /// <summary>
    /// Tint for this lantern, passed to the maul windup.
    /// </summary>
    static Color Tone => LanternRing.Tones[Colour];

    /// <summary>Registers the red lantern's status effects, powers, state bits, mover and effects.</summary>
    internal static void Register()
    {
        // Bear hide lasts 10 s, adds 40 armour and makes the wearer resistant to blunt, slash and
        // pierce; Hide's _hideUntil uses the same 10 s.
        _hide = LanternKit.Status("MP_LanternRing_BearHide", "lantern_se_bearhide", 10f, se =>
        {
            se.m_addArmor = 40f;
            se.m_mods = LanternKit.Mods(HitData.DamageModifier.Resistant,
                HitData.DamageType.Blunt, HitData.DamageType.Slash, HitData.DamageType.Pierce);
        });
        // Shaken lasts 5 s and lowers speed by 0.5.
        _shaken = LanternKit.Status("MP_LanternRing_Shaken", "lantern_se_shaken", 5f, se => se.m_speedModifier = -0.5f);
        // The war cry's buff for allied players lasts 12 s with a 1.2 damage modifier.
        _blood = LanternKit.Status("MP_LanternRing_OdinsBlood", "lantern_se_odinsblood", 12f, se =>
        {
            se.m_damageModifier = 1.2f; se.m_modifyAttackSkill = (Skills.SkillType)999;
        });
        // The fury lasts 15 s, matching _gangUntil in Gang, and grants extra damage, speed, triple
        // health regeneration and resistance to fire, blunt and slash.
        _gang = LanternKit.Status("MP_LanternRing_Berserkergang", "lantern_se_berserkergang", 15f, se =>
        {
            se.m_damageModifier = 1.6f; se.m_modifyAttackSkill = (Skills.SkillType)999; se.m_speedModifier = 0.3f;
            se.m_healthRegenMultiplier = 3f;
            se.m_mods = LanternKit.Mods(HitData.DamageModifier.Resistant, HitData.DamageType.Fire,
                HitData.DamageType.Blunt, HitData.DamageType.Slash);
        });
        // Passive is internal so that code elsewhere can apply it; it has a short 3 s duration and
        // raises health and stamina regeneration.
        Passive = LanternKit.Status("MP_LanternRing_BerserkPassive", "lantern_se_berserkpassive", 3f, se =>
        {
            se.m_healthRegenMultiplier = 1.5f; se.m_staminaRegenMultiplier = 1.2f;
        });
        LanternPowers.Add(Colour, 0, new LanternPower { Id = "red_bolt", Cost = 3f, Rest = 0.4f, Cast = Bolt });
        // The maul is the only charged power, so it alone supplies Hold and Release alongside
        // Cast.
        LanternPowers.Add(Colour, 1, new LanternPower { Id = "red_maul", Cost = 20f, Rest = 8f, Cast = MaulStart,
            Hold = MaulHold, Release = MaulRelease, Charged = true });
        LanternPowers.Add(Colour, 2, new LanternPower { Id = "red_nova", Cost = 14f, Rest = 9f, Cast = Nova });
        LanternPowers.Add(Colour, 3, new LanternPower { Id = "red_rush", Cost = 10f, Rest = 4f, Cast = Rush });
        // Hide, Bear, Wolves and Gang are marked Lasting; the others are not.
        LanternPowers.Add(Colour, 4, new LanternPower { Id = "red_hide", Lasting = true, Cost = 18f, Rest = 25f, Cast = Hide });
        LanternPowers.Add(Colour, 5, new LanternPower { Id = "red_cry", Cost = 18f, Rest = 20f, Cast = Cry });
        LanternPowers.Add(Colour, 6, new LanternPower { Id = "red_bear", Lasting = true, Cost = 35f, Rest = 50f, Cast = Bear });
        LanternPowers.Add(Colour, 10, new LanternPower { Id = "red_gang", Lasting = true, Cost = 60f, Rest = 120f, Cast = Gang });
        LanternPowers.Add(Colour, 7, new LanternPower { Id = "red_whirl", Cost = 16f, Rest = 9f, Cast = Whirl });
        LanternPowers.Add(Colour, 8, new LanternPower { Id = "red_wolves", Lasting = true, Cost = 32f, Rest = 50f, Cast = Wolves });
        LanternPowers.Add(Colour, 9, new LanternPower { Id = "red_leap", Cost = 14f, Rest = 8f, Cast = Leap });
        // Ids 310–312 appear as literals here and in Whirl, Wolves and Leap, and must stay equal.
        LanternPowers.AddShow(310, ShowWhirl);
        LanternPowers.AddShow(311, ShowWolves);
        LanternPowers.AddShow(312, ShowLeap);
        // Bits feeds this lantern's active flags into the shared state that Raging later reads.
        LanternPowers.AddBits(Bits);
        // Both self-buffs are listed with LanternPowers as lasting effects on the caster.
        LanternPowers.SelfLasting.Add(_hide);
        LanternPowers.SelfLasting.Add(_gang);
        // Zeroing the deadlines ends the hide, the fury and the rush at once; Hide's scheduled
        // claw ticks also check _hideUntil, so they stop too.
        LanternPowers.Resets.Add(() => { _hideUntil = 0f; _gangUntil = 0f; _rushUntil = 0f; });
        // Move is called with the player's rigidbody and takes over movement while a rush is
        // running.
        LanternPowers.AddMover(Move);
        LanternPowers.AddShow(FxBolt, ShowBolt);
        LanternPowers.AddShow(FxMaul, ShowMaul);
        LanternPowers.AddShow(FxNova, ShowNova);
        LanternPowers.AddShow(FxRush, ShowRush);
        LanternPowers.AddShow(FxHide, ShowHide);
        LanternPowers.AddShow(FxCry, ShowCry);
        LanternPowers.AddShow(FxBear, ShowBear);
        LanternPowers.AddShow(FxGang, ShowGang);
        LanternPowers.AddShow(FxBlast, ShowBlast);
        LanternPowers.AddShow(FxBleed, ShowBleed);
        LanternPowers.AddShow(FxClaw, ShowClaw);
        LanternPowers.AddShow(FxRoar, ShowRoar);
    }

    /// <summary>The red colour in a fury; the kit reads this to turn the bite to havoc.</summary>
    internal static bool Raging(int state) =>
        LanternPowers.ColourOfState(state) == Colour && (state & 2097152) != 0;

    /// <summary>Whirl — the halberd spins: three turns, each a blow to everything foul about.  The third
    /// turn leaves them shaken.</summary>
    static bool Whirl(Player player)
    {
        // Three turns are scheduled at 0.05, 0.40 and 0.75 s after the cast.
        LanternPowers.Pose(player, 3);
        for (int i = 0; i < 3; i++)
        {
            // Copies the loop index so each callback keeps its own turn number instead of the
            // loop's final value.
            int turn = i;
            LanternConstructs.After(0.05f + i * 0.35f, () =>
            {
                // The position is read when each turn fires, so the spin follows the player as
                // they move.
                Vector3 at = player.transform.position;
                // Only the third turn (turn == 2) passes _shaken; the same 4.5 is used for Area
                // and as the effect's size.x.
                LanternKit.Area(player, at, 4.5f, LanternKit.Damage(0f, RushSpeed, 0f, 6f), 50f, 1.5f, turn == 2 ? _shaken : null);
                LanternPowers.Pose(player, 3);
                LanternPowers.Fx(310, Colour, at, new Vector3(4.5f, 0f, 0f));
            });
        }
        return true;
    }

    /// <summary>Pull the pack — three wolves at the caster's side; when any answers, a howl shakes the
    /// foes about.</summary>
    static bool Wolves(Player player)
    {
        // Wolves are placed 2.5 units ahead at side offsets of −2, 0 and +2, with each spot
        // snapped to the ground.
        Vector3 toward = LanternConstructs.Flat(player);
        Vector3 side = Vector3.Cross(Vector3.up, toward);
        bool placed = false;
        for (int i = -1; i <= 1; i++)
        {
            Vector3 at = LanternConstructs.Ground(player.transform.position + toward * 2.5f + side * (2f * i));
            // A failed summon at one spot does not stop the others; placed becomes true if any
            // wolf appears.
            if (LanternKit.Summon(player, "Wolf", at, 25f, 2))
            {
                placed = true;
                LanternPowers.Fx(311, Colour, at, Vector3.zero);
            }
        }
        // The howl only fires if at least one wolf appeared, and the return value reports whether
        // anything was placed.
        if (placed)
        {
            Vector3 here = player.transform.position;
            LanternKit.Area(player, here, 8f, LanternKit.Damage(2f, 0f, 0f, 0f), 0f, 1f, _shaken);
            // size.y stays 0, so ShowRoar plays the wolf sound instead of the bear sound.
            LanternPowers.Fx(FxRoar, Colour, here, new Vector3(8f, 0f, 0f));
            LanternPowers.Pose(player, 6);
        }
        return placed;
    }

    /// <summary>Bear leap — launch along the gaze; the fall comes down on the foes about.</summary>
    static bool Leap(Player player)
    {
        Rigidbody body = RigOf?.Invoke(player);
        // Without a rigidbody the leap is refused and returns false.
        if (body == null) return false;
        // Only the horizontal part of the offset to the aimed point is kept.
        Vector3 way = LanternConstructs.Aimed(player, 16f) - player.transform.position;
        way.y = 0f;
        // Dividing by 0.9 sets a horizontal speed that covers the offset in 0.9 s, the same delay
        // as the landing blow; an offset of 16 units gives about 17.8 units per second, plus 11
        // upward.
        player.ForceJump(way / 0.9f + Vector3.up * 11f, false);
        LanternRing.LandSoft();
        LanternPowers.Pose(player, 8);
        // The takeoff effect passes a zero size, which ShowLeap treats as the launch rather than
        // the landing.
        LanternPowers.Fx(312, Colour, player.transform.position, Vector3.zero);
        LanternConstructs.After(0.9f, () =>
        {
            // The landing hits wherever the player is after 0.9 s, not at the aimed point.
            Vector3 at = player.transform.position;
            LanternKit.Area(player, at, 5f, LanternKit.Damage(55f, 25f, 0f, 0f), 90f, 3f, _shaken);
            LanternPowers.Pose(player, 2);
            // size.y = 1 tells ShowLeap to play the ground slam and scorch.
            LanternPowers.Fx(312, Colour, at, new Vector3(5f, 1f, 0f));
        });
        return true;
    }

    static void ShowWhirl(int colour, Vector3 at, Vector3 size)
    {
        // size.x is the reach the caster passed (4.5); the second ring is 80% of it, lower and
        // lightened toward white.
        Color c = LanternRing.Tone(colour);
        LanternWave.Ring(at + Vector3.up, c, size.x, 0.3f);
        LanternWave.Ring(at + Vector3.up * 0.6f, Color.Lerp(c, Color.white, 0.4f), size.x * 0.8f, 0.25f);
        LanternLooks.Burst("fx_jotunbane_swing", at + Vector3.up, c, 1.4f, false);
        LanternLooks.Sound("sfx_battleaxe_swing_wosh", at, false);
    }

    /// <summary>
    /// Summon burst, howl sound and a ground field at one wolf's spot.
    /// </summary>
    static void ShowWolves(int colour, Vector3 at, Vector3 _)
    {
        Color c = LanternRing.Tone(colour);
        LanternLooks.Burst("fx_summon_start", at, c, 1f, false);
        LanternLooks.Sound("sfx_wolf_haul", at, false);
        LanternField.Lay(at, c, 1.4f, 1.2f, 3f, 0.5f);
    }

    static void ShowLeap(int colour, Vector3 at, Vector3 size)
    {
        Color c = LanternRing.Tone(colour);
        // Leap sends size.y = 0 for takeoff and 1 for landing; anything below 0.5 plays only the
        // blood hit and claw sound, then returns.
        if (size.y < 0.5f) { LanternLooks.Burst("vfx_BloodHit", at + Vector3.up, c, 1.4f, false); LanternLooks.Sound("sfx_bear_claw_attack", at, false); return; }
        LanternShow.Nova(at, c, size.x, "vfx_troll_groundslam", "sfx_trollfire_attack_slam_impact", 1.4f);
        LanternLooks.Burst("vfx_BloodDeath", at + Vector3.up, c, 1.4f, false);
        LanternLooks.Scorch(at, c, size.x * 0.7f, 4f);
    }

    // ---- shared, stateful ------------------------------------------------------------------------

    static int Bits(Player player)
    {
        int bits = 0;
        if (Time.time < _gangUntil) bits |= 2097152;
        if (Time.time < _hideUntil) bits |= 1048576;
        return bits;
    }

    static bool Bolt(Player player)
    {
        Vector3 at = LanternConstructs.Hand(player);
        Vector3 aim = LanternConstructs.Aim(player);
        // In flight the bolt fires two shots and each shot also bursts where it ends.
        bool flying = LanternRing.Flying;
        for (int i = 0, shots = flying ? 2 : 1; i < shots; i++)
        {
            // With two shots, i = 0 turns the aim by −4° and i = 1 by +4°, so the pair spreads 8°
            // apart around the yaw axis.
            Vector3 way = shots == 1 ? aim : Quaternion.AngleAxis((i - 0.5f) * 8f, Vector3.up) * aim;
            // End traces up to 40 units from the hand and returns the end point and any character
            // hit there.
            Vector3 end = LanternKit.End(player, at, way, 40f, out Character foe);
            // Damage and bleeding only apply when LegendPowers.Foe accepts the hit character as an
            // enemy of the caster.
            if (foe != null && LegendPowers.Foe(player, foe))
            {
                LanternKit.Strike(player, foe, at, LanternKit.Damage(0f, 10f, 0f, 10f), 12f, 1f);
                Bleed(player, foe);
            }
            if (flying)
            {
                // Copies the end point for this shot so the delayed blast uses its own position.
                Vector3 boom = end;
                LanternConstructs.After(0.15f, () =>
                {
                    // The burst fires 0.15 s after the shot, at the bolt's end point.
                    LanternKit.Area(player, boom, 2.5f, LanternKit.Damage(6f, 0f, 0f, 12f), 20f);
                    LanternPowers.Fx(FxBlast, Colour, boom, new Vector3(2.5f, 0f, 0f));
                });
            }
            // The bolt effect carries the end point in the size argument, which ShowBolt reads as
            // the target.
            LanternPowers.Fx(FxBolt, Colour, at, end);
        }
        LanternPowers.Pose(player, 10);
        return true;
    }

    /// <summary>Bleeding wounds: three ticks a second apart; the caster drinks a little life back.</summary>
    static void Bleed(Player player, Character who)
    {
        // The caster heals 1.5 times DamageTimes straight away, before any tick lands.
        player.Heal(1.5f * LanternPowers.DamageTimes, false);
        for (int i = 1; i <= 3; i++)
            LanternConstructs.After(i, () =>
            {
                // The target may have died or been removed before a tick fires, so a null or dead
                // target skips that tick.
                if (who == null || who.IsDead()) return;
                Vector3 at = who.transform.position;
                HitData hit = LanternPowers.Blow(player, who, at, LanternKit.Damage(0f, 2.5f, 0f, 0f), 0f);
                // Ticks never stagger and cannot be blocked or dodged.
                hit.m_staggerMultiplier = 0f;
                hit.m_blockable = false; hit.m_dodgeable = false;
                who.Damage(hit);
                LanternPowers.Fx(FxBleed, Colour, who.GetCenterPoint(), Vector3.zero);
            });
    }

    static void ShowBleed(int colour, Vector3 at, Vector3 _) => LanternLooks.Burst("vfx_BloodHit", at, LanternRing.Tone(colour), 0.6f, false);

    static void ShowClaw(int colour, Vector3 at, Vector3 way)
    {
        Color c = LanternRing.Tone(colour);
        // The vector is flattened; if almost nothing is left (squared length below 0.01) it falls
        // back to world forward so that normalizing never divides by near zero.
        Vector3 fwd = way; fwd.y = 0f;
        fwd = fwd.sqrMagnitude < 0.01f ? Vector3.forward : fwd.normalized;
        Vector3 side = Vector3.Cross(Vector3.up, fwd);
        // Three parallel slashes 0.18 apart, each running from high behind the foe to low in front
        // of it.
        for (int i = -1; i <= 1; i++)
        {
            Vector3 a = at - fwd * 0.4f + side * (i * 0.18f) + Vector3.up * 0.5f;
            Vector3 b = at + fwd * 0.4f + side * (i * 0.18f) - Vector3.up * 0.5f;
            LanternFlash.Line(a, b, c, 0.08f, 0.25f);
        }
        LanternLooks.Sound("sfx_bear_claw_attack", at, false);
    }

    static void ShowRoar(int colour, Vector3 at, Vector3 size)
    {
        Color c = LanternRing.Tone(colour);
        // The radius is at least 1; shake reach is twice the radius plus 8, so a radius of 8 gives
        // 24.
        float r = Mathf.Max(1f, size.x);
        LanternWave.Ring(at + Vector3.up * 0.3f, c, r, 0.5f);
        LanternWave.Ring(at + Vector3.up * 1.4f, c, r * 0.7f, 0.4f);
        // size.y above 0.5 selects the bear sound (Bear passes 1); Wolves passes 0 and gets the
        // wolf sound.
        LanternLooks.Sound(size.y > 0.5f ? "sfx_bear_death" : "sfx_wolf_haul", at, false);
        LanternLooks.Shake(at, r * 2f + 8f, 0.4f);
    }

    /// <summary>Maul charge: hold to gather, release for a sweep — the deeper the charge, the harder it cuts and the more it throws.</summary>
    static bool MaulStart(Player player)
    {
        Maul.Start();
        LanternPowers.Pose(player, 11);
        return true;
    }

    /// <summary>
    /// Runs each frame while held; the windup gets 1.3 and 2.4 as its timings along with the
    /// lantern tint.
    /// </summary>
    static bool MaulHold(Player player, float dt) => Maul.Hold(player, 1.3f, 2.4f, Tone);

    static void MaulRelease(Player player)
    {
        // A negative power means the charge produced no strike and nothing fires; otherwise power
        // is used as the Lerp weight for damage and force.
        float power = Maul.Release(1.3f);
        if (power < 0f) return;
        // Origin and direction are fixed at release, so all three strokes come from the same spot
        // even if the player moves.
        Vector3 from = player.GetCenterPoint();
        Vector3 way = LanternConstructs.Flat(player);
        LanternPowers.Pose(player, 3);
        for (int i = 0; i < 3; i++)
        {
            int step = i;
            LanternConstructs.After(0.08f + i * 0.12f, () =>
            {
                // At power 0.5 a stroke gets 33 in LanternKit.Damage's second slot and 37.5 as the
                // force value; only the third stroke uses 3 as its last argument.
                LanternKit.Cone(player, from, way, 7.5f, 140f, LanternKit.Damage(0f, Mathf.Lerp(18f, 48f, power), 0f, 0f), Mathf.Lerp(25f, 50f, power), step == 2 ? 3f : 1f);
                // Multiplying the flat direction by step + 1 encodes the stroke number (1–3) in
                // the vector's length for ShowMaul.
                LanternPowers.Fx(FxMaul, Colour, from, way * (step + 1));
            });
        }
    }

    static void ShowMaul(int colour, Vector3 at, Vector3 way)
    {
        Color c = LanternRing.Tone(colour);
        // Recovers the stroke number from the vector length; this relies on Flat returning a unit
        // vector.
        int count = Mathf.RoundToInt(way.magnitude);
        Vector3 fwd = way.normalized, side = Vector3.Cross(Vector3.up, fwd);
        for (int i = -1; i <= 1; i++)
        {
            // The second stroke (count 2) mirrors the side offset, so the slashes alternate
            // direction across the sweep.
            Vector3 a = at + side * (3.2f * (count == 2 ? -1f : 1f)) + side * (i * 0.35f) + Vector3.up * (1f + i * 0.2f) + fwd * 1f;
            Vector3 b = at - side * (3.2f * (count == 2 ? -1f : 1f)) + side * (i * 0.35f) + Vector3.up * (-0.2f + i * 0.2f) + fwd * 4.5f;
            LanternFlash.Line(a, b, c, 0.18f, 0.3f);
        }
        LanternLooks.Burst("fx_fader_clawattack", at + fwd * 2f, c, 1.2f, false);
        // The third stroke gets a different sound and an extra impact, and the shake grows with
        // the stroke number (0.3 × count).
        LanternLooks.Sound(count == 3 ? "sfx_bear_claw_attack slash" : "sfx_bear_claw_attack", at, false);
        LanternLooks.Shake(at, 16f, 0.3f * count);
        if (count == 3) LanternLooks.Impact(at + fwd * 3f, c, 1f);
    }

    static bool Nova(Player player)
    {
        Vector3 at = player.transform.position;
        // The health cost is 6% of max health, so 200 max health costs 12; it is only taken when
        // current health is above cost + 5, which here means 17.
        float cost = player.GetMaxHealth() * 0.06f;
        if (player.GetHealth() > cost + 5f) player.SetHealth(player.GetHealth() - cost);
        int felled = LanternKit.Area(player, at, 7f, LanternKit.Damage(35f, 0f, 0f, 40f), 70f, 2.5f);
        // The heal is the smaller of the cost and 5 per foe counted by Area, scaled by
        // DamageTimes; with cost 12 and two foes counted, it heals 10 × DamageTimes.
        if (felled > 0) player.Heal(Mathf.Min(cost, 5f * felled) * LanternPowers.DamageTimes, true);
        LanternPowers.Pose(player, 8);
        LanternPowers.Fx(FxNova, Colour, at, new Vector3(7f, 0f, 0f));
        return true;
    }

    static bool Rush(Player player)
    {
        // The rush is refused unless the player is on the ground or flying.
        if (!player.IsOnGround() && !LanternRing.Flying) return false;
        // Direction and deadline are set here, and Move reads them each frame until the deadline
        // passes.
        _rushWay = LanternConstructs.Flat(player);
        _rushUntil = Time.time + RushTime;
        Trampled.Clear();
        LanternPowers.Pose(player, 4);
        LanternPowers.Fx(FxRush, Colour, player.GetCenterPoint(), _rushWay);
        return true;
    }

    static bool Move(Player player, Rigidbody body, float dt)
    {
        // Returning false once the deadline has passed gives movement back to normal handling.
        if (Time.time >= _rushUntil) return false;
        Vector3 velocity = _rushWay * RushSpeed;
        // Vertical speed is capped at zero, so the rush can never lift the player but still lets
        // them fall.
        velocity.y = Mathf.Min(body.linearVelocity.y, 0f);
        body.linearVelocity = velocity;
        // Foes are searched around a point one unit ahead of the player, within 2.4.
        foreach (Character who in LanternKit.Foes(player, player.transform.position + _rushWay, 2.4f))
            if (Trampled.Add(who))
            {
                HitData hit = LanternPowers.Blow(player, who, player.transform.position, LanternKit.Damage(40f, 0f, 15f, 0f), 90f);
                // Knocks each foe sideways toward whichever side of the rush path it stands on,
                // with 0.6 of upward tilt.
                hit.m_dir = Vector3.Cross(Vector3.up, _rushWay) * (Vector3.Dot(who.transform.position - player.transform.position, Vector3.Cross(Vector3.up, _rushWay)) >= 0f ? 1f : -1f) + Vector3.up * 0.6f;
                hit.m_dir = hit.m_dir.normalized;
                hit.m_staggerMultiplier = 3f;
                who.Damage(hit);
                LanternPowers.Fx(FxBlast, Colour, who.GetCenterPoint(), new Vector3(1f, 0f, 0f));
            }
        return true;
    }

    static bool Hide(Player player)
    {
        LanternKit.Give(player, _hide);
        // Mirrors the 10 s status duration so Bits and the claw ticks know when the hide ends.
        _hideUntil = Time.time + 10f;
        SEMan se = player.GetSEMan();
        // Removes the burning and poison effects from the caster when the hide goes up.
        foreach (int burn in Burns) se?.RemoveStatusEffect(burn, true);
        for (int i = 0; i < 10; i++)
            LanternConstructs.AfterLasting(0.8f + i, () =>
            {
                // Ticks stop once the deadline passes or is reset to zero, or once the player is
                // gone or dead.
                if (Time.time > _hideUntil || player == null || player.IsDead()) return;
                foreach (Character who in LanternKit.Foes(player, player.transform.position, 2.6f))
                {
                    LanternKit.Strike(player, who, player.transform.position, LanternKit.Damage(0f, 10f, 0f, 0f), 15f, 0.5f);
                    // Passes the direction from the caster to the foe so ShowClaw can orient the
                    // slashes.
                    LanternPowers.Fx(FxClaw, Colour, who.GetCenterPoint(), who.GetCenterPoint() - player.GetCenterPoint());
                }
            });
        LanternPowers.Pose(player, 7);
        LanternPowers.Fx(FxHide, Colour, player.GetCenterPoint(), Vector3.zero);
        return true;
    }

    static bool Cry(Player player)
    {
        Vector3 at = player.transform.position;
        // Every foe within 12 is hit with a 10× stagger multiplier and then Shaken.
        foreach (Character who in LanternKit.Foes(player, at, 12f))
        {
            HitData hit = LanternPowers.Blow(player, who, at, LanternKit.Damage(5f, 0f, 0f, 0f), 40f);
            hit.m_staggerMultiplier = 10f;
            who.Damage(hit);
            LanternKit.Give(who, _shaken);
        }
        // Friends within 15 get the buff only if they are players.
        foreach (Character who in LanternKit.Friends(player, at, 15f))
            if (who.IsPlayer())
                LanternKit.Give(who, _blood);
        LanternPowers.Pose(player, 8);
        LanternPowers.Fx(FxCry, Colour, at, new Vector3(12f, 0f, 0f));
        return true;
    }

    static bool Bear(Player player)
    {
        // The bear is placed 3 units ahead, snapped to the ground; if the summon fails the cast
        // returns false and nothing else happens.
        Vector3 at = LanternConstructs.Ground(player.transform.position + LanternConstructs.Flat(player) * 3f);
        if (!LanternKit.Summon(player, "Bjorn", at, 25f, 2)) return false;
        LanternKit.Area(player, at, 5f, LanternKit.Damage(5f, 0f, 0f, 0f), 60f, 6f, _shaken);
        // size.y = 1 makes ShowRoar play the bear sound.
        LanternPowers.Fx(FxRoar, Colour, at, new Vector3(5f, 1f, 0f));
        LanternPowers.Pose(player, 6);
        LanternPowers.Fx(FxBear, Colour, at, Vector3.zero);
        return true;
    }

    /// <summary>Berserkergang — wrath for the caster, a close blast and a heavy stagger for those about.</summary>
    static bool Gang(Player player)
    {
        Vector3 at = player.transform.position;
        LanternKit.Give(player, _gang);
        // Mirrors the 15 s fury duration; Bits raises the flag that Raging reads while this
        // deadline is in the future.
        _gangUntil = Time.time + 15f;
        LanternPowers.Pose(player, 12);
        LanternPowers.Fx(FxGang, Colour, at, new Vector3(10f, 0f, 0f));
        // The blast goes off 0.7 s later at the cast position captured in at, not wherever the
        // player is then.
        LanternConstructs.After(0.7f, () =>
        {
            foreach (Character who in LanternKit.Foes(player, at, 10f))
            {
                HitData hit = LanternPowers.Blow(player, who, at, LanternKit.Damage(60f, 0f, 0f, 40f), 150f);
                // Adds upward tilt to the hit's direction and renormalizes, so foes are thrown up
                // and away.
                hit.m_dir = (hit.m_dir + Vector3.up * 0.8f).normalized;
                hit.m_staggerMultiplier = 5f;
                hit.m_blockable = false; hit.m_dodgeable = false;
                who.Damage(hit);
            }
        });
        return true;
    }

    static void ShowBolt(int colour, Vector3 from, Vector3 to) => LanternShow.Shot(from, to, LanternRing.Tone(colour), 1f, "fx_bloodweapon_hit", "sfx_weapons_blood_impact");

    static void ShowBlast(int colour, Vector3 at, Vector3 size)
    {
        Color c = LanternRing.Tone(colour);
        LanternLooks.Burst("vfx_BloodHit", at, c, 1f, false);
        // Scale grows with size.x: the rush sends 1 (scale 0.55) and the flying bolt's burst sends
        // 2.5 (scale 0.775).
        LanternLooks.Burst("fx_fireball_staff_explosion", at, c, 0.4f + size.x * 0.15f, false);
        LanternLooks.Sound("sfx_imp_fireball_explode", at, false);
        LanternLooks.Flash(at, c, 5f, 2.5f, 0.25f);
    }

    static void ShowNova(int colour, Vector3 at, Vector3 size)
    {
        Color c = LanternRing.Tone(colour);
        // size.x is the 7 that Nova passes; the scorch covers 80% of it.
        LanternShow.Nova(at, c, size.x, "fx_fireskeleton_nova", "sfx_fader_firewall_fireburst", 1f);
        LanternLooks.Burst("vfx_BloodDeath", at + Vector3.up, c, 1.6f, false);
        LanternLooks.Scorch(at, c, size.x * 0.8f, 4f);
    }

    static void ShowRush(int colour, Vector3 at, Vector3 _)
    {
        Color c = LanternRing.Tone(colour);
        LanternLooks.Burst("vfx_boar_hit", at, c, 1.4f, false);
        LanternLooks.Burst("fx_frozenking_chain_rush", at, c, 0.9f, false);
        LanternLooks.Sound("sfx_boar_attack", at, false);
        LanternLooks.Sound("sfx_boar_alerted", at, false);
    }

    static void ShowHide(int colour, Vector3 at, Vector3 _)
    {
        Color c = LanternRing.Tone(colour);
        LanternLooks.Burst("fx_unbjorn_hit", at, c, 1.4f, false);
        LanternLooks.Sound("sfx_bear_idle", at, false);
        // The ring lasts RushTime, 0.45 s.
        LanternWave.Ring(at, c, 2.6f, RushTime);
    }

    static void ShowCry(int colour, Vector3 at, Vector3 size)
    {
        // size.x is the 12 that Cry passes, the same reach as its hit on foes.
        LanternShow.Nova(at, LanternRing.Tone(colour), size.x, "fx_Fader_Roar", "sfx_trollfire_roar", 1.2f);
        LanternLooks.Sound("sfx_bear_death", at, false);
    }

    static void ShowBear(int colour, Vector3 at, Vector3 _)
    {
        Color c = LanternRing.Tone(colour);
        LanternLooks.Burst("fx_summon_start", at, c, 1.4f, false);
        LanternLooks.Burst("fx_unbjorn_death", at, c, 0.8f, false);
        LanternLooks.Sound("sfx_bear_idle", at, false);
        // A ground field, a summon burst and a pillar mark where the bear appears.
        LanternField.Lay(at, c, 2f, 1.4f, 3f, 0.5f);
        LanternPillar.Raise(at, c);
    }

    static void ShowGang(int colour, Vector3 at, Vector3 size)
    {
        Color c = LanternRing.Tone(colour);
        LanternPillar.Raise(at, c);
        LanternLooks.Burst("fx_Lightning_red", at, c, 1f, false);
        LanternLooks.Burst("fx_redlightning_burst", at + Vector3.up, c, 1.4f, false);
        LanternLooks.Sound("sfx_fader_taunt", at, false);
        LanternLooks.Sound("sfx_bear_death", at, false);
        LanternLooks.Flash(at + Vector3.up * 2f, c, 14f, 2.5f, 0.6f);
        LanternLooks.Shake(at, 40f, 2f);
        // size.x is the 10 that Gang passes, which is also the reach of its delayed blast; the
        // second ring is smaller and higher.
        LanternWave.Ring(at, c, size.x, 0.7f);
        LanternWave.Ring(at + Vector3.up * 1.5f, c, size.x * 0.7f, 0.55f);
        LanternLooks.Scorch(at, c, size.x * 0.7f, 6f);
    }
}
