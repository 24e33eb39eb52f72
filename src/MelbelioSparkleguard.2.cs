/*
 * Runs a set of legendary powers for the local player only, from three entry points: Tick, polled
 * every frame; Harmony hooks on damage, blocking, death and player teardown; and Killed, for his
 * kills. Piece finds the first worn item whose legend carries a rule under a key and whose role
 * opens. Set needs enough opened pieces of one named set and averages their growth. All state is
 * static and keyed to Time.time: cooldown ends, the stored charge, the taunt cut and the spark
 * trail. The _bursting flag marks hits this class sends itself, so the Character.Damage prefix
 * adds no lightning to them. Calm clears the running state but keeps cooldowns; Leaving and Ready
 * also zero the cooldowns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using CysaRa.Api;
using UnityEngine;

namespace CysaRa.Content
{
    // SPARKLEGUARD
    //
    //   • Look at Me — a shout turns every monster in range onto him:
    //     their own AI gets its target set to him and is alerted. While
    //     it lasts, the damage those monsters deal him is trimmed.
    //   • Short and Stout — a hit big enough fills him with charge
    //     (capped), and his next melee strike spends it as LIGHTNING on
    //     top. It also softens the stagger and push of hits on him.
    //   • Unbothered — a timed parry sends out a ring of lightning that
    //     pushes and staggers the foes around him.
    //   • Laughed It Off — with the set worn, a kill heals him (more
    //     when he is low), and every so many kills runs a stampede of
    //     UNICORNS out ahead of him.
    //   • Glitter Trail — a dodge lays sparks behind him for a moment;
    //     foes standing near a spark are slowed.
    //   • Ponies of Doom — with the set worn, every hit he lands carries
    //     a share of its damage as lightning.
    [HarmonyPatch]
    internal static class MelbelioSparkleguard
    {
        /// <summary>
        /// Shortcut that Tick polls for the shout. While it is null the shout never fires from the
        /// keyboard.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> LookKey;

        /// <summary>
        /// Id of the kill-count bar that Bars registers.
        /// </summary>
        private const string RunBar = "mp_melbelio_laugh";
        /// <summary>
        /// Id of the stored-charge bar that Bars registers.
        /// </summary>
        private const string StoutBar = "mp_melbelio_stout";
        /// <summary>
        /// Object name of the slow status effect. SlowHash is hashed from the same literal, so the
        /// two must be changed together or the slow hit will name a different effect.
        /// </summary>
        private const string SlowName = "MP_GlitterTrailSlow";
        /// <summary>
        /// Seconds on the block timer within which Braced counts a block as timed.
        /// </summary>
        private const float ParryWindow = 0.25f;
        /// <summary>
        /// Seconds between sparks while a trail is being laid.
        /// </summary>
        private const float TrailEvery = 0.12f;
        /// <summary>
        /// Seconds after a dodge starts during which Sparkle keeps dropping sparks.
        /// </summary>
        private const float TrailFor = 0.7f;
        /// <summary>
        /// Used twice: as the interval between trail checks in Sparkle, and as the height above his
        /// feet where Drop places each spark.
        /// </summary>
        private const float TrailCheck = 0.2f;
        private const float SlowAgain = 1f;
        private const float SlowLasts = 2f;

        /// <summary>
        /// Time.time when the shout may fire again.
        /// </summary>
        private static float _lookReady;
        /// <summary>
        /// Time.time when the taunt and its damage cut end.
        /// </summary>
        private static float _tauntUntil;
        /// <summary>
        /// Fraction of the damage from taunted foes that is removed, for example 0.3 turns 100 into
        /// 70.
        /// </summary>
        private static float _tauntCut;

        /// <summary>
        /// Time.time before which Brace refuses to charge again.
        /// </summary>
        private static float _stoutReady;
        /// <summary>
        /// Raw charge. Read it through Charge, which gives 0 once _chargeUntil has passed even if
        /// this field was not cleared.
        /// </summary>
        private static float _charge;
        private static float _chargeUntil;

        /// <summary>
        /// Time.time when the parry ring may fire again.
        /// </summary>
        private static float _pulseReady;

        /// <summary>
        /// Time.time when another dodge may lay a trail.
        /// </summary>
        private static float _trailReady;
        /// <summary>
        /// Time.time when the current trail stops dropping new sparks.
        /// </summary>
        private static float _laying;
        private static float _nextSpark;
        private static float _nextCheck;
        /// <summary>
        /// Trail values taken from the rule once in Lay, so every spark and check of that trail
        /// uses the same radius, slow and life.
        /// </summary>
        private static float _trailRadius;
        private static float _trailSlow;
        private static float _trailLasts;
        /// <summary>
        /// Ever-rising counter fed to Hue, so sparks and slow flashes step through the rainbow.
        /// </summary>
        private static int _hue;

        /// <summary>
        /// Dodge state from the previous Tick. Comparing it with the current state finds the frame
        /// a dodge begins.
        /// </summary>
        private static bool _dodging;
        /// <summary>
        /// Kills counted toward the next stampede.
        /// </summary>
        private static int _run;
        /// <summary>
        /// True while this class is dealing its own hits, so Galloped leaves those hits alone.
        /// </summary>
        private static bool _bursting;
        /// <summary>
        /// Set once the bars are registered, so Bars registers them at most once.
        /// </summary>
        private static bool _barsMade;

        private static readonly int SlowHash = "MP_GlitterTrailSlow".GetStableHashCode();
        /// <summary>
        /// The slow effect once made. It stays null if registering it failed.
        /// </summary>
        private static SE_Stats _slow;
        /// <summary>
        /// Set on the first attempt whether or not it succeeds, so a failed creation is never
        /// retried.
        /// </summary>
        private static bool _slowMade;

        /// <summary>
        /// One trail spark: where it sits and the Time.time it expires.
        /// </summary>
        private sealed class Spark { internal Vector3 At; internal float Until; }
        private static readonly List<Spark> Trail = new List<Spark>(32);
        /// <summary>
        /// Foe mapped to the Time.time it was last slowed. It throttles repeat slows and backs
        /// InTrail. Entries are dropped only when the trail empties or Calm runs.
        /// </summary>
        private static readonly Dictionary<Character, float> Slowed = new Dictionary<Character, float>();
        /// <summary>
        /// Foes turned by the latest shout. Stood trims damage only from attackers in this set.
        /// </summary>
        private static readonly HashSet<Character> Taunted = new HashSet<Character>();
        private static readonly List<Character> Gone = new List<Character>(8);

        /// <summary>
        /// Six colours that Hue cycles through for effect tints.
        /// </summary>
        internal static readonly Color[] Rainbow =
        {
            new Color(1f, 0.22f, 0.30f), // red
            new Color(1f, 0.60f, 0.18f), // amber
            new Color(1f, 0.92f, 0.30f), // lemon
            new Color(0.36f, 1f, 0.45f), // spring
            new Color(0.30f, 0.60f, 1f), // sky
            new Color(0.74f, 0.40f, 1f), // lavender
        };

        /// <summary>
        /// Private fields reached through SafeAccess. The hooks check each for null and skip the
        /// feature that needs it when it is missing.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, float> BlockTimer =
            SafeAccess.FieldRef<Humanoid, float>("m_blockTimer");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem =
            SafeAccess.FieldRef<Humanoid, ItemDrop.ItemData>("m_leftItem");
        private static readonly AccessTools.FieldRef<MonsterAI, Character> TargetOf =
            SafeAccess.FieldRef<MonsterAI, Character>("m_targetCreature");

        internal static int Run => _run;

        /// <summary>
        /// Stored charge, or 0 once it has lapsed.
        /// </summary>
        internal static float Charge => Time.time < _chargeUntil ? _charge : 0f;

        /// <summary>
        /// Active taunt cut, or 0 once the taunt has ended.
        /// </summary>
        internal static float TauntCut => Time.time < _tauntUntil ? _tauntCut : 0f;

        internal static int TauntedCount => Taunted.Count;

        /// <summary>
        /// Count of hits that got the set's lightning share.
        /// </summary>
        internal static int PonyHits;
        /// <summary>
        /// Count of strikes that spent a stored charge.
        /// </summary>
        internal static int ChargedSwings;

        internal static int Sparks => Trail.Count;

        private static float Growth(ItemDrop.ItemData item) => AllarixUlfhednar.Growth(item);

        /// <summary>
        /// Looks up a rule under a key in the legend's class table. A missing legend, a missing key
        /// or a rule of another type all give null.
        /// </summary>
        private static T State<T>(Legend legend, string key) where T : class
            => legend != null && legend.Classes.TryGetValue(key, out object rule) ? rule as T : null;

        /// <summary>
        /// Walks the cached worn items in order and returns the first whose legend has a T rule
        /// under key and whose role opens. The rule comes back through the out parameter; with no
        /// match, both the item and the rule are null.
        /// </summary>
        internal static ItemDrop.ItemData Piece<T>(Player player, string key, int role, out T rule)
            where T : class
        {
            rule = null;
            if (player == null) return null;
            foreach (ItemDrop.ItemData item in LegendGrowth.WornCached(player))
            {
                T r = State<T>(SupporterLegendaries.Of(item), key);
                if (r == null || !LegendWaking.Opens(item, role)) continue;
                rule = r;
                return item;
            }
            return null;
        }

        /// <summary>
        /// The first opened match fixes the set name. Later pieces of a different set are skipped,
        /// and growth is averaged over the pieces counted. For example, with Pieces 3 and growths
        /// 0.2, 0.4 and 0.6, it returns true with growth 0.4; with only two such pieces it returns
        /// false.
        /// </summary>
        internal static bool Set<T>(Player player, string key, int role, out T rule, out float growth)
            where T : SparkleguardSetPower
        {
            rule = null;
            growth = 0f;
            if (player == null) return false;
            int n = 0;
            float sum = 0f;
            foreach (ItemDrop.ItemData item in LegendGrowth.WornCached(player))
            {
                T r = State<T>(SupporterLegendaries.Of(item), key);
                if (r == null) continue;
                if (rule != null && !string.Equals(r.Set, rule.Set, StringComparison.Ordinal)) continue;
                if (!LegendWaking.Opens(item, role)) continue;
                rule ??= r;
                n++;
                sum += Growth(item);
            }
            if (rule == null || n < rule.Pieces) return false;
            growth = sum / n;
            return true;
        }

        /// <summary>
        /// Counts the local player's worn pieces of the named set, without the role check that Set
        /// applies.
        /// </summary>
        internal static int WornOf(string key, string set)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return 0;
            int n = 0;
            foreach (ItemDrop.ItemData item in LegendGrowth.WornCached(player))
            {
                SparkleguardSetPower r = State<SparkleguardSetPower>(SupporterLegendaries.Of(item), key);
                if (r != null && string.Equals(r.Set, set, StringComparison.Ordinal)) n++;
            }
            return n;
        }

        /// <summary>
        /// Creatures are judged by LegendPowers.Foe, other players by PowerApi.CanHit.
        /// </summary>
        private static bool Foe(Player player, Character who)
        {
            if (!who.IsPlayer()) return LegendPowers.Foe(player, who);
            return PowerApi.CanHit(player, who, true);
        }

        /// <summary>
        /// Spawns a steady effect for 2 seconds and tints it. A null effect is skipped.
        /// </summary>
        private static void Look(string look, Vector3 at, float scale, Color tint, float glow, FxNear near)
        {
            GameObject fx = LegendFx.Steady(look, at, Quaternion.identity, scale, 2f, near);
            if (fx != null) LegendKit.Drench(fx, tint, glow);
        }

        /// <summary>
        /// The double modulo keeps negative indexes in range: -1 gives 5 (lavender) and 7 gives 1
        /// (amber).
        /// </summary>
        internal static Color Hue(int i) => Rainbow[((i % Rainbow.Length) + Rainbow.Length) % Rainbow.Length];

        /// <summary>
        /// Resets the running state but leaves every cooldown, so dying does not refresh the
        /// powers.
        /// </summary>
        internal static void Calm()
        {
            _run = 0;
            _charge = 0f; _chargeUntil = 0f;
            _tauntUntil = 0f; _tauntCut = 0f;
            _dodging = false;
            _laying = 0f;
            Taunted.Clear();
            Trail.Clear();
            Slowed.Clear();
        }

        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            // Clearing _dodging here makes the first dodge after respawn count as a new one.
            if (player == null || player.IsDead()) { _dodging = false; return; }
            try
            {
                // The shout fires only when the key is down and the player is not busy.
                if (LookKey != null && HudLayout.Down(LookKey) && !LegendKit.Busy(player)) Shout(player);

                bool dodging = player.InDodge();
                // Lays a trail only on the frame the dodge starts, not on every frame of it.
                if (dodging && !_dodging) Lay(player);
                _dodging = dodging;

                Sparkle(player);

                // Drops expired taunts, so a later shout starts from an empty set.
                if (Time.time >= _tauntUntil && Taunted.Count > 0) Taunted.Clear();
            }
            catch (Exception ex) { LegendKit.Warn("the sparkleguard lost its shine", ex); }

            // Runs outside the try, so the bars still get registered if an ability throws.
            Bars();
        }

        // ---- Look at Me: every foe in earshot comes looking for HIM.

        internal static bool Shout(Player player)
        {
            // Role 1 means a single opened piece with the rule is enough.
            ItemDrop.ItemData item = Piece<LookAtMe>(player, "look_at_me", 1, out LookAtMe rule);
            if (item == null) return false;
            if (Time.time < _lookReady)
            {
                // Shows the seconds left rounded up, so 2.3 seconds reads as 3.
                LegendKit.Say(player, "legend_melbelio_sparkleguard_look_rest", Mathf.CeilToInt(_lookReady - Time.time));
                return false;
            }

            float growth = Growth(item);
            // The cooldown starts before the scan, so a shout that finds no foes still spends it.
            _lookReady = Time.time + rule.CooldownOf(growth);
            float radius = rule.RadiusOf(growth);

            Vector3 at = player.transform.position;
            // Only foes from the newest shout get the damage cut.
            Taunted.Clear();

            foreach (Character foe in Character.GetAllCharacters())
            {
                // Other players are never taunted.
                if (foe == null || foe == player || foe.IsDead() || foe.IsPlayer()) continue;
                if (Vector3.Distance(foe.transform.position, at) > radius) continue;
                if (!Foe(player, foe)) continue;
                Turn(player, foe);
                Taunted.Add(foe);
            }

            _tauntUntil = Time.time + rule.LastsOf(growth);
            _tauntCut = rule.CutOf(growth);

            // Effect scale is radius / 10, kept between 1 and 2: radius 15 gives 1.5, radius 8
            // gives 1.
            Look(rule.Look, player.GetCenterPoint() + Vector3.up * 0.6f,
                Mathf.Clamp(radius / 10f, 1f, 2f), rule.Tint, rule.Glow, FxNear.Push);
            for (int i = 0; i < 6; i++)
            {
                // Six sparks at 60° steps. The whole offset is scaled by 1.1, so they sit 1.1 out
                // and about 2 up.
                float a = i * Mathf.PI / 3f;
                Look("vfx_HitSparks", at + new Vector3(Mathf.Cos(a), 1.8f, Mathf.Sin(a)) * 1.1f,
                    1.2f, Hue(i), rule.Glow, FxNear.Ground);
            }
            OdinsTwinBlades.Show(rule.Sound, player.GetCenterPoint());

            // Reports how many foes were turned.
            LegendKit.Shout(player, "legend_melbelio_sparkleguard_look_loosed", Taunted.Count);
            return true;
        }

        private static void Turn(Player player, Character who)
        {
            MonsterAI ai = who.GetComponent<MonsterAI>();
            ZNetView nv = who.GetComponent<ZNetView>();
            // The owner's AI is the one that changes its mind: its
            // target is set to him and it is alerted. One owned elsewhere
            // is nudged with a token hit from him instead.
            if (ai != null && nv != null && nv.IsValid() && nv.IsOwner() && TargetOf != null)
            {
                TargetOf(ai) = player;
                ai.Alert();
                return;
            }
            // A token hit: 1 blunt damage, no push or stagger, and it cannot be blocked or dodged.
            // It is marked with him as attacker, and _bursting keeps Galloped from adding
            // lightning to it.
            HitData hit = new HitData();
            hit.m_damage.m_blunt = 1f;
            hit.m_pushForce = 0f;
            hit.m_staggerMultiplier = 0f;
            hit.m_blockable = false;
            hit.m_dodgeable = false;
            hit.m_hitType = HitData.HitType.PlayerHit;
            hit.m_point = who.GetCenterPoint();
            hit.m_dir = (who.transform.position - player.transform.position).normalized;
            hit.SetAttacker(player);
            _bursting = true;
            try { who.Damage(hit); }
            finally { _bursting = false; }
        }

        // ---- The glitter trail: his dodge rolls sparks out behind him.

        internal static bool Lay(Player player)
        {
            // Like the shout, this needs one opened piece and respects its own cooldown.
            ItemDrop.ItemData item = Piece<GlitterTrail>(player, "glitter_trail", 1, out GlitterTrail rule);
            if (item == null || Time.time < _trailReady) return false;
            float growth = Growth(item);
            // Cooldown, radius, slow and life are all fixed here for the whole trail.
            _trailReady = Time.time + rule.CooldownOf(growth);
            _trailRadius = rule.RadiusOf(growth);
            _trailSlow = rule.SlowOf(growth);
            _trailLasts = rule.LastsOf(growth);
            _laying = Time.time + TrailFor;
            _nextSpark = 0f;
            OdinsTwinBlades.Show(rule.Sound, player.GetCenterPoint());
            // Drops the first spark at once. Drop also schedules the next one.
            Drop(player, rule);
            return true;
        }

        private static void Drop(Player player, GlitterTrail rule)
        {
            // Each spark is lifted TrailCheck above his feet.
            Vector3 at = player.transform.position + Vector3.up * TrailCheck;
            Trail.Add(new Spark { At = at, Until = Time.time + _trailLasts });
            // Effect scale is radius / 2, kept between 0.8 and 1.6, and it lives as long as the
            // spark does.
            GameObject fx = LegendFx.Steady(rule.Look, at, Quaternion.identity,
                Mathf.Clamp(_trailRadius / 2f, 0.8f, 1.6f), _trailLasts, FxNear.Ground);
            if (fx != null) LegendKit.Drench(fx, Hue(_hue), rule.Glow);
            _hue++;
            _nextSpark = Time.time + TrailEvery;
        }

        private static void Sparkle(Player player)
        {
            // While laying, drops at most one spark per TrailEvery, and only while the trail piece
            // is still worn.
            if (Time.time < _laying && Time.time >= _nextSpark
                && Piece<GlitterTrail>(player, "glitter_trail", 1, out GlitterTrail rule) != null)
                Drop(player, rule);

            // The expiry and slow pass runs at most every TrailCheck seconds and only while sparks
            // exist.
            if (Trail.Count == 0 || Time.time < _nextCheck) return;
            _nextCheck = Time.time + TrailCheck;

            for (int i = 0; i < Trail.Count; i++)
            {
                if (Time.time < Trail[i].Until) continue;
                // Stepping i back after each removal keeps the element that slid into this slot
                // from being skipped.
                Trail.RemoveAt(i);
                i--;
            }
            // Clearing Slowed here makes InTrail false once the trail is gone.
            if (Trail.Count == 0) { Slowed.Clear(); return; }

            // Refreshes the shared effect with this trail's slow strength.
            SE_Stats slow = Slowness(_trailSlow);
            foreach (Character foe in Character.GetAllCharacters())
            {
                if (foe == null || foe == player || foe.IsDead()) continue;
                if (!Foe(player, foe)) continue;
                // A foe is slowed at most once a second. The effect lasts 2 seconds, so a foe that
                // stays near keeps it.
                if (Slowed.TryGetValue(foe, out float last) && Time.time - last < 1f) continue;
                Vector3 at = foe.transform.position;
                bool near = false;
                foreach (Spark s in Trail)
                {
                    Vector3 d = at - s.At;
                    // Halving the vertical gap lets height count for half. With radius 2, a foe 3
                    // m straight above gives 1.5² = 2.25 < 4 and counts as near.
                    d.y *= 0.5f;
                    if (d.sqrMagnitude > _trailRadius * _trailRadius) continue;
                    near = true;
                    break;
                }
                if (!near) continue;
                // Stamped even when the slow is null, so the sparkle flash is throttled the same
                // way.
                Slowed[foe] = Time.time;
                if (slow != null)
                {
                    // A damage-free hit that carries only the slow's hash. It is sent under
                    // _bursting.
                    HitData hit = new HitData();
                    hit.m_statusEffectHash = SlowHash;
                    hit.m_point = foe.GetCenterPoint();
                    hit.m_dir = Vector3.zero;
                    hit.m_hitType = HitData.HitType.PlayerHit;
                    hit.SetAttacker(player);
                    _bursting = true;
                    try { foe.Damage(hit); }
                    finally { _bursting = false; }
                }
                Look("vfx_HitSparks", foe.GetCenterPoint(), 0.8f, Hue(_hue++), 2f, FxNear.Push);
            }
        }

        /// <summary>
        /// Whether a foe is standing in his glitter trail.
        /// </summary>
        internal static bool InTrail(Character who)
            => who != null && Slowed.ContainsKey(who);

        /// <summary>
        /// Builds and registers the slow effect on first use. If registration fails it returns null
        /// now and on every later call, and the trail only shows effects.
        /// </summary>
        private static SE_Stats Slowness(float slow)
        {
            // Made once; later calls only refresh its length and strength.
            if (_slowMade)
            {
                if (_slow != null) { _slow.m_ttl = 2f; _slow.m_speedModifier = -slow; }
                return _slow;
            }
            _slowMade = true;

            SE_Stats made = ScriptableObject.CreateInstance<SE_Stats>();
            made.name = SlowName;
            made.m_name = Loc.Token("legend_melbelio_sparkleguard_trail_slow");
            made.m_ttl = 2f;
            made.m_speedModifier = -slow;
            StatusEffect tared = ObjectDB.instance != null
                ? ObjectDB.instance.GetStatusEffect("Tared".GetStableHashCode()) : null;
            // Borrows the Tared effect's icon, through IconVariants when it gives one. The icon is
            // null if ObjectDB or Tared is missing.
            made.m_icon = tared != null
                ? IconVariants.For(made.name, tared.m_icon) ?? tared.m_icon : null;
            if (!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(made, false)))
            {
                Plugin.Log.LogWarning(
                    "Supporter legendaries: the Glitter Trail could not add its slow, so it only sparkles.");
                return null;
            }
            // Also puts the effect into the live ObjectDB list if it is not already there.
            if (ObjectDB.instance != null && ObjectDB.instance.m_StatusEffects != null
                && !ObjectDB.instance.m_StatusEffects.Contains(made))
                ObjectDB.instance.m_StatusEffects.Add(made);
            _slow = made;
            return _slow;
        }

        // ---- Unbothered: a timed parry sends lightning out in a ring.

        internal static bool Pulse(Player player)
        {
            // The cooldown is checked before the piece lookup, so a parry during rest does no
            // lookup.
            if (player == null || Time.time < _pulseReady) return false;
            ItemDrop.ItemData item = Piece<Unbothered>(player, "unbothered", 1, out Unbothered rule);
            if (item == null) return false;

            float growth = Growth(item);
            _pulseReady = Time.time + rule.CooldownOf(growth);
            float radius = rule.RadiusOf(growth);
            Vector3 feet = player.transform.position;

            // Effect scale is radius / 5, kept between 0.8 and 2.2.
            Look(rule.Look, feet, Mathf.Clamp(radius / 5f, 0.8f, 2.2f), rule.Tint, rule.Glow, FxNear.Ground);
            // At effect level 0, three ring effects 120° apart; otherwise six, 60° apart. Each
            // sits at 0.6 of the radius and 1 up.
            int count = LegendFx.Level == 0 ? 3 : 6;
            for (int i = 0; i < count; i++)
            {
                float a = i * Mathf.PI * 2f / count;
                Look(rule.Ring, feet + new Vector3(Mathf.Cos(a) * radius * 0.6f, 1f, Mathf.Sin(a) * radius * 0.6f),
                    1.1f, Hue(i), rule.Glow, FxNear.Ground);
            }
            OdinsTwinBlades.Show(rule.Sound, player.GetCenterPoint());

            // Stagger 100 is passed in, but Burst holds players and bosses to 1.
            Burst(player, feet, radius, rule.DamageOf(growth), rule.PushOf(growth), rule.Pvp, 100f);
            return true;
        }

        // ---- a lightning ring around his feet

        internal static void Burst(Player player, Vector3 feet, float radius,
            float lightning, float push, float pvpShare, float stagger)
        {
            // Set for the whole loop, so Galloped skips every ring hit, and reset in finally if a
            // hit throws.
            _bursting = true;
            try
            {
                foreach (Character foe in Character.GetAllCharacters())
                {
                    if (foe == null || foe == player || foe.IsDead()) continue;
                    if (Vector3.Distance(foe.transform.position, feet) > radius) continue;
                    if (!Foe(player, foe)) continue;

                    bool pvp = foe.IsPlayer();
                    // Players take only pvpShare of the damage and push; creatures take all of it.
                    float share = pvp ? pvpShare : 1f;
                    Vector3 away = foe.transform.position - feet;
                    away.y = 0f;

                    HitData hit = new HitData();
                    hit.m_damage.m_lightning = lightning * share;
                    hit.m_pushForce = push * share;
                    // Players and bosses get a stagger multiplier of 1; everything else gets the
                    // value passed in.
                    hit.m_staggerMultiplier = pvp || foe.IsBoss() ? 1f : stagger;
                    hit.m_blockable = false;
                    hit.m_dodgeable = false;
                    hit.m_hitType = HitData.HitType.PlayerHit;
                    hit.m_point = foe.GetCenterPoint();
                    // A foe within about 0.1 m of the centre, flat, is pushed along his facing,
                    // since the away vector has no usable direction.
                    hit.m_dir = away.sqrMagnitude < 0.01f ? player.transform.forward : away.normalized;
                    hit.SetAttacker(player);
                    foe.Damage(hit);
                }
            }
            finally { _bursting = false; }
        }

        // ---- Short and Stout: charge from the hits he takes, lightning
        //      on his next one.

        internal static bool Brace(Player player, float taken)
        {
            ItemDrop.ItemData item = Piece<ShortAndStout>(player, "short_and_stout", 1, out ShortAndStout rule);
            // The hit must be at least Above of his max health: with 200 health and Above 0.1, it
            // needs 20 damage.
            if (item == null || taken < player.GetMaxHealth() * rule.Above || Time.time < _stoutReady) return false;
            float growth = Growth(item);
            _stoutReady = Time.time + rule.RestOf(growth);

            // Charges do not stack; the larger one wins. With taken 40, share 0.5 and cap 30, the
            // new value is 20, so a live charge of 25 stays 25, but its timer still restarts.
            _charge = Mathf.Max(Charge, Mathf.Min(taken * rule.ShareOf(growth), rule.MostOf(growth)));
            _chargeUntil = Time.time + rule.Lasts;

            Look(rule.Look, player.GetCenterPoint(), 1f, rule.Tint, rule.Glow, FxNear.Push);
            OdinsTwinBlades.Show(rule.Sound, player.GetCenterPoint());
            LegendKit.Say(player, "legend_melbelio_sparkleguard_stout_charged", Mathf.RoundToInt(_charge));
            return true;
        }

        // ---- Laughed It Off: a kill laughs, tops him up, at the set
        //      number it runs him a lap of unicorns.

        internal static void Killed(Player player, Character victim)
        {
            if (player == null || victim == null) return;
            // Role 3, and the set's piece count must be met.
            if (!Set<LaughItOff>(player, "laugh_it_off", 3, out LaughItOff rule, out float growth)) return;
            try { Laugh(player, rule, growth); }
            catch (Exception ex) { LegendKit.Warn("the laugh caught in the throat", ex); }
        }

        private static void Laugh(Player player, LaughItOff rule, float growth)
        {
            // Below Low of max health the bigger heal is used and the mend effect and message
            // play. With 150 max and a big share of 0.1, he heals 15.
            bool close = player.GetHealth() < player.GetMaxHealth() * rule.Low;
            float heal = Mathf.Round(player.GetMaxHealth() * (close ? rule.BigOf(growth) : rule.HealOf(growth)));
            if (heal > 0f) player.Heal(heal);

            if (close)
            {
                Look(rule.Mend, player.transform.position, 1.2f, rule.Tint, 2.4f, FxNear.Ground);
                OdinsTwinBlades.Show(rule.Sound, player.GetCenterPoint());
                LegendKit.Say(player, "legend_melbelio_sparkleguard_laugh_low");
            }

            // Every kill counts, even one that healed nothing. Once the count reaches KillsOf, it
            // resets and the stampede runs; a KillsOf of 1 or less runs it on every kill.
            _run++;
            if (_run < rule.KillsOf(growth)) return;
            _run = 0;
            Stampede(player, rule, growth);
        }

        /// <summary>
        /// The laugh's stampede.
        /// </summary>
        internal static void Stampede(Player player, LaughItOff rule, float growth)
        {
            // The unicorns start at his feet and run along his flattened facing.
            Vector3 forward = JarlPowers.Flat(player.transform.forward, Vector3.forward);
            UnicornStampede.Run(player, null, player.transform.position, forward,
                rule.UnicornsOf(growth), rule.WidthOf(growth), rule.LengthOf(growth),
                rule.DamageOf(growth), rule.PushOf(growth), rule.Tint, rule.Pvp);
            OdinsTwinBlades.Show(rule.Sound, player.GetCenterPoint());
            LegendKit.Shout(player, "legend_melbelio_sparkleguard_laugh_full");
        }

        // ---- bars

        private static void Bars()
        {
            // A headless run never registers bars. The callbacks query Set and Piece live, so the
            // bars follow what is worn.
            if (_barsMade || GUIManager.IsHeadless()) return;
            _barsMade = true;

            ApiBars.Add(new BarSpec
            {
                Id = RunBar,
                LabelToken = Loc.Token("legend_melbelio_sparkleguard_laugh_bar"),
                Fill = new Color(1f, 0.42f, 0.78f),
                Visible = () => Set<LaughItOff>(Player.m_localPlayer, "laugh_it_off", 3, out _, out _),
                Value = () => _run,
                Max = () =>
                {
                    Set<LaughItOff>(Player.m_localPlayer, "laugh_it_off", 3, out LaughItOff r, out float growth);
                    // Falls back to 1 when the set is not worn, so the bar never has a zero
                    // maximum.
                    return r != null ? r.KillsOf(growth) : 1f;
                },
                Word = () =>
                {
                    Set<LaughItOff>(Player.m_localPlayer, "laugh_it_off", 3, out LaughItOff r, out float growth);
                    return Loc.T("legend_melbelio_sparkleguard_laugh_word",
                        _run.ToString(CultureInfo.InvariantCulture),
                        (r == null ? 1 : r.KillsOf(growth)).ToString(CultureInfo.InvariantCulture));
                },
            });

            ApiBars.Add(new BarSpec
            {
                Id = StoutBar,
                LabelToken = Loc.Token("legend_melbelio_sparkleguard_stout_bar"),
                Fill = new Color(1f, 0.78f, 0.40f),
                Visible = () => Charge > 0f
                    && Piece<ShortAndStout>(Player.m_localPlayer, "short_and_stout", 1, out _) != null,
                Value = () => Charge,
                Max = () =>
                {
                    ItemDrop.ItemData item = Piece<ShortAndStout>(Player.m_localPlayer, "short_and_stout", 1, out ShortAndStout r);
                    // The maximum is at least 1, even with a small cap.
                    return item != null ? Mathf.Max(1f, r.MostOf(Growth(item))) : 1f;
                },
                Word = () => Loc.T("legend_melbelio_sparkleguard_stout_word",
                    Mathf.RoundToInt(Charge).ToString(CultureInfo.InvariantCulture)),
            });
        }

        // ---- hooks: his hits carry the ponies' lightning and his stored
        //      charge; hits on him are trimmed and braced; a clean parry
        //      wakes the mantle; death or leaving calms everything.

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static void Galloped(Character __instance, HitData hit)
        {
            // Prefix on hits the local player lands on others. Hits on himself, this class's own
            // hits, stampede hits and hits by anyone else are left alone.
            Player player = Player.m_localPlayer;
            if (__instance == null || hit == null || player == null || __instance == player || _bursting) return;
            if (UnicornStampede.Trampling || !GameAccess.ByLocal(hit, player)) return;
            try
            {
                // Measured before lightning is added, so the pony share is based on the hit as it
                // arrived.
                float taken = hit.m_damage.GetTotalDamage();
                if (taken <= 0f || __instance.IsDead()) return;
                bool pvp = __instance.IsPlayer();

                // ---- the ponies of doom: every hit he lands is charged.
                if (Set<PoniesOfDoom>(player, "ponies_of_doom", 2, out PoniesOfDoom pony, out float pony_growth))
                {
                    // The pony share applies on every matched hit, and players receive only the
                    // Pvp fraction of it.
                    hit.m_damage.m_lightning += taken * pony.ShareOf(pony_growth) * (pvp ? pony.Pvp : 1f);
                    PonyHits++;
                }

                // ---- charge -> lightning: his next strike, once.
                if (Charge <= 0f || hit.m_ranged || MelbelioSassbreaker.Striking || !Foe(player, __instance)) return;
                if (Piece<ShortAndStout>(player, "short_and_stout", 1, out ShortAndStout rule) == null) return;
                hit.m_damage.m_lightning += _charge * (pvp ? rule.Pvp : 1f);
                // Spent in one go, so only this strike carries it.
                _charge = 0f; _chargeUntil = 0f;
                ChargedSwings++;
                for (int i = 0; i < 3; i++)
                    Look(rule.Strike, __instance.GetCenterPoint() + UnityEngine.Random.insideUnitSphere * 0.4f,
                        1.2f, Hue(i * 2), rule.Glow, FxNear.Push);
                OdinsTwinBlades.Show("sfx_weapons_lightning_impact", __instance.GetCenterPoint());
            }
            catch (Exception ex) { LegendKit.Warn("the ponies of doom tripped", ex); }
        }

        /// <summary>
        /// Prefix on damage arriving at the local player, before it is applied. Hits he deals
        /// himself are ignored.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static void Stood(Character __instance, HitData hit)
        {
            Player player = Player.m_localPlayer;
            if (__instance == null || hit == null || player == null || __instance != player || player.IsDead()) return;
            Character attacker = hit.GetAttacker();
            if (attacker == player) return;
            // Measured before the trim, but Brace is given the total after it: with a cut of 0.3,
            // 100 damage charges as 70.
            float taken = hit.GetTotalDamage();
            try
            {
                // Look at Me: their whole takes are trimmed until it
                // wears off.
                if (attacker != null && Time.time < _tauntUntil && _tauntCut > 0f
                    && Taunted.Contains(attacker) && taken > 0f)
                    hit.ApplyModifier(Mathf.Clamp01(1f - _tauntCut));

                // Short and Stout: guarded push and stagger, and the hit
                // goes into his charge.
                ItemDrop.ItemData item = Piece<ShortAndStout>(player, "short_and_stout", 1, out ShortAndStout rule);
                if (item == null) return;
                // StaggerOf 0.4 keeps 0.6 of the stagger and push. The clamp keeps the factor
                // between 0 and 1.
                float keep = Mathf.Clamp01(1f - rule.StaggerOf(Growth(item)));
                hit.m_staggerMultiplier *= keep;
                hit.m_pushForce *= keep;
                if (taken > 0f) Brace(player, hit.GetTotalDamage());
            }
            catch (Exception ex) { LegendKit.Warn("short and stout wobbled", ex); }
        }

        /// <summary>
        /// Records whether this block counts as timed: the shield, or the weapon when no left item
        /// is held, must have a timed-block bonus above 1, and the block timer must not be -1 and
        /// must be under ParryWindow. The answer reaches the postfix through __state.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), "BlockAttack", typeof(HitData), typeof(Character))]
        private static void Braced(Humanoid __instance, out bool __state)
        {
            __state = false;
            if (!(__instance is Player player) || player != Player.m_localPlayer
                || BlockTimer == null || LeftItem == null) return;
            ItemDrop.ItemData shield = LeftItem(player) ?? player.GetCurrentWeapon();
            float timer = BlockTimer(player);
            __state = shield?.m_shared != null && shield.m_shared.m_timedBlockBonus > 1f
                && timer != -1f && timer < ParryWindow;
        }

        /// <summary>
        /// Fires the ring only when the block was timed and BlockAttack returned true.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), "BlockAttack", typeof(HitData), typeof(Character))]
        private static void Parried(Humanoid __instance, bool __result, bool __state)
        {
            if (!__state || !__result) return;
            if (!(__instance is Player player) || player != Player.m_localPlayer) return;
            try { Pulse(player); }
            catch (Exception ex) { LegendKit.Warn("the sassy mantle could not be bothered", ex); }
        }

        /// <summary>
        /// Death calms the running state but keeps cooldowns.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "OnDeath", new Type[] { })]
        private static void Fallen(Player __instance)
        {
            if (__instance != null && __instance == Player.m_localPlayer) Calm();
        }

        /// <summary>
        /// Teardown of the local player also zeroes the cooldowns, so the next session starts
        /// ready.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "OnDestroy")]
        private static void Leaving(Player __instance)
        {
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
        /// Zeroes all four cooldowns and nothing else.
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
