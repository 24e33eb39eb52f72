/*
 * Runs a held legendary spear's powers for the local player. Tick polls three hotkeys into Gift,
 * which sends each called gift through Try to check its waking stage and cooldown before it acts.
 * Harmony postfixes on Character.Damage and Humanoid.StartAttack drive the hit-chain encore and
 * the sprinting glitter storm, and Poke gives a caller a spear count while airborne. Every hit
 * these powers deal sets _striking around Character.Damage, so the Damage postfix does not count
 * the powers' own hits as stabs. Cooldown end times and the stab record are static and are cleared
 * by Ready when the local player object is destroyed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content {
    /// <summary>
    /// The Sassbreaker's called gifts: a dazing horn, a unicorn stampede and a
    /// fireworks finish, each behind its waking stage and a cooldown. It also
    /// looses a mid-air poke, an encore after a quick run of hits and a glitter
    /// storm on a sprinting attack.
    /// </summary>
    [HarmonyPatch]
    internal static class MelbelioSassbreaker {
        /// <summary>
        /// DazzleName is a const, so it already holds its value when this static field initializes,
        /// even though it is declared below. The hash matches the name given to the status effect
        /// in Dazzle, so a hit can carry the daze by hash alone.
        /// </summary>
        static readonly int DazzleHash = StringExtensionMethods.GetStableHashCode(DazzleName);
        const string DazzleName = "MP_Hornswoggled";
        /// <summary>
        /// Extra slack added to the rule's window in Landed. A gap since the last stab longer than
        /// StabWindow plus the window starts the run over.
        /// </summary>
        const float StabWindow = 0.6f;

        /// <summary>
        /// Hotkeys that Tick reads through HudLayout.Down, one for each called gift.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> HornKey;
        internal static ConfigEntry<KeyboardShortcut> HerdKey;
        internal static ConfigEntry<KeyboardShortcut> FinishKey;
        /// <summary>
        /// Gift ids taken by Gift. Any other value makes Gift return false.
        /// </summary>
        internal const int Swoggled = 1;
        internal const int Stampede = 2;
        internal const int Finish = 3;

        // One Attack may report several hits, so stabs are counted once per Attack.
        static readonly float[] Stabs = new float[8];
        /// <summary>
        /// Number of valid timestamps at the front of Stabs. It goes back to zero once all eight
        /// slots are used, after a run breaks, or after an encore fires.
        /// </summary>
        static int _stabCount;
        /// <summary>
        /// The Attack that was counted last, so further hits reported by the same swing are
        /// ignored.
        /// </summary>
        static Attack _lastStab;

        /// <summary>
        /// Reads Humanoid's private current attack. Landed calls it with ?.Invoke, so a missing
        /// accessor just leaves the attack null and every hit is counted.
        /// </summary>
        static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack =
            SafeAccess.FieldRef<Humanoid, Attack>("m_currentAttack");

        /// <summary>
        /// Firework prefabs that Firework cycles through by index, so nearby indexes give different
        /// colours.
        /// </summary>
        static readonly string[] Fireworks = {
            "vfx_Firework_Rocket_Red", "vfx_Firework_Rocket_Yellow",
            "vfx_Firework_Rocket_Green", "vfx_Firework_Rocket_Cyan",
            "vfx_Firework_Rocket_Blue", "vfx_Firework_Rocket_Purple"
        };

        /// <summary>
        /// Each cooldown holds the Time.time at which its power may fire again. Zero means ready at
        /// once.
        /// </summary>
        static float _hornReady;
        static float _herdReady;
        static float _finishReady;
        static float _encoreReady;
        static float _stormReady;
        static float _pokeReady;
        /// <summary>
        /// True only while one of this class's own Damage calls is running. Landed checks it to
        /// skip those hits.
        /// </summary>
        static bool _striking;
        /// <summary>
        /// _dazzle caches the daze effect. _dazzleMade stops later calls from building it again,
        /// even when registration failed and _dazzle stayed null.
        /// </summary>
        static SE_Stats _dazzle;
        static bool _dazzleMade;

        /// <summary>
        /// These counters go up by one each time their power actually fires.
        /// </summary>
        internal static int Encores;
        internal static int Storms;
        internal static int Pokes;
        internal static int Finishes;
        internal static bool Striking => _striking;

        /// <summary>
        /// Returns the legend data for the player's current weapon and passes out the weapon
        /// itself. A null player or an empty hand gives null.
        /// </summary>
        static Legend Held(Player player, out ItemDrop.ItemData item) {
            item = player != null ? player.GetCurrentWeapon() : null;
            return item != null ? SupporterLegendaries.Of(item) : null;
        }

        // Players are hit only where the power rules allow it; other creatures
        // go by the legends' own foe check.
        static bool Foe(Player player, Character who) => who.IsPlayer()
            ? Api.PowerApi.CanHit(player, who, true)
            : LegendPowers.Foe(player, who);

        /// <summary>
        /// The double modulo wraps any integer into range. For example, i = 7 gives 1 (Yellow), and
        /// i = -1 gives ((-1 % 6) + 6) % 6 = 5 (Purple).
        /// </summary>
        internal static string Firework(int i) =>
            Fireworks[((i % Fireworks.Length) + Fireworks.Length) % Fireworks.Length];

        /// <summary>
        /// Shows a named effect, then tints it and makes it glow. The tint is skipped when
        /// LegendFx.Show returns no object.
        /// </summary>
        static void Show(string name, Vector3 at, float scale, Color tint, float glow, FxNear near) {
            GameObject fx = LegendFx.Show(name, at, Quaternion.identity, scale, 2.5f, near);
            if (fx != null) LegendKit.Drench(fx, tint, glow);
        }

        /// <summary>
        /// Shows a firework rocket whose colour is chosen by index through Firework.
        /// </summary>
        static void Pop(int i, Vector3 at, float scale) {
            LegendFx.Show(Firework(i), at, Quaternion.identity, scale, 3f, FxNear.Push);
        }

        // Calls a gift by its key while a Sassbreaker carrying any of them is held.
        internal static void Tick() {
            var player = Player.m_localPlayer;
            // Does nothing while the player is dead or LegendKit reports them busy.
            if (player == null || player.IsDead() || LegendKit.Busy(player)) return;
            var held = Held(player, out _);
            // Hotkeys only count while the held weapon carries at least one of the three called
            // gifts.
            if (held == null ||
                (!held.Classes.ContainsKey("hornswoggle") &&
                 !held.Classes.ContainsKey("unicorn_stampede") &&
                 !held.Classes.ContainsKey("big_shiny_finish"))) return;
            // At most one gift fires per tick. When several keys are down, the horn wins, then the
            // herd.
            try {
                if (HudLayout.Down(HornKey)) Gift(player, Swoggled);
                else if (HudLayout.Down(HerdKey)) Gift(player, Stampede);
                else if (HudLayout.Down(FinishKey)) Gift(player, Finish);
            } catch (Exception e) {
                // The exception is logged and swallowed, so polling carries on next tick.
                LegendKit.Warn("Sassbreaker fumbled a gift", e);
            }
        }

        /// <summary>
        /// Returns true only when the chosen gift actually fired. The stage numbers 2, 4 and 5 are
        /// the waking stages each gift needs.
        /// </summary>
        internal static bool Gift(Player player, int which) {
            var held = Held(player, out var item);
            if (held == null) return false;
            switch (which) {
                case Swoggled: {
                    var rule = Rule<Hornswoggle>(held, "hornswoggle");
                    return rule != null && Try(player, item, 2, ref _hornReady, rule.Cooldown,
                        () => Swoggle(player, item, rule));
                }
                case Stampede: {
                    var rule = Rule<UnicornHerd>(held, "unicorn_stampede");
                    return rule != null && Try(player, item, 4, ref _herdReady, rule.Cooldown,
                        () => Herd(player, item, rule));
                }
                case Finish: {
                    var rule = Rule<ShinyFinish>(held, "big_shiny_finish");
                    if (rule == null) return false;
                    // The finish also needs a full charge, but this is checked only once stage 5
                    // is open; before then, Try reports the gift as asleep. The charge is spent
                    // inside the action, so a refusal for cooldown does not use it up.
                    if (LegendWaking.Opens(item, 5) && !LegendCharge.Filled) {
                        LegendKit.Say(player, "legend_melbelio_sassbreaker_finish_empty");
                        return false;
                    }
                    return Try(player, item, 5, ref _finishReady, rule.Cooldown, () => {
                        LegendCharge.Spend();
                        Finishes++;
                        LegendHold.Loosed("MelbelioSassbreaker", true);
                        // The fireworks run as a coroutine, so the waves play out over later
                        // frames.
                        Supporters.Run(Shiny(player, item, rule));
                    });
                }
            }
            return false;
        }

        // The rule a legend carries under a key, or null.
        static T Rule<T>(Legend legend, string key) where T : class =>
            legend != null && legend.Classes.TryGetValue(key, out var v) ? v as T : null;

        /// <summary>
        /// The cooldown is set before the action runs, so the cooldown still applies even if the
        /// action throws and Tick catches it. For example, a cooldown of 30 used at time 100 sets
        /// ready to 130; a try at 112.4 shows CeilToInt(17.6) = 18 seconds left.
        /// </summary>
        static bool Try(Player player, ItemDrop.ItemData held, int stage, ref float ready, float cooldown, Action act) {
            if (!LegendWaking.Opens(held, stage)) {
                LegendKit.Say(player, "legend_melbelio_sassbreaker_gift_asleep");
                return false;
            }
            if (Time.time < ready) {
                LegendKit.Say(player, "legend_melbelio_sassbreaker_gift_rest", Mathf.CeilToInt(ready - Time.time));
                return false;
            }
            ready = Time.time + cooldown;
            act();
            return true;
        }

        // Staggers every foe in range and dazes it.
        static void Swoggle(Player player, ItemDrop.ItemData held, Hornswoggle rule) {
            Vector3 at = player.GetCenterPoint() + Vector3.up * 1.6f;
            // The indexes 1, 3 and 5 give yellow, cyan and purple rockets scattered within 0.8 m.
            for (int i = 0; i < 3; i++) Pop(i * 2 + 1, at + UnityEngine.Random.insideUnitSphere * 0.8f, 0.9f);
            Show("vfx_HitSparks", at, 2f, rule.Tint, 3f, FxNear.Push);
            OdinsTwinBlades.Show("sfx_haldor_laugh", at);

            // The daze is built or refreshed before any hit, so its hash can be resolved when the
            // hits land.
            var dazzle = Dazzle(rule);
            int struck = 0;
            // Range is measured between transform positions, not center points.
            foreach (var who in Character.GetAllCharacters())
                if (who != null && who != player && !who.IsDead() &&
                    Vector3.Distance(who.transform.position, player.transform.position) <= rule.Range &&
                    Foe(player, who)) {
                    bool isPlayer = who.IsPlayer();
                    var hit = new HitData();
                    hit.m_damage.m_lightning = 1f;
                    // Ordinary creatures get a hundredfold stagger so the horn staggers them.
                    // Players and bosses get the normal multiplier.
                    hit.m_staggerMultiplier = isPlayer || who.IsBoss() ? 1f : 100f;
                    // The horn deals no push and cannot be blocked or dodged.
                    hit.m_pushForce = 0f;
                    hit.m_blockable = false;
                    hit.m_dodgeable = false;
                    hit.m_hitType = HitData.HitType.PlayerHit;
                    hit.m_point = who.GetCenterPoint();
                    hit.m_dir = (who.transform.position - player.transform.position).normalized;
                    // The daze is attached only when it was registered. Otherwise the horn only
                    // staggers.
                    if (dazzle != null) hit.m_statusEffectHash = DazzleHash;
                    hit.SetAttacker(player);
                    _striking = true;
                    try { who.Damage(hit); }
                    finally { _striking = false; }
                    Show("vfx_HitSparks", who.GetCenterPoint() + Vector3.up * 0.6f, 1f,
                        MelbelioSparkleguard.Hue(struck), 2.6f, FxNear.Push);
                    // struck picks each spark's hue and gives the count that is shouted afterward.
                    struck++;
                }

            LegendKit.Shout(player, "legend_melbelio_sassbreaker_horn_loosed", struck);
        }

        // The daze is made and registered once; later calls refresh its length and slow.
        static SE_Stats Dazzle(Hornswoggle rule) {
            // Later calls change the registered instance itself, so new hits use the current
            // rule's length and slow.
            if (_dazzleMade) {
                if (_dazzle != null) {
                    _dazzle.m_ttl = rule.Lasts;
                    _dazzle.m_speedModifier = -rule.Slow;
                }
                return _dazzle;
            }
            // Set before registration, so a failure is not retried on every use.
            _dazzleMade = true;
            var fx = ScriptableObject.CreateInstance<SE_Stats>();
            fx.name = DazzleName;
            fx.m_name = Loc.Token("legend_melbelio_sassbreaker_horn_dazzle");
            fx.m_ttl = rule.Lasts;
            fx.m_speedModifier = -rule.Slow;
            // The Tared icon, or its variant where one exists.
            var tared = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect("Tared".GetStableHashCode()) : null;
            fx.m_icon = tared != null ? IconVariants.For(fx.name, tared.m_icon) ?? tared.m_icon : null;
            // When Jotunn refuses the effect, _dazzle stays null, and this call and all later ones
            // return null.
            if (!ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(fx, false))) {
                Plugin.Log.LogWarning("Supporter legendaries: Hornswoggle could not add its daze, so it only staggers.");
                return null;
            }
            // Adds the effect to ObjectDB's own list too, unless it is already there.
            if (ObjectDB.instance != null && ObjectDB.instance.m_StatusEffects != null && !ObjectDB.instance.m_StatusEffects.Contains(fx))
                ObjectDB.instance.m_StatusEffects.Add(fx);
            _dazzle = fx;
            return _dazzle;
        }

        // A unicorn stampede along the holder's facing.
        static void Herd(Player player, ItemDrop.ItemData held, UnicornHerd rule) {
            var dir = JarlPowers.Flat(player.transform.forward, Vector3.forward);
            // Damage is rolled once and shared by the whole herd.
            float share = OdinsTwinBlades.Roll(player, held, rule.Share);
            UnicornStampede.Run(player, held, player.transform.position, dir,
                rule.Herd, rule.Width, rule.Length, share, rule.Push, rule.Tint, 0.5f);
            LegendKit.Shout(player, "legend_melbelio_sassbreaker_herd_loosed", rule.Herd);
        }

        // Waves of fireworks around where the finish was planted, the last one the biggest.
        static IEnumerator Shiny(Player player, ItemDrop.ItemData held, ShinyFinish rule) {
            // The planted spot is fixed here, so the waves stay there even if the holder moves
            // away.
            var feet = player.transform.position;
            LegendKit.Shout(player, "legend_melbelio_sassbreaker_finish_planted");
            Show("fx_DvergerMage_Nova_ring", feet, 1.6f, rule.Tint, 3f, FxNear.Ground);
            OdinsTwinBlades.Show("fx_eikthyr_stomp", feet);
            yield return new WaitForSeconds(rule.Delay);
            int wave = 0;
            while (wave < rule.Waves) {
                // Dying or leaving stops the remaining waves and the closing shout.
                if (player == null || player.IsDead()) yield break;
                bool big = wave == rule.Waves - 1;
                // At effect level 0, every wave has 3 rockets. Otherwise the last wave has 9 and
                // the others 6; for example, with 4 waves, waves 0 to 2 have 6 each and wave 3 has
                // 9.
                int burst = LegendFx.Level == 0 ? 3 : big ? 9 : 6;
                for (int i = 0; i < burst; i++) {
                    var off = UnityEngine.Random.insideUnitCircle * rule.Radius;
                    var at = LegendKit.Ground(feet + new Vector3(off.x, 0f, off.y)) + Vector3.up * UnityEngine.Random.Range(2.5f, 6f);
                    // The index moves by three each wave, so the colours change from wave to wave.
                    Pop(wave * 3 + i, at, big ? 1.6f : 1.2f);
                }
                OdinsTwinBlades.Show("sfx_firework_explode", feet + Vector3.up * 3f);
                if (GameCamera.instance != null) GameCamera.instance.AddShake(feet, 40f, big ? 2.5f : 1.4f, false);
                foreach (var who in Character.GetAllCharacters()) {
                    if (who == null || who == player || who.IsDead()) continue;
                    if (Vector3.Distance(who.transform.position, feet) > rule.Radius) continue;
                    if (!Foe(player, who)) continue;
                    bool isPlayer = who.IsPlayer();
                    var dir = who.transform.position - feet;
                    dir.y = 0f;
                    var hit = new HitData();
                    // Damage is rolled for each target. The last wave rolls on 1.5 times the
                    // share, and players take half; for example, a share of 20 in the big wave
                    // against a player gives Roll(30) * 0.5.
                    hit.m_damage = JarlPowers.Of(HitData.DamageType.Lightning, OdinsTwinBlades.Roll(player, held, rule.Share * (big ? 1.5f : 1f)) * (isPlayer ? 0.5f : 1f));
                    // Push is 150 in the last wave and 50 before it, halved against players.
                    hit.m_pushForce = (big ? 150f : 50f) * (isPlayer ? 0.5f : 1f);
                    hit.m_staggerMultiplier = 1f;
                    hit.m_blockable = false;
                    hit.m_dodgeable = true;
                    hit.m_hitType = HitData.HitType.PlayerHit;
                    hit.m_point = who.GetCenterPoint();
                    // A target standing on the planted spot is pushed along the holder's facing,
                    // because a near-zero vector cannot be normalized.
                    hit.m_dir = dir.sqrMagnitude < 0.01f ? player.transform.forward : dir.normalized;
                    hit.m_skill = Skills.SkillType.Spears;
                    hit.SetAttacker(player);
                    _striking = true;
                    try { who.Damage(hit); }
                    finally { _striking = false; }
                }
                // Waves are 0.6 s apart.
                yield return new WaitForSeconds(0.6f);
                wave++;
            }
            LegendKit.Shout(player, "legend_melbelio_sassbreaker_finish_done");
        }

        // Mid-air only; returns how many spears to loose.
        internal static int Poke(Character owner, ItemDrop.ItemData item) {
            // Only the local player can poke, only while off the ground and off cooldown. Every
            // other case asks for zero spears.
            if (owner is not Player player || player != Player.m_localPlayer ||
                item == null || player.IsOnGround() || Time.time < _pokeReady) return 0;
            return Poked(player, item);
        }

        internal static int Poked(Player player, ItemDrop.ItemData item) {
            var rule = LegendLibrary.StateOf<FourthWallPoke>(SupporterLegendaries.Of(item), "fourth_wall_poke");
            if (rule == null || !LegendWaking.Opens(item, 3)) return 0;
            // The cooldown starts as soon as the rule and stage 3 allow a poke, whatever the
            // caller then does with the count.
            _pokeReady = Time.time + rule.Cooldown;
            Pokes++;
            LegendFx.Show(rule.Look, player.GetCenterPoint() + Vector3.up * 1.2f, Quaternion.identity,
                1.2f, 2f, FxNear.Hand);
            OdinsTwinBlades.Show(rule.Sound, player.GetCenterPoint());
            if (GameCamera.instance != null) GameCamera.instance.AddShake(player.transform.position, 20f, 1.6f, false);
            LegendKit.Shout(player, "legend_melbelio_sassbreaker_poke_loosed");
            return rule.Spears;
        }

        // The poke's cone angle, 12 degrees without the rule.
        internal static float PokeAngle(Legend legend) =>
            legend != null && legend.Classes.TryGetValue("fourth_wall_poke", out var v) && v is FourthWallPoke rule
                ? rule.Angle : 12f;

        // Counts melee hits and looses the encore once enough land within the window.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        static void Landed(Character __instance, HitData hit) {
            var player = Player.m_localPlayer;
            // Skips hits from this class's own powers, ranged hits, returning throws, stampede
            // trampling, and hits on the player themselves.
            if (_striking || __instance == null || hit == null || player == null || __instance == player ||
                hit.m_ranged || ReturningThrow.Striking || UnicornStampede.Trampling) return;
            // Only hits dealt by the local player count toward the chain.
            if (!GameAccess.ByLocal(hit, player)) return;

            var held = Held(player, out var item);
            var rule = LegendLibrary.StateOf<NoEncore>(held, "no_encore");
            if (rule == null || !LegendWaking.Opens(item, 3)) return;
            var attack = CurrentAttack?.Invoke(player);
            // Further hits from the same swing are ignored. A null attack never matches this
            // check, so each such hit is counted.
            if (attack != null && attack == _lastStab) return;
            _lastStab = attack;
            float now = Time.time;
            // A gap since the previous stab longer than StabWindow plus the rule's window starts
            // the run over.
            if (_stabCount > 0 && now - Stabs[_stabCount - 1] > StabWindow + rule.Window) _stabCount = 0;
            // Once all eight slots are full, the record restarts and earlier stamps are dropped.
            if (_stabCount >= Stabs.Length) _stabCount = 0;
            Stabs[_stabCount++] = now;
            if (_stabCount < rule.Chain) return;
            // Compares this stab with the stab Chain places back. For example, with Chain 3 and
            // Window 1.5, stabs at 10.0, 10.6 and 11.2 span 1.2 s, so the encore fires.
            float first = Stabs[_stabCount - rule.Chain];
            // While the encore is cooling down, the stamps are kept, so a later hit in the run can
            // still fire it.
            if (now - first > rule.Window || now < _encoreReady) return;
            // The record is cleared so the next encore needs a fresh run.
            _stabCount = 0;
            Encore(player, item);
        }

        // Looses the held Sassbreaker's encore, gated on its waking stage and cooldown.
        internal static bool Encore(Player player, ItemDrop.ItemData item) {
            var rule = LegendLibrary.StateOf<NoEncore>(SupporterLegendaries.Of(item), "no_encore");
            if (rule == null || !LegendWaking.Opens(item, 3) || Time.time < _encoreReady) return false;
            _encoreReady = Time.time + rule.Cooldown;
            Encores++;
            Supporters.Run(Encored(player, item, rule));
            return true;
        }

        // Blasts march where the holder is facing, ending in a ring of shards.
        static IEnumerator Encored(Player player, ItemDrop.ItemData item, NoEncore rule) {
            var ahead = JarlPowers.Flat(player.transform.forward, Vector3.forward);
            var start = player.transform.position;
            LegendKit.Say(player, "legend_melbelio_sassbreaker_encore_loosed");
            Vector3 at = start;
            // Bursts march Gap metres apart, each 0.4 m wider than the last. For example, with Gap
            // 2 and Radius 1.5, burst 3 lands 6 m ahead with a radius of 2.7.
            for (int i = 1; i <= rule.Bursts; i++) {
                if (player == null || player.IsDead()) yield break;
                at = LegendKit.Ground(start + ahead * (rule.Gap * i));
                Pop(i, at + Vector3.up * 1.2f, 0.9f + 0.25f * i);
                OdinsTwinBlades.Show(rule.Sound, at);
                Blast(player, item, at, rule.Radius + 0.4f * i, rule.Share, rule.Push);
                yield return new WaitForSeconds(0.16f);
            }
            // Shards fly from 1 m above the last burst. With zero bursts, that is the starting
            // spot.
            Shards(player, item, rule.Shard, at + Vector3.up, rule.Shards, rule.ShardSpeed, rule.ShardShare);
        }

        // A sprinting primary attack looses the glitter storm.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        static void Lunged(Humanoid __instance, bool __result, bool secondaryAttack) {
            // Only a successful primary attack by the local player while running, with the storm
            // off cooldown, gets past this.
            if (!__result || secondaryAttack || __instance is not Player player ||
                player != Player.m_localPlayer || !player.IsRunning() || Time.time < _stormReady) return;
            var held = Held(player, out var item);
            if (LegendLibrary.StateOf<GlitterStorm>(held, "glitter_storm") == null) return;
            Storm(player, item);
        }

        // Looses the held Sassbreaker's glitter storm, gated on its waking stage
        // and cooldown.
        internal static bool Storm(Player player, ItemDrop.ItemData item) {
            var rule = LegendLibrary.StateOf<GlitterStorm>(SupporterLegendaries.Of(item), "glitter_storm");
            if (rule == null || !LegendWaking.Opens(item, 3) || Time.time < _stormReady) return false;
            _stormReady = Time.time + rule.Cooldown;
            Storms++;
            Supporters.Run(Dash(player, item, rule));
            return true;
        }

        static IEnumerator Dash(Player player, ItemDrop.ItemData item, GlitterStorm rule) {
            var dir = JarlPowers.Flat(player.transform.forward, Vector3.forward);
            var start = player.transform.position;
            float reach = rule.Reach;
            // A sphere cast along the path shortens the dash to stop 0.5 m short of a wall, never
            // below zero. For example, a reach of 10 with a wall at 6.2 m gives 5.7.
            if (Physics.SphereCast(start + Vector3.up * 1f, 0.4f, dir, out var wall, rule.Reach,
                    LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain"),
                    QueryTriggerInteraction.Ignore))
                reach = Mathf.Max(0f, wall.distance - 0.5f);

            OdinsTwinBlades.Show(rule.Sound, player.GetCenterPoint());
            LegendKit.Say(player, "legend_melbelio_sassbreaker_storm_loosed");

            var struck = new HashSet<Character>();
            float went = 0f;
            float lookAt = 0f;
            int hue = 0;
            while (went < reach && player != null && !player.IsDead()) {
                // Speed is the reach divided by the rule's time, with the time kept at 0.05 s or
                // more, and the last step is clamped to what is left. For example, a reach of 8
                // over 0.4 s is 20 m/s, about 0.33 m per frame at 60 fps.
                float step = Mathf.Min(reach - went, reach / Mathf.Max(0.05f, rule.Time) * Time.deltaTime);
                var there = player.transform.position + dir * step;
                // Lifts the player to ground height when needed but never pulls them down.
                if (ZoneSystem.instance != null) there.y = Mathf.Max(there.y, ZoneSystem.instance.GetGroundHeight(there));
                // The player's transform is moved directly each frame for the length of the dash.
                player.transform.position = there;
                went += step;

                // Drops a trail effect about every 1.2 m travelled, each with the next hue.
                if (went >= lookAt) {
                    lookAt = went + 1.2f;
                    Show(rule.Look, player.GetCenterPoint(), 1.2f, MelbelioSparkleguard.Hue(hue++),
                        2.6f, FxNear.Push);
                }

                foreach (var who in Character.GetAllCharacters()) {
                    // The struck set lets each character be hit only once per dash.
                    if (who == null || who == player || who.IsDead() || struck.Contains(who)) continue;
                    if (Vector3.Distance(who.transform.position, player.transform.position) > rule.Lane + 0.8f) continue;
                    if (!Foe(player, who)) continue;
                    struck.Add(who);
                    Hit(player, item, who, rule.Share, rule.Push, dir);
                }
                yield return null;
            }
            // The closing shards fire only if the player is still alive at the end.
            if (player != null && !player.IsDead())
                Shards(player, item, rule.Shard, player.GetCenterPoint(), rule.Shards, rule.ShardSpeed, rule.ShardShare);
        }

        static void Shards(Player player, ItemDrop.ItemData item, string shard, Vector3 center,
            int many, float speed, float share) {
            var prefab = LegendKit.Prefab(shard);
            if (prefab == null || player == null || item == null) return;
            // At least one shard is fired, so the division below never uses zero.
            many = Mathf.Max(1, many);
            // Shards are spaced evenly from a random starting angle; for example, 6 shards fly
            // every 60 degrees.
            float turn = UnityEngine.Random.Range(0f, 360f);
            for (int i = 0; i < many; i++) {
                var dir = Quaternion.Euler(0f, turn + 360f * i / many, 0f) * Vector3.forward;
                // A small upward tilt before normalizing lifts each shard slightly off the flat.
                dir.y = 0.08f;
                var shot = LegendKit.Shoot(prefab, player, item, center + dir.normalized * 0.6f, dir, speed,
                    JarlPowers.Of(HitData.DamageType.Lightning, OdinsTwinBlades.Roll(player, item, share)), 20f, 1.6f);
                if (shot != null) LegendKit.Drench(shot.gameObject, MelbelioSparkleguard.Hue(i), 2.6f);
            }
        }

        /// <summary>
        /// Hits every foe within the radius of the point, pushing each one straight outward on the
        /// flat.
        /// </summary>
        static void Blast(Player player, ItemDrop.ItemData item, Vector3 at, float radius, float share, float push) {
            foreach (var who in Character.GetAllCharacters()) {
                if (who == null || who == player || who.IsDead()) continue;
                if (Vector3.Distance(who.transform.position, at) > radius) continue;
                if (!Foe(player, who)) continue;
                var dir = who.transform.position - at;
                dir.y = 0f;
                Hit(player, item, who, share, push, dir.sqrMagnitude < 0.01f ? player.transform.forward : dir.normalized);
            }
        }

        /// <summary>
        /// Unlike the horn, these hits can be blocked and dodged. Damage and push are halved
        /// against players, and the hit trains the Spears skill.
        /// </summary>
        static void Hit(Player player, ItemDrop.ItemData item, Character who, float share, float push, Vector3 dir) {
            bool isPlayer = who.IsPlayer();
            var hit = new HitData();
            hit.m_damage = JarlPowers.Of(HitData.DamageType.Lightning, OdinsTwinBlades.Roll(player, item, share) * (isPlayer ? 0.5f : 1f));
            hit.m_pushForce = push * (isPlayer ? 0.5f : 1f);
            hit.m_staggerMultiplier = 1f;
            hit.m_blockable = true;
            hit.m_dodgeable = true;
            hit.m_hitType = HitData.HitType.PlayerHit;
            hit.m_point = who.GetCenterPoint();
            hit.m_dir = dir;
            hit.m_skill = Skills.SkillType.Spears;
            hit.SetAttacker(player);
            _striking = true;
            try { who.Damage(hit); }
            finally { _striking = false; }
        }

        /// <summary>
        /// Resets the cooldowns and the stab record. The counters and the cached daze are left as
        /// they are.
        /// </summary>
        internal static void Ready() {
            _stabCount = 0;
            _lastStab = null;
            _hornReady = 0f;
            _herdReady = 0f;
            _finishReady = 0f;
            _encoreReady = 0f;
            _stormReady = 0f;
            _pokeReady = 0f;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.OnDestroy))]
        static void Leaving(Player __instance) {
            // Runs only when the local player's object is destroyed, so a new character starts
            // with every gift ready.
            if (__instance != null && __instance == Player.m_localPlayer) Ready();
        }
    }

    /// <summary>
    /// Runs along a straight line from where it started, kept on the ground,
    /// and removes itself when its time is up.
    /// </summary>
    internal sealed class GhostGallop : MonoBehaviour {
        /// <summary>
        /// Until and Born are absolute Time.time values. Born must be set for the path to start at
        /// From.
        /// </summary>
        internal Vector3 From;
        internal Vector3 Way;
        internal float Speed = 14f;
        internal float Until;
        internal float Born;

        /// <summary>
        /// Position comes from the time since Born rather than from adding up steps, so frame
        /// timing does not make it drift.
        /// </summary>
        void Update() {
            var t = Time.time - Born;
            var p = From + Way * (Speed * t);
            p = LegendKit.Ground(p);
            transform.SetPositionAndRotation(p, Quaternion.LookRotation(Way));
            // The object is placed for this frame before it is destroyed once Until has passed.
            if (Time.time >= Until) Destroy(gameObject);
        }
    }
}
