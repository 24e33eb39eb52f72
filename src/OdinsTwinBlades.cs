using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace CysaRa.Content
{
    // a pair of blades that are really one chain
    [HarmonyPatch]
    internal static class OdinsTwinBlades
    {
        internal const string Prefab = "MP_Legend_OdinsTwinBlades";
        internal const string FetterPart = "Fetter";
        internal const string WingPart = "Wing";
        internal const string BoltTail = "_NightBolt";
        internal const string DartTail = "_ChainDart";
        internal const string HookTail = "_ChainHook";
        internal const string BladeTail = "_SpectralBlade";

        // a block landed within this many seconds of raising the guard counts as a parry
        private const float ParryWindow = 0.25f;

        // the attacks last seen at a trigger and at a landed blow, so that each is handled once
        private static Attack _lastTrigger;
        private static Attack _lastLanded;

        // the attack that was the secondary attack, held from the moment it starts until
        // the weapon trigger that turns it into a throw
        private static Attack _secondary;

        // who the blade-hand cache below belongs to
        private static Player _gripOf;

        // a blade following its own grip, the skin it walks and the bone at its hand
        private static SkinnedMeshRenderer _fetterSkin;
        private static SkinnedMeshRenderer _wingSkin;
        private static Transform _fetterBone;
        private static Transform _wingBone;

        // the physics mask behind Around: character colliders and hitboxes
        internal static int Mask
        {
            get
            {
                // −1 marks "not looked up yet"; the layer names are resolved once and then reused.
                if (_mask == -1)
                {
                    _mask = LayerMask.GetMask("character", "character_net", "character_ghost", "hitbox", "character_noenv");
                }
                return _mask;
            }
        }

        // whether this legendary is the one carrying a pair, and the state it attaches
        internal static BoundBlades BladesOf(ItemDrop.ItemData item, out Legend legend)
        {
            legend = SupporterLegendaries.Of(item);
            return legend == null ? null : LegendLibrary.StateOf<BoundBlades>(legend, BoundBladesClass.Key);
        }

        // how much the pair hit, the whole of its blades' damage; partly elemental blades
        // counted as slash alone would lose part of their might
        internal static float Might(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
            {
                // An item without shared data has no might, so every roll from it is 0.
                return 0f;
            }
            HitData.DamageTypes dmg = item.GetDamage();
            return dmg.m_blunt + dmg.m_slash + dmg.m_pierce + dmg.m_fire
                + dmg.m_frost + dmg.m_lightning + dmg.m_poison + dmg.m_spirit;
        }

        // what the hand dealt, the pair scaled by a share and by how skilled its wielder is
        internal static float Roll(Player player, ItemDrop.ItemData item, float share)
        {
            float factor = player != null && item != null ? player.GetRandomSkillFactor(item.m_shared.m_skillType) : 1f;
            // Might 100, share 0.5 and skill factor 0.9 give 45. Without a player or item the
            // factor is 1.
            return Mathf.Round(Might(item) * share * factor);
        }

        // the position of the hand on that side, or a point above the centre when there is none
        internal static Vector3 HandOf(Player player, bool left)
        {
            VisEquipment vis = player != null ? player.GetVisEquipment() : null;
            Transform node = vis == null ? null : left ? vis.m_leftHand : vis.m_rightHand;
            if (node != null)
            {
                return node.position;
            }
            return player != null ? player.GetCenterPoint() + Vector3.up * 0.4f : Vector3.zero;
        }

        // where a blade is held: the first bone weighted by the readable renderer named for
        // it, cached per wielder; without one, the hand on the side that blade is carried
        internal static Vector3 BladeHand(Player player, bool fetter)
        {
            if (player != null)
            {
                // the cache belongs to one wielder and is dropped when another asks
                if (player != _gripOf)
                {
                    _gripOf = player;
                    _fetterSkin = null;
                    _wingSkin = null;
                    _fetterBone = null;
                    _wingBone = null;
                }
                SkinnedMeshRenderer held = fetter ? _fetterSkin : _wingSkin;
                Transform hand = fetter ? _fetterBone : _wingBone;
                // A cached blade that has been hidden or destroyed is looked up again rather than
                // trusted.
                if (held != null && hand != null && held.gameObject.activeInHierarchy)
                {
                    return hand.position;
                }

                string part = fetter ? FetterPart : WingPart;
                foreach (SkinnedMeshRenderer skin in player.GetComponentsInChildren<SkinnedMeshRenderer>())
                {
                    // Only a renderer named exactly for the part, with a readable mesh, can have
                    // its bone weights read.
                    if (skin == null || skin.gameObject.name != part || skin.sharedMesh == null || !skin.sharedMesh.isReadable)
                    {
                        continue;
                    }
                    Transform[] affected = skin.bones;
                    BoneWeight[] weighted = skin.sharedMesh.boneWeights;
                    if (affected == null || weighted == null || weighted.Length == 0)
                    {
                        continue;
                    }
                    // The bone is the first influence of the first vertex. An index outside the
                    // bone list skips that renderer.
                    BoneWeight head = weighted[0];
                    if (head.boneIndex0 < 0 || head.boneIndex0 >= affected.Length || affected[head.boneIndex0] == null)
                    {
                        continue;
                    }
                    Transform bone = affected[head.boneIndex0];
                    if (fetter)
                    {
                        _fetterSkin = skin;
                        _fetterBone = bone;
                    }
                    else
                    {
                        _wingSkin = skin;
                        _wingBone = bone;
                    }
                    return bone.position;
                }
            }
            // For the Fetter side this is the left hand when Fetter is carried left. For the Wing
            // side it is the left hand when Fetter is carried right.
            return HandOf(player, fetter == FetterOnLeft);
        }

        // a flair laid at a point
        internal static void Show(string look, Vector3 at)
        {
            Show(look, at, 1f);
        }

        // the same at a chosen size, so that a spell's ground, its blast and its mark can
        // each line up with what they follow
        internal static void Show(string look, Vector3 at, float scale)
        {
            if (!string.IsNullOrEmpty(look))
            {
                // Area flairs last 10 s; hand flairs use 1 s.
                LegendFx.Show(look, at, Quaternion.identity, scale, 10f, FxNear.Push);
            }
        }

        // a flair laid on the hand holding the blade
        internal static void Hand(string look, Vector3 at)
        {
            if (!string.IsNullOrEmpty(look))
            {
                LegendFx.Show(look, at, Quaternion.identity, 1f, 1f, FxNear.Hand);
            }
        }

        // an ailment laid on one who ends up standing in a spell
        internal static void Ail(Character who, string name)
        {
            if (who == null || string.IsNullOrEmpty(name) || ObjectDB.instance == null)
            {
                return;
            }
            StatusEffect effect = ObjectDB.instance.GetStatusEffect(name.GetStableHashCode());
            if (effect != null && who.GetSEMan() != null)
            {
                // The effect is reset if the foe already has it.
                who.GetSEMan().AddStatusEffect(effect, true, 0, 0f, -1);
            }
        }

        // tames an area so that it carries no damage or effects of its own and hits only
        // enemy characters
        internal static void Tame(Aoe area, string name = null)
        {
            if (area == null)
            {
                return;
            }
            // only an area of this mod's own prefabs takes the given name
            if (!string.IsNullOrEmpty(name) && area.gameObject.name.StartsWith("MP_", StringComparison.Ordinal))
            {
                area.m_name = name;
            }
            area.m_useAttackSettings = false;
            area.m_damage = default;
            area.m_damagePerLevel = default;
            area.m_hitOwner = false;
            area.m_hitSame = false;
            area.m_hitFriendly = false;
            area.m_hitEnemy = true;
            area.m_hitCharacters = true;
            area.m_hitProps = false;
            area.m_hitTerrain = false;
            area.m_hitParent = false;
            area.m_canRaiseSkill = false;
            area.m_statusEffect = "";
            area.m_statusEffectIfBoss = "";
            area.m_statusEffectIfPlayer = "";
            area.m_spawnOnHitTerrain = null;
            area.m_chainObj = null;
            area.m_chainStartChance = 0f;
            area.m_chainChancePerTarget = 0f;
        }

        // a shot stripped of its own damage and effects; it hits neither its owner nor
        // anyone on its own side
        internal static void Tame(Projectile shot)
        {
            if (shot == null)
            {
                return;
            }
            shot.m_damage = default;
            shot.m_hitOwner = false;
            shot.m_hitFriendly = false;
            shot.m_noDamageFriendly = true;
            shot.m_statusEffect = "";
            shot.m_respawnItemOnHit = false;
            shot.m_spawnItem = null;
            shot.m_canHitWater = false;
        }

        // an area laid at a point, each of its Aoe set up as the player's and dressed
        internal static void Area(GameObject prefab, Player player, ItemDrop.ItemData item,
            Vector3 at, Action<Aoe> dress)
        {
            GameObject clone = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            if (clone == null)
            {
                return;
            }

            // Dimming happens before activation, so the clone's effects start dimmed.
            LegendFx.Dim(clone);
            if (!clone.activeSelf)
            {
                clone.SetActive(true);
            }

            Aoe[] areas = clone.GetComponentsInChildren<Aoe>(true);
            foreach (Aoe area in areas)
            {
                // Setup runs before dress, so dress can override what Setup assigns.
                area.Setup(player, Vector3.zero, -1f, null, item, null);
                dress.Invoke(area);
            }
        }

        // a shot launched from a point at a speed, carrying the given damage and push as
        // the player's own hit, with an optional lifetime
        internal static Projectile Shoot(GameObject prefab, Player player, ItemDrop.ItemData item,
            Vector3 from, Vector3 dir, float speed, HitData.DamageTypes bite, float push, float life)
        {
            GameObject clone = UnityEngine.Object.Instantiate(prefab, from, Quaternion.LookRotation(dir));
            if (clone == null)
            {
                return null;
            }
            if (!clone.activeSelf)
            {
                clone.SetActive(true);
            }

            Projectile shot = clone.GetComponent<Projectile>();
            if (shot == null)
            {
                // A prefab without a Projectile is removed rather than left as an inert clone.
                UnityEngine.Object.Destroy(clone);
                return null;
            }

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

            shot.Setup(player, dir * speed, -1f, hit, item, null);
            shot.m_respawnItemOnHit = false;
            shot.m_spawnItem = null;
            // A life of zero or less keeps the prefab's own lifetime.
            if (life > 0f)
            {
                shot.m_ttl = life;
            }
            return shot;
        }

        // the living foes within radius of a point, each counted once however many of its
        // colliders the sphere reaches
        internal static void Around(Player player, Vector3 at, float radius, List<Character> into)
        {
            // Whatever the caller's list held before is dropped; it only ever holds this query's
            // result.
            into.Clear();
            Touched.Clear();
            // The buffer holds 128 colliders. Any further colliders the sphere reaches are not
            // seen, and trigger colliders such as hitboxes are included.
            int hits = Physics.OverlapSphereNonAlloc(at, radius, Near, Mask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < hits; i++)
            {
                Collider collider = Near[i];
                Character who = collider != null ? collider.GetComponentInParent<Character>() : null;
                // Touched.Add runs before the foe test, so a second collider of the same body is
                // skipped, even when that body is not a foe.
                if (who == null || who.IsDead() || !Touched.Add(who) || !LegendPowers.Foe(player, who))
                {
                    continue;
                }
                into.Add(who);
            }
            // The set is emptied again so that it holds no Character between calls.
            Touched.Clear();
        }

        // one blow dealt to one foe as the player's own: blockable, dodgeable, ranged and
        // counted for the weapon's skill
        internal static void Strike(Player player, ItemDrop.ItemData item, Character who,
            HitData.DamageTypes bite, float push, Vector3 away)
        {
            if (player == null || item == null || who == null || who == player)
            {
                return;
            }

            // without a direction given, the blow points away from the player
            Vector3 point = who.GetCenterPoint();
            Vector3 dir = away;
            // Below 0.1 m, a given direction counts as none.
            if (dir.sqrMagnitude < 0.01f)
            {
                dir = point - player.transform.position;
                dir.y = 0f;
                // A foe directly above or below the player is hit along the player's facing.
                dir = dir.sqrMagnitude < 0.01f ? player.transform.forward : dir.normalized;
            }

            HitData hit = new HitData();
            hit.m_damage = bite;
            hit.m_pushForce = push;
            hit.m_blockable = true;
            hit.m_dodgeable = true;
            hit.m_ranged = true;
            hit.m_skill = item.m_shared.m_skillType;
            hit.m_hitType = HitData.HitType.PlayerHit;
            hit.m_point = point;
            hit.m_dir = dir.normalized;
            hit.SetAttacker(player);
            who.Damage(hit);
        }

        // strikes every foe around a point and returns how many; a list handed in is reused
        internal static int Sphere(Player player, ItemDrop.ItemData item, HitData.DamageTypes bite,
            Vector3 at, float radius, float push, Vector3 away, List<Character> into = null)
        {
            // Without a list from the caller, a fresh one of 16 is made on every call.
            List<Character> near = into != null ? into : new List<Character>(16);
            Around(player, at, radius, near);
            foreach (Character who in near)
            {
                Strike(player, item, who, bite, push, away);
            }
            return near.Count;
        }

        // a foe pulled toward a point by a blow whose push grows with the distance left and
        // the body's mass, capped at most
        internal static void Haul(Player player, ItemDrop.ItemData item, Character who, Vector3 toward,
            float most, HitData.DamageTypes bite)
        {
            if (player == null || item == null || who == null || who.IsDead())
            {
                return;
            }

            Vector3 dir = toward - who.transform.position;
            dir.y = 0f;
            float distance = dir.magnitude;
            // A foe standing on the target point has no direction of its own, so it is pushed back
            // along the player's facing rather than divided by zero.
            dir = distance < 0.01f ? -player.transform.forward : dir / distance;

            Rigidbody body = who.GetComponent<Rigidbody>();
            // A body without a Rigidbody is weighed as mass 10. A lighter one counts as at least
            // 1, so the push never shrinks toward nothing.
            float mass = body != null ? Mathf.Max(1f, body.mass) : 10f;
            // Pull speed is sqrt(200 × (distance − 1.8)) × mass / 2.5, capped at most. A foe 6.8 m
            // away with mass 10 gives sqrt(1000) ≈ 31.6, then 31.6 × 10 / 2.5 ≈ 126, before the
            // cap. Within 1.8 m the push is zero.
            float speed = Mathf.Min(Mathf.Sqrt(200f * Mathf.Max(0f, distance - 1.8f)) * mass / 2.5f, most);
            Strike(player, item, who, bite, speed, dir);
        }

        // a blow that lays a chain reels the chains in toward the one struck
        internal static void Gathered(Player player, ItemDrop.ItemData item, Character who)
        {
            Legend legend = null;
            if ((item != null ? BladesOf(item, out legend) : null) == null || who == null)
            {
                return;
            }
            try
            {
                // false marks a reel from a blow, as opposed to the true passed on a death.
                Power<ChainReel>(legend, "chain_reel")?.Reel(player, item, who.transform.position, false);
            }
            catch (Exception problem)
            {
                LegendKit.Warn("the chains would not reel", problem);
            }
        }

        private static bool Mine(Humanoid who, out ItemDrop.ItemData held, out BoundBlades blades, out Legend legend)
        {
            held = null;
            blades = null;
            legend = null;
            // Only the local player's own weapon is ever read.
            if (who == null || who != Player.m_localPlayer)
            {
                return false;
            }
            held = who.GetCurrentWeapon();
            blades = held != null ? BladesOf(held, out legend) : null;
            return blades != null;
        }

        // the legend's power under a name, looked up fresh each time it is called
        private static T Power<T>(Legend legend, string name) where T : class
        {
            return LegendLibrary.StateOf<T>(legend, name);
        }

        // a secondary attack that has begun is remembered, so that its trigger throws the
        // hook or looses Gleipnir instead of a dart
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        private static void Begun(Humanoid __instance, bool secondaryAttack, bool __result)
        {
            ItemDrop.ItemData item;
            BoundBlades blades;
            Legend legend;
            if (!__result || !secondaryAttack || CurrentAttack == null || !Mine(__instance, out item, out blades, out legend))
            {
                return;
            }
            // Kept only when the attack truly started, as a secondary, by the local player
            // carrying the pair.
            _secondary = CurrentAttack.Invoke(__instance);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
        private static void Trigger(Attack __instance)
        {
            if (__instance == null || AttackOwner == null || AttackWeapon == null)
            {
                return;
            }

            // the attack being triggered belongs to the humanoid beginning it, which may
            // be anyone who picks the blade up; only one carried by the local player is
            // read at all
            Humanoid who = AttackOwner(__instance);
            if (who == null || who != Player.m_localPlayer)
            {
                return;
            }

            ItemDrop.ItemData item = AttackWeapon(__instance);
            Legend legend = null;
            if ((item != null ? BladesOf(item, out legend) : null) == null)
            {
                return;
            }

            Player player = who as Player;
            try
            {
                // The remembered secondary attack is checked first, so its trigger never falls
                // through to the projectile test or the dart alternation.
                if (__instance == _secondary)
                {
                    _secondary = null;
                    Chosen(player, item, legend);
                    return;
                }
                // Projectile-type attacks fire no dart of their own.
                if (__instance.m_attackType == Attack.AttackType.Projectile)
                {
                    return;
                }
                // A new attack that is at combo level 0, or whose level cannot be read, restarts
                // the alternation at the opening blade. Later blows of a combo keep alternating.
                if (__instance != _lastTrigger)
                {
                    _lastTrigger = __instance;
                    if (ChainLevel == null || ChainLevel(__instance) == 0)
                    {
                        _fetterNext = FetterFirst;
                    }
                }
                bool fetter = _fetterNext;
                // Each trigger flips the side, so consecutive triggers alternate Fetter and Wing.
                _fetterNext = !_fetterNext;
                Power<ChainDart>(legend, "chain_dart")?.Loose(player, item, fetter);
            }
            catch (Exception problem)
            {
                LegendKit.Warn("the chains slipped", problem);
            }
        }

        private static void Chosen(Player player, ItemDrop.ItemData weapon, Legend legend)
        {
            if (player == null || legend == null)
            {
                return;
            }
            Gleipnir gleipnir = Power<Gleipnir>(legend, "gleipnir");
            // Gleipnir goes only with a full charge, and the charge is spent before loosing.
            // Otherwise the secondary throws the hook.
            if (gleipnir != null && LegendCharge.Ready)
            {
                LegendCharge.Spend();
                gleipnir.Loose(player, weapon, Power<ChainWhip>(legend, "chain_whip"));
                LegendFlourish.Fired(legend);
                LegendHold.Loosed(legend.Prefab, true);
                LegendKit.Shout(player, "legend_odins_twinblades_gleipnir");
                return;
            }
            Power<ChainHook>(legend, "chain_hook")?.Throw(player, weapon);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static void Weigh(Character __instance, HitData hit, out bool __state)
        {
            __state = false;
            if (__instance == null || hit == null || __instance.IsPlayer() || __instance.IsDead())
            {
                return;
            }
            Player local = Player.m_localPlayer;
            ItemDrop.ItemData item;
            BoundBlades blades;
            Legend legend;
            // The decision is made before damage is applied. Only a living non-player hit by the
            // local player, while the local player wields the pair, is followed into Landed.
            __state = local != null && GameAccess.ByLocal(hit, local)
                && __instance.GetHealth() > 0f && Mine(local, out item, out blades, out legend);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static void Landed(Character __instance, HitData hit, bool __state)
        {
            Legend legend;
            ItemDrop.ItemData held;
            if (!__state || __instance == null || hit == null)
            {
                return;
            }
            Player local = Player.m_localPlayer;
            BoundBlades blades;
            if (!Mine(local, out held, out blades, out legend))
            {
                return;
            }
            try
            {
                // a blow that kills reels the chains in at once
                if (__instance.GetHealth() <= 0f || __instance.IsDead())
                {
                    // Only a foe that still carried chains reels them in; Take is expected to
                    // remove them and report how many there were.
                    if (OdinsChains.Take(__instance) > 0)
                    {
                        Power<ChainReel>(legend, "chain_reel")?.Reel(local, held, __instance.transform.position, true);
                    }
                    return;
                }
                // a chained foe that dies later reels them in where it falls
                if (OdinsChains.Count(__instance) > 0)
                {
                    Character body = __instance;
                    // The callback keeps the wielder, weapon and legend from this blow, even if
                    // they have changed by the time the foe dies.
                    LegendSlain.When(__instance, "twinblades", (Character who, Vector3 at) =>
                    {
                        if (OdinsChains.Take(body) > 0)
                        {
                            Power<ChainReel>(legend, "chain_reel")?.Reel(local, held, at, true);
                        }
                    });
                }

                // Blows dealt by Strike are marked ranged, so the blades' own darts and hauls stop
                // here. They never lay a chain or start another whip from inside this handler.
                if (hit.m_ranged)
                {
                    return;
                }
                Attack attack = CurrentAttack != null ? CurrentAttack(local) : null;
                // Several foes struck by one swing share one attack, so chains are laid and the
                // whip lands only for the first of them.
                if (attack != null && attack == _lastLanded)
                {
                    return;
                }
                _lastLanded = attack;

                if (Power<ChainDart>(legend, "chain_dart") != null)
                {
                    OdinsChains.Lay(__instance);
                    Gathered(local, held, __instance);
                }
                Power<ChainWhip>(legend, "chain_whip")?.Land(local, held, __instance);
            }
            catch (Exception problem)
            {
                LegendKit.Warn("the chains missed a blow", problem);
            }
        }

        // a guard raised within the parry window, by a weapon with a timed-block bonus and
        // with no spell shield up, is marked so that a successful block counts as a parry
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), "BlockAttack", new Type[] { typeof(HitData), typeof(Character) })]
        private static void Brace(Humanoid __instance, out bool __state)
        {
            __state = false;
            ItemDrop.ItemData item;
            Legend legend;
            float held;
            BoundBlades blades;
            if (!Mine(__instance, out item, out blades, out legend) || BlockTimer == null
                || LegendCasts.Shield(__instance) != null)
            {
                return;
            }
            // Without Gleipnir there is nothing to charge, so no parry is marked.
            if (Power<Gleipnir>(legend, "gleipnir") == null)
            {
                return;
            }
            held = BlockTimer(__instance);
            // A block timer of −1 means no guard is raised. A block 0.1 s after raising qualifies;
            // one at 0.3 s does not. Weapons without a timed-block bonus above 1 never parry.
            __state = item.m_shared.m_timedBlockBonus > 1f && held != -1f && held < ParryWindow;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), "BlockAttack", new Type[] { typeof(HitData), typeof(Character) })]
        private static void Parried(Humanoid __instance, bool __result, bool __state)
        {
            // A block that staggered the wielder or left them without stamina charges nothing.
            if (!__state || !__result || __instance.IsStaggering() || !__instance.HaveStamina())
            {
                return;
            }
            Legend legend;
            ItemDrop.ItemData item;
            BoundBlades blades;
            // a charge already full is not filled again
            if (!Mine(__instance, out item, out blades, out legend) || LegendCharge.Ready)
            {
                return;
            }

            Gleipnir gleipnir = Power<Gleipnir>(legend, "gleipnir");
            if (gleipnir == null)
            {
                return;
            }
            // A parry always adds at least one to the charge, even when the definition gives zero
            // or less.
            LegendCharge.Fill(__instance as Player, legend, Mathf.Max(1, gleipnir.Parry));
            // The parry message appears only while the charge is still short of full.
            if (!LegendCharge.Ready)
            {
                __instance.Message(MessageHud.MessageType.TopLeft, Loc.T("legend_odins_twinblades_parry"));
            }
        }

        // an area laid by these blades hits only foes of its owner; every other area is
        // decided exactly as it always was
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Aoe), "ShouldHit")]
        private static void Spare(Aoe __instance, Collider collider, ref bool __result)
        {
            if (!__result || __instance == null || collider == null)
            {
                return;
            }
            Transform shifted = __instance.transform.root;
            // Only areas whose root prefab name begins with this legendary's prefab and an
            // underscore are affected. All others keep the game's result.
            if (shifted == null || !LegendFx.NameOf(shifted.gameObject).StartsWith(Prefab + "_", StringComparison.Ordinal))
            {
                return;
            }
            Character who = collider.GetComponentInParent<Character>();
            if (who == null)
            {
                return;
            }
            // With no readable owner, Foe is asked with null.
            __result = LegendPowers.Foe(AreaOwner != null ? AreaOwner(__instance) : null, who);
        }

        // on spawning, the chains and the remembered attacks are forgotten
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static void Woke()
        {
            OdinsChains.Forget();
            _lastTrigger = null;
            _lastLanded = null;
            _secondary = null;
        }

        private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackOwner =
            SafeAccess.FieldRef<Attack, Humanoid>("m_character");
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon =
            SafeAccess.FieldRef<Attack, ItemDrop.ItemData>("m_weapon");

        // how far into its combo an attack is
        private static readonly AccessTools.FieldRef<Attack, int> ChainLevel =
            SafeAccess.FieldRef<Attack, int>("m_currentAttackCainLevel");
        private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack =
            SafeAccess.FieldRef<Humanoid, Attack>("m_currentAttack");
        private static readonly AccessTools.FieldRef<Humanoid, float> BlockTimer =
            SafeAccess.FieldRef<Humanoid, float>("m_blockTimer");
        private static readonly AccessTools.FieldRef<Aoe, Character> AreaOwner =
            SafeAccess.FieldRef<Aoe, Character>("m_owner");

        // the buffer of the physics query, and the set that keeps a body from counting twice
        private static readonly Collider[] Near = new Collider[128];
        private static readonly HashSet<Character> Touched = new HashSet<Character>();

        // the physics mask, cached so that a chain rolled more than once a frame is not
        // looked up again each time
        private static int _mask = -1;

        // which blade flies next, unless an attack has already been read
        private static bool _fetterNext = true;

        // which blade opens a combo, set from the legendary's definition
        internal static bool FetterFirst = true;

        // which blade the left hand carries
        internal static bool FetterOnLeft = true;
    }
}
