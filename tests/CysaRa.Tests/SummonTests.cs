// Tests of what the start registers for the bosses' altars, the villages' oaths and war horn, and the test pilot's
// suites, and of an offering at each of the four altars, looked into in the game's stand-in after one start of the host.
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
    public class SummonTests
    {
        // Assemblies the fresh context shares with the test's own: the patching library and its parts hold no game state.
        private static readonly string[] Shared = { "0Harmony", "MonoMod", "Mono.Cecil" };

        private const string Settings = "[0 - Features]\nGravejarl boss = true\nMosskin boss = true\nRed One boss = true\nVordr boss = true\n";

        // The pilot's suites, asked for in the flag file the pilot reads beside the command line, with the server helper.
        private const string Flag = "-mptest fix1207,heavy1201,hookcost,hookcostdump,redonerig1201 -mptest-serve";

        // The bosses whose OnSummon an offering reached.
        private static readonly List<string> Summoned = new List<string>();

        private sealed class StartContext : AssemblyLoadContext
        {
            private readonly AssemblyDependencyResolver _resolver;
            private readonly string _folder;

            public StartContext(string hostDll) : base("cysara-summon-" + Guid.NewGuid().ToString("N"))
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

        // One start of the host, in a load context of its own, with the bosses on and the pilot asked for.
        private static AssemblyLoadContext Start(string folder)
        {
            string hostDll = HostRun.HostDll();
            Assert.True(File.Exists(hostDll), "no host at " + hostDll);
            var context = new StartContext(hostDll);
            Assembly host = context.LoadFromAssemblyPath(hostDll);
            File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "cysara-testpilot.flag"), Flag);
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
            }
            return context;
        }

        private static object Static(Type type, string name)
        {
            FieldInfo field = type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            return field != null ? field.GetValue(null) : type.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        private static object Call(object owner, string method, params object[] arguments)
        {
            Type[] types = arguments.Select(argument => argument.GetType()).ToArray();
            return owner.GetType().GetMethod(method, types).Invoke(owner, arguments);
        }

        private static void Reached(MethodBase __originalMethod)
        {
            Summoned.Add(__originalMethod.DeclaringType.Name);
        }

        [Fact]
        public void AltarsSummonAndVillageAndPilotPartsAreRegisteredAtTheStart()
        {
            string folder = HostRun.NewFolder("summon", Settings);
            try
            {
                AssemblyLoadContext context = Start(folder);
                Assembly game = context.Assemblies.Single(assembly => assembly.GetName().Name == "assembly_valheim");
                Assembly mod = context.Assemblies.Single(assembly => assembly.GetName().Name == "CysaRa");
                Assembly engine = context.Assemblies.Single(assembly => assembly.GetName().Name == "UnityEngine");

                // The routed messages, registered by the game's start.
                IDictionary routes = (IDictionary)game.GetType("ZRoutedRpc", true).GetField("m_functions").GetValue(Static(game.GetType("ZRoutedRpc", true), "s_instance"));
                MethodInfo hash = game.GetType("StringExtensionMethods", true).GetMethod("GetStableHashCode");
                foreach (string name in new[] { "CysaRa_GravejarlSummon", "CysaRa_MosskinSummon", "CysaRa_RedOneSummon", "CysaRa_VordrSummon", "CysaRa_OathAsk", "CysaRa_OathResult", "CysaRa_OathCalm", "CysaRa_SettlementCall" })
                {
                    Assert.True(routes.Contains(hash.Invoke(null, new object[] { name })), name + " is not registered");
                }

                // The pilot's suites, found by the names it looks them up by, and the keepall1126mixed server helper.
                IDictionary suites = (IDictionary)Static(mod.GetType("CysaRa.Content.TestPilot", true), "Suites");
                foreach (string suite in new[] { "fix1207", "heavy1201", "hookcost", "hookcostdump", "redonerig1201" })
                {
                    Assert.True(suites.Contains(suite), "no suite " + suite);
                }
                Assert.NotNull(Static(mod.GetType("CysaRa.Content.PilotKeepServe", true), "Instance"));

                // An offering laid on each altar, as the game calls the rune stone's UseItem, reaches the boss's OnSummon.
                var harmony = new Harmony("cysara.tests.summon");
                object zones = Static(game.GetType("ZoneSystem", true), "instance");
                foreach (string key in new[] { "defeated_bonemass", "defeated_eikthyr", "defeated_fader", "defeated_gdking" })
                {
                    Call(zones, "SetGlobalKey", key);
                }
                object player = Static(game.GetType("Player", true), "m_localPlayer");
                object bag = Call(player, "GetInventory");
                object database = Static(game.GetType("ObjectDB", true), "instance");
                Type stoneType = game.GetType("RuneStone", true);
                var altars = new[]
                {
                    new[] { "GravejarlAltar", "MP_Oathring", "MP_Altar_Gravejarl" },
                    new[] { "MosskinAltar", "MP_Mossheart", "MP_Altar_Mosskin" },
                    new[] { "RedOneShrine", "MP_WanderersEye", "MP_Saga_Shrine" },
                    new[] { "VordrAltar", "MP_DrownedEmber", "MP_Altar_Vordr" }
                };
                try
                {
                    foreach (string[] altar in altars)
                    {
                        harmony.Patch(AccessTools.Method(mod.GetType("CysaRa.Content." + altar[0], true), "OnSummon"),
                            prefix: new HarmonyMethod(typeof(SummonTests).GetMethod(nameof(Reached), BindingFlags.NonPublic | BindingFlags.Static)));
                        object prefab = Call(database, "GetItemPrefab", altar[1]);
                        Assert.True(prefab != null, altar[1] + " is not in ObjectDB");
                        Assert.True((bool)bag.GetType().GetMethod("AddItem", new[] { prefab.GetType(), typeof(int) }).Invoke(bag, new[] { prefab, (object)1 }));
                        object item = ((IEnumerable)Call(bag, "GetAllItems")).Cast<object>().Last();
                        object stoneObject = Activator.CreateInstance(engine.GetType("UnityEngine.GameObject", true), altar[2]);
                        object stone = stoneObject.GetType().GetMethod("AddComponent", new[] { typeof(Type) }).Invoke(stoneObject, new object[] { stoneType });
                        stoneType.GetField("m_label").SetValue(stone, altar[2]);

                        object used = stoneType.GetMethod("UseItem").Invoke(stone, new[] { player, item });
                        Assert.True((bool)used, altar[1] + " was not taken at " + altar[2]);
                        Assert.Contains(altar[0], Summoned);
                    }
                }
                finally
                {
                    harmony.UnpatchAll("cysara.tests.summon");
                }
            }
            finally
            {
                HostRun.Remove(folder);
            }
        }
    }
}
