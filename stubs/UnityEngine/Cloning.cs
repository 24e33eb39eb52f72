// The engine's plain stand-in: how Object.Instantiate copies an object tree and its components' fields, re-pointing references inside the tree to the copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;

namespace UnityEngine
{
    internal static class Cloning
    {
        private static readonly Dictionary<Type, FieldInfo[]> FieldCache = new Dictionary<Type, FieldInfo[]>();
        private static int _cloningDepth;

        public static bool IsCloning => _cloningDepth > 0;

        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace, Vector3? position, Quaternion? rotation)
        {
            if (ReferenceEquals(original, null) || original._destroyed)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject sourceObject = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceObject == null)
            {
                Object copy = original.CloneAsset();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject clone;
            _cloningDepth++;
            try
            {
                clone = CopyTree(sourceObject, map);
                foreach (KeyValuePair<object, object> pair in new List<KeyValuePair<object, object>>(map))
                {
                    if (pair.Key is Component sourceComponent && !(pair.Key is Transform))
                    {
                        CopyFields(sourceComponent, (Component)pair.Value, map);
                    }
                }
            }
            finally
            {
                _cloningDepth--;
            }
            clone.name = sourceObject.name + "(Clone)";
            Transform cloneTransform = clone.transform;
            if (position.HasValue)
            {
                if (!ReferenceEquals(parent, null))
                {
                    cloneTransform.SetParentWithoutNotice(parent);
                }
                cloneTransform.position = position.Value;
                cloneTransform.rotation = rotation ?? Quaternion.identity;
            }
            else if (!ReferenceEquals(parent, null))
            {
                if (instantiateInWorldSpace)
                {
                    Vector3 worldPosition = sourceObject.transform.position;
                    Quaternion worldRotation = sourceObject.transform.rotation;
                    cloneTransform.SetParentWithoutNotice(parent);
                    cloneTransform.position = worldPosition;
                    cloneTransform.rotation = worldRotation;
                }
                else
                {
                    cloneTransform.SetParentWithoutNotice(parent);
                }
            }
            else
            {
                cloneTransform._localPosition = sourceObject.transform.position;
                cloneTransform._localRotation = sourceObject.transform.rotation;
            }
            EngineStandIn.AwakenClone(clone);
            if (original is GameObject)
            {
                return clone;
            }
            return (Object)map[original];
        }

        private static GameObject CopyTree(GameObject source, Dictionary<object, object> map)
        {
            Transform sourceTransform = source.transform;
            var transform = (Transform)Activator.CreateInstance(sourceTransform.GetType(), true);
            var copy = new GameObject(source.name, transform);
            copy._activeSelf = source._activeSelf;
            copy.tag = source.tag;
            copy.layer = source.layer;
            copy.hideFlags = source.hideFlags;
            copy.isStatic = source.isStatic;
            transform.CopyFrom(sourceTransform);
            map[source] = copy;
            map[sourceTransform] = transform;
            foreach (Component component in source._components.ToArray())
            {
                if (component is Transform || component._destroyed)
                {
                    continue;
                }
                var componentCopy = (Component)Activator.CreateInstance(component.GetType(), true);
                componentCopy.AttachTo(copy);
                componentCopy.hideFlags = component.hideFlags;
                if (component is Behaviour behaviour)
                {
                    ((Behaviour)componentCopy)._enabled = behaviour._enabled;
                }
                copy._components.Add(componentCopy);
                EngineStandIn.OnComponentAdded(componentCopy);
                map[component] = componentCopy;
            }
            foreach (Transform child in sourceTransform._children.ToArray())
            {
                if (child._destroyed)
                {
                    continue;
                }
                GameObject childCopy = CopyTree(child.gameObject, map);
                childCopy.transform._parent = transform;
                transform._children.Add(childCopy.transform);
            }
            return copy;
        }

