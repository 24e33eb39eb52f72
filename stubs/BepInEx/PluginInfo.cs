// The loader's plain stand-in: PluginInfo, what the loader knows of one plug-in (its attributes, file and instance).
using System.Collections.Generic;

namespace BepInEx
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }

        public IEnumerable<BepInProcess> Processes { get; set; } = new BepInProcess[0];

        public IEnumerable<BepInDependency> Dependencies { get; set; } = new BepInDependency[0];

        public IEnumerable<BepInIncompatibility> Incompatibilities { get; set; } = new BepInIncompatibility[0];

        public string Location { get; set; }

        public BaseUnityPlugin Instance { get; set; }

        public string TypeName { get; set; }

        public override string ToString()
        {
            return Metadata == null ? base.ToString() : Metadata.Name + " " + Metadata.Version;
        }
    }
}
