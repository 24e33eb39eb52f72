// A small working replacement of the modding library Jotunn: hands out the game's references to its assets by name.
using UnityEngine;

namespace Jotunn.Managers
{
    public class AssetManager
    {
        private static AssetManager _instance;

        public static AssetManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new AssetManager();
                    GameHooks.Apply();
                }
                return _instance;
            }
        }

        // The game's assets can be asked for once its prefabs are there.
        public bool IsReady()
        {
            return PrefabManager.Instance.VanillaPrefabsFired || ZNetScene.instance != null;
        }

        // A reference to the game's asset of that name (a prefab name or its path's last part), invalid when there is none.
        public SoftReferenceableAssets.SoftReference<T> GetSoftReference<T>(string name) where T : Object
        {
            T asset = null;
            if (!string.IsNullOrEmpty(name))
            {
                string bare = name;
                int slash = bare.LastIndexOf('/');
                if (slash >= 0) bare = bare.Substring(slash + 1);
                if (bare.EndsWith(".prefab")) bare = bare.Substring(0, bare.Length - ".prefab".Length);
                asset = PrefabManager.Cache.GetPrefab<T>(bare);
            }
            return new SoftReferenceableAssets.SoftReference<T>(asset);
        }
    }
}
