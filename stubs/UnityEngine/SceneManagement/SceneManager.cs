// The engine's plain stand-in: the table of loaded scenes and their events. Nothing loads scenes by itself here: the
// game's stand-in (or a test) calls RaiseSceneLoaded, which puts the scene in the table and raises the events as the engine does.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        private static readonly List<Scene> Loaded = new List<Scene>();
        private static Scene _active;
        private static Scene _dontDestroyOnLoad;
        private static int _nextHandle = 1;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static event UnityAction<Scene, Scene> activeSceneChanged;

        // As in the engine there is always an active scene: until a scene is loaded, an untitled one stands in.
        public static Scene GetActiveScene()
        {
            if (!_active.IsValid())
            {
                _active = new Scene(_nextHandle++, string.Empty);
                Loaded.Add(_active);
            }
            return _active;
        }

        internal static bool IsLoaded(int handle) => handle != 0 && (handle == _dontDestroyOnLoad.handle || Loaded.Exists(scene => scene.handle == handle));

        // The scene a live object is in (for GameObject.scene): the loaded "DontDestroyOnLoad" scene, which is in
        // no list of scenes, or the active scene.
        internal static Scene SceneForObject(bool dontDestroyOnLoad)
        {
            if (!dontDestroyOnLoad)
            {
                return GetActiveScene();
            }
            if (!_dontDestroyOnLoad.IsValid())
            {
                _dontDestroyOnLoad = new Scene(_nextHandle++, "DontDestroyOnLoad");
            }
            return _dontDestroyOnLoad;
        }

        // Forgets every scene (for EngineStandIn.Reset).
        internal static void Reset()
        {
            Loaded.Clear();
            _active = default;
            _dontDestroyOnLoad = default;
        }

        // The stand-in's driver: the named scene is loaded (Single: in place of the loaded ones, and made active;
        // Additive: beside them). No object is destroyed. Raises activeSceneChanged(previous, new) when the active
        // scene changes, then sceneLoaded(new, mode).
        public static Scene RaiseSceneLoaded(string sceneName) => RaiseSceneLoaded(sceneName, LoadSceneMode.Single);

        public static Scene RaiseSceneLoaded(string sceneName, LoadSceneMode mode)
        {
            var scene = new Scene(_nextHandle++, sceneName ?? string.Empty);
            if (mode == LoadSceneMode.Single)
            {
                Loaded.Clear();
            }
            Loaded.Add(scene);
            if (mode == LoadSceneMode.Single || !_active.IsValid())
            {
                Scene previous = _active;
                _active = scene;
                activeSceneChanged?.Invoke(previous, scene);
            }
            sceneLoaded?.Invoke(scene, mode);
            return scene;
        }
    }
}
