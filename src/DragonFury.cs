/*
 * Gives wild dragons a periodic area attack in three timed phases. A Harmony postfix on character
 * startup adds the component to characters whose prefab name resolves to a dragon kind. After
 * that, each instance's Update polls its own timer and, on the network owner only, takes the AI's
 * current target and calls Cast. Cast broadcasts an RPC so peers shake their cameras, then runs
 * the Attack coroutine locally. That coroutine spawns breath projectiles, then meteors or
 * lightning strikes, then a ring of ground effects that damage enemies through Hit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The wild dragons' AOE: a volley of elemental breath toward the target,
    /// then meteors or lightning strikes around it, then a ring of the same
    /// element's ground effects around the target. Enemies in reach take the
    /// element's damage and a push.
    /// </summary>
    [HarmonyPatch]
    internal sealed class DragonFury : MonoBehaviour
    {
        /// <summary>
        /// Registered in Awake and invoked in Cast; both must use this same string.
        /// </summary>
        internal const string Rpc = "MP_DragonFury";
        internal static Synced<bool> Enabled;
        internal static bool Force;

        /// <summary>
        /// A null Enabled counts as off unless Force is set, and Force wins over the synced value.
        /// </summary>
        internal static bool On => Force || (Enabled != null && Enabled.Value);

        [HarmonyPostfix, HarmonyPatch(typeof(Character), "Awake")]
        private static void Attach(Character __instance)
        {
            // The component check keeps a second copy from being added to an object that already
            // has one.
            if (__instance == null || __instance.GetComponent<DragonFury>() != null)
                return;
            // Only prefabs that WildDragons maps to a kind get the component; all other characters
            // are left untouched.
            if (WildDragons.KindOf(Utils.GetPrefabName(__instance.gameObject)) != null)
                __instance.gameObject.AddComponent<DragonFury>();
        }

        private ZNetView _view;
        private Character _body;
        private MonsterAI _ai;
        /// <summary>
        /// Null when the prefab has no kind; Update and Cast then do nothing.
        /// </summary>
        private WildDragonKind _kind;
        /// <summary>
        /// Time.time at or after which Update may try to attack again.
        /// </summary>
        private float _next;

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _body = GetComponent<Character>();
            _ai = GetComponent<MonsterAI>();
            _kind = WildDragons.KindOf(Utils.GetPrefabName(gameObject));
            // The first attempt comes 8–14 seconds after wake-up, which staggers dragons spawned
            // together.
            _next = Time.time + UnityEngine.Random.Range(8f, 14f);
            // The handler is registered only when the view is valid at wake-up; otherwise Show
            // never runs for this instance.
            if (_view != null && _view.IsValid())
                _view.Register<Vector3, int>(Rpc, Show);
        }

        private void Update()
        {
            // Attacks are scheduled only on the owning peer, for a living, untamed dragon whose
            // timer has passed.
            if (!On || _kind == null || _view == null || !_view.IsValid() || !_view.IsOwner()
                || _body == null || _body.IsDead() || _body.IsTamed() || Time.time < _next)
                return;
            Character target = _ai != null ? _ai.GetTargetCreature() : null;
            // With no target, or a target beyond 45 units, the check repeats in 2 seconds rather
            // than after a full cooldown.
            if (target == null || Vector3.Distance(target.transform.position, transform.position) > 45f)
            {
                _next = Time.time + 2f;
                return;
            }
            // The 12–18 second cooldown counts from the start of the cast, and the attack itself
            // runs for roughly 3 to 6 seconds.
            _next = Time.time + UnityEngine.Random.Range(12f, 18f);
            Cast(target.transform.position);
        }

        /// <summary>Announces the attack to everybody and runs it, only where the view is owned.</summary>
        internal void Cast(Vector3 at)
        {
            // Cast is internal and can be called directly, so it repeats the owner check; on other
            // peers it does nothing.
            if (_view == null || !_view.IsValid() || _kind == null || !_view.IsOwner()) return;
            // Everybody includes the caller, so the owner also receives Show; the element is sent
            // as its int value.
            _view.InvokeRPC(ZNetView.Everybody, Rpc, at, (int)_kind.Element);
            // Damage and spawning happen only in this owner-side coroutine; the RPC carries only
            // the shake.
            StartCoroutine(Attack(at, _kind.Element));
        }

        private void Show(long sender, Vector3 at, int element)
        {
            // Shakes the camera near the point; the element argument does not change it.
            if (GameCamera.instance != null)
                GameCamera.instance.AddShake(at, 60f, 2.5f, false);
        }

        /// <summary>Valheim's own assets, asset names unchanged.</summary>
        private static string[] Looks(DragonElement element)
        {
            // Index 0 spawns at every ring point, index 1 once at the centre, and index 2 half a
            // unit above each ring point; Wind and any other element use the default set.
            switch (element)
            {
                case DragonElement.Fire:
                    return new[] { "fx_lavabomb_explosion", "fx_fireskeleton_nova", "vfx_FireballHit" };
                case DragonElement.Frost:
                    return new[] { "fx_fenring_icenova", "fx_frozenking_chain_ground_impact_1", "fx_iceshard_hit" };
                case DragonElement.Lightning:
                    return new[] { "fx_JotunWitch_LightningBolt_Explosion", "fx_Lightning", "fx_chainlightning_hit" };
                case DragonElement.Poison:
                    return new[] { "fx_vinegreen_destruction", "fx_gdking_rootspawn", "fx_greenroots_projectile_hit" };
                default:
                    return new[] { "vfx_seekerbrute_groundslam", "fx_eikthyr_stomp", "vfx_troll_groundslam" };
            }
        }

        /// <summary>The breath projectile for the dragon's kind and element.</summary>
        private string Breath()
        {
            // The Ash kind overrides its element's projectile.
            if (_kind.Key == "Ash") return "charred_fireball_projectile";
            switch (_kind.Element)
            {
                case DragonElement.Fire: return "staff_fireball_projectile";
                case DragonElement.Frost: return "dragon_ice_projectile";
                case DragonElement.Poison: return "BonemawSerpent_projectile";
                case DragonElement.Lightning: return "JotunWitch_projectile_lightningbolt";
                default: return "Fader_Roar_Projectile";
            }
        }

        private string Meteor()
        {
            // Non-Ash Lightning and Poison get null; Attack then uses direct strikes for Lightning
            // and spawns nothing in that phase for Poison.
            if (_kind.Key == "Ash") return "projectile_meteor_fader";
            switch (_kind.Element)
            {
                case DragonElement.Fire:
                case DragonElement.Wind: return "projectile_meteor";
                case DragonElement.Frost: return "projectile_FimbulvinterMeteor";
                default: return null;
            }
        }

        /// <summary>The centre and one ring around it — seven points for fire and lightning, four otherwise. Pure, for tests.</summary>
        internal static List<Vector3> Points(Vector3 at, DragonElement element)
        {
            List<Vector3> points = new List<Vector3> { at };
            // Fire gives 7 points 6 units out, spaced 2π/7 (about 51°) apart, so 8 points in all.
            // Frost gives 4 points 3 units out at 0°, 90°, 180° and 270°, so 5 in all.
            int points_per_ring = (element == DragonElement.Fire || element == DragonElement.Lightning) ? 7 : 4;
            float ring = element == DragonElement.Frost ? 3f : 6f;
            for (int i = 0; i < points_per_ring; i++)
            {
                float angle = i * Mathf.PI * 2f / points_per_ring;
                // Ring points drop to ground height, while the centre keeps the y it was given.
                points.Add(Ground(at + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * ring));
            }
            return points;
        }

        private static Vector3 Ground(Vector3 p)
        {
            // Keeps the incoming height when there is no zone system or no solid surface is found.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(p, out float h))
                p.y = h;
            return p;
        }

        private static GameObject Make(string name, Vector3 at, Quaternion turn, float scale)
        {
            // A null name, no scene or an unknown prefab gives null. Some callers ignore the
            // result, so a missing asset just drops that effect.
            GameObject prefab = name != null && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab == null) return null;
            GameObject instance = UnityEngine.Object.Instantiate(prefab, at, turn);
            // Multiplies the prefab's own scale rather than replacing it.
            instance.transform.localScale *= scale;
            return instance;
        }

        /// <summary>
        /// Every phase deals a fraction of this base amount; it is 60 when there is no kind.
        /// </summary>
        private float Amount => _kind == null ? 60f : _kind.Breath;

        /// <summary>
        /// Seven breath shots from the dragon's head toward the target, then
        /// meteors or lightning strikes scattered around it, then the ring of
        /// that element's ground effects.
        /// </summary>
        private IEnumerator Attack(Vector3 at, DragonElement element)
        {
            string breath = Breath();
            for (int shot = 0; shot < 7; shot++)
            {
                // The head point is read for each shot, so the volley follows a moving dragon;
                // without a body it uses 3 units above the pivot.
                Vector3 from = _body != null ? _body.GetHeadPoint() : transform.position + Vector3.up * 3f;
                // Aims 0.8 above the target with up to 1.2 units of random scatter, and the shot
                // starts 1.5 units out along that direction.
                Vector3 to = (at + Vector3.up * 0.8f + UnityEngine.Random.insideUnitSphere * 1.2f - from).normalized;
                GameObject instance = Make(breath, from + to * 1.5f, Quaternion.LookRotation(to), 1.3f);
                Projectile burst = instance != null ? instance.GetComponent<Projectile>() : null;
                if (burst != null)
                {
                    // Elemental damage with a light push, the dragon as attacker.
                    HitData count = new HitData();
                    // With the default 60, each shot carries 7.2 elemental damage.
                    Element(count, element, Amount * 0.12f);
                    count.m_pushForce = element == DragonElement.Wind ? 60f : 15f;
                    // Flies at 34 units per second with the dragon as owner.
                    burst.Setup(_body, to * 34f, 20f, count, null, null);
                }
                yield return new WaitForSeconds(0.2f);
            }
            string meteor = Meteor();
            // Ash gets nine strikes and other kinds six, each landing within 7 units of the
            // target.
            int hits = _kind.Key == "Ash" ? 9 : 6;
            for (int shot = 0; shot < hits; shot++)
            {
                Vector2 spot = UnityEngine.Random.insideUnitCircle * 7f;
                Vector3 target = Ground(at + new Vector3(spot.x, 0f, spot.y));
                if (element == DragonElement.Lightning)
                {
                    Make("fx_Lightning", target, Quaternion.identity, 1.2f);
                    Make("fx_JotunWitch_LightningBolt_Explosion", target, Quaternion.identity, 1f);
                    // No once-set is passed here, so an enemy near several strikes takes 40% of
                    // Amount (24 at 60) from each; reach is 3 plus Hit's 1-unit margin.
                    Hit(target, 3f, Amount * 0.4f, element, 30f, null);
                }
                else if (meteor != null)
                {
                    // A meteor starts 34 units above its spot with up to 6 units of sideways
                    // offset, then flies straight at the spot at 38 units per second.
                    Vector3 start = target + new Vector3(UnityEngine.Random.Range(-6f, 6f), 34f, UnityEngine.Random.Range(-6f, 6f));
                    GameObject instance = Make(meteor, start, Quaternion.LookRotation(target - start), 1f);
                    Projectile burst = instance != null ? instance.GetComponent<Projectile>() : null;
                    if (burst != null)
                    {
                        HitData count = new HitData();
                        Element(count, element, Amount * 0.3f);
                        // This adds to what Element set. For Wind, both parts land in blunt, so 60
                        // gives 18 + 6 = 24 blunt; for Fire it gives 18 fire plus 6 blunt.
                        count.m_damage.m_blunt += Amount * 0.1f;
                        count.m_pushForce = 40f;
                        burst.Setup(_body, (target - start).normalized * 38f, 30f, count, null, null);
                    }
                }
                yield return new WaitForSeconds(UnityEngine.Random.Range(0.12f, 0.3f));
            }
            yield return new WaitForSeconds(0.5f);
            string[] looks = Looks(element);
            // The centre effect plays once, at 2.2 scale, before the ring starts.
            Make(looks[1], at, Quaternion.identity, 2.2f);
            // This set lives only for the ring; the breath and strike phases can hit the same
            // enemy again.
            HashSet<Character> burst_once = new HashSet<Character>();
            foreach (Vector3 point in Points(at, element))
            {
                // The wait comes before each point, so a Frost or Wind ring appears almost at
                // once, while other rings ripple out at 0.15 seconds per point.
                yield return new WaitForSeconds(element == DragonElement.Frost || element == DragonElement.Wind ? 0.02f : 0.15f);
                Make(looks[0], point, Quaternion.identity, element == DragonElement.Fire ? 1.6f : 1.3f);
                Make(looks[2], point + Vector3.up * 0.5f, Quaternion.identity, 1.4f);
                // Every enemy is hit once per burst, not once per point.
                Hit(point, 3.2f, Amount * 0.5f, element, element == DragonElement.Wind ? 120f : 40f, burst_once);
            }
        }

        /// <summary>
        /// Sets rather than adds the one field for the element, so a second call overwrites it;
        /// Wind and unknown elements become blunt.
        /// </summary>
        private static void Element(HitData blow, DragonElement element, float amount)
        {
            switch (element)
            {
                case DragonElement.Fire: blow.m_damage.m_fire = amount; break;
                case DragonElement.Frost: blow.m_damage.m_frost = amount; break;
                case DragonElement.Lightning: blow.m_damage.m_lightning = amount; break;
                case DragonElement.Poison: blow.m_damage.m_poison = amount; break;
                default: blow.m_damage.m_blunt = amount; break;
            }
        }

        /// <summary>
        /// Damages and pushes every living enemy of the dragon within reach of
        /// the point; the caster is never hit by its own attack.
        /// </summary>
        private void Hit(Vector3 p, float radius, float amount, DragonElement element, float push, HashSet<Character> once)
        {
            foreach (Character enemy in Character.GetAllCharacters())
            {
                // once.Add runs last, so only an enemy that passes every other check is recorded.
                // An enemy out of reach at an early point can still be hit at a later one. Reach
                // is radius plus 1, measured to the enemy's centre point.
                if (enemy == null || enemy == _body || enemy.IsDead()
                    || !BaseAI.IsEnemy(_body, enemy) || Vector3.Distance(enemy.GetCenterPoint(), p) > radius + 1f
                    || (once != null && !once.Add(enemy))) continue;
                HitData blow = new HitData();
                blow.m_point = enemy.GetCenterPoint();
                // The push points away from the dragon, not away from the impact point.
                blow.m_dir = (enemy.transform.position - transform.position).normalized;
                blow.m_pushForce = push;
                blow.SetAttacker(_body);
                Element(blow, element, amount);
                enemy.Damage(blow);
            }
        }
    }
}
