/*
 * Runs the local player's worn-legendary powers: a taunt, a glitter trail that slows, a lightning
 * pulse on a perfect block, a charge from heavy hits, and two set powers, all on static state
 * shared by one client. Tick, when called, reads the taunt key, lays a trail when a dodge starts,
 * keeps laying and checking that trail, and drops the taunt list once it expires. Harmony hooks on
 * Character.Damage, Character RPC_Damage and Humanoid BlockAttack feed the same state. Outgoing
 * hits gain lightning from the pony set and the stored charge, incoming hits are cut for taunted
 * attackers and build the charge, and a held perfect block fires the pulse. Damage the class deals
 * itself is bracketed by _bursting so the outgoing hook skips it. Death and the player's
 * destruction reset state through Calm, and Ready clears only the cooldowns.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using CysaRa.Api;
using UnityEngine;
using CysaRa.Content;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class MelbelioSparkleguard
    {
        /// <summary>
        /// Key read by Tick for Look at me; while it is null Tick never checks it, though Shout can
        /// still be called directly.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> LookKey;

        /// <summary>
        /// Ids of the two bars ExposeBars registers: the kill run toward the stampede, and the
        /// stout charge.
        /// </summary>
        private const string RunBar = "mp_melbelio_laugh";
        private const string StoutBar = "mp_melbelio_stout";
        /// <summary>
        /// Name given to the created slow effect; SlowHash hashes the same text as a literal, so
        /// the two must stay equal if either changes.
        /// </summary>
        private const string SlowName = "MP_GlitterTrailSlow";
        // Inside this beat a block is a perfect block.
        private const float ParryWindow = 0.25f;
        // A beat between standards, how long a dodge keeps laying them, and how
        // often the laid ones are checked.
        private const float TrailEvery = 0.12f;
        /// <summary>
        /// Trail timing worked through: Lay drops one standard at 0, and Sparkle adds more at 0.12,
        /// 0.24, 0.36, 0.48 and 0.60 seconds, so a roll lays at most six. Fewer are laid when Ticks
        /// come late.
        /// </summary>
        private const float TrailFor = 0.7f;
        /// <summary>
        /// Laid standards are pruned and tested against characters at most once per 0.2 seconds,
        /// not on every Tick.
        /// </summary>
        private const float TrailCheck = 0.2f;
        // Walking the same patch twice in one second does not slow anything twice.
        private const float SlowAgain = 1f;
        /// <summary>
        /// Lifetime of the slow effect; Slowness writes it back onto the shared effect on every
        /// call.
        /// </summary>
        private const float SlowLasts = 2f;

        /// <summary>
        /// Counters that are only incremented, once per pony-lightning hit and once per spent
        /// charge; Calm does not reset them.
        /// </summary>
        internal static int PonyHits;
        internal static int ChargedSwings;

        // ---- Look at me / Short and stout / Unbothered -------------------
        static float _lookReady;
        /// <summary>
        /// End time of the current taunt, and the share of damage taunted attackers lose until
        /// then; TauntCut reads the share as 0 once the time has passed.
        /// </summary>
        static float _tauntUntil;
        static float _tauntCut;
        /// <summary>
        /// Earliest time Brace may charge again.
        /// </summary>
        static float _stoutReady;
        /// <summary>
        /// Stored lightning for the next melee swing, valid only until _chargeUntil; read it
        /// through Charge so an expired value reads as 0.
        /// </summary>
        static float _charge;
        static float _chargeUntil;
        /// <summary>
        /// Cooldown end for Pulse.
        /// </summary>
        static float _pulseReady;

        // ---- The Glitter Trail -------------------------------------------
        static float _trailReady;
        /// <summary>
        /// End of the laying window started by Lay, and the time the next standard may drop.
        /// </summary>
        static float _laying;
        static float _nextSpark;
        /// <summary>
        /// Next time Sparkle may prune and test the trail.
        /// </summary>
        static float _nextCheck;
        /// <summary>
        /// Radius, slow and lifetime are fixed from the rule at the growth seen in Lay. Every
        /// standard and check in that trail uses them until the next Lay.
        /// </summary>
        static float _trailRadius;
        static float _trailSlow;
        static float _trailLasts;
        /// <summary>
        /// Walks the rainbow for standards and struck characters; Hue wraps it, so it only ever
        /// grows.
        /// </summary>
        static int _hue;

        // ---- Laugh it off ------------------------------------------------
        static bool _dodging;
        /// <summary>
        /// Kills counted toward the stampede; reset when the stampede fires and by Calm.
        /// </summary>
        static int _run;
        /// <summary>
        /// True while this class deals its own damage; Galloped returns at once while it is set.
        /// </summary>
        static bool _bursting;
        static readonly List<Character> Gone = new List<Character>(8);
        internal static int Run { get { return _run; } }
        /// <summary>
        /// Reads 0 once the charge window has passed, even though _charge keeps its last value.
        /// </summary>
        internal static float Charge { get { return Time.time < _chargeUntil ? _charge : 0f; } }
        internal static float TauntCut { get { return Time.time < _tauntUntil ? _tauntCut : 0f; } }
        internal static int TauntedCount { get { return Taunted.Count; } }
        internal static int Sparks { get { return Trail.Count; } }
        /// <summary>
        /// One laid standard: where it sits and when it expires.
        /// </summary>
        private sealed class Spark { internal Vector3 At; internal float Until; }
        static readonly List<Spark> Trail = new List<Spark>(32);
        /// <summary>
        /// Last time each character was slowed; an entry stays until the trail empties or Calm
        /// runs.
        /// </summary>
        static readonly Dictionary<Character, float> Slowed = new Dictionary<Character, float>();
        /// <summary>
        /// Creatures pulled by the last Look at me; incoming hits from them are cut while the taunt
        /// lasts.
        /// </summary>
        static readonly HashSet<Character> Taunted = new HashSet<Character>();
        /// <summary>
        /// Set once the bars are registered, so ExposeBars adds them a single time.
        /// </summary>
        static bool _barsMade;
        /// <summary>
        /// Cached slow effect. _slowMade is set before the first attempt, so a failed registration
        /// is not retried and Slowness keeps returning null.
        /// </summary>
        static SE_Stats _slow;
        static bool _slowMade;
        static readonly int SlowHash = "MP_GlitterTrailSlow".GetStableHashCode();
        /// <summary>
        /// Private fields read by the block hooks; Braced checks both for null and returns early,
        /// so perfect blocks go unnoticed without them.
        /// </summary>
        static readonly AccessTools.FieldRef<Humanoid, float> BlockTimer =
            SafeAccess.FieldRef<Humanoid, float>("m_blockTimer");
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem =
            SafeAccess.FieldRef<Humanoid, ItemDrop.ItemData>("m_leftItem");
        // MonsterAI's private target.
        static readonly AccessTools.FieldRef<MonsterAI, Character> TargetOf =
            SafeAccess.FieldRef<MonsterAI, Character>("m_targetCreature");

        /// <summary>
        /// Six colours; Hue indexes them modulo six.
        /// </summary>
        internal static readonly Color[] Rainbow =
        {
            new Color(1f, 0.22f, 0.30f),
            new Color(1f, 0.60f, 0.18f),
            new Color(1f, 0.92f, 0.30f),
            new Color(0.36f, 1f, 0.45f),
            new Color(0.30f, 0.60f, 1f),
            new Color(0.74f, 0.40f, 1f),
        };

        private static float Growth(ItemDrop.ItemData item)
        {
            return AllarixUlfhednar.Growth(item);
        }

        /// <summary>
        /// Looks the key up in the legend's Classes. The result is null when the legend is null,
        /// the key is missing or the value is another type.
        /// </summary>
        private static T State<T>(Legend legend, string key) where T : class
        {
            object value;
            return legend != null && legend.Classes.TryGetValue(key, out value)
                ? value as T
                : null;
        }

        // The power a worn legendary carries for that system, and that rule.
        internal static ItemDrop.ItemData Piece<T>(Player player, string key, int role, out T rule)
            where T : class
        {
            // Returns the first worn item, in WornCached order, that carries a T under the key and
            // whose role is open; rule is filled only then.
            rule = null;
            if (player == null)
            {
                return null;
            }

            foreach (var item in LegendGrowth.WornCached(player))
            {
                var found = State<T>(SupporterLegendaries.Of(item), key);
                if (found != null && LegendWaking.Opens(item, role))
                {
                    rule = found;
                    return item;
                }
            }

            return null;
        }

        // A set power: only the pieces carrying the same set's rules count, and the
        // growth is the average over those pieces.
        internal static bool Set<T>(Player player, string key, int role,
            out T rule, out float growth)
            where T : SparkleguardSetPower
        {
            // The first opened piece carrying the key picks the set, and later pieces of any other
            // set are skipped. Example: opened pieces A (growth 0.5), B and A (growth 1.0) give
            // rule from the first A, count 2 and growth 0.75. That returns true for Pieces 2 and
            // false for Pieces 3.
            rule = null;
            growth = 0f;
            if (player == null)
            {
                return false;
            }

            var count = 0;
            float sum = 0f;
            foreach (var item in LegendGrowth.WornCached(player))
            {
                var state = State<T>(SupporterLegendaries.Of(item), key);
                if (state == null
                    || (rule != null && !string.Equals(state.Set, rule.Set,
                        StringComparison.Ordinal)))
                {
                    continue;
                }

                if (!LegendWaking.Opens(item, role))
                {
                    continue;
                }

                if (rule == null)
                {
                    rule = state;
                }

                count++;
                sum += Growth(item);
            }

            // Once rule is set count is at least 1, so the average below never divides by zero.
            if (rule == null || count < rule.Pieces)
            {
                return false;
            }

            growth = sum / count;
            return true;
        }

        /// <summary>
        /// Counts worn pieces of the given set for the local player without checking whether their
        /// role is open, unlike Set.
        /// </summary>
        internal static int WornOf(string key, string set)
        {
            var player = Player.m_localPlayer;
            if (player == null)
            {
                return 0;
            }

            var count = 0;
            foreach (var item in LegendGrowth.WornCached(player))
            {
                var state = State<SparkleguardSetPower>(SupporterLegendaries.Of(item), key);
                if (state != null && string.Equals(state.Set, set, StringComparison.Ordinal))
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Creatures are judged by LegendPowers.Foe, players by PowerApi.CanHit.
        /// </summary>
        private static bool Foe(Player player, Character who)
        {
            return !who.IsPlayer()
                ? LegendPowers.Foe(player, who)
                : CysaRa.Api.PowerApi.CanHit(player, who, true);
        }

        /// <summary>
        /// Spawns an effect at a point and tints it; nothing is tinted when Steady returns null.
        /// </summary>
        private static void Look(string look, Vector3 at, float scale, Color tint, float glow, FxNear near)
        {
            var fx = LegendFx.Steady(look, at, Quaternion.identity, scale, 2f, near);
            if (fx != null)
            {
                LegendKit.Drench(fx, tint, glow, false);
            }
        }

        internal static Color Hue(int i)
        {
            // The double modulo keeps negative indexes in range: Hue(-1) gives ((-1 % 6) + 6) % 6
            // = 5, the last colour.
            return Rainbow[((i % Rainbow.Length) + Rainbow.Length) % Rainbow.Length];
        }

        /// <summary>
        /// Drops the run, charge, taunt, dodge edge, laying window, standards and slow stamps.
        /// Cooldowns, _hue and the trail's radius, slow and lifetime are kept.
        /// </summary>
        internal static void Calm()
        {
            _run = 0;
            _charge = 0f;
            _chargeUntil = 0f;
            _tauntUntil = 0f;
            _tauntCut = 0f;
            _dodging = false;
            _laying = 0f;
            Taunted.Clear();
            Trail.Clear();
            Slowed.Clear();
        }

        internal static void Tick()
        {
            var player = Player.m_localPlayer;
            // Without a living player only the dodge edge is reset, so the first dodge afterwards
            // counts as a fresh start.
            if (player == null || player.IsDead())
            {
                _dodging = false;
                return;
            }

            try
            {
                // A press is ignored while LegendKit.Busy reports the player busy.
                if (LookKey != null && HudLayout.Down(LookKey) && !LegendKit.Busy(player))
                {
                    Shout(player);
                }

                var dodging = player.InDodge();
                // A dodge that spans many Ticks lays once, on the Tick it starts.
                if (dodging && !_dodging)
                {
                    Lay(player);
                }

                _dodging = dodging;

                Sparkle(player);

                // Taunted is emptied only after the taunt expires, so Stood still finds attackers
                // until then.
                if (Time.time >= _tauntUntil && Taunted.Count > 0)
                {
                    Taunted.Clear();
                }
            }
            catch (Exception ex)
            {
                LegendKit.Warn("the sparkleguard lost its shine", ex);
            }

            // Outside the try, so the bars are registered even when a power throws.
            ExposeBars();
        }

        // =====================================================================
        // LOOK AT ME
        // =====================================================================
        internal static bool Shout(Player player)
        {
            var item = Piece(player, "look_at_me", 1, out LookAtMe rule);
            if (item == null)
            {
                return false;
            }

            // The remaining rest is rounded up: 2.3 seconds left shows 3.
            if (Time.time < _lookReady)
            {
                LegendKit.Say(player, "legend_melbelio_sparkleguard_look_rest",
                    Mathf.CeilToInt(_lookReady - Time.time));
                return false;
            }

            float growth = Growth(item);
            // The cooldown is spent before targets are gathered, so a shout with no foe in range
            // still costs it.
            _lookReady = Time.time + rule.CooldownOf(growth);
            float radius = rule.RadiusOf(growth);
            Vector3 feet = player.transform.position;

            // A new shout replaces the old taunt list rather than adding to it.
            Taunted.Clear();
            foreach (var who in Character.GetAllCharacters())
            {
                // Players are never taunted, only creatures, and distance is measured in full 3D
                // from the feet.
                if (who == null || who == player || who.IsDead() || who.IsPlayer())
                {
                    continue;
                }

                if (Vector3.Distance(who.transform.position, feet) > radius || !Foe(player, who))
                {
                    continue;
                }

                Turn(player, who);
                Taunted.Add(who);
            }

            _tauntUntil = Time.time + rule.LastsOf(growth);
            _tauntCut = rule.CutOf(growth);

            // The effect scales with radius / 10, held between 1 and 2: radius 15 gives 1.5, 5
            // gives 1 and 30 gives 2.
            Look(rule.Look, player.GetCenterPoint() + Vector3.up * 0.6f,
                Mathf.Clamp(radius / 10f, 1f, 2f), rule.Tint, rule.Glow, FxNear.Push);
            // Six sparks 60 degrees apart, on a ring of radius 1.1 and about 2 units up (1.8 ×
            // 1.1).
            for (int i = 0; i < 6; i++)
            {
                var phase = i * Mathf.PI / 3f;
                var offset = new Vector3(Mathf.Cos(phase), 1.8f, Mathf.Sin(phase));
                Look("vfx_HitSparks", feet + offset * 1.1f, 1.2f, Hue(i), rule.Glow, FxNear.Ground);
            }

            OdinsTwinBlades.Show(rule.Sound, player.GetCenterPoint());
            LegendKit.Shout(player, "legend_melbelio_sparkleguard_look_loosed", Taunted.Count);
            return true;
        }

        // An AI on this machine is pointed at the wearer through its own target;
        // one that is not local gets a single point of damage from the wearer -
        // enough to set it going at you.
        private static void Turn(Player player, Character who)
        {
            // Only the instance owner writes its AI target, so the target set here is the one that
            // instance uses.
            var ai = who.GetComponent<MonsterAI>();
            var view = who.GetComponent<ZNetView>();
            if (ai != null && view != null && view.IsValid() && view.IsOwner()
                && TargetOf != null)
            {
                TargetOf(ai) = player;
                ai.Alert();
                return;
            }

            // The fallback hit is one blunt point with no push or stagger that can't be blocked or
            // dodged, just enough to name the wearer as attacker.
            var hit = new HitData();
            hit.m_damage.m_blunt = 1f;
            hit.m_pushForce = 0f;
            hit.m_staggerMultiplier = 0f;
            hit.m_blockable = false;
            hit.m_dodgeable = false;
            hit.m_hitType = HitData.HitType.PlayerHit;
            hit.m_point = who.GetCenterPoint();
            hit.m_dir = (who.transform.position - player.transform.position).normalized;
            hit.SetAttacker(player);

            // Raised so Galloped skips this hit and neither pony lightning nor the charge rides on
            // it.
            _bursting = true;
            try
            {
                who.Damage(hit);
            }
            finally
            {
                _bursting = false;
            }
        }

        // =====================================================================
        // THE GLITTER TRAIL
        // =====================================================================
        // A burst of standards behind the dodge, laid for a short window after it
        // starts. What stands on one finds itself slower.
        internal static bool Lay(Player player)
        {
            var item = Piece(player, "glitter_trail", 1, out GlitterTrail rule);
            // Without the item, or before the cooldown ends, nothing is laid and the laying window
            // stays as it was.
            if (item == null || Time.time < _trailReady)
            {
                return false;
            }

            float growth = Growth(item);
            _trailReady = Time.time + rule.CooldownOf(growth);
            _trailRadius = rule.RadiusOf(growth);
            _trailSlow = rule.SlowOf(growth);
            _trailLasts = rule.LastsOf(growth);
            _laying = Time.time + TrailFor;
            // Cleared so the bookkeeping is fresh; Drop then sets the next drop time.
            _nextSpark = 0f;

            OdinsTwinBlades.Show(rule.Sound, player.GetCenterPoint());
            Drop(player, rule);
            return true;
        }

        private static void Drop(Player player, GlitterTrail rule)
        {
            // Standards sit 0.2 above the feet; the trail check halves vertical gaps, so this
            // small lift hardly matters.
            var at = player.transform.position + Vector3.up * 0.2f;
            Trail.Add(new Spark { At = at, Until = Time.time + _trailLasts });

            // One colour per standard, walked round the wheel.
            var fx = LegendFx.Steady(rule.Look, at, Quaternion.identity,
                Mathf.Clamp(_trailRadius / 2f, 0.8f, 1.6f), _trailLasts, FxNear.Ground);
            if (fx != null)
            {
                LegendKit.Drench(fx, Hue(_hue), rule.Glow, false);
            }

            _hue++;
            _nextSpark = Time.time + TrailEvery;
        }

        // Re-laid while the laying window lasts, so a long roll is a long trail and
        // not a dot under the start.
        private static void Sparkle(Player player)
        {
            // The item is looked up again for each drop, so removing it mid-roll stops laying.
            // Radius, slow and lifetime still come from Lay.
            if (Time.time < _laying && Time.time >= _nextSpark
                && Piece(player, "glitter_trail", 1, out GlitterTrail rule) != null)
            {
                Drop(player, rule);
            }

            if (Trail.Count == 0 || Time.time < _nextCheck)
            {
                return;
            }

            _nextCheck = Time.time + TrailCheck;
            // Expired standards are removed first; with none left the slow stamps are cleared, so
            // InTrail turns false.
            Trail.RemoveAll(s => Time.time >= s.Until);
            if (Trail.Count == 0)
            {
                Slowed.Clear();
                return;
            }

            // The shared slow effect is retuned to this trail's slow on each check.
            var slow = Slowness(_trailSlow);
            foreach (var who in Character.GetAllCharacters())
            {
                // Any living foe counts, players included, unless it was slowed less than
                // SlowAgain ago. A foe that stays on the trail is struck about once a second, not
                // on every 0.2-second check.
                if (who == null || who == player || who.IsDead() || !Foe(player, who)
                    || (Slowed.TryGetValue(who, out float last) && Time.time - last < SlowAgain))
                {
                    continue;
                }

                var here = who.transform.position;
                bool stepped = false;
                foreach (var spark in Trail)
                {
                    var gap = here - spark.At;
                    // Vertical distance counts half: a gap of (1, 2, 0) becomes (1, 1, 0). Its
                    // squared length 2 falls inside radius 1.5, whose square is 2.25.
                    gap.y *= 0.5f;
                    if (gap.sqrMagnitude > _trailRadius * _trailRadius)
                    {
                        continue;
                    }

                    stepped = true;
                    break;
                }

                if (!stepped)
                {
                    continue;
                }

                // Stamped even when no slow could be made, so InTrail still reports the character.
                Slowed[who] = Time.time;
                if (slow != null)
                {
                    // Through the game's own damage pipeline, carrying the slow.
                    var hit = new HitData();
                    // The hit carries only the slow's hash and no damage.
                    hit.m_statusEffectHash = SlowHash;
                    hit.m_point = who.GetCenterPoint();
                    hit.m_dir = Vector3.zero;
                    hit.m_hitType = HitData.HitType.PlayerHit;
                    hit.SetAttacker(player);
                    _bursting = true;
                    try
                    {
                        who.Damage(hit);
                    }
                    finally
                    {
                        _bursting = false;
                    }
                }

                // The hue advances once per struck character as well as per standard.
                Look("vfx_HitSparks", who.GetCenterPoint(), 0.8f, Hue(_hue++), 2f, FxNear.Push);
            }
        }

        internal static bool InTrail(Character who)
        {
            // True from a character's first slow until the whole trail expires or Calm runs.
            return who != null && Slowed.ContainsKey(who);
        }

        private static SE_Stats Slowness(float slow)
        {
            // After the first call the same effect object is retuned, so every character's slow
            // shares one ttl and speed.
            if (_slowMade)
            {
                if (_slow != null)
                {
                    _slow.m_ttl = SlowLasts;
                    _slow.m_speedModifier = -slow;
                }

                return _slow;
            }

            _slowMade = true;
            var found = ScriptableObject.CreateInstance<SE_Stats>();
            found.name = SlowName;
            found.m_name = Loc.Token("legend_melbelio_sparkleguard_trail_slow");
            found.m_ttl = SlowLasts;
            found.m_speedModifier = -slow;
            // Borrows the Tared effect's icon, or an IconVariants variant of it, and goes without
            // an icon when ObjectDB or Tared is missing.
            var tar = ObjectDB.instance != null
                ? ObjectDB.instance.GetStatusEffect("Tared".GetStableHashCode()) : null;
            found.m_icon = tar != null ? IconVariants.For(found.name, tar.m_icon) ?? tar.m_icon : null;

            // If Jotunn rejects the effect, the trail keeps marking and sparkling but carries no
            // slow.
            if (!Jotunn.Managers.ItemManager.Instance.AddStatusEffect(
                new Jotunn.Entities.CustomStatusEffect(found, false)))
            {
                Plugin.Log.LogWarning("Supporter legendaries: the Glitter Trail could not add its slow, so it only sparkles.");
                return null;
            }

            // Also added to the live ObjectDB list when it is missing there, without duplicating
            // an entry.
            if (ObjectDB.instance != null && ObjectDB.instance.m_StatusEffects != null
                && !ObjectDB.instance.m_StatusEffects.Contains(found))
            {
                ObjectDB.instance.m_StatusEffects.Add(found);
            }

            _slow = found;
            return _slow;
        }

        // =====================================================================
        // UNBOTHERED - the perfect block
        // =====================================================================
        internal static bool Pulse(Player player)
        {
            // The cooldown is checked before the item lookup; without the item, no cooldown is
            // spent.
            if (player == null || Time.time < _pulseReady)
            {
                return false;
            }

            var item = Piece(player, "unbothered", 1, out Unbothered rule);
            if (item == null)
            {
                return false;
            }

            float growth = Growth(item);
            _pulseReady = Time.time + rule.CooldownOf(growth);
            float radius = rule.RadiusOf(growth);
            var feet = player.transform.position;

            // The ground effect scales with radius / 5, held between 0.8 and 2.2: radius 6 gives
            // 1.2.
            Look(rule.Look, feet, Mathf.Clamp(radius / 5f, 0.8f, 2.2f),
                rule.Tint, rule.Glow, FxNear.Ground);
            // Three ring effects at effect level 0, otherwise six, spaced evenly (60 degrees apart
            // for six) at 0.6 × radius from the feet and 1 unit up.
            int sparks = LegendFx.Level == 0 ? 3 : 6;
            for (int i = 0; i < sparks; i++)
            {
                var phase = i * Mathf.PI * 2f / sparks;
                Look(rule.Ring, feet + new Vector3(Mathf.Cos(phase) * radius * 0.6f, 1f,
                    Mathf.Sin(phase) * radius * 0.6f), 1.1f, Hue(i), rule.Glow, FxNear.Ground);
            }

            OdinsTwinBlades.Show(rule.Sound, player.GetCenterPoint());
            // Non-player, non-boss foes take stagger 100.
            Burst(player, feet, radius, rule.DamageOf(growth), rule.PushOf(growth), rule.Pvp, 100f);
            return true;
        }

        // A lightning burst every foe in range takes once, bracketed by _bursting so
        // the damage hooks leave it alone.
        internal static void Burst(Player player, Vector3 feet, float radius,
            float lightning, float push, float pvpShare, float stagger)
        {
            // The whole loop sits inside _bursting, so no hit it deals gets pony lightning or the
            // charge.
            _bursting = true;
            try
            {
                foreach (var who in Character.GetAllCharacters())
                {
                    if (who == null || who == player || who.IsDead()
                        || Vector3.Distance(who.transform.position, feet) > radius
                        || !Foe(player, who))
                    {
                        continue;
                    }

                    bool pvp = who.IsPlayer();
                    // Players take only pvpShare of the lightning and push, and their stagger
                    // stays at 1, as a boss's does.
                    float share = pvp ? pvpShare : 1f;
                    var from = who.transform.position - feet;
                    from.y = 0f;
                    var hit = new HitData();
                    hit.m_damage.m_lightning = lightning * share;
                    hit.m_pushForce = push * share;
                    hit.m_staggerMultiplier = pvp || who.IsBoss() ? 1f : stagger;
                    hit.m_blockable = false;
                    hit.m_dodgeable = false;
                    hit.m_hitType = HitData.HitType.PlayerHit;
                    hit.m_point = who.GetCenterPoint();
                    // Direction is horizontal from the feet; a foe within 0.1 of them (squared
                    // 0.01) is pushed along the wearer's facing instead of by a near-zero vector.
                    hit.m_dir = from.sqrMagnitude < 0.01f ? player.transform.forward : from.normalized;
                    hit.SetAttacker(player);
                    who.Damage(hit);
                }
            }
            finally
            {
                _bursting = false;
            }
        }

        // =====================================================================
        // SHORT AND STOUT
        // =====================================================================
        // A hit too big to ignore charges the next melee swing.
        internal static bool Brace(Player player, float taken)
        {
            var item = Piece(player, "short_and_stout", 1, out ShortAndStout rule);
            // The hit must reach Above × max health: with 200 health and Above 0.1 it must be at
            // least 20. The item test comes first, so rule is never read while null.
            if (item == null || taken < player.GetMaxHealth() * rule.Above || Time.time < _stoutReady)
            {
                return false;
            }

            float growth = Growth(item);
            _stoutReady = Time.time + rule.RestOf(growth);
            // The new charge is taken × share, capped by MostOf, and never below a still-live
            // charge. Taking 50 with share 0.5 and cap 20 gives 20, while a live 30 stays 30.
            _charge = Mathf.Max(Charge, Mathf.Min(taken * rule.ShareOf(growth), rule.MostOf(growth)));
            // The window restarts at a fixed rule.Lasts on every accepted hit, even when the old,
            // larger charge is kept.
            _chargeUntil = Time.time + rule.Lasts;
            Look(rule.Look, player.GetCenterPoint(), 1f, rule.Tint, rule.Glow, FxNear.Push);
            OdinsTwinBlades.Show(rule.Sound, player.GetCenterPoint());
            LegendKit.Say(player, "legend_melbelio_sparkleguard_stout_charged",
                Mathf.RoundToInt(_charge));
            return true;
        }

        internal static void Killed(Player player, Character victim)
        {
            // Needs the laugh set with role 3; the victim is checked only for null.
            if (player == null || victim == null
                || !Set<LaughItOff>(player, "laugh_it_off", 3, out var rule, out float growth))
            {
                return;
            }

            try
            {
                Laugh(player, rule, growth);
            }
            catch (Exception ex)
            {
                LegendKit.Warn("the laugh caught in the throat", ex);
            }
        }

        private static void Laugh(Player player, LaughItOff rule, float growth)
        {
            // Low health means below Low × max health. The heal is that fraction of max health,
            // rounded: 150 health with HealOf 0.1 heals 15.
            bool low = player.GetHealth() < player.GetMaxHealth() * rule.Low;
            float heal = Mathf.Round(player.GetMaxHealth() * (low ? rule.BigOf(growth) : rule.HealOf(growth)));
            if (heal > 0f)
            {
                player.Heal(heal);
            }

            if (low)
            {
                Look(rule.Mend, player.transform.position, 1.2f, rule.Tint, 2.4f, FxNear.Ground);
                OdinsTwinBlades.Show(rule.Sound, player.GetCenterPoint());
                LegendKit.Say(player, "legend_melbelio_sparkleguard_laugh_low");
            }

            // Every kill counts. With KillsOf 5, kills 1 to 4 return here and the fifth resets the
            // run to 0 and fires the stampede.
            _run++;
            if (_run < rule.KillsOf(growth))
            {
                return;
            }

            _run = 0;
            Stampede(player, rule, growth);
        }

        // The stampede runs where the wearer is looking.
        internal static void Stampede(Player player, LaughItOff rule, float growth)
        {
            // The stampede starts at the wearer's feet, facing their forward vector flattened by
            // JarlPowers.Flat.
            var facing = JarlPowers.Flat(player.transform.forward, Vector3.forward);
            UnicornStampede.Run(player, null, player.transform.position, facing,
                rule.UnicornsOf(growth), rule.WidthOf(growth), rule.LengthOf(growth),
                rule.DamageOf(growth), rule.PushOf(growth), rule.Tint, rule.Pvp);
            OdinsTwinBlades.Show(rule.Sound, player.GetCenterPoint());
            LegendKit.Shout(player, "legend_melbelio_sparkleguard_laugh_full");
        }

        // =====================================================================
        // POWER BAR
        // =====================================================================
        private static void ExposeBars()
        {
            // A headless build returns before _barsMade is set, so it skips registration on every
            // Tick.
            if (_barsMade || Jotunn.Managers.GUIManager.IsHeadless())
            {
                return;
            }

            _barsMade = true;
            // The lambdas re-read state each time the bar asks, so the bar follows worn sets and
            // the run as they change.
            ApiBars.Add(new BarSpec
            {
                Id = RunBar,
                LabelToken = Loc.Token("legend_melbelio_sparkleguard_laugh_bar"),
                Fill = new Color(1f, 0.42f, 0.78f, 1f),
                Visible = () => { LaughItOff rule; float growth; return Set<LaughItOff>(Player.m_localPlayer, "laugh_it_off", 3, out rule, out growth); },
                Value = () => _run,
                Max = () =>
                {
                    Set<LaughItOff>(Player.m_localPlayer, "laugh_it_off", 3,
                        out LaughItOff rule, out float growth);
                    // Falls back to 1 when the set is not worn.
                    return rule != null ? rule.KillsOf(growth) : 1;
                },
                Word = () =>
                {
                    Set<LaughItOff>(Player.m_localPlayer, "laugh_it_off", 3,
                        out LaughItOff rule, out float growth);
                    return Loc.T("legend_melbelio_sparkleguard_laugh_word",
                        _run.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        (rule != null ? rule.KillsOf(growth) : 1).ToString(
                            System.Globalization.CultureInfo.InvariantCulture));
                },
            });

            ApiBars.Add(new BarSpec
            {
                Id = StoutBar,
                LabelToken = Loc.Token("legend_melbelio_sparkleguard_stout_bar"),
                Fill = new Color(1f, 0.78f, 0.4f, 1f),
                Visible = () => Charge > 0f && Piece<ShortAndStout>(Player.m_localPlayer, "short_and_stout", 1, out _) != null,
                Value = () => Charge,
                Max = () =>
                {
                    var item = Piece<ShortAndStout>(Player.m_localPlayer, "short_and_stout", 1,
                        out ShortAndStout rule);
                    // At least 1, so the bar's maximum is never 0.
                    return item != null ? Mathf.Max(1f, rule.MostOf(Growth(item))) : 1f;
                },
                Word = () => Loc.T("legend_melbelio_sparkleguard_stout_word",
                    Mathf.RoundToInt(Charge).ToString(System.Globalization.CultureInfo.InvariantCulture)),
            });
        }

        // =====================================================================
        // TAKEN AND GIVEN, KILLED, HELD
        // =====================================================================
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        [HarmonyPrefix]
        private static void Galloped(Character __instance, HitData hit)
        {
            var player = Player.m_localPlayer;
            // Skips hits on the wearer, this class's own bursts, stampede trampling and any hit
            // GameAccess.ByLocal does not credit to the local player.
            if (__instance == null || hit == null || player == null || __instance == player
                || _bursting || UnicornStampede.Trampling || !GameAccess.ByLocal(hit, player))
            {
                return;
            }

            try
            {
                // Read before any lightning is added, so the pony share is of the original blow.
                // The zero test also drops status-only hits such as the trail slow.
                float total = hit.m_damage.GetTotalDamage();
                if (total <= 0f || __instance.IsDead())
                {
                    return;
                }

                bool pvp = __instance.IsPlayer();
                if (Set<PoniesOfDoom>(player, "ponies_of_doom", 2, out var ponies, out float growth))
                {
                    // A share of the blow is added as lightning.
                    hit.m_damage.m_lightning += total * ponies.ShareOf(growth)
                        * (pvp ? ponies.Pvp : 1f);
                    PonyHits++;
                }

                // The charge is spent only on a melee hit at a foe, outside a Sassbreaker strike,
                // while the stout piece is worn.
                if (Charge > 0f && !hit.m_ranged && !MelbelioSassbreaker.Striking && Foe(player, __instance)
                    && Piece(player, "short_and_stout", 1, out ShortAndStout rule) != null)
                {
                    hit.m_damage.m_lightning += _charge * (pvp ? rule.Pvp : 1f);
                    _charge = 0f;
                    _chargeUntil = 0f;
                    ChargedSwings++;
                    // Three strike effects in Hue(0), Hue(2) and Hue(4), scattered within 0.4 of
                    // the target's centre.
                    for (int i = 0; i < 3; i++)
                    {
                        Look(rule.Strike, __instance.GetCenterPoint() + UnityEngine.Random.insideUnitSphere * 0.4f,
                            1.2f, Hue(i * 2), rule.Glow, FxNear.Push);
                    }

                    OdinsTwinBlades.Show("sfx_weapons_lightning_impact", __instance.GetCenterPoint());
                }
            }
            catch (Exception ex)
            {
                LegendKit.Warn("the ponies of doom tripped", ex);
            }
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        [HarmonyPrefix]
        private static void Stood(Character __instance, HitData hit)
        {
            var player = Player.m_localPlayer;
            // Acts only on hits reaching the local, living wearer, and ignores hits the wearer
            // dealt itself.
            if (__instance == null || hit == null || player == null || __instance != player
                || player.IsDead())
            {
                return;
            }

            var attacker = hit.GetAttacker();
            if (attacker == player)
            {
                return;
            }

            // Taken before any modifier; the taunt test and the brace gate use this figure.
            float total = hit.GetTotalDamage();

            try
            {
                // Look at me: a hit from a taunted foe takes this cut.
                if (attacker != null && Time.time < _tauntUntil && _tauntCut > 0f
                    && Taunted.Contains(attacker) && total > 0f)
                {
                    // Cut 0.3 leaves 70% of the damage, and any cut of 1 or more leaves none.
                    hit.ApplyModifier(Mathf.Clamp01(1f - _tauntCut));
                }

                var item = Piece(player, "short_and_stout", 1, out ShortAndStout rule);
                if (item == null)
                {
                    return;
                }

                // The stagger answer: the wearer is pushed and staggered less.
                float holding = Mathf.Clamp01(1f - rule.StaggerOf(Growth(item)));
                hit.m_staggerMultiplier *= holding;
                hit.m_pushForce *= holding;

                if (total > 0f)
                {
                    // Brace gets the damage after the taunt cut, re-read from the hit.
                    Brace(player, hit.GetTotalDamage());
                }
            }
            catch (Exception ex)
            {
                LegendKit.Warn("short and stout wobbled", ex);
            }
        }

        // A perfect block is caught on the way in - BlockTimer is the humanoid's
        // private clock - and answered afterwards if the block held.
        [HarmonyPatch(typeof(Humanoid), "BlockAttack",
            new[] { typeof(HitData), typeof(Character) })]
        [HarmonyPrefix]
        private static void Braced(Humanoid __instance, out bool __state)
        {
            // __state carries the prefix's verdict to Parried.
            __state = false;
            var player = __instance as Player;
            if (player == null || player != Player.m_localPlayer || BlockTimer == null
                || LeftItem == null)
            {
                return;
            }

            // The left-hand item is used when present, otherwise the current weapon.
            var item = LeftItem(player) ?? player.GetCurrentWeapon();
            if (item == null || item.m_shared == null)
            {
                return;
            }

            float timer = BlockTimer(player);
            // A timer of -1 means no block timing, so it never counts; a perfect block also needs
            // a timed-block bonus above 1.
            __state = item.m_shared.m_timedBlockBonus > 1f && timer != -1f && timer < ParryWindow;
        }

        [HarmonyPatch(typeof(Humanoid), "BlockAttack",
            new[] { typeof(HitData), typeof(Character) })]
        [HarmonyPostfix]
        private static void Parried(Humanoid __instance, bool __result, bool __state)
        {
            // The pulse fires only when the prefix saw a perfect block and BlockAttack returned
            // true.
            if (!__state || !__result)
            {
                return;
            }

            var player = __instance as Player;
            if (player == null || player != Player.m_localPlayer)
            {
                return;
            }

            try
            {
                Pulse(player);
            }
            catch (Exception ex)
            {
                LegendKit.Warn("the sassy mantle could not be bothered", ex);
            }
        }

        [HarmonyPatch(typeof(Player), "OnDeath", new Type[0])]
        [HarmonyPostfix]
        private static void Fallen(Player __instance)
        {
            // Death clears the run, charge, taunt and trail but keeps the cooldowns.
            if (__instance != null && __instance == Player.m_localPlayer)
            {
                Calm();
            }
        }

        [HarmonyPatch(typeof(Player), "OnDestroy")]
        [HarmonyPrefix]
        private static void Leaving(Player __instance)
        {
            // Destruction of the local player also zeroes every cooldown, so a new player starts
            // ready.
            if (__instance != null && __instance == Player.m_localPlayer)
            {
                Calm();
                _lookReady = 0f;
                _stoutReady = 0f;
                _pulseReady = 0f;
                _trailReady = 0f;
            }
        }

        /// <summary>
        /// Zeroes the four cooldowns and nothing else.
        /// </summary>
        internal static void Ready()
        {
            _lookReady = 0f;
            _stoutReady = 0f;
            _pulseReady = 0f;
            _trailReady = 0f;
        }
    }
}
