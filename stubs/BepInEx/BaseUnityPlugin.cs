// The loader's plain stand-in: BaseUnityPlugin, the MonoBehaviour every plug-in derives from, with its Info, Logger and Config.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // The loader puts its Harmony fork's class processor in place before the first plug-in is made.
        static BaseUnityPlugin()
        {
            if (!HarmonyLib.ClassProcessorFork.Apply())
            {
                BepInEx.Logging.Logger.CreateLogSource("HarmonyX").LogWarning(
                    "The Harmony fork's class processor could not be put in place: " + HarmonyLib.ClassProcessorFork.Failure);
            }
        }

        /// <summary>
        /// Takes the PluginInfo the loader put in the chainloader's table for this GUID (or makes one from the
        /// class's attributes when the plug-in is added by hand), names the log source after the plug-in and
        /// opens its config file, &lt;game folder&gt;/BepInEx/config/&lt;GUID&gt;.cfg, reading what it holds.
        /// </summary>
        protected BaseUnityPlugin()
        {
            Type type = GetType();
            BepInPlugin metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin), true);
            if (metadata == null)
            {
                throw new InvalidOperationException("Plug-in type " + type.FullName + " has no BepInPlugin attribute.");
            }
            PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out info) || info.Instance != null || (info.TypeName != null && info.TypeName != type.FullName))
            {
                info = LoaderStandIn.Describe(type);
            }
            info.Instance = this;
            Info = info;
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}
