// The loader's plain stand-in: LoaderStandIn, what the host (or a test) uses to do the loader's part for a plug-in type.
using System;
using System.Linq;

namespace BepInEx.Bootstrap
{
    public static class LoaderStandIn
    {
        /// <summary>Reads a plug-in type's attributes into a PluginInfo (null when it has no BepInPlugin).</summary>
        public static PluginInfo Describe(Type type)
        {
            BepInPlugin metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin), true);
            if (metadata == null)
            {
                return null;
            }
            return new PluginInfo
            {
                Metadata = metadata,
                Processes = type.GetCustomAttributes(typeof(BepInProcess), true).Cast<BepInProcess>().ToArray(),
                Dependencies = type.GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>().ToArray(),
                Incompatibilities = type.GetCustomAttributes(typeof(BepInIncompatibility), true).Cast<BepInIncompatibility>().ToArray(),
                Location = type.Assembly.Location,
                TypeName = type.FullName
            };
        }
    }
}
