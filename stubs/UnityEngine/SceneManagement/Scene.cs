// The engine's plain stand-in: a scene, a handle into SceneManager's table of loaded scenes.
using System;

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// A scene is only a handle and a name; equality and hash compare handles, and handle 0 is
    /// invalid.
    /// </summary>
    public struct Scene : IEquatable<Scene>
    {
        internal Scene(int handle, string name)
        {
            this.handle = handle;
            this.name = name;
        }

        public int handle { get; }

        public string name { get; }

        public bool isLoaded => SceneManager.IsLoaded(handle);

        public bool IsValid() => handle != 0;

        public bool Equals(Scene other) => handle == other.handle;

        public override bool Equals(object other) => other is Scene scene && Equals(scene);

        public override int GetHashCode() => handle;

        public static bool operator ==(Scene lhs, Scene rhs) => lhs.handle == rhs.handle;

        public static bool operator !=(Scene lhs, Scene rhs) => lhs.handle != rhs.handle;
    }

    public enum LoadSceneMode
    {
        Single,
        Additive
    }
}
