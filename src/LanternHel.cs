/*
 * Defines the spells of one lantern colour. Register builds three status effects, binds eleven
 * powers to slots 0 to 10 of colour 1, and maps effect ids to Show methods. Each cast deals its
 * damage through LanternKit, either at once or later through LanternConstructs timers, then sends
 * LanternPowers.Fx an id, the colour and two vectors. The matching Show method turns those vectors
 * back into ends, sizes or strength for visuals and sound. The charged Toll keeps its state in one
 * shared LanternWindup across start, hold and release. Veil shares _veilUntil with its own ticks,
 * with Bits and with the reset hook.
 */
namespace CysaRa.Content
{
    using HarmonyLib;
    using Jotunn.Managers;
    using UnityEngine;

    internal static class LanternHel
    {
        /// <summary>
        /// Index of this colour in LanternRing.Tones. It is passed as the colour to every power
        /// slot and every Fx call in this class.
        /// </summary>
        internal const int Colour = 1;

        /// <summary>
        /// Effect ids passed to LanternPowers.Fx and AddShow. Garmr, Mist and Nidhogg use FxShard +
        /// 9, + 10 and + 11, which are 210, 211 and 212, the gap between FxHelgateEnd and FxDread.
        /// </summary>
        private const int FxShard = 201;
        private const int FxToll = 202;
        private const int FxBones = 203;
        private const int FxGate = 204;
        private const int FxVeil = 205;
        private const int FxGaze = 206;
        private const int FxThralls = 207;
        private const int FxHelgate = 208;
        private const int FxHelgateEnd = 209;
        private const int FxDread = 213;
        private const int FxGrave = 214;
        private const int FxChill = 215;
        private const int FxRise = 216;

        /// <summary>
        /// Field accessor for the character's private Rigidbody. Gate checks it for null before use
        /// and refuses to teleport without a body.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Rigidbody> BodyOf = SafeAccess.FieldRef<Character, Rigidbody>("m_body");

        private static Color Tone { get { return LanternRing.Tones[Colour]; } }

        /// <summary>
        /// _cold is the slow that most powers here apply, and Shard reads it back to find rattled
        /// foes. _veil is the self buff from Veil.
        /// </summary>
        private static StatusEffect _cold, _veil;
        internal static StatusEffect Passive;

        /// <summary>
        /// Charge state for hel_toll. Hold and Release read what Start set, so the three callbacks
        /// must run in that order.
        /// </summary>
        private static readonly LanternWindup Toll = new LanternWindup();
        /// <summary>
        /// Time.time at which the current veil ends. Bits and the Veil ticks compare against it,
        /// and the reset hook sets it to zero, which ends both at once.
        /// </summary>
        private static float _veilUntil;

