/*
 * Runs the skollHati legend powers for the local player. Each class parses its numbers from a
 * parameter dictionary into a rule object, and the static DalrotiaSkollHati reads those rules off
 * worn pieces when Harmony hooks fire: damage dealt, damage taken, death and player teardown. The
 * outside caller drives the per-frame Tick and the kill hook Killed. Single-piece powers are found
 * by Piece; set powers go through Set, which needs enough matching pieces and averages their
 * growth. Cooldowns, the pelt window, the kill count and the dodge edge live in static fields
 * shared by every hook. The _bursting flag is raised around damage this code deals itself, so the
 * outgoing-hit prefix does not stack fangs or gaze onto it.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using CysaRa.Api;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// What every set power shares: the set it belongs to, how many walking pieces wake it, and its share against players.
    /// </summary>
    internal abstract class SkollHatiSetPower
    {
        /// <summary>
        /// Set name used to group pieces; Set&lt;T&gt; only counts pieces whose Set matches the
        /// first qualifying piece's, compared ordinally and case-sensitively.
        /// </summary>
        internal string Set = "skollhati";
        /// <summary>
        /// Minimum number of walking pieces for the power to wake; SkySwallowed raises this to 4 in
        /// its constructor, and TwinFangsClass reads it from "pieces" clamped to 1..4.
        /// </summary>
        internal int Pieces = 2;
        /// <summary>
        /// Multiplier applied when the target is a player, so 0.5 halves the effect in PvP and 0
        /// removes it.
        /// </summary>
        internal float Pvp = 0.5f;
    }

    /// <summary>
    /// The set power that adds a share of each outgoing blow as alternating fire and frost, read by
    /// DalrotiaSkollHati.Bitten.
    /// </summary>
    internal sealed class TwinFangs : SkollHatiSetPower
    {
        internal float Share = 0.05f;       // of the blow, fire turn then frost
        internal float GrownShare = 0.15f;

        /// <summary>
        /// Mathf.Lerp clamps growth to 0..1, so defaults give 0.05 at no growth, 0.10 at growth 0.5
        /// and 0.15 at full or beyond.
        /// </summary>
        internal float ShareOf(float growth) => Mathf.Lerp(Share, GrownShare, growth);

        internal string Describe(ItemDrop.ItemData item)
        {
            float t = AllarixUlfhednar.Growth(item);
            // The worn count ignores the waking gate and growth, so the tooltip can show pieces
            // that do not yet count toward Pieces.
            int worn = DalrotiaSkollHati.WornOf(TwinFangsClass.Key, Set);
            return Loc.T("legend_power_dalrotia_skollhati_fangs",
                worn.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Pieces.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Mathf.RoundToInt(ShareOf(t) * 100f).ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// The skollHati's class powers, worked off blows dealt, blows taken, kills and dodges.
    /// </summary>
    [HarmonyPatch]
    internal static class DalrotiaSkollHati
    {
        /// <summary>
        /// Passed as the Delay of the frost wave in Swallow so it follows the fire wave rather than
        /// landing with it.
        /// </summary>
        private const float FrostAfter = 0.55f;
        /// <summary>
        /// Bar id registered once with ApiBars by Bar.
        /// </summary>
        private const string SkyBar = "mp_dalrotia_sky";

        /// <summary>
        /// Cooldown timestamps in Time.time seconds; a power is ready once Time.time reaches its
        /// value, so 0 means ready at once.
        /// </summary>
        private static float _gazeReady;
        private static float _emberReady;
        private static float _tracksReady;
        private static float _peltReady;
        /// <summary>
        /// End of the active rime window; Struck only applies _peltCut while Time.time is below
        /// this.
        /// </summary>
        private static float _peltUntil;
        /// <summary>
        /// Fraction removed from incoming hits while the pelt is up, set from RimePelt.CutOf when
        /// it wakes.
        /// </summary>
        private static float _peltCut;
        /// <summary>
        /// Whether the player was dodging on the last Tick, so Tracks fires only on the frame a
        /// dodge begins.
        /// </summary>
        private static bool _dodging;
        /// <summary>
        /// Kills counted toward the sky; Killed resets it when it reaches KillsOf, and the bar
        /// reads it directly.
        /// </summary>
        private static int _sky;
        /// <summary>
        /// Raised while this code deals its own damage, so Bitten ignores those hits.
        /// </summary>
        private static bool _bursting;
        /// <summary>
        /// Stops Bar from registering the meter more than once per process.
        /// </summary>
        private static bool _barMade;

        /// <summary>
        /// Incremented on every swallow and never reset here; other code may read it.
        /// </summary>
        internal static int Swallows;

        private static float Growth(ItemDrop.ItemData item) => AllarixUlfhednar.Growth(item);

        private static T State<T>(Legend legend, string key) where T : class
        {
            // Null when the legend is null, lacks the class key, or holds state of another type.
            return legend != null && legend.Classes.TryGetValue(key, out object add) ? add as T : null;
        }

        /// <summary>One worn piece whose slots carry the class, the role open; null when the gate does not walk.</summary>
        private static ItemDrop.ItemData Piece<T>(Player player, string key, int role, out T rule) where T : class
        {
            rule = null;
            if (player == null) return null;
            // Returns the first worn item that qualifies, so with two such pieces only the first
            // one's rule and growth are used.
            foreach (ItemDrop.ItemData item in LegendGrowth.WornCached(player))
            {
                if (!(SupporterLegendaries.Of(item) is Legend legend)
                    || !(State<T>(legend, key) is T add)) continue;
                // The role number is passed to LegendWaking.Opens unchanged; a piece that carries
                // the class but does not open that role is skipped.
                if (!LegendWaking.Opens(item, role)) continue;
                rule = add;
                return item;
            }
            return null;
        }

        /// <summary>The set power, when at least `Pieces` of the set are walking; the growth is their average.</summary>
        private static bool Set<T>(Player player, string key, int role, out T rule, out float growth) where T : SkollHatiSetPower
        {
            rule = null;
            growth = 0f;
            if (player == null) return false;
            int count = 0;
            float sum = 0f;
            foreach (ItemDrop.ItemData item in LegendGrowth.WornCached(player))
            {
                if (!(SupporterLegendaries.Of(item) is Legend legend)
                    || !(State<T>(legend, key) is T add)) continue;
                // Once the first piece fixes the set name, pieces of a different set are skipped,
                // even if they carry the same class key.
                if (rule != null && !string.Equals(add.Set, rule.Set, StringComparison.Ordinal)) continue;
                if (!LegendWaking.Opens(item, role)) continue;
                // The first qualifying piece's rule supplies Pieces and is returned; later pieces
                // add only to count and growth.
                rule ??= add;
                count++;
                sum += Growth(item);
            }
            // Fails when no piece qualified or too few did, leaving growth at 0; callers such as
            // Bar's Max still get a null rule and use a fallback.
            if (rule == null || count < rule.Pieces) return false;
            // Average growth, e.g. two pieces at 0.2 and 0.6 give 0.4.
            growth = sum / count;
            return true;
        }

        /// <summary>How many worn pieces of the local player carry the class for the named set, growth aside.</summary>
        internal static int WornOf(string key, string set)
        {
            // Only the local player is counted, whatever item is being described.
            Player player = Player.m_localPlayer;
            if (player == null) return 0;
            int count = 0;
            // Counts every worn piece whose class state derives from SkollHatiSetPower with that
            // set name; Opens and growth are not checked.
            foreach (ItemDrop.ItemData item in LegendGrowth.WornCached(player))
            {
                if (State<SkollHatiSetPower>(SupporterLegendaries.Of(item), key) is SkollHatiSetPower rule &&
                    string.Equals(rule.Set, set, StringComparison.Ordinal)) count++;
            }
            return count;
        }

        /// <summary>Hostile for a player, and for a creature an enemy of the player's kind.</summary>
        private static bool Foe(Player player, Character who)
        {
            // Players are judged by PowerApi.CanHit and everything else by LegendPowers.Foe, so
            // PvP rules decide player targets.
            return who.IsPlayer()
                ? CysaRa.Api.PowerApi.CanHit(player, who, true)
                : LegendPowers.Foe(player, who);
        }

        private static void Look(string look, Vector3 at, float scale, Color tint, float glow, FxNear near)
        {
            GameObject fx = LegendFx.Steady(look, at, Quaternion.identity, scale, 2f, near);
            // When LegendFx.Steady gives no object, tinting is skipped rather than failing.
            if (fx != null) LegendKit.Drench(fx, tint, glow, false);
        }

        /// <summary>Drops the wolf sky's count, the pelt and the dodge watch.</summary>
        internal static void Calm()
        {
            // Only the live state is dropped; the cooldown timestamps survive, and only Leaving
            // clears those as well.
            _sky = 0;
            _peltUntil = 0f;
            _peltCut = 0f;
            _dodging = false;
        }

        /// <summary>Once a frame, to spot the start of a dodge and to make the sky's bar once.</summary>
        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead())
            {
                _dodging = false;
                return;
            }
            // Edge detection: Tracks runs on the false-to-true change of InDodge, not on every
            // frame of the dodge.
            bool dodging = player.InDodge();
            if (dodging && !_dodging)
            {
                try { Tracks(player); }
                catch (Exception e) { LegendKit.Warn("the ember tracks went cold", e); }
            }
            // Stored after the check so a dodge that throws in Tracks still counts as seen and
            // does not retry each frame.
            _dodging = dodging;
            // Called each frame but returns at once after the first registration, or at once every
            // frame on a headless server.
            Bar();
        }

        /// <summary>The ember tracks: a dodge burns what stands round you.</summary>
        private static void Tracks(Player player)
        {
            ItemDrop.ItemData item = Piece(player, EmberTracksClass.Key, 1, out EmberTracks rule);
            // The cooldown is checked only after a piece is found, and it is shared by whichever
            // piece carries the class.
            if (item == null || Time.time < _tracksReady) return;
            float growth = Growth(item);
            // The cooldown starts before the burst, so an exception inside the burst still
            // consumes it.
            _tracksReady = Time.time + rule.CooldownOf(growth);
            float radius = rule.RadiusOf(growth);
            // the blast is the ring it burns, so what you see is what the step held
            Look(rule.Look, player.transform.position, Mathf.Clamp(radius / 4f, 0.7f, 1.6f),
                rule.Tint, rule.Glow, FxNear.Ground);
            OdinsTwinBlades.Show(rule.Sound, player.GetCenterPoint());
            // Fire only, no frost, and zero push, so Burst uses a stagger multiplier of 1 for
            // every victim.
            Burst(player, radius, rule.FireOf(growth), 0f, 0f, rule.Pvp);
        }

        /// <summary>Hurt every foe in a radius with the player as attacker and our guard on while it runs;
        /// the push is flat and only ever outward.</summary>
        private static void Burst(Player player, float radius, float fire, float frost, float push, float pvpShare)
        {
            Vector3 centre = player.transform.position;
            // Raised before any Damage call so Bitten skips these hits, and cleared in finally
            // even if a victim throws.
            _bursting = true;
            try
            {
                foreach (Character victim in Character.GetAllCharacters())
                {
                    // The distance is full 3D from the player's feet, so a foe above or below
                    // within radius is also hit.
                    if (victim == null || victim == player || victim.IsDead()
                        || Vector3.Distance(victim.transform.position, centre) > radius
                        || !Foe(player, victim)) continue;
                    bool pvp = victim.IsPlayer();
                    // The PvP share scales fire, frost and push alike; monsters take the full
                    // amounts.
                    float share = pvp ? pvpShare : 1f;
                    Vector3 dir = victim.transform.position - centre;
                    dir.y = 0f;
                    HitData hit = new HitData();
                    hit.m_damage.m_fire = fire * share;
                    hit.m_damage.m_frost = frost * share;
                    hit.m_pushForce = push * share;
                    // Non-player, non-boss victims hit with a positive push get a 100x stagger; a
                    // push of 0 or a player or boss victim keeps 1.
                    hit.m_staggerMultiplier = pvp || victim.IsBoss() || push <= 0f ? 1f : 100f;
                    hit.m_blockable = false;
                    hit.m_dodgeable = false;
                    hit.m_hitType = HitData.HitType.PlayerHit;
                    hit.m_point = victim.GetCenterPoint();
                    // A victim within 0.1 units horizontally has no usable direction, so the
                    // player's facing is used instead of a zero vector.
                    hit.m_dir = dir.sqrMagnitude < 0.01f ? player.transform.forward : dir.normalized;
                    hit.SetAttacker(player);
                    victim.Damage(hit);
                }
            }
            finally { _bursting = false; }
        }

        /// <summary>A kill counts toward the sky; the wolves swallow it at the set's kills.</summary>
        internal static void Killed(Player player, Character victim)
        {
            // Only a kill with the sky set walking counts; kills made with the set down add
            // nothing to _sky.
            if (player == null || victim == null
                || !Set<SkySwallowed>(player, "sky_swallowed", 3, out SkySwallowed rule, out float growth)) return;
            _sky++;
            // The threshold follows current growth, e.g. defaults at growth 0.4 give Lerp(15, 8,
            // 0.4) = 12.2, rounded to 12 kills.
            if (_sky < rule.KillsOf(growth)) return;
            // Reset before Swallow so a failure inside it still empties the count instead of
            // firing again on the next kill.
            _sky = 0;
            Swallow(player, rule, growth);
        }

        private static void Swallow(Player player, SkySwallowed rule, float growth)
        {
            try
            {
                float radius = rule.RadiusOf(growth);
                // Visual scale follows the radius, e.g. radius 8 gives 0.8 and 14 gives 1.4, held
                // within 0.8..1.6.
                float size = Mathf.Clamp(radius / 10f, 0.8f, 1.6f);
                Vector3 at = player.transform.position;
                // Counted before the waves roll, so an exception after this point still leaves the
                // swallow counted.
                Swallows++;
                KitRings.Roll(player, new KitWave
                {
                    Name = "sky_swallowed_fire",
                    Centre = at,
                    Radius = radius,
                    Look = rule.Look,
                    Tint = rule.Tint,
                    Glow = 1.6f,
                    Size = size,
                    Bite = LegendKit.Bite(HitData.DamageType.Fire, rule.FireOf(growth)),
                    Push = rule.Push,
                    Pvp = rule.Pvp
                });
                // The frost wave shares the centre and radius of the fire wave, but with its own
                // look, tint, half the push and the FrostAfter delay.
                KitRings.Roll(player, new KitWave
                {
                    Name = "sky_swallowed_frost",
                    Centre = at,
                    Radius = radius,
                    Look = rule.Rime,
                    Tint = rule.Frosted,
                    Glow = 1.4f,
                    Size = size,
                    Bite = LegendKit.Bite(HitData.DamageType.Frost, rule.FrostOf(growth)),
                    Push = rule.Push * 0.5f,
                    Pvp = rule.Pvp,
                    Delay = FrostAfter
                });
                // the wolves take their prey, and the sky says what it fed them: a slice of the man's own
                // life back (rounded, so a whole number of points rather than a bar flickering by hundredths)
                OdinsTwinBlades.Show(rule.Sound, player.GetCenterPoint());
                // Growth 0.5 heals 15% of maximum life, e.g. 140 max health gives 21 points; a
                // rounded 0 skips both the heal and its effect.
                float heal = Mathf.Round(player.GetMaxHealth() * rule.HealOf(growth));
                if (heal > 0f)
                {
                    player.Heal(heal, true);
                    OdinsTwinBlades.Show(rule.Mend, player.transform.position);
                }
                LegendKit.Shout(player, "legend_dalrotia_skollhati_sky_full");
            }
            catch (Exception e) { LegendKit.Warn("the twin wolves missed the sky", e); }
        }

        /// <summary>The sky's meter, made once and shown while the set walks.</summary>
        private static void Bar()
        {
            // Headless servers never register a bar, and each later call returns here.
            if (_barMade || GUIManager.IsHeadless()) return;
            _barMade = true;
            ApiBars.Add(new BarSpec
            {
                Id = SkyBar,
                LabelToken = Loc.Token("legend_dalrotia_skollhati_sky_bar"),
                Fill = new Color(0.78f, 0.05f, 0.07f, 1f),
                Visible = () => Set<SkySwallowed>(Player.m_localPlayer, "sky_swallowed", 3,
                    out _, out _),
                Value = () => _sky,
                Max = () =>
                {
                    // The return value is ignored; when the set is down, rule is null and Max
                    // falls back to 1.
                    Set(Player.m_localPlayer, "sky_swallowed", 3, out SkySwallowed rule, out float growth);
                    return rule != null ? rule.KillsOf(growth) : 1f;
                },
                Word = () =>
                {
                    // Same fallback as Max, so the text reads the raw count over 1 while the set
                    // is down.
                    Set(Player.m_localPlayer, "sky_swallowed", 3, out SkySwallowed rule,
                        out float growth);
                    return Loc.T("legend_dalrotia_skollhati_sky_word",
                        _sky.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        (rule == null ? 1 : rule.KillsOf(growth)).ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
            });
        }

        // which half of the fangs goes out this blow, fire and frost in turn
        private static bool _fire = true;

        /// <summary>The gaze on a blow out, and the twin fangs as the set; only the hit as dealt, never a burst or a tick.</summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static void Bitten(Character __instance, HitData hit)
        {
            Player player = Player.m_localPlayer;
            // Skips hits on the local player, hits this code deals itself, and hits
            // GameAccess.ByLocal does not credit to the local player.
            if (__instance == null || hit == null || player == null || __instance == player || _bursting
                || !GameAccess.ByLocal(hit, player)) return;
            try
            {
                // The total is read before anything is added, so fangs and gaze scale off the blow
                // as dealt, not off each other.
                float total = hit.m_damage.GetTotalDamage();
                if (total <= 0f || __instance.IsDead()) return;
                bool pvp = __instance.IsPlayer();
                // The fangs need no Foe check here, unlike the gaze below.
                if (Set(player, TwinFangsClass.Key, 2, out TwinFangs fangs, out float setGrowth))
                {
                    // With defaults at growth 0, a 100-damage blow adds 5, and 2.5 against a
                    // player with Pvp 0.5.
                    float add = total * fangs.ShareOf(setGrowth) * (pvp ? fangs.Pvp : 1f);
                    if (_fire) hit.m_damage.m_fire += add;
                    else hit.m_damage.m_frost += add;
                    // The turn flips only on hits the set boosts, so fire and frost alternate
                    // across those hits.
                    _fire = !_fire;
                }
                ItemDrop.ItemData item = Piece(player, HatiGazeClass.Key, 1, out HatiGaze rule);
                // Returning here leaves any fangs bonus already added in place; only the gaze is
                // skipped.
                if (item == null || Time.time < _gazeReady || !Foe(player, __instance)) return;
                float growth = Growth(item);
                // The cooldown is stamped from the current growth when the gaze fires, so later
                // growth changes apply only to the next wait.
                _gazeReady = Time.time + rule.EveryOf(growth);
                // A flat frost amount, not a share of the blow, reduced by the rule's own Pvp
                // against players.
                hit.m_damage.m_frost += rule.FrostOf(growth) * (pvp ? rule.Pvp : 1f);
                Look(rule.Look, __instance.GetCenterPoint(), 0.9f, rule.Tint, rule.Glow, FxNear.Push);
                OdinsTwinBlades.Show(rule.Sound, __instance.GetCenterPoint());
            }
            catch (Exception e) { LegendKit.Warn("the twin fangs slipped", e); }
        }

        /// <summary>Skoll's ember and the rime pelt, on a hit that lands on the player: the pelt cuts, the ember answers.</summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static void Struck(Character __instance, HitData hit)
        {
            Player player = Player.m_localPlayer;
            // Only hits landing on the living local player matter; hits on other characters are
            // handled by Bitten.
            if (__instance == null || hit == null || player == null || __instance != player || player.IsDead()) return;
            Character attacker = hit.GetAttacker();
            // Self-inflicted hits neither wake the pelt nor draw the ember.
            if (attacker == player) return;
            // Measured before the pelt cut, so the waking threshold compares the blow as sent.
            float took = hit.GetTotalDamage();
            if (took <= 0f) return;
            try
            {
                // the rime is up: what gets through is shed first, however it lands
                if (Time.time < _peltUntil && _peltCut > 0f)
                    hit.ApplyModifier(Mathf.Clamp01(1f - _peltCut));

                ItemDrop.ItemData item = Piece(player, RimePeltClass.Key, 1, out RimePelt rime);
                // With the default Above of 0.15 and 200 max health, a blow of 30 or more wakes
                // the pelt; that blow itself is cut only by an earlier pelt still running.
                if (item != null && Time.time >= _peltReady && took >= player.GetMaxHealth() * rime.Above)
                {
                    float growth = Growth(item);
                    // The rest, length and cut all come from growth at the moment of waking.
                    _peltReady = Time.time + rime.CooldownOf(growth);
                    _peltUntil = Time.time + rime.LastsOf(growth);
                    // A cut of 0.3 makes later hits land at 0.7 of their damage until _peltUntil
                    // passes.
                    _peltCut = rime.CutOf(growth);
                    Look(rime.Look, player.GetCenterPoint(), 1f, rime.Tint, rime.Glow, FxNear.Push);
                    OdinsTwinBlades.Show(rime.Sound, player.GetCenterPoint());
                    LegendKit.Say(player, "legend_dalrotia_skollhati_pelt_rimed");
                }

                // the ember: only a melee blow from within reach meets the charge back
                if (attacker == null || hit.m_ranged || attacker.IsDead() || Time.time < _emberReady) return;
                // The ember is checked only after the pelt, so a blow can both wake the pelt and
                // draw the ember.
                ItemDrop.ItemData embered = Piece(player, SkollsEmberClass.Key, 1,
                    out SkollsEmber ember);
                // Reach is measured between the two transforms in full 3D, and the attacker must
                // still pass Foe.
                if (embered == null
                    || Vector3.Distance(attacker.transform.position, player.transform.position) > ember.Reach
                    || !Foe(player, attacker)) return;
                float emberGrowth = Growth(embered);
                // The rest starts once a valid target is found, before the charge is dealt.
                _emberReady = Time.time + ember.RestOf(emberGrowth);
                bool pvp = attacker.IsPlayer();
                HitData charge = new HitData();
                charge.m_damage.m_fire = ember.FireOf(emberGrowth) * (pvp ? ember.Pvp : 1f);
                charge.m_blockable = false;
                charge.m_dodgeable = false;
                charge.m_hitType = HitData.HitType.PlayerHit;
                charge.m_point = attacker.GetCenterPoint();
                charge.m_dir = (attacker.transform.position - player.transform.position).normalized;
                charge.SetAttacker(player);
                // The charge goes through Character.Damage, so the flag stops Bitten from adding
                // fangs or gaze to it.
                _bursting = true;
                try { attacker.Damage(charge); }
                finally { _bursting = false; }
                Look(ember.Look, attacker.GetCenterPoint(), 0.9f, ember.Tint, ember.Glow, FxNear.Push);
                OdinsTwinBlades.Show(ember.Sound, player.GetCenterPoint());
            }
            catch (Exception e) { LegendKit.Warn("Skoll's ember went out", e); }
        }

        /// <summary>Dying puts the wolf sky away, so a new man does not wake the old one's count mid-step.</summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Player), "OnDeath", new Type[] { })]
        private static void Fallen(Player __instance)
        {
            // The cooldowns are kept across death; only the sky count, the pelt and the dodge
            // watch are dropped.
            if (__instance != null && __instance == Player.m_localPlayer) Calm();
        }

        /// <summary>A switched scene drops the same state, so the next character meets no charge off the last one.</summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Player), "OnDestroy")]
        private static void Leaving(Player __instance)
        {
            // Other players' teardown leaves the local state alone.
            if (__instance == null || __instance != Player.m_localPlayer) return;
            Calm();
            // Unlike death, teardown also makes every cooldown ready, so the next character starts
            // fresh.
            _gazeReady = 0f;
            _emberReady = 0f;
            _tracksReady = 0f;
            _peltReady = 0f;
        }
    }

    internal sealed class HatiGazeClass : UlfhednarClass
    {
        internal const string Key = "hati_gaze";

        internal override string Name => Key;

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // When Worn reports the legend cannot carry this class, no rule is attached.
            if (!Worn(legend, Key, problems)) return null;
            var rule = new HatiGaze();
            rule.Every = PackClass.Num(p, "every", rule.Every, 1f, 60f);
            // The grown wait is capped by the base wait read above, so it can only shorten; the
            // base must be read first.
            rule.GrownEvery = PackClass.Num(p, "grown_every", rule.GrownEvery, 1f, rule.Every);
            rule.Frost = PackClass.Num(p, "frost", rule.Frost, 0f, 300f);
            // The grown frost is floored at the base frost, so growth never weakens the gaze.
            rule.GrownFrost = PackClass.Num(p, "grown_frost", rule.GrownFrost, rule.Frost, 400f);
            rule.Look = LegendDefinitions.Str(p, "look", rule.Look);
            rule.Sound = LegendDefinitions.Str(p, "sound", rule.Sound);
            rule.Tint = PackClass.Tone(p, "tint", rule.Tint);
            rule.Glow = PackClass.Num(p, "glow", rule.Glow, 0f, 8f);
            rule.Pvp = PackClass.Num(p, "pvp", rule.Pvp, 0f, 1f);
            return rule;
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            return state is HatiGaze rule ? rule.Describe(item) : "";
        }
    }

    internal sealed class SkollsEmberClass : UlfhednarClass
    {
        internal const string Key = "skolls_ember";

        internal override string Name => Key;

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Worn(legend, Key, problems)) return null;
            var rule = new SkollsEmber();
            rule.Fire = PackClass.Num(p, "fire", rule.Fire, 0f, 300f);
            // Floored at the base fire, so the grown charge is never weaker.
            rule.GrownFire = PackClass.Num(p, "grown_fire", rule.GrownFire, rule.Fire, 400f);
            rule.Rest = PackClass.Num(p, "rest", rule.Rest, 0.5f, 30f);
            // Capped at the base rest, so growth only shortens the ember's rest.
            rule.GrownRest = PackClass.Num(p, "grown_rest", rule.GrownRest, 0.5f, rule.Rest);
            // Reach does not grow; it is the same at every growth.
            rule.Reach = PackClass.Num(p, "reach", rule.Reach, 1f, 12f);
            rule.Look = LegendDefinitions.Str(p, "look", rule.Look);
            rule.Sound = LegendDefinitions.Str(p, "sound", rule.Sound);
            rule.Tint = PackClass.Tone(p, "tint", rule.Tint);
            rule.Glow = PackClass.Num(p, "glow", rule.Glow, 0f, 8f);
            rule.Pvp = PackClass.Num(p, "pvp", rule.Pvp, 0f, 1f);
            return rule;
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            return state is SkollsEmber rule ? rule.Describe(item) : "";
        }
    }

    internal sealed class EmberTracksClass : UlfhednarClass
    {
        internal const string Key = "ember_tracks";

        internal override string Name => Key;

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Worn(legend, Key, problems)) return null;
            var rule = new EmberTracks();
            rule.Radius = PackClass.Num(p, "radius", rule.Radius, 1f, 12f);
            // Floored at the base radius, so growth only widens the ring.
            rule.GrownRadius = PackClass.Num(p, "grown_radius", rule.GrownRadius, rule.Radius, 16f);
            rule.Fire = PackClass.Num(p, "fire", rule.Fire, 0f, 300f);
            rule.GrownFire = PackClass.Num(p, "grown_fire", rule.GrownFire, rule.Fire, 400f);
            rule.Cooldown = PackClass.Num(p, "cooldown", rule.Cooldown, 1f, 60f);
            // Capped at the base cooldown, with a floor of 1 second.
            rule.GrownCooldown = PackClass.Num(p, "grown_cooldown", rule.GrownCooldown, 1f, rule.Cooldown);
            rule.Look = LegendDefinitions.Str(p, "look", rule.Look);
            rule.Sound = LegendDefinitions.Str(p, "sound", rule.Sound);
            rule.Tint = PackClass.Tone(p, "tint", rule.Tint);
            rule.Glow = PackClass.Num(p, "glow", rule.Glow, 0f, 8f);
            rule.Pvp = PackClass.Num(p, "pvp", rule.Pvp, 0f, 1f);
            return rule;
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            return state is EmberTracks rule ? rule.Describe(item) : "";
        }
    }

    internal sealed class RimePeltClass : UlfhednarClass
    {
        internal const string Key = "rime_pelt";

        internal override string Name => Key;

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Worn(legend, Key, problems)) return null;
            var rule = new RimePelt();
            // Minimum blow as a fraction of maximum life, kept within 0.05..0.9.
            rule.Above = PackClass.Num(p, "above", rule.Above, 0.05f, 0.9f);
            rule.Cut = PackClass.Num(p, "cut", rule.Cut, 0f, 0.6f);
            // Both cuts are capped at 0.6, so the pelt never removes more than 60% of a hit.
            rule.GrownCut = PackClass.Num(p, "grown_cut", rule.GrownCut, rule.Cut, 0.6f);
            rule.Lasts = PackClass.Num(p, "lasts", rule.Lasts, 0.5f, 20f);
            rule.GrownLasts = PackClass.Num(p, "grown_lasts", rule.GrownLasts, rule.Lasts, 30f);
            rule.Cooldown = PackClass.Num(p, "cooldown", rule.Cooldown, 2f, 240f);
            // Capped at the base cooldown and floored at 2 seconds, so growth only shortens the
            // rest.
            rule.GrownCooldown = PackClass.Num(p, "grown_cooldown", rule.GrownCooldown, 2f, rule.Cooldown);
            rule.Look = LegendDefinitions.Str(p, "look", rule.Look);
            rule.Sound = LegendDefinitions.Str(p, "sound", rule.Sound);
            rule.Tint = PackClass.Tone(p, "tint", rule.Tint);
            rule.Glow = PackClass.Num(p, "glow", rule.Glow, 0f, 8f);
            return rule;
        }

        internal override void Forget(Legend legend, object state)
        {
            // Calm resets every live skollHati state, not only the pelt, so forgetting this class
            // also empties the sky count and the dodge watch.
            DalrotiaSkollHati.Calm();
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            return state is RimePelt rule ? rule.Describe(item) : "";
        }
    }

    internal sealed class TwinFangsClass : UlfhednarClass
    {
        internal const string Key = "twin_fangs";

        internal override string Name => Key;

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Worn(legend, Key, problems)) return null;
            var rule = new TwinFangs();
            // Read from parameters, so pieces can name another set; Set<T> then groups them by
            // that name.
            rule.Set = LegendDefinitions.Str(p, "set", rule.Set);
            // Clamped to 1..4; a value of 1 lets a single walking piece wake the fangs.
            rule.Pieces = PackClass.Int(p, "pieces", rule.Pieces, 1, 4);
            rule.Share = PackClass.Num(p, "share", rule.Share, 0f, 1f);
            // Floored at the base share and capped at 1, so a fully grown set adds at most the
            // whole blow again.
            rule.GrownShare = PackClass.Num(p, "grown_share", rule.GrownShare, rule.Share, 1f);
            rule.Pvp = PackClass.Num(p, "pvp", rule.Pvp, 0f, 1f);
            return rule;
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            return state is TwinFangs rule ? rule.Describe(item) : "";
        }
    }
}
