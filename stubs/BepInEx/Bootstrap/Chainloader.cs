// The loader's plain stand-in: Chainloader, the table of loaded plug-ins and the object that carries them.
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static GameObject _managerObject;

        /// <summary>Every loaded plug-in by GUID; the host fills it as it loads them, in load order.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>The GameObject that carries the loaded plug-ins (made on first use, kept across scenes).</summary>
        public static GameObject ManagerObject
        {
            get
            {
                if (_managerObject == null)
                {
                    _managerObject = new GameObject("BepInEx_Manager");
                    Object.DontDestroyOnLoad(_managerObject);
                }
                return _managerObject;
            }
        }
    }
}
