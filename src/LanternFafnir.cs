/*
 * Registers the orange-gold colour's eleven powers, the status effects they hand out, and the
 * shows that draw them, then implements each power's gameplay and each show. Register must run
 * before anything else, because it builds the venom, scales, passive and coil effects that the
 * casts later give and check. Each cast does its gameplay, then calls LanternPowers.Fx with an
 * effect number, the colour and two vectors. The Show method bound to that number draws the effect
 * from those same vectors. Static fields carry the scales' end time and the breath's pacing from
 * one call to the next.
 */
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Every field is static, so a single set of timers and windup state serves whichever player
    /// casts.
    /// </summary>
    internal static class LanternFafnir
    {
        // the orange-gold tone

        internal const int Colour = 4;

        // Fx - the coin flung on the throw (501), the ball on its way down (502), the
        // ball's burst (503), the venom bloom (504), the wing-wind burst (505), the
        // scales' rune (506), the grasp's reach burst (507), the chick's summoning (508),
        // the fire breath (509), the hoard's rain (510), the venom's bloom on a coin-struck
        // foe (513), the scales' sear at the foe (514) and the shard the coil flings at a foe (515)
        // --------------------------------------------------------------------

        const int FxCoin = 501;
        /// <summary>
        /// Each number pairs a cast's Fx call with the Show method that Register binds to it, so
        /// the cast and its show must use the same number. The tail and coil shows are bound to the
        /// literals 511 and 512, so new numbers must avoid those as well.
        /// </summary>
        const int FxFireball = 502;
        const int FxBoom = 503;
        const int FxVenom = 504;
        const int FxWing = 505;
        const int FxScales = 506;
        const int FxGrasp = 507;
        const int FxBrood = 508;
        const int FxBreath = 509;
        const int FxHoard = 510;
        const int FxRot = 513;
        const int FxSear = 514;
        const int FxShards = 515;

        // A light foe is one the grasp may pull

        const float LightFoe = 800f;

        /// <summary>
        /// A slowing effect. The venom rain applies it, and a coin that hits a foe already carrying
        /// it applies it again.
        /// </summary>
        static StatusEffect _venom;
        /// <summary>
        /// Lasts 10 s, which matches the 10f that Scales adds to _scalesUntil. If one changes
        /// without the other, the sear beats and the Bits flag no longer line up with the effect on
        /// the player.
        /// </summary>
        static StatusEffect _scales;

        /// <summary>
        /// Built in Register and used outside this class, so it stays null until Register has run.
        /// </summary>
        internal static StatusEffect Passive;

        // Shared state

        static float _scalesUntil;

        // Breath timers - the hold pulses its effect at a set pace

        static float _breathNext;
        /// <summary>
        /// Both breath fields are Time.time deadlines. _breathNext spaces damage ticks 0.25 s
        /// apart, and _breathShown spaces the pose and show 0.5 s apart. BreathStart sets both to
        /// zero so the first frame fires at once.
        /// </summary>
        static float _breathShown;

        // _hoardShield - the Lindworm's Coil

        static StatusEffect _hoardShield;

        /// <summary>
        /// Read from the ring's palette at this colour's index. It is handed to the fireball windup
        /// so the gathering glow has the same tint.
        /// </summary>
        static Color Tone
        {
            get
            {
                return LanternRing.Tones[Colour];
            }
        }

        /// <summary>
        /// The status effects are built before the lines that hand _scales and _hoardShield to
        /// SelfLasting. The coil effect is built after the power entries but before it is added
        /// there, so the list receives the built object.
        /// </summary>
        internal static void Register()
        {
            // Lasts 3 s and applies a speed modifier of -0.3.
            _venom = LanternKit.Status("MP_LanternRing_Venom", "lantern_se_venom", 3f, se =>
            {
                se.m_speedModifier = -0.3f;
            });
            // The second Mods list is appended with AddRange so that m_mods holds fire immunity
            // and the three physical resistances together. Assigning it instead of appending would
            // drop the fire immunity.
            _scales = LanternKit.Status("MP_LanternRing_DragonScales", "lantern_se_dragonscales", 10f, se =>
            {
                se.m_addArmor = 30f;
                se.m_mods = LanternKit.Mods(HitData.DamageModifier.Immune, HitData.DamageType.Fire);
                se.m_mods.AddRange(LanternKit.Mods(HitData.DamageModifier.Resistant, HitData.DamageType.Blunt, HitData.DamageType.Slash, HitData.DamageType.Pierce));
            });
            // Adds 75 carry weight and fire resistance for 3 s.
            Passive = LanternKit.Status("MP_LanternRing_FafnirPassive", "lantern_se_fafnirpassive", 3f, se =>
            {
                se.m_addMaxCarryWeight = 75f;
                se.m_mods = LanternKit.Mods(HitData.DamageModifier.Resistant, HitData.DamageType.Fire);
            });
            // Each power declares its cost and rest

            LanternPowers.Add(LanternFafnir.Colour, 0, new LanternPower
            {
                Id = "orange_coins",
                Cost = 3f,
                Rest = 0.45f,
                Cast = LanternFafnir.Coins
            });
            // The only charged power. BallStart begins the windup, BallHold runs on each held
            // frame, and BallRelease throws with the gathered power.
            LanternPowers.Add(LanternFafnir.Colour, 1, new LanternPower
            {
                Id = "orange_fireball",
                Cost = 20f,
                Rest = 8f,
                Cast = LanternFafnir.BallStart,
                Hold = LanternFafnir.BallHold,
                Release = LanternFafnir.BallRelease,
                Charged = true
            });
            LanternPowers.Add(LanternFafnir.Colour, 2, new LanternPower
            {
                Id = "orange_venom",
                Lasting = true,
                Cost = 16f,
                Rest = 12f,
                Cast = LanternFafnir.Venom
            });
            LanternPowers.Add(LanternFafnir.Colour, 3, new LanternPower
            {
                Id = "orange_wing",
                Cost = 10f,
                Rest = 4f,
                Cast = LanternFafnir.Wing
            });
            LanternPowers.Add(LanternFafnir.Colour, 4, new LanternPower
            {
                Id = "orange_scales",
                Lasting = true,
                Cost = 18f,
                Rest = 25f,
                Cast = LanternFafnir.Scales
            });
            LanternPowers.Add(LanternFafnir.Colour, 5, new LanternPower
            {
                Id = "orange_grasp",
                Cost = 16f,
                Rest = 14f,
                Cast = LanternFafnir.Grasp
            });
            LanternPowers.Add(LanternFafnir.Colour, 6, new LanternPower
            {
                Id = "orange_brood",
                Lasting = true,
                Cost = 35f,
                Rest = 50f,
                Cast = LanternFafnir.Brood
            });
            // Only the opening cost is declared here. BreathHold keeps drawing charge for as long
            // as the power is held.
            LanternPowers.Add(LanternFafnir.Colour, 7, new LanternPower
            {
                Id = "orange_breath",
                Cost = 4f,
                Rest = 1.5f,
                Cast = LanternFafnir.BreathStart,
                Hold = LanternFafnir.BreathHold
            });
            // The slot comes from the second argument, not from the order of these calls. The
            // hoard takes slot 10 even though it is added before the tail and coil.
            LanternPowers.Add(LanternFafnir.Colour, 10, new LanternPower
            {
                Id = "orange_hoard",
                Cost = 60f,
                Rest = 120f,
                Cast = LanternFafnir.Hoard
            });
            LanternPowers.Add(LanternFafnir.Colour, 8, new LanternPower
            {
                Id = "orange_tail",
                Cost = 14f,
                Rest = 7f,
                Cast = LanternFafnir.Tail
            });
            LanternPowers.Add(LanternFafnir.Colour, 9, new LanternPower
            {
                Id = "orange_hoardshield",
                Lasting = true,
                Cost = 18f,
                Rest = 22f,
                Cast = LanternFafnir.HoardShield
            });
            // Tail and HoardShield pass these same literal numbers to Fx.
            LanternPowers.AddShow(511, LanternFafnir.ShowTail);
            LanternPowers.AddShow(512, LanternFafnir.ShowHoardShield);
            LanternFafnir._hoardShield = LanternKit.Status("MP_LanternRing_HoardShield", "lantern_se_hoardshield", 8f, se =>
            {
                se.m_mods = LanternKit.Mods(HitData.DamageModifier.Immune, HitData.DamageType.Pierce);
                se.m_mods.AddRange(LanternKit.Mods(HitData.DamageModifier.Resistant, HitData.DamageType.Slash));
            });
            // Bits supplies the scales flag while the scales are up.
            LanternPowers.AddBits(LanternFafnir.Bits);
            LanternPowers.SelfLasting.Add(LanternFafnir._scales);
            LanternPowers.SelfLasting.Add(LanternFafnir._hoardShield);
            // Zeroing the end time clears the Bits flag, and every pending sear beat then returns
            // early, because Time.time is past zero.
            LanternPowers.Resets.Add(() =>
            {
                LanternFafnir._scalesUntil = 0f;
            });
            LanternPowers.AddShow(LanternFafnir.FxCoin, LanternFafnir.ShowCoin);
            LanternPowers.AddShow(LanternFafnir.FxFireball, LanternFafnir.ShowFireball);
            LanternPowers.AddShow(LanternFafnir.FxBoom, LanternFafnir.ShowBoom);
            LanternPowers.AddShow(LanternFafnir.FxVenom, LanternFafnir.ShowVenom);
            LanternPowers.AddShow(LanternFafnir.FxWing, LanternFafnir.ShowWing);
            LanternPowers.AddShow(LanternFafnir.FxScales, LanternFafnir.ShowScales);
            LanternPowers.AddShow(LanternFafnir.FxGrasp, LanternFafnir.ShowGrasp);
            LanternPowers.AddShow(LanternFafnir.FxBrood, LanternFafnir.ShowBrood);
            LanternPowers.AddShow(LanternFafnir.FxBreath, LanternFafnir.ShowBreath);
            LanternPowers.AddShow(LanternFafnir.FxHoard, LanternFafnir.ShowHoard);
            LanternPowers.AddShow(LanternFafnir.FxRot, LanternFafnir.ShowRot);
            LanternPowers.AddShow(LanternFafnir.FxSear, LanternFafnir.ShowSear);
            LanternPowers.AddShow(LanternFafnir.FxShards, LanternFafnir.ShowShards);
        }

        // --------------------------------------------------------------------
        // Power 8 - Tail Sweep (Tail): a lash that knocks the foes around the player up and away
        static bool Tail(Player player)
        {
            // The centre is the player's feet. The show receives the same 5.5 radius through
            // size.x.
            Vector3 hub = player.transform.position;

            foreach (Character c in LanternKit.Foes(player, hub, 5.5f))
            {
                // Only the first and fourth damage values are set, with a push of 150.
                HitData ht = LanternPowers.Blow(player, c, hub, LanternKit.Damage(34f, 0f, 0f, 8f, 0f, 0f, 0f, 0f), 150f);
                ht.m_staggerMultiplier = 3f;
                // Half a unit of up is added to the blow direction. A flat direction of (1,0,0)
                // becomes (1,0.5,0), which normalizes to about (0.894,0.447,0), a lift of roughly
                // 27°.
                ht.m_dir = (ht.m_dir + Vector3.up * 0.5f).normalized;
                c.Damage(ht);
            }

            LanternPowers.Pose(player, 3);
            LanternPowers.Fx(511, Colour, hub, new Vector3(5.5f, 0f, 0f));

            // Succeeds even when no foe is in range, so an empty sweep still spends its cost.
            return true;
        }

        // --------------------------------------------------------------------
        // Power 9 - Hoard Shield (the Lindworm's Coil): the orange toughens friends and scatters the foe
        static bool HoardShield(Player player)
        {
            // Friends are gathered around the feet, while foes are gathered around the centre
            // point a few lines later. Both use the same 8 radius.
            foreach (Character ally in LanternKit.Friends(player, player.transform.position, 8f))
            {
                LanternKit.Give(ally, _hoardShield);
            }

            Vector3 at = player.GetCenterPoint();

            foreach (Character c in LanternKit.Foes(player, at, 8f))
            {
                // Only the third and fourth damage values are set. Each struck foe also gets a
                // shard drawn from the caster's centre to its own.
                LanternKit.Strike(player, c, at, LanternKit.Damage(
                    0f, 0f, 14f, 4f,
                    0f, 0f, 0f, 0f),
                    25f, 1f);
                LanternPowers.Fx(FxShards, Colour, at, c.GetCenterPoint());
            }

            LanternPowers.Pose(player, 8);
            // Size.x carries the radius of 8, which ShowHoardShield uses for its ground ring.
            LanternPowers.Fx(512, Colour, player.GetCenterPoint(), new Vector3(8f, 0f, 0f));

            return true;
        }

        // --------------------------------------------------------------------
        static void ShowTail(int colour, Vector3 at, Vector3 size)
        {
            Color tone = LanternRing.Tone(colour);

            // The nova's radius is size.x, which Tail sets to its hit radius.
            LanternShow.Nova(at, tone, size.x, "vfx_troll_groundslam", "sfx_dragon_melee_hit", 0.9f);
            LanternLooks.Burst("fx_fallenfalkyrie_spin", at + Vector3.up * 0.5f, tone, 1.2f, false);
            LanternLooks.Sound("sfx_moose_attack_melee_whoosh", at, false);
        }

        // --------------------------------------------------------------------
        static void ShowHoardShield(int colour, Vector3 at, Vector3 size)
        {
            Color tone = LanternRing.Tone(colour);

            // Draws three rings at heights -0.6, 0 and 0.6 around the centre, with the last
            // argument growing 0.6, 0.7, 0.8.
            for (int step = 0; step < 3; step++)
            {
                LanternWave.Ring(at + Vector3.up * (step * 0.6f - 0.6f), tone, 1.6f, 0.6f + step * 0.1f);
            }

            LanternLooks.Burst("vfx_coin_pile_destroyed", at, tone, 1.6f, false);
            LanternLooks.Burst("vfx_bar_gold_stack_destroyed", at + Vector3.up * 1f, tone, 1.2f, false);
            LanternLooks.Sound("sfx_coins_pile_destroyed", at, false);
            LanternLooks.Sound("sfx_metal_shield_blocked", at, false);
            // This ring sits 0.8 below the centre. Its radius is at least 2, or 8 when cast by
            // HoardShield.
            LanternWave.Ring(at - Vector3.up * 0.8f, tone, Mathf.Max(2f, size.x), 0.5f);
        }

        static void ShowRot(int colour, Vector3 at, Vector3 unused)
        {
            // Tints the colour halfway toward a yellow-green. ShowVenom uses the same green at
            // 0.35.
            Color tone = Color.Lerp(LanternRing.Tone(colour), new Color(0.6f, 0.9f, 0.1f, 1f), 0.5f);

            LanternLooks.Burst("vfx_BombBlob_explode_poison", at, tone, 0.5f, false);
        }

        static void ShowSear(int colour, Vector3 at, Vector3 unused)
        {
            LanternLooks.Burst("vfx_HitSparks", at, LanternRing.Tone(colour), 1f, false);
            LanternLooks.Burst("fx_fireball_staff_explosion", at, LanternRing.Tone(colour), 0.25f, false);
        }

        static void ShowShards(int colour, Vector3 from, Vector3 to)
        {
            // Draws a bolt from the caster to the foe, using the from and to vectors that
            // HoardShield passes.
            LanternBolt.Fire(from, to, LanternRing.Tone(colour), 0.5f, "vfx_coin_stack_destroyed");
        }

        // --------------------------------------------------------------------
        // Bits - the scales' flag, set while the scales are up

        static int Bits(Player player)
        {
            // Returns the flag only while Time.time is before the end time that Scales sets. It
            // returns 0 once that time passes or a reset zeroes it.
            return Time.time < LanternFafnir._scalesUntil ? 2097152 : 0;
        }

        // --------------------------------------------------------------------
        // Power 0 - Hoard (Coins): a hail of three, five if flying

        static bool Coins(Player player)
        {
            Vector3 origin = LanternConstructs.Hand(player);
            Vector3 heading = LanternConstructs.Aim(player);
            // Three coins normally, five while flying.
            int count = LanternRing.Flying ? 5 : 3;

            for (int i = 0; i < count; i++)
            {
                // Fans the coins 6° apart around the aim. With five coins, i minus 2 gives -12,
                // -6, 0, 6 and 12 degrees. With three coins, i minus 1 gives -6, 0 and 6.
                Vector3 dir = Quaternion.AngleAxis((i - (count - 1) * 0.5f) * 6f, Vector3.up) * heading;
                Character hit;
                // Traces up to 35 along the coin's direction and returns the end point. It also
                // reports the character struck, if any.
                Vector3 end = LanternKit.End(player, origin, dir, 35f, out hit);

                // Only foes take the strike. A coin that hits nothing, or hits a non-foe, still
                // draws its flight to the end point.
                if (hit != null && LegendPowers.Foe(player, hit))
                {
                    // Venom is checked before the strike. A poisoned foe takes 6 extra in the
                    // seventh damage value and has its venom renewed. A clean foe is never
                    // poisoned by coins.
                    bool rotten = LanternKit.Has(hit, _venom);
                    LanternKit.Strike(player, hit, origin, LanternKit.Damage(
                        0f, 0f, 8f, 3f,
                        0f, 0f, rotten ? 6f : 0f, 0f),
                        6f, 0.6f);
                    if (rotten)
                    {
                        LanternKit.Give(hit, _venom);
                        LanternPowers.Fx(FxRot, Colour, hit.GetCenterPoint(), Vector3.zero);
                    }
                }

                LanternPowers.Fx(FxCoin, Colour, origin, end);
            }

            LanternPowers.Pose(player, 10);

            return true;
        }

        // --------------------------------------------------------------------
        // Power 1 - Spewing Stone (Fireball): hold to gather, let go to throw

        static readonly LanternWindup Ball = new LanternWindup();

        static bool BallStart(Player player)
        {
            // Resets the windup so that power from an earlier throw does not carry into this one.
            Ball.Start();
            LanternPowers.Pose(player, 11);
            return true;
        }

        static bool BallHold(Player player, float dt)
        {
            // The windup's bool result is passed back as the result of the hold.
            return Ball.Hold(player, 1.4f, 2.6f, LanternFafnir.Tone);
        }

        static void BallRelease(Player player)
        {
            // A negative result means no throw, so nothing is spent on a blast. Otherwise the
            // Lerps treat power as a fraction. For example, power 0.5 gives a blast radius of 4.5,
            // a first damage value of 30, a fourth of 80 and a push of 75.
            float power = Ball.Release(1.4f);
            if (power < 0f)
            {
                return;
            }

            Vector3 from = LanternConstructs.Hand(player);
            Vector3 at = LanternConstructs.Aimed(player, 26f);
            float blast = Mathf.Lerp(3f, 6f, power);

            LanternPowers.Pose(player, 5);
            LanternPowers.Fx(FxFireball, Colour, from, at);
            // The delay is the flight time at 45 units per second, clamped between 0.1 and 0.7 s.
            // A target 26 away lands after about 0.58 s, and one 2 away is raised to 0.1. The
            // closure captures the aimed point, so the blast lands there even if the caster moves.
            LanternConstructs.After(Mathf.Clamp(Vector3.Distance(from, at) / 45f, 0.1f, 0.7f), () =>
            {
                LanternKit.Area(player, at, blast, LanternKit.Damage(
                    Mathf.Lerp(20f, 40f, power), 0f, 0f,
                    Mathf.Lerp(40f, 120f, power),
                    0f, 0f, 0f, 0f),
                    Mathf.Lerp(40f, 110f, power),
                    3f);
                // Size carries the blast radius and the power, and ShowBoom scales its nova and
                // burst by them.
                LanternPowers.Fx(FxBoom, Colour, at, new Vector3(blast, power, 0f));
            });
        }

        // --------------------------------------------------------------------
        // Power 2 - Spit Venom (Venom): a lob that blooms and rains a poison rain
        static bool Venom(Player player)
        {
            Vector3 at = LanternConstructs.Aimed(player, 20f);

            LanternPowers.Pose(player, 5);
            // Passes the rain's radius of 5 and its beat count of 6 to the show.
            LanternPowers.Fx(FxVenom, Colour, at, new Vector3(5f, 6f, 0f));

            // Six beats land at 0.4, 1.4 … 5.4 s. Each one deals 14 in the seventh damage value
            // over the same 5 radius and applies venom.
            for (int beat = 0; beat < 6; beat++)
            {
                LanternConstructs.AfterLasting(0.4f + beat, () =>
                {
                    LanternKit.Area(player, at, 5f, LanternKit.Damage(
                        0f, 0f, 0f, 0f, 0f, 0f,
                        14f, 0f),
                        0f, 0f, LanternFafnir._venom);
                });
            }

            return true;
        }

        // --------------------------------------------------------------------
        // Power 3 - Wing Wind (Wing): a gust that hurls foes & throws the player back and up
        static bool Wing(Player player)
        {
            // Fails without spending anything if the player's rigidbody can't be read, either
            // because BodyOf is null or because it returns null.
            if ((LanternFafnir.BodyOf != null ? LanternFafnir.BodyOf(player) : null) == null)
            {
                return false;
            }

            Vector3 aim = LanternConstructs.Flat(player);

            // Uses the same 9 and 100 that ShowWing passes, so the drawn cone matches the hit
            // cone.
            LanternKit.Cone(player, player.GetCenterPoint(), aim,
                9f, 100f,
                LanternKit.Damage(12f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                130f, 4f);
            // Throws the caster opposite the aim at 14 and upward at 9. LandSoft is armed straight
            // after.
            player.ForceJump(-aim * 14f + Vector3.up * 9f, false);
            LanternRing.LandSoft();

            LanternPowers.Pose(player, 1);
            LanternPowers.Fx(FxWing, Colour, player.GetCenterPoint(), aim);

            return true;
        }

        // --------------------------------------------------------------------
        // Power 4 - Dragon Scales (Scales): a lasting shell that sears the foes close by
        static bool Scales(Player player)
        {
            LanternKit.Give(player, LanternFafnir._scales);
            // Sets the end of the window that both Bits and the sear beats read. A recast inside
            // the window pushes the end time later, so the earlier cast's pending beats keep
            // firing as well.
            LanternFafnir._scalesUntil = Time.time + 10f;

            // Ten beats land at 0.8, 1.8 … 9.8 s, all inside the 10 s window.
            for (int beat = 0; beat < 10; beat++)
            {
                LanternConstructs.AfterLasting(0.8f + beat, () =>
                {
                    // A beat does nothing if the window has ended or been reset, or if the player
                    // is gone or dead.
                    if (Time.time > LanternFafnir._scalesUntil || player == null || player.IsDead())
                    {
                        return;
                    }

                    // Burns foes within 2.6 of the feet for 10 in the fourth damage value each
                    // beat, showing a sear at each foe.
                    foreach (Character c in LanternKit.Foes(player, player.transform.position, 2.6f))
                    {
                        LanternKit.Strike(player, c, player.transform.position, LanternKit.Damage(0f, 0f, 0f, 10f, 0f, 0f, 0f, 0f), 10f, 0.3f);
                        LanternPowers.Fx(FxSear, Colour, c.GetCenterPoint(), Vector3.zero);
                    }
                });
            }

            LanternPowers.Pose(player, 7);
            LanternPowers.Fx(FxScales, Colour, player.GetCenterPoint(), Vector3.zero);

            return true;
        }

        // --------------------------------------------------------------------
        // Power 5 - Dragon Grasp (Grasp): claws the living things near it and draws them in

        static bool Grasp(Player player)
        {
            // The centre is fixed at cast time, so the delayed Gather uses where the player stood
            // then.
            Vector3 hub = player.transform.position;

            LanternKit.Gather(player, hub, 18f);
            LanternConstructs.After(0.4f, () =>
            {
                LanternKit.Gather(player, hub, 18f);
            });

            foreach (Character c in LanternKit.Foes(player, hub, 12f))
            {
                // Bosses, and foes with more than 800 maximum health, are not pulled.
                if (c.IsBoss() || c.GetMaxHealth() > LightFoe)
                {
                    continue;
                }

                // This vector points from the foe to the player.
                Vector3 to = player.transform.position - c.transform.position;
                // Stops the pull 2 short of the player. A foe within 2 gets a reach of 0 and
                // therefore a force of 0.
                float reach = Mathf.Max(0f, to.magnitude - 2f);
                Rigidbody b = LanternFafnir.BodyOf != null ? LanternFafnir.BodyOf(c) : null;
                // A body without a readable rigidbody counts as mass 50, and real masses below 1
                // count as 1.
                float weight = b != null ? Mathf.Max(1f, b.mass) : 50f;
                // The force is sqrt(200 × reach) × weight ÷ 2.5, capped at 4000. A foe 10 away has
                // reach 8, so sqrt(1600) is 40. With mass 5 that gives 80, and with the fallback
                // 50 it gives 800.
                HitData ht = LanternPowers.Blow(player, c, player.transform.position, LanternKit.Damage(5f, 0f, 0f, 0f, 0f, 0f, 0f, 0f), Mathf.Min(Mathf.Sqrt(200f * reach) * weight / 2.5f, 4000f));
                // If the foe stands almost on the player, the pull uses the player's backward
                // direction instead, because normalizing a near-zero vector gives no usable
                // direction.
                ht.m_dir = to.sqrMagnitude < 0.01f ? -player.transform.forward : to.normalized;
                ht.m_staggerMultiplier = 2f;
                c.Damage(ht);
                LanternPowers.Fx(FxGrasp, Colour, LanternConstructs.Hand(player), c.GetCenterPoint());
            }

            LanternPowers.Pose(player, 5);
            // Passing the same point as from and to makes ShowGrasp take its nova branch instead
            // of drawing a line.
            LanternPowers.Fx(FxGrasp, Colour, hub, hub);

            return true;
        }

        // --------------------------------------------------------------------
        // Power 6 - Lindworm's Broodling (Brood): a lasting pair of fresh young

        static bool Brood(Player player)
        {
            Vector3 aim = LanternConstructs.Flat(player);
            // A horizontal vector at right angles to the aim.
            Vector3 side = Vector3.Cross(Vector3.up, aim);
            bool raised = false;

            // Hand -1 and then 1 puts each hatchling 2 ahead, 2 to one side and 2.5 up.
            for (int hand = -1; hand <= 1; hand += 2)
            {
                Vector3 at = player.transform.position + aim * 2f + side * (2f * hand) + Vector3.up * 2.5f;

                if (LanternKit.Summon(player, "Hatchling", at, 25f, 2))
                {
                    raised = true;
                    LanternPowers.Fx(FxBrood, Colour, at, Vector3.zero);
                }
            }

            if (raised)
            {
                LanternPowers.Pose(player, 6);
            }

            // Fails only when neither summon succeeds. The pose plays if at least one does.
            return raised;
        }

        // --------------------------------------------------------------------
        // Power 7 - Immolation Breath (Immolate): hold to burn

        static bool BreathStart(Player player)
        {
            LanternFafnir._breathNext = 0f;
            LanternFafnir._breathShown = 0f;
            // Runs one hold step at once with dt 0, which skips the per-second charge check.
            return LanternFafnir.BreathHold(player, 0f);
        }

        static bool BreathHold(Player player, float dt)
        {
            // Drains 14 × CostTimes per second of holding. At 50 frames per second with CostTimes
            // 1, that is 0.28 per frame. Running out flashes the charge and returns false.
            if (dt > 0f && !LanternCharge.Spend(player, 14f * LanternPowers.CostTimes * dt, false))
            {
                LanternCharge.Flash();
                return false;
            }

            // The breath starts 0.4 ahead of the head along the flat aim.
            Vector3 eye = player.GetHeadPoint() + LanternConstructs.Flat(player) * 0.4f;
            Vector3 heading = LanternConstructs.Aim(player);

            if (Time.time >= LanternFafnir._breathShown)
            {
                LanternFafnir._breathShown = Time.time + 0.5f;
                LanternPowers.Pose(player, 9);
                LanternPowers.Fx(FxBreath, Colour, eye, heading);
            }

            if (Time.time >= LanternFafnir._breathNext)
            {
                LanternFafnir._breathNext = Time.time + 0.25f;
                // Uses the same 9 and 50 as ShowBreath. A tick lands every 0.25 s, dealing 8 in
                // the fourth damage value and 6 in the seventh.
                LanternKit.Cone(player, eye, heading,
                    9f, 50f,
                    LanternKit.Damage(0f, 0f, 0f, 8f, 0f, 0f, 6f, 0f),
                    4f, 0.3f);
            }

            return true;
        }

        // --------------------------------------------------------------------
        // Power 10 - Hoard Rain: drops scattered across a wide disc

        static bool Hoard(Player player)
        {
            Vector3 centre = LanternConstructs.Aimed(player, 22f);
            // The seed is an integer from 1 to 99999. It travels in size.z as a float, which holds
            // every such integer exactly, so ShowHoard can round it back.
            int seed = UnityEngine.Random.Range(1, 100000);

            LanternPowers.Pose(player, 12);
            // The radius of 12 and the count of 22 sent here must match the ones used below, so
            // the show rebuilds the same spots.
            LanternPowers.Fx(FxHoard, Colour, centre, new Vector3(12f, 22f, seed));

            // ShowHoard builds a generator from the same seed, and both loops take three draws per
            // drop in the same order.
            System.Random roll = new System.Random(seed);

            for (int i = 0; i < 22; i++)
            {
                float delay;
                Vector3 spot = LanternFafnir.Spot(roll, centre, 12f, out delay);

                // Each strike lands 0.55 s after the time its falling drop is given in ShowHoard,
                // which is 0.8 plus the delay. The spot is declared inside the loop, so each
                // closure keeps its own.
                LanternConstructs.After(0.8f + delay + 0.55f, () =>
                {
                    LanternKit.Area(player, spot, 2.8f, LanternKit.Damage(
                        30f, 0f, 0f, 45f,
                        0f, 0f, 0f, 0f),
                        50f, 2f);
                });
            }

            return true;
        }

        // The shared spot chosen for a drop - seeded off the same sequence on
        // both sides, so the strike and the show of one happen in the same place

        static Vector3 Spot(System.Random roll, Vector3 centre, float radius, out float delay)
        {
            // The draw order is bearing, reach, then delay. Both Hoard and ShowHoard depend on
            // that order to reach the same spots.
            float bearing = (float)roll.NextDouble() * Mathf.PI * 2f;
            // Taking the square root spreads drops evenly over the disc's area instead of crowding
            // them near the centre. A draw of 0.25 becomes 0.5 × 12, placing the drop 6 out.
            float reach = Mathf.Sqrt((float)roll.NextDouble()) * radius;
            delay = (float)roll.NextDouble() * 3f;

            // The point on the disc is snapped to the ground before it is returned.
            return LanternConstructs.Ground(centre + new Vector3(Mathf.Cos(bearing), 0f, Mathf.Sin(bearing)) * reach);
        }

        // --------------------------------------------------------------------
        // Shows - what each beat draws
        // --------------------------------------------------------------------

        static void ShowCoin(int colour, Vector3 from, Vector3 to)
        {
            LanternShow.Shot(from, to, LanternRing.Tone(colour), 0.6f, "vfx_coin_stack_destroyed", "sfx_coins_placed");
        }

        static void ShowFireball(int colour, Vector3 from, Vector3 to)
        {
            Color tone = LanternRing.Tone(colour);

            // Draws the bolt from hand to target along the path the blast will take.
            LanternBolt.Fire(from, to, tone, 2.6f, "fx_fireball_staff_explosion");
            LanternLooks.Burst("vfx_FlameBall_launch", from, tone, 1f, false);
            LanternLooks.Sound("sfx_imp_fireball_launch", from, false);
        }

        static void ShowBoom(int colour, Vector3 at, Vector3 size)
        {
            Color tone = LanternRing.Tone(colour);

            // Size.x is the blast radius and size.y the power. At power 1 the nova's last argument
            // is 1.8 and the burst scales to 1.6.
            LanternShow.Nova(at, tone, size.x, "fx_fader_meteor_hit", "sfx_imp_fireball_explode", 0.8f + size.y);
            LanternLooks.Burst("fx_fireball_staff_explosion", at, tone, 1f + size.y * 0.6f, false);
            LanternLooks.Scorch(at, tone, size.x, 5f);
        }

        static void ShowVenom(int colour, Vector3 at, Vector3 size)
        {
            // Tints the colour 35% toward yellow-green, a little less than ShowRot does.
            Color tone = Color.Lerp(LanternRing.Tone(colour), new Color(0.6f, 0.9f, 0.1f, 1f), 0.35f);

            // Size.x and size.y carry the 5 and 6 that Venom passes.
            LanternShow.Field(at, tone, size.x, size.y, 0.8f, 0.25f, "fx_BonemawSerpent_Spit_Hit");
            LanternLooks.Burst("vfx_BombBlob_explode_poison", at, tone, 1.2f, false);
            LanternLooks.Sound("sfx_blobtar_attack_spit", at, false);
        }

        static void ShowWing(int colour, Vector3 at, Vector3 way)
        {
            Color tone = LanternRing.Tone(colour);

            // These cone values repeat the 9 and 100 that Wing uses when it strikes.
            LanternShow.Cone(at, way, tone, 9f, 100f, 0.3f, "fx_fallenfalkyrie_spin", "sfx_dragon_flap");
            LanternLooks.Burst("vfx_raven_feathers", at, tone, 1.4f, false);
            LanternLooks.Shake(at, 15f, 0.5f);
        }

        static void ShowScales(int colour, Vector3 at, Vector3 unused)
        {
            Color tone = LanternRing.Tone(colour);

            LanternLooks.Burst("vfx_bar_gold_stack_destroyed", at, tone, 1.4f, false);
            LanternLooks.Burst("vfx_coin_pile_destroyed", at, tone, 1.2f, false);
            LanternLooks.Sound("sfx_coins_pile_placed", at, false);
            LanternLooks.Sound("sfx_dragon_idle", at, false);
            LanternWave.Ring(at, tone, 2.4f, 0.4f);
        }

        static void ShowGrasp(int colour, Vector3 from, Vector3 to)
        {
            Color tone = LanternRing.Tone(colour);

            // The cast's own call passes identical points and gets the nova. Each per-foe call
            // draws a line to that foe.
            if ((from - to).sqrMagnitude < 0.01f)
            {
                LanternShow.Nova(from, tone, 12f, "vfx_coin_pile_destroyed", "sfx_frozenking_chainflurry_chain", 0.4f);
                return;
            }

            LanternFlash.Line(from, to, tone, 0.08f, 0.5f, true);
            LanternLooks.Burst("fx_frozenking_chain_sparks", to, tone, 0.7f, false);
        }

        static void ShowBrood(int colour, Vector3 at, Vector3 unused)
        {
            Color tone = LanternRing.Tone(colour);

            LanternLooks.Burst("fx_summon_start", at, tone, 1.2f, false);
            LanternLooks.Burst("fx_fireball_staff_explosion", at, tone, 0.6f, false);
            LanternLooks.Sound("sfx_hatchling_alerted", at, false);
        }

        static void ShowBreath(int colour, Vector3 from, Vector3 way)
        {
            Color tone = LanternRing.Tone(colour);

            LanternShow.Cone(from, way, tone, 9f, 50f, 0.5f, "fx_fader_firebreath", "sfx_fader_firebreath_out");
        }

        static void ShowHoard(int colour, Vector3 at, Vector3 size)
        {
            Color tone = LanternRing.Tone(colour);
            // Rebuilds the cast's disc, with the radius at least 2 and between 1 and 40 drops. The
            // cast's values of 12 and 22 pass through unchanged.
            float radius = Mathf.Max(2f, size.x);
            int drops = Mathf.Clamp(Mathf.RoundToInt(size.y), 1, 40);
            // The seed comes back from size.z, so this generator repeats the one in Hoard.
            System.Random roll = new System.Random(Mathf.RoundToInt(size.z));

            LanternShow.Field(at, tone, radius, 4.5f, 2f, 0.5f, "vfx_coin_pile_destroyed");

            // each drop lands on the spot its strike comes to

            for (int i = 0; i < drops; i++)
            {
                float delay;
                Vector3 spot = LanternFafnir.Spot(roll, at, radius, out delay);

                // Each drop starts at 0.8 plus its delay, and the cast's strike comes 0.55 s after
                // that.
                LanternFall.Drop(spot, tone, 0.8f + delay, 1.6f, "fx_fader_meteor_hit");
            }

            LanternPillar.Raise(at, tone);
            LanternLooks.Sound("sfx_fader_meteor_start", at, false);
            LanternLooks.Sound("sfx_dragon_scream", at, false);
            LanternLooks.Shake(at, 50f, 1.6f);
        }

        /// <summary>
        /// A Harmony field reference to Character's m_body rigidbody. Callers check it for null
        /// before use.
        /// </summary>
        static readonly AccessTools.FieldRef<Character, Rigidbody> BodyOf = SafeAccess.FieldRef<Character, Rigidbody>("m_body");
    }
}
