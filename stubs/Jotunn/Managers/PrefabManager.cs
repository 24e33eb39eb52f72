// A small working replacement of the modding library Jotunn: finds the game's prefabs and the added ones, copies them, and puts the added ones into ZNetScene when the world starts.
using System;
using System.Collections.Generic;
using Jotunn.Consts;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private static PrefabManager _instance;

        public static PrefabManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new PrefabManager();
                    GameHooks.Apply();
                }
                return _instance;
            }
        }

        public static event Action OnVanillaPrefabsAvailable;

        public static event Action OnPrefabsRegistered;

        internal Dictionary<string, CustomPrefab> Prefabs { get; } = new Dictionary<string, CustomPrefab>(StringComparer.Ordinal);

        // The parent that keeps prefabs made here out of the scene, inactive so that no Awake runs on them.
        internal GameObject PrefabContainer { get; private set; }

        internal bool VanillaPrefabsFired { get; private set; }

        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (Prefabs.ContainsKey(name))
            {
                Jotunn.Logger.LogWarning("A prefab named " + name + " is already added, so no second one is made.");
                return null;
            }
            GameObject prefab = new GameObject(name);
            prefab.transform.SetParent(Container().transform, false);
            if (addZNetView)
            {
                ZNetView view = prefab.AddComponent<ZNetView>();
                view.m_persistent = true;
            }
            return prefab;
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (source == null)
            {
                Jotunn.Logger.LogWarning("No prefab named " + baseName + " to copy into " + name + ".");
                return null;
            }
            return CreateClonedPrefab(name, source);
        }

        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            if (string.IsNullOrEmpty(name) || prefab == null) return null;
            GameObject clone = Object.Instantiate(prefab, Container().transform, false);
            clone.name = name;
            return clone;
        }

        public void AddPrefab(GameObject prefab)
        {
            AddPrefab(new CustomPrefab(prefab, false));
        }

        public void AddPrefab(CustomPrefab customPrefab)
        {
            if (customPrefab == null || !customPrefab.IsValid())
            {
                Jotunn.Logger.LogWarning("A prefab without a name or object was not added.");
                return;
            }
            string name = customPrefab.Prefab.name;
            if (Prefabs.ContainsKey(name))
            {
                Jotunn.Logger.LogWarning("A prefab named " + name + " is already added.");
                return;
            }
            Prefabs.Add(name, customPrefab);
            Cache.Add(customPrefab.Prefab);
            if (ZNetScene.instance != null) RegisterToZNetScene(customPrefab.Prefab);
            // Recipes and pieces added before it that name it (an item or a station) find it now.
            GameHooks.ItemArrived();
        }

        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (Prefabs.TryGetValue(name, out CustomPrefab custom) && custom.Prefab != null) return custom.Prefab;
            return Cache.GetPrefab<GameObject>(name);
        }

        // Puts the prefab into the running ZNetScene's list and its table by name hash, unless one of that name is there.
        public void RegisterToZNetScene(GameObject gameObject)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || gameObject == null) return;
            if (scene.m_prefabs == null) scene.m_prefabs = new List<GameObject>();
            int hash = gameObject.name.GetStableHashCode();
            Dictionary<int, GameObject> named = NamedPrefabs(scene);
            if (named != null && named.TryGetValue(hash, out GameObject already) && already != null)
            {
                return;
            }
            if (!scene.m_prefabs.Contains(gameObject)) scene.m_prefabs.Add(gameObject);
            if (named != null) named[hash] = gameObject;
        }

        internal bool IsCustom(string name)
        {
            return !string.IsNullOrEmpty(name) && Prefabs.ContainsKey(name);
        }

        internal static Dictionary<int, GameObject> NamedPrefabs(ZNetScene scene)
        {
            return scene != null ? scene.m_namedPrefabs : null;
        }

        internal GameObject Container()
        {
            if (PrefabContainer == null)
            {
                PrefabContainer = new GameObject(Tokens.PrefabContainer);
                PrefabContainer.SetActive(false);
                Object.DontDestroyOnLoad(PrefabContainer);
            }
            return PrefabContainer;
        }

        // Called once the game's prefabs are loaded: fills the cache and tells the plug-ins.
        internal void VanillaPrefabsAvailable()
        {
            Cache.Refresh();
            VanillaPrefabsFired = true;
            GameHooks.Fire(OnVanillaPrefabsAvailable, "PrefabManager.OnVanillaPrefabsAvailable");
            Cache.Refresh();
        }

        // Called when ZNetScene wakes and again when ObjectDB has its items: every added prefab, item, piece and creature goes into it.
        internal void RegisterAll(ZNetScene scene, bool fire)
        {
            if (scene != null)
            {
                foreach (CustomPrefab custom in Prefabs.Values)
                {
                    if (custom.Prefab != null) RegisterToZNetScene(custom.Prefab);
                }
                ItemManager.Instance.RegisterToZNetScene();
                PieceManager.Instance.RegisterToZNetScene();
                CreatureManager.Instance.RegisterToZNetScene();
            }
            Cache.Refresh();
            if (fire) GameHooks.Fire(OnPrefabsRegistered, "PrefabManager.OnPrefabsRegistered");
        }

        // Every prefab of the game and every added one, by name and by the component type asked for.
        public static class Cache
        {
            private static readonly Dictionary<Type, KeyValuePair<long, Dictionary<string, Object>>> ByType =
                new Dictionary<Type, KeyValuePair<long, Dictionary<string, Object>>>();

            private static readonly List<Object> Added = new List<Object>();

            public static T GetPrefab<T>(string name) where T : Object
            {
                Object found = GetPrefab(typeof(T), name);
                return found as T;
            }

            internal static Object GetPrefab(Type type, string name)
            {
                if (type == null || string.IsNullOrEmpty(name)) return null;
                if (!GetPrefabs(type).TryGetValue(name, out Object found) || found == null) return null;
                if (found.name == name) return found;
                // Renamed since the table was made: the table is made again under the names of now.
                ByType.Remove(type);
                return GetPrefabs(type).TryGetValue(name, out found) && found != null ? found : null;
            }

            // The table of one type, made again when the game's or the added prefabs have changed since it was made.
            internal static Dictionary<string, Object> GetPrefabs(Type type)
            {
                if (type == null) return new Dictionary<string, Object>();
                long signature = Signature();
                if (!ByType.TryGetValue(type, out KeyValuePair<long, Dictionary<string, Object>> built) || built.Key != signature)
                {
                    built = new KeyValuePair<long, Dictionary<string, Object>>(signature, Build(type));
                    ByType[type] = built;
                }
                return built.Value;
            }

            internal static void Add(Object prefab)
            {
                if (prefab == null || Added.Contains(prefab)) return;
                Added.Add(prefab);
            }

            internal static void Refresh()
            {
                ByType.Clear();
            }

            private static long Signature()
            {
                unchecked
                {
                    long signature = 17;
                    ZNetScene scene = ZNetScene.instance;
                    ObjectDB database = ObjectDB.instance;
                    signature = signature * 31 + (scene != null ? System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(scene) : 0);
                    signature = signature * 31 + (scene != null && scene.m_prefabs != null ? scene.m_prefabs.Count : -1);
                    signature = signature * 31 + (database != null ? System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(database) : 0);
                    signature = signature * 31 + (database != null && database.m_items != null ? database.m_items.Count : -1);
                    signature = signature * 31 + (database != null && database.m_StatusEffects != null ? database.m_StatusEffects.Count : -1);
                    signature = signature * 31 + (database != null && database.m_recipes != null ? database.m_recipes.Count : -1);
                    signature = signature * 31 + (GameStandIn.VanillaPrefabs != null ? GameStandIn.VanillaPrefabs.Count : -1);
                    signature = signature * 31 + Added.Count;
                    signature = signature * 31 + ItemManager.Instance.Items.Count;
                    signature = signature * 31 + PieceManager.Instance.Pieces.Count;
                    signature = signature * 31 + CreatureManager.Instance.Creatures.Count;
                    signature = signature * 31 + ItemManager.Instance.StatusEffects.Count;
                    return signature;
                }
            }

            private static Dictionary<string, Object> Build(Type type)
            {
                Dictionary<string, Object> table = new Dictionary<string, Object>(StringComparer.Ordinal);
                foreach (Object root in Roots())
                {
                    Offer(table, type, root);
                }
                return table;
            }

            private static void Offer(Dictionary<string, Object> table, Type type, Object root)
            {
                if (root == null) return;
                if (type.IsInstanceOfType(root))
                {
                    if (!table.ContainsKey(root.name)) table[root.name] = root;
                    return;
                }
                GameObject gameObject = root as GameObject;
                if (gameObject == null || !typeof(Component).IsAssignableFrom(type)) return;
                Component component = gameObject.GetComponent(type);
                if (component != null && !table.ContainsKey(gameObject.name)) table[gameObject.name] = component;
            }

            // The game's prefabs (network scene, object database and its status effects and recipes), then the added ones.
            private static IEnumerable<Object> Roots()
            {
                // This stub builds its tables only from these lists, so a prefab that is loaded
                // but sits in none of them is not found by name, unlike Jotunn's Cache, which
                // gathers every loaded object of the type with Resources.FindObjectsOfTypeAll.
                List<Object> roots = new List<Object>();
                ZNetScene scene = ZNetScene.instance;
                if (scene != null && scene.m_prefabs != null) roots.AddRange(scene.m_prefabs);
                ObjectDB database = ObjectDB.instance;
                if (database != null)
                {
                    if (database.m_items != null) roots.AddRange(database.m_items);
                    if (database.m_StatusEffects != null) roots.AddRange(database.m_StatusEffects);
                    if (database.m_recipes != null) roots.AddRange(database.m_recipes);
                }
                if (GameStandIn.VanillaPrefabs != null) roots.AddRange(GameStandIn.VanillaPrefabs);
                if (GameStandIn.VanillaStatusEffects != null) roots.AddRange(GameStandIn.VanillaStatusEffects);
                roots.AddRange(Added);
                foreach (CustomItem item in ItemManager.Instance.Items.Values)
                {
                    if (item.ItemPrefab != null) roots.Add(item.ItemPrefab);
                }
                foreach (CustomPiece piece in PieceManager.Instance.Pieces.Values)
                {
                    if (piece.PiecePrefab != null) roots.Add(piece.PiecePrefab);
                }
                foreach (CustomCreature creature in CreatureManager.Instance.Creatures)
                {
                    if (creature.Prefab != null) roots.Add(creature.Prefab);
                }
                foreach (CustomStatusEffect effect in ItemManager.Instance.StatusEffects)
                {
                    if (effect.StatusEffect != null) roots.Add(effect.StatusEffect);
                }
                return roots;
            }
        }
    }
}
