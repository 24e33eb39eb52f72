/*
 * Runs the local player's armor powers. Tick calls Mark, Coil, Talon, Wingbeat and Dive in that
 * order, and each power gates itself with its own Time.time cooldown stamp. Wingbeat and Dive are
 * linked through _beatAt: a mid-air double jump arms a dive that fires on the next landing near a
 * foe. Descend is shared by that landing dive and by FullBar, so both use the same cooldown. Two
 * Harmony prefixes on Character damage add spirit damage to hits the local player deals and cut
 * the fire the player takes. _bursting stops those prefixes from reacting to this class's own
 * strikes. The Class types below read each power's numbers from a parameter dictionary into rule
 * objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using CysaRa.Api;
using UnityEngine;

namespace CysaRa.Content
{
    // The Sky Dragon set. Single pieces mark, coil, claw and beat on their own; enough pieces of
    // the set dive on landing after a wingbeat, feed the held legend's charge on a kill, and may
    // dive on a full bar.
    [HarmonyPatch]
    internal static class DalretorSet
    {
        /// <summary>
        /// Reflected accessor for the character's rigidbody. Wingbeat tests both the accessor and
        /// its result for null, so if either is missing the wingbeat does nothing.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Rigidbody> Body =
            SafeAccess.FieldRef<Character, Rigidbody>("m_body");
        internal static readonly Color Sky = new Color(0.45f, 0.72f, 1f, 1f);
        private const string SkyCore = "fx_DvergerMage_Nova_ring";

        /// <summary>
        /// The one character the brow gem has marked. Marked also checks _markedUntil, so a stale
        /// reference left here still reads as unmarked.
        /// </summary>
        private static Character _marked;
        private static float _markedUntil;
        /// <summary>
        /// When the mark spark was last shown. Setting it to 0 on a new mark makes the spark appear
        /// on the next Tick.
        /// </summary>
        private static float _markShownAt;
        /// <summary>
        /// Time.time values before which each power stays idle. A value of 0 means the power is
        /// ready.
        /// </summary>
        private static float _coilReady, _talonReady, _beatReady, _diveReady;
        /// <summary>
        /// A value of -10 means nothing is pending. Dive treats any negative _beatAt as "no
        /// wingbeat to follow up".
        /// </summary>
        private static float _jumpAt = -10, _beatAt = -10;
        /// <summary>
        /// _dodging keeps last call's dodge state so Talon can react only to the start of a dodge.
        /// _bursting is true while this class deals its own damage, so Struck skips those hits.
        /// </summary>
        private static bool _dodging, _bursting;

        // Counts of wingbeats, dives and full-bar dives.
        internal static int Beats, Dives, Bars;

        internal static float Growth(ItemDrop.ItemData item) => AllarixUlfhednar.Growth(item);

        /// <summary>
        /// Looks up the state a legend attached under key and casts it to T. The result is null for
        /// a missing legend, a missing key or a state of another type.
        /// </summary>
        private static T State<T>(Legend legend, string key) where T : class
        {
            return legend != null && legend.Classes.TryGetValue(key, out var state) ? state as T : null;
        }

        /// <summary>
        /// Returns the first worn item, in WornCached order, that both carries key state and passes
        /// LegendWaking.Opens for role. That item's state comes out as rule; any later matching
        /// pieces are ignored.
        /// </summary>
        private static ItemDrop.ItemData Piece<T>(Player player, string key, int role, out T rule)
            where T : class
        {
            rule = null;
            if (player == null) return null;
            foreach (var item in LegendGrowth.WornCached(player))
            {
                var state = State<T>(SupporterLegendaries.Of(item), key);
                if (state == null || !LegendWaking.Opens(item, role)) continue;
                rule = state;
                return item;
            }
            return null;
        }

        /// <summary>
        /// The first qualifying piece fixes rule, and with it the set name. Later pieces count only
        /// if their Set matches that name ordinally. The call fails when fewer than rule.Pieces are
        /// found. growth is the mean of the counted pieces: for example 0.2, 0.5 and 0.8 with
        /// Pieces 3 gives 0.5.
        /// </summary>
        private static bool Set<T>(Player player, string key, int role, out T rule,
            out float growth) where T : DalretorSetPower
        {
            rule = null;
            growth = 0f;
            if (player == null) return false;
            int pieces = 0;
            float sum = 0f;
            foreach (var item in LegendGrowth.WornCached(player))
            {
                var state = State<T>(SupporterLegendaries.Of(item), key);
                if (state == null || rule != null && !string.Equals(state.Set, rule.Set,
                        StringComparison.Ordinal) || !LegendWaking.Opens(item, role)) continue;
                rule = rule ?? state;
                pieces++;
                sum += Growth(item);
            }
            if (rule == null || pieces < rule.Pieces) return false;
            growth = sum / pieces;
            return true;
        }

        /// <summary>
        /// Counts the local player's worn pieces carrying key with the given set name. Unlike Set
        /// it does not test LegendWaking.Opens, so it can count pieces that Set skips.
        /// </summary>
        internal static int WornOf(string key, string set)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return 0;
            int pieces = 0;
            foreach (var item in LegendGrowth.WornCached(player))
                if (State<DalretorSetPower>(SupporterLegendaries.Of(item), key) is { } rule &&
                    string.Equals(rule.Set, set, StringComparison.Ordinal)) pieces++;
            return pieces;
        }

        internal static bool Marked(Character who) =>
            who != null && who == _marked && Time.time < _markedUntil;

        /// <summary>
        /// Other players go through the PvP check in PowerApi.CanHit; every other character goes
        /// through LegendPowers.Foe.
        /// </summary>
        private static bool Foe(Player player, Character who) =>
            who.IsPlayer() ? PowerApi.CanHit(player, who, true) : LegendPowers.Foe(player, who);

        /// <summary>
        /// Spawns an effect through LegendFx.Worn and tints it with the set colour. A null result,
        /// for example when nothing was spawned, is skipped.
        /// </summary>
        private static void Look(string look, Vector3 at, float scale, FxNear near)
        {
            var obj = LegendFx.Worn(look, at, Quaternion.identity, scale, 2f, near);
            if (obj != null) LegendKit.Drench(obj, Sky, 1f);
        }

        /// <summary>
        /// Clears the mark, the dodge edge and any pending jump or beat, but keeps cooldowns. It
        /// runs on death, from Tick when there is no live player, and when a talon or wingbeat
        /// legend is forgotten.
        /// </summary>
        internal static void Calm()
        {
            _marked = null;
            _markedUntil = 0f;
            _dodging = false;
            _jumpAt = _beatAt = -10f;
        }

        /// <summary>
        /// The order matters: Wingbeat stamps _beatAt and Dive reads it afterwards. An exception in
        /// any step skips the steps after it for this call only; it is logged, not thrown.
        /// </summary>
        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead())
            {
                Calm();
                return;
            }
            try
            {
                Mark(player);
                Coil(player);
                Talon(player);
                Wingbeat(player);
                Dive(player);
            }
            catch (Exception ex)
            {
                LegendKit.Warn("the sky dragon mail stumbled", ex);
            }
        }

        private static void Mark(Player player)
        {
            if (_marked == null) return;
            // A dead or expired mark is dropped here. A live mark gets a small spark above its
            // head at most once per second, unless effects are blinded.
            if (_marked.IsDead() || Time.time >= _markedUntil) _marked = null;
            else if (Time.time - _markShownAt > 1f && !LegendFx.Blind)
            {
                _markShownAt = Time.time;
                Look("vfx_HitSparks", _marked.GetTopPoint() + Vector3.up * 0.3f, 0.35f,
                    FxNear.Push);
            }
        }

        private static void Coil(Player player)
        {
            // Skips the worn-piece lookup entirely while on cooldown or at over 99.9% health.
            if (Time.time < _coilReady || player.GetHealthPercentage() > 0.999f) return;
            var item = Piece(player, "coiled_wyrm", 1, out CoiledWyrm rule);
            // Fires only at or below the Below fraction of max health. For example, with 200 max
            // health and Below 0.3 it fires at 60 health or less.
            if (item == null || player.GetHealth() > player.GetMaxHealth() * rule.Below) return;
            float g = Growth(item);
            // The cooldown is stamped before any damage is dealt, so an exception later in this
            // method still leaves it spent.
            _coilReady = Time.time + rule.CooldownOf(g);
            float radius = rule.RadiusOf(g);
            // Eight effects spaced 45° apart on a ring at 60% of the burst radius.
            for (int i = 0; i < 8; i++)
            {
                float a = Mathf.PI * 2f * i / 8;
                Look(rule.Look, LegendKit.Ground(player.transform.position +
                    new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius * 0.6f), 0.6f,
                    FxNear.Ground);
            }
            OdinsTwinBlades.Show(rule.Sound, player.GetCenterPoint());
            Burst(player, player.transform.position, radius,
                LegendKit.Bite(HitData.DamageType.Spirit, rule.SpiritOf(g)),
                rule.Push, 0.3f, rule.Pvp);
            // The heal is a rounded share of max health. For example, 150 max health with HealOf
            // 0.25 gives 37.5, which rounds to 38.
            float heal = Mathf.Round(player.GetMaxHealth() * rule.HealOf(g));
            if (heal > 0f) player.Heal(heal);
            LegendKit.Say(player, "legend_dalretor_coil_wakes");
        }

        private static void Talon(Player player)
        {
            bool dodging = player.InDodge();
            // Reacts only on the frame a dodge starts. _dodging is updated before the cooldown
            // test, so holding a dodge through a cooldown cannot trigger later.
            bool began = dodging && !_dodging;
            _dodging = dodging;
            if (!began || Time.time < _talonReady) return;
            var item = Piece(player, "talon_step", 1, out TalonStep rule);
            if (item == null) return;
            float g = Growth(item);
            _talonReady = Time.time + rule.CooldownOf(g);
            Vector3 from = player.transform.position;
            // The trail runs behind the player on flat ground. When the forward vector points
            // almost straight up or down, it falls back to world back.
            Vector3 back = -player.transform.forward;
            back.y = 0f;
            back = back.sqrMagnitude < 0.01f ? Vector3.back : back.normalized;
            // from and back are captured now, so the claw trail stays where the dodge began even
            // as the player moves on.
            Supporters.Run(Claws(player, rule, g, from, back));
        }

        private static IEnumerator Claws(Player player, TalonStep rule, float growth,
            Vector3 from, Vector3 back)
        {
            Vector3 side = Vector3.Cross(Vector3.up, back);
            // The claw count is bounded again here, whatever the rule holds.
            int claws = Mathf.Clamp(rule.Claws, 1, 5);
            // One tick every 0.5 s: Lasts 2 gives 4 ticks, and anything under 0.75 gives 1 tick.
            // The fire is split evenly across ticks, so a foe standing in one spot for the whole
            // trail takes FireOf in total.
            int ticks = Mathf.Max(1, Mathf.RoundToInt(rule.Lasts / 0.5f));
            float each = rule.FireOf(growth) / ticks;
            var beat = new WaitForSeconds(0.5f);
            for (int t = 0; t < ticks; t++)
            {
                // The trail stops as soon as the player is gone or dead.
                if (player == null || player.IsDead()) yield break;
                try
                {
                    for (int col = 0; col < claws; col++)
                    {
                        // Columns are centred on the path, 0.45 apart. For example, 3 claws sit at
                        // -0.45, 0 and 0.45.
                        float lat = (col - (claws - 1) * 0.5f) * 0.45f;
                        for (int seg = 0; seg < 3; seg++)
                        {
                            // Each column has three spots, at 0.4, 0.4 + Length/2 and 0.4 + Length
                            // behind the start.
                            Vector3 spot = LegendKit.Ground(from + side * lat +
                                back * (0.4f + rule.Length * seg / 2f));
                            // Effects are drawn only on even ticks; damage is dealt every tick.
                            if (t % 2 == 0) Look(rule.Look, spot, 0.3f, FxNear.Ground);
                            // A foe within 0.8 of several spots is struck once per spot in the
                            // same tick.
                            foreach (var who in Character.GetAllCharacters())
                            {
                                if (who == null || who == player || who.IsDead() ||
                                    Vector3.Distance(who.transform.position, spot) > 0.8f ||
                                    !Foe(player, who)) continue;
                                Strike(player, who,
                                    LegendKit.Bite(HitData.DamageType.Fire, each),
                                    0f, 0f, spot, who.IsPlayer() ? rule.Pvp : 1f);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception ends the whole trail rather than only skipping a tick.
                    LegendKit.Warn("the talon marks cooled", ex);
                    yield break;
                }
                yield return beat;
            }
        }

        /// <summary>
        /// Counts as airborne only when off the ground, not swimming, and not in any of three other
        /// flight modes.
        /// </summary>
        private static bool Airborne(Player player) =>
            !player.IsOnGround() && !player.IsSwimming() && !LanternRing.Flying &&
            !AdminRegalia.Flying && !RavensFlight.Flying;

        private static void Wingbeat(Player player)
        {
            if (Ui.Busy() || KeyActions.Typing()) return;
            // Every jump press passes through here, so a press on the ground resets the double-tap
            // timer.
            if (!Keys.ButtonDown("Jump") && !Keys.ButtonDown("JoyJump")) return;
            if (!Airborne(player)) { _jumpAt = -10f; return; }
            // The first mid-air press only records its time. A second press within 0.4 s falls
            // through and fires the wingbeat.
            if (Time.time - _jumpAt > 0.4f) { _jumpAt = Time.time; return; }
            _jumpAt = -10f;
            // The double press is used up even during cooldown, so a fresh pair of presses is
            // needed afterwards.
            if (Time.time < _beatReady) return;
            var item = Piece(player, "dragon_wingbeat", 1, out DragonWingbeat rule);
            if (item == null) return;
            Rigidbody body = Body != null ? Body(player) : null;
            if (body == null) return;
            float g = Growth(item);
            _beatReady = Time.time + rule.CooldownOf(g);
            Vector3 forward = player.transform.forward;
            forward.y = 0f;
            forward = forward.sqrMagnitude < 0.01f ? Vector3.forward : forward.normalized;
            Vector3 v = body.linearVelocity;
            // Keeps 30% of horizontal speed, zeroes the fall, then adds the boost. For example,
            // velocity (10, -5, 0) facing +z with Forward 6 and Up 8 becomes (3, 8, 6).
            body.linearVelocity = new Vector3(v.x * 0.3f, 0f, v.z * 0.3f) +
                forward * rule.Forward + Vector3.up * rule.Up;
            Look(rule.Look, player.transform.position + Vector3.up * 1.2f, 0.8f,
                FxNear.Push);
            OdinsTwinBlades.Show(rule.Sound, player.GetCenterPoint());
            // Arms Dive for the next landing.
            _beatAt = Time.time;
            Beats++;
        }

        private static void Dive(Player player)
        {
            // Nothing is armed.
            if (_beatAt < 0f) return;
            // A landing more than 3 s after the beat no longer counts, and the arm is dropped.
            if (Time.time - _beatAt > 3f) { _beatAt = -10f; return; }
            // Waits at least 0.3 s, so the ground contact at the moment of the beat does not
            // count.
            if (Time.time - _beatAt < 0.3f || !player.IsOnGround()) return;
            // The arm is cleared before the set and cooldown tests, so one wingbeat gives at most
            // one dive attempt.
            _beatAt = -10f;
            if (Time.time < _diveReady || !Set(player, "sky_dragon", 3, out SkyDragon rule,
                    out float growth)) return;
            Vector3 at = player.transform.position;
            bool near = false;
            // A dive needs at least one foe within Near of the landing spot. Otherwise nothing
            // happens and the cooldown is not spent.
            foreach (var who in Character.GetAllCharacters())
            {
                if (who == null || who == player || who.IsDead() ||
                    Vector3.Distance(who.transform.position, at) > rule.Near || !Foe(player, who)) continue;
                near = true;
                break;
            }
            if (!near) return;
            Descend(player, rule, growth, "legend_dalretor_dive");
        }

        private static void Descend(Player player, SkyDragon rule, float growth, string said)
        {
            Vector3 at = player.transform.position;
            // Both the landing dive and the full-bar dive use this flat cooldown; growth does not
            // shorten it.
            _diveReady = Time.time + rule.Cooldown;
            float radius = rule.RadiusOf(growth);
            // The effect scale is radius/6 bounded to 1–2: radius 9 gives 1.5 and radius 4 gives
            // 1. It is then multiplied by LegendFx.Big.
            float g = Mathf.Clamp(radius / 6f, 1f, 2f) * LegendFx.Big(0.8f, 1f);
            LegendFlourish.Circle(SkyCore, at, g * 1.6f, g, Sky, 1f, radius, LegendFx.Many(5, 8));
            LegendFlourish.Boom(at, radius, Sky);
            Supporters.Run(Rolling(rule.Look, at, radius));
            OdinsTwinBlades.Show(rule.Sound, player.GetCenterPoint());
            Burst(player, at, radius,
                LegendKit.Bite(HitData.DamageType.Spirit, rule.SpiritOf(growth)),
                rule.Push, 0.4f, rule.Pvp);
            Dives++;
            LegendKit.Say(player, said);
        }

        /// <summary>
        /// Three rings at 40%, 70% and full radius, drawn 0.1 s apart. Odd rings are turned half a
        /// step so their effects sit between those of the ring before.
        /// </summary>
        private static IEnumerator Rolling(string look, Vector3 at, float radius)
        {
            float[] rings = { 0.4f, 0.7f, 1f };
            for (int r = 0; r < rings.Length; r++)
            {
                int n = LegendFx.Many(6, 10);
                float turned = r % 2 == 0 ? 0f : 0.5f;
                for (int i = 0; i < n; i++)
                {
                    float a = Mathf.PI * 2f * (i + turned) / n;
                    Look(look, LegendKit.Ground(at + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) *
                        radius * rings[r]), 0.9f * LegendFx.Big(0.8f, 1.35f), FxNear.Ground);
                }
                yield return new WaitForSeconds(0.1f);
            }
        }

        /// <summary>
        /// Entry point for the full-bar dive. It acts only for the live local player and is blocked
        /// by the same _diveReady as the landing dive.
        /// </summary>
        internal static void FullBar(Player player)
        {
            if (player == null || player.IsDead() || player != Player.m_localPlayer ||
                Time.time < _diveReady) return;
            try
            {
                // Also needs the rule's Bar flag. No nearby foe is needed here, unlike the landing
                // dive.
                if (Set(player, "sky_dragon", 3, out SkyDragon rule, out float growth) && rule.Bar)
                {
                    Bars++;
                    // Bars is counted here, and Descend adds to Dives as well.
                    Descend(player, rule, growth, "solvadex_sky_dragon_bar");
                }
            }
            catch (Exception ex)
            {
                LegendKit.Warn("the sky dragon missed the full bar", ex);
            }
        }

        private static void Burst(Player player, Vector3 centre, float radius,
            HitData.DamageTypes bite, float push, float lift, float pvpShare)
        {
            // Every hit from a burst passes through the Character.Damage prefix. This flag makes
            // Struck skip them, and finally always clears it.
            _bursting = true;
            try
            {
                foreach (var who in Character.GetAllCharacters())
                {
                    if (who == null || who == player || who.IsDead() ||
                        Vector3.Distance(who.transform.position, centre) > radius || !Foe(player, who))
                        continue;
                    Strike(player, who, bite, push, lift, centre, who.IsPlayer() ? pvpShare : 1f);
                }
            }
            finally { _bursting = false; }
        }

        /// <summary>
        /// Builds an unblockable, undodgeable hit. share scales both damage and push; callers pass
        /// the PvP share for players and 1 for others.
        /// </summary>
        private static void Strike(Player player, Character who, HitData.DamageTypes bite,
            float push, float lift, Vector3 from, float share)
        {
            if (who == null || who == player) return;
            // The previous flag is restored afterwards, so a Strike called from inside Burst
            // leaves it set for the rest of the burst.
            bool prev = _bursting;
            _bursting = true;
            try
            {
                Vector3 side = who.transform.position - from;
                side.y = 0f;
                // The push points horizontally from the source to the target. It falls back to the
                // player's forward when the target stands on the source point.
                side = side.sqrMagnitude < 0.01f ? player.transform.forward : side.normalized;
                var hit = new HitData();
                hit.m_damage = bite;
                hit.m_damage.Modify(share);
                hit.m_pushForce = push * share;
                // A heavy stagger is given only to non-player, non-boss targets when there is
                // push; otherwise the normal stagger applies.
                hit.m_staggerMultiplier =
                    who.IsPlayer() || who.IsBoss() || push <= 0f ? 1f : 100f;
                hit.m_blockable = false;
                hit.m_dodgeable = false;
                hit.m_hitType = HitData.HitType.PlayerHit;
                hit.m_point = who.GetCenterPoint();
                // lift tilts the push upward before normalising. For example, side (1, 0, 0) with
                // lift 0.4 becomes about (0.93, 0.37, 0).
                hit.m_dir = (side + Vector3.up * lift).normalized;
                hit.SetAttacker(player);
                who.Damage(hit);
            }
            finally { _bursting = prev; }
        }

        /// <summary>
        /// A kill feeds the held legend's charge only while that legend is held and the set counts
        /// enough pieces. A Fed of 0 adds nothing.
        /// </summary>
        internal static void Killed(Player player, Character victim)
        {
            if (player == null || victim == null || !Dalretor.Holds(player) ||
                !Set(player, "sky_dragon", 3, out SkyDragon rule, out _)) return;
            var legend = Dalretor.Held(player, out _);
            if (legend != null && rule.Fed > 0) LegendCharge.Fill(player, legend, rule.Fed);
        }

        /// <summary>
        /// Sees every damage call. It acts only on hits by the local player (GameAccess.ByLocal) on
        /// others, and not during this class's own strikes or LegendShots.Landing.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static void Struck(Character __instance, HitData hit)
        {
            Player player = Player.m_localPlayer;
            if (__instance == null || hit == null || player == null || __instance == player ||
                _bursting || LegendShots.Landing || !GameAccess.ByLocal(hit, player)) return;
            try
            {
                // total is read before any bonus is added, so the gem and set bonuses both build
                // on the original damage.
                float total = hit.m_damage.GetTotalDamage();
                if (total <= 0f || __instance.IsDead() || !Foe(player, __instance)) return;
                bool pvp = __instance.IsPlayer();

                var item = Piece(player, "brow_gem", 1, out BrowGem gem);
                if (item != null)
                {
                    // A marked target takes extra spirit damage of total × BonusOf, halved against
                    // players. For example, 100 damage with BonusOf 0.2 adds 20 spirit.
                    if (Marked(__instance))
                        hit.m_damage.m_spirit += total * gem.BonusOf(Growth(item)) *
                            (pvp ? 0.5f : 1f);
                    else if (!hit.m_ranged || _marked == null || _marked.IsDead())
                    {
                        _marked = __instance;
                        _markShownAt = 0f;
                    }
                    // Every hit on the marked target refreshes how long the mark lasts.
                    if (_marked == __instance) _markedUntil = Time.time + gem.Lasts;
                }

                // The set share is added on top of any gem bonus, scaled by the set's PvP factor
                // against players.
                if (Set(player, "spirit_and_flame", 2, out SpiritAndFlame flame, out float g))
                    hit.m_damage.m_spirit += total * flame.ShareOf(g) * (pvp ? flame.Pvp : 1f);
            }
            catch (Exception ex)
            {
                LegendKit.Warn("the brow gem dimmed", ex);
            }
        }

        // The fire the wearer of the spirit and flame set takes is cut down.
        [HarmonyPrefix, HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static void Scorched(Character __instance, HitData hit)
        {
            // Acts only when the local player is the one being hit and the hit carries fire. For
            // example, FireTaken 0.4 turns 50 fire into 20.
            Player player = Player.m_localPlayer;
            if (__instance == null || hit == null || player == null || __instance != player ||
                player.IsDead() || hit.m_damage.m_fire <= 0f) return;
            try
            {
                if (Set(player, "spirit_and_flame", 2, out SpiritAndFlame flame, out _))
                    hit.m_damage.m_fire *= Mathf.Clamp01(flame.FireTaken);
            }
            catch (Exception ex)
            {
                LegendKit.Warn("the spirit and flame slipped", ex);
            }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Player), "OnDeath", new Type[] { })]
        private static void Fallen(Player __instance)
        {
            // Clears only the transient state; cooldowns survive death.
            if (__instance != null && __instance == Player.m_localPlayer) Calm();
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Player), "OnDestroy")]
        private static void Leaving(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer) return;
            Calm();
            // When the local player object is destroyed, cooldowns are zeroed as well, so every
            // power starts ready again.
            _coilReady = _talonReady = _beatReady = _diveReady = 0f;
        }
    }

    // The brow gem.
    internal sealed class BrowGemClass : UlfhednarClass
    {
        internal const string Key = "brow_gem";
        internal override string Name => Key;
        /// <summary>
        /// Returns null when Worn rejects the legend. Each Num call's last two arguments are
        /// bounds, and grown values use the base value as their lower bound.
        /// </summary>
        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Worn(legend, Key, problems)) return null;
            var r = new BrowGem();
            r.Lasts = PackClass.Num(p, "lasts", r.Lasts, 1f, 30f);
            r.Bonus = PackClass.Num(p, "bonus", r.Bonus, 0f, 1f);
            r.GrownBonus = PackClass.Num(p, "grown_bonus", r.GrownBonus, r.Bonus, 1f);
            r.Look = LegendDefinitions.Str(p, "look", r.Look);
            return r;
        }
        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state) =>
            state is BrowGem r ? r.Describe(item) : "";
    }

    // The coiled wyrm.
    internal sealed class CoiledWyrmClass : UlfhednarClass
    {
        internal const string Key = "coiled_wyrm";
        internal override string Name => Key;
        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Worn(legend, Key, problems)) return null;
            var r = new CoiledWyrm();
            r.Below = PackClass.Num(p, "below", r.Below, 0.05f, 0.9f);
            r.Heal = PackClass.Num(p, "heal", r.Heal, 0f, 1f);
            r.GrownHeal = PackClass.Num(p, "grown_heal", r.GrownHeal, r.Heal, 1f);
            r.Radius = PackClass.Num(p, "radius", r.Radius, 1f, 20f);
            r.GrownRadius = PackClass.Num(p, "grown_radius", r.GrownRadius, r.Radius, 30f);
            r.Spirit = PackClass.Num(p, "spirit", r.Spirit, 0f, 500f);
            r.GrownSpirit = PackClass.Num(p, "grown_spirit", r.GrownSpirit, r.Spirit, 800f);
            r.Push = PackClass.Num(p, "push", r.Push, 0f, 300f);
            r.Cooldown = PackClass.Num(p, "cooldown", r.Cooldown, 10f, 1800f);
            // The grown cooldown takes the base cooldown as its upper bound, so growth can only
            // shorten it.
            r.GrownCooldown = PackClass.Num(p, "grown_cooldown", r.GrownCooldown, 10f, r.Cooldown);
            r.Look = LegendDefinitions.Str(p, "look", r.Look);
            r.Sound = LegendDefinitions.Str(p, "sound", r.Sound);
            r.Pvp = PackClass.Num(p, "pvp", r.Pvp, 0f, 1f);
            return r;
        }
        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state) =>
            state is CoiledWyrm r ? r.Describe(item) : "";
    }

    // The talon step.
    internal sealed class TalonStepClass : UlfhednarClass
    {
        internal const string Key = "talon_step";
        internal override string Name => Key;
        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Worn(legend, Key, problems)) return null;
            var r = new TalonStep();
            r.Claws = PackClass.Int(p, "claws", r.Claws, 1, 5);
            r.Length = PackClass.Num(p, "length", r.Length, 0.5f, 6f);
            r.Lasts = PackClass.Num(p, "lasts", r.Lasts, 0.5f, 10f);
            r.Fire = PackClass.Num(p, "fire", r.Fire, 0f, 300f);
            r.GrownFire = PackClass.Num(p, "grown_fire", r.GrownFire, r.Fire, 400f);
            r.Cooldown = PackClass.Num(p, "cooldown", r.Cooldown, 0.5f, 60f);
            r.GrownCooldown = PackClass.Num(p, "grown_cooldown", r.GrownCooldown, 0.5f, r.Cooldown);
            r.Look = LegendDefinitions.Str(p, "look", r.Look);
            r.Pvp = PackClass.Num(p, "pvp", r.Pvp, 0f, 1f);
            return r;
        }
        /// <summary>
        /// Forgetting this legend clears the shared mark and jump state for every power, not only
        /// the talon's.
        /// </summary>
        internal override void Forget(Legend legend, object state) => DalretorSet.Calm();
        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state) =>
            state is TalonStep r ? r.Describe(item) : "";
    }

    // The dragon wingbeat.
    internal sealed class DragonWingbeatClass : UlfhednarClass
    {
        internal const string Key = "dragon_wingbeat";
        internal override string Name => Key;
        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Worn(legend, Key, problems)) return null;
            var r = new DragonWingbeat();
            r.Up = PackClass.Num(p, "up", r.Up, 0f, 14f);
            r.Forward = PackClass.Num(p, "forward", r.Forward, 0f, 14f);
            r.Cooldown = PackClass.Num(p, "cooldown", r.Cooldown, 1f, 120f);
            r.GrownCooldown = PackClass.Num(p, "grown_cooldown", r.GrownCooldown, 1f, r.Cooldown);
            r.Window = PackClass.Num(p, "window", r.Window, 0.15f, 1f);
            r.Look = LegendDefinitions.Str(p, "look", r.Look);
            r.Sound = LegendDefinitions.Str(p, "sound", r.Sound);
            return r;
        }
        internal override void Forget(Legend legend, object state) => DalretorSet.Calm();
        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state) =>
            state is DragonWingbeat r ? r.Describe(item) : "";
    }

    // The spirit and flame set power.
    internal sealed class SpiritAndFlameClass : UlfhednarClass
    {
        internal const string Key = "spirit_and_flame";
        internal override string Name => Key;
        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Worn(legend, Key, problems)) return null;
            var r = new SpiritAndFlame();
            r.Set = LegendDefinitions.Str(p, "set", r.Set);
            // Pieces is how many matching set pieces Set requires before the spirit share and fire
            // cut apply.
            r.Pieces = PackClass.Int(p, "pieces", r.Pieces, 1, 4);
            r.Share = PackClass.Num(p, "share", r.Share, 0f, 1f);
            r.GrownShare = PackClass.Num(p, "grown_share", r.GrownShare, r.Share, 1f);
            r.FireTaken = PackClass.Num(p, "fire_taken", r.FireTaken, 0.1f, 1f);
            r.Pvp = PackClass.Num(p, "pvp", r.Pvp, 0f, 1f);
            return r;
        }
        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state) =>
            state is SpiritAndFlame r ? r.Describe(item) : "";
    }

    // The sky dragon set power: the dive after a wingbeat, and on a full bar.
    internal sealed class SkyDragonClass : UlfhednarClass
    {
        internal const string Key = "sky_dragon";
        internal override string Name => Key;
        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Worn(legend, Key, problems)) return null;
            var r = new SkyDragon();
            r.Set = LegendDefinitions.Str(p, "set", r.Set);
            r.Pieces = PackClass.Int(p, "pieces", r.Pieces, 1, 4);
            r.Radius = PackClass.Num(p, "radius", r.Radius, 2f, 20f);
            r.GrownRadius = PackClass.Num(p, "grown_radius", r.GrownRadius, r.Radius, 30f);
            r.Spirit = PackClass.Num(p, "spirit", r.Spirit, 0f, 600f);
            r.GrownSpirit = PackClass.Num(p, "grown_spirit", r.GrownSpirit, r.Spirit, 900f);
            r.Push = PackClass.Num(p, "push", r.Push, 0f, 400f);
            r.Cooldown = PackClass.Num(p, "cooldown", r.Cooldown, 2f, 300f);
            r.Window = PackClass.Num(p, "window", r.Window, 0.5f, 10f);
            r.Near = PackClass.Num(p, "near", r.Near, 0.5f, 10f);
            // Fed is the charge Killed adds to the held legend on each kill.
            r.Fed = PackClass.Int(p, "fed", r.Fed, 0, 4);
            // Bar must be true for FullBar to dive.
            r.Bar = LegendDefinitions.Bool(p, "bar", r.Bar);
            r.Look = LegendDefinitions.Str(p, "look", r.Look);
            r.Sound = LegendDefinitions.Str(p, "sound", r.Sound);
            r.Pvp = PackClass.Num(p, "pvp", r.Pvp, 0f, 1f);
            return r;
        }
        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state) =>
            state is SkyDragon r ? r.Describe(item) : "";
    }
}
