/*
 * Defines the blue ring's water powers. Register builds four status effects, binds eleven powers
 * to colour 3, and hooks a bit reporter, a reset, a tick and fifteen show handlers keyed by effect
 * id into LanternPowers. Each cast method does its work at once or schedules it through
 * LanternConstructs delays, then calls LanternPowers.Fx with an id, the colour and two vectors;
 * the matching Show method reads those vectors in its own way. Two shared end times track the
 * lasting disc and ward, and Disc, Ward, Tick, Bits and the reset all read or write them.
 * LanternSunDome and LanternExpire build the flood's glowing dome and destroy it once its life is
 * over.
 */
using HarmonyLib;

namespace CysaRa.Content
{
    /// <summary>
    /// The blue lantern ring: Aegir's water powers, their status effects,
    /// the disc that follows the holder and the shows that go with them.
    /// </summary>
    internal static class LanternAegir
    {
        /// <summary>
        /// Colour index of this ring: passed with every power and effect, and used by Tone to pick
        /// from LanternRing.Tones.
        /// </summary>
        internal const int Colour = 3;

        /// <summary>
        /// Effect ids handed to LanternPowers.Fx. Register binds each of the fifteen to exactly one
        /// Show method, so a new effect needs both a distinct value and an AddShow call.
        /// </summary>
        const int FxRay = 401;
        const int FxLance = 402;
        const int FxFlare = 403;
        const int FxLeap = 404;
        const int FxWard = 405;
        const int FxDazzle = 406;
        const int FxMend = 407;
        const int FxField = 408;
        const int FxFlareEnd = 409;
        const int FxDisc = 410;
        const int FxWhirlpool = 411;
        const int FxKraken = 412;
        const int FxSoak = 413;
        const int FxSplash = 414;
        const int FxDrag = 415;

        /// <summary>
        /// Looked up on each read. The lance windup uses it while charging, whereas the shows take
        /// the colour carried by the effect they receive.
        /// </summary>
        static UnityEngine.Color Tone { get { return LanternRing.Tones[Colour]; } }

        /// <summary>
        /// The drenched effect: half speed for four seconds. Most water powers give it, and Ray
        /// checks for it to hit harder.
        /// </summary>
        static StatusEffect _blind;
        static StatusEffect _ward;
        static StatusEffect _warmth;
        /// <summary>
        /// Swim and frost-resistance effect exposed to other code; Register fills it and nothing
        /// here hands it out.
        /// </summary>
        internal static StatusEffect Passive;

        // Until when the Daughters of the Sea disc lasts, and its next tick.
        static float _discUntil;
        /// <summary>
        /// Read only while _discUntil is still ahead, so the reset in Register can leave it alone.
        /// </summary>
        static float _discNext;

        // The Depths' Ward on the holder.
        static float _wardUntil;

