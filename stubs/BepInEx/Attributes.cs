// The loader's plain stand-in: the attributes a plug-in class carries (BepInPlugin, BepInDependency, BepInProcess, BepInIncompatibility).
using System;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = ParseVersion(version);
        }

        public string GUID { get; protected set; }

        public string Name { get; protected set; }

        public System.Version Version { get; protected set; }

        private static System.Version ParseVersion(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            System.Version parsed;
            return System.Version.TryParse(text.Trim(), out parsed) ? parsed : null;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        /// <summary>
        /// Unlike BepInEx, which also has a constructor that takes a minimum dependency version,
        /// this stub takes only a GUID and flags.
        /// </summary>
        public BepInDependency(string dependencyGuid, DependencyFlags flags = DependencyFlags.HardDependency)
        {
            DependencyGUID = dependencyGuid;
            Flags = flags;
        }

        public string DependencyGUID { get; protected set; }

        public DependencyFlags Flags { get; protected set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public BepInProcess(string processName)
        {
            ProcessName = processName;
        }

        public string ProcessName { get; protected set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInIncompatibility : Attribute
    {
        public BepInIncompatibility(string incompatibilityGuid)
        {
            IncompatibilityGUID = incompatibilityGuid;
        }

        public string IncompatibilityGUID { get; protected set; }
    }
}
