/*
 * Runs an earth-themed equipment kit for the local player from two directions. An outside caller
 * invokes Tick every frame to handle swing starts, the stand-still skin, landings and slams,
 * low-health healing and the held surge key. Harmony patches on damage, blocking, projectile hits,
 * building damage and player death react to combat. Both paths share static fields: Time.time
 * stamps for cooldowns, the kill tally in _heart, and flags such as _hard, _slamming and _surging.
 * Killed must be called from outside on each kill to fill the tally that the surge and the volley
 * wave spend.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Jotunn.Managers;
using CysaRa.Api;
using UnityEngine;

namespace CysaRa.Content
{
    // Terasbardagi Jardvordr, the Staunch Warden: an earth-themed legendary kit. Single pieces hurl lumps of
    // soil, harden the skin while standing still, shake the ground on landing or on an aimed slam, and mend
    // the wearer and friends when badly hurt. Set pieces root foes, add a spear's earth bonus, count kills
    // toward the Heart of Jord, and with the full set a held key releases a ground surge that ends in an earth wall.
    [HarmonyPatch]
    internal static class ZalrerexJardvordr
    {
        /// <summary>
        /// Bar ids registered with ApiBars in Bar; one shows the heart tally and the other the
        /// volley tally, and both read _heart.
        /// </summary>
        private const string HeartBar = "mp_zalrerex_heart";
        private const string VolleyBar = "mp_kit_volley";
        /// <summary>
        /// Ground speed in metres per second below which the skin starts counting stillness. Once
        /// hard, the looser StillLeave of 1.2 applies, so small drift does not shed it.
        /// </summary>
        private const float StillSpeed = 0.35f;
        private const float ShardSpread = 12f;      // degrees either side of the facing for the outermost shard
        /// <summary>
        /// Brightness passed to FxBurst.Quiet for the replacement impact bursts that Soften builds.
        /// </summary>
        private const float ShardHitBright = 0.55f;

        // the engine's private fields, read by name
        private static readonly AccessTools.FieldRef<Humanoid, bool> Secondary = SafeAccess.FieldRef<Humanoid, bool>("m_currentAttackIsSecondary");
        /// <summary>
        /// Each ref is tested for null before use; when one is null, the matching feature (the
        /// plunge, the surge push, the parry check, the secondary test) is skipped.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Rigidbody> Body = SafeAccess.FieldRef<Character, Rigidbody>("m_body");
        private static readonly AccessTools.FieldRef<Humanoid, float> BlockTimer = SafeAccess.FieldRef<Humanoid, float>("m_blockTimer");
        /// <summary>
        /// Seconds from the start of a block within which Brace counts it as a parry, compared
        /// against the block timer read through BlockTimer.
        /// </summary>
        private const float ParryWindow = 0.25f;

        /// <summary>
        /// Counters of heart waves thrown and earth walls raised, incremented in Wave and Wall.
        /// </summary>
        internal static int Volleys;
        internal static int Surges;
        /// <summary>
        /// Time.time values before which each power stays resting; zero means ready, and Leaving
        /// clears all of them.
        /// </summary>
        private static float _spearReady, _parryReady, _fistReady, _tremorReady, _mossReady, _rootReady;
        /// <summary>
        /// Whether the player was in an attack last frame, so Tick can catch the first frame of a
        /// swing.
        /// </summary>
        private static bool _attacking;
        /// <summary>
        /// Hits in the current heart rhythm and the time of the last one; Struck resets the count
        /// when hits come further apart than the heart's Gap.
        /// </summary>
        private static int _chain;
        private static float _chainAt;
        /// <summary>
        /// Kill tally toward the heart, filled by Killed, spent by a released surge or a volley
        /// wave, and zeroed on death or leaving.
        /// </summary>
        private static int _heart;
        /// <summary>
        /// True once the surge key has been held past the surge's Hold time; releasing it then
        /// sends the surge.
        /// </summary>
        private static bool _gathering;
        /// <summary>
        /// True while the Surging coroutine runs, which keeps Surge from starting another.
        /// </summary>
        private static bool _surging;
        /// <summary>
        /// Set after the two bars are registered, so Bar does that work once.
        /// </summary>
        private static bool _barMade;

        /// <summary>
        /// Delegates to AllarixUlfhednar, so this kit grades a piece by the same growth value.
        /// </summary>
        internal static float Growth(ItemDrop.ItemData item) => AllarixUlfhednar.Growth(item);

        /// <summary>
        /// Yields null when the legend is null, has no entry under the key, or holds one of another
        /// type, so callers can use a plain null or pattern test.
        /// </summary>
        private static T State<T>(Legend legend, string key) where T : class
            => legend != null && legend.Classes.TryGetValue(key, out var value) ? value as T : null;

        /// <summary>The first worn piece that holds this rule and is open for this role.</summary>
        private static ItemDrop.ItemData Piece<T>(Player player, string key, int role, out T rule) where T : class
        {
            rule = null;
            if (player == null) return null;
            // Walks the worn pieces in their cached order and stops at the first one whose legend
            // holds the key's rule and which LegendWaking opens for the role. Later pieces with
            // the same rule are never read, so only that piece's growth counts.
            foreach (var item in LegendGrowth.WornCached(player))
            {
                if (State<T>(SupporterLegendaries.Of(item), key) is not T found || !LegendWaking.Opens(item, role)) continue;
                rule = found;
                return item;
            }
            return null;
        }

        /// <summary>
        /// Gathers worn pieces carrying the set rule under the key; pieces not open for the role
        /// are left out. It succeeds only when the count reaches the first counted rule's Pieces,
        /// and growth becomes the average: three pieces at 0.2, 0.4 and 0.6 give 0.4. The any
        /// out-value is the first counted piece, used as the source item for shots.
        /// </summary>
        private static bool Set<T>(Player player, string key, int role, out T rule, out float growth, out ItemDrop.ItemData any)
            where T : JardvordrSetPower
        {
            rule = null;
            growth = 0f;
            any = null;
            if (player == null) return false;
            var won = 0;
            var sum = 0f;
            foreach (var item in LegendGrowth.WornCached(player))
            {
                if (State<T>(SupporterLegendaries.Of(item), key) is not T found) continue;
                // Rule is only set by an opened piece, so the first opened piece fixes which Set
                // name counts; pieces of another set under the same key are then skipped.
                if (rule != null && !string.Equals(found.Set, rule.Set, StringComparison.Ordinal)) continue;
                if (!LegendWaking.Opens(item, role)) continue;
                rule ??= found;
                any ??= item;
                won++;
                sum += Growth(item);
            }
            if (rule == null || won < rule.Pieces) return false;
            growth = sum / won;
            return true;
        }

        /// <summary>
        /// Counts the local player's worn pieces of the named set under the key without the Opens
        /// test, so unopened pieces count too; zero when there is no local player.
        /// </summary>
        internal static int WornOf(string key, string set)
        {
            var player = Player.m_localPlayer;
            if (player == null) return 0;
            var won = 0;
            foreach (var item in LegendGrowth.WornCached(player))
            {
                if (State<JardvordrSetPower>(SupporterLegendaries.Of(item), key) is not { } power) continue;
                if (string.Equals(power.Set, set, StringComparison.Ordinal)) won++;
            }
            return won;
        }

        /// <summary>
        /// Non-players are judged by LegendPowers.Foe and players by PowerApi.CanHit, so every
        /// strike routed through here spares players that CanHit rejects.
        /// </summary>
        private static bool Foe(Player player, Character who)
            => !who.IsPlayer() ? LegendPowers.Foe(player, who) : CysaRa.Api.PowerApi.CanHit(player, who, true);

        // ----- the fx pool ----------------------------------------------------------------------------

        private static GameObject Look(string look, Vector3 at, float scale, Color tint, float glow, FxNear near, float lasts = 2f)
            => Look(look, at, Quaternion.identity, scale, tint, glow, near, lasts);

        /// <summary>One effect, its camera shake switched off, sized by the effect level and tinted when
        /// a glow is asked for.</summary>
        private static GameObject Look(string look, Vector3 at, Quaternion turn,
            float scale, Color tint, float glow, FxNear near, float lasts = 2f)
        {
            // The requested scale is passed through LegendFx.Big(0.85f, 1f); a null result returns
            // null, and callers ignore it.
            var made = LegendFx.Worn(look, at, turn, scale * LegendFx.Big(0.85f, 1f), lasts, near);
            if (made == null) return null;
            // Shakers in the spawned effect, inactive children included, are zeroed and disabled,
            // so camera shake comes only from Quake, which follows the effect level.
            foreach (var shake in made.GetComponentsInChildren<CamShaker>(true))
            {
                shake.m_strength = 0f;
                shake.enabled = false;
            }
            // Tint is applied only for a positive glow, so callers passing 0 keep the effect's own
            // colours.
            if (glow > 0f) LegendKit.Drench(made, tint, glow * LegendFx.Big(0.8f, 1f));
            return made;
        }

        /// <summary>How much of a burst's shake to keep, by the effect level.</summary>
        internal static float ShakeShare() => LegendFx.Level switch
        {
            FxLevel.Full => 1f,
            default(FxLevel) => 0f,
            _ => 0.5f,
        };

        /// <summary>A camera shake scaled to the effect level.</summary>
        private static void Quake(Vector3 at, float range, float strength)
        {
            // ShakeShare keeps all of the shake at Full, none at the enum's zero value and half at
            // any other level, so a 0.5 slam shake becomes 0.25 at a middle level.
            var share = ShakeShare();
            // Nothing shakes when the share is zero, there is no game camera, or BossFx.NoScreen
            // returns true.
            if (share <= 0f || GameCamera.instance == null || BossFx.NoScreen()) return;
            GameCamera.instance.AddShake(at, range, strength * share, false);
        }

        /// <summary>Tint a projectile softly and calm its effects; impact effects that are not heard are
        /// swapped for a quieter burst.</summary>
        private static void Soften(Projectile shot, Color tint, float glow)
        {
            if (shot == null) return;
            // A tint with zero alpha skips the drench, and glow is capped at 1.8.
            if (tint.a > 0f) LegendKit.Drench(shot.gameObject, tint, Mathf.Min(glow, 1.8f));
            FxBurst.Calm(shot.gameObject, 1.5f, 0.75f, 1f);
            var effects = shot.m_hitEffects?.m_effectPrefabs;
            if (effects == null || effects.Length == 0) return;
            // Rebuilds the hit effects. Null, prefab-less or disabled entries are dropped, and
            // entries LegendFx.Heard accepts are kept as they are. The rest are gathered by name
            // and replaced by one quieter set from FxBurst.Quiet at ShardHitBright.
            var keep = new List<EffectList.EffectData>(effects.Length);
            var muted = new List<string>(effects.Length);
            foreach (var fx in effects)
            {
                if (fx == null || fx.m_prefab == null || !fx.m_enabled) continue;
                if (LegendFx.Heard(fx.m_prefab.name)) keep.Add(fx);
                else muted.Add(fx.m_prefab.name);
            }
            keep.AddRange(FxBurst.Quiet(muted.ToArray(), ShardHitBright).m_effectPrefabs);
            shot.m_hitEffects = new EffectList { m_effectPrefabs = keep.ToArray() };
        }

        // ----- stones, soil flung and thrown ----------------------------------------------------------

        private static readonly ConditionalWeakTable<Projectile, object> Stones = new();
        /// <summary>
        /// The single value stored for every marked shot in Stones; only the key's presence
        /// matters, and the table's weak keys do not keep a shot alive.
        /// </summary>
        private static readonly object StoneMark = new();

        private static Projectile Stone(Projectile shot)
        {
            // The presence check matters because ConditionalWeakTable.Add throws when the key is
            // already in the table.
            if (shot != null && !Stones.TryGetValue(shot, out _)) Stones.Add(shot, StoneMark);
            return shot;
        }

        /// <summary>
        /// True as soon as one living foe other than the player stands within the radius of the
        /// centre, measured from its transform position in three dimensions.
        /// </summary>
        private static bool FoeNear(Player player, Vector3 centre, float radius)
        {
            foreach (var who in Character.GetAllCharacters())
            {
                if (who == null || who == player || who.IsDead()) continue;
                if (Vector3.Distance(who.transform.position, centre) > radius) continue;
                if (Foe(player, who)) return true;
            }
            return false;
        }

        // ----- state ----------------------------------------------------------------------------------

        private static float _stillFor, _hardCut, _air;   // the staunch skin, and a landing (how long
                                                          // free of the ground; 0 = grounded)
        private static bool _hard, _slamming;             // a slam may be aimed, not only waited for

        /// <summary>
        /// Resets movement, skin, chain, surge-key and slam state. The heart tally and the
        /// cooldowns are left alone, so callers clear those themselves where needed.
        /// </summary>
        internal static void Calm()
        {
            _stillFor = 0f;
            _hard = false;
            _hardCut = 0f;
            _air = 0f;
            _chain = 0;
            _pressed = 0f;
            _gathering = false;
            _slamming = false;
        }

        internal static void Tick()
        {
            var player = Player.m_localPlayer;
            // With no player or a dead one, the swing edge and the tally are cleared too, so
            // nothing carries into the next life.
            if (player == null || player.IsDead())
            {
                _attacking = false;
                _heart = 0;
                Calm();
                return;
            }
            try
            {
                var swinging = player.InAttack();
                // Only the rising edge counts: Fist runs on the first frame InAttack turns true,
                // once per swing, and _attacking is updated after it.
                if (swinging && !_attacking) Fist(player);
                _attacking = swinging;

                // These powers all use Time.deltaTime or Time.time, so Tick must be called once
                // per frame for their timers to add up.
                Skin(player);
                Landing(player);
                Moss(player);
                Surge(player);
            }
            catch (Exception error)
            {
                // One failing power logs and skips the rest of this frame's powers, but Bar still
                // runs because it sits outside the try.
                LegendKit.Warn("the earth warden stumbled", error);
            }
            Bar();
        }

        /// <summary>At the start of a swing, when ready, a lump of soil is hurled at the foe aimed at or
        /// faced.</summary>
        private static void Fist(Player player)
        {
            var piece = Piece<JordsFist>(player, "jords_fist", 1, out var rule);
            // The piece and cooldown are checked before any target search, and the cooldown starts
            // only once a target is found, so a swing at nothing does not spend it.
            if (piece == null || Time.time < _fistReady) return;
            // The aimed foe wins; failing that, Ahead picks the nearest foe inside the facing
            // cone.
            LegendKit.Aimed(player, rule.Range, out var foe);
            if (foe == null) foe = Ahead(player, rule.Range);
            if (foe == null) return;
            var growth = Growth(piece);
            _fistReady = Time.time + rule.EveryOf(growth);

            // The lump leaves from above the player's right shoulder, 2.4 m up and 0.7 m to the
            // side.
            var origin = player.transform.position + Vector3.up * 2.4f + player.transform.right * 0.7f;
            var aim = foe.GetCenterPoint() - origin;
            // Damage on a player target is scaled by the rule's Pvp share.
            var share = foe.IsPlayer() ? rule.Pvp : 1f;
            Look(rule.Torn, player.transform.position + player.transform.right * 0.7f, 0.8f, rule.Tint, 0f, FxNear.Ground, 2f);
            OdinsTwinBlades.Show(rule.Sound, player.GetCenterPoint());
            // Lifetime is the flight time plus 1.5 s: a foe 20 m off at speed 40 gives 0.5 + 1.5 =
            // 2 s. Speeds under 1 count as 1, which keeps the division bounded.
            var shot = Stone(LegendKit.Shoot(LegendKit.Prefab(rule.Look), player, piece, origin,
                aim, rule.Speed, LegendKit.Bite(HitData.DamageType.Damage, rule.DamageOf(growth) * share),
                rule.Push, aim.magnitude / Mathf.Max(1f, rule.Speed) + 1.5f));
            if (shot != null)
            {
                // Gravity is removed so the lump flies straight at the aim point, and the model is
                // scaled by the rule.
                shot.m_gravity = 0f;
                shot.transform.localScale *= rule.Scale;
            }
        }

        /// <summary>The nearest foe in front of the player, within range.</summary>
        private static Character Ahead(Player player, float range)
        {
            Character foe = null;
            var best = float.MaxValue;
            var eye = player.GetCenterPoint();
            var ahead = player.transform.forward;
            foreach (var who in Character.GetAllCharacters())
            {
                if (who == null || who == player || who.IsDead() || !Foe(player, who)) continue;
                var to = who.GetCenterPoint() - eye;
                var far = to.magnitude;
                // Skips foes beyond range or closer than 0.5 m. It also skips any foe where the
                // dot of facing and direction is below 0.7, which is about 45 degrees either side;
                // the direction reuses the length already computed.
                if (far > range || far < 0.5f || Vector3.Dot(ahead, to / far) < 0.7f) continue;
                if (far < best) { best = far; foe = who; }
            }
            return foe;
        }

        /// <summary>Stone skin: standing still for a while, or crouching, hardens the skin so blows taken
        /// are cut by a share; moving off sheds it.</summary>
        private static void Skin(Player player)
        {
            var piece = Piece<StoneSkin>(player, "stone_skin", 1, out var rule);
            // Without the piece the skin is dropped with no off message.
            if (piece == null)
            {
                _hard = false;
                _stillFor = 0f;
                return;
            }
            var pace = player.GetVelocity().magnitude;
            // Grounded here also excludes dodging and swimming. Crouching hardens at once, but
            // only below 1 m/s.
            var grounded = player.IsOnGround() && !player.InDodge() && !player.IsSwimming();
            var crouching = grounded && player.IsCrouching() && pace < 1f;
            // The skin uses two thresholds. To start the count the pace must stay under 0.35; once
            // hard, it may reach 1.2 before the skin is shed. The off message is said only when it
            // was hard.
            if (!((grounded && pace < (_hard ? StillLeave : StillSpeed)) || crouching))
            {
                if (_hard) LegendKit.Say(player, "legend_zalrerex_jardvordr_skin_off");
                _hard = false;
                _stillFor = 0f;
                return;
            }
            // Stillness accumulates only while the conditions above hold; any break zeroes it.
            _stillFor += Time.deltaTime;
            var growth = Growth(piece);
            // Hardens once per still spell, fixing _hardCut from the growth at that moment;
            // Hardened reads it. The message shows the cut as a percent, so 0.3 gives 30.
            if (!_hard && (crouching || _stillFor >= rule.StillOf(growth)))
            {
                _hard = true;
                _hardCut = rule.CutOf(growth);
                Look(rule.Look, player.transform.position, 0.8f, rule.Tint, rule.Glow, FxNear.Push, 2f);
                OdinsTwinBlades.Show(rule.Sound, player.GetCenterPoint());
                LegendKit.Say(player, "legend_zalrerex_jardvordr_skin_on", Mathf.RoundToInt(_hardCut * 100f));
            }
        }

        // ----- earth tremor (jord's slam) ---------------------------------------------------------------

        /// <summary>The earth tremor: landing after a real drop near a foe, or ending an aimed slam, strikes
        /// the ground around the warden. Swimming, attached, teleporting or flying play no tremor.</summary>
        private static void Landing(Player player)
        {
            // Any of these states clears the air time and an aimed slam, so landing out of them
            // plays no tremor.
            if (player.IsSwimming() || player.IsAttached() || player.IsTeleporting() || player.IsDebugFlying()
                || LanternRing.Flying || AdminRegalia.Flying)
            {
                _air = 0f;
                _slamming = false;
                return;
            }
            if (!player.IsOnGround())
            {
                // _air counts seconds off the ground, not height, so rule.Fall below is a
                // duration.
                _air += Time.deltaTime;
                // crouching in the air starts a slam
                if (!_slamming && _air >= SlamAfter && !LegendKit.Busy(player) && !KeyActions.Typing())
                {
                    if (Keys.ButtonDown("Crouch") || Keys.ButtonDown("JoyCrouch"))
                        Slam(player);
                }
                if (_slamming)
                {
                    // Each airborne frame of a slam caps the vertical velocity at minus SlamSpeed,
                    // keeping any faster fall.
                    var falling = Body != null ? Body(player) : null;
                    if (falling != null)  // the plunge downward
                    {
                        var to = falling.linearVelocity;
                        to.y = Mathf.Min(to.y, -SlamDown(player));
                        falling.linearVelocity = to;
                    }
                }
                return;
            }
            // The first grounded frame copies and clears the air state before the checks, so a
            // landing is judged once even when no tremor fires.
            var fallen = _air;
            var pressed = _slamming;
            _air = 0f;
            _slamming = false;
            var piece = Piece<Tremor>(player, "tremor", 1, out var rule);
            // a short drop plays nothing, unless it ends a slam
            if (piece == null || (!pressed && fallen < rule.Fall) || Time.time < _tremorReady) return;
            var growth = Growth(piece);
            // A slam widens the radius by SlamWide and multiplies damage by Slam. The effect scale
            // is radius / 9 clamped to 0.45..0.8, so a 4.5 m radius gives 0.5.
            var reach = rule.RadiusOf(growth) * (pressed ? rule.SlamWide : 1f);
            var at = player.transform.position;
            // Only an unpressed landing needs a foe nearby; a slam always strikes and spends the
            // cooldown.
            if (!pressed && !FoeNear(player, at, reach)) return;   // an unpressed landing with no foe near is no rest
            _tremorReady = Time.time + rule.CooldownOf(growth);
            Look(rule.Look, at, Mathf.Clamp(reach / 9f, 0.45f, 0.8f), rule.Tint, rule.Glow * 0.7f, FxNear.Ground, 1.2f);
            OdinsTwinBlades.Show(rule.Sound, player.GetCenterPoint());
            // Shake reaches 3 m past the radius and is stronger for a slam.
            Quake(at, reach + 3f, pressed ? 0.5f : 0.25f);
            Burst(player, at, reach, LegendKit.Bite(HitData.DamageType.Damage, rule.DamageOf(growth) * (pressed ? rule.Slam : 1f)),
                rule.Push, 0.3f, rule.Pvp, rule.Stagger);
            if (pressed) LegendKit.Say(player, "legend_zalrerex_jardvordr_slam_hit");
        }

        /// <summary>
        /// Plunge speed comes from the tremor rule, or 0 when the piece is not worn.
        /// </summary>
        private static float SlamDown(Player player)
            => Piece<Tremor>(player, "tremor", 1, out var rule) is { } piece ? rule.SlamSpeed : 0f;

        /// <summary>Starts an aimed slam from the air; while the tremor rests, the seconds left are shown.</summary>
        private static void Slam(Player player)
        {
            if (Piece<Tremor>(player, "tremor", 1, out var rule) == null) return;
            // The rest message rounds up, so 2.3 s left shows 3.
            if (Time.time < _tremorReady)
            {
                LegendKit.Say(player, "legend_zalrerex_jardvordr_slam_rest", Mathf.CeilToInt(_tremorReady - Time.time));
                return;
            }
            // Only sets the flag; Landing applies the plunge and resolves the strike on touchdown.
            _slamming = true;
            OdinsTwinBlades.Show(rule.Sound, player.GetCenterPoint());
        }

        /// <summary>The earth mender: when badly hurt, the warden and friends near him are healed by a share
        /// of their own health.</summary>
        private static void Moss(Player player)
        {
            // The full-health and cooldown test comes first, so the piece lookup is skipped on
            // most frames.
            if (Time.time < _mossReady || player.GetHealthPercentage() > 0.999f) return;
            var piece = Piece<MossMend>(player, "moss_mend", 1, out var rule);
            // Fires only at or below the Below share of max health: with Below 0.3 and 200 max
            // health, at 60 or less.
            if (piece == null || player.GetHealth() > player.GetMaxHealth() * rule.Below) return;
            var growth = Growth(piece);
            // The cooldown starts as soon as the threshold is met, before anyone is healed.
            _mossReady = Time.time + rule.CooldownOf(growth);
            var share = rule.HealOf(growth);

            var reached = new List<Player>();
            Player.GetPlayersInRange(player.transform.position, rule.RadiusOf(growth), reached);
            // The warden is added if the range query left him out, so he is always a candidate.
            if (!reached.Contains(player)) reached.Add(player);
            var eased = 0;
            foreach (var ally in reached)
            {
                if (ally == null || ally.IsDead()) continue;
                // Other players the warden could hit count as foes and are skipped.
                if (ally != player && CysaRa.Api.PowerApi.CanHit(player, ally, true)) continue;
                // Each ally gets a rounded share of their own max health: a share of 0.15 on 180
                // gives 27. A result of 0 is skipped.
                var gain = Mathf.Round(ally.GetMaxHealth() * share);
                if (gain <= 0f) continue;
                ally.Heal(gain, true);
                OdinsTwinBlades.Show(rule.Look, ally.transform.position);
                eased++;
            }
            OdinsTwinBlades.Show(rule.Sound, player.GetCenterPoint());
            // The friends message is chosen when more than one player was healed, with eased - 1
            // passed as the count of others.
            LegendKit.Say(player, eased > 1 ? "legend_zalrerex_jardvordr_moss_friends" : "legend_zalrerex_jardvordr_moss_you", eased - 1);
        }

        // ----- set: ground surge and earth wall ---------------------------------------------------------

        private static float _pressed;

        /// <summary>Ground Surge: with the heart full, holding the key gathers; letting go once gathered sends
        /// the warden surging forward, striking along the way, and ends in the earth wall.</summary>
        private static void Surge(Player player)
        {
            // The hold is dropped while a surge runs, when no key is set, or when another of these
            // kits claims the player.
            if (_surging || LegendForms.TurnKey == null || LandeTor.Claims(player) || Dalretor.Claims(player)
                || Telroria.Claims(player)) { _pressed = 0f; _gathering = false; return; }
            // Needs both the five-role ground surge set and the three-role heart set; the heart's
            // growth is kept apart from the surge's.
            if (!Set<GroundSurge>(player, "ground_surge", 5, out var surge, out var growth, out _)
                || !Set<HeartOfJord>(player, "heart_of_jord", 3, out var heart, out var heartGrowth, out _))
            { _pressed = 0f; _gathering = false; return; }
            // Holding counts only when the heart is full (at least KillsOf kills) and the player
            // is not busy.
            if (_heart < heart.KillsOf(heartGrowth) || LegendKit.Busy(player)) { _pressed = 0f; _gathering = false; return; }
            if (Shortcuts.Held(LegendForms.TurnKey.Value))
            {
                // Hold time adds up each frame the key is down; crossing Hold announces the gather
                // once.
                _pressed += Time.deltaTime;
                if (!_gathering && _pressed >= surge.Hold)
                {
                    _gathering = true;
                    LegendKit.Shout(player, "legend_zalrerex_jardvordr_surge_gather");
                }
                return;
            }
            // A release after a hold that never passed Hold resets with nothing sent. Otherwise
            // the time beyond Hold, divided by Charge (at least 0.1), gives a wind-up of 0..1.
            // With Hold 1, Charge 2 and a 2 s hold that is 0.5, so the surge runs at 0.6 + 0.4 ×
            // 0.5 = 0.8 strength.
            if (_pressed <= 0f) return;
            var wound = Mathf.Clamp01((_pressed - surge.Hold) / Mathf.Max(0.1f, surge.Charge));
            var raised = _gathering;
            _pressed = 0f;
            _gathering = false;
            // The heart is emptied before the surge starts, so the next surge needs a fresh fill.
            if (raised) { _heart = 0; Supporters.Run(Surging(player, surge, growth, 0.6f + 0.4f * wound)); }
        }

        /// <summary>
        /// StillLeave is also used in Wall as the ring effect scale, the rise glow and the quake
        /// strength.
        /// </summary>
        private const float StillLeave = 1.2f;
        private const float BraceSpeed = 1f;
        // time in the air before a slam may start, and the pause between the surge and the earth wall
        private const float SlamAfter = 0.15f;
        /// <summary>
        /// Seconds between rock puffs in Hardened; the same 0.4 also scales root holds on players
        /// and bosses.
        /// </summary>
        private const float SkinPuffEvery = 0.4f;
        /// <summary>
        /// Time.time before which Hardened makes no further puff.
        /// </summary>
        private static float _skinPuffAt;

        /// <summary>
        /// Runs as a coroutine. It pushes the warden along his flat facing in a fixed number of
        /// steps 0.06 s apart, striking a small circle ahead of him each step. After a 0.15 s pause
        /// it raises the wall at half the step damage, with reach and damage both scaled by the
        /// wind-up.
        /// </summary>
        private static IEnumerator Surging(Player player, GroundSurge rule, float growth, float wound)
        {
            _surging = true;
            var way = player.transform.forward;
            way.y = 0f;
            // A facing with almost no flat part falls back to world forward.
            way = way.sqrMagnitude < 0.01f ? Vector3.forward : way.normalized;
            var reach = rule.ReachOf(growth) * wound;
            var blow = rule.DamageOf(growth) * wound;
            // Steps grow with reach, one per 2 m and at least 4; lunge is the speed that covers
            // reach in steps × 0.06 s. Reach 20 gives 10 steps at 33.3 m/s, capped below at 22;
            // reach 6 gives 4 steps at 25 m/s.
            var steps = Mathf.Max(4, Mathf.RoundToInt(reach / 2f));          // one every couple of paces
            var lunge = reach / (steps * 0.06f);                             // reach within the run's time
            LegendKit.Shout(player, "legend_zalrerex_jardvordr_surge_full");
            OdinsTwinBlades.Show(rule.Sound, player.GetCenterPoint());
            for (var i = 0; i < steps; i++)
            {
                // A dead or missing player ends the run and clears the flag, so Surge can work
                // again.
                if (player == null || player.IsDead()) { _surging = false; yield break; }
                var feet = Body != null ? Body(player) : null;
                if (feet != null)
                {
                    var push = way * Mathf.Min(lunge, 22f);
                    // Vertical speed is kept if it is above 1.5 m/s, else raised to 1.5, lifting
                    // the warden slightly each step.
                    push.y = Mathf.Max(feet.linearVelocity.y, 1.5f);
                    feet.linearVelocity = push;
                }
                // Each strike lands 1.5 m ahead, in a 2.6 m radius, with lift 1.
                var under = player.transform.position + way * 1.5f;
                // The try around each step keeps one failing strike from ending the coroutine
                // while _surging is still set.
                try
                {
                    Look(rule.Look, LegendKit.Ground(under), 1f, rule.Tint, 0f, FxNear.Ground, 2f);
                    Burst(player, under, 2.6f, LegendKit.Bite(HitData.DamageType.Damage, blow), rule.Push, 1f, rule.Pvp, 100f);
                }
                catch (Exception error) { LegendKit.Warn("the ground surge broke", error); }
                yield return new WaitForSeconds(0.06f);
            }
            yield return new WaitForSeconds(SlamAfter);
            try
            {
                // The wall gets half of the wind-up-scaled step damage.
                if (player != null && !player.IsDead()) Wall(player, rule, growth, blow * 0.5f);
            }
            catch (Exception error) { LegendKit.Warn("the earth wall did not rise", error); }
            _surging = false;
        }

        /// <summary>The earth wall: a ring of earth rises around the warden and every foe within is struck.</summary>
        private static void Wall(Player player, GroundSurge rule, float growth, float blow)
        {
            var origin = player.transform.position;
            var radius = rule.WallOf(growth);
            // About two ring pieces per metre of radius, clamped by effect level: radius 6 gives
            // 12, kept between LegendFx.Many(8, 10) and LegendFx.Many(16, 24).
            var count = Mathf.Clamp(Mathf.RoundToInt(radius * 2f), LegendFx.Many(8, 10), LegendFx.Many(16, 24));
            Surges++;
            for (var i = 0; i < count; i++)
            {
                // Pieces are spaced evenly around the circle and set on the ground.
                var angle = Mathf.PI * 2f * i / count;
                var at = origin + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                Look(rule.Look, LegendKit.Ground(at), StillLeave, rule.Tint, 0f, FxNear.Ground, 2f);
            }
            Look(rule.Rise, origin, Mathf.Clamp(radius / 6f, 0.8f, 1.6f), rule.Tint, StillLeave, FxNear.Ground, 2f);
            Quake(origin, radius + 10f, StillLeave);
            // The wall's blow covers the whole radius with a low lift of 0.2.
            Burst(player, origin, radius, LegendKit.Bite(HitData.DamageType.Damage, blow), rule.Push, 0.2f, rule.Pvp, 100f);
            LegendKit.Say(player, "legend_zalrerex_jardvordr_wall");
        }

        /// <summary>Strikes every foe within a radius, pushing them away from the centre and up by the lift.</summary>
        /// <param name="stagger">The stagger multiplier for a pushed foe that is neither a player nor a boss.</param>
        private static void Burst(Player player, Vector3 centre, float radius,
            HitData.DamageTypes bite, float push, float lift, float pvpShare, float stagger = 100f)
        {
            // Set for the length of the strike so Struck ignores the hits this method deals;
            // finally clears it even if a Damage call throws.
            _bursting = true;
            try
            {
                foreach (var who in Character.GetAllCharacters())
                {
                    if (who == null || who == player || who.IsDead()) continue;
                    if (Vector3.Distance(who.transform.position, centre) > radius) continue;
                    if (!Foe(player, who)) continue;
                    var pvp = who.IsPlayer();
                    var share = pvp ? pvpShare : 1f;
                    var away = who.transform.position - centre;
                    away.y = 0f;
                    // Direction is flattened, and a foe standing on the centre is pushed along the
                    // warden's facing.
                    away = away.sqrMagnitude < 0.01f ? player.transform.forward : away.normalized;
                    var hit = new HitData();
                    hit.m_damage = bite;
                    // On a player target both damage and push are scaled by pvpShare.
                    hit.m_damage.Modify(share);
                    hit.m_pushForce = push * share;
                    // Stagger is raised only for a non-player, non-boss foe when there is a push,
                    // and never below 1.
                    hit.m_staggerMultiplier = (pvp || who.IsBoss() || push <= 0f) ? 1f : Mathf.Max(1f, stagger);
                    // These blows cannot be blocked or dodged.
                    hit.m_blockable = false;
                    hit.m_dodgeable = false;
                    hit.m_hitType = HitData.HitType.PlayerHit;
                    hit.m_point = who.GetCenterPoint();
                    // Lift tilts the push upward before normalizing: lift 1 gives 45 degrees, 0.3
                    // a shallow angle.
                    hit.m_dir = (away + Vector3.up * lift).normalized;
                    hit.SetAttacker(player);
                    who.Damage(hit);
                }
            }
            finally { _bursting = false; }
        }

        /// <summary>The heart's wave: a fan of shards along the warden's facing, with ground effects
        /// running ahead of him.</summary>
        private static void Wave(Player player, HeartOfJord rule, float growth, ItemDrop.ItemData item)
        {
            var shard = LegendKit.Prefab(rule.Shard);
            var facing = player.transform.forward;
            facing.y = 0f;
            facing = facing.sqrMagnitude < 0.01f ? Vector3.forward : facing.normalized;
            var offset = player.GetCenterPoint();
            var count = rule.ShardsOf(growth);
            var psize = rule.DamageOf(growth);
            for (var i = 0; i < count; i++)
            {
                // Shards fan evenly across ±ShardSpread: five shards get -12, -6, 0, 6 and 12
                // degrees, and a single shard goes straight ahead.
                var shift = count == 1 ? 0f : Mathf.Lerp(-ShardSpread, ShardSpread, i / (float)(count - 1));
                var aim = Quaternion.Euler(0f, shift, 0f) * facing;
                // Each shard starts 0.8 m out along its aim from the centre point, is marked as a
                // stone, and is softened.
                Soften(Stone(LegendKit.Shoot(shard, player, item, offset + aim * 0.8f, aim,
                    rule.Speed, LegendKit.Bite(rule.Element, psize), 20f, 1.4f)), rule.Tint, rule.Glow);
            }
            Volleys++;

            var pulses = LegendFx.Many(4, 5);
            var great = LegendFx.Big(0.8f, 1.4f);
            // Ground pulses run ahead every 2.2 m, four or five of them by effect level.
            for (var i = 1; i <= pulses; i++)
                Look(rule.Look, LegendKit.Ground(player.transform.position + facing * (i * 2.2f)),
                    great, rule.Tint, 0f, FxNear.Ground, 2f);
            const string Rush = "fx_eikthyr_forwardshockwave";
            Look(Rush, LegendKit.Ground(player.transform.position + facing * 1.2f) + Vector3.up * 0.1f,
                Quaternion.LookRotation(facing), LegendFx.Big(0.7f, 1.15f), rule.Tint, Mathf.Max(1f, rule.Glow), FxNear.Ground, 2f);
            OdinsTwinBlades.Show(rule.Sound, player.GetCenterPoint());
        }

        // ----- set: root, earth spear, heart of jord --------------------------------------------------

        /// <summary>A spear hit gains blunt damage, more as the heart fills; a ranged one, when ready, roots
        /// the foe and throws shards out around him.</summary>
        private static void Spear(Player player, Character who, HitData hit, SpearOfJord rule,
            float growth, ItemDrop.ItemData item, bool pvp)
        {
            var quickened = 0f;
            // With the heart set worn, the heart's fill of 0..1 sets the bonus between 60% and
            // 100%.
            if (Set<HeartOfJord>(player, "heart_of_jord", 3, out var heart, out var heartGrowth, out _))
                quickened = Mathf.Clamp01(_heart / (float)Mathf.Max(1, heart.KillsOf(heartGrowth)));
            var share = pvp ? rule.Pvp : 1f;
            // The bonus blunt is a share of the hit's total before the bonus: total 50, share 0.2
            // and a half-full heart give 50 × 0.2 × 0.8 = 8, then the pvp share applies.
            hit.m_damage.m_blunt += hit.m_damage.GetTotalDamage() * rule.ShareOf(growth) * (0.6f + 0.4f * quickened) * share;
            // Only ranged hits root, and only once the rest has passed.
            if (!hit.m_ranged || Time.time < _spearReady) return;
            _spearReady = Time.time + rule.Rest;
            // The hold on a player or boss is 0.4 of normal.
            Draugadrottinn.Pin(who, "Immobilized", rule.HoldOf(growth) * (pvp || who.IsBoss() ? SkinPuffEvery : 1f));
            var foeAt = who.GetCenterPoint();
            Look(rule.Look, who.transform.position, 1f, rule.Tint, 0f, FxNear.Ground, 2f);
            OdinsTwinBlades.Show(rule.Sound, foeAt);
            var shard = LegendKit.Prefab(rule.Shard);
            var count = rule.ShardsOf(growth);
            // Shards ring the foe from a random start angle, evenly spaced with a slight upward
            // tilt, starting 0.6 m out and 0.4 m up.
            var turn = UnityEngine.Random.Range(0f, 360f);
            for (var i = 0; i < count; i++)
            {
                var aim = Quaternion.Euler(0f, turn + 360f * i / count, 0f) * Vector3.forward;
                aim.y = 0.05f;
                Stone(LegendKit.Shoot(shard, player, item, foeAt + Vector3.up * 0.4f + aim.normalized * 0.6f,
                    aim, 24f, LegendKit.Bite(HitData.DamageType.Slash, rule.DamageOf(growth) * share), 20f, 0.8f));
            }
        }

        /// <summary>Notes whether a block with the root-parry shield falls within the parry window.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), "BlockAttack", typeof(HitData), typeof(Character))]
        private static void Brace(Humanoid __instance, out bool __state)
        {
            // __state carries into Parried. It stays false unless the local player blocks with a
            // root-parry shield inside the window.
            __state = false;
            if (__instance == null || __instance != Player.m_localPlayer) return;
            var shield = LegendCasts.Shield(__instance);
            if (shield?.m_shared == null) return;
            if (State<RootParry>(SupporterLegendaries.Of(shield), "root_parry") is null) return;
            var timer = BlockTimer != null ? BlockTimer(__instance) : -1f;
            // A parry needs a timed block bonus above 1 and a block timer under 0.25 s; a timer of
            // -1, or a null field ref, never counts.
            __state = shield.m_shared.m_timedBlockBonus > 1f && timer != -1f && timer < ParryWindow;
        }

        /// <summary>A successful parry roots the attacker and strikes the foes around the warden.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), "BlockAttack", typeof(HitData), typeof(Character))]
        private static void Parried(Humanoid __instance, bool __result, Character attacker, bool __state)
        {
            // Needs the prefix's parry note, a block that succeeded, and the cooldown passed.
            if (!__state || !__result || Time.time < _parryReady) return;
            if (__instance is not Player player || player.IsDead() || player.IsStaggering()) return;
            try
            {
                var shield = LegendCasts.Shield(player);
                if (State<RootParry>(SupporterLegendaries.Of(shield), "root_parry") is not { } rule) return;
                // Opens is checked here and not in Brace, so an unopened shield passes the prefix
                // but does nothing.
                if (!LegendWaking.Opens(shield, 1)) return;
                var growth = Growth(shield);
                _parryReady = Time.time + rule.CooldownOf(growth);
                var reach = rule.RadiusOf(growth);
                // Only a living foe attacker is rooted; the burst around the warden fires either
                // way.
                if (attacker != null && !attacker.IsDead() && Foe(player, attacker))
                {
                    Draugadrottinn.Pin(attacker, "Immobilized", rule.HoldOf(growth)
                        * (attacker.IsPlayer() || attacker.IsBoss() ? SkinPuffEvery : 1f));
                    Look(rule.Look, attacker.transform.position, 1f, rule.Tint, 0f, FxNear.Ground, 2f);
                }
                Look(rule.Burst, player.transform.position, Mathf.Clamp(reach / 9f, 0.4f, 0.7f), rule.Tint, 0.8f, FxNear.Ground, 1.2f);
                Quake(player.transform.position, reach + 3f, 0.2f);
                OdinsTwinBlades.Show(rule.Sound, player.GetCenterPoint());
                LegendKit.Say(player, "legend_zalrerex_jardvordr_rootparry_hit");
                Burst(player, player.transform.position, reach,
                    LegendKit.Bite(HitData.DamageType.Damage, rule.DamageOf(growth)), rule.Push, 0.3f, rule.Pvp, 100f);
            }
            catch (Exception error) { LegendKit.Warn("the root parry slipped", error); }
        }

        // ----- heart of jord --------------------------------------------------------------------------

        internal static void Killed(Player player, Character victim)
        {
            if (player == null || victim == null) return;
            // Needs the three-piece heart set; a Quiet rule ignores kills.
            if (!Set<HeartOfJord>(player, "heart_of_jord", 3, out var rule, out var growth, out var any)
                || rule.Quiet) return;
            // In volley mode each kill counts, and at KillsOf the count resets and a wave is
            // thrown at once, with a shout when Words is set.
            if (rule.Volley)
            {
                _heart++;
                if (_heart >= rule.KillsOf(growth))
                {
                    _heart = 0;
                    Wave(player, rule, growth, any);
                    if (rule.Words.Length > 0) LegendKit.Shout(player, rule.Words + "_full");
                }
                return;
            }
            // Otherwise the tally fills to KillsOf and stays there until Surge spends it. The full
            // shout fires once, on the filling kill, and says whether the surge set is also worn.
            var need = rule.KillsOf(growth);
            if (_heart >= need) return;
            _heart++;
            if (_heart == need)
            {
                var vellerelWorn = Set<GroundSurge>(player, "ground_surge", 5, out _, out _, out _);
                LegendKit.Shout(player, vellerelWorn ? "legend_zalrerex_jardvordr_heart_full" : "legend_zalrerex_jardvordr_heart_sleeps");
            }
        }

        private static void Bar()
        {
            // Registers once, on the first Tick, and not at all when GUIManager reports headless.
            if (_barMade || GUIManager.IsHeadless()) return;
            _barMade = true;
            ApiBars.Add(new BarSpec
            {
                Id = HeartBar,
                LabelToken = Loc.Token("legend_zalrerex_jardvordr_heart_bar"),
                Fill = new Color(0.24f, 0.78f, 0.32f, 1f),
                Visible = () => Set<HeartOfJord>(Player.m_localPlayer, "heart_of_jord", 3, out var r, out _, out _) && !r.Quiet && !r.Volley,
                Value = () => _heart,
                Max = () =>
                {
                    // Max falls back to 1 when the set is not worn.
                    Set<HeartOfJord>(Player.m_localPlayer, "heart_of_jord", 3, out var r, out var g, out _);
                    return r != null ? r.KillsOf(g) : 1f;
                },
                Word = () =>
                {
                    Set<HeartOfJord>(Player.m_localPlayer, "heart_of_jord", 3, out var r, out var g, out _);
                    var max = r == null ? 1 : r.KillsOf(g);
                    // Tally and need are formatted with the invariant culture.
                    return Loc.T("legend_zalrerex_jardvordr_heart_word", _heart.ToString(CultureInfo.InvariantCulture), max.ToString(CultureInfo.InvariantCulture));
                },
            });
            // the volley wearer's own tally
            ApiBars.Add(new BarSpec
            {
                Id = VolleyBar,
                LabelToken = Loc.Token("solvadex_volley_bar"),
                Fill = new Color(1f, 0.55f, 0.2f, 1f),
                Visible = () => Set<HeartOfJord>(Player.m_localPlayer, "heart_of_jord", 3, out var r, out _, out _) && r.Volley,
                Value = () => _heart,
                Max = () =>
                {
                    Set<HeartOfJord>(Player.m_localPlayer, "heart_of_jord", 3, out var r, out var g, out _);
                    return r != null ? r.KillsOf(g) : 1f;
                },
                Word = () =>
                {
                    Set<HeartOfJord>(Player.m_localPlayer, "heart_of_jord", 3, out var r, out var g, out _);
                    var max = r == null ? 1 : r.KillsOf(g);
                    return Loc.T("solvadex_volley_word", _heart.ToString(CultureInfo.InvariantCulture), max.ToString(CultureInfo.InvariantCulture));
                },
            });
        }

        /// <summary>Whether the player is in a secondary attack.</summary>
        private static bool SecondaryNow(Player player)
            => Secondary != null && player.InAttack() && Secondary(player);

        // ----- reactions ------------------------------------------------------------------------------

        // set while a burst strikes, so its own hits do not react again
        private static bool _bursting;

        /// <summary>
        /// Runs before every Character.Damage and adds root, spear and heart effects to the local
        /// player's hits on foes.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "Damage")]
        private static void Struck(Character __instance, HitData hit)
        {
            var player = Player.m_localPlayer;
            // Skips damage to the player himself, hits dealt inside Burst, any hit while
            // LegendShots.Landing is set, and hits GameAccess.ByLocal does not tie to the local
            // player.
            if (__instance == null || hit == null || player == null || __instance == player || _bursting || LegendShots.Landing || !GameAccess.ByLocal(hit, player)) return;
            try
            {
                // Zero-damage hits, dead targets and non-foes do nothing.
                if (hit.m_damage.GetTotalDamage() <= 0f || __instance.IsDead() || !Foe(player, __instance)) return;
                var pvp = __instance.IsPlayer();

                // Root: a secondary attack adds poison and roots the foe.
                if (Time.time >= _rootReady && SecondaryNow(player)
                    && Set<Rootbind>(player, "rootbind", 2, out var root, out var rootGrowth, out _))
                {
                    _rootReady = Time.time + root.Rest;
                    // Poison is added to this hit, scaled by the rule's Pvp on a player.
                    hit.m_damage.m_poison += root.PoisonOf(rootGrowth) * (pvp ? root.Pvp : 1f);
                    // shorter on a boss or a player
                    var hold = root.HoldOf(rootGrowth) * (pvp || __instance.IsBoss() ? SkinPuffEvery : 1f);
                    Draugadrottinn.Pin(__instance, "Immobilized", hold);
                    Look(root.Look, __instance.transform.position, 1f, root.Tint, 0f, FxNear.Ground, 2f);
                    OdinsTwinBlades.Show(root.Sound, __instance.GetCenterPoint());
                }

                // Spear of Jord: spear hits.
                if (hit.m_skill == Skills.SkillType.Spears
                    && Set<SpearOfJord>(player, "spear_of_jord", 3, out var spear, out var spearGrowth, out var spearAny))
                    Spear(player, __instance, hit, spear, spearGrowth, spearAny, pvp);

                // Heart of Jord: every few hits in a row throw out the wave.
                if (Set<HeartOfJord>(player, "heart_of_jord", 3, out var heart, out var heartGrowth, out var heartAny)
                    && !heart.Volley)
                {
                    // The chain restarts when the time since the last hit exceeds Gap. A wave
                    // fires every Every hits: with Every 4 it fires on the fourth, then counts
                    // from zero again.
                    if (Time.time - _chainAt > heart.Gap) _chain = 0;   // the rhythm lapses
                    _chain++;
                    _chainAt = Time.time;
                    if (_chain >= heart.Every)
                    {
                        _chain = 0;
                        Wave(player, heart, heartGrowth, heartAny);
                    }
                }
            }
            catch (Exception error) { LegendKit.Warn("the roots slipped", error); }
        }

        /// <summary>The hardened skin cuts blows taken from others, with a puff of rock now and then.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static void Hardened(Character __instance, HitData hit)
        {
            // Runs before RPC_Damage on the local player's own character, and only while the skin
            // is hard with a positive cut.
            var player = Player.m_localPlayer;
            if (__instance == null || hit == null || player == null || __instance != player
                || player.IsDead() || !_hard || _hardCut <= 0f) return;
            // Self-inflicted and zero-damage hits pass untouched.
            if (hit.GetAttacker() == player || hit.GetTotalDamage() <= 0f) return;
            // Damage is multiplied by 1 - cut, clamped to 0..1, so a cut of 0.3 leaves 70%.
            hit.ApplyModifier(Mathf.Clamp01(1f - _hardCut));
            // Rock puffs come at most every 0.4 s, however many hits arrive.
            if (Time.time >= _skinPuffAt)
            {
                _skinPuffAt = Time.time + SkinPuffEvery;
                OdinsTwinBlades.Show("sfx_rock_hit", player.GetCenterPoint());
                LegendFx.Show("vfx_RockDestroyed_large",
                    player.transform.position + Vector3.up * 0.6f, Quaternion.identity,
                    LegendFx.Big(0.25f, 0.35f), 1.5f, FxNear.Push);
            }
        }

        // ----- stones spare built pieces ----------------------------------------------------------------

        private static int _stoneHits;

        // While a stone lands, pieces placed by players are spared.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Projectile), "OnHit")]
        private static void StoneLands(Projectile __instance, out bool __state)
        {
            // __state records whether this is a stone, so the finalizer undoes only its own count.
            __state = __instance != null && Stones.TryGetValue(__instance, out _);
            // A counter rather than a flag keeps nested OnHit calls balanced.
            if (__state) _stoneHits++;
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Projectile), "OnHit")]
        private static Exception StoneLanded(Exception __exception, bool __state)
        {
            // The finalizer runs even when OnHit throws and passes the exception on unchanged, so
            // the count cannot stay raised.
            if (__state && _stoneHits > 0) _stoneHits--;
            return __exception;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(WearNTear), "Damage")]
        private static bool SpareBuilt(WearNTear __instance)
        {
            // Returning false skips WearNTear.Damage. During a stone's hit, pieces placed by
            // players take no damage, while other pieces and objects without a Piece still do.
            if (_stoneHits <= 0 || __instance == null) return true;
            var piece = __instance.GetComponent<Piece>();
            return piece == null || !piece.IsPlacedByPlayer();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "OnDeath", new Type[] { })]
        private static void Fallen(Player __instance)
        {
            // Only the local player's death clears the tally and transient state; cooldowns
            // remain.
            if (__instance == null || __instance != Player.m_localPlayer) return;
            _heart = 0;
            Calm();
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "OnDestroy")]
        private static void Leaving(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer) return;
            _heart = 0;
            Calm();
            // Leaving also resets every cooldown, the surge flag and the stone count, so the next
            // player starts with all powers ready.
            _fistReady = _tremorReady = _mossReady = _rootReady = _spearReady = _parryReady = 0f;
            _surging = false;
            _stoneHits = 0;
        }
    }
}
