/*
 * Harmony patches that turn ordinary spear play by the local player into three powers, each gated
 * by the held item's legend state and by LegendWaking.Opens(item, 3). A postfix on
 * Character.Damage counts distinct melee attacks that land and starts the Thunder coroutine when
 * enough fall inside the rule's window. A postfix on Humanoid.StartAttack starts the Charge dash
 * when a primary attack begins while running, and Storm is called from outside to decide how many
 * spears an airborne throw releases. All state is static and shared: per-power ready times, the
 * stab timestamps, and the _striking flag that Hit raises so its own damage is not counted as a
 * stab.
 */
#nullable disable

using System.Collections;
using System.Collections.Generic;
using HarmonyLib;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class OdinsGungnirCombos
    {
        /// <summary>
        /// Grace added to the rule's Window when deciding whether the chain has lapsed; stabs more
        /// than 0.6 + Window seconds apart start a new chain.
        /// </summary>
        private const float StabWindow = 0.6f;

        /// <summary>
        /// Timestamps of counted stabs in order; only the first _stabCount entries are meaningful.
        /// </summary>
        private static readonly float[] Stabs = new float[8];

        private static int _stabCount;

        /// <summary>
        /// Attack object of the last counted stab, so one swing that damages several targets counts
        /// once.
        /// </summary>
        private static Attack _lastStab;

        /// <summary>
        /// Game time before which thunder cannot fire again; zero means ready, as for the two
        /// fields below.
        /// </summary>
        private static float _thunderReady;

        private static float _chargeReady;

        private static float _stormReady;

        /// <summary>
        /// True only while Hit is inside Character.Damage, so Landed ignores the damage this class
        /// deals itself.
        /// </summary>
        private static bool _striking;

        /// <summary>
        /// Reads Humanoid.m_currentAttack; when this is null Landed gets no attack and counts every
        /// landed hit separately.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack = SafeAccess.FieldRef<Humanoid, Attack>("m_currentAttack");

        private static Legend Held(Player player, out ItemDrop.ItemData item)
        {
            // Returns the current weapon's legend, or null with item null when there is no player
            // or weapon.
            item = player != null ? player.GetCurrentWeapon() : null;
            return item == null ? null : SupporterLegendaries.Of(item);
        }

        internal static int Storm(Character owner, ItemDrop.ItemData item)
        {
            Player player = owner as Player;
            // Only the local, airborne player can loose a storm, and only once _stormReady has
            // passed; any refusal returns 0 spears.
            if (player == null || player != Player.m_localPlayer || item == null || player.IsOnGround() || UnityEngine.Time.time < _stormReady)
            {
                return 0;
            }

            HuginsStorm rule = LegendLibrary.StateOf<HuginsStorm>(SupporterLegendaries.Of(item), "hugins_storm");
            if (rule == null || !LegendWaking.Opens(item, 3))
            {
                return 0;
            }

            // The cooldown is armed before the effects, so the caller receives a non-zero count at
            // most once per cooldown.
            _stormReady = UnityEngine.Time.time + rule.Cooldown;
            UnityEngine.GameObject flare = LegendFx.Show(rule.Look, player.GetCenterPoint() + UnityEngine.Vector3.up * 0.6f, UnityEngine.Quaternion.identity, 1.2f, 2f, FxNear.Hand);
            if (flare != null)
            {
                LegendKit.Drench(flare, rule.Tint, 2.6f);
            }

            OdinsTwinBlades.Show(rule.Sound, player.GetCenterPoint());
            LegendKit.Say(player, "legend_odins_gungnir_storm_loosed");
            return rule.Spears;
        }

        internal static float StormAngle(ItemDrop.ItemData item)
        {
            HuginsStorm rule = item == null ? null : LegendLibrary.StateOf<HuginsStorm>(SupporterLegendaries.Of(item), "hugins_storm");
            return rule == null ? 14f : rule.Angle;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "Damage")]
        private static void Landed(Character __instance, HitData hit)
        {
            Player player = Player.m_localPlayer;
            // Skips hits this class deals, hits on the local player, ranged hits, hits during
            // ReturningThrow's strike, and any hit GameAccess.ByLocal does not attribute to the
            // local player.
            if (_striking || __instance == null || hit == null || player == null || __instance == player || hit.m_ranged || ReturningThrow.Striking || !GameAccess.ByLocal(hit, player))
            {
                return;
            }

            ItemDrop.ItemData item;
            AllfatherThunder rule = LegendLibrary.StateOf<AllfatherThunder>(Held(player, out item), "allfather_thunder");
            if (rule == null || !LegendWaking.Opens(item, 3))
            {
                return;
            }

            Attack now = CurrentAttack != null ? CurrentAttack.Invoke(player) : null;
            if (now != null && now == _lastStab)
            {
                return;
            }

            _lastStab = now;
            float at = UnityEngine.Time.time;
            // A lapse longer than StabWindow + Window since the last stab starts a fresh chain;
            // with Window 2 that is 2.6 s.
            if (_stabCount > 0 && at - Stabs[_stabCount - 1] > StabWindow + rule.Window)
            {
                _stabCount = 0;
            }

            // When all 8 slots are used the buffer restarts from empty rather than shifting.
            if (_stabCount >= Stabs.Length)
            {
                _stabCount = 0;
            }

            Stabs[_stabCount++] = at;
            if (_stabCount < rule.Chain)
            {
                return;
            }

            // Compares now with the oldest of the last Chain stabs: with Chain 3, Window 2 and
            // stabs at 0, 1.5 and 2.5 s the span is 2.5 and nothing fires, but a fourth stab at
            // 3.0 compares with 1.5 and fires.
            float first = Stabs[_stabCount - rule.Chain];
            // On cooldown the stabs are kept rather than cleared, so they still count once the
            // cooldown ends.
            if (at - first > rule.Window || at < _thunderReady)
            {
                return;
            }

            _stabCount = 0;
            _thunderReady = at + rule.Cooldown;
            Supporters.Run(Thunder(player, item, rule));
        }

        private static IEnumerator Thunder(Player player, ItemDrop.ItemData item, AllfatherThunder rule)
        {
            // Direction and origin are taken once, so the strikes march along the line faced when
            // the chain completed even if the player turns or moves.
            UnityEngine.Vector3 ahead = JarlPowers.Flat(player.transform.forward, UnityEngine.Vector3.forward);
            UnityEngine.Vector3 start = player.transform.position;
            LegendKit.Say(player, "legend_odins_gungnir_thunder_loosed");
            for (int hit = 1; hit <= rule.Strikes; hit++)
            {
                if (player == null || player.IsDead())
                {
                    yield break;
                }

                // Strike n lands Gap × n metres ahead, snapped to ground height when the zone
                // system exists.
                UnityEngine.Vector3 at = start + ahead * (rule.Gap * hit);
                if (ZoneSystem.instance != null)
                {
                    at.y = ZoneSystem.instance.GetGroundHeight(at);
                }

                UnityEngine.GameObject flare = LegendFx.Show(rule.Look, at, UnityEngine.Quaternion.identity, 1.3f, 2f, FxNear.Push);
                if (flare != null)
                {
                    LegendKit.Drench(flare, rule.Tint, 3f);
                }

                OdinsTwinBlades.Show(rule.Sound, at);
                if (GameCamera.instance != null)
                {
                    GameCamera.instance.AddShake(at, 25f, 1.2f, false);
                }

                Blast(player, item, at, rule.Radius, rule.Share, rule.Push, HitData.DamageType.Lightning);
                // 0.14 s between bolts; the loop stops early if the player dies or is destroyed.
                yield return new UnityEngine.WaitForSeconds(0.14f);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static void Lunged(Humanoid __instance, bool __result, bool secondaryAttack)
        {
            // Fires only when StartAttack reported success, for a primary attack by the running
            // local player, off cooldown.
            if (!__result || secondaryAttack || !(__instance is Player player) || player != Player.m_localPlayer || !player.IsRunning() || UnityEngine.Time.time < _chargeReady)
            {
                return;
            }

            ItemDrop.ItemData item;
            SleipnirCharge rule = LegendLibrary.StateOf<SleipnirCharge>(Held(player, out item), "sleipnir_charge");
            if (rule == null || !LegendWaking.Opens(item, 3))
            {
                return;
            }

            _chargeReady = UnityEngine.Time.time + rule.Cooldown;
            Supporters.Run(Charge(player, item, rule));
        }

        private static IEnumerator Charge(Player player, ItemDrop.ItemData item, SleipnirCharge rule)
        {
            UnityEngine.Vector3 dir = JarlPowers.Flat(player.transform.forward, UnityEngine.Vector3.forward);
            UnityEngine.Vector3 at = player.transform.position;
            float reach = rule.Reach;
            // A sphere cast of radius 0.4 from 1 m above the feet shortens the dash to stop 0.5 m
            // before the first solid hit, never below 0.
            if (UnityEngine.Physics.SphereCast(at + UnityEngine.Vector3.up * 1f, 0.4f, dir, out UnityEngine.RaycastHit ahead, rule.Reach, UnityEngine.LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain"), UnityEngine.QueryTriggerInteraction.Ignore))
            {
                reach = UnityEngine.Mathf.Max(0f, ahead.distance - 0.5f);
            }

            OdinsTwinBlades.Show(rule.Sound, player.GetCenterPoint());
            LegendKit.Say(player, "legend_odins_gungnir_charge_loosed");
            HashSet<Character> struck = new HashSet<Character>();
            float went = 0f;
            float lookAt = 0f;
            while (went < reach && player != null && !player.IsDead())
            {
                // Speed is reach divided by Time floored at 0.05, so a shortened dash still lasts
                // about Time seconds; each step is capped at the distance left.
                float step = UnityEngine.Mathf.Min(reach - went, reach / UnityEngine.Mathf.Max(0.05f, rule.Time) * UnityEngine.Time.deltaTime);
                UnityEngine.Vector3 next = player.transform.position + dir * step;
                if (ZoneSystem.instance != null)
                {
                    // Raises the player to ground height if the step would sink below it, never
                    // lowers them.
                    next.y = UnityEngine.Mathf.Max(next.y, ZoneSystem.instance.GetGroundHeight(next));
                }

                player.transform.position = next;
                went += step;
                // Drops a flare at the start and then every 1.5 m travelled.
                if (went >= lookAt)
                {
                    lookAt = went + 1.5f;
                    UnityEngine.GameObject flare = LegendFx.Show(rule.Look, player.GetCenterPoint(), UnityEngine.Quaternion.LookRotation(dir), 0.8f, 1f, FxNear.Push);
                    if (flare != null)
                    {
                        LegendKit.Drench(flare, rule.Tint, 2.6f);
                    }
                }

                // Each foe within Lane + 0.8 of the player is hit once per dash; the struck set
                // prevents repeats on later frames.
                foreach (Character target in Character.GetAllCharacters())
                {
                    if (target == null || target == player || target.IsDead() || struck.Contains(target) || UnityEngine.Vector3.Distance(target.transform.position, player.transform.position) > rule.Lane + 0.8f || !Foe(player, target))
                    {
                        continue;
                    }

                    struck.Add(target);
                    Hit(player, item, target, rule.Share, rule.Push, HitData.DamageType.Lightning, dir);
                }

                yield return null;
            }
        }

        private static bool Foe(Player player, Character who)
        {
            // Non-player characters are judged by LegendPowers.Foe, players by
            // Api.PowerApi.CanHit.
            return !who.IsPlayer() ? LegendPowers.Foe(player, who) : Api.PowerApi.CanHit(player, who, true);
        }

        private static void Blast(Player player, ItemDrop.ItemData item, UnityEngine.Vector3 at, float radius, float share, float push, HitData.DamageType kind)
        {
            foreach (Character target in Character.GetAllCharacters())
            {
                if (target == null || target == player || target.IsDead() || UnityEngine.Vector3.Distance(target.transform.position, at) > radius || !Foe(player, target))
                {
                    continue;
                }

                // Push is flat and away from the blast centre; a target within 0.1 m of the centre
                // is pushed along the player's facing instead.
                UnityEngine.Vector3 dir = target.transform.position - at;
                dir.y = 0f;
                Hit(player, item, target, share, push, kind, dir.sqrMagnitude < 0.01f ? player.transform.forward : dir.normalized);
            }
        }

        private static void Hit(Player player, ItemDrop.ItemData item, Character who, float share, float push, HitData.DamageType kind, UnityEngine.Vector3 dir)
        {
            // Player targets take half damage and half push.
            bool weaker = who.IsPlayer();
            HitData hit = new HitData();
            hit.m_damage = JarlPowers.Of(kind, OdinsTwinBlades.Roll(player, item, share) * (weaker ? 0.5f : 1f));
            hit.m_pushForce = push * (weaker ? 0.5f : 1f);
            hit.m_staggerMultiplier = 1f;
            hit.m_blockable = true;
            hit.m_dodgeable = true;
            hit.m_hitType = HitData.HitType.PlayerHit;
            hit.m_point = who.GetCenterPoint();
            hit.m_dir = dir;
            hit.m_skill = Skills.SkillType.Spears;
            hit.SetAttacker(player);
            // The flag is cleared in finally so an exception inside Damage cannot leave Landed
            // ignoring every later hit.
            _striking = true;
            try
            {
                who.Damage(hit);
            }
            finally
            {
                _striking = false;
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "OnDestroy")]
        private static void Leaving(Player __instance)
        {
            // Clears counters and cooldowns when the local player is destroyed so a new character
            // starts with all powers ready; Stabs keeps old values, but _stabCount 0 hides them.
            if (__instance != null && __instance == Player.m_localPlayer)
            {
                _stabCount = 0;
                _lastStab = null;
                _thunderReady = 0f;
                _chargeReady = 0f;
                _stormReady = 0f;
            }
        }
    }
}
