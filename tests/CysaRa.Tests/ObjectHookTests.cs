// Tests of the per-object hooks: what CysaRa does to a chest, a drop, a piece of ground and the spawn stones as each wakes
// in the game's stand-in, after one start of the host with those settings on.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Xunit;

namespace CysaRa.Tests
{
    // The start runs alone, after the tests that run side by side: two starts of the host at once in one process trip
    // over each other.
    [CollectionDefinition(nameof(ObjectHookTests), DisableParallelization = true)]
    public class ObjectHookStart
    {
    }

    [Collection(nameof(ObjectHookTests))]
    public class ObjectHookTests
    {
        private const string Settings =
            "[3 - Building]\nSupporter names = true\n" +
            "[6 - World]\nEverything floats = true\n" +
            "[8 - Containers]\nWood chest size = 6x4\n";

        // Assemblies the fresh context shares with the test's own: the patching library and its parts hold no game state.
        private static readonly string[] Shared = { "0Harmony", "MonoMod", "Mono.Cecil" };

        // One start of the host for the tests of this file, in a load context of its own, as in RegistrationTests.
        private static readonly Lazy<AssemblyLoadContext> Started = new Lazy<AssemblyLoadContext>(Start);

        private sealed class StartContext : AssemblyLoadContext
        {
            private readonly AssemblyDependencyResolver _resolver;
            private readonly string _folder;

            public StartContext(string hostDll) : base("cysara-hooks-" + Guid.NewGuid().ToString("N"))
            {
                _resolver = new AssemblyDependencyResolver(hostDll);
                _folder = Path.GetDirectoryName(hostDll);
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
                    string beside = Path.Combine(_folder, name.Name + ".dll");
                    path = File.Exists(beside) ? beside : null;
                }
                return path != null ? LoadFromAssemblyPath(path) : null;
            }
        }

        private static AssemblyLoadContext Start()
        {
            string hostDll = HostRun.HostDll();
            Assert.True(File.Exists(hostDll), "no host at " + hostDll);
            var context = new StartContext(hostDll);
            Assembly host = context.LoadFromAssemblyPath(hostDll);
            string folder = HostRun.NewFolder("hooks", Settings);
            TextReader input = System.Console.In;
            try
            {
                System.Console.SetIn(new StringReader(string.Empty));
                object exit = host.GetType("Host.Program", true).GetMethod("Main").Invoke(null, new object[] { new[] { folder } });
                Assert.Equal(0, exit);
            }
            finally
            {
                System.Console.SetIn(input);
                HostRun.Remove(folder);
            }
            return context;
        }

        private static Type Game(string name)
        {
            return Started.Value.Assemblies.Single(assembly => assembly.GetName().Name == "assembly_valheim").GetType(name, true);
        }

        private static Type Engine(string name)
        {
            return Started.Value.Assemblies.Single(assembly => assembly.GetName().Name == "UnityEngine").GetType(name, true);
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

        // A new object in the scene with the given components, added in order, each waking as it is added.
        private static object NewObject(string name, params Type[] components)
        {
            object gameObject = Activator.CreateInstance(Engine("UnityEngine.GameObject"), name);
            foreach (Type component in components)
            {
                gameObject.GetType().GetMethod("AddComponent", new[] { typeof(Type) }).Invoke(gameObject, new object[] { component });
            }
            return gameObject;
        }

        private static object Component(object gameObject, Type type)
        {
            return gameObject.GetType().GetMethod("GetComponent", new[] { typeof(Type) }).Invoke(gameObject, new object[] { type });
        }

        private static bool Registered(object view, string rpc)
        {
            int hash = (int)Game("StringExtensionMethods").GetMethod("GetStableHashCode").Invoke(null, new object[] { rpc });
            return ((System.Collections.IDictionary)Field(view, "m_functions")).Contains(hash);
        }

        // "8 - Containers": a wood chest set down in the world takes the configured size.
        [Fact]
        public void AChestTakesTheConfiguredSize()
        {
            object prefab = Call(Field(Game("ZNetScene"), "instance"), "GetPrefab", "piece_chest_wood");
            MethodInfo instantiate = Engine("UnityEngine.Object").GetMethods()
                .Single(method => method.Name == "Instantiate" && !method.IsGenericMethod && method.GetParameters().Length == 1);
            object chest = instantiate.Invoke(null, new[] { prefab });
            object inventory = Field(Component(chest, Game("Container")), "m_inventory");
            Assert.Equal(6, (int)Call(inventory, "GetWidth"));
            Assert.Equal(4, (int)Call(inventory, "GetHeight"));
        }

        // "Everything floats": a drop that the game lets sink is given a Floating as it wakes.
        [Fact]
        public void ADropFloatsWhenEverythingFloats()
        {
            object drop = NewObject("Stone", Game("ZNetView"), Engine("UnityEngine.Rigidbody"), Engine("UnityEngine.BoxCollider"), Game("ItemDrop"));
            Assert.NotNull(Component(drop, Game("Floating")));
        }

        // Excavation: every piece of ground listens for the jobs sent to it.
        [Fact]
        public void GroundListensForExcavation()
        {
            object ground = NewObject("_TerrainCompiler", Game("ZNetView"), Game("TerrainComp"));
            Assert.True(Registered(Component(ground, Game("ZNetView")), "MP_Excavate"), "no excavation RPC on the ground");
        }

        // Hoe undo: every piece of ground takes back the strokes sent to it.
        [Fact]
        public void GroundTakesHoeUndo()
        {
            object ground = NewObject("_TerrainCompiler", Game("ZNetView"), Game("TerrainComp"));
            Assert.True(Registered(Component(ground, Game("ZNetView")), "MP_HoeUndo"), "no hoe undo RPC on the ground");
        }

        // "Supporter names": the Hall of Mead stone stands beside the spawn stones once they wake.
        [Fact]
        public void TheHallOfMeadStandsByTheSpawnStones()
        {
            object temple = NewObject("StartTemple", Game("Location"));
            object transform = Field(temple, "transform");
            Assert.NotNull(transform.GetType().GetMethod("Find", new[] { typeof(string) }).Invoke(transform, new object[] { "MP_HallOfMead" }));
        }
    }
}
