/*
 * Runs the Dalretor powers for the local player. Tick is called from outside and steps the mark,
 * coil, talon, wingbeat and dive each frame, while Harmony prefixes on Character.Damage and
 * RPC_Damage add spirit to outgoing hits and cut incoming fire. Piece finds one worn item carrying
 * a class, and Set counts matching pieces and averages their growth. Burst and Strike deal the
 * powers' own damage under the _bursting guard, which keeps the damage hook from boosting those
 * hits again. All timing state is static and measured in Time.time. Calm drops transient state on
 * death or class removal, and Leaving also clears the cooldowns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using CysaRa.Api;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CysaRa.Content
{
    /// <summary>
    /// The powers of the five Dalretor pieces. Single pieces carry the
    /// brow gem, the coiled wyrm, the talon step and the dragon wingbeat;
    /// the pieces counted together carry spirit and flame and the sky
    /// dragon's descent. Growth averages across the contributing pieces.
    /// Client side — it runs for the local player only.
    /// </summary>
    [HarmonyPatch]
    internal static class DalretorSet
    {
        /// <summary>
        /// The ring effect Descend spreads around the landing spot.
        /// </summary>
        private const string SkyCore = "fx_DvergerMage_Nova_ring";
        internal static readonly Color Sky = new(0.45f, 0.72f, 1f, 1f);

        /// <summary>
        /// The foe the brow gem has marked, the time the mark lapses, and when its sparks were last
        /// shown.
        /// </summary>
        private static Character _marked;
        private static float _markedUntil;
        private static float _markShownAt;
        /// <summary>
        /// The time each power's cooldown ends, in Time.time; 0 means the power is ready.
        /// </summary>
        private static float _coilReady;
        private static float _talonReady;
        private static float _beatReady;
        private static float _diveReady;
        /// <summary>
        /// The dodge state from the last tick, so Talon fires only on the tick a dodge begins.
        /// </summary>
        private static bool _dodging;
        /// <summary>
        /// The time of the first airborne jump press of a double tap; -10 means no tap is pending.
        /// </summary>
        private static float _jumpAt = -10f;
        /// <summary>
        /// The time of the last wingbeat, which Dive uses to watch for a landing; -10 means there
        /// is nothing to watch.
        /// </summary>
        private static float _beatAt = -10f;
        /// <summary>
        /// True while Burst or Strike deals damage, so Struck leaves those hits alone.
        /// </summary>
        private static bool _bursting;

        /// <summary>Diagnostics — the soak labels by these.</summary>
        internal static int Beats;
        /// <summary>
        /// Dives counts every Descend, whether from a dive or a full bar; Bars counts only the
        /// full-bar ones.
        /// </summary>
        internal static int Dives;
        internal static int Bars;

        internal static float Growth(ItemDrop.ItemData item)
            => AllarixUlfhednar.Growth(item);

        // ------------------------------------------------------------------
        // finding the state
        // ------------------------------------------------------------------
        private static T State<T>(Legend legend, string key) where T : class
        {
            // Returns null when the item has no legend, when the legend lacks the key, or when the
            // stored state is another type.
            if (legend == null || !legend.Classes.TryGetValue(key, out var bucket))
                return null;
            return bucket as T;
        }

        /// <summary>The worn piece carrying a class the wearer's station has
        /// woken — or none.</summary>
        private static ItemDrop.ItemData Piece<T>(Player player, string key, int role, out T rule)
            where T : class
        {
            rule = null;
            if (player == null) return null;

            // The first worn item in WornCached order that carries the class and passes
            // LegendWaking.Opens for the role wins, and later items are ignored.
            foreach (var item in LegendGrowth.WornCached(player))
            {
                var state = State<T>(SupporterLegendaries.Of(item), key);
                if (state == null) continue;
                if (!LegendWaking.Opens(item, role)) continue;

                rule = state;
                return item;
            }
            return null;
        }

        /// <summary>The five pieces, counted together — the pool, and the
        /// averaged growth of the pieces that carry it.</summary>
        private static bool Set<T>(Player player, string key, int role, out T rule, out float growth)
            where T : DalretorSetPower
        {
            rule = null;
            growth = 0f;
            if (player == null) return false;

            var count = 0;
            float sum = 0f;

            // The first piece that qualifies fixes the rule, and later pieces count only when
            // their Set string matches it ordinally. Example: three pieces at growth 0.2, 0.5 and
            // 0.8 with Pieces 3 give a growth of 0.5; with Pieces 4 the set does not wake.
            foreach (var item in LegendGrowth.WornCached(player))
            {
                var state = State<T>(SupporterLegendaries.Of(item), key);
                if (state == null) continue;
                // The set check runs before Opens, but rule is assigned only after Opens passes,
                // so a sleeping piece never decides which set counts.
                if (rule != null && !string.Equals(state.Set, rule.Set, StringComparison.Ordinal)) continue;
                if (!LegendWaking.Opens(item, role)) continue;

                rule ??= state;
                count++;
                sum += Growth(item);
            }

            if (rule == null || count < rule.Pieces) return false;
            growth = sum / count;
            return true;
        }

        /// <summary>
        /// Counts every worn piece of the named set that carries the key. It skips the Opens check
        /// that Set applies, so sleeping pieces count too.
        /// </summary>
        internal static int WornOf(string key, string set)
        {
            var player = Player.m_localPlayer;
            if (player == null) return 0;
            var count = 0;
            foreach (var item in LegendGrowth.WornCached(player))
            {
                var state = State<DalretorSetPower>(SupporterLegendaries.Of(item), key);
                if (state != null && string.Equals(state.Set, set, StringComparison.Ordinal))
                    count++;
            }
            return count;
        }

        // ------------------------------------------------------------------
        // the mark
        // ------------------------------------------------------------------
        /// <summary>Whether this one carries the live mark.</summary>
        internal static bool Marked(Character who)
            => who != null && who == _marked && Time.time < _markedUntil;

        /// <summary>May the wearer reach this one? A player answers to the
        /// same duel the rest of the silver keeps (PowerApi.CanHit); a
        /// creature answers to the playbook's foe rule.</summary>
        private static bool Foe(Player player, Character who)
            => who.IsPlayer()
                ? PowerApi.CanHit(player, who, true)
                : LegendPowers.Foe(player, who);

        /// <summary>
        /// Spawns a worn effect and tints it with Sky when one is returned.
        /// </summary>
        private static void Look(string look, Vector3 at, float scale, FxNear near)
        {
            var fx = LegendFx.Worn(look, at, Quaternion.identity, scale, 2f, near);
            if (fx != null) LegendKit.Drench(fx, Sky, 1f, false);
        }

        /// <summary>
        /// Drops the mark, the dodge edge, the pending double tap and the landing watch. Cooldowns
        /// stay, so dying does not reset them.
        /// </summary>
        internal static void Calm()
        {
            _marked = null;
            _markedUntil = 0f;
            _dodging = false;
            _jumpAt = -10f;
            _beatAt = -10f;
        }

        // ------------------------------------------------------------------
        // upkeep
        // ------------------------------------------------------------------
        internal static void Tick()
        {
            var player = Player.m_localPlayer;
            // A missing or dead player clears transient state on each tick.
            if (player == null || player.IsDead()) { Calm(); return; }

            // An exception from any power skips the powers after it for this tick and is logged;
            // the next tick runs them all again.
            try
            {
                Mark(player);
                Coil(player);
                Talon(player);
                Wingbeat(player);
                Dive(player);
            }
            catch (Exception e) { LegendKit.Warn("the sky dragon mail stumbled", e); }
        }

        private static void Mark(Player player)
        {
            if (_marked == null) return;
            // A dead or expired mark is dropped here.
            if (_marked.IsDead() || Time.time >= _markedUntil) { _marked = null; return; }

            // Re-dressed now and then so the mark stays read.
            if (Time.time - _markShownAt > 1f && !LegendFx.Blind)
            {
                // Struck zeroes _markShownAt for a new mark, so its sparks show on the next tick
                // instead of a second later.
                _markShownAt = Time.time;
                Look("vfx_HitSparks", _marked.GetTopPoint() + Vector3.up * 0.3f, 0.35f, FxNear.Push);
            }
        }

        private static void Coil(Player player)
        {
            // The cheap checks, cooldown and then full health, come before the scan of worn
            // pieces.
            if (Time.time < _coilReady) return;
            if (player.GetHealthPercentage() > 0.999f) return;

            var item = Piece<CoiledWyrm>(player, CoiledWyrmClass.Key, 1, out var rule);
            if (item == null) return;

            var amount = Growth(item);
            // Fires only at or under Below of maximum health: with 200 max and Below 0.3, it fires
            // at 60 or less.
            if (player.GetHealth() > player.GetMaxHealth() * rule.Below) return;

            // The cooldown is set before any effect, so an exception further on does not let the
            // coil fire again on the next tick.
            _coilReady = Time.time + rule.CooldownOf(amount);

            var radius = rule.RadiusOf(amount);

            // The body curls round the wearer — eight links.
            for (var i = 0; i < 8; i++)
            {
                // The links sit at 45-degree steps on a circle of 0.6 times the burst radius, and
                // each is dropped to the ground.
                var angle = Mathf.PI * 2f * i / 8f;
                var point = player.transform.position
                    + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius * 0.6f;
                Look(rule.Look, LegendKit.Ground(point), 0.6f, FxNear.Ground);
            }

            OdinsTwinBlades.Show(rule.Sound, player.GetCenterPoint());

            // Deals spirit damage over the full radius, with push and a 0.3 upward lift; players
            // take the Pvp share.
            Burst(player, player.transform.position, radius,
                LegendKit.Bite(HitData.DamageType.Spirit, rule.SpiritOf(amount)), rule.Push, 0.3f, rule.Pvp);

            // The heal is a fraction of maximum health, rounded: 200 max at 0.25 heals 50. A zero
            // result heals nothing.
            var healed = Mathf.Round(player.GetMaxHealth() * rule.HealOf(amount));
            if (healed > 0f) player.Heal(healed);

            LegendKit.Say(player, "legend_dalretor_coil_wakes");
        }

        private static void Talon(Player player)
        {
            // _dodging is updated before any early return. A dodge that starts during cooldown
            // therefore still counts as begun and cannot fire later in the same dodge.
            var dodging = player.InDodge();
            var started = dodging && !_dodging;
            _dodging = dodging;

            if (!started || Time.time < _talonReady) return;
            var item = Piece<TalonStep>(player, TalonStepClass.Key, 1, out var rule);
            if (item == null) return;

            var amount = Growth(item);
            _talonReady = Time.time + rule.CooldownOf(amount);

            var from = player.transform.position;
            // The direction behind the wearer, flattened; a near-vertical facing falls back to
            // world back.
            var back = -player.transform.forward;
            back.y = 0f;
            back = back.sqrMagnitude < 0.01f ? Vector3.back : back.normalized;

            // The claws run as a coroutine fixed to the spot and direction where the dodge
            // started.
            Supporters.Run(Claws(player, rule, amount, from, back));
        }

        private static IEnumerator Claws(Player player, TalonStep rule, float growth, Vector3 from, Vector3 back)
        {
            var side = Vector3.Cross(Vector3.up, back);
            // Claws are clamped again here, to 1 through 5.
            var claws = Mathf.Clamp(rule.Claws, 1, 5);
            // The run is cut into half-second ticks: Lasts 3 gives 6 ticks, and each tick deals a
            // sixth of the grown fire, so the whole run totals FireOf.
            var ticks = Mathf.Max(1, Mathf.RoundToInt(rule.Lasts / 0.5f));
            var each = rule.FireOf(growth) / ticks;
            var beat = new WaitForSeconds(0.5f);

            for (var t = 0; t < ticks; t++)
            {
                // Stops if the wearer is gone or dead between ticks.
                if (player == null || player.IsDead()) yield break;
                try
                {
                    for (var c = 0; c < claws; c++)
                    {
                        // Claws are spread 0.45 apart about the centre line, so three claws sit at
                        // -0.45, 0 and 0.45.
                        var lateral = (c - (claws - 1) * 0.5f) * 0.45f;
                        for (var k = 0; k < 3; k++)
                        {
                            // Each claw has three points, at 0.4, 0.4 + Length/2 and 0.4 + Length
                            // behind the start.
                            var point = LegendKit.Ground(from + side * lateral + back * (0.4f + rule.Length * k / 2f));
                            // Effects show only on every other tick, but damage lands on each
                            // tick.
                            if (t % 2 == 0) Look(rule.Look, point, 0.3f, FxNear.Ground);

                            foreach (var hit in Character.GetAllCharacters())
                            {
                                if (hit == null || hit == player || hit.IsDead()) continue;
                                // A foe within 0.8 of several points is struck once for each of
                                // those points.
                                if (Vector3.Distance(hit.transform.position, point) > 0.8f) continue;
                                if (!Foe(player, hit)) continue;

                                // The claws use no push or lift; players take the Pvp share.
                                Strike(player, hit, LegendKit.Bite(HitData.DamageType.Fire, each), 0f, 0f, point,
                                    hit.IsPlayer() ? rule.Pvp : 1f);
                            }
                        }
                    }
                }
                catch (Exception e) { LegendKit.Warn("the talon marks cooled", e); yield break; }

                yield return beat;
            }
        }

        // ------------------------------------------------------------------
        // the wings - technique, no steam
        // ------------------------------------------------------------------
        private static bool Airborne(Player player)
            => !player.IsOnGround() && !player.IsSwimming()
                && !LanternRing.Flying && !AdminRegalia.Flying && !RavensFlight.Flying;

        /// <summary>
        /// Handles a double tap of jump while airborne. The first press in the air opens a 0.4
        /// second window, and a second press inside it beats. A press on the ground, or one outside
        /// the window, starts the tap over.
        /// </summary>
        private static void Wingbeat(Player player)
        {
            // Ignored while a menu is open or text is being typed.
            if (Ui.Busy() || KeyActions.Typing()) return;
            if (!Keys.ButtonDown("Jump") && !Keys.ButtonDown("JoyJump")) return;

            if (!Airborne(player)) { _jumpAt = -10f; return; }

            if (Time.time - _jumpAt > 0.4f) { _jumpAt = Time.time; return; }
            _jumpAt = -10f;

            if (Time.time < _beatReady) return;

            var item = Piece<DragonWingbeat>(player, DragonWingbeatClass.Key, 1, out var rule);
            if (item == null) return;

            // The body is read through a field accessor; if it cannot be had, nothing happens and
            // no cooldown is spent.
            var body = Body != null ? Body(player) : null;
            if (body == null) return;

            var amount = Growth(item);
            _beatReady = Time.time + rule.CooldownOf(amount);

            var forward = player.transform.forward;
            forward.y = 0f;
            forward = forward.sqrMagnitude < 0.01f ? Vector3.forward : forward.normalized;

            // Horizontal motion keeps 30%, the fall is cancelled, and then the beat adds forward
            // and up. Moving at (10, -5, 0) facing +z with Forward 6 and Up 8 gives (3, 8, 6).
            var motion = body.linearVelocity;
            body.linearVelocity = new Vector3(motion.x * 0.3f, 0f, motion.z * 0.3f)
                + forward * rule.Forward
                + Vector3.up * rule.Up;

            Look(rule.Look, player.transform.position + Vector3.up * 1.2f, 0.8f, FxNear.Push);
            OdinsTwinBlades.Show(rule.Sound, player.GetCenterPoint());

            // Arms the landing watch in Dive.
            _beatAt = Time.time;
            Beats++;
        }

        /// <summary>
        /// Watches for a landing after a wingbeat: a touchdown between 0.3 and 3 seconds after the
        /// beat may fire the descent. After 3 seconds the watch lapses.
        /// </summary>
        private static void Dive(Player player)
        {
            if (_beatAt < 0f) return;
            if (Time.time - _beatAt > 3f) { _beatAt = -10f; return; }
            if (Time.time - _beatAt < 0.3f || !player.IsOnGround()) return;
            // A landing spends the watch even if the cooldown, set or foe checks then fail, so one
            // beat gives one chance.
            _beatAt = -10f;

            if (Time.time < _diveReady) return;
            // Needs the sky dragon set at role 3, and returns the set's averaged growth.
            if (!Set<SkyDragon>(player, SkyDragonClass.Key, 3, out var rule, out var amount)) return;

            var centre = player.transform.position;
            var near = false;
            // The dive fires only with at least one foe within Near of the landing spot.
            foreach (var hit in Character.GetAllCharacters())
            {
                if (hit == null || hit == player || hit.IsDead()) continue;
                if (Vector3.Distance(hit.transform.position, centre) > rule.Near) continue;
                if (!Foe(player, hit)) continue;
                near = true;
                break;
            }
            if (!near) return;

            Descend(player, rule, amount, "legend_dalretor_dive");
        }

        // ------------------------------------------------------------------
        // the descent - shared by the close dive and the full bar
        // ------------------------------------------------------------------
        private static void Descend(Player player, SkyDragon rule, float growth, string said)
        {
            var centre = player.transform.position;
            // Uses the flat Cooldown rather than a grown one, and shares _diveReady with FullBar.
            _diveReady = Time.time + rule.Cooldown;

            var radius = rule.RadiusOf(growth);
            // The flourish size follows the radius, clamped between 1 and 2: radius 9 gives 1.5
            // before LegendFx.Big scales it.
            var span = Mathf.Clamp(radius / 6f, 1f, 2f) * LegendFx.Big(0.8f, 1f);
            LegendFlourish.Circle(SkyCore, centre, span * 1.6f, span, Sky, 1f, radius, LegendFx.Many(5, 8));
            LegendFlourish.Boom(centre, radius, Sky);
            Supporters.Run(Rolling(rule.Look, centre, radius));
            OdinsTwinBlades.Show(rule.Sound, player.GetCenterPoint());

            // Deals spirit damage over the grown radius with a 0.4 lift; players take the Pvp
            // share.
            Burst(player, centre, radius,
                LegendKit.Bite(HitData.DamageType.Spirit, rule.SpiritOf(growth)), rule.Push, 0.4f, rule.Pvp);

            Dives++;
            LegendKit.Say(player, said);
        }

        /// <summary>Three rings coming down across the footprint — the
        /// descent reads the whole silhouette, not one spot.</summary>
        private static IEnumerator Rolling(string look, Vector3 at, float radius)
        {
            // Rings fall at 40%, 70% and the full radius, 0.1 seconds apart.
            float[] rings = { 0.4f, 0.7f, 1f };
            for (var r = 0; r < rings.Length; r++)
            {
                var count = LegendFx.Many(6, 10);
                // The next ring steps half a span against the last.
                var offset = r % 2 == 0 ? 0f : 0.5f;
                for (var i = 0; i < count; i++)
                {
                    // The half-step offset on the middle ring places its points between those of
                    // the other rings.
                    var angle = Mathf.PI * 2f * (i + offset) / count;
                    var point = LegendKit.Ground(at + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius * rings[r]);
                    Look(look, point, 0.9f * LegendFx.Big(0.8f, 1.35f), FxNear.Ground);
                }
                yield return new WaitForSeconds(0.1f);
            }
        }

        // ------------------------------------------------------------------
        // the full bar — a soft rim, and only when a world asks for it
        // ------------------------------------------------------------------
        internal static void FullBar(Player player)
        {
            // Runs only for the local player, and only when the shared descent cooldown has
            // passed.
            if (player == null || player.IsDead() || player != Player.m_localPlayer) return;
            if (Time.time < _diveReady) return;

            try
            {
                if (!Set<SkyDragon>(player, SkyDragonClass.Key, 3, out var rule, out var amount)) return;
                // The set's rule must allow the full-bar descent.
                if (!rule.Bar) return;

                Bars++;
                Descend(player, rule, amount, "solvadex_sky_dragon_bar");
            }
            catch (Exception e) { LegendKit.Warn("the sky dragon missed the full bar", e); }
        }

        // ------------------------------------------------------------------
        // the burst
        // ------------------------------------------------------------------
        private static void Burst(Player player, Vector3 centre, float radius, HitData.DamageTypes bite,
            float push, float lift, float pvpShare)
        {
            // The flag is set for the whole sweep and cleared in finally, so an exception does not
            // leave Struck switched off.
            _bursting = true;
            try
            {
                foreach (var hit in Character.GetAllCharacters())
                {
                    if (hit == null || hit == player || hit.IsDead()) continue;
                    // Distance is measured from the centre to each character's position.
                    if (Vector3.Distance(hit.transform.position, centre) > radius) continue;
                    if (!Foe(player, hit)) continue;

                    Strike(player, hit, bite, push, lift, centre, hit.IsPlayer() ? pvpShare : 1f);
                }
            }
            finally { _bursting = false; }
        }

        private static void Strike(Player player, Character who, HitData.DamageTypes bite, float push, float lift,
            Vector3 from, float share)
        {
            if (who == null || who == player) return;

            // Keeps the caller's flag and restores it afterwards. A Strike inside Burst leaves the
            // guard up, and a lone Strike from Claws still sets it.
            var guard = _bursting;
            _bursting = true;
            try
            {
                var heading = who.transform.position - from;
                heading.y = 0f;
                // A target standing right on the source is pushed along the wearer's facing.
                heading = heading.sqrMagnitude < 0.01f ? player.transform.forward : heading.normalized;

                var hit = new HitData();
                hit.m_damage = bite;
                // Share scales damage and push alike, so 0.5 halves both.
                hit.m_damage.Modify(share);
                hit.m_pushForce = push * share;
                // A pushed creature staggers outright; players, bosses and
                // pushless hits keep the normal stagger.
                hit.m_staggerMultiplier = who.IsPlayer() || who.IsBoss() || push <= 0f ? 1f : 100f;
                // These hits can be neither blocked nor dodged.
                hit.m_blockable = false;
                hit.m_dodgeable = false;
                hit.m_hitType = HitData.HitType.PlayerHit;
                hit.m_point = who.GetCenterPoint();
                // Lift tilts the push upward: 0.4 raises a flat heading by about 22 degrees.
                hit.m_dir = (heading + Vector3.up * lift).normalized;
                hit.SetAttacker(player);
                who.Damage(hit);
            }
            finally { _bursting = guard; }
        }

        // ------------------------------------------------------------------
        // the four-of-a-kind lesson — a beast slain is a beast fed
        // ------------------------------------------------------------------
        internal static void Killed(Player player, Character victim)
        {
            // Works only while the wearer holds a Dalretor and wears the sky dragon set.
            if (player == null || victim == null || !Dalretor.Holds(player)) return;
            if (!Set<SkyDragon>(player, SkyDragonClass.Key, 3, out var rule, out _)) return;

            var held = Dalretor.Held(player, out var carried);
            // Fed charge goes to the held item, and none is given when Fed is 0.
            if (held == null || rule.Fed <= 0) return;
            LegendCharge.Fill(player, held, rule.Fed);
        }

        // ------------------------------------------------------------------
        // the hooks
        // ------------------------------------------------------------------

        /// <summary>The brow gem marks a foe and adds spirit to the hits
        /// that land on the mark; spirit and flame add spirit to every hit
        /// the wearer deals.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static void Struck(Character __instance, HitData hit)
        {
            var player = Player.m_localPlayer;
            if (__instance == null || hit == null || player == null) return;
            // Skips hits on the wearer, the powers' own damage, landing shots, and hits not dealt
            // by the local player.
            if (__instance == player || _bursting || LegendShots.Landing) return;
            if (!GameAccess.ByLocal(hit, player)) return;

            try
            {
                // The total is taken before either bonus is added, so the gem and the flame both
                // build on the raw hit. Example: 100 damage on a creature with gem 0.3 and flame
                // 0.2 adds 30 and 20 spirit.
                var total = hit.m_damage.GetTotalDamage();
                if (total <= 0f || __instance.IsDead() || !Foe(player, __instance)) return;

                var isPlayer = __instance.IsPlayer();

                // The gem — an enchantment of the piece, a mark of the hunt.
                // A missile opens a mark only when no live mark is held, so a
                // shot at the mark spends it from across the room.
                var gem = Piece<BrowGem>(player, BrowGemClass.Key, 1, out var gemRule);
                if (gem != null)
                {
                    // The gem's bonus is halved on a player.
                    if (Marked(__instance))
                        hit.m_damage.m_spirit += total * gemRule.BonusOf(Growth(gem))
                            * (isPlayer ? 0.5f : 1f);
                    else
                    {
                        // A melee hit on another foe moves the mark to it; a ranged hit does so
                        // only when no live mark is held.
                        if (!hit.m_ranged || _marked == null || _marked.IsDead())
                        {
                            _marked = __instance;
                            _markShownAt = 0f;
                        }
                    }

                    // Any hit on the mark, including the one that set it, renews the mark's span
                    // to Lasts.
                    if (_marked == __instance)
                        _markedUntil = Time.time + gemRule.Lasts;
                }

                // Spirit and flame checks role 2 and the set's piece count; players take the Pvp
                // share.
                if (Set<SpiritAndFlame>(player, SpiritAndFlameClass.Key, 2, out var flame, out var growth))
                {
                    hit.m_damage.m_spirit += total * flame.ShareOf(growth)
                        * (isPlayer ? flame.Pvp : 1f);
                }
            }
            catch (Exception e) { LegendKit.Warn("the brow gem dimmed", e); }
        }

        /// <summary>Fire that reaches the wearer is cut while spirit and
        /// flame hold — read on RPC_Damage, where the hit lands.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static void Scorched(Character __instance, HitData hit)
        {
            var player = Player.m_localPlayer;
            if (__instance == null || hit == null || player == null) return;
            // Acts only on fire reaching the local player, and only while the wearer lives.
            if (__instance != player || player.IsDead() || hit.m_damage.m_fire <= 0f) return;

            try
            {
                // FireTaken, clamped to 0 through 1, multiplies the incoming fire.
                if (Set<SpiritAndFlame>(player, SpiritAndFlameClass.Key, 2, out var rule, out _))
                    hit.m_damage.m_fire *= Mathf.Clamp01(rule.FireTaken);
            }
            catch (Exception e) { LegendKit.Warn("the spirit and flame slipped", e); }
        }

        /// <summary>A man slain does not wake the five centuries again.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "OnDeath", new Type[0])]
        private static void Fallen(Player __instance)
        {
            // Death clears transient state, but cooldowns carry over.
            if (__instance != null && __instance == Player.m_localPlayer)
                Calm();
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "OnDestroy")]
        private static void Leaving(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer) return;
            // When the local player is removed, the cooldowns clear too, so the next player object
            // starts with every power ready.
            Calm();
            _coilReady = 0f;
            _talonReady = 0f;
            _beatReady = 0f;
            _diveReady = 0f;
        }

        /// <summary>
        /// Accessor to Character's m_body; it may be null, so Wingbeat checks it before use.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Rigidbody> Body =
            SafeAccess.FieldRef<Character, Rigidbody>("m_body");
    }
}