        /// <summary>
        /// Must run before any cast, tick or show here, because they read the status effects built
        /// below. The second argument to LanternPowers.Add runs 0 to 10 with each value used once,
        /// though not in call order.
        /// </summary>
        internal static void Register()
        {
            // Ray reads this effect with LanternKit.Has, so changing the 4-second duration changes
            // how long a foe takes the wave's extra damage.
            _blind = LanternKit.Status("MP_LanternRing_Drenched", "lantern_se_drenched", 4f,
                delegate(SE_Stats se) { se.m_speedModifier = -0.5f; });
            // Eight seconds, matching the 8 that Ward adds to _wardUntil, so Bits reports the ward
            // about as long as it sits on the holder.
            _ward = LanternKit.Status("MP_LanternRing_DeepWard", "lantern_se_deepward", 8f,
                delegate(SE_Stats se)
                {
                    // Fire, cold, poison and lightning cannot reach them.
                    se.m_mods = LanternKit.Mods(HitData.DamageModifier.Immune,
                        HitData.DamageType.Fire, HitData.DamageType.Frost,
                        HitData.DamageType.Poison, HitData.DamageType.Lightning);
                });
            _warmth = LanternKit.Status("MP_LanternRing_AegirsBrew", "lantern_se_aegirsbrew", 6f,
                delegate(SE_Stats se)
                {
                    // Thirty health over six seconds in one-second steps, handed on by Mend's
                    // heal.
                    se.m_healthOverTime = 30f;
                    se.m_healthOverTimeDuration = 6f;
                    se.m_healthOverTimeInterval = 1f;
                });

            Passive = LanternKit.Status("MP_LanternRing_AegirPassive", "lantern_se_aegirpassive", 3f,
                delegate(SE_Stats se)
                {
                    // Three seconds of cheaper, faster swimming and frost resistance.
                    se.m_swimStaminaUseModifier = -0.6f;
                    se.m_swimSpeedModifier = 0.5f;
                    se.m_mods = LanternKit.Mods(HitData.DamageModifier.Resistant,
                        HitData.DamageType.Frost);
                });

            LanternPowers.Add(Colour, 0, new LanternPower
            {
                Id = "blue_wave",
                Cost = 3f,
                Rest = 0.4f,
                Cast = Ray,
            });

            // The tide alone sets Charged and supplies Hold and Release beside Cast. All three
            // share the one Lance windup.
            LanternPowers.Add(Colour, 1, new LanternPower
            {
                Id = "blue_tide",
                Cost = 20f,
                Rest = 8f,
                Cast = LanceStart,
                Hold = LanceHold,
                Release = LanceRelease,
                Charged = true,
            });

            LanternPowers.Add(Colour, 2, new LanternPower
            {
                Id = "blue_undertow",
                Cost = 14f,
                Rest = 9f,
                Cast = Undertow,
            });

            LanternPowers.Add(Colour, 3, new LanternPower
            {
                Id = "blue_surf",
                Cost = 10f,
                Rest = 4f,
                Cast = Leap,
            });

            // Lasting is set on four powers: this one, the disc, the flood and the whirlpool.
            LanternPowers.Add(Colour, 4, new LanternPower
            {
                Id = "blue_ward",
                Lasting = true,
                Cost = 18f,
                Rest = 25f,
                Cast = Ward,
            });

            LanternPowers.Add(Colour, 5, new LanternPower
            {
                Id = "blue_net",
                Cost = 20f,
                Rest = 22f,
                Cast = Dazzle,
            });

            LanternPowers.Add(Colour, 6, new LanternPower
            {
                Id = "blue_daughters",
                Lasting = true,
                Cost = 30f,
                Rest = 40f,
                Cast = Disc,
            });

            LanternPowers.Add(Colour, 7, new LanternPower
            {
                Id = "blue_brew",
                Cost = 25f,
                Rest = 20f,
                Cast = Mend,
            });

            // Slot 10 is registered ahead of slots 8 and 9.
            LanternPowers.Add(Colour, 10, new LanternPower
            {
                Id = "blue_flood",
                Lasting = true,
                Cost = 60f,
                Rest = 120f,
                Cast = Flood,
            });

            LanternPowers.Add(Colour, 8, new LanternPower
            {
                Id = "blue_whirlpool",
                Lasting = true,
                Cost = 18f,
                Rest = 14f,
                Cast = Whirlpool,
            });

            LanternPowers.Add(Colour, 9, new LanternPower
            {
                Id = "blue_kraken",
                Cost = 20f,
                Rest = 10f,
                Cast = Kraken,
            });

            LanternPowers.AddShow(FxWhirlpool, ShowWhirlpool);
            LanternPowers.AddShow(FxKraken, ShowKraken);

            // Bits turns the disc and ward end times into flags.
            LanternPowers.AddBits(Bits);
            LanternPowers.SelfLasting.Add(_ward);

            // Zeroing both end times makes Bits drop its flags and stops Tick on its next call.
            LanternPowers.Resets.Add(delegate { _discUntil = 0; _wardUntil = 0; });
            LanternPowers.AddTick(Tick);

            LanternPowers.AddShow(FxRay, ShowRay);
            LanternPowers.AddShow(FxLance, ShowLance);
            LanternPowers.AddShow(FxFlare, ShowFlare);
            LanternPowers.AddShow(FxLeap, ShowLeap);
            LanternPowers.AddShow(FxWard, ShowWard);
            LanternPowers.AddShow(FxDazzle, ShowDazzle);
            LanternPowers.AddShow(FxMend, ShowMend);
            LanternPowers.AddShow(FxField, ShowField);
            LanternPowers.AddShow(FxFlareEnd, ShowFlareEnd);
            LanternPowers.AddShow(FxDisc, ShowDisc);
            LanternPowers.AddShow(FxSoak, ShowSoak);
            LanternPowers.AddShow(FxSplash, ShowSplash);
            LanternPowers.AddShow(FxDrag, ShowDrag);
        }

        /// <summary>
        /// Reads a Character's m_body rigid body. The accessor itself can be null, which Leap
        /// checks before calling it.
        /// </summary>
        static readonly AccessTools.FieldRef<Character, UnityEngine.Rigidbody> BodyOf =
            SafeAccess.FieldRef<Character, UnityEngine.Rigidbody>("m_body");

        // What the Depths' Ward washes off the holder.
        static readonly int[] Ills = new int[]
        {
            StringExtensionMethods.GetStableHashCode("Burning"),
            StringExtensionMethods.GetStableHashCode("Frost"),
            StringExtensionMethods.GetStableHashCode("Poison"),
            StringExtensionMethods.GetStableHashCode("Wet"),
            StringExtensionMethods.GetStableHashCode("Smoked"),
            StringExtensionMethods.GetStableHashCode("Tared"),
        };

        /// <summary>Where the disc hangs: over the holder's head.</summary>
        internal static UnityEngine.Vector3 DiscAt(Player player)
        {
            // 3.1 units above the holder's root. A null player gives the origin instead of
            // throwing.
            return player == null ? UnityEngine.Vector3.zero : player.transform.position + UnityEngine.Vector3.up * 3.1f;
        }

