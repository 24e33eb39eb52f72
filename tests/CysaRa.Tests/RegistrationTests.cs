// Tests of the start: what CysaRa adds through Jotunn is found by name in the game's stand-in after the host's start-up.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using HarmonyLib;
using Xunit;

namespace CysaRa.Tests
{
    public class RegistrationTests
    {
        // Assemblies the fresh context shares with the test's own: the patching library and its parts hold no game state.
        private static readonly string[] Shared = { "0Harmony", "MonoMod", "Mono.Cecil" };

        private static string _hostFolder;

        private static AssemblyLoadContext _context;

        private static string HostDll()
        {
            // tests/CysaRa.Tests/bin/<Configuration>/net10.0 -> host/bin/<Configuration>/net10.0/Host.dll
            var here = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            string framework = here.Name, configuration = here.Parent.Name;
            string root = here.Parent.Parent.Parent.Parent.Parent.FullName;
            return Path.Combine(root, "host", "bin", configuration, framework, "Host.dll");
        }

        // A context of its own for one start of the host, loading the host's assemblies from the host's folder.
        private sealed class StartContext : AssemblyLoadContext
        {
            private readonly AssemblyDependencyResolver _resolver;

            public StartContext(string hostDll) : base("cysara-start-" + Guid.NewGuid().ToString("N"))
            {
                _resolver = new AssemblyDependencyResolver(hostDll);
            }

            protected override Assembly Load(AssemblyName name)
            {
                if (Shared.Any(prefix => name.Name.StartsWith(prefix, StringComparison.Ordinal)))
                {
                    return null;
                }
                string path = _resolver.ResolveAssemblyToPath(name);
                if (path == null)
                {
                    string beside = Path.Combine(_hostFolder, name.Name + ".dll");
                    path = File.Exists(beside) ? beside : null;
                }
                return path != null ? LoadFromAssemblyPath(path) : null;
            }
        }

        // The host's loader looks beside the running program and loads into the default context; in this test it looks
        // in the host's folder and loads into the start's own context.
        private static void ToHostFolder(ref string folder)
        {
            folder = _hostFolder;
        }

        private static bool IntoStartContext(string path, ref Assembly __result)
        {
            AssemblyName name;
            try
            {
                name = AssemblyName.GetAssemblyName(path);
            }
            catch (Exception)
            {
                __result = null;
                return false;
            }
            try
            {
                __result = _context.LoadFromAssemblyName(name);
            }
            catch (Exception)
            {
                __result = null;
            }
            return false;
        }