        private static FieldInfo[] FieldsOf(Type type)
        {
            lock (FieldCache)
            {
                if (FieldCache.TryGetValue(type, out FieldInfo[] cached))
                {
                    return cached;
                }
                var fields = new List<FieldInfo>();
                for (Type current = type; current != null && current != typeof(Object) && current != typeof(Component) && current != typeof(Behaviour) && current != typeof(MonoBehaviour) && current != typeof(Transform) && current != typeof(object); current = current.BaseType)
                {
                    foreach (FieldInfo field in current.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if ((field.Attributes & FieldAttributes.NotSerialized) != 0)
                        {
                            continue;
                        }
                        fields.Add(field);
                    }
                }
                cached = fields.ToArray();
                FieldCache[type] = cached;
                return cached;
            }
        }

        internal static void CopyAssetFields(Object source, Object target)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance) { [source] = target };
            CopyFields(source, target, map);
        }

        /// <summary>
        /// Every instance field not marked NonSerialized is copied here, private ones included,
        /// whereas Unity's Instantiate copies only the fields it serializes, so a Unity clone keeps
        /// its initializer values for private fields without SerializeField.
        /// </summary>
        private static void CopyFields(object source, object target, Dictionary<object, object> map)
        {
            foreach (FieldInfo field in FieldsOf(source.GetType()))
            {
                object sourceValue = field.GetValue(source);
                if (sourceValue is Delegate)
                {
                    continue;
                }
                bool serialized = IsSerializedField(field);
                if (sourceValue != null && !IsCopiedByValue(sourceValue, serialized))
                {
                    // Objects the engine would not serialize (dictionaries, sets, helpers) are not shared
                    // with the original: a copy keeps the one its own initializer made, if any.
                    object own = field.GetValue(target);
                    if (own != null && own.GetType() == sourceValue.GetType())
                    {
                        continue;
                    }
                    // When the clone has no object of the same type of its own, this stub makes it
                    // share the original's object, while Unity leaves such a field at whatever the
                    // clone's initializer set, often null.
                    field.SetValue(target, sourceValue);
                    continue;
                }
                field.SetValue(target, CopyValue(sourceValue, map, 0, serialized));
            }
        }

        // The engine serializes public fields and [SerializeField] ones; their class instances are copied, not shared.
        private static bool IsSerializedField(FieldInfo field)
        {
            return (field.IsPublic || field.IsDefined(typeof(SerializeField), false)) && (field.Attributes & FieldAttributes.NotSerialized) == 0;
        }

        private static bool IsCopiedByValue(object value, bool serialized)
        {
            if (value is Object || value is string || value is Array)
            {
                return true;
            }
            Type type = value.GetType();
            if (type.IsValueType)
            {
                return true;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                return true;
            }
            // A serialized field that holds a class without the Serializable attribute is
            // deep-copied in this stub, though Unity does not serialize such a field and so does
            // not copy it.
            return IsUserSerializable(type) || (serialized && IsUserClass(type));
        }

        private static object CopyValue(object value, Dictionary<object, object> map, int depth, bool serialized)
        {
            // Null stays null in this stub, while Unity's serializer does not keep null in a field
            // of a serializable class type and gives the clone a new default instance instead.
            if (value == null)
            {
                return null;
            }
            if (value is Object engineObject)
            {
                return map.TryGetValue(engineObject, out object mapped) ? mapped : value;
            }
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string || value is Delegate || depth > 16 || (type.IsValueType && !HoldsReferences(type)))
            {
                return value;
            }
            // The map keeps shared references and cycles, so an object reached twice yields one
            // copy, whereas Unity's default serialization makes a separate copy of a plain class
            // instance for each field that refers to it.
            if (!type.IsValueType && map.TryGetValue(value, out object already))
            {
                return already;
            }
            if (value is Array array)
            {
                Type elementType = type.GetElementType();
                // Multi-dimensional arrays are cloned here, but Unity does not serialize them and
                // so would not copy them.
                if (elementType.IsPrimitive || elementType.IsEnum || elementType == typeof(string) || array.Rank != 1)
                {
                    var plainCopy = (Array)array.Clone();
                    map[value] = plainCopy;
                    return plainCopy;
                }
                var copy = Array.CreateInstance(elementType, array.Length);
                map[value] = copy;
                for (int i = 0; i < array.Length; i++)
                {
                    copy.SetValue(CopyValue(array.GetValue(i), map, depth + 1, serialized), i);
                }
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                map[value] = list;
                foreach (object item in (IList)value)
                {
                    list.Add(CopyValue(item, map, depth + 1, serialized));
                }
                return list;
            }
            if (IsUserSerializable(type) || (serialized && IsUserClass(type)))
            {
                if (type.IsValueType)
                {
                    object boxed = value;
                    foreach (FieldInfo field in AllInstanceFields(type))
                    {
                        object fieldValue = field.GetValue(boxed);
                        if (fieldValue != null && !field.FieldType.IsPrimitive && !field.FieldType.IsEnum && !(fieldValue is Delegate))
                        {
                            field.SetValue(boxed, CopyValue(fieldValue, map, depth + 1, IsSerializedField(field)));
                        }
                    }
                    return boxed;
                }
                object copy = RuntimeHelpers_GetUninitialized(type);
                map[value] = copy;
                foreach (FieldInfo field in AllInstanceFields(type))
                {
                    object fieldValue = field.GetValue(value);
                    bool nested = IsSerializedField(field);
                    bool keepShared = fieldValue is Delegate || (fieldValue != null && !IsCopiedByValue(fieldValue, nested));
                    field.SetValue(copy, keepShared ? fieldValue : CopyValue(fieldValue, map, depth + 1, nested));
                }
                return copy;
            }
            return value;
        }

        private static readonly Dictionary<Type, bool> ReferenceHolders = new Dictionary<Type, bool>();

        private static bool HoldsReferences(Type type)
        {
            lock (ReferenceHolders)
            {
                if (ReferenceHolders.TryGetValue(type, out bool holds))
                {
                    return holds;
                }
            }
            bool result = false;
            foreach (FieldInfo field in AllInstanceFields(type))
            {
                Type fieldType = field.FieldType;
                if (!fieldType.IsValueType || (fieldType != type && !fieldType.IsPrimitive && !fieldType.IsEnum && HoldsReferences(fieldType)))
                {
                    result = true;
                    break;
                }
            }
            lock (ReferenceHolders)
            {
                ReferenceHolders[type] = result;
            }
            return result;
        }

        private static bool IsUserClass(Type type)
        {
            if (typeof(Delegate).IsAssignableFrom(type) || typeof(Object).IsAssignableFrom(type) || type.IsPointer || type.IsCOMObject)
            {
                return false;
            }
            return !IsSystemAssembly(type);
        }

        private static bool IsSystemAssembly(Type type)
        {
            string assembly = type.Assembly.GetName().Name ?? string.Empty;
            return assembly == "System.Private.CoreLib" || assembly.StartsWith("System", StringComparison.Ordinal) || assembly.StartsWith("Microsoft", StringComparison.Ordinal) || assembly == "mscorlib" || assembly == "netstandard"
                || assembly == "0Harmony" || assembly.StartsWith("Mono.", StringComparison.Ordinal);
        }

        private static object RuntimeHelpers_GetUninitialized(Type type)
        {
            return System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
        }

        private static bool IsUserSerializable(Type type)
        {
            if ((type.Attributes & TypeAttributes.Serializable) == 0 || typeof(Delegate).IsAssignableFrom(type))
            {
                return false;
            }
            if (IsSystemAssembly(type))
            {
                return false;
            }
            return !type.IsValueType || HoldsReferences(type);
        }

        private static IEnumerable<FieldInfo> AllInstanceFields(Type type)
        {
            for (Type current = type; current != null && current != typeof(object) && current != typeof(ValueType); current = current.BaseType)
            {
                foreach (FieldInfo field in current.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    yield return field;
                }
            }
        }
    }
}
