// The engine's plain stand-in: GameObject, a named, tagged, layered holder of components with its active state.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal bool _activeSelf = true;
        internal bool _isAsset;
        private Transform _transform;
        private string _tag = "Untagged";
        private int _layer;

        public GameObject()
            : this("New Game Object")
        {
        }

        public GameObject(string name)
            : this(name, Type.EmptyTypes)
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Type transformType = components?.FirstOrDefault(type => type != null && typeof(Transform).IsAssignableFrom(type)) ?? typeof(Transform);
            _transform = (Transform)Activator.CreateInstance(transformType, true);
            _transform.AttachTo(this);
            _components.Add(_transform);
            EngineStandIn.RegisterGameObject(this);
            if (components != null)
            {
                foreach (Type type in components)
                {
                    if (type != null && !typeof(Transform).IsAssignableFrom(type))
                    {
                        AddComponent(type);
                    }
                }
            }
        }

        internal GameObject(string name, Transform transform)
        {
            this.name = name;
            _transform = transform;
            _transform.AttachTo(this);
            _components.Add(_transform);
            EngineStandIn.RegisterGameObject(this);
        }

        public Transform transform => _transform;

        public GameObject gameObject => this;

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (!_activeSelf || _destroyed)
                {
                    return false;
                }
                Transform parent = _transform.parent;
                return ReferenceEquals(parent, null) || parent.gameObject.activeInHierarchy;
            }
        }

        public bool active
        {
            get => activeSelf;
            set => SetActive(value);
        }

        public string tag
        {
            get => _tag;
            // Any non-empty string is stored as the tag. Unity reports an error for a tag that is
            // not defined in the Tag Manager.
            set => _tag = string.IsNullOrEmpty(value) ? "Untagged" : value;
        }

        public int layer
        {
            get => _layer;
            // Any int is stored. Unity accepts only layers 0 to 31 and reports an error for other
            // values.
            set => _layer = value;
        }

        public bool isStatic { get; set; }

        internal bool IsInAsset => transform.root.gameObject._isAsset;

        public UnityEngine.SceneManagement.Scene scene
        {
            get
            {
                if (_destroyed || IsInAsset)
                {
                    return default;
                }
                return UnityEngine.SceneManagement.SceneManager.SceneForObject(transform.root.gameObject._dontDestroyOnLoad);
            }
        }

        public void SetActive(bool value)
        {
            if (_activeSelf == value || _destroyed)
            {
                return;
            }
            _activeSelf = value;
            EngineStandIn.RefreshActivation(_transform);
        }

        /// <summary>
        /// This is a plain string comparison. Unity reports an error when the tag is not defined.
        /// </summary>
        public bool CompareTag(string tag) => _tag == tag;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == null || _destroyed)
            {
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(_transform))
                {
                    return null;
                }
                return ReplaceTransform(componentType);
            }
            if (componentType.IsAbstract || componentType.IsInterface || !typeof(Component).IsAssignableFrom(componentType))
            {
                Debug.LogError("AddComponent: the type " + componentType.Name + " cannot be added to " + name);
                return null;
            }
            if (componentType.IsDefined(typeof(DisallowMultipleComponent), true) && GetComponent(componentType) != null)
            {
                Debug.LogWarning("Can't add component '" + componentType.Name + "' to " + name + " because such a component is already added to the game object!");
                return null;
            }
            foreach (object attribute in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                var required = (RequireComponent)attribute;
                foreach (Type requiredType in new[] { required.m_Type0, required.m_Type1, required.m_Type2 })
                {
                    if (requiredType != null && requiredType != componentType && GetComponent(requiredType) == null)
                    {
                        AddComponent(requiredType);
                    }
                }
            }
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.AttachTo(this);
            _components.Add(component);
            EngineStandIn.OnComponentAdded(component);
            return component;
        }

        private Component ReplaceTransform(Type transformType)
        {
            var replacement = (Transform)Activator.CreateInstance(transformType, true);
            replacement.AttachTo(this);
            replacement.CopyFrom(_transform);
            Transform old = _transform;
            _components[0] = replacement;
            _transform = replacement;
            old.HandOverTo(replacement);
            old._destroyed = true;
            return replacement;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in _components)
            {
                if (component is T typed && !component._destroyed)
                {
                    return typed;
                }
            }
            return default;
        }

        public Component GetComponent(Type type)
        {
            if (type == null)
            {
                return null;
            }
            foreach (Component component in _components)
            {
                if (type.IsInstanceOfType(component) && !component._destroyed)
                {
                    return component;
                }
            }
            return null;
        }

        public Component GetComponent(string type)
        {
            foreach (Component component in _components)
            {
                if (!component._destroyed && (component.GetType().Name == type || component.GetType().FullName == type))
                {
                    return component;
                }
            }
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null && (!(component is Object engineObject) || engineObject);
        }

        public bool TryGetComponent(Type type, out Component component)
        {
            component = GetComponent(type);
            return component != null;
        }

        public T[] GetComponents<T>() => _components.Where(component => !component._destroyed).OfType<T>().ToArray();

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            results.AddRange(_components.Where(component => !component._destroyed).OfType<T>());
        }

        public Component[] GetComponents(Type type) => _components.Where(component => !component._destroyed && type.IsInstanceOfType(component)).ToArray();

        public void GetComponents(Type type, List<Component> results)
        {
            results.Clear();
            results.AddRange(GetComponents(type));
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (T found in Hierarchy.ComponentsInChildren<T>(this, includeInactive))
            {
                return found;
            }
            return default;
        }

        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            return Hierarchy.ComponentsInChildren<Component>(this, includeInactive).FirstOrDefault(type.IsInstanceOfType);
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Hierarchy.ComponentsInChildren<T>(this, includeInactive).ToArray();

        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            result.AddRange(Hierarchy.ComponentsInChildren<T>(this, includeInactive));
        }

        public Component[] GetComponentsInChildren(Type type) => GetComponentsInChildren(type, false);

        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            return Hierarchy.ComponentsInChildren<Component>(this, includeInactive).Where(type.IsInstanceOfType).ToArray();
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            foreach (T found in Hierarchy.ComponentsInParent<T>(this, includeInactive))
            {
                return found;
            }
            return default;
        }

        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);

        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            return Hierarchy.ComponentsInParent<Component>(this, includeInactive).FirstOrDefault(type.IsInstanceOfType);
        }

        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => Hierarchy.ComponentsInParent<T>(this, includeInactive).ToArray();

        public void GetComponentsInParent<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(Hierarchy.ComponentsInParent<T>(this, includeInactive));
        }

        public Component[] GetComponentsInParent(Type type) => GetComponentsInParent(type, false);

        public Component[] GetComponentsInParent(Type type, bool includeInactive)
        {
            return Hierarchy.ComponentsInParent<Component>(this, includeInactive).Where(type.IsInstanceOfType).ToArray();
        }

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            if (name.Contains('/'))
            {
                bool fromRoot = name.StartsWith("/", StringComparison.Ordinal);
                string path = name.TrimStart('/');
                int slash = path.IndexOf('/');
                string first = slash < 0 ? path : path.Substring(0, slash);
                string rest = slash < 0 ? null : path.Substring(slash + 1);
                foreach (GameObject candidate in EngineStandIn.LiveGameObjects())
                {
                    if (candidate.name != first || !candidate.activeInHierarchy)
                    {
                        continue;
                    }
                    if (fromRoot && !ReferenceEquals(candidate.transform.parent, null))
                    {
                        continue;
                    }
                    if (rest == null)
                    {
                        return candidate;
                    }
                    Transform found = candidate.transform.Find(rest);
                    if (!ReferenceEquals(found, null) && found.gameObject.activeInHierarchy)
                    {
                        return found.gameObject;
                    }
                }
                return null;
            }
            return EngineStandIn.LiveGameObjects().FirstOrDefault(candidate => candidate.name == name && candidate.activeInHierarchy);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var gameObject = new GameObject(type.ToString());
            Mesh mesh = Primitives.MeshFor(type);
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            gameObject.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere:
                    gameObject.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    gameObject.AddComponent<CapsuleCollider>();
                    break;
                case PrimitiveType.Cube:
                    gameObject.AddComponent<BoxCollider>();
                    break;
                default:
                    gameObject.AddComponent<MeshCollider>().sharedMesh = mesh;
                    break;
            }
            return gameObject;
        }
    }
}
