using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// A tamed mount that fights for its rider, and per-beast perks.
    /// </summary>
    /// <remarks>
    /// While ridden, the mount bites the nearest enemy in front of it, or
    /// what last struck you. After the ride it keeps guarding for a while,
    /// setting its AI on what last struck you. While guarding, its urge to
    /// flee at low health is switched off, and put back when it stops.
    /// </remarks>
    [HarmonyPatch]
    internal static class MountGuard
    {
        /// <summary>Whether a mount fights what attacks its rider.</summary>
        internal static Synced<bool> FightBack;

        /// <summary>Whether the per-beast perks are on.</summary>
        internal static Synced<bool> Perks;

        /// <summary>
        /// Bite cooldown in seconds, stamina cost per bite, and the least dot product with the
        /// mount's forward for in front. 0.5 is a 60° half-cone.
        /// </summary>
        private const float BiteEvery = 1.6f;
        private const float BiteCost = 6f;
        private const float Cone = 0.5f;
        /// <summary>
        /// Guard lasts 30 s after the ride, up to 25 m. The last attacker is remembered for 4 s.
        /// </summary>
        private const float GuardFor = 30f;
        private const float GuardReach = 25f;
        private const float FoeMemory = 4f;
        /// <summary>
        /// A wolf heals 20% of the damage it deals. A heavy hide lets 90% of a blow through.
        /// </summary>
        private const float FeedShare = 0.2f;
        private const float HideShare = 0.9f;

        private static Character _foe;

        /// <summary>How far the alert range of a saddled mount following you is raised to.</summary>
        internal const float FollowLeash = 20f;

        /// <summary>Whether the fighting rules are running at all.</summary>
        /// <remarks>Off with the whole mod, so a server with Mounts turned off touches nothing here.</remarks>
        internal static bool FightsBack
        {
            get { return Mounts.Enabled && FightBack != null && FightBack.Value; }
        }

        /// <summary>Whether the per-beast perks are running at all.</summary>
        internal static bool HasPerks
        {
            get { return Mounts.Enabled && Perks != null && Perks.Value; }
        }

        /// <summary>
        /// Every frame for a mount: bites while ridden, guards for a while after.
        /// </summary>
        internal static void Tick(Rideable rideable, Player player, bool mine, float dt)
        {
            if (!FightsBack)
            {
                // With the feature off, a guard still running is ended so fleeing is restored.
                Calm(rideable);
                return;
            }

            if (mine)
            {
                // Riding keeps pushing GuardUntil forward, so the 30 s count only starts once you
                // get off.
                rideable.Guarding = true;
                rideable.GuardUntil = Time.time + GuardFor;
                Brave(rideable);
                Bite(rideable, player);
                return;
            }

            if (!rideable.Guarding)
            {
                return;
            }

            // The guard runs out, or the mount is no longer ours to steer, or dead.
            if (Time.time > rideable.GuardUntil || !rideable.View.IsOwner() || rideable.Body.IsDead())
            {
                Calm(rideable);
                return;
            }

            Brave(rideable);

            Character target = Foe(player);
            if (target == null || Vector3.Distance(target.transform.position, rideable.Body.transform.position) > GuardReach)
            {
                return;
            }

            // Only when the AI has no target of its own.
            MonsterAI monster = rideable.Body.GetComponent<MonsterAI>();
            // The AI is given your attacker only when it has no target of its own and sees the
            // attacker as an enemy.
            if (monster != null && TargetOf != null && TargetOf(monster) == null && BaseAI.IsEnemy(rideable.Body, target))
            {
                TargetOf(monster) = target;
                monster.Alert();
            }
        }

        /// <summary>Switches off the mount's fleeing at low health, remembering the value.</summary>
        private static void Brave(Rideable rideable)
        {
            MonsterAI monster = rideable.Body.GetComponent<MonsterAI>();
            // A flee value of 0 is never stored. A second call while already brave keeps the first
            // saved value.
            if (monster == null || monster.m_fleeIfLowHealth <= 0f)
            {
                return;
            }

            rideable.Flee = monster.m_fleeIfLowHealth;
            monster.m_fleeIfLowHealth = 0f;
        }

        /// <summary>Ends the guard and puts the mount's fleeing back.</summary>
        private static void Calm(Rideable rideable)
        {
            // Only a running guard is ended, so a saved flee value is not overwritten by a mount
            // that never guarded.
            if (!rideable.Guarding)
            {
                return;
            }

            rideable.Guarding = false;
            MonsterAI monster = rideable.Body != null ? rideable.Body.GetComponent<MonsterAI>() : null;
            if (monster != null && rideable.Flee > 0f)
            {
                monster.m_fleeIfLowHealth = rideable.Flee;
            }

            rideable.Flee = 0f;
        }

        /// <summary>What last struck you, while it is recent and alive and so are you.</summary>
        private static Character Foe(Player player)
        {
            // Forgotten after FoeMemory (4 s), or once either side is dead.
            if (_foe == null || Time.time - _foeAt > FoeMemory || _foe.IsDead() || player == null || player.IsDead())
            {
                return null;
            }

            return _foe;
        }

        /// <summary>
        /// The ridden mount's bite: at what last struck you if it is in front
        /// and in reach, else at the nearest enemy that is.
        /// </summary>
        private static void Bite(Rideable rideable, Player player)
        {
            Humanoid beast = rideable.Body as Humanoid;
            // Only the owner bites, and never mid-attack, swimming or on cooldown.
            if (beast == null || !rideable.View.IsOwner() || beast.IsDead() || beast.InAttack() || beast.IsSwimming() || Time.time < rideable.NextBite)
            {
                return;
            }

            ItemDrop.ItemData fangs = Mounts.Fangs(beast);
            if (fangs?.m_shared?.m_attack == null)
            {
                return;
            }

            // Reach grows with the mount's size but never below its base range. The beast's radius
            // is added on top.
            float reach = fangs.m_shared.m_attack.m_attackRange * Mathf.Max(1f, rideable.Size) + beast.GetRadius();
            Character target = Foe(player);
            if (target != null && !InFront(beast, target, reach))
            {
                target = null;
            }

            if (target == null)
            {
                Near.Clear();
                // Searched 2 m beyond reach so large targets are found. InFront then subtracts
                // their radius.
                Character.GetCharactersInRange(beast.transform.position, reach + 2f, Near);
                float nearest = float.MaxValue;
                foreach (Character other in Near)
                {
                    if (other == null || other == beast || other == player || other.IsDead() || !BaseAI.IsEnemy(beast, other) || !InFront(beast, other, reach))
                    {
                        continue;
                    }

                    float distance = Vector3.Distance(beast.transform.position, other.transform.position);
                    if (distance < nearest)
                    {
                        nearest = distance;
                        target = other;
                    }
                }

                // Cleared afterwards too, so the shared list holds no characters between frames.
                Near.Clear();
            }

            // Stamina is checked after the target is chosen, so no bite happens without enough for
            // its full cost.
            if (target == null || rideable.Saddle.GetStamina() < BiteCost)
            {
                return;
            }

            Vector3 look = target.transform.position - beast.transform.position;
            look.y = 0f;
            if (look.sqrMagnitude > 0.01f)
            {
                beast.SetLookDir(look.normalized, 0f);
            }

            // Cost and cooldown are taken only when the attack actually starts.
            if (beast.StartAttack(target, false))
            {
                fangs.m_lastAttackTime = Time.time;
                Mounts.Tire(rideable, BiteCost);
                rideable.NextBite = Time.time + BiteEvery;
            }
        }

        /// <summary>Whether another character is within reach and in front of the beast, or right against it.</summary>
        private static bool InFront(Character beast, Character other, float reach)
        {
            Vector3 offset = other.transform.position - beast.transform.position;
            offset.y = 0f;
            float gap = offset.magnitude - other.GetRadius();
            if (gap > reach)
            {
                return false;
            }

            // Within 0.5 m counts whatever the angle, so a foe at the flank still gets bitten.
            return gap < 0.5f || Vector3.Dot(beast.transform.forward, offset.normalized) >= Cone;
        }

        private static readonly AccessTools.FieldRef<MonsterAI, Character> TargetOf = SafeAccess.FieldRef<MonsterAI, Character>("m_targetCreature");

        private static readonly List<Character> Near = new List<Character>();

        private static float _foeAt = -100f;

        /// <summary>
        /// The saddled tame mount a character is, or null.
        /// </summary>
        private static Rideable Mount(Character character)
        {
            if (character == null || character is Player || !character.IsTamed())
            {
                return null;
            }

            Tameable tame = character.GetComponent<Tameable>();
            if (!Mounts.Saddled(tame))
            {
                return null;
            }

            return Mounts.Find(tame);
        }

        /// <summary>Remembers what struck you, and applies the mounts' perks to blows they take and deal.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static void Struck(Character __instance, HitData hit)
        {
            if (hit == null || __instance == null)
            {
                return;
            }

            Character attacker = hit.GetAttacker();
            // Only blows to the local player from untamed non-players are remembered, so a
            // friendly hit never sets the foe.
            if (__instance == Player.m_localPlayer && attacker != null && attacker != __instance && !attacker.IsPlayer() && !attacker.IsTamed())
            {
                _foe = attacker;
                _foeAt = Time.time;
            }

            if (!HasPerks)
            {
                return;
            }

            // The owner's copy only.
            ZNetView view = __instance.GetComponent<ZNetView>();
            // Perks change the hit only on the owner's copy, where the damage takes effect, so it
            // is never applied twice.
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }

            Rideable struck = Mount(__instance);
            if (struck != null)
            {
                // A heavy beast's hide softens the blow.
                if (struck.Kind.Heavy)
                {
                    hit.ApplyModifier(MountGuard.HideShare);
                }
            }

            Rideable mount = Mount(attacker);
            // Deal perks need the attacker to be a saddled tame mount and the victim still alive.
            if (mount == null || __instance.IsDead())
            {
                return;
            }

            switch (mount.Kind.Creature)
            {
                case "Wolf":
                    {
                        // A share of the bite heals the wolf; under half a
                        // point is left alone.
                        float feed = hit.GetTotalDamage() * MountGuard.FeedShare;
                        if (feed > 0.5f)
                        {
                            attacker.Heal(feed, true);
                        }
                        break;
                    }

                case "Boar":
                    // A charging boar pushes and staggers harder.
                    if (attacker.IsRunning())
                    {
                        hit.m_pushForce *= 2.5f;
                        hit.m_staggerMultiplier *= 1.5f;
                    }
                    break;

                case "Troll":
                    // A troll's blow staggers twice as much.
                    hit.m_staggerMultiplier *= 2f;
                    break;
            }
        }

        /// <summary>
        /// The mount's perk line for its panel, or empty.
        /// </summary>
        internal static string Trait(Rideable rideable)
        {
            if (!HasPerks || rideable == null || rideable.Kind == null)
            {
                return "";
            }

            string key = TraitKey(rideable.Kind);
            return key == null ? "" : "\n" + Loc.T(key);
        }

        /// <summary>The text key of a mount's perk, or null when it has none.</summary>
        private static string TraitKey(MountKind kind)
        {
            switch (kind.Creature)
            {
                case "Wolf":
                    return "mount_trait_wolf";
                case "Boar":
                    return "mount_trait_boar";
                case "Deer":
                    return "mount_trait_deer";
                case "Troll":
                    return "mount_trait_troll";
                default:
                    // A heavy beast with no named perk shows the hide perk.
                    return kind.Heavy ? "mount_trait_hide" : null;
            }
        }

        /// <summary>The deer's jumps cost half the stamina.</summary>
        internal static float JumpCost(Rideable rideable, float cost)
        {
            return HasPerks && rideable != null && rideable.Kind != null && rideable.Kind.Creature == "Deer" ? cost * 0.5f : cost;
        }

        /// <summary>
        /// The alert range for a saddled mount following you and not ridden,
        /// raised to the leash.
        /// </summary>
        /// <remarks>A range already at least the leash is left standing.</remarks>
        internal static float Leash(float alertRange, bool following, bool saddled, bool ridden)
        {
            return following && saddled && !ridden && alertRange < FollowLeash ? FollowLeash : alertRange;
        }

        /// <remarks>
        /// Raises a following saddled mount's alert range for the length of
        /// UpdateTarget; the finalizer puts it back, also when UpdateTarget throws.
        /// </remarks>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
        private static void FollowerLeash(MonsterAI __instance, out float __state)
        {
            __state = -1f;
            // A range already at the leash is left alone, and __state stays -1 so the finalizer
            // restores nothing.
            if (!Mounts.Enabled || __instance == null || TameOf == null || __instance.m_alertRange >= FollowLeash)
            {
                return;
            }

            Tameable tame = TameOf(__instance);
            if (tame == null || tame.m_saddle == null || __instance.GetFollowTarget() == null)
            {
                return;
            }

            float leash = Leash(__instance.m_alertRange, true, Mounts.Saddled(tame), tame.HaveRider());
            if (leash > __instance.m_alertRange)
            {
                // The range to restore is saved only when it is raised, so the finalizer returns
                // exactly that value.
                __state = __instance.m_alertRange;
                __instance.m_alertRange = leash;
            }
        }

        /// <remarks>Restores a range the prefix set out, and leaves everything else as it was.</remarks>
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
        private static Exception FollowerLeashBack(MonsterAI __instance, float __state, Exception __exception)
        {
            if (__state >= 0f && __instance != null)
            {
                __instance.m_alertRange = __state;
            }

            // The exception is passed on unchanged; this only restores the range.
            return __exception;
        }

        private static readonly AccessTools.FieldRef<BaseAI, Tameable> TameOf = SafeAccess.FieldRef<BaseAI, Tameable>("m_tamable");
    }
}
