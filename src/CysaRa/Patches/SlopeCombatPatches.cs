/*
 * Turns the local player's melee swing up or down to follow their aim pitch, and shifts a mounted
 * player's swing down and outward. FollowAimPitch runs after the game has chosen the swing
 * direction and builds a pitched direction from the aim. It first asks Lands whether the unchanged
 * swing would already strike a foe. Lands repeats the attack's ray sweep into the shared Hits
 * buffer, and Foe reads each cast's hits nearest first. SaddleLow and SaddleBack bracket
 * DoMeleeAttack: the prefix saves and changes the attack's height and range through _lowered,
 * _height and _range, and the finalizer writes them back.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Patches
{
    // Swing on a slope, and the blow follows the aim.
    //
    // GetMeleeAttackDir only lets the swing rise as far as m_maxYAngle degrees above the horizontal.
    // The Postfix turns the swing towards the player's full aim pitch, up to MaxPitch degrees. The
    // turn is skipped when the swing as the game aimed it already lands on a foe.
    //
    // Only the local player's own attacks are changed, and pickaxe swings are left alone.
    [HarmonyPatch]
    internal static class SlopeCombatPatches
    {
        /// <summary>
        /// Degrees from horizontal that the followed swing may reach; attacks whose own m_maxYAngle
        /// already reaches this are not touched.
        /// </summary>
        internal const float MaxPitch = 45f;
        /// <summary>
        /// Degrees between rays in the Lands sweep; a 90° attack sweeps -45, -41, …, 43, which is
        /// 23 directions.
        /// </summary>
        private const float SweepStep = 4f;

        /// <summary>
        /// Layer masks are built on the first Lands call; 0 means they are not built yet.
        /// </summary>
        private static int _mask;
        private static int _maskTerrain;
        private static int _maskCharacters;

        /// <summary>
        /// The attack whose height and range SaddleLow changed, or null when SaddleBack has nothing
        /// to restore; _height and _range hold its values from before the change.
        /// </summary>
        private static Attack _lowered;
        private static float _height;
        private static float _range;

        [HarmonyPostfix, HarmonyPatch(typeof(Attack), "GetMeleeAttackDir")]
        private static void FollowAimPitch(Attack __instance, Transform originJoint, ref Vector3 attackDir)
        {
            // Any missing config, accessor or joint, or an attack already allowed MaxPitch or
            // more, leaves the game's direction as it is.
            if (Plugin.SlopeCombatHelp == null || !Plugin.SlopeCombatHelp.Value || __instance == null
                || CharacterOf == null || WeaponOf == null || originJoint == null || __instance.m_maxYAngle >= MaxPitch) return;
            Player player = CharacterOf(__instance) as Player;
            // Swings of other players and of creatures are left alone.
            if (player == null || player != Player.m_localPlayer) return;
            ItemDrop.ItemData weapon = WeaponOf(__instance);
            if (weapon == null || weapon.m_shared == null || weapon.m_shared.m_skillType == Skills.SkillType.Pickaxes) return;

            Vector3 flat = player.transform.forward;
            flat.y = 0f;
            // When forward has almost no horizontal part, no heading can be taken from it, so
            // nothing changes.
            if (flat.sqrMagnitude < 0.0001f) return;
            flat.Normalize();
            Vector3 aim = player.GetAimDir(originJoint.position);
            if (aim.sqrMagnitude < 0.0001f) return;
            aim.Normalize();

            // The aim keeps its pitch but takes the body's heading, since only the vertical angle
            // is followed.
            float horizontal = new Vector2(aim.x, aim.z).magnitude;
            Vector3 pitchedAim = (flat * horizontal + Vector3.up * aim.y).normalized;
            // RotateTowards from the flat heading stops at MaxPitch. An aim 60° up gives
            // pitchedAim (0.5 horizontal, 0.866 up), and followed ends 45° up. The magnitude limit
            // of 10 does not matter for two unit vectors.
            Vector3 followed = Vector3.RotateTowards(flat, pitchedAim, Mathf.Deg2Rad * MaxPitch, 10f);
            // A followed direction within 1° of the game's direction changes nothing, and the
            // sweep is not run.
            if (Vector3.Angle(followed, attackDir) < 1f) return;

            // The swing the game aimed already strikes a foe: leave it as it is.
            try
            {
                // A failing sweep counts as no decision, and the game's direction stays.
                if (Lands(__instance, player, originJoint, attackDir)) return;
            }
            catch (Exception) { return; }

            attackDir = followed;
        }

        // While riding, the swing starts lower by the player's height above the ground and reaches
        // further by the mount's radius; SaddleBack puts both values back after the attack.
        [HarmonyPrefix, HarmonyPriority(Priority.High), HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
        private static void SaddleLow(Attack __instance)
        {
            // Cleared first, so an early return never lets SaddleBack restore values saved by an
            // earlier attack.
            _lowered = null;
            if (__instance == null || CharacterOf == null) return;
            Player player = CharacterOf(__instance) as Player;
            if (player == null || !CysaRa.Content.MountsFight.On(player)) return;
            try
            {
                Character mount = (player.GetDoodadController() as Sadle)?.GetCharacter();
                // The mount's radius adds reach, clamped to 0–2.5; no mount gives no extra reach.
                float reach = mount != null ? Mathf.Clamp(mount.GetRadius(), 0f, 2.5f) : 0f;
                Vector3 position = player.transform.position;
                float rise = 0f;
                float ground;
                // Height above solid ground, clamped to 0–3. At y 12.4 over ground at 10.9, rise
                // is 1.5, so the swing starts 1.5 lower.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(position, out ground, 1000))
                    rise = Mathf.Clamp(position.y - ground, 0f, 3f);
                // Under 0.2 of rise and under 0.05 of reach, nothing is changed or saved.
                if (rise < 0.2f && reach < 0.05f) return;

                // The old values are saved before either field is touched, so SaddleBack restores
                // exactly what the game had.
                _lowered = __instance;
                _height = __instance.m_attackHeight;
                _range = __instance.m_attackRange;
                if (rise >= 0.2f) __instance.m_attackHeight -= rise;
                __instance.m_attackRange += reach;
            }
            catch (Exception) { _lowered = null; }
        }

        [HarmonyFinalizer, HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
        private static Exception SaddleBack(Exception __exception)
        {
            // A finalizer runs whether DoMeleeAttack returns or throws, so the changed height and
            // range never outlast the attack.
            if (_lowered != null)
            {
                _lowered.m_attackHeight = _height;
                _lowered.m_attackRange = _range;
                _lowered = null;
            }
            // Returning the received exception leaves the method's outcome as it was; a null
            // result would have suppressed an error.
            return __exception;
        }

        // Sweeps the attack's rays along dir the way the melee attack does and tells whether the
        // first thing struck on any ray is a living foe.
        private static bool Lands(Attack attack, Player player, Transform origin, Vector3 dir)
        {
            if (_mask == 0)
            {
                _mask = LayerMask.GetMask(new[] { "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle" });
                // Same layers as _mask plus terrain, used when the attack hits terrain.
                _maskTerrain = LayerMask.GetMask(new[] { "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle" });
                // Only the character-like layers, for the extra character rays.
                _maskCharacters = LayerMask.GetMask(new[] { "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle" });
            }
            Transform body = player.transform;
            // The sweep starts at the joint, raised by the attack height and moved sideways by the
            // attack offset.
            Vector3 start = origin.position + Vector3.up * attack.m_attackHeight + body.right * attack.m_attackOffset;
            // The direction is taken into the body's frame, so each turn in the sweep is applied
            // relative to the player.
            Vector3 localDir = body.InverseTransformDirection(dir);
            int mask = attack.m_hitTerrain ? _maskTerrain : _mask;
            float halfAngle = attack.m_attackAngle / 2f;
            float range = attack.m_attackRange;
            float width = attack.m_attackRayWidth;
            float charWidth = width + attack.m_attackRayWidthCharExtra;
            // Character rays stop short by their own width, and never go below 0.
            float charRange = Mathf.Max(0f, range - charWidth);
            // Extra character rays exist only with positive extra width or a nonzero first
            // character height. The second one is cast only when its height differs from the
            // first.
            bool charRays = attack.m_attackRayWidthCharExtra > 0f || attack.m_attackHeightChar1 != 0f;
            bool secondCharRay = attack.m_attackHeightChar2 != attack.m_attackHeightChar1;
            Vector3 charStart1 = start + Vector3.up * attack.m_attackHeightChar1;
            Vector3 charStart2 = start + Vector3.up * attack.m_attackHeightChar2;

            for (float angle = -halfAngle; angle <= halfAngle; angle += SweepStep)
            {
                Quaternion turn = Quaternion.identity;
                // Horizontal attacks turn each ray about the vertical axis and vertical ones about
                // the side axis; any other type casts the same ray at every step.
                if (attack.m_attackType == Attack.AttackType.Horizontal)
                    turn = Quaternion.Euler(0f, -angle, 0f);
                else if (attack.m_attackType == Attack.AttackType.Vertical)
                    turn = Quaternion.Euler(angle, 0f, 0f);
                Vector3 ray = body.TransformDirection(turn * localDir);

                // A zero width uses a thin raycast; otherwise a sphere of that radius is swept,
                // its distance shortened by the radius.
                if (width <= 0f)
                {
                    if (Foe(Physics.RaycastNonAlloc(start, ray, Hits, range, mask, QueryTriggerInteraction.Ignore),
                            player, start, dir, attack.m_attackAngle)) return true;
                }
                else
                {
                    if (Foe(Physics.SphereCastNonAlloc(start, width, ray, Hits, Mathf.Max(0f, range - width), mask, QueryTriggerInteraction.Ignore),
                            player, start, dir, attack.m_attackAngle)) return true;
                    if (charRays)
                    {
                        if (Foe(Physics.SphereCastNonAlloc(charStart1, charWidth, ray, Hits, charRange, _maskCharacters, QueryTriggerInteraction.Ignore),
                                player, start, dir, attack.m_attackAngle)) return true;
                        if (secondCharRay && Foe(Physics.SphereCastNonAlloc(charStart2, charWidth, ray, Hits, charRange, _maskCharacters, QueryTriggerInteraction.Ignore),
                                player, start, dir, attack.m_attackAngle)) return true;
                    }
                }
            }
            return false;
        }

        // Walks the hits nearest first: anything that is not a character blocks the ray; a living
        // character the player may hit is a foe.
        private static bool Foe(int count, Player player, Vector3 start, Vector3 dir, float attackAngle)
        {
            // Hits holds 64 entries, so a larger count is cut to that.
            count = Mathf.Min(count, Hits.Length);
            for (int i = 0; i < count; i++)
            {
                Index[i] = i;
                Order[i] = Hits[i].distance;
            }
            // Sorts the distances and carries Index along with them. Distances 3.2, 0.8 and 1.5
            // give the visiting order 1, 2, 0.
            Array.Sort(Order, Index, 0, count);
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = Hits[Index[i]];
                Collider collider = hit.collider;
                // The player's own collider never blocks or counts.
                if (collider == null || collider.gameObject == player.gameObject) continue;
                Vector3 point = hit.point;
                // A zero point with a normal of exactly -dir is read as a cast that began inside
                // the collider, so the collider's point nearest start is used.
                if (hit.normal == -dir && point == Vector3.zero)
                    point = collider.ClosestPoint(start);
                // Unless the attack covers 180° or more, hits at or behind the start along dir are
                // passed over.
                if (attackAngle < 180f && Vector3.Dot(point - start, dir) <= 0f) continue;
                GameObject target = Projectile.FindHitObject(collider);
                if (target == null || target == player.gameObject) continue;
                Character character = target.GetComponent<Character>();
                // A non-character object blocks this cast. The caller still tries its remaining
                // rays.
                if (character == null) return false;
                BaseAI ai = character.GetBaseAI();
                // A character the player may not hit is passed over, and the next hit is checked.
                // A hittable one ends the cast: alive is a foe, dead is not.
                if (BaseAI.IsEnemy(player, character) || (ai != null && ai.IsAggravatable()) || player.IsPVPEnabled())
                    return !character.IsDead();
            }
            return false;
        }

        /// <summary>
        /// Reflected accessors that can be null; FollowAimPitch and SaddleLow check them before
        /// use.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, Humanoid> CharacterOf = SafeAccess.FieldRef<Attack, Humanoid>("m_character");
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> WeaponOf = SafeAccess.FieldRef<Attack, ItemDrop.ItemData>("m_weapon");
        /// <summary>
        /// Buffers shared by every cast and by Foe; each cast overwrites them before Foe reads
        /// them.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[64];
        private static readonly float[] Order = new float[64];
        private static readonly int[] Index = new int[64];
    }
}
