using System;
using System.Collections.Generic;
using System.Reflection;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CysaRa.Content
{
    /// <summary>
    /// The Hallow King's powers. His attacks are items cloned off the Elder's own and given to his body in place of the Elder's
    /// weapons. His stage and head count are kept in his saved data and raised as his health falls. The server keeps a watch
    /// over every King in the world: it calls his dead out of the ground, crumbles them when he is gone, and sends him back into
    /// the dark when nobody stays near him.
    /// </summary>
    internal sealed class HallowKingPowers : MonoBehaviour
    {
        // The game's items and effects his own attacks are cloned from.
        internal const string SweepFrom = "gd_king_punch";
        internal const string SlamFrom = "gd_king_stomp";
        internal const string RootsFrom = "gd_king_rootspawn";
        internal const string ShootFrom = "gd_king_shoot";
        internal const string CallFrom = "gd_king_scream";
        internal const string RootSpawnFrom = "spawn_roots";
        internal const string ShotFrom = "gdking_root_projectile";
        // The stomp's red patch, so the ground he opens looks the way it did.
        internal const string SlamLookFrom = "vfx_troll_groundslam";
        internal const string GraspSuffix = "_Grasp";

        // How much of his damage each attack lands with. The slam swings harder than a sweep and his ranged blows hit for
        // something under half.
        internal const float SweepShare = 1f;
        internal const float SlamShare = 1.2f;
        internal const float VineShare = 0.35f;
        internal const float ThrowShare = 0.6f;

        // How far each one reaches at his normal size.
        internal const float SweepReach = 7f;
        internal const float SlamReach = 4f;
        internal const float ThrowReach = 3f;

        /// <summary>How far off he has to be before he is looking for a shot at all, so he is not forever choosing the distant one.</summary>
        internal const float VinesFrom = 12f;

        /// <summary>How many roots his grasp puts down at once.</summary>
        internal const int RootsAtOnce = 3;

        /// <summary>The dead he calls up in one wave before the wave is scaled to the players near him.</summary>
        internal const int MinionsAtOnce = 3;

        /// <summary>How long between one calling out and the next.</summary>
        internal const float CallEvery = 30f;

        /// <summary>How long he screams before the dead he called stand up.</summary>
        internal const float CallTell = 1.4f;

        /// <summary>How near a player has to be before he calls his dead at all.</summary>
        internal const float CallReach = 40f;

        /// <summary>How long the ground is marked before his slam lands on it.</summary>
        internal const float SlamWarn = 0.8f;

        /// <summary>How often his stage and his arms are looked at again.</summary>
        private const float LookEvery = 0.5f;

        /// <summary>How far around where he stands his dead are looked for.</summary>
        private const float CrumbleReach = 120f;

        /// <summary>How long between one sweep of the saved world for Kings and the next.</summary>
        private const float SweepEvery = 15f;

        /// <summary>How far a player may be from a King raised in the night and still count as near him.</summary>
        private const float CrowdReach = 200f;

        private static float _nextSweep;

        /// <summary>Frames the running sweep has taken so far.</summary>
        internal static int SweepFrames;
        private static FieldInfo[] _sharedFields;

        private Character _character;
        private Humanoid _humanoid;
        private MonsterAI _ai;
        private ZNetView _view;
        private ZSyncAnimation _anim;
        private float _next;
        private bool _wasAttack;

        /// <summary>The Kings the server watches.</summary>
        internal static int Watched
        {
            get { return Kings.Count; }
        }

        /// <summary>
        /// The stage he is owed for his health: one while stages are off, then two below the second mark and three below the
        /// lower of the two marks.
        /// </summary>
        internal static int Wanted(float healthPercent, bool stages, int second, int third)
        {
            if (!stages)
            {
                return 1;
            }

            int levels = Mathf.Min(second, third);
            if (healthPercent <= levels)
            {
                return 3;
            }

            if (healthPercent <= second)
            {
                return 2;
            }

            return 1;
        }

        /// <summary>How much harder a stage hits. The third hits as heavy as the slam's share.</summary>
        internal static float Harder(int phase)
        {
            if (phase >= 3)
            {
                return SlamShare;
            }

            if (phase == 2)
            {
                return 1.1f;
            }

            return 1f;
        }

        /// <summary>How many to call at once: three, more where there is more to call, and never fewer.</summary>
        internal static int Wave(float factor)
        {
            return Mathf.Max(3, Mathf.RoundToInt(MinionsAtOnce * Mathf.Max(1f, factor)));
        }

        /// <summary>Whole ones only, and never too many: a room with room left takes what asked, one too few for them takes the rest, and a full one takes none.</summary>
        internal static int Room(int limit, int standing, int want)
        {
            return Mathf.Clamp(Mathf.Min(want, limit - standing), 0, want);
        }

        /// <summary>What he calls up, laid in order through a wave.</summary>
        internal static string Minion(int index)
        {
            switch (index % 4)
            {
                case 1: return "MP_HallowGreydwarf";
                case 2: return "MP_HallowJack";
                default: return "Skeleton";
            }
        }

        /// <summary>The game's own creature stood up in place of one of his that the scene does not hold.</summary>
        internal static string Stand(string wanted)
        {
            if (wanted == "MP_HallowGreydwarf")
            {
                return "Greydwarf";
            }

            return "Skeleton";
        }

        /// <summary>
        /// Builds his attacks and gives them to his Humanoid in place of the Elder's weapons. With no Humanoid there is nothing to
        /// fight with and the Elder's weapons stand, which is said rather than left silent.
        /// </summary>
        internal static int Arm(GameObject made)
        {
            Humanoid on = made.GetComponent<Humanoid>();
            if (on == null)
            {
                Plugin.Log.LogWarning("The Hallow King has no Humanoid to fight with, so he keeps the Elder's attacks. Everything else is unaffected.");
                return 0;
            }

            // One effect and two projectiles, built once. Either projectile missing leaves the rest of the kit standing.
            GameObject slamLook = Effect("MP_HallowKing_SlamAoe", SlamLookFrom);
            GameObject pumpkin = Shot();
            GameObject grasp = Grasp();

            List<GameObject> kit = new List<GameObject>();
            // The sweep swings a 120-degree arc, taking the value of CrumbleReach, and the AI uses
            // it only when its target is within 30 degrees of his facing, taking the value of
            // CallEvery. A range minimum of zero lets him sweep a player who stands right against
            // him.
            Add(kit, Make("MP_HallowKing_Sweep", SweepFrom, delegate (ItemDrop.ItemData.SharedData s)
            {
                s.m_attack.m_attackType = Attack.AttackType.Horizontal;
                s.m_attack.m_attackAnimation = "punch";
                s.m_attack.m_attackRandomAnimations = 0;
                s.m_attack.m_spawnOnTrigger = null;
                s.m_attack.m_attackAngle = CrumbleReach;
                s.m_attack.m_attackHeight = 1.5f;
                s.m_attack.m_attackRayWidth = 1.5f;
                s.m_attack.m_hitTerrain = false;
                s.m_attackForce = 60f;
                s.m_aiAttackInterval = 3f;
                s.m_aiAttackMaxAngle = CallEvery;
                s.m_aiAttackRangeMin = 0f;
            }));
            // The slam's force of 120 also takes the value of CrumbleReach, and his mind turns to
            // it when the target is within 40 degrees of his facing. Its reach is set later in
            // Shape, from his size.
            Add(kit, Make("MP_HallowKing_Slam", SlamFrom, delegate (ItemDrop.ItemData.SharedData s)
            {
                s.m_attack.m_attackHeight = 0f;
                s.m_attack.m_spawnOnTrigger = slamLook;
                s.m_attackForce = CrumbleReach;
                s.m_aiAttackInterval = 8f;
                s.m_aiAttackMaxAngle = CallReach;
                s.m_aiAttackRangeMin = 0f;
            }));
            // The roots are picked at up to 30 units, the value of CallEvery, and no more often
            // than every 25 seconds. If Grasp built nothing, the attack keeps the projectile it
            // was cloned with.
            Add(kit, Make("MP_HallowKing_Roots", RootsFrom, delegate (ItemDrop.ItemData.SharedData s)
            {
                if (grasp != null)
                {
                    s.m_attack.m_attackProjectile = grasp;
                }

                s.m_aiAttackRange = CallEvery;
                s.m_aiAttackInterval = 25f;
            }));
            // The vines reuse VinesFrom for two things. They are never picked nearer than 12
            // units, and they are picked at most once every 12 seconds.
            Add(kit, Make("MP_HallowKing_Vines", ShootFrom, delegate (ItemDrop.ItemData.SharedData s)
            {
                s.m_aiAttackRange = 50f;
                s.m_aiAttackRangeMin = VinesFrom;
                s.m_aiAttackInterval = VinesFrom;
            }));
            // The throw is cloned from the same item as the vines. It is told apart from them only
            // by its own name, which is what Kind and Shape match on.
            Add(kit, Make("MP_HallowKing_Throw", ShootFrom, delegate (ItemDrop.ItemData.SharedData s)
            {
                if (pumpkin != null)
                {
                    s.m_attack.m_attackProjectile = pumpkin;
                }

                // Exactly one projectile in one burst, so each throw is a single pumpkin.
                s.m_attack.m_projectileBursts = 1;
                s.m_attack.m_projectiles = 1;
                s.m_attack.m_burstInterval = 0f;

                // Aimed by the game's own aim rather than along the way he faces.
                s.m_attack.m_projectileVel = 24f;
                s.m_attack.m_projectileVelMin = 20f;
                s.m_attack.m_projectileAccuracy = 4f;
                s.m_attack.m_useCharacterFacing = false;
                s.m_attack.m_useCharacterFacingYAim = false;
                s.m_aiAttackRange = 35f;
                s.m_aiAttackRangeMin = 6f;
                s.m_aiAttackInterval = 9f;
            }));
            // An interval of 9999 seconds keeps the AI from timing this attack on its own. Allowed
            // also refuses it, so it only plays when the server calls for it.
            Add(kit, Make("MP_HallowKing_Call", CallFrom, delegate (ItemDrop.ItemData.SharedData s)
            {
                // The call is made by the server's watch, never picked by his mind.
                s.m_aiAttackInterval = 9999f;
            }));

            // With no attack built, his Humanoid keeps its defaults and random weapons exactly as
            // they were.
            if (kit.Count == 0)
            {
                return 0;
            }

            // Every attack starts at stage one with the current damage and size. Arms reshapes the
            // carried copies at runtime whenever the stage, damage or size changes.
            foreach (GameObject one in kit)
            {
                Shape(one.GetComponent<ItemDrop>().m_itemData.m_shared, Kind(one.name), HallowKing.Damage, HallowKing.Size, 1);
            }

            // He fights with his own weapons and no other, so the Elder's random ones are cleared.
            on.m_defaultItems = kit.ToArray();
            on.m_randomWeapon = new GameObject[0];
            on.m_randomArmor = new GameObject[0];
            on.m_randomShield = new GameObject[0];
            on.m_randomSets = new Humanoid.ItemSet[0];

            return kit.Count;
        }

        /// <summary>Keeps the ones that were made rather than those that were asked for.</summary>
        private static void Add(List<GameObject> kit, GameObject one)
        {
            if (one != null)
            {
                kit.Add(one);
            }
        }

        /// <summary>
        /// The name is looked up among registered prefabs first, then in the cache. A cache lookup
        /// that throws counts as not found, so a missing source only ever gives null.
        /// </summary>
        private static GameObject Find(string name)
        {
            GameObject hit = PrefabManager.Instance.GetPrefab(name);
            if (hit != null)
            {
                return hit;
            }

            try
            {
                hit = PrefabManager.Cache.GetPrefab<GameObject>(name);
            }
            catch (Exception)
            {
                hit = null;
            }

            // Only a root object of the cache is a prefab of its own; one hanging under another is part of something larger.
            if (hit == null || hit.transform.parent != null)
            {
                return null;
            }

            return hit;
        }

        /// <summary>The projectile a named item's attack throws.</summary>
        private static GameObject Thrown(string item)
        {
            GameObject prefab = Find(item);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            Attack attack = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null
                ? drop.m_itemData.m_shared.m_attack
                : null;
            return attack != null ? attack.m_attackProjectile : null;
        }

        /// <summary>
        /// One of the King's powers as an item of his own, cloned off the game's item of the same kind. A name that already
        /// exists is used as it is, and one that could not be built is skipped rather than handed to him blank.
        /// </summary>
        private static GameObject Make(string name, string source, Action<ItemDrop.ItemData.SharedData> shape)
        {
            // A prefab already registered under this name is returned untouched. Its stats are not
            // shaped again, so a second call builds nothing twice.
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            if (prefab == null)
            {
                // The sweep is built off the stomp when the punch is gone.
                GameObject template = Find(source) ?? (source == SweepFrom ? Find(SlamFrom) : null);
                if (template == null)
                {
                    Plugin.Log.LogWarning("The Hallow King looked for the game's " + source + " to build " + name + " on and it is not there, so he goes without it.");
                    return null;
                }

                prefab = PrefabManager.Instance.CreateClonedPrefab(name, template);
                if (prefab == null)
                {
                    return null;
                }

                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
                {
                    Plugin.Log.LogWarning("The game's " + source + " is not an item any more, so the Hallow King goes without " + name + ".");
                    return null;
                }

                // Known by its own name when he fights rather than by the item it was cloned from.
                drop.m_itemData.m_dropPrefab = prefab;

                // A clone can share its stats object with the item it was cloned from, so it gets its own copy first and changing
                // it cannot change the game's item.
                ItemDrop on = template.GetComponent<ItemDrop>();
                if (on != null && on.m_itemData != null && on.m_itemData.m_shared == drop.m_itemData.m_shared)
                {
                    ItemDrop.ItemData.SharedData own = CopyOf(drop.m_itemData.m_shared);
                    if (own == null)
                    {
                        // If the stats can't be copied, the power is dropped. Shaping shared stats
                        // would change the game's own item.
                        return null;
                    }

                    drop.m_itemData.m_shared = own;
                }

                ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;

                // A fresh attack nothing else holds, so the Elder's own stomp or punch is never written over.
                if (s.m_attack != null)
                {
                    s.m_attack = s.m_attack.Clone();
                }

                shape.Invoke(s);

                // A failed registration only logs. The prefab is still returned and still goes
                // into his kit.
                if (!ItemManager.Instance.AddItem(new CustomItem(prefab, false)))
                {
                    Plugin.Log.LogWarning("The Hallow King's " + name + " could not be added to the item list. He still fights with it.");
                }
            }

            return prefab;
        }

        /// <summary>One of the game's effects as a prefab of his own, cloned off it.</summary>
        private static GameObject Effect(string name, string source)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            if (prefab != null)
            {
                return prefab;
            }

            // The root spawn effect stands in when the stomp's ground effect is missing, so the
            // slam still shows something where it lands.
            GameObject template = Find(source) ?? Find("fx_gdking_rootspawn");
            if (template == null)
            {
                return null;
            }

            prefab = PrefabManager.Instance.CreateClonedPrefab(name, template);
            if (prefab == null)
            {
                return null;
            }

            // A networked clone has to be registered before the game can spawn it by name.
            if (prefab.GetComponent<ZNetView>() != null)
            {
                PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
            }

            return prefab;
        }

        /// <summary>His grasp: the Elder's root spawn, putting a group of roots down at his target.</summary>
        private static GameObject Grasp()
        {
            string name = "MP_HallowKing_Roots_Grasp";
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            if (prefab != null)
            {
                return prefab;
            }

            GameObject template = Thrown(RootsFrom) ?? Find(RootSpawnFrom);
            if (template == null)
            {
                return null;
            }

            prefab = PrefabManager.Instance.CreateClonedPrefab(name, template);
            SpawnAbility made = prefab != null ? prefab.GetComponent<SpawnAbility>() : null;
            if (made == null)
            {
                return null;
            }

            // Three roots every time, with at most twelve standing from one spawner. Grow may
            // raise both for a crowd.
            made.m_minToSpawn = RootsAtOnce;
            made.m_maxToSpawn = RootsAtOnce;
            // RootsAtOnce times 4 gives a cap of 12 roots alive from one grasp.
            made.m_maxSpawned = RootsAtOnce * 4;
            made.m_spawnRadius = 5f;
            made.m_spawnAtTarget = true;
            return prefab;
        }

        /// <summary>His thrown pumpkin: the game's own thrown attack with its look replaced and a burst of fire where it lands.</summary>
        private static GameObject Shot()
        {
            string name = "MP_HallowKing_Pumpkin";
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            if (prefab != null)
            {
                return prefab;
            }

            GameObject template = Thrown(ShootFrom) ?? Find(ShotFrom);
            if (template == null)
            {
                return null;
            }

            prefab = PrefabManager.Instance.CreateClonedPrefab(name, template);
            Projectile head = prefab != null ? prefab.GetComponent<Projectile>() : null;
            if (head == null)
            {
                return null;
            }

            // The old look goes; the pumpkin is laid on below.
            for (int i = prefab.transform.childCount - 1; i >= 0; i--)
            {
                Object.DestroyImmediate(prefab.transform.GetChild(i).gameObject);
            }

            // Its hit spreads over an area of radius 3.
            head.m_aoe = 3f;

            // Six seconds of flight in a straight line.
            head.m_ttl = 6f;
            head.m_gravity = 0f;

            // Fire and a ghostly burst where it lands.
            List<EffectList.EffectData> hit = new List<EffectList.EffectData>();
            foreach (string eruption in new[] { "vfx_FireAddFuel", "vfx_ghost_death", "sfx_FireAddFuel" })
            {
                // Each effect that isn't registered is left out alone. If none are found, the list
                // is empty and the hit plays nothing.
                GameObject found = PrefabManager.Instance.GetPrefab(eruption);
                if (found != null)
                {
                    hit.Add(new EffectList.EffectData { m_prefab = found, m_enabled = true, m_variant = -1 });
                }
            }

            head.m_hitEffects = new EffectList { m_effectPrefabs = hit.ToArray() };
            head.m_rayRadius = 0.6f;
            head.m_stayAfterHitStatic = false;

            // Neither he nor his own are hit by it.
            head.m_hitOwner = false;
            head.m_hitFriendly = false;

            Look(prefab);

            // Registered so the network can spawn the projectile by name when he throws it.
            PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
            return prefab;
        }

        /// <summary>The King's pumpkin riding on the throw, or the game's jack-o-turnip with its flame when there is no pumpkin.</summary>
        private static void Look(GameObject made)
        {
            GameObject anchored = HallowKing.Pumpkin;
            if (anchored != null)
            {
                GameObject head = Object.Instantiate(anchored, made.transform, false);
                head.name = "MP_HallowKingPumpkin";

                // Only its look rides the throw, not its collision.
                foreach (Collider body in head.GetComponentsInChildren<Collider>(true))
                {
                    Object.DestroyImmediate(body);
                }

                return;
            }

            GameObject orange = PrefabManager.Instance.GetPrefab("piece_jackoturnip");
            if (orange == null)
            {
                return;
            }

            // Only the first child that has both a mesh and a renderer is copied. The loop breaks
            // after that one.
            foreach (MeshFilter filter in orange.GetComponentsInChildren<MeshFilter>(true))
            {
                MeshRenderer surface = filter.GetComponent<MeshRenderer>();
                if (surface == null || filter.sharedMesh == null)
                {
                    continue;
                }

                GameObject plain = new GameObject("MP_HallowKingPumpkin");
                plain.transform.SetParent(made.transform, false);
                plain.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                plain.AddComponent<MeshRenderer>().sharedMaterials = surface.sharedMaterials;

                // Sized against the mesh.
                float size = filter.sharedMesh.bounds.size.magnitude;
                plain.transform.localScale = Vector3.one * (size > 0.01f ? 1.4f / size : 1f);
                break;
            }

            // Lit with the turnip's own flame.
            GameObject burning = PrefabManager.Instance.GetPrefab("piece_jackoturnip");
            Transform flame = burning != null ? burning.transform.Find("_enabled/flames (1)") : null;
            if (flame != null)
            {
                GameObject fire = Object.Instantiate(flame.gameObject, made.transform, false);
                fire.SetActive(true);
                // The flame is placed at the center of the throw and enlarged 1.5 times, whatever
                // offset it had on the turnip.
                fire.transform.localPosition = Vector3.zero;
                fire.transform.localScale = Vector3.one * 1.5f;
            }
        }

        /// <summary>
        /// An independent copy of an item's stats, field by field, with its own attack. A copy that cannot be made is given up
        /// on in full rather than left half done.
        /// </summary>
        private static ItemDrop.ItemData.SharedData CopyOf(ItemDrop.ItemData.SharedData from)
        {
            // The field list is read once and reused. It includes private fields, so nothing the
            // stats hold is left at its default.
            if (_sharedFields == null)
            {
                _sharedFields = typeof(ItemDrop.ItemData.SharedData).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            }

            try
            {
                ItemDrop.ItemData.SharedData own = new ItemDrop.ItemData.SharedData();
                foreach (FieldInfo field in _sharedFields)
                {
                    if (field != null && !field.IsStatic && !field.IsLiteral)
                    {
                        // Fields are copied as they are. Reference fields other than the attack,
                        // such as damage arrays or effect lists, stay shared with the source.
                        field.SetValue(own, field.GetValue(from));
                    }
                }

                // The attack is an object of its own, so it is cloned too and nothing the original holds can be changed
                // through the copy.
                if (own.m_attack != null)
                {
                    own.m_attack = own.m_attack.Clone();
                }

                return own;
            }
            catch (Exception ex)
            {
                // Any failure part way through drops the whole copy. A half-filled copy is never
                // returned.
                Plugin.Detail("The Hallow King could not copy an attack: " + ex.Message);
                return null;
            }
        }

        /// <summary>What an attack is told apart by: the item's name before the game's bracketed suffix.</summary>
        internal static string Kind(string prefab)
        {
            // An empty or null name gives an empty string, which matches no attack and so falls
            // through to the default everywhere.
            if (string.IsNullOrEmpty(prefab))
            {
                return "";
            }

            // The name is cut only when '(' comes after the first character.
            // "MP_HallowKing_Slam(Clone)" gives "MP_HallowKing_Slam", while a name starting with
            // '(' comes back whole.
            int at = prefab.IndexOf('(');
            return at > 0 ? prefab.Substring(0, at).Trim() : prefab;
        }

        /// <summary>
        /// The damage of one of his attacks by its kind and stage, and the reach of the two that strike close, since his damage
        /// and his size can change while he stands.
        /// </summary>
        internal static void Shape(ItemDrop.ItemData.SharedData s, string kind, float hit, float size, int phase)
        {
            if (s == null)
            {
                return;
            }

            float harder = Harder(phase);

            // A fresh DamageTypes every time, so each attack carries only its one damage type. Any
            // other types the cloned item had are gone.
            HitData.DamageTypes was = new HitData.DamageTypes();
            if (kind == "MP_HallowKing_Sweep")
            {
                // With hit 100 at stage three, the sweep deals 100 × 1 × 1.2 = 120 slash.
                was.m_slash = hit * SweepShare * harder;
                s.m_damages = was;
                s.m_attack.m_attackRange = SweepReach * size;
                // The AI range equals the strike's reach, so he never starts a sweep he can't
                // land. At size 1.5 that reach is 10.5.
                s.m_aiAttackRange = SweepReach * size;
                return;
            }

            if (kind == "MP_HallowKing_Slam")
            {
                was.m_blunt = hit * SlamShare * harder;
                s.m_damages = was;
                s.m_attack.m_attackRange = SlamReach * size;
                s.m_attack.m_attackRayWidth = SlamReach * size;
                // The AI starts the slam from 1.6 times its reach, 6.4 at size 1, because the slam
                // lands ahead of him rather than at his feet.
                s.m_aiAttackRange = SlamReach * size * 1.6f;
                return;
            }

            if (kind == "MP_HallowKing_Vines")
            {
                was.m_pierce = hit * VineShare * harder;
                s.m_damages = was;
                return;
            }

            if (kind == "MP_HallowKing_Throw")
            {
                // With hit 100 at stage two, the throw deals 100 × 0.6 × 1.1 = 66 fire.
                was.m_fire = hit * ThrowShare * harder;
                s.m_damages = was;
            }
        }

        private void Awake()
        {
            _character = GetComponent<Character>();
            _humanoid = GetComponent<Humanoid>();
            _ai = GetComponent<MonsterAI>();
            _view = GetComponent<ZNetView>();
            _anim = GetComponent<ZSyncAnimation>();
            // The mind is kept in Minds for as long as this object lives, and OnDestroy takes it
            // out again.
            if (_ai != null)
            {
                Minds.Add(_ai);
            }

            if (_view != null && _view.IsValid())
            {
                // The handler is registered only when the view is already valid on Awake. Without
                // that, this King never hears the server's call.
                _view.Register<int>("MP_HallowKing_Call", Called);
            }
        }

        private void OnDestroy()
        {
            if (_ai != null)
            {
                Minds.Remove(_ai);
            }
        }

        private void Update()
        {
            // Only the owner of his network object moves his stage and arms, so just one machine
            // writes his saved phase and head count.
            if (_character == null || _view == null || !_view.IsValid() || !_view.IsOwner() || _character.IsDead())
            {
                return;
            }

            // Swung runs once, on the frame an attack begins, not on every frame the attack lasts.
            bool attacking = _character.InAttack();
            if (attacking && !_wasAttack)
            {
                Swung();
            }

            _wasAttack = attacking;
            if (Time.time < _next)
            {
                return;
            }

            // The stage and arms are looked at every half second, not every frame.
            _next = Time.time + LookEvery;
            ZDO zdo = _view.GetZDO();
            if (zdo == null)
            {
                return;
            }

            int phase = Stage(zdo);
            Arms(phase);
        }

        /// <summary>
        /// His stage as saved, raised when his health has fallen past a mark. A stage is never lowered, and the saved head
        /// count is kept up with the stage.
        /// </summary>
        private int Stage(ZDO zdo)
        {
            // A saved phase below one is read as one.
            int saved = Mathf.Max(1, zdo.GetInt("MP_HallowKingPhase", 1));
            int wanted = Wanted(_character.GetHealthPercentage() * 100f, HallowKing.StagesOn, HallowKing.SecondAt, HallowKing.ThirdAt);
            // A stage already reached is kept even if his health climbs back. Only a missing or
            // low head count is brought up to what that stage needs.
            if (wanted <= saved)
            {
                if (zdo.GetInt("MP_HallowKingHeads", 0) < HallowKingHeads.For(saved))
                {
                    zdo.Set("MP_HallowKingHeads", HallowKingHeads.For(saved));
                }

                return saved;
            }

            zdo.Set("MP_HallowKingPhase", wanted);
            zdo.Set("MP_HallowKingHeads", HallowKingHeads.For(wanted));
            // The stage-change scream is skipped while he is attacking, so it never breaks into a
            // swing.
            if (_anim != null && !_character.InAttack())
            {
                _anim.SetTrigger("scream");
            }

            Plugin.Log.LogInfo("The Hallow King steps into stage " + wanted + " at " + Mathf.RoundToInt(_character.GetHealthPercentage() * 100f) + " percent health and grows to " + HallowKingHeads.For(wanted) + " heads.");
            return wanted;
        }

        /// <summary>
        /// Lays the stage's numbers on the weapons he carries, each given its own stats first so the prefab's are untouched.
        /// Only when the stage, his damage or his size has changed.
        /// </summary>
        private void Arms(int phase)
        {
            float hit = HallowKing.Damage;
            float size = HallowKing.Size;
            // Nothing is reshaped unless the stage, damage or size has changed since the last
            // time.
            if (phase == _armedPhase && Mathf.Approximately(hit, _armedHit) && Mathf.Approximately(size, _armedSize))
            {
                return;
            }

            Inventory inventory = _humanoid != null ? _humanoid.GetInventory() : null;
            List<ItemDrop.ItemData> items = inventory != null ? inventory.GetAllItems() : null;
            // The remembered values are only written after items are found. An empty inventory is
            // tried again on the next look instead of being counted as armed.
            if (items == null || items.Count == 0)
            {
                return;
            }

            _armedPhase = phase;
            _armedHit = hit;
            _armedSize = size;
            foreach (ItemDrop.ItemData item in items)
            {
                if (item == null || item.m_shared == null || item.m_dropPrefab == null)
                {
                    continue;
                }

                // Each carried item gets its own stats once, tracked by _owned. After that the
                // same copy is reshaped, so the prefab's shared stats are never written.
                if (!_owned.Contains(item))
                {
                    ItemDrop.ItemData.SharedData own = CopyOf(item.m_shared);
                    if (own == null)
                    {
                        continue;
                    }

                    item.m_shared = own;
                    _owned.Add(item);
                }

                Shape(item.m_shared, Kind(item.m_dropPrefab.name), hit, size, phase);
            }
        }

        /// <summary>
        /// Starting at -1 makes the first look always arm him, because no real stage, damage or
        /// size equals -1.
        /// </summary>
        private int _armedPhase = -1;
        private float _armedHit = -1f;
        private float _armedSize = -1f;
        private readonly HashSet<ItemDrop.ItemData> _owned = new HashSet<ItemDrop.ItemData>();

        internal static readonly string[] Ground = { "vfx_DraugrSpawn", "vfx_spawn" };
        internal static readonly string[] Rising = { "vfx_ghost_spawn", "vfx_spawn" };
        internal static readonly string[] Calling = { "vfx_ghost_spawn", "vfx_spawn" };
        internal static readonly string[] Leaving = { "vfx_ghost_death", "vfx_spawn" };
        private static readonly List<ZDO> Found = new List<ZDO>();
        private static readonly int KingHash = "MP_HallowKing".GetStableHashCode();
        private static int _sweepAt = -1;

        /// <summary>The minds of the Kings standing in this scene.</summary>
        internal static readonly HashSet<BaseAI> Minds = new HashSet<BaseAI>();
        private static readonly Dictionary<ZDOID, Watch> Kings = new Dictionary<ZDOID, Watch>();
        private static readonly List<ZDOID> Done = new List<ZDOID>();
        private static readonly List<ZDO> Seen = new List<ZDO>();

        private sealed class Watch
        {
            public float Near;
            public float NextCall;
            public float CallAt;
            public int CallMany;
            public Vector3 At;
        }

        /// <summary>When his slam starts, the ground in front of him is marked so it can be seen before it lands.</summary>
        private void Swung()
        {
            ItemDrop.ItemData current = _humanoid != null ? _humanoid.GetCurrentWeapon() : null;
            if (current == null || current.m_dropPrefab == null || Kind(current.m_dropPrefab.name) != "MP_HallowKing_Slam")
            {
                return;
            }

            float size = HallowKing.Size;
            // The marked spot is SlamReach × size ahead of him, 4 units at size 1, with a radius
            // of the same length. It shows for 0.8 seconds.
            Vector3 at = transform.position + transform.forward * (SlamReach * size);
            BossDirector.Mark(_character, "MP_HallowKing", at, SlamReach * size, SlamWarn);
        }

        /// <summary>Whether his mind may pick an attack: the roots and vines by the setting, the call never, the throw from stage two on.</summary>
        internal static bool Allowed(Character king, ItemDrop.ItemData item)
        {
            string kind = item != null && item.m_dropPrefab != null ? Kind(item.m_dropPrefab.name) : "";
            // The roots and vines follow the same setting, so turning it off stops both.
            if (kind == "MP_HallowKing_Roots" || kind == "MP_HallowKing_Vines")
            {
                return HallowKing.RootsOn;
            }

            // A call is made by the server's watch only.
            if (kind == "MP_HallowKing_Call")
            {
                return false;
            }

            if (kind == "MP_HallowKing_Throw")
            {
                ZNetView net = king != null ? king.GetComponent<ZNetView>() : null;
                ZDO zdo = net != null && net.IsValid() ? net.GetZDO() : null;
                // A King without a valid saved object never picks the throw.
                return zdo != null && zdo.GetInt("MP_HallowKingPhase", 1) >= 2;
            }

            return true;
        }

        /// <summary>The server's call: the owner of the King screams and holds still for a moment.</summary>
        private void Called(long sender, int version)
        {
            // Calls that carry any other version, or come from anyone but the server, are ignored.
            if (version != 1 || !FromServer(sender) || _character == null || _character.IsDead())
            {
                return;
            }

            // Every client receives the call, but only the owner screams and holds him still for
            // 1.8 seconds.
            if (_view.IsOwner())
            {
                if (_anim != null && !_character.InAttack())
                {
                    _anim.SetTrigger("scream");
                }

                BossHold.Hold(_ai, _character, 1.8f);
            }
        }

        private static bool FromServer(long sender)
        {
            if (ZNet.instance == null)
            {
                return false;
            }

            // On the server itself, the sender has to be this machine's own UID.
            if (ZNet.instance.IsServer())
            {
                return sender == ZNet.GetUID();
            }

            ZNetPeer server = ZNet.instance.GetServerPeer();
            return server != null && server.m_uid == sender;
        }

        /// <summary>Starts watching a King, once.</summary>
        internal static void Track(ZDOID id)
        {
            if (id.IsNone() || Kings.ContainsKey(id))
            {
                return;
            }

            // The first call from a newly watched King comes no sooner than 10 seconds after it is
            // taken on, and that moment also counts as having a player near.
            Kings[id] = new Watch { Near = Time.time, NextCall = Time.time + 10f };
        }

        /// <summary>
        /// The server's watch over every King: the living ones in the scene are taken on, a sweep of the saved world is started
        /// now and then, a dead or lost King's dead crumble, one raised in the night leaves at dawn, one with nobody near him
        /// for long enough walks back into the dark, and the rest call their dead.
        /// </summary>
        internal static void Server()
        {
            if (ZDOMan.instance == null)
            {
                return;
            }

            float now = Time.time;

            List<Character> living = HallowKingLife.Living;
            for (int i = 0; i < living.Count; i++)
            {
                if (living[i] != null)
                {
                    Track(living[i].GetZDOID());
                }
            }

            // A new sweep starts only when the last one has finished, 15 seconds have passed, and
            // at least one player is on.
            if (now >= _nextSweep && _sweepAt < 0 && ServerFar.Players().Count > 0)
            {
                _nextSweep = now + SweepEvery;
                Found.Clear();
                _sweepAt = 0;
                SweepFrames = 0;
            }

            if (Kings.Count == 0)
            {
                return;
            }

            Done.Clear();
            foreach (KeyValuePair<ZDOID, Watch> pair in Kings)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(pair.Key);
                Watch watch = pair.Value;

                // A missing, invalid or dead saved object counts as gone, and his dead are
                // crumbled around the last place he was seen.
                if (zdo == null || !zdo.IsValid() || zdo.GetFloat(ZDOVars.s_health, 1f) <= 0f)
                {
                    Crumble(pair.Key, watch.At);
                    Done.Add(pair.Key);
                    continue;
                }

                watch.At = zdo.GetPosition();

                // A "MP_HallowKingFrom" value of 4 marks a King raised in the night. He alone
                // leaves at dawn and gets the wider 200 m, 300 s leave rule instead of 80 m and 60
                // s.
                bool nightborn = zdo.GetInt("MP_HallowKingFrom", 0) == 4;
                if (nightborn && HallowNight.Dawned(watch.At))
                {
                    Leave(pair.Key, zdo, watch.At);
                    Done.Add(pair.Key);
                    continue;
                }

                if (ServerFar.PlayerNear(watch.At, nightborn ? CrowdReach : 80f))
                {
                    watch.Near = now;
                }
                else if (now - watch.Near > (nightborn ? 300f : 60f))
                {
                    Leave(pair.Key, zdo, watch.At);
                    Done.Add(pair.Key);
                    continue;
                }

                // Only a King who is neither gone nor leaving gets a chance to call his dead.
                Minions(pair.Key, zdo, watch, now);
            }

            // Finished Kings are taken out after the loop, because a dictionary can't be changed
            // while it is being enumerated.
            for (int i = 0; i < Done.Count; i++)
            {
                Kings.Remove(Done[i]);
            }

            Done.Clear();
        }

        /// <summary>One step a frame of the sweep through the saved world for Kings, on the server only.</summary>
        internal static void SweepStep()
        {
            if (_sweepAt < 0)
            {
                return;
            }

            // Losing server status or the managers in the middle of a sweep throws away what it
            // found so far.
            if (ZDOMan.instance == null || ZNet.instance == null || !ZNet.instance.IsServer())
            {
                _sweepAt = -1;
                Found.Clear();
                return;
            }

            SweepFrames++;
            // Step reports true only once the whole saved world has been walked, and each frame
            // moves the cursor only part of the way.
            if (!ZdoSweep.Step(ZDOMan.instance, "MP_HallowKing", KingHash, Found, ref _sweepAt))
            {
                return;
            }

            _sweepAt = -1;
            Sweep();
        }

        /// <summary>Takes on every living King the finished sweep found that is not watched yet.</summary>
        private static void Sweep()
        {
            int added = 0;
            foreach (ZDO zdo in Found)
            {
                // Kings already watched, or dead, are left out. A fresh watch only starts for new
                // living ones.
                if (zdo != null && zdo.IsValid() && zdo.GetFloat(ZDOVars.s_health, 1f) > 0f && !Kings.ContainsKey(zdo.m_uid))
                {
                    Track(zdo.m_uid);
                    added++;
                }
            }

            Found.Clear();
            if (added > 0)
            {
                Plugin.Log.LogInfo("The Hallow King's server watch found " + added + " King(s) saved in the world and watches them again.");
            }
        }

        /// <summary>How many players are near a point, at least one, within the game's difficulty range.</summary>
        internal static int Near(Vector3 at)
        {
            // The game's difficulty range is used when it is set. Otherwise the reach falls back
            // to 200.
            float reach = Game.instance != null && Game.instance.m_difficultyScaleRange > 0f ? Game.instance.m_difficultyScaleRange : CrowdReach;
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                int count = 0;
                foreach (ServerFar.Seen seen in ServerFar.Players())
                {
                    if (Utils.DistanceXZ(seen.Position, at) <= reach)
                    {
                        count++;
                    }
                }

                // Never less than one, so scaling from an empty area treats it as one player.
                return Mathf.Max(1, count);
            }

            return Mathf.Max(1, Player.GetPlayersInRangeXZ(at, reach));
        }

        /// <summary>How much his summons are scaled for the players near him.</summary>
        internal static float Crowd(ZDOID id, Vector3 at)
        {
            Character king = Loaded(id);
            // If he isn't loaded here, his prefab is scaled instead, so a King in an unloaded area
            // still gets a scale.
            if (king == null && ZNetScene.instance != null)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab("MP_HallowKing");
                king = prefab != null ? prefab.GetComponent<Character>() : null;
            }

            return BossScaling.Summons(king, Near(at));
        }

        /// <summary>Scales a root spawn up for the players near its owner when boss scaling is on.</summary>
        internal static void Grow(SpawnAbility roots, Character owner)
        {
            if (roots == null || owner == null || !BossScaling.On)
            {
                return;
            }

            float factor = BossScaling.Summons(owner, Near(owner.transform.position));
            // A factor of one or below leaves the grasp as it was built.
            if (factor <= 1f)
            {
                return;
            }

            // With a factor of 1.5, RoundToInt(4.5) gives 4 roots, because Unity rounds halves to
            // the even number. The cap then rises to at least 16.
            int many = Mathf.Max(3, Mathf.RoundToInt(RootsAtOnce * factor));
            roots.m_minToSpawn = many;
            roots.m_maxToSpawn = many;
            roots.m_maxSpawned = Mathf.Max(roots.m_maxSpawned, many * 4);
        }

        private static Character Loaded(ZDOID id)
        {
            List<Character> living = HallowKingLife.Living;
            for (int i = 0; i < living.Count; i++)
            {
                if (living[i] != null && living[i].GetZDOID() == id)
                {
                    return living[i];
                }
            }

            return null;
        }

        /// <summary>How many of his dead are standing around him.</summary>
        private static int Standing(ZDOID id, Vector3 at)
        {
            int count = 0;
            ServerFar.Around(at, CrumbleReach, Seen);
            foreach (ZDO zdo in Seen)
            {
                // Only his own living dead count against the limit, found within 120 units.
                if (zdo != null && zdo.IsValid() && zdo.GetZDOID("MP_HallowSummon") == id && zdo.GetFloat(ZDOVars.s_health, 1f) > 0f)
                {
                    count++;
                }
            }

            Seen.Clear();
            return count;
        }

        /// <summary>
        /// Calls his dead from stage two on when a player is near: tells every client he screams, and stands the wave up a
        /// moment later. A full room is tried again after a short wait.
        /// </summary>
        private static void Minions(ZDOID id, ZDO zdo, Watch watch, float now)
        {
            // While a wave is pending, nothing else happens. The wave stands up once the
            // 1.4-second tell has passed.
            if (watch.CallAt > 0f)
            {
                if (now >= watch.CallAt)
                {
                    watch.CallAt = 0f;
                    Rise(id, watch.At, watch.CallMany);
                }

                return;
            }

            // Calls start only from stage two on, and only with minions turned on.
            if (!HallowKing.MinionsOn || now < watch.NextCall || zdo.GetInt("MP_HallowKingPhase", 1) < 2)
            {
                return;
            }

            if (!ServerFar.PlayerNear(watch.At, CallReach))
            {
                return;
            }

            int standing = Standing(id, watch.At);
            float crowd = Crowd(id, watch.At);
            // With a limit of 10, 8 standing and a wave of 6, two rise. With 10 or more standing,
            // none do.
            int many = Room(HallowKing.MinionLimit, standing, Wave(BossScaling.On ? crowd : 1f));
            if (many <= 0)
            {
                // When there is no room, he tries again after five seconds rather than waiting the
                // full 30.
                watch.NextCall = now + 5f;
                return;
            }

            watch.CallMany = many;
            watch.CallAt = now + CallTell;
            // The next call is counted from when the scream starts, not from when the wave stands.
            watch.NextCall = now + CallEvery;
            ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
            if (view != null && view.IsValid())
            {
                // The scream goes out only if his object is loaded on the server. The wave stands
                // either way.
                view.InvokeRPC(ZNetView.Everybody, "MP_HallowKing_Call", 1);
            }

            Puff(BossFx.Pick(Calling), watch.At);
        }

        /// <summary>Stands a wave of his dead in a ring around him, each marked as his and set to hunt players.</summary>
        private static void Rise(ZDOID id, Vector3 at, int many)
        {
            if (ZNetScene.instance == null || many <= 0)
            {
                return;
            }

            float size = HallowKing.Size;
            float start = UnityEngine.Random.Range(0f, 360f);
            int raised = 0;
            // A missing prefab or an invalid network object skips that one without filling its
            // place, so fewer can stand than were asked.
            for (int i = 0; i < many; i++)
            {
                string wanted = Minion(i);
                GameObject prefab = ZNetScene.instance.GetPrefab(wanted) ?? ZNetScene.instance.GetPrefab(Stand(wanted));
                if (prefab == null)
                {
                    continue;
                }

                // The wave is spread evenly around him from a random start. Four rise 90 degrees
                // apart, each 5 to 9 units out times his size.
                float angle = (start + i * (360f / many)) * Mathf.Deg2Rad;
                float distance = UnityEngine.Random.Range(5f, 9f) * size;
                Vector3 place = at + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * distance;
                // Each is set 0.2 above the ground at its spot so it doesn't spawn inside the
                // terrain.
                place.y = ServerFar.Ground(place) + 0.2f;
                GameObject made = Object.Instantiate(prefab, place, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                ZNetView view = made != null ? made.GetComponent<ZNetView>() : null;
                if (view == null || !view.IsValid())
                {
                    continue;
                }

                // The mark is how Standing and Crumble find his dead again later.
                view.GetZDO().Set("MP_HallowSummon", id);
                Character body = made.GetComponent<Character>();
                if (body != null)
                {
                    body.m_group = "MP_HallowKing";
                }

                MonsterAI mind = made.GetComponent<MonsterAI>();
                if (mind != null)
                {
                    mind.SetHuntPlayer(true);
                }

                Puff(BossFx.Pick(Ground), place);
                raised++;
            }

            if (raised > 0)
            {
                Plugin.Detail("The Hallow King calls " + raised + " of the dead out of the ground.");
            }
        }

        /// <summary>Destroys the dead a King raised around where he stood, and says how many crumbled.</summary>
        internal static int Crumble(ZDOID id, Vector3 at)
        {
            if (id.IsNone() || ZDOMan.instance == null)
            {
                return 0;
            }

            List<ZDO> his = new List<ZDO>();
            ServerFar.Around(at, CrumbleReach, Seen);
            foreach (ZDO zdo in Seen)
            {
                if (zdo != null && zdo.IsValid() && zdo.GetZDOID("MP_HallowSummon") == id)
                {
                    his.Add(zdo);
                }
            }

            Seen.Clear();
            foreach (ZDO zdo in his)
            {
                Puff(BossFx.Pick(Ground), zdo.GetPosition());
                ServerFar.Destroy(zdo);
            }

            if (his.Count > 0)
            {
                Plugin.Detail("The Hallow King is gone, and " + his.Count + " of his dead crumble with him.");
            }

            return his.Count;
        }

        /// <summary>Sends a King back into the dark with his dead.</summary>
        private static void Leave(ZDOID id, ZDO zdo, Vector3 at)
        {
            // The saved object is read before it is destroyed, so the log still gives the right
            // distance and time.
            bool nightborn = zdo != null && zdo.IsValid() && zdo.GetInt("MP_HallowKingFrom", 0) == 4;
            HallowNight.Left(id);
            BossTales.Tell("hallow_king_leave");
            Puff(BossFx.Pick(Leaving), at);
            Crumble(id, at);
            ServerFar.Destroy(zdo);
            Plugin.Log.LogInfo("The Hallow King walked back into the dark at " + at.ToString("F0") + ", with nobody within " + Mathf.RoundToInt(nightborn ? CrowdReach : 80f) + " m for " + Mathf.RoundToInt(nightborn ? 300f : 60f) + " s.");
        }

        /// <summary>Plays an effect for everyone.</summary>
        internal static void Puff(string name, Vector3 at)
        {
            if (string.IsNullOrEmpty(name))
            {
                return;
            }

            BossFx.Everyone(name, at);
        }
    }
}
