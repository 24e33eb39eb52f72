/*
 * Defines the eleven powers of ring colour 5, in slots 0 to 10, and registers each with
 * LanternPowers together with the two status effects, the dash mover, the status bit source and
 * the visual handlers keyed by effect number. Each cast does its gameplay work (strikes, areas,
 * summons, timed follow-ups) and then calls LanternPowers.Fx with an effect number and two
 * vectors, which the matching Show method reads as an endpoint, a direction or a size. Shared
 * static state links the calls: Chariot sets the dash window and direction that Ride reads on
 * every tick, Ridden keeps one dash from hitting a foe twice, and Shell sets the expiry that Bits
 * reports. Casts return false when no target is found or nothing could be summoned.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
namespace CysaRa.Content
{
    internal static class LanternFreyja
    {
        /// <summary>
        /// Colour index for this set of powers: it selects Tone from LanternRing.Tones and is
        /// passed with every Fx call so the handlers can tint their visuals.
        /// </summary>
        internal const int Colour = 5;
        /// <summary>
        /// Effect numbers that Register maps to the Show methods below. Some casts pass the same
        /// numbers as literals (601 to 605), and 610 to 612 are used only as literals.
        /// </summary>
        private const int FxSpark = 601;
        private const int FxNecklace = 602;
        private const int FxStorm = 603;
        private const int FxFalcon = 604;
        private const int FxShell = 605;
        private const int FxCharm = 606;
        private const int FxEinherjar = 607;
        private const int FxFolkvangr = 608;
        private const int FxGust = 613;
        private const int FxShatter = 614;
        /// <summary>
        /// Max-health caps. Charm refuses targets above 1000, and Folkvangr charms foes at or below
        /// 1500 and strikes the rest.
        /// </summary>
        private const float CharmMost = 1000f;
        private const float GreatCharmMost = 1500f;
        /// <summary>
        /// Accessor for the character's m_body rigidbody. Falcon checks it and does nothing when
        /// either the accessor or the body is null.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Rigidbody> BodyOf = SafeAccess.FieldRef<Character, Rigidbody>("m_body");
        /// <summary>
        /// A single shared windup serves the charged necklace power, so Start, Hold and Release all
        /// act on the same charge state.
        /// </summary>
        private static readonly LanternWindup Necklace = new LanternWindup();
        /// <summary>
        /// Created in Register; Shell applies it and Register adds it to SelfLasting.
        /// </summary>
        private static StatusEffect _shell;
        internal static StatusEffect Passive;
        /// <summary>
        /// Time at which the shell bit stops being reported. Shell sets it, and the reset delegate
        /// sets it back to zero so Bits returns 0 at once.
        /// </summary>
        private static float _shellUntil;
        /// <summary>
        /// End time and flat direction of the current chariot dash. Chariot writes both and Ride
        /// reads them on every tick.
        /// </summary>
        private static float _rideUntil;
        private static Vector3 _rideWay;
        /// <summary>
        /// Foes already hit in the current dash. Chariot clears it, and Ride strikes a foe only
        /// when Add returns true, so each foe takes at most one hit per dash.
        /// </summary>
        private static readonly HashSet<Character> Ridden = new HashSet<Character>();
        private static Color Tone => LanternRing.Tones[Colour];
        internal static void Register()
        {
            // The status effects are built first because the SelfLasting registration further down
            // needs _shell to exist.
            _shell = LanternKit.Status("MP_LanternRing_CrystalShell", "lantern_se_crystalshell", 4f, delegate (SE_Stats se)
            {
                // While the shell lasts, damage of every kind is set to VeryResistant and movement
                // speed is cut by 0.6.
                se.m_mods = LanternKit.Mods(HitData.DamageModifier.VeryResistant, LanternKit.Everything);
                se.m_speedModifier = -0.6f;
            });
            Passive = LanternKit.Status("MP_LanternRing_FreyjaPassive", "lantern_se_freyjapassive", 3f, delegate (SE_Stats se)
            {
                se.m_fallDamageModifier = -1f;
                se.m_staminaRegenMultiplier = 1.25f;
            });
            LanternPowers.Add(Colour, 0, new LanternPower { Id = "violet_spark", Cost = 3f, Rest = 0.4f, Cast = Spark });
            // The only charged power: Cast starts the windup, Hold runs while the input is held,
            // and Release fires the blast.
            LanternPowers.Add(Colour, 1, new LanternPower { Id = "violet_brisingamen", Cost = 20f, Rest = 8f, Cast = NecklaceStart, Hold = NecklaceHold, Release = NecklaceRelease, Charged = true });
            LanternPowers.Add(Colour, 2, new LanternPower { Id = "violet_storm", Lasting = true, Cost = 16f, Rest = 12f, Cast = Storm });
            LanternPowers.Add(Colour, 3, new LanternPower { Id = "violet_falcon", Cost = 12f, Rest = 5f, Cast = Falcon });
            LanternPowers.Add(Colour, 4, new LanternPower { Id = "violet_shell", Lasting = true, Cost = 16f, Rest = 20f, Cast = Shell });
            LanternPowers.Add(Colour, 5, new LanternPower { Id = "violet_charm", Lasting = true, Cost = 25f, Rest = 30f, Cast = Charm });
            LanternPowers.Add(Colour, 6, new LanternPower { Id = "violet_einherjar", Lasting = true, Cost = 30f, Rest = 45f, Cast = Einherjar });
            LanternPowers.Add(Colour, 10, new LanternPower { Id = "violet_folkvangr", Lasting = true, Cost = 70f, Rest = 150f, Cast = Folkvangr });
            LanternPowers.Add(Colour, 7, new LanternPower
            {
                Id = "violet_chariot",
                Cost = 14f,
                Rest = 7f,
                Cast = Chariot
            });
            LanternPowers.Add(Colour, 8, new LanternPower { Id = "violet_hildisvini", Lasting = true, Cost = 30f, Rest = 45f, Cast = Hildisvini });
            LanternPowers.Add(Colour, 9, new LanternPower { Id = "violet_chain", Cost = 14f, Rest = 6f, Cast = SeidrChain });
            // Ride moves the player during a dash, Bits adds status flags, and the reset clears
            // the shell timer.
            LanternPowers.AddMover(Ride);
            LanternPowers.AddShow(610, ShowChariot);
            LanternPowers.AddShow(611, ShowHildisvini);
            LanternPowers.AddShow(612, ShowChain);
            LanternPowers.AddBits(Bits);
            LanternPowers.SelfLasting.Add(_shell);
            LanternPowers.Resets.Add(delegate { _shellUntil = 0f; });
            LanternPowers.AddShow(FxSpark, ShowSpark);
            LanternPowers.AddShow(FxNecklace, ShowNecklace);
            LanternPowers.AddShow(FxStorm, ShowStorm);
            LanternPowers.AddShow(FxFalcon, ShowFalcon);
            LanternPowers.AddShow(FxShell, ShowShell);
            LanternPowers.AddShow(FxCharm, ShowCharm);
            LanternPowers.AddShow(FxEinherjar, ShowEinherjar);
            LanternPowers.AddShow(FxFolkvangr, ShowFolkvangr);
            LanternPowers.AddShow(FxGust, ShowGust);
            LanternPowers.AddShow(FxShatter, ShowShatter);
        }
        /// <summary>
        /// Starts a 0.6 second dash along the player's flat facing direction. Ride does the actual
        /// movement and hitting until _rideUntil passes.
        /// </summary>
        private static bool Chariot(Player player)
        {
            _rideWay = LanternConstructs.Flat(player);
            _rideUntil = Time.time + 0.6f;
            Ridden.Clear();
            LanternPowers.Pose(player, 4);
            LanternPowers.Fx(610, Colour, player.GetCenterPoint(), _rideWay);
            return true;
        }
        /// <summary>
        /// Returns false once the dash window has passed and true while it drives the body. Each
        /// tick it overwrites the velocity: horizontal speed is 22 along _rideWay, and vertical
        /// speed keeps any fall but never rises, so a vertical speed of 3 becomes 0 while -5 stays
        /// -5.
        /// </summary>
        private static bool Ride(Player player, Rigidbody body, float dt)
        {
            if (Time.time >= _rideUntil)
            {
                return false;
            }
            Vector3 shove = _rideWay * 22f;
            shove.y = Mathf.Min(body.linearVelocity.y, 0f);
            body.linearVelocity = shove;
            // Foes are looked for around a point one unit ahead of the player's feet, within 2.6.
            foreach (Character a in LanternKit.Foes(player, player.transform.position + _rideWay, 2.6f))
            {
                if (Ridden.Add(a))
                {
                    LanternKit.Strike(player, a, player.transform.position, LanternKit.Damage(25f, 0f, 0f, 0f, 0f, 25f), 70f, 2.5f);
                    LanternPowers.Fx(612, Colour, player.GetCenterPoint(), a.GetCenterPoint());
                }
            }
            return true;
        }
        private static bool Hildisvini(Player player)
        {
            // The boar is placed 2.5 units ahead on the ground. If Summon fails, the cast returns
            // false and plays no pose or effect.
            Vector3 at = LanternConstructs.Ground(player.transform.position + LanternConstructs.Flat(player) * 2.5f);
            if (!LanternKit.Summon(player, "Boar", at, 25f, 3))
            {
                return false;
            }
            LanternPowers.Pose(player, 6);
            LanternPowers.Fx(611, Colour, at, Vector3.zero);
            return true;
        }
        /// <summary>
        /// Chains up to five hits starting from the aimed target. The sixth damage argument drops
        /// by 2 per link, giving 24, 22, 20, 18 and 16.
        /// </summary>
        private static bool SeidrChain(Player player)
        {
            Character first = LanternKit.Target(player, 30f, 20f);
            if (first == null)
            {
                // Uses the same "none" message as Charm when there is no starting target.
                player.Message(MessageHud.MessageType.Center, Loc.T("lantern_charm_none"));
                return false;
            }
            List<Character> struck = new List<Character> { };
            Vector3 at = LanternConstructs.Hand(player);
            Character cur = first;
            for (int n = 0; n < 5 && cur != null; n++)
            {
                struck.Add(cur);
                LanternKit.Strike(player, cur, at, LanternKit.Damage(0f, 0f, 0f, 0f, 0f, 24f - n * 2f, 0f, 6f), 8f, 1f);
                LanternPowers.Fx(612, Colour, at, cur.GetCenterPoint());
                // Each link starts where the previous foe stood, so the line effect and the strike
                // origin hop from body to body.
                at = cur.GetCenterPoint();
                Character nx = null;
                // 100 is a squared distance of 10 units, matching the search radius. A foe must be
                // closer than that and not yet struck; if none qualifies, cur becomes null and the
                // chain stops early.
                float best = 100f;
                foreach (Character m in LanternKit.Foes(player, at, 10f))
                {
                    float d2 = (m.GetCenterPoint() - at).sqrMagnitude;
                    if (!struck.Contains(m) && d2 < best)
                    {
                        best = d2;
                        nx = m;
                    }
                }
                cur = nx;
            }
            LanternPowers.Pose(player, 5);
            return true;
        }
        /// <summary>
        /// Visuals for the chariot dash; the direction argument is not used.
        /// </summary>
        private static void ShowChariot(int colour, Vector3 at, Vector3 way)
        {
            Color gold = LanternRing.Tone(colour);
            LanternLooks.Burst("fx_frozenking_chain_rush", at, gold, 1f);
            LanternLooks.Burst("vfx_lox_love", at, gold, 1f);
            LanternLooks.Sound("sfx_lox_breath", at);
            LanternLooks.Sound("sfx_frozenking_charge_whoosh", at);
        }
        /// <summary>
        /// Visuals for the boar summon, including a pillar at the spawn point.
        /// </summary>
        private static void ShowHildisvini(int colour, Vector3 at, Vector3 unused)
        {
            Color gold = LanternRing.Tone(colour);
            LanternLooks.Burst("vfx_boar_birth", at, gold, 1.6f);
            LanternLooks.Burst("fx_summon_start", at, gold, 1f);
            LanternLooks.Sound("sfx_boar_alerted", at);
            LanternPillar.Raise(at, gold);
        }
        /// <summary>
        /// Draws a line from one point to the other and plays a hit and sound at the far end. Used
        /// for both chariot and chain hits.
        /// </summary>
        private static void ShowChain(int colour, Vector3 from, Vector3 to)
        {
            Color gold = LanternRing.Tone(colour);
            LanternFlash.Line(from, to, gold, 0.12f, 0.35f, true);
            LanternLooks.Burst("fx_chainlightning_hit", to, gold, 1f);
            LanternLooks.Sound("sfx_weapons_lightning_chain", to);
        }
        /// <summary>
        /// size.x is the ring radius, raised to at least 1. Falcon passes 4.
        /// </summary>
        private static void ShowGust(int colour, Vector3 at, Vector3 size)
        {
            Color gold = LanternRing.Tone(colour);
            LanternWave.Ring(at + Vector3.up * 0.2f, gold, Mathf.Max(1f, size.x), 0.4f);
            LanternLooks.Burst("vfx_raven_feathers", at + Vector3.up * 0.5f, gold, 1.2f);
            LanternLooks.Sound("sfx_valkyrie_flapwing", at);
        }
        /// <summary>
        /// Fires eight bolts at 45-degree steps (n times a quarter of pi), angled slightly downward
        /// and reaching size.x (at least 1), then adds a ring below the centre.
        /// </summary>
        private static void ShowShatter(int colour, Vector3 at, Vector3 size)
        {
            Color gold = LanternRing.Tone(colour);
            float radius = Mathf.Max(1f, size.x);
            for (int n = 0; n < 8; n++)
            {
                float a = n * Mathf.PI * 0.25f;
                LanternBolt.Fire(at, at + new Vector3(Mathf.Cos(a), -0.2f, Mathf.Sin(a)) * radius, gold, 0.6f, "fx_crystal_destruction");
            }
            LanternLooks.Burst("fx_crystal_destruction", at, gold, 1.3f);
            LanternLooks.Sound("sfx_stafffrostorbs_shield_bounce", at);
            LanternWave.Ring(at - Vector3.up * 0.8f, gold, radius, 0.4f);
        }
        /// <summary>
        /// Reports bit 21 while the shell timer has not run out, otherwise 0.
        /// </summary>
        private static int Bits(Player player)
        {
            if (!(Time.time < _shellUntil))
            {
                return 0;
            }
            return 1 << 21;
        }
        /// <summary>
        /// Fires one bolt, or three while LanternRing.Flying. Each struck foe gives the player 3
        /// stamina back.
        /// </summary>
        private static bool Spark(Player player)
        {
            Vector3 origin = LanternConstructs.Hand(player);
            int shots = ((!LanternRing.Flying) ? 1 : 3);
            List<Character> hit = new List<Character> { };
            for (int i = 0; i < shots; i++)
            {
                Character first = null;
                if (i == 0)
                {
                    // Only the first bolt uses the aim-based Target. Later bolts take the foe
                    // within 25 units nearest the player's feet by squared distance, skipping any
                    // foe this cast has already hit.
                    first = LanternKit.Target(player, 35f, 25f);
                }
                else
                {
                    float best = float.MaxValue;
                    foreach (Character other in LanternKit.Foes(player, player.transform.position, 25f))
                    {
                        float distance = (other.transform.position - player.transform.position).sqrMagnitude;
                        if (!hit.Contains(other) && distance < best)
                        {
                            best = distance;
                            first = other;
                        }
                    }
                }
                Vector3 end;
                if (first != null)
                {
                    hit.Add(first);
                    end = first.GetCenterPoint();
                    LanternKit.Strike(player, first, origin, LanternKit.Damage(0f, 0f, 0f, 0f, 0f, 8f, 0f, 9f), 6f, 1f);
                    player.AddStamina(3f);
                }
                else
                {
                    Vector3 aim = LanternConstructs.Aim(player);
                    // A missed bolt goes 35 units along the aim. Extra bolts are turned by i*12-18
                    // degrees about the vertical axis, so bolt 1 turns -6 degrees and bolt 2 turns
                    // +6 degrees.
                    end = LanternKit.End(player, origin, (i == 0) ? aim : (Quaternion.AngleAxis((float)i * 12f - 18f, Vector3.up) * aim), 35f, out var _);
                }
                LanternPowers.Fx(601, Colour, origin, end);
            }
            LanternPowers.Pose(player, 10);
            return true;
        }
        /// <summary>
        /// Resets the shared windup for a new charge.
        /// </summary>
        private static bool NecklaceStart(Player player)
        {
            Necklace.Start();
            LanternPowers.Pose(player, 11);
            return true;
        }
        private static bool NecklaceHold(Player player, float dt)
        {
            return Necklace.Hold(player, 1.4f, 2.6f, Tone);
        }
        private static void NecklaceRelease(Player player)
        {
            // A negative charge means nothing is fired. Mathf.Lerp clamps charge to the 0 to 1
            // range.
            float charge = Necklace.Release(1.4f);
            if (charge < 0f)
            {
                return;
            }
            Vector3 centre = player.GetCenterPoint();
            // Example: a charge of 0.5 gives a radius of 8.5, 75 for the third damage argument, 30
            // for the eighth and 65 for the push argument.
            float radius = Mathf.Lerp(6f, 11f, charge);
            LanternKit.Area(player, centre, radius, LanternKit.Damage(0f, 0f, Mathf.Lerp(40f, 110f, charge), 0f, 0f, 0f, 0f, Mathf.Lerp(20f, 40f, charge)), Mathf.Lerp(40f, 90f, charge), 2.5f);
            LanternPowers.Pose(player, 8);
            // The size vector carries the radius in x and the charge in y; ShowNecklace uses y to
            // scale its nova.
            LanternPowers.Fx(602, Colour, centre, new Vector3(radius, charge, 0f));
        }
        /// <summary>
        /// Marks a point 20 units along the aim and pulses it ten times, at 0.3, 0.8 and so on up
        /// to 4.8 seconds. The centre is captured once, so the storm does not follow the player.
        /// </summary>
        private static bool Storm(Player player)
        {
            Vector3 centre = LanternConstructs.Aimed(player, 20f);
            LanternPowers.Pose(player, 5);
            LanternPowers.Fx(603, Colour, centre, new Vector3(4.5f, 5f, 0f));
            for (int n = 0; n < 10; n++)
            {
                LanternConstructs.AfterLasting(0.3f + (float)n * 0.5f, delegate
                {
                    foreach (Character foe in LanternKit.Foes(player, centre, 6.5f))
                    {
                        Vector3 drag = centre - foe.transform.position;
                        drag.y = 0f;
                        // Bosses get 0 for the last Blow argument instead of 30.
                        HitData blow = LanternPowers.Blow(player, foe, centre, LanternKit.Damage(0f, 0f, 0f, 0f, 0f, 7f, 0f, 3f), foe.IsBoss() ? 0f : 30f);
                        // The hit direction points horizontally toward the centre, pulling foes
                        // inward. When a foe is within 0.1 units (squared 0.01), it uses up
                        // instead so a near-zero vector is never normalized.
                        blow.m_dir = ((drag.sqrMagnitude < 0.01f) ? Vector3.up : drag.normalized);
                        blow.m_staggerMultiplier = 0.4f;
                        foe.Damage(blow);
                    }
                });
            }
            return true;
        }
        private static bool Falcon(Player player)
        {
            // Needs the player's rigidbody, since the cast ends in ForceJump.
            if (BodyOf == null || BodyOf(player) == null)
            {
                return false;
            }
            Vector3 way = LanternConstructs.Flat(player);
            Vector3 centre = player.transform.position;
            // Hits foes within 4 units of the take-off point before the jump, with 1.5 times the
            // stagger. Bosses get 0 for the last Blow argument.
            foreach (Character foe in LanternKit.Foes(player, centre, 4f))
            {
                HitData blow = LanternPowers.Blow(player, foe, centre, LanternKit.Damage(0f, 0f, 0f, 0f, 0f, 10f), foe.IsBoss() ? 0f : 80f);
                blow.m_staggerMultiplier = 1.5f;
                foe.Damage(blow);
            }
            LanternPowers.Fx(FxGust, Colour, centre, new Vector3(4f, 0f));
            // Launches 18 forward and 12 up, then LandSoft is called before the pose and effect
            // play.
            player.ForceJump(way * 18f + Vector3.up * 12f);
            LanternRing.LandSoft();
            LanternPowers.Pose(player, 4);
            LanternPowers.Fx(604, Colour, player.GetCenterPoint(), way);
            return true;
        }
        /// <summary>
        /// Applies the shell and sets its bit for 4 seconds, matching the status duration. After 4
        /// seconds it bursts in a 4-unit area around the player, but only if the player still
        /// exists and is alive.
        /// </summary>
        private static bool Shell(Player player)
        {
            LanternKit.Give(player, _shell);
            _shellUntil = Time.time + 4f;
            LanternConstructs.AfterLasting(4f, delegate
            {
                if (!(player == null) && !player.IsDead())
                {
                    Vector3 c = player.transform.position;
                    LanternKit.Area(player, c, 4f, LanternKit.Damage(0f, 0f, 30f, 0f, 0f, 0f, 0f, 10f), 50f, 2f);
                    LanternPowers.Fx(FxShatter, Colour, player.GetCenterPoint(), new Vector3(4f, 0f));
                }
            });
            LanternPowers.Pose(player, 7);
            LanternPowers.Fx(605, Colour, player.GetCenterPoint(), Vector3.zero);
            return true;
        }
        /// <summary>
        /// Charms one aimed target within the Target limits. Bosses and foes over CharmMost are
        /// refused with a message and no cost.
        /// </summary>
        private static bool Charm(Player player)
        {
            Character foe = LanternKit.Target(player, 25f, 15f);
            if (foe == null)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("lantern_charm_none"));
                return false;
            }
            if (foe.IsBoss() || foe.GetMaxHealth() > CharmMost)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("lantern_charm_strong"));
                return false;
            }
            LanternKit.Give(foe, LanternKit.Charmed);
            LanternPowers.Pose(player, 5);
            LanternPowers.Fx(FxCharm, Colour, LanternConstructs.Hand(player), foe.GetCenterPoint());
            return true;
        }
        /// <summary>
        /// Tries to summon two ghosts, 2 units ahead and 1.8 units to each side. Cross(up, way)
        /// gives the horizontal sideways direction, and n takes only -1 and 1.
        /// </summary>
        private static bool Einherjar(Player player)
        {
            Vector3 way = LanternConstructs.Flat(player);
            Vector3 side = Vector3.Cross(Vector3.up, way);
            bool any = false;
            for (int n = -1; n <= 1; n += 2)
            {
                Vector3 at = LanternConstructs.Ground(player.transform.position + way * 2f + side * (1.8f * (float)n)) + Vector3.up * 0.5f;
                if (LanternKit.Summon(player, "Ghost", at, 25f, 3))
                {
                    any = true;
                    LanternPowers.Fx(FxEinherjar, Colour, at, Vector3.zero);
                }
            }
            // Counts as cast if either ghost appeared; the pose plays only then.
            if (any)
            {
                LanternPowers.Pose(player, 6);
            }
            return any;
        }
        /// <summary>
        /// One second after the cast, every foe within 15 units of the cast point is either charmed
        /// (not a boss and max health at or below 1500) or takes a heavy hit that cannot be blocked
        /// or dodged.
        /// </summary>
        private static bool Folkvangr(Player player)
        {
            Vector3 centre = player.transform.position;
            LanternPowers.Pose(player, 12);
            LanternPowers.Fx(FxFolkvangr, Colour, centre, new Vector3(15f, 0f));
            LanternConstructs.AfterLasting(1f, delegate
            {
                foreach (Character foe in LanternKit.Foes(player, centre, 15f))
                {
                    if (!foe.IsBoss() && foe.GetMaxHealth() <= GreatCharmMost)
                    {
                        LanternKit.Give(foe, LanternKit.Charmed);
                    }
                    else
                    {
                        HitData blow = LanternPowers.Blow(player, foe, centre, LanternKit.Damage(0f, 0f, 0f, 0f, 0f, 60f, 0f, 120f), 80f);
                        blow.m_staggerMultiplier = 5f;
                        blow.m_blockable = false;
                        blow.m_dodgeable = false;
                        foe.Damage(blow);
                    }
                }
            });
            return true;
        }
        /// <summary>
        /// Draws the bolt from hand to end point.
        /// </summary>
        private static void ShowSpark(int colour, Vector3 from, Vector3 to)
        {
            Color gold = LanternRing.Tone(colour);
            LanternShow.Shot(from, to, gold, 0.8f, "fx_DvergerMage_Mistile_die", "sfx_stafforbofahri_cast");
        }
        /// <summary>
        /// Fourteen bolts around the centre alternate between the colour tone and a fixed orange.
        /// The radius comes from size.x with a floor of 2, and the nova size grows with the charge
        /// in size.y.
        /// </summary>
        private static void ShowNecklace(int colour, Vector3 at, Vector3 size)
        {
            Color gold = LanternRing.Tone(colour);
            float radius = Mathf.Max(2f, size.x);
            Color flame = new Color(1f, 0.65f, 0.2f, 1f);
            for (int n = 0; n < 14; n++)
            {
                float a = n * (float)Math.PI * 2f / 14f;
                Vector3 end = at + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius;
                LanternBolt.Fire(at, end, ((n % 2 == 0) ? gold : flame), 0.9f, "fx_crystal_destruction");
            }
            LanternShow.Nova(at, gold, radius, "fx_DvergerMage_Nova_ring", "sfx_stafforbofahri_explosion", 0.8f + size.y);
            LanternLooks.Burst("fx_crystal_destruction", at, gold, 1.4f);
        }
        /// <summary>
        /// Draws the storm field from size.x and size.y (4.5 and 5 from Storm), while the damage
        /// radius in Storm is 6.5.
        /// </summary>
        private static void ShowStorm(int colour, Vector3 at, Vector3 size)
        {
            Color gold = LanternRing.Tone(colour);
            LanternShow.Field(at, gold, size.x, size.y, 6f, 1.2f, "fx_chainlightning_spread");
            LanternLooks.Burst("fx_chainlightning_hit", at + Vector3.up, gold, 1.2f);
            LanternLooks.Sound("sfx_weapons_lightning_chain", at);
            LanternLooks.Sound("sfx_staff_lightning_charge", at);
        }
        private static void ShowFalcon(int colour, Vector3 at, Vector3 way)
        {
            Color gold = LanternRing.Tone(colour);
            LanternLooks.Burst("vfx_raven_feathers", at, gold, 1.6f);
            LanternLooks.Burst("fx_raven_despawn", at, gold, 1f);
            LanternLooks.Sound("sfx_raven_flap", at);
            LanternLooks.Sound("sfx_valkyrie_flapwing", at);
        }
        /// <summary>
        /// Visuals for the shell at the player's centre.
        /// </summary>
        private static void ShowShell(int colour, Vector3 at, Vector3 unused)
        {
            Color gold = LanternRing.Tone(colour);
            LanternLooks.Burst("vfx_StaffShield", at, gold, 1.2f);
            LanternLooks.Burst("fx_crystal_destruction", at, gold, 1f);
            LanternLooks.Sound("sfx_stafffrostorbs_shield_spawn", at);
        }
        /// <summary>
        /// Draws a line from the hand to the charmed foe with love effects at the foe.
        /// </summary>
        private static void ShowCharm(int colour, Vector3 from, Vector3 to)
        {
            Color gold = LanternRing.Tone(colour);
            LanternFlash.Line(from, to, gold, 0.1f, 0.8f, true);
            LanternLooks.Burst("vfx_lox_love", to, gold, 1.4f);
            LanternLooks.Burst("fx_troll_love", to, gold, 1f);
            LanternLooks.Sound("sfx_love", to);
        }
        /// <summary>
        /// Spawn visuals for one ghost, plus a field laid on the ground below it.
        /// </summary>
        private static void ShowEinherjar(int colour, Vector3 at, Vector3 unused)
        {
            Color gold = LanternRing.Tone(colour);
            LanternLooks.Burst("vfx_ghost_spawn", at, gold, 1.2f);
            LanternLooks.Sound("sfx_ghost_alert", at);
            LanternField.Lay(LanternConstructs.Ground(at), gold, 1.4f, 1.2f, 2f, 0.6f);
        }
        /// <summary>
        /// The largest display: field, rain, pillar, flash, camera shake and ring, all sized from
        /// size.x (15 from Folkvangr, floor of 2).
        /// </summary>
        private static void ShowFolkvangr(int colour, Vector3 at, Vector3 size)
        {
            Color gold = LanternRing.Tone(colour);
            float radius = Mathf.Max(2f, size.x);
            LanternShow.Field(at, gold, radius, 3f, 2.5f, 0.8f, "fx_DvergerMage_Support_start");
            LanternShow.Rain(at, gold, radius, 18, 1.2f, 1f, "fx_crystal_destruction");
            LanternPillar.Raise(at, gold);
            LanternLooks.Burst("vfx_lox_love", at + Vector3.up * 2f, gold, 3f);
            LanternLooks.Sound("sfx_love", at);
            LanternLooks.Sound("sfx_stafforbofahri_explosion", at);
            LanternLooks.Flash(at + Vector3.up * 5f, gold, 14f, 2.5f, 0.6f);
            LanternLooks.Shake(at, 45f, 1.6f);
            LanternWave.Ring(at, gold, radius, 0.8f);
        }
    }
}