        internal static void Register()
        {
            // Slow applied by most powers: it lasts 4 seconds and changes move speed by -0.45.
            _cold = LanternKit.Status("MP_LanternRing_HelCold", "lantern_se_helcold", 4f, se => se.m_speedModifier = -0.45f);
            _veil = LanternKit.Status("MP_LanternRing_HelVeil", "lantern_se_helveil", 6f, se =>
            {
                se.m_mods = LanternKit.Mods(HitData.DamageModifier.VeryResistant, HitData.DamageType.Blunt, HitData.DamageType.Slash, HitData.DamageType.Pierce);
                se.m_mods.AddRange(LanternKit.Mods(HitData.DamageModifier.Immune, HitData.DamageType.Frost, HitData.DamageType.Spirit));
                se.m_speedModifier = -0.15f;
            });
            Passive = LanternKit.Status("MP_LanternRing_HelPassive", "lantern_se_helpassive", 3f, se => se.m_mods = LanternKit.Mods(HitData.DamageModifier.Resistant, HitData.DamageType.Frost, HitData.DamageType.Spirit));

            LanternPowers.Add(Colour, 0, new LanternPower { Id = "hel_shard", Cost = 3f, Rest = 0.4f, Cast = Shard });
            LanternPowers.Add(Colour, 1, new LanternPower { Id = "hel_toll", Cost = 18f, Rest = 8f, Cast = TollStart, Hold = TollHold, Release = TollRelease, Charged = true });
            LanternPowers.Add(Colour, 2, new LanternPower { Id = "hel_bones", Cost = 16f, Rest = 10f, Cast = Bones });
            LanternPowers.Add(Colour, 3, new LanternPower { Id = "hel_gate", Cost = 12f, Rest = 5f, Cast = Gate });
            LanternPowers.Add(Colour, 4, new LanternPower { Id = "hel_veil", Lasting = true, Cost = 18f, Rest = 25f, Cast = Veil });
            LanternPowers.Add(Colour, 5, new LanternPower { Id = "hel_gaze", Cost = 20f, Rest = 20f, Cast = Gaze });
            LanternPowers.Add(Colour, 6, new LanternPower { Id = "hel_thralls", Lasting = true, Cost = 30f, Rest = 45f, Cast = Thralls });
            LanternPowers.Add(Colour, 10, new LanternPower { Id = "hel_helgate", Lasting = true, Cost = 60f, Rest = 120f, Cast = Helgate });
            LanternPowers.Add(Colour, 7, new LanternPower { Id = "hel_garmr", Cost = 14f, Rest = 7f, Cast = Garmr });
            LanternPowers.Add(Colour, 8, new LanternPower { Id = "hel_mist", Lasting = true, Cost = 18f, Rest = 16f, Cast = Mist });
            LanternPowers.Add(Colour, 9, new LanternPower { Id = "hel_nidhogg", Cost = 16f, Rest = 10f, Cast = Nidhogg });
            LanternPowers.AddShow(FxShard + 9, ShowGarmr);
            LanternPowers.AddShow(FxShard + 10, ShowMist);
            LanternPowers.AddShow(FxShard + 11, ShowNidhogg);
            // Bits is polled through this hook and reports a nonzero mask only while _veilUntil is
            // in the future.
            LanternPowers.AddBits(Bits);
            LanternPowers.SelfLasting.Add(_veil);
            // Zeroing _veilUntil makes Time.time exceed it at once, so any Veil ticks still queued
            // return without acting.
            LanternPowers.Resets.Add(() => _veilUntil = 0f);

            LanternPowers.AddShow(FxShard, ShowShard);
            LanternPowers.AddShow(FxToll, ShowToll);
            LanternPowers.AddShow(FxBones, ShowBones);
            LanternPowers.AddShow(FxGate, ShowGate);
            LanternPowers.AddShow(FxVeil, ShowVeil);
            LanternPowers.AddShow(FxGaze, ShowGaze);
            LanternPowers.AddShow(FxThralls, ShowThralls);
            LanternPowers.AddShow(FxHelgate, ShowHelgate);
            LanternPowers.AddShow(FxHelgateEnd, ShowHelgateEnd);
            LanternPowers.AddShow(FxDread, ShowDread);
            LanternPowers.AddShow(FxGrave, ShowGrave);
            LanternPowers.AddShow(FxChill, ShowChill);
            LanternPowers.AddShow(FxRise, ShowRise);
        }

        /// <summary>
        /// Frost wolf line in front of the player. A wall shortens the line to the hit distance,
        /// but never below 3 metres, so a wall 1 metre away still gets a 3 metre line.
        /// </summary>
        private static bool Garmr(Player player)
        {
            Vector3 from = player.transform.position + Vector3.up * 0.8f;
            Vector3 direction = LanternConstructs.Flat(player);
            float range = 20f;

            RaycastHit hit;
            if (Physics.Raycast(from, direction, out hit, range, LanternConstructs.SolidMask, QueryTriggerInteraction.Ignore))
            {
                range = Mathf.Max(3f, hit.distance);
            }

            // The effect is drawn over the same from and range as the damage line, so the visual
            // stops where the hit area stops.
            LanternKit.Line(player, from, direction, range, 1.4f, LanternKit.Damage(0f, 0f, 30f, 0f, 15f, 0f, 0f, 10f), 60f, 2.5f, _cold);
            LanternPowers.Pose(player, 1);
            LanternPowers.Fx(FxShard + 9, Colour, from, from + direction * range);
            return true;
        }

