// A small working replacement of the modding library Jotunn: extension methods on the engine's objects, as plug-ins call them.
using UnityEngine;

namespace Jotunn.Extensions
{
    public static class GameObjectExtensions
    {
        public static T GetOrAddComponent<T>(this GameObject gameObject) where T : Component
        {
            T found = gameObject.GetComponent<T>();
            return found != null ? found : gameObject.AddComponent<T>();
        }
    }
}