        /// <summary>
        /// The Whirlpool. It opens where the holder aims and for some six
        /// seconds drags the foes in it round and inward, drenching them.
        /// </summary>
        static bool Whirlpool(Player player)
        {
            // The centre is fixed at cast time, so the pool stays put while the holder moves.
            // Every pulse closure reuses it and the captured player.
            UnityEngine.Vector3 centre = LanternConstructs.Aimed(player, 20f);
            LanternPowers.Pose(player, 5);
            LanternPowers.Fx(FxWhirlpool, Colour, centre, new UnityEngine.Vector3(5.5f, 6f, 0f));

            // Twelve pulses at 0.3 + 0.5i seconds (0.3, 0.8, ..., 5.8), so the last lands 5.8
            // seconds after the cast.
            for (int i = 0; i < 12; i++)
            {
                LanternConstructs.AfterLasting(0.3f + i * 0.5f, delegate
                {
                    // Foes are found again on each pulse, so one that enters the 7.5 radius late
                    // is caught, and one that has left is spared.
                    foreach (Character foe in LanternKit.Foes(player, centre, 7.5f))
                    {
                        UnityEngine.Vector3 inward = centre - foe.transform.position;
                        inward.y = 0;
                        // round is the flat tangent. For inward (1,0,0), Cross(up, inward) gives
                        // (0,0,-1), and the direction below becomes (1,0,-1)/√2, at 45 degrees
                        // between in and round.
                        UnityEngine.Vector3 round = UnityEngine.Vector3.Cross(UnityEngine.Vector3.up, inward.normalized);
                        // Bosses get 0 as the last Blow argument and every other foe gets 35; the
                        // damage is the same for all.
                        HitData hit = LanternPowers.Blow(player, foe, centre,
                            LanternKit.Damage(4f, 0, 0, 0, 6f, 0, 0, 0), foe.IsBoss() ? 0 : 35f);
                        // A foe within 0.1 of the centre has no usable inward direction, so it is
                        // hit downward instead of normalising a near-zero vector.
                        hit.m_dir = inward.sqrMagnitude < 0.01f ? UnityEngine.Vector3.down : (inward.normalized + round).normalized;
                        hit.m_staggerMultiplier = 0.3f;
                        foe.Damage(hit);
                        LanternKit.Give(foe, _blind);
                    }
                });
            }
            return true;
        }

        /// <summary>
        /// The Kraken. Foes around the aimed spot are dragged towards it,
        /// then the spot erupts and throws up whoever stands on it.
        /// </summary>
        static bool Kraken(Player player)
        {
            // The drag happens at once and the eruption 0.6 seconds later, both at this one fixed
            // spot.
            UnityEngine.Vector3 at = LanternConstructs.Aimed(player, 22f);
            LanternPowers.Pose(player, 2);
            // A zero size has y under 0.5, so ShowKraken plays the rising tentacles. The later Fx
            // call with (4,1) plays the eruption under the same id.
            LanternPowers.Fx(FxKraken, Colour, at, UnityEngine.Vector3.zero);

            foreach (Character foe in LanternKit.Foes(player, at, 7f))
            {
                UnityEngine.Vector3 away = at - foe.transform.position;
                away.y = 0;
                // Bosses are never dragged. Foes closer than 1.5 on the flat are left in place,
                // which also keeps away.normalized clear of a near-zero vector.
                if (foe.IsBoss() || away.magnitude < 1.5f)
                {
                    continue;
                }

                HitData drag = LanternPowers.Blow(player, foe, at,
                    LanternKit.Damage(0, 0, 0, 0, 4f, 0, 0, 0), 55f);
                drag.m_dir = away.normalized;
                drag.m_staggerMultiplier = 1f;
                foe.Damage(drag);
                // Starts one unit above the spot and ends at the foe's centre, which ShowDrag
                // takes as from and to.
                LanternPowers.Fx(FxDrag, Colour, at + UnityEngine.Vector3.up, foe.GetCenterPoint());
            }

            LanternConstructs.After(0.6f, delegate
            {
                // Only foes within 4 when the delay fires are thrown straight up and drenched, and
                // bosses are not excluded here.
                foreach (Character foe in LanternKit.Foes(player, at, 4f))
                {
                    HitData hit = LanternPowers.Blow(player, foe, at,
                        LanternKit.Damage(80f, 0, 0, 0, 20f, 0, 0, 0), 110f);
                    hit.m_dir = UnityEngine.Vector3.up;
                    hit.m_staggerMultiplier = 4f;
                    foe.Damage(hit);
                    LanternKit.Give(foe, _blind);
                }
                LanternPowers.Fx(FxKraken, Colour, at, new UnityEngine.Vector3(4f, 1f, 0f));
            });
            return true;
        }

        /// <summary>
        /// size.x and size.y arrive as Whirlpool's 5.5 and 6 and go straight to LanternShow.Field.
        /// </summary>
        static void ShowWhirlpool(int colour, UnityEngine.Vector3 at, UnityEngine.Vector3 size)
        {
            UnityEngine.Color tone = LanternRing.Tone(colour);
            LanternShow.Field(at, tone, size.x, size.y, 8f, -0.3f, "vfx_serpent_watersurface");
            LanternLooks.Burst("fx_WaterImpact_Big", at, tone, 1.2f, false);
            LanternLooks.Sound("SFX_sink_water", at, false);
        }

