// Tests of first-commit parts that nothing ran before: after one start of the host with their settings on, each
// is found where the program joins it, looked at in the game's stand-in while the game still runs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Xunit;

namespace CysaRa.Tests
{
    [Collection(HostRun.InProcess)]
    public class JoinedPartsTests
    {
        internal const string Settings =
            "[3 - Building]\nSign snap points = true\n" +
            "[6 - World]\nUpgrade tree = true\nGreat tree = true\nGreat tree map = true\nNew places in unexplored land of old worlds = true\n" +
            "Village = true\nVillage sizes = true\n";

        private static readonly Lazy<Started> Start = new Lazy<Started>(Run);

        private sealed class Started
        {
            public AssemblyLoadContext Context;
            public readonly Dictionary<string, object> Seen = new Dictionary<string, object>();
        }

        // In the started game, as the host's lines would: time for the ticks, the upgrade tree key, which opens the great
        // tree's map, and time for the settings' listeners after Village sizes is turned off; then the tree is shut, for the
        // tests that go on in this game.
        private static Started Run()
        {
            var started = new Started { Context = HostRun.InProcessStart };
            Frames(started, 150);
            Key(started, "Press", "LeftAlt");
            Key(started, "Tap", "U");
            Frames(started, 1);
            Key(started, "Release", "LeftAlt");
            Frames(started, 5);
            TurnOffVillageSizes(started);
            Frames(started, 50);
            Look(started);
            Part(started, "GreatTreePanel").GetMethod("Close", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            Frames(started, 5);
            return started;
        }

        private static void Frames(Started started, int count)
        {
            Loaded(started, "UnityEngine").GetType("UnityEngine.EngineStandIn", true).GetMethod("RunFrames").Invoke(null, new object[] { count, 0.02f });
        }

        private static void Key(Started started, string action, string key)
        {
            Type engine = Loaded(started, "UnityEngine").GetType("UnityEngine.EngineStandIn", true);
            engine.GetMethod(action).Invoke(null, new[] { Enum.Parse(Loaded(started, "UnityEngine").GetType("UnityEngine.KeyCode", true), key) });
        }

        private static Type Part(Started started, string name)
        {
            return Loaded(started, "CysaRa").GetType("CysaRa.Content." + name, true);
        }

        // As the launcher's settings window does: the setting's own entry is given its new value.
        private static void TurnOffVillageSizes(Started started)
        {
            object entry = Field(Field(Part(started, "VillageTiers"), "Enabled"), "Entry");
            entry.GetType().GetProperty("BoxedValue").SetValue(entry, false);
        }

        // What the running game shows, read before it quits.
        private static void Look(Started started)
        {
            started.Seen["map open"] = Field(Part(started, "GreatTreeMap"), "IsOpen");
            started.Seen["tree open"] = Field(Part(started, "GreatTreePanel"), "IsOpen");
            started.Seen["companion voice next scan"] = Field(Part(started, "CompanionVoice"), "_nextScan");
            started.Seen["old worlds waiting since"] = Field(Part(started, "OldWorlds"), "_waitingSince");
            started.Seen["summer heat last"] = Field(Part(started, "SummerHeat"), "_last");
            object zones = Field(Loaded(started, "assembly_valheim").GetType("ZoneSystem", true), "instance");
            started.Seen["hamlets"] = ((IEnumerable)Field(zones, "m_locations")).Cast<object>()
                .Where(location => (string)Field(location, "m_prefabName") == "MP_VillageHamlet")
                .Select(location => (int)Field(location, "m_quantity")).ToList();
        }

        private static Assembly Loaded(Started started, string name)
        {
            return HostRun.Loaded(started.Context, name);
        }

        private static object Field(object owner, string name) => HostRun.Field(owner, name);

        private static object Prefab(string name)
        {
            Type manager = Loaded(Start.Value, "Jotunn").GetType("Jotunn.Managers.PrefabManager", true);
            object instance = Field(manager, "Instance");
            return manager.GetMethod("GetPrefab", new[] { typeof(string) }).Invoke(instance, new object[] { name });
        }

        private static object Component(object gameObject, string assembly, string type)
        {
            Type kind = Loaded(Start.Value, assembly).GetType(type, true);
            return gameObject.GetType().GetMethod("GetComponent", Type.EmptyTypes).MakeGenericMethod(kind).Invoke(gameObject, null);
        }

        private static List<string> Children(object gameObject)
        {
            object transform = Field(gameObject, "transform");
            var names = new List<string>();
            foreach (object child in (IEnumerable)transform)
            {
                names.Add((string)Field(Field(child, "gameObject"), "name"));
            }
            return names;
        }

        [Fact]
        public void TheRuneHearthIsInTheHammer()
        {
            object hammer = Prefab("Hammer");
            object table = Field(Field(Field(Component(hammer, "assembly_valheim", "ItemDrop"), "m_itemData"), "m_shared"), "m_buildPieces");
            object hearth = ((IEnumerable)Field(table, "m_pieces")).Cast<object>().SingleOrDefault(piece => piece != null && (string)Field(piece, "name") == "MP_RuneHearth");
            Assert.NotNull(hearth);
            Assert.NotNull(Component(hearth, "CysaRa", "CysaRa.Content.RuneHearthLook"));
        }

        [Fact]
        public void TheEnchantingTableCarriesItsGlow()
        {
            object table = Prefab("MP_EnchantTable");
            Assert.NotNull(table);
            Assert.NotNull(Component(table, "CysaRa", "CysaRa.Content.EnchantTableGlow"));
        }

        // Sign snap points on: the hammer's thin walls get the marker that points out of their backs.
        [Fact]
        public void SignSnapPointsFollowTheirSetting()
        {
            Assert.Contains("_mp_wallback", Children(Prefab("woodwall")));
        }

        // The tree key with Great tree map on opens the map, and the tree counts as open while it is up.
        [Fact]
        public void TheGreatTreeMapOpensFromTheTreeKey()
        {
            Assert.True((bool)Start.Value.Seen["map open"]);
            Assert.True((bool)Start.Value.Seen["tree open"]);
        }

        // A tick of each list the parts were joined to has run: the QoL pack's (the companions' voices have scanned),
        // the plug-in's (new places in old worlds has looked at the world), and the seasons' (summer heat kept time).
        [Fact]
        public void TheJoinedTicksRun()
        {
            Assert.True((float)Start.Value.Seen["companion voice next scan"] > 0f, "the companions' voices never scanned");
            Assert.True((float)Start.Value.Seen["old worlds waiting since"] > 0f, "new places in old worlds never looked");
            Assert.True((float)Start.Value.Seen["summer heat last"] >= 0f, "summer heat never kept time");
        }

        // Village sizes turned off in the game: the village's setting listener takes the hamlets out of new land.
        [Fact]
        public void VillageSizesTurnedOffLeaveNoHamletsInNewLand()
        {
            var hamlets = (List<int>)Start.Value.Seen["hamlets"];
            Assert.NotEmpty(hamlets);
            Assert.All(hamlets, quantity => Assert.Equal(0, quantity));
        }
    }
}
