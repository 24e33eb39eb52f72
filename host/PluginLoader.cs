// The start: PluginLoader, the loader's part: finds, orders, refuses or loads the plug-ins built beside the host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Json;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// Turns the DLLs in one folder into running plug-ins in three stages. FindPlugins reflects
    /// over the assemblies and keeps one plug-in per GUID. Order sorts the plug-ins so that
    /// dependencies come first. LoadAll then asks Refusal about each plug-in before Load creates
    /// it. The list of plug-ins loaded so far is the state these stages share, so a plug-in is
    /// refused when a hard dependency earlier in the order was refused or failed.
    /// </summary>
    public sealed class PluginLoader
    {
        private readonly string _folder;
        /// <summary>
        /// Lines logged through a source named "BepInEx" are not from the engine's source, which
        /// the console listener drops, so the loader's own messages reach the console.
        /// </summary>
        private readonly ManualLogSource _log = BepInEx.Logging.Logger.CreateLogSource("BepInEx");

        /// <summary>
        /// The folder is used as given: FindPlugins lists its DLLs, and FilesDependingOn looks for
        /// the host's deps file in it.
        /// </summary>
        public PluginLoader(string folder)
        {
            _folder = folder;
        }

        /// <summary>Loads every plug-in found in the folder; gives back the ones whose instance was made.</summary>
        public List<PluginInfo> LoadAll()
        {
            List<(PluginInfo Info, Type Type)> found = FindPlugins();
            // The count covers every distinct plug-in found, including ones refused later; one
            // plug-in gives "1 plugin to load" and three give "3 plugins to load".
            _log.LogInfo(found.Count + " plugin" + (found.Count == 1 ? "" : "s") + " to load");
            var loaded = new List<PluginInfo>();
            // Order puts each dependency before its dependents. By the time Refusal looks at a
            // plug-in, every hard dependency that could load has already been tried, and it is in
            // loaded if it succeeded.
            foreach ((PluginInfo info, Type type) in Order(found))
            {
                // A refused plug-in is logged as an error and never created, so none of its code
                // runs.
                string refusal = Refusal(info, found, loaded);
                if (refusal != null)
                {
                    _log.LogError(refusal);
                    continue;
                }
                // Only a plug-in whose instance exists joins loaded. One that threw in Load stays
                // out, and plug-ins that hard-depend on it are later refused with "did not load".
                if (Load(info, type))
                {
                    loaded.Add(info);
                }
            }
            _log.LogInfo("Chainloader startup complete");
            return loaded;
        }

        /// <summary>
        /// Scans the assemblies beside the host that build on the loader (or on an assembly holding a plug-in) for
        /// plug-in types: classes deriving from BaseUnityPlugin with a BepInPlugin attribute. Says so for such an
        /// assembly that holds none.
        /// </summary>
        private List<(PluginInfo Info, Type Type)> FindPlugins()
        {
            var found = new List<(PluginInfo Info, Type Type)>();
            // Names of the assemblies that gave at least one plug-in. The set is only complete
            // once the loop ends, which is why the warning about assemblies building on them waits
            // for the second pass.
            var pluginAssemblies = new HashSet<string>(StringComparer.Ordinal);
            // Assemblies passed over as not built on the loader, kept so the second pass can warn
            // about those that reference a plug-in assembly.
            var withoutPlugins = new List<(string Path, Assembly Assembly)>();
            string loaderName = typeof(BaseUnityPlugin).Assembly.GetName().Name;
            // Read once before the loop. An empty set leaves direct metadata references as the
            // only test.
            HashSet<string> dependsOnLoader = FilesDependingOn(loaderName);
            // The ordinal sort fixes the scan order whatever the file system returns, and with it
            // which of two plug-ins sharing a GUID is kept. With A.dll and B.dll both declaring
            // GUID x, A.dll's plug-in loads and B.dll's is skipped with a warning.
            foreach (string path in Directory.GetFiles(_folder, "*.dll").OrderBy(path => path, StringComparer.Ordinal))
            {
                Assembly assembly = LoadAssembly(path);
                // The loader's own assembly and the host's are passed over so their types are
                // never taken for plug-ins.
                if (assembly == null || assembly == typeof(BaseUnityPlugin).Assembly || assembly == typeof(PluginLoader).Assembly)
                {
                    continue;
                }
                // A file is scanned only when its metadata references the loader by name or the
                // deps file lists it as depending on it. Everything else is parked here without a
                // warning.
                if (!assembly.GetReferencedAssemblies().Any(reference => reference.Name == loaderName) && !dependsOnLoader.Contains(Path.GetFileName(path)))
                {
                    withoutPlugins.Add((path, assembly));
                    continue;
                }
                List<Type> plugins = PluginTypes(assembly);
                if (plugins.Count == 0)
                {
                    _log.LogWarning("No plug-in found in " + Path.GetFileName(path) + " (no class deriving from BaseUnityPlugin with a BepInPlugin attribute)");
                    continue;
                }
                // Recorded by assembly name, which is what other assemblies' references carry and
                // what the second pass compares against.
                pluginAssemblies.Add(assembly.GetName().Name);
                foreach (Type type in plugins)
                {
                    // The plug-in's metadata is read from the type, and Location records the file
                    // it came from.
                    PluginInfo info = LoaderStandIn.Describe(type);
                    info.Location = path;
                    // The GUID comparison is ordinal and case-sensitive, so "x" and "X" count as
                    // two different plug-ins.
                    if (found.Any(other => other.Info.Metadata.GUID == info.Metadata.GUID))
                    {
                        _log.LogWarning("Skipping [" + Describe(info) + "] from " + Path.GetFileName(path) + ": another plug-in has the GUID " + info.Metadata.GUID);
                        continue;
                    }
                    found.Add((info, type));
                }
            }
            // Warns only for parked assemblies that reference a plug-in assembly. Other DLLs, such
            // as plain libraries, pass silently.
            foreach ((string path, Assembly assembly) in withoutPlugins)
            {
                if (assembly.GetReferencedAssemblies().Any(reference => pluginAssemblies.Contains(reference.Name)))
                {
                    _log.LogWarning("No plug-in found in " + Path.GetFileName(path) + " (it builds on a plug-in but holds none)");
                }
            }
            return found;
        }

        /// <summary>
        /// The assembly files whose projects depend on the named one, as the host's .deps.json lists them (an assembly
        /// that uses nothing of the loader yet, like a plug-in built only in part, still counts as built on it).
        /// </summary>
        private HashSet<string> FilesDependingOn(string libraryName)
        {
            var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The deps file is named after the host assembly: a host called Host gives
            // Host.deps.json in the folder.
            string depsFile = Path.Combine(_folder, typeof(PluginLoader).Assembly.GetName().Name + ".deps.json");
            if (!File.Exists(depsFile))
            {
                // Without a deps file the set stays empty, and FindPlugins decides by direct
                // references alone.
                return files;
            }
            try
            {
                using (JsonDocument document = JsonDocument.Parse(File.ReadAllText(depsFile)))
                {
                    // A library counts when it has a "dependencies" object naming libraryName and
                    // also a "runtime" object. Each runtime key adds its bare file name, so
                    // "lib/x/Mod.dll" adds "Mod.dll".
                    foreach (JsonProperty target in document.RootElement.GetProperty("targets").EnumerateObject())
                    {
                        foreach (JsonProperty library in target.Value.EnumerateObject())
                        {
                            JsonElement dependencies;
                            JsonElement runtime;
                            if (!library.Value.TryGetProperty("dependencies", out dependencies) || !dependencies.TryGetProperty(libraryName, out _) || !library.Value.TryGetProperty("runtime", out runtime))
                            {
                                continue;
                            }
                            foreach (JsonProperty file in runtime.EnumerateObject())
                            {
                                files.Add(Path.GetFileName(file.Name));
                            }
                        }
                    }
                }
            }
            catch (Exception error)
            {
                // Bad JSON, or a root without "targets" (GetProperty throws), ends the read with a
                // warning. Names added before the failure stay in the set.
                _log.LogWarning("Could not read " + Path.GetFileName(depsFile) + ": " + error.Message);
            }
            return files;
        }

        private static List<Type> PluginTypes(Assembly assembly)
        {
            Type[] types;
            try
            {
                // GetTypes throws when some types cannot be loaded. The exception's Types array
                // still holds the types that could load, with null in the place of each failure.
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException error)
            {
                types = error.Types.Where(type => type != null).ToArray();
            }
            // Only concrete classes deriving from BaseUnityPlugin and carrying BepInPlugin
            // themselves (inherit false) count. A subclass of a plug-in without its own attribute
            // is not a plug-in.
            return types.Where(type => type.IsClass && !type.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.IsDefined(typeof(BepInPlugin), false)).ToList();
        }

        /// <summary>The load context the host itself runs in, so that plug-ins share its engine, game and loader.</summary>
        private static AssemblyLoadContext Context => AssemblyLoadContext.GetLoadContext(typeof(PluginLoader).Assembly);

        private Assembly LoadAssembly(string path)
        {
            AssemblyName name;
            try
            {
                // GetAssemblyName reads the file's metadata without loading it. For a native DLL
                // it throws, and the file is quietly skipped.
                name = AssemblyName.GetAssemblyName(path);
            }
            catch (Exception)
            {
                // Not a managed assembly.
                return null;
            }
            try
            {
                // Asking the host's context by name first returns an assembly it already holds or
                // can resolve, so a plug-in is not loaded a second time beside a copy the host
                // uses. Loading by path is the fallback when that fails.
                return Context.LoadFromAssemblyName(name);
            }
            catch (Exception)
            {
                try
                {
                    return Context.LoadFromAssemblyPath(path);
                }
                catch (Exception error)
                {
                    _log.LogWarning("Could not read " + Path.GetFileName(path) + ": " + error.Message);
                    return null;
                }
            }
        }

        /// <summary>Orders the plug-ins so that each comes after the ones it depends on (hard or soft), by GUID otherwise.</summary>
        private static List<(PluginInfo Info, Type Type)> Order(List<(PluginInfo Info, Type Type)> found)
        {
            // ToDictionary would throw on a repeated key; FindPlugins keeps one entry per GUID, so
            // the keys are unique here.
            var byGuid = found.ToDictionary(plugin => plugin.Info.Metadata.GUID, plugin => plugin);
            var ordered = new List<(PluginInfo Info, Type Type)>();
            // done holds GUIDs already placed; visiting holds those on the current depth-first
            // path.
            var done = new HashSet<string>();
            var visiting = new HashSet<string>();

            void Visit((PluginInfo Info, Type Type) plugin)
            {
                string guid = plugin.Info.Metadata.GUID;
                // A GUID already on the path means a cycle. With A depending on B and B on A,
                // visiting A walks into B, and B's walk back to A returns here. B is placed, then
                // A, giving B before A.
                if (done.Contains(guid) || !visiting.Add(guid))
                {
                    // Already placed, or a dependency cycle: the cycle is broken here.
                    return;
                }
                // Dependencies are walked in ordinal GUID order, so the result does not depend on
                // attribute order. A dependency not among the found plug-ins is skipped here; if
                // it is hard, Refusal reports it.
                foreach (BepInDependency dependency in plugin.Info.Dependencies.OrderBy(dependency => dependency.DependencyGUID, StringComparer.Ordinal))
                {
                    (PluginInfo Info, Type Type) other;
                    if (byGuid.TryGetValue(dependency.DependencyGUID, out other))
                    {
                        Visit(other);
                    }
                }
                visiting.Remove(guid);
                done.Add(guid);
                // Each plug-in is added only after all its dependencies, so ordered is a
                // post-order of the dependency graph.
                ordered.Add(plugin);
            }

            // Roots are visited in ordinal GUID order, so plug-ins with no links between them come
            // out sorted by GUID.
            foreach ((PluginInfo Info, Type Type) plugin in found.OrderBy(plugin => plugin.Info.Metadata.GUID, StringComparer.Ordinal))
            {
                Visit(plugin);
            }
            return ordered;
        }

        /// <summary>Why the plug-in cannot load here, or null when it can.</summary>
        private static string Refusal(PluginInfo info, List<(PluginInfo Info, Type Type)> found, List<PluginInfo> loaded)
        {
            string[] processes = info.Processes.Select(process => process.ProcessName).ToArray();
            // An empty filter list allows every process; otherwise at least one entry must match
            // this process.
            if (processes.Length > 0 && !processes.Any(IsThisProcess))
            {
                return "Skipping [" + Describe(info) + "] because of process filters (" + string.Join(", ", processes) + ")";
            }
            // Only hard dependencies are checked; a soft one affects order alone. Checking against
            // loaded rather than found makes a dependency that was refused or failed count as
            // missing.
            string[] missing = info.Dependencies
                .Where(dependency => (dependency.Flags & BepInDependency.DependencyFlags.HardDependency) != 0)
                .Select(dependency => dependency.DependencyGUID)
                .Where(guid => !loaded.Any(other => other.Metadata.GUID == guid))
                .ToArray();
            if (missing.Length > 0)
            {
                // present is true only when every missing GUID was at least found, which gives the
                // "did not load" wording. If any was never found, the message says missing: with x
                // and y missing and only x found, it reads "missing dependencies: x, y".
                bool present = missing.All(guid => found.Any(other => other.Info.Metadata.GUID == guid));
                return "Could not load [" + Describe(info) + "] because " + (present ? "it depends on plug-ins that did not load: " : "it has missing dependencies: ") + string.Join(", ", missing);
            }
            // Incompatibilities are checked against everything found, whether or not it loaded.
            // They are checked only after dependencies, so a plug-in failing both checks reports
            // the dependency alone.
            string[] incompatible = info.Incompatibilities
                .Select(incompatibility => incompatibility.IncompatibilityGUID)
                .Where(guid => found.Any(other => other.Info.Metadata.GUID == guid))
                .ToArray();
            if (incompatible.Length > 0)
            {
                return "Could not load [" + Describe(info) + "] because it is incompatible with: " + string.Join(", ", incompatible);
            }
            return null;
        }

        private static bool IsThisProcess(string processName)
        {
            // A blank filter name never matches.
            if (string.IsNullOrWhiteSpace(processName))
            {
                return false;
            }
            string executable = Path.GetFileName(Paths.ExecutablePath);
            // A name matches when, trimmed, it equals the executable's file name, or its name
            // without extension equals Paths.ProcessName, both ignoring case. For an executable
            // path ending in Game.exe, "Game.exe" matches by the first test; "game" matches by the
            // second when ProcessName is "Game".
            return string.Equals(processName.Trim(), executable, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Path.GetFileNameWithoutExtension(processName.Trim()), Paths.ProcessName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Puts the plug-in in the chainloader's table and adds it to a GameObject of its own under the manager object.</summary>
        private bool Load(PluginInfo info, Type type)
        {
            _log.LogInfo("Loading [" + Describe(info) + "]");
            // The entry goes into the chainloader's table before the component is added, so code
            // running while the plug-in is created can already find it. The catch removes it again
            // on failure.
            Chainloader.PluginInfos[info.Metadata.GUID] = info;
            try
            {
                var holder = new GameObject(info.Metadata.GUID);
                // With worldPositionStays false, the holder's local transform stays as it is under
                // the manager object.
                holder.transform.SetParent(Chainloader.ManagerObject.transform, false);
                holder.AddComponent(type);
                // Adding the component is what sets info.Instance here. If it stays null, the load
                // counts as failed and gets the same clean-up as a thrown error.
                if (info.Instance == null)
                {
                    throw new InvalidOperationException("the plug-in was not created");
                }
                return true;
            }
            catch (Exception error)
            {
                Chainloader.PluginInfos.Remove(info.Metadata.GUID);
                // An exception wrapped in TargetInvocationException is unwrapped, so the log shows
                // the plug-in's own error.
                Exception cause = error is TargetInvocationException && error.InnerException != null ? error.InnerException : error;
                _log.LogError("Error loading [" + Describe(info) + "]: " + cause);
                return false;
            }
        }

        /// <summary>
        /// Name and version separated by one space, as every log line here shows them.
        /// </summary>
        private static string Describe(PluginInfo info) => info.Metadata.Name + " " + info.Metadata.Version;
    }
}