        /// <summary>The tentacles rising (size.y under a half), or the eruption.</summary>
        static void ShowKraken(int colour, UnityEngine.Vector3 at, UnityEngine.Vector3 size)
        {
            UnityEngine.Color tone = LanternRing.Tone(colour);
            // Both Kraken calls share one id, so size.y is the only switch between tentacles and
            // eruption.
            if (size.y < 0.5f)
            {
                for (int i = 0; i < 5; i++)
                {
                    // Five spires 72 degrees apart on a circle of 2.4. For i = 1 the angle is
                    // 1.257 rad, giving an offset of about (0.74, 0, 2.28).
                    float angle = i * UnityEngine.Mathf.PI * 2f / 5f;
                    UnityEngine.Vector3 spot = at + new UnityEngine.Vector3(
                        UnityEngine.Mathf.Cos(angle), 0, UnityEngine.Mathf.Sin(angle)) * 2.4f;
                    // Each spire rises from the ground under its spot, not from the aimed height.
                    LanternSpire.Raise(LanternConstructs.Ground(spot), tone, 4.5f);
                }
                LanternLooks.Burst("vfx_serpent_attack_trigger", at, tone, 1.6f, false);
                LanternLooks.Sound("sfx_serpent_alerted", at, false);
            }
            else
            {
                // size.x is 4 from Kraken, the same as the eruption's hit radius.
                LanternShow.Nova(at, tone, size.x, "fx_WaterImpact_Big", "sfx_serpent_attack_hit", 1.6f);
                LanternLooks.Burst("vfx_WaterImpact_VikingShip", at, tone, 1.4f, false);
                LanternLooks.Impact(at, tone, 1.2f);
            }
        }

        /// <summary>A drenched foe struck by the wave.</summary>
        static void ShowSoak(int colour, UnityEngine.Vector3 at, UnityEngine.Vector3 unused)
        {
            UnityEngine.Color tone = LanternRing.Tone(colour);
            LanternLooks.Burst("vfx_watersplash_bathtub", at, tone, 1f, false);
            LanternWave.Ring(at, tone, 1.4f, 0.3f);
        }

        /// <summary>The splash where the surf leap takes off.</summary>
        static void ShowSplash(int colour, UnityEngine.Vector3 at, UnityEngine.Vector3 size)
        {
            UnityEngine.Color tone = LanternRing.Tone(colour);
            // The ring radius is size.x but never under 1. Leap sends 3.5, its hit radius.
            LanternWave.Ring(at + UnityEngine.Vector3.up * 0.1f, tone, UnityEngine.Mathf.Max(1f, size.x), 0.4f);
            LanternLooks.Burst("fx_WaterImpact_Big", at, tone, 0.8f, false);
            LanternLooks.Sound("sfx_ship_waterimpact", at, false);
        }

        /// <summary>The kraken's drag: the tide's colour between the two.</summary>
        static void ShowDrag(int colour, UnityEngine.Vector3 from, UnityEngine.Vector3 to)
        {
            UnityEngine.Color tone = LanternRing.Tone(colour);
            LanternFlash.Line(from, to, tone, 0.25f, 0.45f, false);
            LanternLooks.Burst("vfx_watersplash_bathtub", to, tone, 0.8f, false);
        }

        // ---- the cast ----------------------------------------------------

        static int Bits(Player player)
        {
            // Two separate bits, 2^20 for the disc and 2^21 for the ward, so both can be set at
            // once. The player argument is not read.
            int bits = 0;
            if (UnityEngine.Time.time < _discUntil) bits |= 1048576;
            if (UnityEngine.Time.time < _wardUntil) bits |= 2097152;
            return bits;
        }

        static void Tick(Player player)
        {
            // Does nothing unless the disc still lasts and its next tick is due.
            if (UnityEngine.Time.time >= _discUntil || UnityEngine.Time.time < _discNext) return;
            // Ticks are spaced at least 1.5 seconds apart. With the first due 0.8 seconds after
            // Disc and an 18-second life, there are at most twelve (0.8, 2.3, ..., 17.3).
            _discNext = UnityEngine.Time.time + 1.5f;

            // Ends the disc early when the holder is dead or no longer wears a ring.
            if (player.IsDead() || LanternRing.WornRing(player) == null)
            {
                _discUntil = 0;
                return;
            }

            UnityEngine.Vector3 at = DiscAt(player);
            // Heals around the holder's feet, not around the disc.
            LanternKit.Heal(player, player.transform.position, 10f, 6f, null);

            // And a strike on the nearest foe the disc can see.
            Character near = null;
            // 225 is 15 squared, the search radius, so squared distances pick the nearest foe.
            // With foes at 10 and 12, best drops to 100, then 144 >= 100 is skipped.
            float best = 225f;
            foreach (Character foe in LanternKit.Foes(player, at, 15f))
            {
                float d = (foe.GetCenterPoint() - at).sqrMagnitude;
                // A foe hidden behind solid geometry is skipped without lowering best, so a nearer
                // hidden foe never shadows a farther visible one.
                if (d >= best || UnityEngine.Physics.Linecast(at, foe.GetCenterPoint(), LanternConstructs.SolidMask,
                    UnityEngine.QueryTriggerInteraction.Ignore))
                {
                    continue;
                }
                best = d;
                near = foe;
            }
            if (near != null)
            {
                // Struck from the disc's position, and the ray show is drawn from there.
                LanternKit.Strike(player, near, at, LanternKit.Damage(6f, 0, 0, 0, 12f, 0, 0, 0), 8f, 1f);
                LanternPowers.Fx(FxRay, Colour, at, near.GetCenterPoint());
            }
        }