        /// <summary>
        /// Frost cloud on the player's spot at cast time. The centre does not follow the player;
        /// eight area ticks at 0.5, 1.5 … 7.5 seconds each deal damage and reapply _cold in a
        /// radius of 7.
        /// </summary>
        private static bool Mist(Player player)
        {
            Vector3 centre = player.transform.position;

            LanternPowers.Pose(player, 8);
            // The size vector carries the cloud radius 7 in x and 8 in y. ShowMist forwards both
            // to LanternShow.Field.
            LanternPowers.Fx(FxShard + 10, Colour, centre, new Vector3(7f, 8f, 0f));
            for (int i = 0; i < 8; i++)
            {
                LanternConstructs.AfterLasting(0.5f + i, () => LanternKit.Area(player, centre, 7f, LanternKit.Damage(0f, 0f, 0f, 0f, 10f, 0f, 0f, 4f), 0f, 0.2f, _cold));
            }
            return true;
        }

        /// <summary>
        /// Bites one target chosen by LanternKit.Target and heals the caster. It returns false with
        /// a message when no target is found.
        /// </summary>
        private static bool Nidhogg(Player player)
        {
            Character foe = LanternKit.Target(player, 22f, 18f);
            if (foe == null)
            {
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("lantern_charm_none"));
                return false;
            }

            // The position is taken at cast time. The strike 0.35 seconds later uses this point as
            // its source even if the foe has moved.
            Vector3 centre = foe.transform.position;
            LanternPowers.Pose(player, 5);
            LanternPowers.Fx(FxShard + 11, Colour, centre, Vector3.zero);
            LanternConstructs.After(0.35f, () =>
            {
                // The foe may die or be destroyed during the delay. The check skips both the
                // damage and the heal in that case.
                if (foe == null || foe.IsDead())
                {
                    return;
                }

                LanternKit.Strike(player, foe, centre, LanternKit.Damage(0f, 0f, 60f, 0f, 0f, 0f, 0f, 40f), 30f, 3f);
                // Base heal 15 scaled by the global damage factor and the player's mend growth.
                // With both at 1 it heals 15.
                player.Heal(15f * LanternPowers.DamageTimes * LanternGrowth.Mend(player), true);
            });
            return true;
        }

        private static void ShowGarmr(int colour, Vector3 from, Vector3 to)
        {
            Color tone = LanternRing.Tone(colour);
            LanternBolt.Fire(from, to, tone, 2.4f, "vfx_ghost_death");
            LanternFlash.Line(from, to, tone, 0.5f, 0.35f, false);
            LanternLooks.Burst("vfx_ghost_spawn", from, tone, 1.2f, false);
            LanternLooks.Sound("sfx_wolf_attack", from, false);
            LanternLooks.Sound("sfx_fenring_howl", from, false);
            LanternLooks.Shake(from, 15f, 0.5f);
        }

        private static void ShowMist(int colour, Vector3 at, Vector3 size)
        {
            Color tone = Color.Lerp(LanternRing.Tone(colour), new Color(0.8f, 0.85f, 0.9f, 1f), 0.5f);
            LanternShow.Field(at, tone, size.x, size.y, 1.2f, 0.1f, "fx_frostcloud");
            LanternLooks.Burst("vfx_Frost", at + Vector3.up, tone, 2f, false);
            LanternLooks.Sound("sfx_Frost_Start", at, false);
        }

        /// <summary>
        /// Raises eight spires on a 1.6 radius ring around the bite point, 45 degrees apart, each
        /// grounded separately, then plays the bite bursts.
        /// </summary>
        private static void ShowNidhogg(int colour, Vector3 at, Vector3 unused)
        {
            Color tone = LanternRing.Tone(colour);
            for (int i = 0; i < 8; i++)
            {
                float angle = i * Mathf.PI / 4f;
                LanternSpire.Raise(LanternConstructs.Ground(at + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 1.6f), tone, 2.4f);
            }

            LanternLooks.Burst("fx_BonemawSerpent_Spit_Hit", at + Vector3.up, tone, 1.6f, false);
            LanternLooks.Burst("vfx_bonemawserpent_death", at, tone, 0.8f, false);
            LanternLooks.Sound("sfx_bonemaw_serpent_bite", at, false);
            LanternLooks.Impact(at, tone, 0.9f);
        }

        /// <summary>
        /// While the veil lasts, the hook reports the fixed mask 2097152, otherwise zero.
        /// </summary>
        private static int Bits(Player player)
        {
            return Time.time < _veilUntil ? 2097152 : 0;
        }

