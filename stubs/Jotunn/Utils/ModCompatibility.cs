// A small working replacement of the modding library Jotunn: the version check between the host and a joining player, from the plug-ins' NetworkCompatibility attributes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;

namespace Jotunn.Utils
{
    // One plug-in's name, version and network requirement, as the host and a joining player compare them.
    public class ModModule
    {
        public string ModID { get; }

        public string ModName { get; }

        public System.Version Version { get; }

        public CompatibilityLevel CompatibilityLevel { get; }

        internal VersionStrictness VersionStrictness { get; }

        public ModModule(BepInPlugin plugin, NetworkCompatibilityAttribute attribute)
        {
            ModID = plugin.GUID;
            ModName = plugin.Name;
            Version = plugin.Version;
            CompatibilityLevel = attribute != null ? attribute.EnforceModOnClients : CompatibilityLevel.NoNeedForSync;
            VersionStrictness = attribute != null ? attribute.EnforceSameVersion : VersionStrictness.Minor;
        }

        internal ModModule(string modID, string modName, System.Version version, CompatibilityLevel compatibilityLevel, VersionStrictness versionStrictness)
        {
            ModID = modID;
            ModName = modName;
            Version = version;
            CompatibilityLevel = compatibilityLevel;
            VersionStrictness = versionStrictness;
        }

        public bool IsNeededOnClient()
        {
            return CompatibilityLevel == CompatibilityLevel.EveryoneMustHaveMod || CompatibilityLevel == CompatibilityLevel.ClientMustHaveMod;
        }

        internal bool IsNeededOnServer()
        {
            return CompatibilityLevel == CompatibilityLevel.EveryoneMustHaveMod || CompatibilityLevel == CompatibilityLevel.ServerMustHaveMod;
        }

        // True when the other side's version of the same plug-in is close enough under this one's strictness.
        internal bool IsSameVersion(ModModule other)
        {
            if (other == null || Version == null || other.Version == null) return false;
            return Version.Major == other.Version.Major && Version.Minor == other.Version.Minor;
        }

        public override string ToString()
        {
            return ModName + " " + Version;
        }
    }

    // What one side runs: the game's version and the plug-ins that take part in the check.
    public class ModuleVersionData
    {
        public List<ModModule> Modules { get; set; } = new List<ModModule>();

        internal ModuleVersionData(List<ModModule> modules)
        {
            Modules = modules ?? new List<ModModule>();
        }
    }

    public static class ModCompatibility
    {
        // The data each joining player sent, by the address it came from.
        internal static readonly Dictionary<string, ModuleVersionData> ClientVersions = new Dictionary<string, ModuleVersionData>();

        // The loaded plug-ins that carry a NetworkCompatibility attribute, made afresh each time so that changes to the requirement apply.
        public static IEnumerable<ModModule> GetEnforcableMods()
        {
            List<ModModule> modules = new List<ModModule>();
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            {
                if (info == null || info.Metadata == null || info.Instance == null) continue;
                NetworkCompatibilityAttribute attribute = info.Instance.GetType()
                    .GetCustomAttributes(typeof(NetworkCompatibilityAttribute), true)
                    .FirstOrDefault() as NetworkCompatibilityAttribute;
                if (attribute == null) continue;
                modules.Add(new ModModule(info.Metadata, attribute));
            }
            return modules;
        }

        // The text a player who cannot join is shown, a line for each plug-in that does not fit.
        public static string CreateErrorMessage(ModuleVersionData serverData, ModuleVersionData clientData)
        {
            List<string> problems = Problems(serverData, clientData);
            if (problems.Count == 0) return string.Empty;
            StringBuilder text = new StringBuilder("The mods of this game and of the server do not fit:");
            foreach (string problem in problems) text.Append(Environment.NewLine).Append(problem);
            return text.ToString();
        }

        private static List<string> Problems(ModuleVersionData serverData, ModuleVersionData clientData)
        {
            List<string> problems = new List<string>();
            List<ModModule> server = serverData != null ? serverData.Modules : new List<ModModule>();
            List<ModModule> client = clientData != null ? clientData.Modules : new List<ModModule>();
            foreach (ModModule module in server)
            {
                if (module.CompatibilityLevel == CompatibilityLevel.NoNeedForSync) continue;
                ModModule other = client.FirstOrDefault(m => m.ModID == module.ModID);
                if (other == null)
                {
                    if (module.IsNeededOnClient()) problems.Add(module.ModName + " " + module.Version + " is needed to join, but it is not installed.");
                    continue;
                }
                if (!module.IsSameVersion(other) || !other.IsSameVersion(module))
                {
                    problems.Add(module.ModName + ": the server has " + module.Version + ", this game " + other.Version + ".");
                }
            }
            foreach (ModModule module in client)
            {
                if (server.Any(m => m.ModID == module.ModID)) continue;
                if (module.IsNeededOnServer()) problems.Add(module.ModName + " " + module.Version + " must be on the server too, but it is not.");
            }
            return problems;
        }
    }
}