        /// <summary>
        /// Wave. While flying it casts two at once, one above the other.
        /// </summary>
        static bool Ray(Player player)
        {
            // The hand is read once. When flying, the second volley starts 0.8 higher.
            UnityEngine.Vector3 hand = LanternConstructs.Hand(player);
            bool flying = LanternRing.Flying;
            // Flying doubles the volleys but lowers the fifth damage component from 12 to 9, so
            // two hits give 18 where one ground hit gives 12.
            int volleys = flying ? 2 : 1;

            for (int v = 0; v < volleys; v++)
            {
                UnityEngine.Vector3 start = flying ? hand + UnityEngine.Vector3.up * (0.8f * v) : hand;
                UnityEngine.Vector3 aim = LanternConstructs.Aim(player);
                Character target;
                // The end point is drawn by the ray show below whether or not a target was found.
                UnityEngine.Vector3 end = LanternKit.End(player, start, aim, 45f, out target);
                // Only targets that LegendPowers.Foe accepts are struck.
                if (target != null && LegendPowers.Foe(player, target))
                {
                    // Striking a drenched foe lands far harder.
                    bool wet = LanternKit.Has(target, _blind);
                    // Drenched multiplies the fifth component by 1.8 and raises the next argument
                    // from 14 to 30. On the ground 12 becomes 21.6; in flight 9 becomes 16.2 per
                    // volley.
                    LanternKit.Strike(player, target, start,
                        LanternKit.Damage(6f, 0, 0, 0, (flying ? 9f : 12f) * (wet ? 1.8f : 1f), 0, 0, 0),
                        wet ? 30f : 14f, 1f);
                    if (wet)
                    {
                        LanternPowers.Fx(FxSoak, Colour, target.GetCenterPoint(), UnityEngine.Vector3.zero);
                    }
                }
                LanternPowers.Fx(FxRay, Colour, start, end);
            }
            LanternPowers.Pose(player, 10);
            return true;
        }

        /// <summary>
        /// Windup state shared by the three tide callbacks. It is static, so the class has only
        /// one.
        /// </summary>
        static readonly LanternWindup Lance = new LanternWindup();

        static bool LanceStart(Player player)
        {
            Lance.Start();
            LanternPowers.Pose(player, 11);
            return true;
        }

        static bool LanceHold(Player player, float dt)
        {
            // The same 1.4 is passed to Release.
            return Lance.Hold(player, 1.4f, 2.6f, Tone);
        }

        /// <summary>
        /// Tide, loosed. The beam stops on the first wall it strikes, and
        /// the more the ring was charged, the wider and harder it hits.
        /// </summary>
        static void LanceRelease(Player player)
        {
            // A negative charge skips the beam entirely: no hit, pose or show.
            float charge = Lance.Release(1.4f);
            if (charge < 0)
            {
                return;
            }

            UnityEngine.Vector3 start = LanternConstructs.Hand(player);
            UnityEngine.Vector3 aim = LanternConstructs.Aim(player);
            UnityEngine.Vector3 end = start + aim * 32f;
            UnityEngine.RaycastHit wall;
            // The length handed to LanternKit.Line is cut to the first solid hit within 32.
            if (UnityEngine.Physics.Raycast(start, aim, out wall, 32f,
                LanternConstructs.SolidMask, UnityEngine.QueryTriggerInteraction.Ignore))
            {
                end = wall.point;
            }

            // Charge is the weight for Mathf.Lerp, which clamps it to 0..1. At 0.5 the width is
            // 1.1, the third and fifth damage components are 47.5 and 60, and the next argument is
            // 80.
            LanternKit.Line(player, start, aim, UnityEngine.Vector3.Distance(start, end),
                UnityEngine.Mathf.Lerp(0.8f, 1.4f, charge),
                LanternKit.Damage(0, 0, UnityEngine.Mathf.Lerp(25f, 70f, charge), 0,
                    UnityEngine.Mathf.Lerp(30f, 90f, charge), 0, 0, 0),
                UnityEngine.Mathf.Lerp(40f, 120f, charge), 2.5f, _blind);
            LanternPowers.Pose(player, 5);
            LanternPowers.Fx(FxLance, Colour, start, end + UnityEngine.Vector3.up * 0.0001f * charge);
        }

        /// <summary>The riptide: the foes around are pulled in and drenched.</summary>
        static bool Undertow(Player player)
        {
            // Centred on the holder's feet with radius 9, which is also the size sent to
            // ShowFlare.
            UnityEngine.Vector3 feet = player.transform.position;
            foreach (Character foe in LanternKit.Foes(player, feet, 9f))
            {
                UnityEngine.Vector3 inward = feet - foe.transform.position;
                inward.y = 0;
                HitData hit = LanternPowers.Blow(player, foe, feet,
                    LanternKit.Damage(12f, 0, 0, 0, 22f, 0, 0, 0), foe.IsBoss() ? 0 : 70f);
                // A foe standing at the feet has no inward direction, so it is hit upward instead.
                hit.m_dir = inward.sqrMagnitude < 0.01f ? UnityEngine.Vector3.up : inward.normalized;
                hit.m_staggerMultiplier = 2f;
                foe.Damage(hit);
                LanternKit.Give(foe, _blind);
            }
            LanternPowers.Pose(player, 7);
            LanternPowers.Fx(FxFlare, Colour, feet, new UnityEngine.Vector3(9f, 0, 0));
            return true;
        }