        /// <summary>
        /// Fires one frost bolt, or three when flying. The three spread at -9, 0 and +9 degrees
        /// about the vertical, from (i - 1) * 9 for i = 0, 1 and 2.
        /// </summary>
        private static bool Shard(Player player)
        {
            Vector3 hand = LanternConstructs.Hand(player);
            Vector3 forward = LanternConstructs.Aim(player);
            bool flying = LanternRing.Flying;
            int shots = flying ? 3 : 1;

            for (int i = 0; i < shots; i++)
            {
                Vector3 direction = shots == 1 ? forward : Quaternion.AngleAxis((i - 1) * 9f, Vector3.up) * forward;
                Character foe;
                // The first hit or the 40 metre limit gives each bolt's end point and the foe hit,
                // if any.
                Vector3 end = LanternKit.End(player, hand, direction, 40f, out foe);

                // A foe already under _cold or Terror is rattled and takes 1.6 times the frost.
                // For example, 11 on the ground becomes 17.6, and 7 when flying becomes 11.2.
                bool rattled = foe != null && (LanternKit.Has(foe, _cold) || LanternKit.Has(foe, LanternKit.Terror));
                float frost = (flying ? 7f : 11f) * (rattled ? 1.6f : 1f);
                // The line length is the distance to the end point plus 0.5, so it reaches
                // slightly past the struck surface or foe.
                LanternKit.Line(player, hand, direction, Vector3.Distance(hand, end) + 0.5f, 0.6f, LanternKit.Damage(0f, 0f, 0f, 0f, flying ? 7f : 10f, 0f, 0f, frost), 10f, 1f);
                LanternPowers.Fx(FxShard, Colour, hand, end);

                // The dread effect plays only for rattled targets that LegendPowers.Foe accepts
                // for this player.
                if (rattled && LegendPowers.Foe(player, foe))
                {
                    LanternPowers.Fx(FxDread, Colour, foe.GetCenterPoint(), Vector3.zero);
                }
            }

            LanternPowers.Pose(player, 10);
            return true;
        }

        private static bool TollStart(Player player)
        {
            Toll.Start();
            LanternPowers.Pose(player, 11);
            return true;
        }

        /// <summary>
        /// Each hold tick is handed to the shared windup with 1.5 and 2.6 and the colour tone; its
        /// result becomes the hold callback's return value.
        /// </summary>
        private static bool TollHold(Player player, float dt)
        {
            return Toll.Hold(player, 1.5f, 2.6f, Tone);
        }

        private static void TollRelease(Player player)
        {
            // A negative strength means the release produced no toll, and nothing is cast.
            // Otherwise strength is treated as 0 to 1 by the Lerp calls below.
            float strength = Toll.Release(1.5f);
            if (strength < 0f)
            {
                return;
            }

            Vector3 centre = player.GetCenterPoint();
            Vector3 forward = LanternConstructs.Flat(player);
            // 12 metre, 75 degree cone. At strength 0.5 the values are about 20 for the fifth
            // damage slot, 62.5 for the last and 60 for the next argument. Above 0.9 the cone
            // applies Terror instead of _cold.
            LanternKit.Cone(player, centre, forward, 12f, 75f,
                LanternKit.Damage(0f, 0f, 0f, 0f, Mathf.Lerp(10f, 30f, strength), 0f, 0f, Mathf.Lerp(30f, 95f, strength)),
                Mathf.Lerp(30f, 90f, strength), 3f, strength > 0.9f ? LanternKit.Terror : _cold);
            LanternPowers.Pose(player, 1);
            // The charge is carried in the length of the vector: forward scaled by a value from
            // 0.6 to 1, which ShowToll reads back with magnitude.
            LanternPowers.Fx(FxToll, Colour, centre, forward * Mathf.Lerp(0.6f, 1f, strength));
        }

        /// <summary>
        /// Bone burst at an aimed point up to 18 metres away. The damage lands 0.25 seconds after
        /// the effect, with the same radius 5 sent to ShowBones as size.x.
        /// </summary>
        private static bool Bones(Player player)
        {
            Vector3 at = LanternConstructs.Aimed(player, 18f);
            LanternPowers.Pose(player, 7);
            LanternPowers.Fx(FxBones, Colour, at, new Vector3(5f, 0f, 0f));
            LanternConstructs.After(0.25f, () => LanternKit.Area(player, at, 5f, LanternKit.Damage(0f, 0f, 35f, 0f, 20f, 0f, 0f, 0f), 20f, 2f, _cold));
            return true;
        }

