using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Practice at the game's training dummies with a skill ceiling: once a skill reaches the
    /// ceiling, practice raises it no further. A run of hits on a dummy shows its damage per
    /// second above the dummy and a summary once it pauses. Practice tires: the more raises
    /// earned lately, the less each one counts, and time wears the fatigue back off.
    /// Companions sparring against a dummy get the same ceiling and the same fatigue.
    /// Off until a ceiling is set.
    /// </summary>
    [HarmonyPatch]
    internal static class TrainingYard
    {
        internal static Synced<int> SkillCap;
        internal static bool On { get { return SkillCap != null && SkillCap.Value > 0; } }

        // What a raise from practice is multiplied by, between one and five.
        internal static Synced<float> XpMultiplier;
        private static float Multiplier
        {
            // Out-of-range settings are clamped, so 0.5 counts as 1 and 9 as 5.
            get { return XpMultiplier != null ? Mathf.Clamp(XpMultiplier.Value, 1f, 5f) : 1f; }
        }

        private const float RestPerPoint = 6f;
        private const float TiredAt = 30f;
        private const float LowestFreshness = 0.25f;

        private static int Cap
        {
            // Clamped to 0 through 100; 0 leaves the whole yard off.
            get { return Mathf.Clamp(SkillCap != null ? SkillCap.Value : 0, 0, 100); }
        }

        internal static bool IsDummy(Character character)
        {
            return character != null && character.GetFaction() == Character.Faction.TrainingDummy;
        }

        // ---- the dummy shows what it is worth ---------------------------------------------------

        // Every hit on a character goes through Character.Damage, so a hit by the local player on
        // a dummy is counted here, along with the skill it trains.
        private static int _hitFrame = -1;
        private static Skills.SkillType _hitSkill;

        private static float _streakStart = -1f;
        private static float _streakLast, _streakDamage;
        private static int _streakHits;
        private static float _bestHit;
        private static float _nextShow;

        [HarmonyPrefix, HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static void DummyStruck(Character __instance, HitData hit)
        {
            if (!On || hit == null || !IsDummy(__instance)) return;
            try
            {
                var player = Player.m_localPlayer;
                if (player == null || !GameAccess.ByLocal(hit, player)) return;
                // The frame stamp ties a skill raise to the hit of this very frame in Train.
                _hitFrame = Time.frameCount;
                _hitSkill = hit.m_skill;
                Count(__instance, hit.GetTotalDamage());
            }
            catch (Exception error) { Plugin.Detail("Training yard: a dummy hit was left to the game (" + error.Message + ")."); }
        }

        // A run of hits shows its damage per second at most every three quarters of a second, and
        // a pause of a few seconds ends the run.
        private static void Count(Character dummy, float damage)
        {
            if (damage <= 0f) return;
            float now = Time.time;
            // A negative start means no run is going, so this hit begins a new one.
            if (_streakStart < 0f) { _streakStart = now; _streakDamage = 0f; _streakHits = 0; _bestHit = 0f; }
            _streakLast = now;
            _streakDamage += damage;
            _streakHits++;
            _bestHit = Mathf.Max(_bestHit, damage);
            if (now < _nextShow || DamageText.instance == null) return;
            _nextShow = now + 0.75f;
            // At least one second is divided by, so two hits of 40 in total within 0.3 seconds
            // show 40, not 133.
            float held = Mathf.Max(1f, now - _streakStart);
            DamageText.instance.ShowText(DamageText.TextType.Bonus, dummy.GetTopPoint() + Vector3.up * 0.4f,
                Loc.T("skills_yard_dps", Mathf.RoundToInt(_streakDamage / held)), true);
        }

        private static void EndStreak(Player player)
        {
            // Runs of fewer than three hits end without a summary.
            if (_streakHits >= 3)
            {
                float held = Mathf.Max(1f, _streakLast - _streakStart);
                player.Message(MessageHud.MessageType.TopLeft,
                    Loc.Plural("skills_yard_summary", _streakHits, Mathf.RoundToInt(_streakDamage),
                        Mathf.RoundToInt(_streakDamage / held), Mathf.RoundToInt(_bestHit)), 0, null);
            }
            _streakStart = -1f;
        }

        // ---- which raises count -----------------------------------------------------------------

        // Set while the game handles the local player's arrow in an archery target, or the local
        // player blocking a dummy's swing.
        private static bool _inTarget;
        private static bool _inBlock;

        [HarmonyPrefix, HarmonyPatch(typeof(ArcheryTarget), "OnProjectileHit")]
        private static void TargetStruck(Character owner)
        {
            // Set on every call and cleared by the finalizer, even if the game's method throws.
            _inTarget = On && owner != null && owner == Player.m_localPlayer;
        }

        [HarmonyFinalizer, HarmonyPatch(typeof(ArcheryTarget), "OnProjectileHit")]
        private static Exception TargetDone(Exception __exception)
        {
            _inTarget = false;
            return __exception;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        private static void DummySwung(Humanoid __instance, Character attacker)
        {
            _inBlock = On && __instance != null && __instance == Player.m_localPlayer && IsDummy(attacker);
        }

        [HarmonyFinalizer, HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        private static Exception BlockDone(Exception __exception)
        {
            _inBlock = false;
            return __exception;
        }

        // ---- the practitioner's own fatigue -----------------------------------------------------

        // Raises from practice are at least this far apart, blocks aside.
        private static float _lastReward = -10f;
        private const float RewardGap = 0.3f;

        // A practitioner who has neither moved nor looked around for a minute earns nothing.
        private static float _lastActive;
        private const float IdleLimit = 60f;

        private const float StreakGap = 6f;
        private static Vector3 _lastPos;
        private static Vector3 _lastLook;
        private static float _nextLook;
        private static bool _told;
        private static float _fatigue;
        private static float _fatigueAt;

        // Twice a second: notes whether the practitioner moved or turned, and ends a run of hits
        // that has paused.
        internal static void Tick()
        {
            if (!On) return;
            var player = Player.m_localPlayer;
            if (player == null || Time.time < _nextLook) return;
            _nextLook = Time.time + 0.5f;
            try
            {
                Vector3 position = player.transform.position, look = player.GetLookDir();
                // Moving more than 0.3 units (0.09 squared) or turning more than five degrees
                // counts as activity.
                if ((position - _lastPos).sqrMagnitude > 0.09f || Vector3.Angle(look, _lastLook) > 5f)
                { _lastActive = Time.time; _lastPos = position; _lastLook = look; }
                // A run with nothing for a few seconds has ended: the summary is said once, and the
                // next hit starts a fresh run.
                if (_streakStart >= 0f && Time.time - _streakLast > StreakGap) EndStreak(player);
            }
            catch (Exception error) { Plugin.Detail("Training yard: the tick stumbled (" + error.Message + ")."); }
        }

        private static bool Awake() { return Time.time - _lastActive <= IdleLimit; }

        // Fatigue wears off by one point every few seconds; each point lowers what a raise is
        // worth, down to a quarter at the least.
        private static float Freshness()
        {
            float now = Time.time;
            _fatigue = Mathf.Max(0f, _fatigue - (now - _fatigueAt) / RestPerPoint);
            _fatigueAt = now;
            // 30 fatigue gives half worth and 90 or more gives the floor of a quarter; at six
            // seconds per point, 30 points wear off in three minutes.
            return Mathf.Max(LowestFreshness, 1f / (1f + _fatigue / TiredAt));
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Player), nameof(Player.RaiseSkill))]
        private static bool Train(Player __instance, Skills.SkillType skill, ref float value)
        {
            if (!On || __instance == null || !ReferenceEquals(__instance, Player.m_localPlayer) || skill == Skills.SkillType.None) return true;
            // Only raises from practice count: an arrow in an archery target, a block of a dummy's
            // swing, or the skill of a hit on a dummy in this same frame.
            bool counts = _inTarget
                       || (_inBlock && skill == Skills.SkillType.Blocking)
                       || (_hitFrame == Time.frameCount && skill == _hitSkill);
            if (!counts) return true;
            try
            {
                // At the ceiling the raise is cancelled, and the notice is shown only once per
                // session.
                if (__instance.GetSkills().GetSkillLevel(skill) >= Cap)
                {
                    Tell(__instance);
                    return false;
                }
                if (!Awake()) return false;
                float now = Time.time;
                // Blocks are exempt from the gap, since they can come faster than this.
                if (now - _lastReward < RewardGap && !_inBlock) return false;
                _lastReward = now;

                // Multiplier 2 with freshness 0.5 leaves the raise as it was.
                value = value * (Multiplier * Freshness());
                // Fatigue grows by one for every raise that is allowed, whatever its size.
                _fatigue++;
                return true;
            }
            catch (Exception error) { Plugin.Detail("Training yard: a skill raise was left to the game (" + error.Message + ")."); }
            return true;
        }

        private static void Tell(Player player)
        {
            if (_told) return;
            _told = true;
            player.Message(MessageHud.MessageType.Center, Loc.T("skills_yard_capped", Cap), 0, null);
        }

        // ---- companions sparring ----------------------------------------------------------------

        private static readonly Dictionary<ZDOID, float> CompanionFatigue = new Dictionary<ZDOID, float>();
        private static readonly Dictionary<ZDOID, float> CompanionFatigueAt = new Dictionary<ZDOID, float>();

        // What a companion earns against a dummy: nothing once its level is at the ceiling's share
        // of the companion maximum, otherwise at most five, halved, and lowered by its own fatigue.
        internal static float Spar(Character companion, Character victim, float xp)
        {
            if (!On || !IsDummy(victim) || companion == null || xp <= 0f) return xp;
            try
            {
                // With a companion maximum of 50 and a ceiling of 40, the limit is level 20; it is
                // never below 1.
                int most = Mathf.Max(1, Mathf.CeilToInt(CompanionLevels.MaxLevel * Cap / 100f));
                if (CompanionLevels.Level(companion) >= most) return 0f;

                ZDOID id = companion.GetZDOID();
                float now = Time.time;
                // A companion not yet seen starts with no fatigue.
                float fatigue; CompanionFatigue.TryGetValue(id, out fatigue);
                float at;
                CompanionFatigueAt.TryGetValue(id, out at);
                fatigue = Mathf.Max(0f, fatigue - (now - at) / RestPerPoint);
                float work = Mathf.Max(LowestFreshness, 1f / (1f + fatigue / TiredAt));

                CompanionFatigue[id] = fatigue + 1f;
                CompanionFatigueAt[id] = now;
                // Past 64 companions both maps are cleared together, so every companion starts
                // fresh again.
                if (CompanionFatigue.Count > 64) { CompanionFatigue.Clear(); CompanionFatigueAt.Clear(); }

                // xp 8 at half worth gives 5 × 0.5 × 0.5 = 1.25.
                return Mathf.Min(xp, 5f) * 0.5f * work;
            }
            catch (Exception error) { Plugin.Detail("Training yard: a sparring companion was left alone (" + error.Message + ")."); return 0f; }
        }
    }
}