        static bool Leap(Player player)
        {
            // If the body accessor or this player's body is missing, the leap returns false before
            // any hit or jump.
            if (BodyOf == null || BodyOf(player) == null)
            {
                return false;
            }
            UnityEngine.Vector3 forward = LanternConstructs.Flat(player);
            UnityEngine.Vector3 from = player.transform.position;

            // Everything around on the way up.
            foreach (Character foe in LanternKit.Foes(player, from, 3.5f))
            {
                HitData hit = LanternPowers.Blow(player, foe, from,
                    LanternKit.Damage(10f, 0, 0, 0, 6f, 0, 0, 0), foe.IsBoss() ? 0 : 70f);
                hit.m_staggerMultiplier = 1.5f;
                foe.Damage(hit);
                LanternKit.Give(foe, _blind);
            }

            // The hits and the splash come before the jump, so they use the take-off point.
            LanternPowers.Fx(FxSplash, Colour, from, new UnityEngine.Vector3(3.5f, 0, 0));
            // Launches 11 forward along the flat facing and 14 up, with LandSoft called straight
            // after.
            player.ForceJump(forward * 11f + UnityEngine.Vector3.up * 14f, false);
            LanternRing.LandSoft();
            LanternPowers.Pose(player, 8);
            // forward goes as the show's second vector, which ShowLeap does not read.
            LanternPowers.Fx(FxLeap, Colour, player.transform.position, forward);
            return true;
        }

        /// <summary>The Depths' Ward: over the holder and his allies near him, for eight seconds.</summary>
        static bool Ward(Player player)
        {
            // The holder's ills are washed off him.
            foreach (Character ally in LanternKit.Friends(player, player.transform.position, 10f))
            {
                // Only the holder has Ills removed, and only when his SEMan exists; that check
                // does not guard the Give below, which every ally in range receives. The holder is
                // treated only if Friends returns him.
                SEMan men = ally.GetSEMan();
                if (men != null && ally == player)
                {
                    foreach (int hash in Ills)
                    {
                        men.RemoveStatusEffect(hash, true);
                    }
                }
                // The ward goes on him and his allies alike.
                LanternKit.Give(ally, _ward);
            }
            // Set after the loop whoever was warded, so Bits reports the ward even if Friends
            // found no one.
            _wardUntil = UnityEngine.Time.time + 8f;

            LanternPowers.Pose(player, 8);
            LanternPowers.Fx(FxWard, Colour, player.GetCenterPoint(), new UnityEngine.Vector3(10f, 0, 0));
            return true;
        }

        /// <summary>The Last Net.</summary>
        static bool Dazzle(Player player)
        {
            UnityEngine.Vector3 at = player.transform.position;
            foreach (Character foe in LanternKit.Foes(player, at, 12f))
            {
                // Non-bosses are dazzled; bosses are only drenched.
                if (!foe.IsBoss())
                {
                    LanternKit.Give(foe, LanternKit.Dazzled);
                }
                else
                {
                    LanternKit.Give(foe, _blind);
                }
            }
            LanternPowers.Pose(player, 8);
            LanternPowers.Fx(FxDazzle, Colour, at + UnityEngine.Vector3.up * 2f, new UnityEngine.Vector3(12f, 0, 0));
            return true;
        }

        static bool Disc(Player player)
        {
            // Casting again while the disc lasts restarts both the 18 seconds and the 0.8-second
            // wait for the first tick.
            _discUntil = UnityEngine.Time.time + 18f;
            _discNext = UnityEngine.Time.time + 0.8f;
            LanternPowers.Pose(player, 6);
            LanternPowers.Fx(FxDisc, Colour, DiscAt(player), UnityEngine.Vector3.zero);
            return true;
        }

        static bool Mend(Player player)
        {
            // Passes the brew effect to the heal, then fills stamina to full by adding the whole
            // maximum.
            LanternKit.Heal(player, player.transform.position, 12f, 45f, _warmth);
            player.AddStamina(player.GetMaxStamina());
            LanternPowers.Pose(player, 8);
            LanternPowers.Fx(FxMend, Colour, player.transform.position, new UnityEngine.Vector3(12f, 0, 0));
            return true;
        }

        /// <summary>The Lord's Flood.</summary>
        static bool Flood(Player player)
        {
            // The centre is fixed at the holder's position when the flood is cast.
            UnityEngine.Vector3 centre = player.transform.position;
            LanternPowers.Pose(player, 12);
            // (12,10) reaches ShowField as radius 12 and a dome life of 10 seconds, matching the
            // span of the pulses.
            LanternPowers.Fx(FxField, Colour, centre, new UnityEngine.Vector3(12f, 10f, 0f));
            // Ten pulses at 0.5, 1.5, ..., 9.5 seconds, each healing and hitting within 12 and
            // drenching.
            for (int i = 0; i < 10; i++)
            {
                LanternConstructs.AfterLasting(0.5f + i, delegate
                {
                    LanternKit.Heal(player, centre, 12f, 12f, null);
                    LanternKit.Area(player, centre, 12f, LanternKit.Damage(5f, 0, 0, 0, 15f, 0, 0, 0), 0, 0.3f, _blind);
                });
            }
            // The finale at 10.5 seconds reaches 14, beyond the pulses' 12, and dazzles each
            // non-boss it strikes.
            LanternConstructs.AfterLasting(10.5f, delegate
            {
                foreach (Character foe in LanternKit.Foes(player, centre, 14f))
                {
                    LanternKit.Strike(player, foe, centre,
                        LanternKit.Damage(70f, 0, 0, 0, 90f, 0, 0, 0), 160f, 4f);
                    if (!foe.IsBoss())
                    {
                        LanternKit.Give(foe, LanternKit.Dazzled);
                    }
                }
                LanternPowers.Fx(FxFlareEnd, Colour, centre, new UnityEngine.Vector3(12f, 0, 0));
            });
            return true;
        }