        private static bool Gate(Player player)
        {
            // Without the character's Rigidbody the teleport is refused and nothing is spent here.
            Rigidbody body = BodyOf != null ? BodyOf(player) : null;
            if (body == null)
            {
                return false;
            }

            Vector3 start = player.transform.position;
            Vector3 end = LanternConstructs.Aimed(player, 14f);
            Vector3 step = end - start;
            // Targets less than 1 metre away are refused, so a short blink does not teleport in
            // place.
            if (step.magnitude < 1f)
            {
                return false;
            }

            Vector3 from = start + Vector3.up * 1.2f;
            RaycastHit hit;
            // Casts from 1.2 metres above the start toward the raised target. On a hit, the end is
            // pulled back 0.8 metres before the obstacle and then grounded, so the player does not
            // land inside a wall.
            if (Physics.Raycast(from, (end + Vector3.up * 1.2f - from).normalized, out hit, step.magnitude, LanternConstructs.SolidMask, QueryTriggerInteraction.Ignore))
            {
                end = from + (end + Vector3.up * 1.2f - from).normalized * Mathf.Max(0f, hit.distance - 0.8f);
                end = LanternConstructs.Ground(end);
            }

            // Lifts the landing point slightly above the ground before placing the player.
            end = end + Vector3.up * 0.15f;

            LanternPowers.Fx(FxGate, Colour, start, end);
            // The grave stays at the departure point. Its first Fx has size.y 0, which ShowGrave
            // draws as a scorch mark; the delayed one uses y 1, which draws the eruption.
            Vector3 grave = start;
            LanternPowers.Fx(FxGrave, Colour, grave, new Vector3(3f, 0f, 0f));
            LanternConstructs.After(0.7f, () =>
            {
                LanternKit.Area(player, grave, 3f, LanternKit.Damage(0f, 0f, 0f, 0f, 15f, 0f, 0f, 20f), 30f, 1.5f, _cold);
                LanternPowers.Fx(FxGrave, Colour, grave, new Vector3(3f, 1f, 0f));
            });
            // Both the transform and the body are moved, and velocity is cleared, so physics does
            // not carry the old momentum past the new spot.
            player.transform.position = end;
            body.position = end;
            body.linearVelocity = Vector3.zero;
            LanternRing.LandSoft();
            LanternPowers.Pose(player, 4);
            return true;
        }

        /// <summary>
        /// Grants the veil status for 6 seconds and schedules six chill ticks at 0.5 to 5.5
        /// seconds. Each tick hits foes within 3 metres of the player's current position.
        /// </summary>
        private static bool Veil(Player player)
        {
            LanternKit.Give(player, _veil);
            _veilUntil = Time.time + 6f;
            for (int i = 0; i < 6; i++)
            {
                LanternConstructs.AfterLasting(0.5f + i, () =>
                {
                    // Ticks stop early when the veil was reset or expired, or when the player is
                    // gone or dead.
                    if (Time.time > _veilUntil || player == null || player.IsDead())
                    {
                        return;
                    }

                    Vector3 position = player.transform.position;
                    // The chill ring plays only when Area reports more than zero targets hit.
                    if (LanternKit.Area(player, position, 3f, LanternKit.Damage(0f, 0f, 0f, 0f, 0f, 0f, 0f, 6f), 0f, 0.3f, _cold) > 0)
                    {
                        LanternPowers.Fx(FxChill, Colour, position, new Vector3(3f, 0f, 0f));
                    }
                });
            }
            LanternPowers.Pose(player, 8);
            LanternPowers.Fx(FxVeil, Colour, player.GetCenterPoint(), Vector3.zero);
            return true;
        }