        private static object Field(object owner, string name)
        {
            Type type = owner as Type ?? owner.GetType();
            object target = owner is Type ? null : owner;
            for (Type declaring = type; declaring != null; declaring = declaring.BaseType)
            {
                FieldInfo field = declaring.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);
                if (field != null)
                {
                    return field.GetValue(target);
                }
                PropertyInfo property = declaring.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);
                if (property != null)
                {
                    return property.GetValue(target);
                }
            }
            throw new MissingMemberException(type.FullName, name);
        }

        private static object Call(object owner, string method, params object[] arguments)
        {
            Type[] types = arguments.Select(argument => argument.GetType()).ToArray();
            return owner.GetType().GetMethod(method, types).Invoke(owner, arguments);
        }

        private static object Component(object gameObject, Type type)
        {
            return gameObject.GetType().GetMethod("GetComponent", Type.EmptyTypes).MakeGenericMethod(type).Invoke(gameObject, null);
        }

        private static List<object> List(object list)
        {
            return ((IEnumerable)list).Cast<object>().Where(item => item != null).ToList();
        }

        private static string Name(object unityObject)
        {
            return (string)Field(unityObject, "name");
        }

        [Fact]
        public void ItemsRecipesPiecesEffectsWordsAndCommandsLandInTheGame()
        {
            string hostDll = HostDll();
            Assert.True(File.Exists(hostDll), "no host at " + hostDll);
            _hostFolder = Path.GetDirectoryName(hostDll);
            _context = new StartContext(hostDll);
            Assembly host = _context.LoadFromAssemblyPath(hostDll);
            Type loader = host.GetType("Host.PluginLoader", true);
            var harmony = new Harmony("cysara.tests.registration." + Guid.NewGuid().ToString("N"));
            harmony.Patch(AccessTools.Constructor(loader, new[] { typeof(string) }), prefix: new HarmonyMethod(typeof(RegistrationTests), nameof(ToHostFolder)));
            harmony.Patch(AccessTools.Method(loader, "LoadAssembly"), prefix: new HarmonyMethod(typeof(RegistrationTests), nameof(IntoStartContext)));

            string folder = Path.Combine(Path.GetTempPath(), "cysara-registration-" + Guid.NewGuid().ToString("N"));
            TextReader input = System.Console.In;
            try
            {
                System.Console.SetIn(new StringReader(string.Empty));
                object exit = host.GetType("Host.Program", true).GetMethod("Main").Invoke(null, new object[] { new[] { folder } });
                Assert.Equal(0, exit);
                Assert.Contains(_context.Assemblies, assembly => assembly.GetName().Name == "CysaRa");
                Assembly game = _context.Assemblies.Single(assembly => assembly.GetName().Name == "assembly_valheim");
                object database = Field(game.GetType("ObjectDB", true), "instance");
                object scene = Field(game.GetType("ZNetScene", true), "instance");
                Assert.NotNull(database);
                Assert.NotNull(scene);

                // Items (Backpack.cs, Foraging.cs): in the object database and the network scene.
                foreach (string item in new[] { "MP_Backpack", "MP_Yarrow" })
                {
                    object prefab = Call(database, "GetItemPrefab", item);
                    Assert.True(prefab != null, item + " is not in ObjectDB");
                    Assert.NotNull(Component(prefab, game.GetType("ItemDrop", true)));
                    Assert.True(Call(scene, "GetPrefab", item) != null, item + " is not in ZNetScene");
                }

                // The backpack's recipe makes the backpack from ingredients that were all found.
                object recipe = List(Field(database, "m_recipes")).SingleOrDefault(made => Name(made) == "Recipe_MP_Backpack");
                Assert.NotNull(recipe);
                Assert.Equal("MP_Backpack", Name(Field(recipe, "m_item")));
                List<object> resources = List(Field(recipe, "m_resources"));
                Assert.NotEmpty(resources);
                Assert.All(resources, requirement => Assert.NotNull(Field(requirement, "m_resItem")));

                // The companion feeder (CompanionFeeder.cs) in the hammer's piece table, its name translated.
                object hammer = Call(database, "GetItemPrefab", "Hammer");
                object table = Field(Field(Field(Component(hammer, game.GetType("ItemDrop", true)), "m_itemData"), "m_shared"), "m_buildPieces");
                object feeder = List(Field(table, "m_pieces")).SingleOrDefault(piece => Name(piece) == "MP_CompanionFeeder");
                Assert.NotNull(feeder);
                string pieceName = (string)Field(Component(feeder, game.GetType("Piece", true)), "m_name");
                Assert.Equal("$mp_compa_feeder_name", pieceName);
                object localization = Field(game.GetType("Localization", true), "instance");
                Assert.Equal("Companion feeder", Call(localization, "Localize", pieceName));

                // The yarrow's status effect (Foraging.cs).
                Assert.Contains("MP_SE_Yarrow", List(Field(database, "m_StatusEffects")).Select(Name));

                // The console command of Diagnostics.cs.
                IDictionary commands = (IDictionary)Field(game.GetType("Terminal", true), "commands");
                Assert.True(commands.Contains("cysara"), "no cysara console command");
            }
            finally
            {
                System.Console.SetIn(input);
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
        }
    }
}
