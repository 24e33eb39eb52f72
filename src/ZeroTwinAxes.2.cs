/*
 * Harmony patches and helpers that act only for the local player while the held item's legend
 * carries twin state. A prefix on the attack trigger picks the side of each stroke, alternating
 * Ember and Rime, and a Character.Damage prefix then folds the hit's fire and frost into fire,
 * frost or an even split. A matching postfix lands the burst once per attack. The StartAttack
 * patches swap in the throw's melee attack for one secondary swing when the charge is ready, and
 * they mark the started attack, which the trigger patch then treats as the cast swing. The
 * BlockAttack patches fill the charge on a timed parry, and static helpers spawn, tame and fire
 * the areas and bolts the powers use.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The two axe sides, held apart: Ember and Rime.
    ///
    /// Ember burns: every stroke he lands becomes fire. Rime bites: every stroke
    /// becomes frost. The strokes take turns, and each new chain begins again with the
    /// side that goes first. The thrown stroke and the twin cast land half of each.
    ///
    /// A timed parry fills the charge, and a secondary swing with the charge full
    /// becomes the thrown stroke that looses the twin cast.
    /// </summary>
    [HarmonyPatch]
    internal static class ZeroTwinAxes
    {
        internal const string EmberTail = "_Ember";
        internal const string RimeTail = "_Rime";
        internal const string NovaTail = "_FrostNova";
        internal const string EchoTail = "_Echo";
        internal const string ClusterTail = "_Cluster";
        internal const string ShardTail = "_Shard";
        internal const string HailTail = "_Hail";
        internal const string BoltFireTail = "_Fireball";
        internal const string BoltFrostTail = "_Iceball";
        internal const string BeamTail = "_TwinBeam";
        internal const string LanceTail = "_IceLance";
        /// <summary>
        /// Seconds on the block timer within which a block counts as timed; Brace compares the
        /// timer against this value.
        /// </summary>
        private const float ParryWindow = 0.25f;

        /// <summary>
        /// _side is the side the current stroke lands as, and Shape reads it; _next is the side the
        /// following stroke will take.
        /// </summary>
        private static Side _side;
        private static Side _next;
        /// <summary>
        /// _lastTrigger tells a new attack apart from another trigger of the same one. _lastLanded
        /// is the attack the burst last fired for, and _castAttack is the attack begun by the
        /// swapped secondary swing.
        /// </summary>
        private static Attack _lastTrigger;
        private static Attack _lastLanded;
        private static Attack _castAttack;

        /// <summary>
        /// Which hand Ember is in; Rime is in the other.
        /// </summary>
        internal static bool EmberOnLeft;
        /// <summary>
        /// Hand bones cached for one player; asking for a different player empties the cache.
        /// </summary>
        private static Player _handsOf;
        private static Transform _emberHand;
        private static Transform _rimeHand;

        /// <summary>
        /// Field accessors resolved by name. The patches treat a null accessor as unavailable and
        /// skip or fall back rather than calling it.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackOwner = SafeAccess.FieldRef<Attack, Humanoid>("m_character");
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon = SafeAccess.FieldRef<Attack, ItemDrop.ItemData>("m_weapon");
        private static readonly AccessTools.FieldRef<Attack, int> ChainLevel = SafeAccess.FieldRef<Attack, int>("m_currentAttackCainLevel");
        private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack = SafeAccess.FieldRef<Humanoid, Attack>("m_currentAttack");
        private static readonly AccessTools.FieldRef<Humanoid, float> BlockTimer = SafeAccess.FieldRef<Humanoid, float>("m_blockTimer");
        private static readonly AccessTools.FieldRef<Aoe, Character> AreaOwner = SafeAccess.FieldRef<Aoe, Character>("m_owner");
        /// <summary>
        /// Shared buffer for Sphere, so at most 128 colliders are seen per query and any beyond
        /// that are not reported.
        /// </summary>
        private static readonly Collider[] Near = new Collider[128];
        /// <summary>
        /// Characters already struck in the current Sphere call, so a foe with several colliders
        /// takes the hit only once.
        /// </summary>
        private static readonly HashSet<Character> Touched = new HashSet<Character>();
        /// <summary>
        /// The value -1 marks the mask as not yet built.
        /// </summary>
        private static int _mask = -1;
        /// <summary>
        /// Set from TwinBladesClass.Attach, it decides whether a new chain opens on Ember or Rime.
        /// </summary>
        internal static bool EmberFirst = true;

        private enum Side
        {
            Ember,
            Rime,
            Both
        }

        /// <summary>
        /// Combined mask of the character, network, ghost, hitbox and no-environment layers, built
        /// on first read and then reused.
        /// </summary>
        internal static int Mask
        {
            get
            {
                if (_mask == -1)
                {
                    _mask = LayerMask.GetMask("character", "character_net", "character_ghost", "hitbox", "character_noenv");
                }
                return _mask;
            }
        }

        // ----------------------------------------------------------- What is held

        internal static LegendTwin TwinOf(ItemDrop.ItemData item, out Legend legend)
        {
            // Returns null when the item has no legend; otherwise it returns the legend's twin
            // state, which may itself be null.
            legend = SupporterLegendaries.Of(item);
            return legend == null ? null : legend.Twin;
        }

        /// <summary>
        /// The hit a weapon deals, counted the way a cast counts it: as a whole, not
        /// split by type.
        /// </summary>
        internal static float Might(ItemDrop.ItemData item)
        {
            // A null item, or one without shared data, counts as zero.
            if (item == null || item.m_shared == null)
            {
                return 0f;
            }

            HitData.DamageTypes d = item.GetDamage();
            // Sums eight damage types into one number: 40 slash plus 20 fire gives 60.
            return d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost
                 + d.m_lightning + d.m_poison + d.m_spirit;
        }

        /// <summary>
        /// One roll of a share of the weapon, scaled by the wielder's skill.
        /// </summary>
        internal static float Roll(Player player, ItemDrop.ItemData item, float share)
        {
            // Without both a player and an item the skill factor is 1, and a null item still
            // yields 0 because Might returns 0. Example: Might 60, share 0.5 and factor 0.9 round
            // to 27.
            float skill = player != null && item != null
                ? player.GetRandomSkillFactor(item.m_shared.m_skillType)
                : 1f;
            return Mathf.Round(Might(item) * share * skill);
        }

        // ----------------------------------------------------- The bite of the hand

        /// <summary>
        /// Both hands' bite collapsed into fire.
        /// </summary>
        internal static void Burn(HitData hit)
        {
            // The total is kept: 10 fire and 6 frost become 16 fire and 0 frost, and other types
            // are left as they are.
            float a = hit.m_damage.m_fire + hit.m_damage.m_frost;
            hit.m_damage.m_fire = a;
            hit.m_damage.m_frost = 0f;
        }

        /// <summary>All of it in frost.</summary>
        internal static void Chill(HitData hit)
        {
            // The mirror of Burn: 10 fire and 6 frost become 0 fire and 16 frost.
            float a = hit.m_damage.m_fire + hit.m_damage.m_frost;
            hit.m_damage.m_frost = a;
            hit.m_damage.m_fire = 0f;
        }

        private static void Split(HitData hit)
        {
            // Divides the combined fire and frost evenly: 10 fire and 6 frost become 8 of each.
            float a = hit.m_damage.m_fire + hit.m_damage.m_frost;
            hit.m_damage.m_fire = a * 0.5f;
            hit.m_damage.m_frost = a * 0.5f;
        }

        // ------------------------------------------------------------ The channels

        /// <summary>
        /// Strips an Aoe of its own damage, status effects, terrain spawns and chaining,
        /// so that it hits enemy characters only and raises no skill. The name, when one
        /// is given, is what an Aoe of an MP_ prefab answers to.
        /// </summary>
        internal static void Tame(Aoe area, string name = null)
        {
            if (area == null)
            {
                return;
            }

            // Renaming happens only when a name is given and the object's own name starts with
            // MP_.
            if (!string.IsNullOrEmpty(name) && area.gameObject.name.StartsWith("MP_", StringComparison.Ordinal))
            {
                area.m_name = name;
            }
            // Attack settings are switched off, and every damage, status and spawn source is
            // emptied, so the area carries no damage of its own after this.
            area.m_useAttackSettings = false;

            area.m_damage = new HitData.DamageTypes();
            area.m_damagePerLevel = new HitData.DamageTypes();
            area.m_statusEffect = "";
            area.m_statusEffectIfBoss = "";
            area.m_statusEffectIfPlayer = "";
            area.m_spawnOnHitTerrain = null;
            area.m_chainObj = null;
            area.m_chainStartChance = 0f;
            area.m_chainChancePerTarget = 0f;

            // Targets are limited to enemy characters: owner, same, friendly, props, terrain and
            // parent are all excluded, and skill gain is off.
            area.m_hitOwner = false;
            area.m_hitSame = false;
            area.m_hitFriendly = false;
            area.m_hitEnemy = true;
            area.m_hitCharacters = true;
            area.m_hitProps = false;
            area.m_hitTerrain = false;
            area.m_hitParent = false;
            area.m_canRaiseSkill = false;
        }

        /// <summary>
        /// The same thing for a bolt.
        /// </summary>
        internal static void Tame(Projectile shot)
        {
            if (shot == null)
            {
                return;
            }

            // Leaves the bolt with no damage, status effect or item drop; friendly damage is
            // barred, and water is not hit.
            shot.m_damage = new HitData.DamageTypes();
            shot.m_hitOwner = false;
            shot.m_hitFriendly = false;
            shot.m_noDamageFriendly = true;
            shot.m_statusEffect = "";
            shot.m_respawnItemOnHit = false;
            shot.m_spawnItem = null;
            shot.m_canHitWater = false;
        }

        /// <summary>Sets a cast off where it is handed, every Aoe in it owned by the player.</summary>
        internal static void Area(GameObject prefab, Player player, ItemDrop.ItemData item,
            Vector3 at, Action<Aoe> dress)
        {
            // The cast spawns at the point with no rotation, and a null instance ends the call
            // before any area is set up.
            GameObject go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            if (go == null)
            {
                return;
            }
            LegendFx.Dim(go);

            // An inactive root is switched on first. Each Aoe, inactive children included, is set
            // up with the player and item before the dress callback adjusts it.
            if (!go.activeSelf)
            {
                go.SetActive(true);
            }
            foreach (Aoe area in go.GetComponentsInChildren<Aoe>(true))
            {
                area.Setup(player, Vector3.zero, -1f, null, item, null);
                dress(area);
            }
        }

        /// <summary>Lets a bolt go along a direction.</summary>
        internal static void Shoot(GameObject prefab, Player player, ItemDrop.ItemData item,
            Vector3 from, Vector3 dir,
            float speed, HitData.DamageTypes bite, float push, float life)
        {
            // An arm distance of 0 means no LegendReach is added.
            Shoot(prefab, player, item, from, dir, speed, bite, push, life, 0f);
        }

        /// <summary>
        /// The same, with an arming distance handed to a <c>LegendReach</c> on the bolt.
        /// </summary>
        internal static void Shoot(GameObject prefab, Player player, ItemDrop.ItemData item,
            Vector3 from, Vector3 dir,
            float speed, HitData.DamageTypes bite, float push, float life, float arm)
        {
            // The bolt faces along dir, and a prefab without a Projectile is destroyed without
            // firing.
            GameObject go = UnityEngine.Object.Instantiate(prefab, from, Quaternion.LookRotation(dir));
            if (go == null)
            {
                return;
            }
            if (!go.activeSelf)
            {
                go.SetActive(true);
            }

            Projectile shot = go.GetComponent<Projectile>();
            if (shot == null)
            {
                UnityEngine.Object.Destroy(go);
                return;
            }

            // The carried hit is blockable and dodgeable, counts as a player hit, and trains the
            // weapon's skill with a raise amount of 0.05.
            HitData hit = new HitData();
            hit.m_damage = bite;
            hit.m_pushForce = push;
            hit.m_blockable = true;
            hit.m_dodgeable = true;
            hit.m_backstabBonus = 1f;
            hit.m_skill = item.m_shared.m_skillType;
            hit.m_skillRaiseAmount = 0.05f;
            hit.m_hitType = HitData.HitType.PlayerHit;
            hit.SetAttacker(player);

            // Velocity is dir times speed, so the direction's length scales the speed: a dir of
            // length 2 flies twice as fast.
            shot.Setup(player, dir * speed, -1f, hit, item, null);
            shot.m_respawnItemOnHit = false;
            shot.m_spawnItem = null;
            // A life of zero or less keeps the prefab's own time to live.
            if (life > 0f)
            {
                shot.m_ttl = life;
            }

            if (arm > 0f)
            {
                // The reach takes the bolt's own aoe as its blast, with a chance of 1.
                LegendReach reach = go.AddComponent<LegendReach>();
                reach.Arm = arm;
                reach.Blast = shot.m_aoe;
                reach.Chance = 1f;
            }
        }

        /// <summary>
        /// Damage over an area around a point, given directly to every living foe in it
        /// once. Returns how many were struck.
        /// </summary>
        internal static int Sphere(Player player, ItemDrop.ItemData item,
            HitData.DamageTypes bite, Vector3 at, float radius, float push)
        {
            // The set is cleared both before and after the query, so the static set never carries
            // foes from one call into the next.
            Touched.Clear();
            int heard = Physics.OverlapSphereNonAlloc(at, radius, Near, Mask, QueryTriggerInteraction.Collide);

            int struck = 0;
            for (int i = 0; i < heard; i++)
            {
                Collider collider = Near[i];
                // Each collider maps to its parent Character. Null, dead or already struck
                // characters are skipped, and so is anyone LegendPowers.Foe rejects.
                Character foe = collider != null ? collider.GetComponentInParent<Character>() : null;
                if (foe == null || foe.IsDead() || !Touched.Add(foe))
                {
                    continue;
                }

                if (!LegendPowers.Foe(player, foe))
                {
                    continue;
                }

                Vector3 point = foe.GetCenterPoint();
                // The push direction is horizontal and points outward from the centre. A foe
                // within 0.1 units of the centre is pushed along the player's facing instead.
                Vector3 away = point - at;
                away.y = 0f;
                if (away.sqrMagnitude < 0.01f)
                {
                    away = player.transform.forward;
                }

                HitData hit = new HitData();
                hit.m_damage = bite;
                hit.m_pushForce = push;
                hit.m_blockable = true;
                hit.m_dodgeable = true;
                // Because the hit is marked ranged, Shape passes it by, so the given bite is not
                // refolded into one side.
                hit.m_ranged = true;
                hit.m_skill = item.m_shared.m_skillType;
                hit.m_hitType = HitData.HitType.PlayerHit;
                hit.m_point = point;
                // Tilts the direction upward by adding 0.35 of up before normalizing: a flat (1,
                // 0, 0) becomes about (0.94, 0.33, 0).
                hit.m_dir = (away.normalized + Vector3.up * 0.35f).normalized;
                hit.m_hitCollider = collider;
                hit.SetAttacker(player);
                foe.Damage(hit);
                struck++;
            }
            Touched.Clear();
            return struck;
        }

        // ------------------------------------------------------------- The hands

        /// <summary>
        /// Which hand an axe is in: the hand bone of the skinned model that carries the
        /// axe's name, remembered per player, with the body's own hand as the fallback.
        /// </summary>
        internal static Transform HandOf(Player player, bool ember)
        {
            if (player == null)
            {
                return null;
            }

            // The model part is found by the name Ember or Rime, and its bone by LeftHand or
            // RightHand, depending on EmberOnLeft.
            string mark = ember ? "Ember" : "Rime";
            bool left = ember ? EmberOnLeft : !EmberOnLeft;
            string bone = left ? "LeftHand" : "RightHand";

            if (player != _handsOf)
            {
                _handsOf = player;
                _emberHand = null;
                _rimeHand = null;
            }
            Transform held = ember ? _emberHand : _rimeHand;
            // A cached bone is reused only while its name still matches the wanted hand, so
            // flipping EmberOnLeft forces a fresh search.
            if (held != null && held.name == bone)
            {
                return held;
            }

            // Searches every skinned renderer, inactive ones included, and caches the first bone
            // with the hand's name from the one named after the side.
            foreach (SkinnedMeshRenderer sk in player.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (sk == null || sk.gameObject.name != mark || sk.bones == null)
                {
                    continue;
                }
                foreach (Transform transform in sk.bones)
                {
                    if (transform != null && transform.name == bone)
                    {
                        if (ember)
                        {
                            _emberHand = transform;
                        }
                        else
                        {
                            _rimeHand = transform;
                        }
                        return transform;
                    }
                }
            }

            // When no renderer matches, the visual equipment's hand is used instead, and this
            // fallback is not cached.
            VisEquipment visual = player.GetVisEquipment();
            if (visual == null)
            {
                return null;
            }
            return left ? visual.m_leftHand : visual.m_rightHand;
        }

        // ----------------------------------------------------------------- How it runs

        /// <summary>
        /// Keeps the beam of the held pair ticking while it is woken.
        /// </summary>
        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            // Only the local player's current weapon is checked, and the beam ticks only while
            // LegendWaking.Opens returns true for 3.
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            LegendTwin twin = weapon == null ? null : TwinOf(weapon, out _);

            if (twin != null && twin.Beam != null && LegendWaking.Opens(weapon, 3))
            {
                twin.Beam.Tick(player, weapon);
            }
        }

        // ------------------------------------------------------ What the world does

        internal static void Crossed(Character owner, ItemDrop.ItemData item, Vector3 at)
        {
            Player player = owner as Player;
            // Only the local player's own item spikes, and only when LegendWaking.Opens returns
            // true for 4 and the twin state has an echo.
            if (player == null || player != Player.m_localPlayer || item == null || !LegendWaking.Opens(item, 4))
            {
                return;
            }

            LegendTwin twin = TwinOf(item, out _);
            if (twin != null && twin.Echo != null)
            {
                twin.Echo.Spike(player, item, at);
            }
        }

        internal static void Struck(Character owner, ItemDrop.ItemData item, Character target, bool back)
        {
            Player player = owner as Player;
            if (player == null || player != Player.m_localPlayer || item == null || target == null)
            {
                return;
            }

            Legend legend = SupporterLegendaries.Of(item);
            if (legend == null)
            {
                return;
            }

            // Each hit registers a callback on the target under the twinaxes key, which feeds the
            // legend's growth with the slain character; the hit then adds 1 to the charge.
            LegendSlain.When(target, "twinaxes", (Character who, Vector3 at) =>
            {
                LegendGrowth.Feed(player, item, who);
            });
            LegendCharge.Fill(player, legend, 1);
        }

        // ------------------------------------------------------ The game's hooks

        private static bool Mine(Humanoid who, out ItemDrop.ItemData held, out LegendTwin twin, out Legend legend)
        {
            // The out values are reset first, so callers see nulls after the early return. True
            // means the local player holds an item whose legend has twin state.
            held = null;
            twin = null;
            legend = null;
            if (who == null || who != Player.m_localPlayer)
            {
                return false;
            }

            held = who.GetCurrentWeapon();
            twin = held != null ? TwinOf(held, out legend) : null;
            return twin != null;
        }

        /// <summary>
        /// Each stroke of a chain picks its side, the cast swing looses the twin cast,
        /// and the thrown stroke lands as both.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
        private static void Trigger(Attack __instance)
        {
            if (__instance == null || AttackOwner == null || AttackWeapon == null)
            {
                return;
            }

            Humanoid owner = AttackOwner(__instance);
            if (owner == null || owner != Player.m_localPlayer)
            {
                return;
            }

            ItemDrop.ItemData weapon = AttackWeapon(__instance);
            LegendTwin twin = weapon != null ? TwinOf(weapon, out _) : null;
            if (twin == null)
            {
                return;
            }

            // The cast swing is used up on its first trigger and lands as Both. The cast fires
            // only if the charge is still ready, and the charge is spent before the cast is
            // loosed.
            if (__instance == _castAttack)
            {
                _castAttack = null;
                _side = Side.Both;
                if (twin.Cast != null && LegendCharge.Ready)
                {
                    LegendCharge.Spend();
                    twin.Cast.Loose(owner as Player, weapon);
                    LegendHold.Loosed("ZeroTwinAxes", true);
                    owner.Message(MessageHud.MessageType.Center, Loc.T("legend_zero_twinaxes_cast"), 0, null, false);
                    Plugin.Detail("Supporter legendaries: Ember and Rime loosed the twin cast.");
                }
                return;
            }

            // Projectile attacks leave the side as it was and loose nothing.
            if (__instance.m_attackType == Attack.AttackType.Projectile)
            {
                return;
            }

            // The throw's melee attack is recognised by its animation name. Any attack with that
            // animation lands as Both and does not advance the alternation.
            if (twin.Throw != null && twin.Throw.Melee != null
                && __instance.m_attackAnimation == twin.Throw.Melee.m_attackAnimation)
            {
                _side = Side.Both;
                return;
            }

            // Another trigger of the same Attack keeps alternating. A new attack restarts from the
            // first side only at chain level 0, or when the level cannot be read, so a new attack
            // at level 1 carries on from _next. With EmberFirst true, a three-stroke chain lands
            // Ember, Rime, Ember, and the next chain opens on Ember again.
            if (__instance != _lastTrigger)
            {
                _lastTrigger = __instance;
                if (ChainLevel == null || ChainLevel(__instance) == 0)
                {
                    _next = EmberFirst ? Side.Ember : Side.Rime;
                }
            }
            _side = _next;
            _next = _next == Side.Ember ? Side.Rime : Side.Ember;

            // The bolt is told whether this stroke is Ember.
            if (twin.Bolt != null && LegendWaking.Opens(weapon, 1))
            {
                twin.Bolt.Loose(owner as Player, weapon, _side == Side.Ember);
            }
            if (twin.Beam != null && LegendWaking.Opens(weapon, 3))
            {
                twin.Beam.Swung(owner as Player);
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "Damage")]
        private static void Shape(Character __instance, HitData hit, out bool __state)
        {
            // __state tells the postfix whether this hit was shaped.
            __state = false;
            // Ranged hits, hits while ReturningThrow is striking, and hits on players are left as
            // they are.
            if (__instance == null || hit == null || hit.m_ranged || ReturningThrow.Striking || __instance.IsPlayer())
            {
                return;
            }

            Player player = Player.m_localPlayer;
            // The hit must come from the local player, as GameAccess.ByLocal judges it, and that
            // player must be holding the pair.
            if (player == null || !GameAccess.ByLocal(hit, player) || !Mine(player, out _, out _, out _))
            {
                return;
            }

            // _side is whatever the last trigger set, so a hit after a cast or throw lands split.
            // Any value other than Rime or Both burns.
            switch (_side)
            {
                case Side.Rime:
                    Chill(hit);
                    break;
                case Side.Both:
                    Split(hit);
                    break;
                default:
                    Burn(hit);
                    break;
            }
            __state = true;
        }

        /// <summary>
        /// The burst lands once per swing, on the first hit the swing shapes.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "Damage")]
        private static void Landed(Character __instance, bool __state)
        {
            if (!__state || __instance == null)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            if (!Mine(player, out ItemDrop.ItemData weapon, out LegendTwin twin, out _)
                || twin.Burst == null || !LegendWaking.Opens(weapon, 3))
            {
                return;
            }

            // Once the burst has fired for an attack, later hits of that same attack pass by. With
            // no current attack, the check never matches, so every shaped hit bursts.
            Attack attack = CurrentAttack != null ? CurrentAttack(player) : null;
            if (attack != null && attack == _lastLanded)
            {
                return;
            }
            _lastLanded = attack;

            // A failing burst is logged and swallowed, so no exception escapes the Damage postfix.
            try
            {
                twin.Burst.Land(player, weapon, __instance);
            }
            catch (Exception e)
            {
                Plugin.Detail("Supporter legendaries: the twin burst failed (" + e.Message + ").");
            }
        }

        /// <summary>
        /// With the charge full and the axe at hand, the secondary swing becomes the
        /// thrown stroke for this one start, and the swing it began is the cast swing.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static void Ready(Humanoid __instance, bool secondaryAttack, out Attack __state)
        {
            __state = null;
            if (!secondaryAttack || !Mine(__instance, out ItemDrop.ItemData weapon, out LegendTwin twin, out _)
                || twin.Cast == null || twin.Throw == null || twin.Throw.Melee == null)
            {
                return;
            }

            // The swap needs a ready charge, a weapon that is not out as a returning throw, and
            // nothing flying for this wielder.
            if (!LegendCharge.Ready || ReturningThrow.IsOut(weapon) || ReturningThrow.Flying(__instance) != null)
            {
                return;
            }

            // The original secondary attack travels to the postfix in __state. Because the shared
            // data itself is changed, Begun must put it back after this one StartAttack call.
            __state = weapon.m_shared.m_secondaryAttack;
            weapon.m_shared.m_secondaryAttack = twin.Throw.Melee;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static void Begun(Humanoid __instance, bool __result, Attack __state)
        {
            if (__state == null || __instance == null)
            {
                return;
            }

            // The original is restored onto the current weapon, which is the one Ready swapped. If
            // the attack started, the new current attack becomes the cast swing that Trigger
            // watches for.
            ItemDrop.ItemData weapon = __instance.GetCurrentWeapon();
            if (weapon != null && weapon.m_shared != null)
            {
                weapon.m_shared.m_secondaryAttack = __state;
            }
            if (__result && CurrentAttack != null)
            {
                _castAttack = CurrentAttack(__instance);
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), "BlockAttack", new Type[] { typeof(HitData), typeof(Character) })]
        private static void Brace(Humanoid __instance, out bool __state)
        {
            __state = false;
            if (!Mine(__instance, out ItemDrop.ItemData weapon, out LegendTwin twin, out _)
                || twin.Cast == null || BlockTimer == null || LegendCasts.Shield(__instance) != null)
            {
                return;
            }

            // A block counts as timed when the weapon's timed block bonus is above 1 and the timer
            // is set (not -1) and below 0.25: 0.1 passes, 0.3 does not. An active LegendCasts
            // shield turns the check off.
            float timer = BlockTimer(__instance);
            __state = weapon.m_shared.m_timedBlockBonus > 1f && timer != -1f && timer < ParryWindow;
        }

        /// <summary>
        /// A timed parry that holds fills the charge.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), "BlockAttack", new Type[] { typeof(HitData), typeof(Character) })]
        private static void Parried(Humanoid __instance, bool __result, bool __state)
        {
            // The parry must have been timed and must have held, and the blocker must be neither
            // staggering nor out of stamina.
            if (!__state || !__result || __instance.IsStaggering() || !__instance.HaveStamina(0f))
            {
                return;
            }

            // Nothing is added once the charge is ready. The fill is the cast's Parry value, but
            // at least 1, and Brace has already checked that the cast exists.
            if (!Mine(__instance, out _, out LegendTwin twin, out Legend legend) || LegendCharge.Ready)
            {
                return;
            }

            LegendCharge.Fill(__instance as Player, legend, Mathf.Max(1, twin.Cast.Parry));
            // The message shows only while the charge is still short after the fill.
            if (!LegendCharge.Ready)
            {
                __instance.Message(MessageHud.MessageType.TopLeft, Loc.T("legend_zero_twinaxes_parry"), 0, null, false);
            }
        }

        /// <summary>
        /// An Aoe of this pair's own prefabs only touches characters its owner counts as foes.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Aoe), "ShouldHit")]
        private static void Spare(Aoe __instance, Collider collider, ref bool __result)
        {
            // The patch only ever narrows hits the game already allowed.
            if (!__result || __instance == null || collider == null)
            {
                return;
            }

            Transform root = __instance.transform.root;
            // The pair's areas are recognised by their root's name prefix, and all other areas are
            // left alone.
            if (root == null || !LegendFx.NameOf(root.gameObject).StartsWith("MP_Legend_ZeroTwinAxes_", StringComparison.Ordinal))
            {
                return;
            }

            Character target = collider.GetComponentInParent<Character>();
            if (target == null)
            {
                return;
            }

            // Without the owner accessor, null is passed as the owner, which leaves the decision
            // to LegendPowers.Foe.
            __result = LegendPowers.Foe(AreaOwner != null ? AreaOwner(__instance) : null, target);
        }
    }
}
