// Starts the host inside the test process, in a load context of its own, for the tests that look into the game's stand-in.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Xunit;

namespace CysaRa.Tests
{
    // The tests that look into the one start of the host in this process take their turns, one after another.
    [CollectionDefinition(HostRun.InProcess, DisableParallelization = true)]
    public class StartsInThisProcess
    {
    }

    internal static partial class HostRun
    {
        public const string InProcess = "Starts in this process";

        // Assemblies a start in this process shares with the test's own: the patching library and its parts hold no game state.
        private static readonly string[] Shared = { "0Harmony", "MonoMod", "Mono.Cecil" };

        // A context of its own for one start of the host, loading the host's assemblies from the host's folder.
        private sealed class StartContext : AssemblyLoadContext
        {
            private readonly AssemblyDependencyResolver _resolver;
            private readonly string _folder;

            public StartContext(string hostDll) : base("cysara-start-" + Guid.NewGuid().ToString("N"))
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

        // The one start of the host in this process, with the settings of every test that looks into it: a second start
        // would meet the first one's game, since the patching library looks types up by name across the whole process.
        private static readonly Lazy<AssemblyLoadContext> Started = new Lazy<AssemblyLoadContext>(StartOnce);

        public static AssemblyLoadContext InProcessStart => Started.Value;

        private static AssemblyLoadContext StartOnce()
        {
            string folder = NewFolder("in-process", SummonTests.Settings + ObjectHookTests.Settings + JoinedPartsTests.Settings
                + VillageCommandAndKeyTests.Settings + AdminPanelTests.Settings + CompanionTests.Settings + UncalledPartsTests.Settings
                + JoinedCallsTests.Settings + DualWieldTests.Settings + SagaStoneTests.Settings + EnchantTests.Settings + ChestLockTests.Settings
                + OrderTests.Settings + LanternTests.Settings + StartedPartsTests.Settings);
            // The world stays up while the host waits for its first line, and the tests go on in it; its folder goes with the process.
            AppDomain.CurrentDomain.ProcessExit += (sender, arguments) => Remove(folder);
            return StartInProcess(folder);
        }

        // The host's input, stopping it where it waits for its first line, before the end of input would quit the game.
        private sealed class HeldAtFirstLine : TextReader
        {
            public override string ReadLine() => throw new OperationCanceledException("the host waits for its first line");
        }

        /// <summary>
        /// Runs the host's Main on the folder inside this process, in a load context of its own so that its static state does
        /// not mix with the other tests', until it waits for its first line.
        /// </summary>
        private static AssemblyLoadContext StartInProcess(string gameFolder)
        {
            string hostDll = HostDll();
            Assert.True(File.Exists(hostDll), "no host at " + hostDll);
            var context = new StartContext(hostDll);
            Assembly host = context.LoadFromAssemblyPath(hostDll);
            TextReader input = System.Console.In;
            try
            {
                System.Console.SetIn(new HeldAtFirstLine());
                host.GetType("Host.Program", true).GetMethod("Main").Invoke(null, new object[] { new[] { gameFolder } });
                Assert.Fail("the host stopped before it read a line");
            }
            catch (TargetInvocationException stopped) when (stopped.InnerException is OperationCanceledException)
            {
            }
            finally
            {
                System.Console.SetIn(input);
            }
            return context;
        }

        /// <summary>A field or property of an object (or of a type, for a static one), found on its class or a base class.</summary>
        public static object Field(object owner, string name)
        {
            Type type = owner as Type ?? owner.GetType();
            object target = owner is Type ? null : owner;
            for (Type declaring = type; declaring != null; declaring = declaring.BaseType)
            {
                FieldInfo field = declaring.GetField(name, AnyMember);
                if (field != null)
                {
                    return field.GetValue(target);
                }
                PropertyInfo property = declaring.GetProperty(name, AnyMember);
                if (property != null)
                {
                    return property.GetValue(target);
                }
            }
            throw new MissingMemberException(type.FullName, name);
        }

        private const BindingFlags AnyMember = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        public static Assembly Loaded(AssemblyLoadContext context, string name)
        {
            return context.Assemblies.Single(assembly => assembly.GetName().Name == name);
        }

        // The tests that look into the one start reach its types, methods, fields and components by name.
        public static Type Type(string assembly, string name) => Loaded(InProcessStart, assembly).GetType(name, true);

        public static Type Game(string name) => Type("assembly_valheim", name);

        public static object Invoke(object owner, string method, params object[] arguments)
        {
            Type type = owner as Type ?? owner.GetType();
            object target = owner is Type ? null : owner;
            Type[] types = arguments.Select(argument => argument.GetType()).ToArray();
            MethodInfo found = type.GetMethod(method, AnyMember, null, types, null);
            Assert.True(found != null, type.Name + "." + method + " not found");
            return found.Invoke(target, arguments);
        }

        public static void SetField(object owner, string name, object value)
        {
            Type type = owner as Type ?? owner.GetType();
            type.GetField(name, AnyMember).SetValue(owner is Type ? null : owner, value);
        }

        public static object Component(object gameObject, Type type)
        {
            return gameObject.GetType().GetMethod("GetComponent", System.Type.EmptyTypes).MakeGenericMethod(type).Invoke(gameObject, null);
        }

        public static object Vector(float x, float y, float z) => Activator.CreateInstance(Type("UnityEngine", "UnityEngine.Vector3"), x, y, z);

        // The game's own hash of a name, as its tables are keyed.
        public static int Hash(string name) => (int)Invoke(Game("StringExtensionMethods"), "GetStableHashCode", name);

        public static object LocalPlayer => Field(Game("Player"), "m_localPlayer");
    }
}
