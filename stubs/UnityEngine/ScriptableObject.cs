// The engine's plain stand-in: ScriptableObject, a data asset object.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Instances are built by reflection and then get Awake and OnEnable. For each name, only the
    /// nearest declared parameterless method is called, and its exceptions are logged.
    /// </summary>
    public class ScriptableObject : Object
    {
        public static ScriptableObject CreateInstance(string className)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = assembly.GetType(className, false);
                if (type != null && typeof(ScriptableObject).IsAssignableFrom(type))
                {
                    return CreateInstance(type);
                }
            }
            return null;
        }

        public static ScriptableObject CreateInstance(Type type)
        {
            var instance = (ScriptableObject)Activator.CreateInstance(type, true);
            instance.CallLifecycle("Awake");
            instance.CallLifecycle("OnEnable");
            return instance;
        }

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        internal override Object CloneAsset()
        {
            var copy = (ScriptableObject)Activator.CreateInstance(GetType(), true);
            copy.hideFlags = hideFlags;
            Cloning.CopyAssetFields(this, copy);
            return copy;
        }

        private void CallLifecycle(string methodName)
        {
            for (Type current = GetType(); current != null && current != typeof(ScriptableObject); current = current.BaseType)
            {
                var method = current.GetMethod(methodName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    try
                    {
                        method.Invoke(this, null);
                    }
                    catch (System.Reflection.TargetInvocationException exception)
                    {
                        Debug.LogException(exception.InnerException ?? exception, this);
                    }
                    return;
                }
            }
        }
    }
}