        // ---- the shows ---------------------------------------------------

        static void ShowRay(int colour, UnityEngine.Vector3 from, UnityEngine.Vector3 to)
        {
            UnityEngine.Color tone = LanternRing.Tone(colour);
            LanternShow.Shot(from, to, tone, 0.9f, "fx_WaterImpact_Big", "sfx_bonemaw_serpent_spit");
            LanternLooks.Burst("vfx_watersplash_bathtub", to, tone, 0.8f, false);
        }

        static void ShowLance(int colour, UnityEngine.Vector3 from, UnityEngine.Vector3 to)
        {
            UnityEngine.Color tone = LanternRing.Tone(colour);
            // A wide tinted line with a narrower one over it, mixed 70 percent toward white.
            LanternFlash.Line(from, to, tone, 0.9f, 0.5f, false);
            LanternFlash.Line(from, to, UnityEngine.Color.Lerp(tone, UnityEngine.Color.white, 0.7f), 0.35f, 0.4f, false);
            LanternLooks.Burst("fx_WaterImpact_Big", to, tone, 1.6f, false);
            LanternLooks.Burst("vfx_WaterImpact_VikingShip", to, tone, 1f, false);
            LanternLooks.Sound("sfx_ship_waterimpact", from, false);
            LanternLooks.Sound("sfx_serpent_attack", to, false);
            LanternLooks.Flash(from, tone, 10f, 2.5f, 0.4f);
            LanternLooks.Flash(to, tone, 10f, 2.5f, 0.5f);
            LanternLooks.Shake(from, 25f, 1f);
            LanternLooks.Scorch(to, tone, 1.4f, 4f);
        }

        static void ShowFlare(int colour, UnityEngine.Vector3 at, UnityEngine.Vector3 size)
        {
            UnityEngine.Color tone = LanternRing.Tone(colour);
            LanternShow.Nova(at, tone, size.x, "vfx_serpent_watersurface", "sfx_serpent_attack_trigger", 0.7f);
            LanternLooks.Burst("vfx_WaterImpact_Karve", at, tone, 1.4f, false);
            LanternLooks.Sound("sfx_land_water", at, false);
            // Ring at half of size.x: 4.5 for Undertow's 9.
            LanternWave.Ring(at + UnityEngine.Vector3.up * 0.3f, tone, size.x * 0.5f, 0.8f);
        }

        static void ShowLeap(int colour, UnityEngine.Vector3 at, UnityEngine.Vector3 way)
        {
            UnityEngine.Color tone = LanternRing.Tone(colour);
            LanternLooks.Burst("vfx_watersplash_longship", at, tone, 1.2f, false);
            LanternLooks.Burst("fx_land_water", at, tone, 1f, false);
            LanternLooks.Sound("sfx_ship_waterimpact", at, false);
            LanternWave.Ring(at + UnityEngine.Vector3.up * 0.1f, tone, 2.5f, 0.35f);
        }

        static void ShowWard(int colour, UnityEngine.Vector3 at, UnityEngine.Vector3 size)
        {
            UnityEngine.Color tone = LanternRing.Tone(colour);
            LanternLooks.Burst("fx_DvergerMage_Support_start", at, tone, 0.8f, false);
            LanternLooks.Burst("vfx_watersplash_bathtub", at, tone, 1.4f, false);
            LanternLooks.Sound("sfx_footstep_water", at, false);
            // Ring one unit below the centre point, radius size.x: 10 from Ward.
            LanternWave.Ring(at - UnityEngine.Vector3.up, tone, size.x, 0.5f);
        }

        static void ShowDazzle(int colour, UnityEngine.Vector3 at, UnityEngine.Vector3 size)
        {
            UnityEngine.Color tone = LanternRing.Tone(colour);
            // Dazzle's point is 2 above the feet, so subtracting 1.8 puts the splashes 0.2 above
            // the ground.
            LanternLooks.Burst("vfx_serpent_watersurface", at - UnityEngine.Vector3.up * 1.8f, tone, 1.6f, false);
            LanternLooks.Burst("fx_WaterImpact_Big", at - UnityEngine.Vector3.up * 1.8f, tone, 1.2f, false);
            LanternLooks.Sound("sfx_serpent_taunt", at, false);
            LanternLooks.Flash(at, tone, size.x * 2f, 4f, 0.6f);
            LanternWave.Ring(at - UnityEngine.Vector3.up * 1.8f, tone, size.x, 0.6f);
            LanternWave.Ring(at, tone, size.x * 0.6f, 0.4f);
        }

