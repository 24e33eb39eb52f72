// A small working replacement of the modding library Jotunn: the base of every registered thing, remembering which plug-in added it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using BepInEx;

namespace Jotunn.Entities
{
    // The constructors of the entities take the fixReference flag their callers pass; this replacement keeps no mock
    // references to resolve, so the flag changes nothing.
    public abstract class CustomEntity
    {
        public BepInPlugin SourceMod { get; internal set; }

        protected CustomEntity()
        {
            SourceMod = CallingPlugin();
        }

        internal static BepInPlugin CallingPlugin()
        {
            Assembly own = typeof(CustomEntity).Assembly;
            try
            {
                StackFrame[] frames = new StackTrace(false).GetFrames();
                if (frames == null) return null;
                foreach (StackFrame frame in frames)
                {
                    MethodBase method = frame.GetMethod();
                    Assembly assembly = method != null && method.DeclaringType != null ? method.DeclaringType.Assembly : null;
                    if (assembly == null || assembly == own || assembly.IsDynamic) continue;
                    BepInPlugin found = PluginOf(assembly);
                    if (found != null) return found;
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        private static readonly Dictionary<Assembly, BepInPlugin> Plugins = new Dictionary<Assembly, BepInPlugin>();

        private static BepInPlugin PluginOf(Assembly assembly)
        {
            lock (Plugins)
            {
                if (Plugins.TryGetValue(assembly, out BepInPlugin known)) return known;
                BepInPlugin found = FindPlugin(assembly);
                Plugins[assembly] = found;
                return found;
            }
        }

        private static BepInPlugin FindPlugin(Assembly assembly)
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException partial)
            {
                types = partial.Types;
            }
            foreach (Type type in types)
            {
                if (type == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                if (Attribute.GetCustomAttribute(type, typeof(BepInPlugin)) is BepInPlugin attribute) return attribute;
            }
            return null;
        }
    }
}
