// The engine's plain stand-in: Object, the base of every engine object (identity, names, null-equality once destroyed, Instantiate, Destroy, finding).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextInstanceId;

        private int _instanceId;
        private string _name = string.Empty;

        internal bool _destroyed;
        internal bool _destroyPending;
        internal bool _dontDestroyOnLoad;

        public Object()
        {
            _instanceId = System.Threading.Interlocked.Increment(ref _nextInstanceId);
            EngineStandIn.RegisterObject(this);
        }

        public virtual string name
        {
            get => _name;
            set => _name = value ?? string.Empty;
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _instanceId;

        internal void AssignNewInstanceId()
        {
            _instanceId = System.Threading.Interlocked.Increment(ref _nextInstanceId);
        }

        public override int GetHashCode() => _instanceId;

        public override bool Equals(object other)
        {
            if (other is Object otherObject)
            {
                return CompareObjects(this, otherObject);
            }
            if (other == null)
            {
                return _destroyed;
            }
            return false;
        }

        public override string ToString() => name + " (" + GetType().FullName + ")";

        private static bool CompareObjects(Object lhs, Object rhs)
        {
            bool lhsNull = ReferenceEquals(lhs, null) || lhs._destroyed;
            bool rhsNull = ReferenceEquals(rhs, null) || rhs._destroyed;
            if (lhsNull && rhsNull)
            {
                return true;
            }
            if (lhsNull || rhsNull)
            {
                return false;
            }
            return ReferenceEquals(lhs, rhs);
        }

        public static bool operator ==(Object x, Object y) => CompareObjects(x, y);
        public static bool operator !=(Object x, Object y) => !CompareObjects(x, y);
        public static implicit operator bool(Object exists) => !ReferenceEquals(exists, null) && !exists._destroyed;

        public static Object Instantiate(Object original) => Cloning.Instantiate(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => Cloning.Instantiate(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Cloning.Instantiate(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Cloning.Instantiate(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Cloning.Instantiate(original, parent, true, position, rotation);

        public static T Instantiate<T>(T original) where T : Object => (T)Cloning.Instantiate(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloning.Instantiate(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloning.Instantiate(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloning.Instantiate(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloning.Instantiate(original, parent, true, position, rotation);

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (ReferenceEquals(obj, null) || obj._destroyed)
            {
                return;
            }
            EngineStandIn.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        /// <summary>
        /// allowDestroyingAssets is ignored and every object is destroyed at once, whereas Unity
        /// refuses to destroy an asset unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (ReferenceEquals(obj, null) || obj._destroyed)
            {
                return;
            }
            EngineStandIn.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            if (ReferenceEquals(target, null))
            {
                return;
            }
            GameObject gameObject = target as GameObject ?? (target as Component)?.gameObject;
            if (gameObject != null)
            {
                gameObject.transform.root.gameObject._dontDestroyOnLoad = true;
            }
            target._dontDestroyOnLoad = true;
        }

        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T), false);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)FindObjectOfType(typeof(T), includeInactive);
        public static Object FindObjectOfType(Type type) => FindObjectOfType(type, false);
        public static Object FindObjectOfType(Type type, bool includeInactive) => EngineStandIn.FindSceneObjects(type, includeInactive).FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object => EngineStandIn.FindSceneObjects(typeof(T), false).Cast<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => EngineStandIn.FindSceneObjects(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => EngineStandIn.FindSceneObjects(type, false).ToArray();
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => EngineStandIn.FindSceneObjects(type, includeInactive).ToArray();

        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>(false);
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => FindObjectOfType<T>(findObjectsInactive == FindObjectsInactive.Include);
        public static Object FindFirstObjectByType(Type type) => FindObjectOfType(type, false);
        public static Object FindFirstObjectByType(Type type, FindObjectsInactive findObjectsInactive) => FindObjectOfType(type, findObjectsInactive == FindObjectsInactive.Include);
        /// <summary>
        /// The sort mode is ignored in every FindObjectsByType overload here, so InstanceID gives
        /// the same order as None, whereas Unity sorts by instance ID for InstanceID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>(findObjectsInactive == FindObjectsInactive.Include);
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) => FindObjectsOfType(type, false);
        public static Object[] FindObjectsByType(Type type, FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) => FindObjectsOfType(type, findObjectsInactive == FindObjectsInactive.Include);

        internal virtual Object CloneAsset()
        {
            var copy = (Object)MemberwiseClone();
            copy.AssignNewInstanceId();
            copy._destroyed = false;
            copy._destroyPending = false;
            copy._dontDestroyOnLoad = false;
            EngineStandIn.RegisterObject(copy);
            return copy;
        }

        internal virtual void OnDestroyedByEngine()
        {
        }
    }

    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1
    }

    public enum FindObjectsInactive
    {
        Exclude = 0,
        Include = 1
    }

    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }
}
