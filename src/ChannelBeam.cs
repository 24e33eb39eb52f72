/*
 * Turns an existing game projectile into a straight-flying bolt prefab and fires a timed burst of
 * those bolts from the local player. Make clones the projectile named by the rule, optionally adds
 * a second prefab through Braid, and stores both on the rule. Start then arms the static channel
 * state. Tick must be called repeatedly to release the bolts that are due, and Loose and Bite
 * spawn each bolt with damage taken from the held item. All state is static, so one channel runs
 * at a time, and each rule has its own cooldown in ReadyAt. A Harmony prefix blocks ordinary
 * attacks by the channeling character until the burst ends.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class ChannelBeam
    {
        /// <summary>
        /// The rule, player and item of the active channel, set by Start and cleared by Stop.
        /// </summary>
        private static BeamRule _rule;
        private static Player _from;
        private static ItemDrop.ItemData _with;
        /// <summary>
        /// Bolts still to fire; a positive value is what makes Channeling true.
        /// </summary>
        private static int _left;
        /// <summary>
        /// Time.time at which the next bolt is due, advanced by Gap per bolt.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Outlives the channel, so Busy stays true until the last bolt has had its full lifetime
        /// plus 0.2 s.
        /// </summary>
        private static float _busyUntil;
        /// <summary>
        /// Flips on every bolt to alternate between the two prefabs, and is not reset between
        /// channels.
        /// </summary>
        private static bool _other;

        internal static bool Channeling { get { return _left > 0; } }
        internal static bool Busy { get { return Channeling || Time.time < _busyUntil; } }

        /// <summary>
        /// Returns the registered prefab for name, creating it on the first call. Returns null for
        /// missing inputs, an absent source projectile or a failed clone. When the prefab already
        /// exists, rule.Made and the twin are still bound, so a new rule object can reuse it.
        /// </summary>
        internal static GameObject Make(string name, BeamRule rule)
        {
            if (string.IsNullOrEmpty(name) || rule == null)
            {
                return null;
            }

            GameObject already = PrefabManager.Instance.GetPrefab(name);
            if (already == null)
            {
                // Runs before the parent lookup because it may replace rule.Projectile. It runs
                // only on first creation, so when the prefab already exists the rule keeps its own
                // Speed, Bolts, Gap and Spread.
                ReadAttack(rule);

                GameObject parent = PrefabManager.Instance.GetPrefab(rule.Projectile);
                if (parent == null || parent.GetComponent<Projectile>() == null)
                {
                    Plugin.Log.LogWarning("Channel beam: the game has no " + rule.Projectile + " to channel, so " + name + " is left out.");
                    return null;
                }

                already = PrefabManager.Instance.CreateClonedPrefab(name, parent);
                if (already == null)
                {
                    return null;
                }

                Projectile made = already.GetComponent<Projectile>();

                // Damage is cleared here because Bite builds it for each bolt and passes it to
                // Setup. Zero gravity and drag keep the bolt straight at constant speed, and ttl
                // is its lifetime in seconds.
                made.m_damage = new HitData.DamageTypes();
                made.m_gravity = 0f;
                made.m_drag = 0f;
                made.m_ttl = rule.Life;
                made.m_hitOwner = false;

                // Strips what the source projectile would drop, spawn or apply on hit, so the
                // clone brings none of that along.
                made.m_respawnItemOnHit = false;
                made.m_spawnOnHit = null;
                made.m_spawnItem = null;
                made.m_randomSpawnOnHit = new List<GameObject>();
                made.m_statusEffect = "";

                // If rule.Hit names no prefab, the source projectile's own hit effects stay.
                GameObject hitEffect = PrefabManager.Instance.GetPrefab(rule.Hit);
                if (hitEffect != null)
                {
                    made.m_hitEffects = new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = hitEffect, m_enabled = true, m_variant = -1 } } };
                }

                // A tint with zero alpha means the colours are left as they are.
                if (rule.Tint.a > 0f)
                {
                    Tint(already, rule.Tint);
                }

                PrefabManager.Instance.AddPrefab(new CustomPrefab(already, false));

                Plugin.Detail("Channel beam: " + name + " is cloned from " + rule.Projectile + ", " + rule.Bolts + " bolts " + rule.Gap + " s apart at " + rule.Speed + " m/s, spread " + rule.Spread + " degrees.");
            }

            rule.Made = already;

            // A failed twin leaves Twin null, and Loose then fires only Made.
            if (!string.IsNullOrEmpty(rule.Other))
            {
                rule.Twin = Braid(name + "_Twin", rule);
            }

            return already;
        }

        /// <summary>
        /// Strips the clone the same way Make does, but adds no tint or custom hit effect. An
        /// existing prefab of that name is returned as is.
        /// </summary>
        private static GameObject Braid(string name, BeamRule rule)
        {
            GameObject made = PrefabManager.Instance.GetPrefab(name);
            if (made != null)
            {
                return made;
            }

            GameObject parent = PrefabManager.Instance.GetPrefab(rule.Other);
            if (parent == null || parent.GetComponent<Projectile>() == null)
            {
                Plugin.Log.LogWarning("Channel beam: the game has no " + rule.Other + " for the second half of " + name + ", so the beam runs on one element. Everything else is unaffected.");
                return null;
            }

            made = PrefabManager.Instance.CreateClonedPrefab(name, parent);
            if (made == null)
            {
                return null;
            }

            Projectile it = made.GetComponent<Projectile>();

            it.m_damage = new HitData.DamageTypes();
            it.m_gravity = 0f;
            it.m_drag = 0f;
            it.m_ttl = rule.Life;
            it.m_hitOwner = false;

            it.m_respawnItemOnHit = false;
            it.m_spawnOnHit = null;
            it.m_spawnItem = null;
            it.m_randomSpawnOnHit = new List<GameObject>();
            it.m_statusEffect = "";

            PrefabManager.Instance.AddPrefab(new CustomPrefab(made, false));

            Plugin.Detail("Channel beam: " + name + " is cloned from " + rule.Other + " as the second half of the beam.");
            return made;
        }

        /// <summary>
        /// Copies values from the item's attack over the rule, but only where the attack has a
        /// usable value: the projectile when set, a positive speed, a burst of more than one, and a
        /// positive interval. With no item, ItemDrop or attack, the rule is unchanged.
        /// </summary>
        private static void ReadAttack(BeamRule rule)
        {
            GameObject from = string.IsNullOrEmpty(rule.Item) ? null : PrefabManager.Instance.GetPrefab(rule.Item);
            ItemDrop drop = from == null ? null : from.GetComponent<ItemDrop>();
            Attack a = drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null ? null : drop.m_itemData.m_shared.m_attack;
            if (a == null)
            {
                return;
            }

            if (a.m_attackProjectile != null)
            {
                rule.Projectile = a.m_attackProjectile.name;
            }

            if (a.m_projectileVel > 0f)
            {
                rule.Speed = a.m_projectileVel;
            }

            if (a.m_projectileBursts > 1)
            {
                rule.Bolts = a.m_projectileBursts;
            }

            if (a.m_burstInterval > 0f)
            {
                rule.Gap = a.m_burstInterval;
            }

            // Unlike the others, Spread is always overwritten once an attack is found, clamped to
            // at least 0.
            rule.Spread = Mathf.Max(0f, a.m_projectileAccuracy);
        }

        /// <summary>
        /// Recolours particle start colours, renderer materials and lights on the clone. Each
        /// material is copied before editing, so the source projectile's shared materials keep
        /// their colours.
        /// </summary>
        private static void Tint(GameObject made, Color tint)
        {
            foreach (ParticleSystem system in made.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = system.main;
                main.startColor = new ParticleSystem.MinMaxGradient(tint);
            }

            foreach (Renderer each in made.GetComponentsInChildren<Renderer>(true))
            {
                Material[] materials = each.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i] == null)
                    {
                        continue;
                    }

                    Material re = new Material(materials[i]);
                    re.name = materials[i].name + "_Amber";
                    foreach (string prop in new[] { "_Color", "_TintColor", "_EmissionColor" })
                    {
                        if (!re.HasProperty(prop))
                        {
                            continue;
                        }

                        Color was = re.GetColor(prop);
                        // The tint is scaled by the brightest channel of the old colour when that
                        // channel exceeds 1, which keeps HDR intensity. For example, old emission
                        // (0, 3, 1.5) with tint (1, 0.6, 0.1) becomes (3, 1.8, 0.3), and the alpha
                        // is multiplied too.
                        re.SetColor(prop, new Color(tint.r, tint.g, tint.b, was.a) * Mathf.Max(1f, Mathf.Max(was.r, Mathf.Max(was.g, was.b))));
                    }

                    materials[i] = re;
                }

                each.sharedMaterials = materials;
            }

            foreach (Light each in made.GetComponentsInChildren<Light>(true))
            {
                each.color = tint;
            }
        }

        /// <summary>
        /// Seconds left before the rule can start again, or 0 for a null rule or one never started.
        /// </summary>
        internal static float CoolLeft(BeamRule rule)
        {
            float ready;
            return rule == null || !ReadyAt.TryGetValue(rule, out ready) ? 0f : Mathf.Max(0f, ready - Time.time);
        }

        /// <summary>
        /// Refuses when a channel is already running, the rule has no built prefab, its cooldown is
        /// pending, or LegendWaking.Opens rejects the item. On success the first bolt is due at
        /// once, and the cooldown counts from the start, not from the end of the burst.
        /// </summary>
        internal static bool Start(Player player, ItemDrop.ItemData item, BeamRule rule)
        {
            if (player == null || item == null || rule == null || rule.Made == null || Channeling || CoolLeft(rule) > 0f)
            {
                return false;
            }

            if (!LegendWaking.Opens(item, 1))
            {
                return false;
            }

            _rule = rule;
            _from = player;
            _with = item;
            _left = rule.Bolts;
            _next = Time.time;
            ReadyAt[rule] = Time.time + rule.Cooldown;

            return true;
        }

        internal static void Stop()
        {
            _left = 0;
            _rule = null;
            _from = null;
            _with = null;
        }

        /// <summary>
        /// Fires every bolt whose time has come. _next advances from the scheduled time, not from
        /// now, so a slow frame can release several bolts at once. With Gap 0.1 and a 0.25 s stall
        /// after the first bolt, the bolts due at 0.1 and 0.2 both fire in one call.
        /// </summary>
        internal static void Tick()
        {
            if (_left <= 0)
            {
                return;
            }

            Player player = _from;
            // Drops the channel if the player is gone, is not the local player, has died, or the
            // rule has lost its prefab.
            if (player == null || player != Player.m_localPlayer || player.IsDead() || _rule == null || _rule.Made == null)
            {
                Stop();
                return;
            }

            while (_left > 0 && Time.time >= _next)
            {
                Loose(player, _with, _rule);
                _left--;

                _next = _next + _rule.Gap;
                _busyUntil = Time.time + _rule.Gap + _rule.Life + 0.2f;
            }

            if (_left <= 0)
            {
                Stop();
            }
        }

        /// <summary>
        /// Spawns one bolt Lift metres above the player's centre and Ahead metres along the aim.
        /// The bolt's direction is jittered by up to Spread degrees in pitch and in yaw, while its
        /// spawn point uses the unjittered aim.
        /// </summary>
        private static void Loose(Player player, ItemDrop.ItemData item, BeamRule rule)
        {
            Vector3 from = player.GetCenterPoint() + Vector3.up * rule.Lift;

            Vector3 dir = player.GetAimDir(from);
            if (dir.sqrMagnitude < 0.01f)
            {
                dir = player.transform.forward;
            }
            dir.Normalize();

            // The cross product with up vanishes when aiming straight up or down, so the player's
            // right vector becomes the pitch axis.
            Vector3 cross = Vector3.Cross(dir, Vector3.up);
            if (cross.sqrMagnitude < 0.001f)
            {
                cross = player.transform.right;
            }

            Vector3 fly = Quaternion.AngleAxis(Random.Range(-rule.Spread, rule.Spread), Vector3.up) * (Quaternion.AngleAxis(Random.Range(-rule.Spread, rule.Spread), cross.normalized) * dir);
            Vector3 at = from + dir * rule.Ahead;

            // With a twin, bolts alternate between Made and Twin, each carrying its own damage
            // kind. Without one, kind -1 tells Bite to split the damage over both kinds.
            bool braid = rule.Twin != null;
            GameObject which = braid && _other ? rule.Twin : rule.Made;
            int kind = braid ? (_other ? rule.SecondKind : rule.FirstKind) : -1;
            _other = !_other;

            GameObject shot = Object.Instantiate(which, at, Quaternion.LookRotation(fly));
            IProjectile made = shot == null ? null : shot.GetComponent<IProjectile>();
            if (made == null)
            {
                return;
            }

            made.Setup(player, fly * rule.Speed, -1f, Bite(player, item, rule, kind), item, null);
        }

        /// <summary>
        /// Sums all eight damage types of the item and scales the total by Share and the player's
        /// random skill factor. For example, 40 damage, Share 0.25 and a factor of 0.9 give 9. With
        /// no item, damage is 0 and the skill stays Spears.
        /// </summary>
        private static HitData Bite(Player player, ItemDrop.ItemData item, BeamRule rule, int kind)
        {
            HitData data = new HitData();

            float source = 0f;
            Skills.SkillType skill = Skills.SkillType.Spears;

            if (item != null && item.m_shared != null)
            {
                HitData.DamageTypes b = item.GetDamage();
                source = b.m_blunt + b.m_slash + b.m_pierce + b.m_fire + b.m_frost + b.m_lightning + b.m_poison + b.m_spirit;
                skill = item.m_shared.m_skillType;
            }

            float whole = source * rule.Share * player.GetRandomSkillFactor(skill);

            // A single-prefab beam gives half to each kind, so 9 becomes 4.5 plus 4.5. If both
            // kinds are equal, all 9 lands in one type.
            if (kind < 0)
            {
                Put(ref data.m_damage, rule.FirstKind, whole * 0.5f);
                Put(ref data.m_damage, rule.SecondKind, whole * 0.5f);
            }
            else
            {
                Put(ref data.m_damage, kind, whole);
            }

            data.m_pushForce = 10f;
            data.m_skill = skill;
            data.m_skillRaiseAmount = 0.1f;
            data.m_dodgeable = true;
            data.m_blockable = true;
            data.m_hitType = HitData.HitType.PlayerHit;
            data.SetAttacker(player);

            return data;
        }

        /// <summary>
        /// Kinds 3 to 7 go to fire, frost, lightning, poison and spirit. Any other value, including
        /// -1, goes to blunt.
        /// </summary>
        private static void Put(ref HitData.DamageTypes bite, int kind, float amount)
        {
            switch (kind)
            {
                case 3: bite.m_fire += amount; break;
                case 4: bite.m_frost += amount; break;
                case 5: bite.m_lightning += amount; break;
                case 6: bite.m_poison += amount; break;
                case 7: bite.m_spirit += amount; break;
                default: bite.m_blunt += amount; break;
            }
        }

        /// <summary>
        /// Bite's total before the random skill factor, or 0 for a null item or rule.
        /// </summary>
        internal static float PerBolt(ItemDrop.ItemData item, BeamRule rule)
        {
            if (item == null || rule == null)
            {
                return 0f;
            }

            HitData.DamageTypes b = item.GetDamage();
            return (b.m_blunt + b.m_slash + b.m_pierce + b.m_fire + b.m_frost + b.m_lightning + b.m_poison + b.m_spirit) * rule.Share;
        }

        /// <summary>
        /// While a channel runs, StartAttack on the channeling character returns false and the
        /// original method is skipped. Other characters, and all idle cases, run normally.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static bool HoldWhileChanneling(Humanoid __instance, ref bool __result)
        {
            if (!Channeling || __instance == null || __instance != _from)
            {
                return true;
            }

            __result = false;
            return false;
        }

        /// <summary>
        /// Maps each started rule to the Time.time from which it may start again.
        /// </summary>
        private static readonly Dictionary<BeamRule, float> ReadyAt = new Dictionary<BeamRule, float>();
    }
}
