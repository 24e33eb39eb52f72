// A small working replacement of the modding library Jotunn: its plug-in, which the loader starts before the plug-ins that depend on it.
using BepInEx;
using BepInEx.Logging;
using Jotunn.Managers;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.30.0";

        internal static Main Instance { get; private set; }

        internal static ManualLogSource Log { get; private set; }

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            GameHooks.Apply();
            Jotunn.Logger.LogInfo(ModName + " " + Version + " is ready and hooked into the game's start-up.");
        }
    }
}
