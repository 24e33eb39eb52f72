// The villages command, a village's words and the window keys, tried in one start of the host in this process: a village
// the world has raised is listed by the command, its other verbs reach their handlers, `villages styles` tells each
// style's count and each village's place, distance and style, the village's lore reads in English, and the admin
// panel, leaderboard and diplomacy keys open and close their windows.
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
    /// <summary>
    /// Shares the in-process host with the other tests in this collection, so none of them run
    /// alongside Start's steps.
    /// </summary>
    [Collection(HostRun.InProcess)]
    public class VillageCommandAndKeyTests
    {
        /// <summary>
        /// The key lines match what Start presses: F7 for the admin panel, F8 for the leaderboard,
        /// F6 for diplomacy.
        /// </summary>
        internal const string Settings =
            "[6 - World]\n" +
            "Village = true\n" +
            "NPC factions = true\n" +
            "Faction war = true\n" +
            "Village oaths = true\n" +
            "Faction fame = true\n" +
            "Villages in every biome = true\n" +
            "Diplomacy = true\n" +
            "Admin panel key = F7\n" +
            "Leaderboard key = F8\n" +
            "Diplomacy key = F6\n";

        // What was seen at each step.
        private static readonly Lazy<Dictionary<string, object>> Seen = new Lazy<Dictionary<string, object>>(Start);

        /// <summary>
        /// Start sets this in its first step. Type reads it, so Type is only usable after Seen has
        /// been built; the banner test goes through HostRun.Type instead.
        /// </summary>
        private static AssemblyLoadContext _context;

        private static Dictionary<string, object> Start()
        {
            var seen = new Dictionary<string, object>();
            // Every step after this line needs the context, and the facts read their results
            // through Seen.Value, so Start runs once for all of them.
            _context = HostRun.InProcessStart;

            // A plain village the world has raised, 120 m east and 50 m north of the player; the villages take it in
            // at their next scan.
            object zones = Get(Type("assembly_valheim", "ZoneSystem"), "instance");
            object location = Activator.CreateInstance(Type("assembly_valheim", "ZoneSystem+ZoneLocation"));
            Put(location, "m_prefabName", "MP_Village");
            object at = Activator.CreateInstance(Type("UnityEngine", "UnityEngine.Vector3"), 120f, 0f, 50f);
            // The location is registered at (120, 0, 50). The 600 frames that follow, each 0.02
            // long, give the village scan time to pick it up before the commands run.
            Call(zones, "RegisterLocation", location, at, true);
            Frames(600);
            // The player is expected at the origin. The list line expects 130 m, since √(120² +
            // 50²) = √16900 = 130.
            seen["list"] = Said("villages list");
            seen["biomes"] = Said("villages biomes");
            seen["war"] = Said("villages war");
            // Nothing of a village is expected within 20 m of the player. The village is 130 m
            // off.
            seen["clear"] = Said("villages clear 20");
            seen["unknown"] = Said("villages foo");

            // A second plain village, 200 m west and 90 m north of the player, for the styles; then the first one's lore.
            object west = Activator.CreateInstance(Type("assembly_valheim", "ZoneSystem+ZoneLocation"));
            Put(west, "m_prefabName", "MP_Village");
            // The second village is at (-200, 0, 90). The styles line expects 219 m, from √(40000
            // + 8100) ≈ 219.3.
            Call(zones, "RegisterLocation", west, Activator.CreateInstance(Type("UnityEngine", "UnityEngine.Vector3"), -200f, 0f, 90f), true);
            Frames(600);
            seen["styles"] = Said("villages styles");
            // The lore is read at the first village's place. The fact checks that no "vlore_" key
            // is left in it untranslated.
            seen["lore"] = Call(Type("CysaRa", "CysaRa.Content.VillageLore"), "History", at, false);

            Type panel = Type("CysaRa", "CysaRa.Content.AdminPanel");
            // Each Press runs frames of its own, so the IsOpen read right after it sees the key's
            // effect.
            Press("F7");
            seen["panel opened"] = Get(panel, "IsOpen");
            Press("F7");
            seen["panel closed"] = Get(panel, "IsOpen");
            Press("F8");
            seen["leaderboard opened"] = Get(panel, "IsOpen");
            // _tab is read by name through ToString and compared with "Leaderboard".
            seen["leaderboard tab"] = Get(panel, "_tab").ToString();
            // The admin key is pressed once more before the diplomacy key is tried. No step reads
            // the panel after this press.
            Press("F7");
            Type diplomacy = Type("CysaRa", "CysaRa.Content.DiplomacyPanel");
            Press("F6");
            seen["diplomacy opened"] = Get(diplomacy, "IsOpen");
            Press("F6");
            seen["diplomacy closed"] = Get(diplomacy, "IsOpen");
            return seen;
        }

        [Fact]
        public void VillagesListTellsEachVillageWhereItIsHowFarItsKindAndHolderAndTheOtherVerbsReachTheirHandlers()
        {
            Dictionary<string, object> seen = Seen.Value;
            // Line form: place, distance, kind and holder, as the host prints it with the "[chat]"
            // prefix.
            Assert.Contains("[chat] 120, 50: 130 m away, Village, Hearthguard", (string)seen["list"]);
            Assert.Contains("Swamp stilt village: 0 placed", (string)seen["biomes"]);
            Assert.Contains("The faction war is on.", (string)seen["war"]);
            Assert.Contains("Nothing of a village to clear within 20 m.", (string)seen["clear"]);
            Assert.Contains("Usage: villages", (string)seen["unknown"]);
        }

        [Fact]
        public void VillageStylesTellsEachStyleAndEachVillagesPlaceDistanceAndStyleAndTheLoreReadsInEnglish()
        {
            Dictionary<string, object> seen = Seen.Value;
            // With two plain villages, the tail of the styles line expects zero of every other
            // style.
            Assert.Contains("plain, 0 longhouse, 0 highland, 0 stilt, 0 fort.", (string)seen["styles"]);
            Assert.Contains(" at -200, 90, 219 m away: Plain", (string)seen["styles"]);
            Assert.DoesNotContain("vlore_", (string)seen["lore"]);
        }

        [Fact]
        public void TheAdminPanelKeyOpensAndClosesTheLeaderboardKeyOpensItsTabAndTheDiplomacyKeyTheTable()
        {
            Dictionary<string, object> seen = Seen.Value;
            Assert.Equal(true, seen["panel opened"]);
            Assert.Equal(false, seen["panel closed"]);
            Assert.Equal(true, seen["leaderboard opened"]);
            Assert.Equal("Leaderboard", seen["leaderboard tab"]);
            Assert.Equal(true, seen["diplomacy opened"]);
            Assert.Equal(false, seen["diplomacy closed"]);
        }

        // A player sworn to the Hearthguard at the banner of a village of theirs in the war: its hover shows the war's lines
        // with the tribute, and its use pays the tribute, which the server takes.
        [Fact]
        public void TheVillageBannerShowsTheWarsLinesAndTakesASwornPlayersTribute()
        {
            Type life = HostRun.Type("CysaRa", "CysaRa.Content.VillageLife");
            Type oaths = HostRun.Type("CysaRa", "CysaRa.Content.Oaths");
            object player = HostRun.LocalPlayer;
            // The banner test works at (3000, 0, 3000), well apart from the villages Start raised.
            object at = HostRun.Vector(3000f, 0f, 3000f);
            object was = Get(Get(player, "transform"), "position");
            // Place and Known share the same centre and clan 1. Only Known is marked at war, and
            // the banner is expected to read both.
            object place = Activator.CreateInstance(HostRun.Type("CysaRa", "CysaRa.Content.VillageLife+Place"));
            object known = Activator.CreateInstance(HostRun.Type("CysaRa", "CysaRa.Content.VillageLife+Known"));
            foreach (object village in new[] { place, known })
            {
                HostRun.SetField(village, "Centre", at);
                HostRun.SetField(village, "Clan", 1);
            }
            HostRun.SetField(known, "War", true);
            IList places = (IList)Get(life, "List");
            IList heard = (IList)Get(life, "Heard");
            // The player's key from Fame is the one Oaths records the oath under.
            string key = (string)HostRun.Invoke(HostRun.Type("CysaRa", "CysaRa.Content.Fame"), "KeyOf", player);
            Type unityObject = HostRun.Type("UnityEngine", "UnityEngine.Object");
            object prefab = HostRun.Invoke(Get(HostRun.Game("ZNetScene"), "instance"), "GetPrefab", "MP_VillageBanner");
            // Instantiate is picked by its exact one-argument UnityEngine.Object overload and
            // given the banner prefab.
            object banner = unityObject.GetMethod("Instantiate", new[] { unityObject }).Invoke(null, new[] { prefab });
            object inventory = HostRun.Invoke(player, "GetInventory");
            // The oath on the server's record and on the player's own data, as this machine reads it.
            void Swear(int oath)
            {
                // The oath is set on the server record and on the player's ZDO. _nextRefresh is
                // zeroed so the ClientTick call refreshes at once instead of waiting.
                HostRun.Invoke(oaths, "Set", key, oath);
                HostRun.Invoke(HostRun.Invoke(HostRun.Component(player, HostRun.Game("ZNetView")), "GetZDO"), "Set", "MP_FactionOath", oath);
                HostRun.SetField(oaths, "_nextRefresh", 0f);
                HostRun.Invoke(oaths, "ClientTick");
            }
            try
            {
                places.Add(place);
                heard.Add(known);
                Get(player, "transform").GetType().GetProperty("position").SetValue(Get(player, "transform"), at);
                Get(banner, "transform").GetType().GetProperty("position").SetValue(Get(banner, "transform"), at);
                Swear(1);
                // Exactly 50 coins, matching "Tribute: 50 coins" in the hover. After Interact,
                // none are expected left in the inventory.
                object coins = HostRun.Invoke(inventory, "AddItem", "Coins", 50, 1, 0, 0L, "", false, false, false, false);
                object post = HostRun.Component(banner, HostRun.Type("CysaRa", "CysaRa.Content.VillageBanner+Post"));
                string hover = (string)HostRun.Invoke(post, "GetHoverText");
                Assert.Contains("All is calm.", hover);
                Assert.Contains("Tribute: 50 coins", hover);
                Assert.True((bool)HostRun.Invoke(post, "Interact", player, false, false));
                // The server side is expected to have taken a tribute above 0 onto the Place.
                Assert.True((float)Get(place, "Tribute") > 0f);
                // Coins are counted by their shared name, with -1 for quality.
                Assert.Equal(0, HostRun.Invoke(inventory, "CountItems", (string)Get(Get(coins, "m_shared"), "m_name"), -1, true));
            }
            finally
            {
                places.Remove(place);
                heard.Remove(known);
                // Swear(0) puts the oath back on both records even when an assertion above failed.
                Swear(0);
                Get(player, "transform").GetType().GetProperty("position").SetValue(Get(player, "transform"), was);
                HostRun.Invoke(unityObject, "Destroy", banner);
            }
        }

        // ── Reaching the started game ══════════════════════

        // What a console line printed, as the host shows it.
        private static string Said(string line)
        {
            // Only lines printed after the count are kept, so earlier console output does not leak
            // into a step's result.
            var printed = (List<string>)Get(Type("assembly_valheim", "GameStandIn"), "Printed");
            int before = printed.Count;
            Call(Type("assembly_valheim", "GameStandIn"), "RunConsoleLine", line);
            // Five frames give the command time to print before the new lines are gathered.
            Frames(5);
            return string.Join("\n", printed.Skip(before));
        }

        // Taps a key as the host's #press line does, then lets frames run.
        private static void Press(string key)
        {
            // The key name is parsed into UnityEngine.KeyCode. Six frames let the window react
            // before IsOpen is read.
            Call(Type("UnityEngine", "UnityEngine.EngineStandIn"), "Tap", Enum.Parse(Type("UnityEngine", "UnityEngine.KeyCode"), key));
            Frames(6);
        }

        private static void Frames(int count)
        {
            // Each frame advances 0.02, so 600 frames come to 12 units of game time.
            Call(Type("UnityEngine", "UnityEngine.EngineStandIn"), "RunFrames", count, 0.02f);
        }

        private static Type Type(string assembly, string name)
        {
            // GetType with true throws when the name is missing, rather than returning null.
            return HostRun.Loaded(_context, assembly).GetType(name, true);
        }

        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        private static object Get(object owner, string name) => HostRun.Field(owner, name);

        private static void Put(object owner, string name, object value)
        {
            // A missing field makes GetField return null, so SetValue then throws.
            owner.GetType().GetField(name, Any).SetValue(owner, value);
        }

        /// <summary>
        /// Static when given a Type, instance otherwise. The first non-generic method with the
        /// right name and argument count whose parameters each accept their argument is chosen.
        /// </summary>
        private static object Call(object owner, string name, params object[] arguments)
        {
            Type type = owner as Type ?? owner.GetType();
            MethodInfo method = type.GetMethods(Any).First(candidate => candidate.Name == name && !candidate.IsGenericMethod
                && candidate.GetParameters().Length == arguments.Length
                && candidate.GetParameters().Select((parameter, i) => parameter.ParameterType.IsInstanceOfType(arguments[i])).All(fits => fits));
            return method.Invoke(owner is Type ? null : owner, arguments);
        }
    }
}
