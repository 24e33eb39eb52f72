/*
 * Builds a thrown rune whose shot, cloned from the BombOoze projectile, does nothing on impact but
 * stays where it lands and burns as a fuse. Register has to run first: it clones and strips the
 * projectile, adds EldkollFuse to it, registers the separate blast prefab, and then adds the item
 * through RuneDevices. In play, the projectile's hit callback lights the fuse. The owning client
 * counts burn time until RuneAirMath.FuseDone says it is done, then Blast spawns the blast prefab
 * there, whose Aoe deals mining and chopping damage to props around it. Spared tells which hit
 * objects are left alone.
 */
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Managers;

namespace CysaRa.Content
{
    internal static class Eldkoll
    {
        private const string Base = "BombOoze";
        /// <summary>
        /// Static, so the missing-blast warning in Blast is logged at most once for as long as the
        /// game runs.
        /// </summary>
        private static bool _warned;

        /// <summary>
        /// Returns null when BombOoze, its projectile, the projectile clone or the blast prefab
        /// cannot be had, and otherwise the recipe that RuneDevices.AddItem gives back.
        /// </summary>
        internal static Recipe Register(RequirementConfig[] needs, int level)
        {
            GameObject iron = PrefabManager.Instance.GetPrefab(Base);
            // The null-conditional chain gives null rather than throwing when the item, its shared
            // data or its attack is missing.
            GameObject source = iron != null ? iron.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack?.m_attackProjectile : null;
            if (source == null)
            {
                Plugin.Log.LogWarning("Rune devices could not find BombOoze or its projectile, so the Eldkoll is not made this session.");
                return null;
            }

            GameObject shot = PrefabManager.Instance.CreateClonedPrefab("MP_Rune_Eldkoll_projectile", source);
            Projectile p = shot != null ? shot.GetComponent<Projectile>() : null;
            if (p == null)
            {
                Plugin.Log.LogWarning("Rune devices could not clone the BombOoze projectile, so the Eldkoll is not made this session.");
                return null;
            }

            // Stuck in the ground, it does not burst where it landed. It burns, on the ground,
            // then it goes off as the blast, and that blast damages what is around it.
            p.m_damage = default;
            // All the impact behaviour is cleared here (area, status effect, force, spawns and
            // effects), so a hit only matters through the onHit callback that lights the fuse.
            p.m_aoe = 0f;
            p.m_statusEffect = "";
            p.m_attackForce = 0f;
            p.m_spawnOnHit = null;
            p.m_randomSpawnOnHit = new System.Collections.Generic.List<GameObject>();
            p.m_spawnOnTtl = false;
            p.m_spawnItem = null;
            p.m_respawnItemOnHit = false;
            p.m_hitEffects = new EffectList();
            p.m_spawnOnHitEffects = new EffectList();
            // The shot stays after hitting anything, but without attaching to a body or bone, so
            // the fuse burns at the spot where it came to rest.
            p.m_stayAfterHitStatic = true;
            p.m_stayAfterHitDynamic = true;
            p.m_attachToRigidBody = false;
            p.m_attachToClosestBone = false;
            // Gone after a few seconds, so a field of them cannot build up.
            p.m_stayTTL = 4f;
            // Keeps the source's lifetime if it is longer, so a source ttl of 5 becomes 8 and one
            // of 10 stays 10.
            p.m_ttl = Mathf.Max(p.m_ttl, 8f);
            // Tinted and given the fuse before AddPrefab, so the registered prefab already carries
            // both.
            Tint(shot);
            shot.AddComponent<EldkollFuse>();
            PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(shot, false));

            if (!MakeBlast())
            {
                return null;
            }

            // The delegate clears the device's own damage, status effect and force, and points its
            // attack at the cloned shot.
            Recipe recipe = RuneDevices.AddItem("MP_Rune_Eldkoll", Base, "rune_bomb_name", "rune_bomb_desc", level, needs,
                delegate (ItemDrop.ItemData.SharedData shared)
                {
                    // A thrown rune: the device itself does nothing but launch the shot.
                    shared.m_damages = default;
                    shared.m_attackStatusEffect = null;
                    shared.m_attackForce = 0f;
                    shared.m_attack.m_attackProjectile = shot;
                });
            // The new item prefab is looked up only when a recipe came back, and tinted so it
            // matches its shot.
            GameObject made = recipe != null ? PrefabManager.Instance.GetPrefab("MP_Rune_Eldkoll") : null;
            if (made != null)
            {
                Tint(made);
            }
            return recipe;
        }

