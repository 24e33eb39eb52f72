// Tests of what the start registers for the bosses' altars, the villages' oaths and war horn, and the test pilot's
// suites, and of an offering at each altar, the oath and the horn, looked into in the game's stand-in after the one
// in-process start of the host that RegistrationTests makes.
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
    [Collection(HostRun.InProcess)]
    public class SummonTests
    {
        // The four bosses, and the villages with their talk, oaths and assaults, which the war horn shrine sounds.
        internal const string Settings = "[0 - Features]\nGravejarl boss = true\nMosskin boss = true\nRed One boss = true\nVordr boss = true\nUpgraded sieges = true\n"
            + "[4 - Combat]\nWar horn shrine = true\nSettlement assaults = true\n"
            + "[6 - World]\nVillage = true\nNPC factions = true\nVillage oaths = true\nVillage talk = true\n";

        // The pilot's suites, asked for on the game's command line, with the server helper.
        private const string Pilot = "-mptest fix1207,heavy1201,hookcost,hookcostdump,redonerig1201 -mptest-serve";

        // The handlers a call reached, by class and method.
        private static readonly List<string> Reached = new List<string>();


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

        private static Assembly Loaded(string name)
        {
            return HostRun.Loaded(HostRun.InProcessStart, name);
        }

        private static object Component(object gameObject, Type type, bool inChildren = false)
        {
            return gameObject.GetType().GetMethod(inChildren ? "GetComponentInChildren" : "GetComponent", Type.EmptyTypes).MakeGenericMethod(type).Invoke(gameObject, null);
        }

        private static object Make(object gameObject, Type type)
        {
            return gameObject.GetType().GetMethod("AddComponent", new[] { typeof(Type) }).Invoke(gameObject, new object[] { type });
        }

        // A prefix that notes each call of the method; the start shares the patching library with the tests.
        private static Harmony Watch(Type type, string method)
        {
            var harmony = new Harmony("cysara.tests.summon." + type.Name + "." + method);
            harmony.Patch(AccessTools.Method(type, method), prefix: new HarmonyMethod(typeof(SummonTests).GetMethod(nameof(Heard), BindingFlags.NonPublic | BindingFlags.Static)));
            return harmony;
        }

        private static void Heard(MethodBase __originalMethod)
        {
            lock (Reached)
            {
                Reached.Add(__originalMethod.DeclaringType.Name + "." + __originalMethod.Name);
            }
        }

        // The summon, oath and war horn messages are registered by the game's start.
        [Fact]
        public void MessagesAreRegisteredAtTheStart()
        {
            Assembly game = Loaded("assembly_valheim");
            Type routedType = game.GetType("ZRoutedRpc", true);
            IDictionary routes = (IDictionary)routedType.GetField("m_functions").GetValue(Static(routedType, "s_instance"));
            MethodInfo hash = game.GetType("StringExtensionMethods", true).GetMethod("GetStableHashCode");
            foreach (string name in new[] { "CysaRa_GravejarlSummon", "CysaRa_MosskinSummon", "CysaRa_RedOneSummon", "CysaRa_VordrSummon", "CysaRa_OathAsk", "CysaRa_OathResult", "CysaRa_OathCalm", "CysaRa_SettlementCall" })
            {
                Assert.True(routes.Contains(hash.Invoke(null, new object[] { name })), name + " is not registered");
            }
        }

        // The pilot, asked for on the game's command line, finds the four suites by the names it looks them up by and
        // starts the keepall1126mixed server helper; it runs them in its own world and quits.
        [Fact]
        public void ThePilotFindsTheFourSuitesAndStartsTheServerHelper()
        {
            string folder = HostRun.NewFolder("pilot");
            try
            {
                string output = HostRun.Start(folder, "#wait 900\nquit\n", Pilot);
                Assert.Contains("keepall1126mixed helper awake", output);
                foreach (string suite in new[] { "fix1207", "heavy1201", "hookcost", "hookcostdump", "redonerig1201" })
                {
                    Assert.Contains("[MPTEST] suite " + suite + " begins", output);
                }
                Assert.DoesNotContain("no such suite", output);
            }
            finally
            {
                HostRun.Remove(folder);
            }
        }

        // An offering laid on each altar, as the game calls the rune stone's UseItem with the item, reaches the boss's OnSummon.
        [Fact]
        public void AnOfferingAtEachAltarSummonsItsBoss()
        {
            Assembly game = Loaded("assembly_valheim");
            Assembly mod = Loaded("CysaRa");
            Assembly engine = Loaded("UnityEngine");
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
            var watched = new List<Harmony>();
            try
            {
                foreach (string[] altar in altars)
                {
                    watched.Add(Watch(mod.GetType("CysaRa.Content." + altar[0], true), "OnSummon"));
                    object prefab = Call(database, "GetItemPrefab", altar[1]);
                    Assert.True(prefab != null, altar[1] + " is not in ObjectDB");
                    Assert.True((bool)bag.GetType().GetMethod("AddItem", new[] { prefab.GetType(), typeof(int) }).Invoke(bag, new[] { prefab, (object)1 }));
                    object item = ((IEnumerable)Call(bag, "GetAllItems")).Cast<object>().Last();
                    object stone = Make(Activator.CreateInstance(engine.GetType("UnityEngine.GameObject", true), altar[2]), stoneType);
                    stoneType.GetField("m_label").SetValue(stone, altar[2]);

                    object used = stoneType.GetMethod("UseItem").Invoke(stone, new[] { player, item });
                    Assert.True((bool)used, altar[1] + " was not taken at " + altar[2]);
                    Assert.Contains(altar[0] + ".OnSummon", Reached);
                }
            }
            finally
            {
                watched.ForEach(harmony => harmony.UnpatchAll(harmony.Id));
            }
        }

        // At a village, the talk offers the oath and asks the server for it; sworn, the war horn shrine sounded at a village
        // held by another side calls the assault on it.
        [Fact]
        public void TheTalkAsksForTheOathAndTheSwornHornCallsTheAssault()
        {
            Assembly game = Loaded("assembly_valheim");
            Assembly mod = Loaded("CysaRa");
            Assembly engine = Loaded("UnityEngine");
            Type oaths = mod.GetType("CysaRa.Content.Oaths", true);
            Type siege = mod.GetType("CysaRa.Content.SettlementSiege", true);
            Type talk = mod.GetType("CysaRa.Content.VillageTalk", true);
            Type knownType = mod.GetType("CysaRa.Content.VillageLife+Known", true);
            object player = Static(game.GetType("Player", true), "m_localPlayer");
            var watched = new List<Harmony> { Watch(oaths, "OnAsk"), Watch(siege, "OnCall") };
            try
            {

                // A villager, and what this machine has heard of the village held by the Ashen where it stands.
                object prefab = Call(Static(game.GetType("ZNetScene", true), "instance"), "GetPrefab", "MP_Villager");
                Assert.NotNull(prefab);
                Type unityObject = engine.GetType("UnityEngine.Object", true);
                object villager = unityObject.GetMethod("Instantiate", new[] { unityObject }).Invoke(null, new[] { prefab });
                object speaker = Component(villager, game.GetType("Character", true));
                object where = Call(Call(player, "get_transform"), "get_position");
                Call(Call(speaker, "get_transform"), "set_position", where);
                object known = Activator.CreateInstance(knownType);
                knownType.GetField("Centre").SetValue(known, where);
                knownType.GetField("Clan").SetValue(known, 2);
                ((IList)Static(mod.GetType("CysaRa.Content.VillageLife", true), "Heard")).Add(known);

                talk.GetMethod("Open", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new[] { speaker });
                Type textType = engine.GetType("UnityEngine.UI.Text", true);
                object swear = ((IEnumerable)Static(talk, "Buttons")).Cast<object>()
                    .SingleOrDefault(button => (string)textType.GetProperty("text").GetValue(Component(button, textType, true)) == "I would swear an oath to you");
                Assert.True(swear != null, "the talk offers no oath");
                object click = engine.GetType("UnityEngine.UI.Button", true).GetProperty("onClick").GetValue(Component(swear, engine.GetType("UnityEngine.UI.Button", true)));
                Call(click, "Invoke");
                Assert.Contains("Oaths.OnAsk", Reached);

                // Sworn to the Hearthguard, as the player's own data carries it.
                object view = Component(player, game.GetType("ZNetView", true));
                object zdo = Call(view, "GetZDO");
                zdo.GetType().GetMethod("Set", new[] { typeof(string), typeof(int) }).Invoke(zdo, new object[] { "MP_FactionOath", 1 });
                oaths.GetMethod("ClientTick", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

                Type shrineType = mod.GetType("CysaRa.Content.SiegeShrine+Stone", true);
                object shrine = Make(Activator.CreateInstance(engine.GetType("UnityEngine.GameObject", true), "MP_WarHornShrine"), shrineType);
                object sounded = shrineType.GetMethod("Interact").Invoke(shrine, new[] { player, false, (object)false });
                Assert.True((bool)sounded);
                Assert.Contains("SettlementSiege.OnCall", Reached);
            }
            finally
            {
                watched.ForEach(harmony => harmony.UnpatchAll(harmony.Id));
            }
        }
    }
}