        private static bool Gaze(Player player)
        {
            Vector3 centre = player.transform.position;
            // Every foe within 12 metres takes the small damage hit, but only non-bosses receive
            // Terror.
            foreach (Character foe in LanternKit.Foes(player, centre, 12f))
            {
                if (!foe.IsBoss())
                {
                    LanternKit.Give(foe, LanternKit.Terror);
                }

                LanternKit.Strike(player, foe, centre, LanternKit.Damage(0f, 0f, 0f, 0f, 0f, 0f, 0f, 8f), 10f, 2f);
            }
            LanternPowers.Pose(player, 1);
            LanternPowers.Fx(FxGaze, Colour, centre, new Vector3(12f, 0f, 0f));
            return true;
        }

        /// <summary>
        /// Tries to summon a friendly skeleton 2 metres ahead and 1.6 metres to each side. i = -1
        /// gives the left spot and i = +1 the right, because Cross(up, forward) points to the
        /// player's right.
        /// </summary>
        private static bool Thralls(Player player)
        {
            Vector3 forward = LanternConstructs.Flat(player);
            Vector3 side = Vector3.Cross(Vector3.up, forward);
            bool woke = false;
            for (int i = -1; i <= 1; i += 2)
            {
                Vector3 at = LanternConstructs.Ground(player.transform.position + forward * 2f + side * (1.6f * i));
                // Each successful summon also deals a 2.5 metre burst at its spot. The cast
                // succeeds and poses if at least one skeleton rises; with none it returns false.
                if (LanternKit.Summon(player, "Skeleton_Friendly", at, 30f, 2))
                {
                    woke = true;
                    LanternPowers.Fx(FxThralls, Colour, at, Vector3.zero);
                    LanternKit.Area(player, at, 2.5f, LanternKit.Damage(0f, 0f, 20f, 0f, 10f, 0f, 0f, 0f), 20f, 1.5f, _cold);
                    LanternPowers.Fx(FxRise, Colour, at, new Vector3(2.5f, 0f, 0f));
                }
            }

            if (woke)
            {
                LanternPowers.Pose(player, 6);
            }
            return woke;
        }

        // --- the Helgate (grand) ---------------------------------------------

        private static bool Helgate(Player player)
        {
            // Opens a gate up to 20 metres away. Nine pull pulses at 0.6, 1.1 … 4.6 seconds hit
            // foes within 10 metres, then a final blast at 5.2 seconds hits foes within 11.
            Vector3 centre = LanternConstructs.Aimed(player, 20f);
            LanternPowers.Pose(player, 12);
            LanternPowers.Fx(FxHelgate, Colour, centre, new Vector3(10f, 5f, 0f));

            for (int pulse = 0; pulse < 9; pulse++)
            {
                LanternConstructs.AfterLasting(0.6f + pulse * 0.5f, () =>
                {
                    foreach (Character foe in LanternKit.Foes(player, centre, 10f))
                    {
                        // The hit direction points from the foe toward the centre on the
                        // horizontal plane. A foe standing at the centre gets straight up,
                        // avoiding a zero vector.
                        Vector3 push = centre - foe.transform.position;
                        push.y = 0f;
                        // Bosses get 0 instead of 45 for the last Blow argument.
                        HitData hit = LanternPowers.Blow(player, foe, centre, LanternKit.Damage(0f, 0f, 0f, 0f, 8f, 0f, 0f, 12f), foe.IsBoss() ? 0f : 45f);
                        hit.m_dir = push.sqrMagnitude < 0.01f ? Vector3.up : push.normalized;
                        hit.m_staggerMultiplier = 0.5f;
                        foe.Damage(hit);
                    }
                });
            }

            LanternConstructs.AfterLasting(5.2f, () =>
            {
                foreach (Character foe in LanternKit.Foes(player, centre, 11f))
                {
                    HitData.DamageTypes damage = LanternKit.Damage(0f, 0f, 0f, 0f, 60f, 0f, 0f, 120f);
                    // Non-bosses below 15 percent health take damage equal to their health plus
                    // 10. A foe with 8 of 100 health takes 18.
                    if (!foe.IsBoss() && foe.GetHealthPercentage() < 0.15f)
                    {
                        damage.m_damage = foe.GetHealth() + 10f;
                    }

                    HitData hit = LanternPowers.Blow(player, foe, centre, damage, 120f);
                    hit.m_dir = Vector3.up;
                    hit.m_staggerMultiplier = 5f;
                    // The final blast cannot be blocked or dodged, and it uses a fivefold stagger
                    // multiplier.
                    hit.m_blockable = false;
                    hit.m_dodgeable = false;
                    foe.Damage(hit);
                }
                LanternPowers.Fx(FxHelgateEnd, Colour, centre, new Vector3(10f, 0f, 0f));
            });
            return true;
        }