        static void ShowMend(int colour, UnityEngine.Vector3 at, UnityEngine.Vector3 size)
        {
            UnityEngine.Color tone = LanternRing.Tone(colour);
            LanternLooks.Burst("vfx_MeadSplash", at + UnityEngine.Vector3.up, tone, 1.4f, false);
            LanternLooks.Burst("vfx_Potion_health_medium", at + UnityEngine.Vector3.up, tone, 1.2f, false);
            LanternLooks.Sound("sfx_greydwarf_shaman_heal", at, false);
            // Laid at half of size.x: 6 for Mend's 12.
            LanternField.Lay(at, tone, size.x * 0.5f, 1.4f, 2f, 0.6f);
        }

        static void ShowField(int colour, UnityEngine.Vector3 at, UnityEngine.Vector3 size)
        {
            UnityEngine.Color tone = LanternRing.Tone(colour);
            // The radius is at least 2 and the Field height at least 1, while the dome gets size.y
            // unclamped as its life.
            float radius = UnityEngine.Mathf.Max(2f, size.x);
            LanternShow.Field(at, tone, radius, UnityEngine.Mathf.Max(1f, size.y), 4f, 0.8f, "vfx_serpent_watersurface");
            LanternSunDome.Show(at, tone, radius, size.y);
            LanternPillar.Raise(at, tone);
            LanternLooks.Burst("vfx_WaterImpact_VikingShip", at, tone, 2f, false);
            LanternLooks.Sound("sfx_serpent_taunt", at, false);
            LanternLooks.Sound("sfx_ship_waterimpact", at, false);
            LanternLooks.Flash(at + UnityEngine.Vector3.up * 5f, tone, 14f, 2.5f, 0.6f);
        }

        static void ShowFlareEnd(int colour, UnityEngine.Vector3 at, UnityEngine.Vector3 size)
        {
            UnityEngine.Color tone = LanternRing.Tone(colour);
            LanternShow.Nova(at, tone, size.x, "fx_WaterImpact_Big", "sfx_ship_waterimpact", 2f);
            LanternLooks.Burst("vfx_WaterImpact_VikingShip", at, tone, 2.4f, false);
            LanternLooks.Burst("vfx_watersplash_longship", at, tone, 2f, false);
            LanternLooks.Sound("sfx_serpent_attack", at, false);
            LanternLooks.Flash(at + UnityEngine.Vector3.up * 6f, tone, 14f, 2.5f, 0.6f);
            // Scorch radius follows size.x: 12 from the flood's finale.
            LanternLooks.Scorch(at, tone, size.x, 6f);
        }

        static void ShowDisc(int colour, UnityEngine.Vector3 at, UnityEngine.Vector3 unused)
        {
            UnityEngine.Color tone = LanternRing.Tone(colour);
            LanternLooks.Burst("vfx_watersplash_bathtub", at, tone, 1f, false);
            LanternLooks.Sound("sfx_footstep_water", at, false);
            // A small ring marking the disc appearing over the holder's head.
            LanternWave.Ring(at, tone, 1.6f, 0.4f);
        }
    }

    /// <summary>
    /// A glowing dome girded by three rings, growing and then gone once
    /// its life is over.
    /// </summary>
    internal static class LanternSunDome
    {
        internal static void Show(UnityEngine.Vector3 at, UnityEngine.Color tone, float radius, float life)
        {
            // Builds nothing when BossFx.NoScreen is true.
            if (BossFx.NoScreen()) return;
            UnityEngine.GameObject dome = new UnityEngine.GameObject("MP_LanternDomeShow");
            dome.transform.position = at;
            // Unity's primitive sphere is one unit across, so scaling by radius*2 gives the
            // requested radius.
            LanternLooks.Part(dome.transform, LanternLooks.Primitive(UnityEngine.PrimitiveType.Sphere),
                LanternLooks.Glow(tone, 0.16f), UnityEngine.Vector3.zero, UnityEngine.Quaternion.identity,
                UnityEngine.Vector3.one * (radius * 2f));
            for (int i = 0; i < 3; i++)
            {
                // Three rings tipped 90 degrees on x and turned 0, 60 and 120 degrees about y.
                LanternLooks.Part(dome.transform, LanternLooks.Torus(0.5f, 0.008f, 48, 6),
                    LanternLooks.Glow(tone, 0.7f), UnityEngine.Vector3.zero,
                    UnityEngine.Quaternion.Euler(90f, i * 60f, 0), UnityEngine.Vector3.one * (radius * 2f));
            }
            dome.AddComponent<LanternGrow>();
            // Life is at least 0.5. It is set right after AddComponent, when Awake has already
            // stamped the birth time and before the first Update.
            dome.AddComponent<LanternExpire>().Life = UnityEngine.Mathf.Max(0.5f, life);
        }
    }

    /// <summary>Destroys its object once its life is over.</summary>
    internal sealed class LanternExpire : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Seconds after Awake; the default of 1 applies if nothing sets it.
        /// </summary>
        internal float Life = 1f;
        float _born;

        void Awake() { _born = UnityEngine.Time.time; }

        void Update()
        {
            // Strict comparison, so the object is destroyed on the first frame past its life.
            if (UnityEngine.Time.time - _born > Life)
            {
                UnityEngine.Object.Destroy(gameObject);
            }
        }
    }
}
