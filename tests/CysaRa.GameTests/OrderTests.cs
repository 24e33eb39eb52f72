// Parts that started too late or not at all, and an add-on's shot cast that fires only when the shot is
// made: looked at in the one start of the host in this process.
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using Xunit;

using static CysaRa.Tests.HostRun;

namespace CysaRa.Tests
{
    [Collection(HostRun.InProcess)]
    public class OrderTests
    {
        internal const string Settings = "[9 - Crafting and inventory]\nEquipment and quick slots = true\nEquipment and quick slots allowed = true\n"
            + "[1 - Quality of Life]\nQuick slot bar = true\n";

        private static object Database => Field(Game("ObjectDB"), "instance");

        // The underwater gear is made with the content: the trident is there, the sunken town and the coral reef find what
        // they are built of, and the chart table's recipe finds the sea chart.
        [Fact]
        public void TheUnderwaterGearComesBeforeThePlacesAndTheChartRecipe()
        {
            Assert.NotNull(Invoke(Database, "GetItemPrefab", "MP_UW_Trident"));
            var places = ((IEnumerable)Field(Field(Game("ZoneSystem"), "instance"), "m_locations")).Cast<object>()
                .Select(location => (string)Field(location, "m_prefabName")).ToList();
            Assert.Contains("MP_UW_SunkenTown", places);
            Assert.Contains("MP_UW_CoralField", places);
            object recipe = ((IEnumerable)Field(Database, "m_recipes")).Cast<object>()
                .Single(made => made != null && (string)Field(made, "name") == "Recipe_MP_SeaChart_ChartTable");
            Assert.Equal("MP_SeaChart", (string)Field(Field(recipe, "m_item"), "name"));
            Assert.Equal(3, ((Array)Field(recipe, "m_resources")).Length);
        }

        // With the equipment slots and the quick bar on, the bar stands on the HUD from the start, once the bag rows have
        // had their first settling (at most a second).
        [Fact]
        public void TheQuickBarStandsFromTheStart()
        {
            Invoke(Type("UnityEngine", "UnityEngine.EngineStandIn"), "RunFrames", 75, 0.02f);
            object bar = Field(Type("CysaRa", "CysaRa.Content.QuickBar"), "_root");
            Assert.NotNull(bar);
            Assert.True((bool)Field(bar, "activeSelf"));
        }

        // An add-on's shot cast with nothing in hand makes no shot and says so; with a spear in hand it fires.
        [Fact]
        public void AShotCastFiresOnlyWhenTheShotIsMade()
        {
            object spec = Activator.CreateInstance(Type("CysaRa", "CysaRa.Api.CastSpec"));
            SetField(spec, "Prefab", "BombOoze_projectile");
            MethodInfo cast = Type("CysaRa", "CysaRa.Api.PowerApi").GetMethod("CastOwn", BindingFlags.NonPublic | BindingFlags.Static);
            object[] arguments = { LocalPlayer, spec, null, Vector(0f, 0f, 5f) };
            Assert.Null(Invoke(LocalPlayer, "GetCurrentWeapon"));
            object result = cast.Invoke(null, arguments);
            Assert.Equal("", Field(result, "Problem"));
            Assert.False((bool)Field(result, "Fired"));

            object spear = Invoke(LocalPlayer, "PickupPrefab", Invoke(Database, "GetItemPrefab", "SpearBronze"), 0, false);
            try
            {
                Invoke(LocalPlayer, "EquipItem", spear, false);
                Assert.True((bool)Field(cast.Invoke(null, arguments), "Fired"));
            }
            finally
            {
                Invoke(LocalPlayer, "UnequipItem", spear, false);
                Invoke(Invoke(LocalPlayer, "GetInventory"), "RemoveItem", spear);
            }
        }
    }
}