        private static bool MakeBlast()
        {
            // Colliders, mesh renderer and mesh filter on the empty prefab are removed below, so
            // the blast has no visible body and nothing to bump into.
            GameObject blast = PrefabManager.Instance.CreateEmptyPrefab("MP_Rune_Eldkoll_blast", true);
            if (blast == null) return false;
            // The blast is an Aoe of its own, it must not also sit there and wait to be walked into.
            foreach (Collider old in blast.GetComponents<Collider>())
            {
                Object.DestroyImmediate(old);
            }
            MeshRenderer mr = blast.GetComponent<MeshRenderer>();
            if (mr != null) Object.DestroyImmediate(mr);
            MeshFilter mf = blast.GetComponent<MeshFilter>();
            if (mf != null) Object.DestroyImmediate(mf);
            ZNetView z = blast.GetComponent<ZNetView>();
            // Not persistent, so a blast is not saved into the world.
            if (z != null) z.m_persistent = false;

            Aoe aoe = blast.AddComponent<Aoe>();
            aoe.m_name = "MP_Rune_Eldkoll_blast";
            aoe.m_useAttackSettings = false;
            // Only mining and chopping damage, with tool tier 2, and of all the hit flags only
            // m_hitProps is true: characters, terrain, owner, friends and enemies are not hit.
            aoe.m_damage = new HitData.DamageTypes { m_pickaxe = 150f, m_chop = 150f };
            aoe.m_toolTier = 2;
            aoe.m_attackForce = 0f;
            aoe.m_statusEffect = "";
            aoe.m_hitOwner = false;
            aoe.m_hitSame = false;
            aoe.m_hitFriendly = false;
            aoe.m_hitEnemy = false;
            aoe.m_hitCharacters = false;
            aoe.m_hitProps = true;
            aoe.m_hitTerrain = false;
            aoe.m_launchCharacters = false;
            aoe.m_canRaiseSkill = false;
            aoe.m_radius = 4f;
            aoe.m_hitInterval = 0f;
            aoe.m_activationDelay = 0f;
            // The blast object removes itself after 2 seconds.
            aoe.m_ttl = 2f;
            aoe.m_hitEffects = new EffectList();
            aoe.m_initiateEffect = new EffectList();

            // Each spawned blast plays its effects through EldkollBlast.Start.
            blast.AddComponent<EldkollBlast>();
            PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(blast, false));
            return true;
        }

        /// <summary>
        /// Gives every material that has _Color a flesh-coloured copy, so BombOoze's shared
        /// materials stay unchanged. The array is written back only when something changed.
        /// </summary>
        private static void Tint(GameObject root)
        {
            Color flesh = new Color(0.42f, 0.34f, 0.3f, 1f);
            foreach (Renderer rdr in root.GetComponentsInChildren<Renderer>(true))
            {
                // Particle, trail and line renderers keep their own materials; the particle start
                // colour is set below instead.
                if (rdr is ParticleSystemRenderer || rdr is TrailRenderer || rdr is LineRenderer) continue;
                Material[] mats = rdr.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] != null && mats[i].HasProperty("_Color"))
                    {
                        mats[i] = new Material(mats[i]) { color = flesh };
                        changed = true;
                    }
                }
                if (changed) rdr.sharedMaterials = mats;
            }
            // The flame itself is the warning.
            foreach (ParticleSystem ps in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.62f, 0.3f, 0.5f));
            }
        }

        /// <summary>Burst where the fuse came out.</summary>
        internal static void Blast(Vector3 at, Character owner)
        {
            // The prefab is looked up in ZNetScene, so with no scene there is no blast, only the
            // one-time warning.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("MP_Rune_Eldkoll_blast") : null;
            if (prefab == null)
            {
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning("Rune devices could not find MP_Rune_Eldkoll_blast, so an Eldkoll went out without a blast. Said once.");
                }
                return;
            }

            GameObject b = Object.Instantiate(prefab, at, Quaternion.identity);
            Aoe aoe = b != null ? b.GetComponent<Aoe>() : null;
            // Without an owner, the Aoe is not set up and runs with the values from MakeBlast.
            if (aoe != null && owner != null)
            {
                // Setup gives the Aoe the owner; every other argument is zero, -1 or null.
                aoe.Setup(owner, Vector3.zero, -1f, null, null, null);
            }
        }

        /// <summary>
        /// Whether a hit object is spared by the blast: characters, building pieces, ships and carts are.
        /// A missing object counts as spared.
        /// </summary>
        internal static bool Spared(GameObject hit)
        {
            // GetComponentInParent also finds a character, piece, ship or cart above a hit child
            // collider, so hitting a part of one counts as hitting it.
            if (hit == null) return true;
            return hit.GetComponentInParent<Character>() != null
                || hit.GetComponentInParent<WearNTear>() != null
                || hit.GetComponentInParent<Ship>() != null
                || hit.GetComponentInParent<Vagon>() != null;
        }
    }

    /// <summary>
    /// The Eldkoll, once it is in the ground. It burns there, a short while, and then it goes.
    /// </summary>
    internal sealed class EldkollFuse : MonoBehaviour
    {
        /// <summary>The owner of the shot, which the blast needs so the player still gets the credit.</summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<Projectile, Character> ShotOwner =
            SafeAccess.FieldRef<Projectile, Character>("m_owner");

        private Projectile _shot;
        private ZNetView _view;
        private bool _lit;
        private float _burnt;
        private Light _glow;

        /// <summary>
        /// True from the first landing until the blast goes off.
        /// </summary>
        internal bool Lit { get { return _lit; } }

        private void Awake()
        {
            _shot = GetComponent<Projectile>();
            _view = GetComponent<ZNetView>();
            if (_shot != null)
            {
                // Landed only sets _lit, so later hits after the first one change nothing.
                _shot.m_onHit += Landed;
            }
            // Headless servers get no light.
            if (GUIManager.IsHeadless()) return;

            GameObject glow = new GameObject("MP_EldkollGlow");
            glow.transform.SetParent(transform, false);
            glow.transform.localPosition = Vector3.up * 0.2f;
            _glow = glow.AddComponent<Light>();
            _glow.type = LightType.Point;
            _glow.color = new Color(1f, 0.62f, 0.3f);
            _glow.intensity = 0.9f;
            _glow.range = 3f;
            _glow.shadows = LightShadows.None;
        }

        private void Landed(Collider collider, Vector3 at, bool water)
        {
            _lit = true;
        }

        private void FixedUpdate()
        {
            // Only the ZNetView owner counts burn time and fires the blast, so the blast is
            // spawned once and not on every client.
            if (!_lit || _view == null || !_view.IsValid() || !_view.IsOwner()) return;
            // Burn time grows by the fixed step each physics tick, for example 0.02 seconds a
            // tick.
            _burnt += Time.fixedDeltaTime;
            if (!RuneAirMath.FuseDone(_burnt)) return;
            // _lit is cleared before the blast, so a later tick cannot fire a second blast before
            // the object is gone.
            _lit = false;
            Eldkoll.Blast(transform.position, ShotOwner != null && _shot != null ? ShotOwner(_shot) : null);
            if (ZNetScene.instance != null)
            {
                // ZNetScene.Destroy removes the networked shot.
                ZNetScene.instance.Destroy(gameObject);
            }
        }

        private void Update()
        {
            if (_glow != null)
            {
                // The sine term keeps the factor between 0.7 and 1.0, so the intensity moves
                // between 0.63 and 0.9, once every 2.5 seconds.
                _glow.intensity = Mathf.Min(1.1f, 0.9f * (0.85f + 0.15f * Mathf.Sin(Time.time * Mathf.PI * 0.8f)));
            }
        }
    }

    /// <summary>
    /// The blast itself. The Aoe does the hitting, this is what it makes when it goes off.
    /// </summary>
    internal sealed class EldkollBlast : MonoBehaviour
    {
        private void Start()
        {
            // Effects are only spawned where there are graphics; the Aoe still does its damage on
            // a headless server.
            if (GUIManager.IsHeadless()) return;
            Vector3 at = transform.position;
            RuneDevices.Spawn("vfx_stonegolem_attack_hit", at, Quaternion.identity, false, 1f);
            RuneDevices.Spawn("fx_DvergerMage_Fire_hit", at, Quaternion.identity, false, 0.6f);
            RuneDevices.Spawn("sfx_imp_fireball_explode", at, Quaternion.identity, false, 1f);
        }
    }
}
