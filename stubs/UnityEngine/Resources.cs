// The engine's plain stand-in: Resources, finding every loaded object of a type and handing out blank built-in resources.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        private static readonly Dictionary<string, Object> BuiltIn = new Dictionary<string, Object>(StringComparer.Ordinal);

        public static Object[] FindObjectsOfTypeAll(Type type) => EngineStandIn.AllObjects().Where(type.IsInstanceOfType).ToArray();

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => EngineStandIn.AllObjects().OfType<T>().ToArray();

        public static T GetBuiltinResource<T>(string path) where T : Object => (T)GetBuiltinResource(typeof(T), path);

        /// <summary>
        /// This stub gives a blank placeholder named after the file, where Unity returns the
        /// engine's real built-in asset.
        /// </summary>
        public static Object GetBuiltinResource(Type type, string path)
        {
            string key = type.FullName + "|" + path;
            if (!BuiltIn.TryGetValue(key, out Object resource) || !resource)
            {
                resource = Placeholders.Create(type, System.IO.Path.GetFileNameWithoutExtension(path ?? string.Empty));
                BuiltIn[key] = resource;
            }
            return resource;
        }

        /// <summary>
        /// Nothing is ever loaded: Load gives null and LoadAll an empty array. Unity reads these
        /// assets from Resources folders.
        /// </summary>
        public static Object Load(string path) => null;

        public static T Load<T>(string path) where T : Object => null;

        public static Object Load(string path, Type systemTypeInstance) => null;

        public static T[] LoadAll<T>(string path) where T : Object => Array.Empty<T>();

        public static Object[] LoadAll(string path) => Array.Empty<Object>();

        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation();
    }
}
