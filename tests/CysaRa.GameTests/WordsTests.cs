// The words a server's answer carries, tried in the one start of the host in this process: `villages styles` tells
// the villages of each style and where each village is, how far and in what style.
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using static CysaRa.Tests.HostRun;

namespace CysaRa.Tests
{
    [Collection(HostRun.InProcess)]
    public class WordsTests
    {
        // The villages are on through the village command's settings in the same start.
        internal const string Settings = "";

        [Fact]
        public void VillageStylesTellsTheCountsOfEachStyleAndEachVillagesPlaceDistanceAndStyle()
        {
            // A plain village the world has raised 200 m west and 90 m north of the player; the villages take it in at
            // their next scan.
            object location = Activator.CreateInstance(Game("ZoneSystem+ZoneLocation"));
            SetField(location, "m_prefabName", "MP_Village");
            Invoke(Field(Game("ZoneSystem"), "instance"), "RegisterLocation", location, Vector(-200f, 0f, 90f), true);
            Invoke(Type("UnityEngine", "UnityEngine.EngineStandIn"), "RunFrames", 600, 0.02f);

            var printed = (List<string>)Field(Game("GameStandIn"), "Printed");
            int before = printed.Count;
            Invoke(Game("GameStandIn"), "RunConsoleLine", "villages styles");
            Invoke(Type("UnityEngine", "UnityEngine.EngineStandIn"), "RunFrames", 5, 0.02f);
            string said = string.Join("\n", printed.Skip(before));

            Assert.Contains("plain, 0 longhouse, 0 highland, 0 stilt, 0 fort.", said);
            Assert.Contains(" at -200, 90, 219 m away: Plain", said);
        }
    }
}