        // --- what everyone can see -------------------------------------------

        private static void ShowDread(int colour, Vector3 at, Vector3 unused)
        {
            Color tone = Color.Lerp(LanternRing.Tone(colour), new Color(0.75f, 0.85f, 1f, 1f), 0.5f);
            LanternLooks.Burst("vfx_ghost_hit", at, tone, 0.9f, false);
            LanternWave.Ring(at, tone, 1.2f, 0.3f);
        }

        /// <summary>
        /// The size vector picks the look. A y below 0.5 draws a faint scorch and ghost sound;
        /// otherwise it draws spires, a burst and a ring. x is the radius, never below 1.
        /// </summary>
        private static void ShowGrave(int colour, Vector3 at, Vector3 size)
        {
            Color tone = LanternRing.Tone(colour);
            float bound = Mathf.Max(1f, size.x);
            if (size.y < 0.5f)
            {
                LanternLooks.Scorch(at, Color.Lerp(tone, Color.white, 0.3f), bound * 0.6f, 1.2f);
                LanternLooks.Sound("sfx_ghost_idle", at, false);
                return;
            }

            LanternShow.Spires(at, Color.Lerp(tone, Color.white, 0.45f), bound, 7, 1.3f);
            LanternLooks.Burst("vfx_ghost_death", at + Vector3.up, tone, 1.1f, false);
            LanternLooks.Sound("sfx_skeleton_rise", at, false);
            LanternWave.Ring(at + Vector3.up * 0.2f, tone, bound, 0.4f);
        }

        private static void ShowChill(int colour, Vector3 at, Vector3 size)
        {
            Color tone = Color.Lerp(LanternRing.Tone(colour), new Color(0.75f, 0.85f, 1f, 1f), 0.6f);
            LanternWave.Ring(at + Vector3.up * 0.3f, tone, Mathf.Max(1f, size.x), 0.5f);
            LanternLooks.Sound("sfx_Frost_Start", at, false);
        }

        private static void ShowRise(int colour, Vector3 at, Vector3 size)
        {
            Color tone = LanternRing.Tone(colour);
            LanternShow.Spires(at, Color.Lerp(tone, Color.white, 0.45f), Mathf.Max(1f, size.x), 6, 1.2f);
            LanternLooks.Sound("sfx_bones_pick", at, false);
        }

        private static void ShowShard(int colour, Vector3 from, Vector3 to)
        {
            LanternShow.Shot(from, to, LanternRing.Tone(colour), 0.9f, "vfx_ghost_hit", "sfx_ghost_attack");
        }

        /// <summary>
        /// Reads the charge from the length of the way vector, which is 0.6 to 1 times the flat
        /// forward sent by TollRelease. The flash, the shake and the ring radius of 6 times
        /// strength all grow with it.
        /// </summary>
        private static void ShowToll(int colour, Vector3 at, Vector3 way)
        {
            Color tone = LanternRing.Tone(colour);
            float strength = way.magnitude;
            LanternShow.Cone(at, way, tone, 12f, 75f, 0.45f, "fx_Fader_Roar", "sfx_fader_bell");
            LanternLooks.Sound("sfx_ghost_alert", at, false);
            LanternLooks.Flash(at, tone, 10f, 3f + strength * 2f, 0.5f);
            LanternLooks.Shake(at, 20f, 0.5f + strength);
            LanternWave.Ring(at, tone, 6f * strength, 0.5f);
        }

        private static void ShowBones(int colour, Vector3 at, Vector3 size)
        {
            Color tone = LanternRing.Tone(colour);
            LanternShow.Spires(at, Color.Lerp(tone, Color.white, 0.45f), size.x, 14, 1.6f);
            LanternLooks.Burst("vfx_skullpile_destroyed", at, tone, 1.2f, false);
            LanternLooks.Burst("fx_fenring_icenova", at, tone, 0.8f, false);
            LanternLooks.Sound("sfx_skeleton_rise", at, false);
            LanternLooks.Sound("sfx_bones_pick", at, false);
            LanternLooks.Impact(at, tone, 0.8f);
        }

        private static void ShowGate(int colour, Vector3 from, Vector3 to)
        {
            Color tone = LanternRing.Tone(colour);
            LanternLooks.Burst("vfx_ghost_spawn", from + Vector3.up, tone, 1f, false);
            LanternLooks.Burst("vfx_ghost_death", to + Vector3.up, tone, 1f, false);
            LanternLooks.Sound("sfx_raven_teleport", from, false);
            LanternLooks.Sound("sfx_ghost_hurt", to, false);
            LanternFlash.Line(from + Vector3.up, to + Vector3.up, tone, 0.3f, 0.35f, false);
            LanternWave.Ring(to, tone, 2.5f, 0.35f);
        }

        private static void ShowVeil(int colour, Vector3 at, Vector3 unused)
        {
            Color tone = LanternRing.Tone(colour);
            LanternLooks.Burst("vfx_ghost_death", at, tone, 1.2f, false);
            LanternLooks.Sound("sfx_ghost_idle", at, false);
            LanternWave.Ring(at, tone, 3f, 0.5f);
        }

        private static void ShowGaze(int colour, Vector3 at, Vector3 size)
        {
            LanternShow.Nova(at, LanternRing.Tone(colour), size.x, "fx_Fader_Roar", "sfx_ghost_alert", 0.6f);
            LanternLooks.Burst("vfx_ghost_spawn", at + Vector3.up * 1.6f, LanternRing.Tone(colour), 1.4f, false);
        }

        private static void ShowThralls(int colour, Vector3 at, Vector3 unused)
        {
            Color tone = LanternRing.Tone(colour);
            LanternLooks.Burst("fx_summon_skeleton_spawn", at, tone, 1f, false);
            LanternLooks.Sound("sfx_skull_summon_skeleton", at, false);
            LanternField.Lay(at, tone, 1.4f, 1.2f, 2f, 0.4f);
        }

        /// <summary>
        /// The radius is never below 2, and the height passed to the field never below 1. Helgate
        /// sends 10 and 5.
        /// </summary>
        private static void ShowHelgate(int colour, Vector3 at, Vector3 size)
        {
            Color tone = LanternRing.Tone(colour);
            float bound = Mathf.Max(2f, size.x);
            LanternShow.Field(at, tone, bound, Mathf.Max(1f, size.y), -3f, 0.15f, "fx_Fader_Fissure_Prespawn");
            LanternShow.Spires(at, Color.Lerp(tone, Color.white, 0.4f), bound, 22, 2.2f);
            LanternLooks.Burst("vfx_prespawn_fader", at, tone, 1.6f, false);
            LanternLooks.Sound("sfx_prespawn_fader", at, false);
            LanternLooks.Sound("sfx_fader_bell", at, false);
            LanternLooks.Shake(at, 40f, 1.4f);
            LanternWave.Ring(at, tone, bound, 0.8f);
        }

        /// <summary>
        /// Plays the final blast of the Helgate at radius 10. The scorch uses that radius, and the
        /// ring reaches 1.3 times it.
        /// </summary>
        private static void ShowHelgateEnd(int colour, Vector3 at, Vector3 size)
        {
            Color tone = LanternRing.Tone(colour);
            float bound = Mathf.Max(2f, size.x);
            LanternPillar.Raise(at, tone);
            LanternShow.Spires(at, Color.Lerp(tone, Color.white, 0.5f), bound, 30, 3f);
            LanternLooks.Burst("vfx_ghost_death", at + Vector3.up, tone, 3f, false);
            LanternLooks.Burst("fx_fader_meteor_hit", at, tone, 1.4f, false);
            LanternLooks.Sound("sfx_frozenking_doubleslam_explosion", at, false);
            LanternLooks.Sound("sfx_ghosts_death", at, false);
            LanternLooks.Flash(at + Vector3.up * 4f, tone, 14f, 2.5f, 0.6f);
            LanternLooks.Shake(at, 50f, 2.4f);
            LanternLooks.Scorch(at, tone, bound, 6f);
            LanternWave.Ring(at, tone, bound * 1.3f, 0.7f);
        }
    }
}
