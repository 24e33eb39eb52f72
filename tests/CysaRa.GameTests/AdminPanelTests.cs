// Tests of the admin panel through one start of the host in this process: the panel opened with its key, the creature
// spawner, the settings page's groups and search, the Audit log of a setting switched on its card, the supporters' list, the starting values a joining client asks for,
// the Leaderboard and Factions tabs, and the excavation window.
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
    public class AdminPanelTests
    {
        internal const string Settings = "[0 - Features]\nStarting values for new players = true\nExcavation = true\n"
            + "[3 - Building]\nSupporter names = true\nExcavation key = Keypad3\n"
            + "[6 - World]\nAdmin panel key = F7\nServer leaderboard = true\nLeaderboard key = F8\nNPC factions = true\nVillage = true\nFaction war = true\n";

        // What was seen at each step, in the order the steps ran.
        private static readonly Lazy<Dictionary<string, object>> Seen = new Lazy<Dictionary<string, object>>(Start);

        private static AssemblyLoadContext _context;

        private static Dictionary<string, object> Start()
        {
            var seen = new Dictionary<string, object>();
            _context = HostRun.InProcessStart;
            // The world stays up after the host's input ends; the steps go on in it as the host's own lines would.
            Press("F7");
            seen["open"] = Get(Panel, "IsOpen");
            Creatures(seen);
            SettingsPage(seen);
            ChangeLog(seen);
            SupportersList(seen);
            JoiningClient(seen);
            Board(seen);
            if ((bool)Get(Panel, "IsOpen"))
            {
                Press("F7");
            }
            return seen;
        }

        // ── The steps ══════════════════════

        // The Creatures tab, opened from the rail; two of the picked creature spawned.
        private static void Creatures(Dictionary<string, object> seen)
        {
            Click(((Array)Get(Panel, "_navButtons")).GetValue(2));
            seen["tab"] = Get(Panel, "_tab").ToString();
            seen["controls"] = new[] { "_amount", "_level", "_pickedText" }.All(name => Get(Panel, name) != null);
            seen["spawn button"] = ButtonWith(Get(Panel, "_body"), "Spawn") != null;
            object player = Get(Type("assembly_valheim", "Player"), "m_localPlayer");
            seen["before"] = Near(player, "Greyling").Count;
            IDictionary rows = (IDictionary)Get(Panel, "CreatureRows");
            Click(rows["Greyling"]);
            Put(Get(Panel, "_amount"), "text", "2");
            Click(ButtonWith(Get(Panel, "_body"), "Spawn"));
            seen["after"] = Near(player, "Greyling").Count;
        }

        // The settings page: the World place with its lever, the Red One's settings under their feature, and a search
        // whose shut groups last only as long as it.
        private static void SettingsPage(Dictionary<string, object> seen)
        {
            Click(((Array)Get(Panel, "_navButtons")).GetValue(1));
            seen["settings tab"] = Get(Panel, "_tab").ToString();
            object world = Fold("World");
            seen["world lever"] = world != null && Children(world).Any(child => Name(child) == "Lever");
            seen["health before"] = Shows("Red One health");
            Click(world);
            seen["red one fold"] = Fold("Red One boss") != null;
            Click(Fold("Red One boss"));
            seen["health under its feature"] = Shows("Red One health");

            Search("Red One");
            seen["search shows"] = Shows("Red One health");
            Click(Fold("Red One boss"));
            seen["shut in search"] = Shows("Red One health");
            Search("");
            Search("Red One");
            seen["search again shows"] = Shows("Red One health");
            Click(Fold("Red One boss"));
            Search("nothing has this name");
            Search("Red One");
            seen["search after no match shows"] = Shows("Red One health");
            Search("");
        }

        // "Supporter names" switched off on its card while "Admin change log" is on, and on again while it is off; the Audit
        // tab after each.
        private static void ChangeLog(Dictionary<string, object> seen)
        {
            object log = Get(Get(Type("CysaRa", "CysaRa.Plugin"), "AdminChangeLog"), "Entry");
            object was = Call(log, "GetSerializedValue");
            try
            {
                Call(log, "SetSerializedValue", "true");
                Switch("Supporter names");
                seen["audit on"] = Audit();
                Call(log, "SetSerializedValue", "false");
                Switch("Supporter names");
                seen["audit off"] = Audit();
            }
            finally
            {
                Call(log, "SetSerializedValue", was);
            }
        }

        // The leaderboard key opens its tab, listing the player's row after a kill is credited as the game's death hook
        // does; a later answer from the server shows again. Then the Factions tab, from the rail.
        private static void Board(Dictionary<string, object> seen)
        {
            Type board = Type("CysaRa", "CysaRa.Content.Leaderboard");
            object killer = Call(HostRun.LocalPlayer, "GetZDOID");
            object none = Get(Type("assembly_valheim", "ZDOID"), "None");
            Call(board, "Report", "kill", none, killer, "Boar", false);
            Press("F8");
            seen["board"] = string.Join("|", Texts(Get(Get(Panel, "_content"), "gameObject")));
            Call(board, "Report", "kill", none, killer, "Eikthyr", true);
            Call(board, "Ask");
            Frames();
            seen["board again"] = string.Join("|", Texts(Get(Get(Panel, "_content"), "gameObject")));
            Click(ButtonWith(Get(Panel, "_leafRow"), "Factions"));
            seen["factions"] = string.Join("|", Texts(Get(Get(Panel, "_content"), "gameObject")));
        }

        // A supporter on the list: their title after their name, their body for a companion named after them.
        private static void SupportersList(Dictionary<string, object> seen)
        {
            Type supporters = Type("CysaRa", "CysaRa.Content.Supporters");
            object player = Get(Type("assembly_valheim", "Player"), "m_localPlayer");
            string name = (string)Call(player, "GetPlayerName");
            object supporter = Activator.CreateInstance(supporters.GetNestedType("Supporter", BindingFlags.NonPublic), true);
            Put(supporter, "Name", name);
            Put(supporter, "Title", "Skald of the hall");
            Put(supporter, "Body", 3);
            IList all = (IList)Get(supporters, "All");
            all.Add(supporter);
            seen["hover name"] = Call(player, "GetHoverName");
            seen["body"] = Call(supporters, "BodyFor", name);
            seen["body of nobody"] = Call(supporters, "BodyFor", "Nobody");
            all.Remove(supporter);
        }

        // This machine as a client of a server peer: the server's settings arrive and the new character asks for its
        // starting values.
        private static void JoiningClient(Dictionary<string, object> seen)
        {
            Type zNet = Type("assembly_valheim", "ZNet");
            Type routed = Type("assembly_valheim", "ZRoutedRpc");
            object net = Get(zNet, "instance");
            object rpc = Get(routed, "instance");
            object server = Activator.CreateInstance(Type("assembly_valheim", "ZNetPeer"), new object[] { null, true });
            Put(server, "m_uid", 4242L);
            IList peers = (IList)Get(net, "m_peers");
            object settings = Call(Type("CysaRa", "CysaRa.ConfigSync"), "BuildPackage");
            Put(zNet, "m_isServer", false);
            Put(rpc, "m_server", false);
            peers.Add(server);
            Call(rpc, "AddPeer", server);
            try
            {
                object data = Activator.CreateInstance(routed.GetNestedType("RoutedRPCData"));
                Put(data, "m_senderPeerID", 4242L);
                Put(data, "m_targetPeerID", Call(zNet, "GetUID"));
                Put(data, "m_methodHash", Hash("CysaRa_ConfigSync"));
                Put(data, "m_arguments", new[] { settings });
                Call(rpc, "HandleRoutedRPC", data);
                var asked = new List<object>();
                foreach (object sent in (IEnumerable)Get(Get(server, "m_rpc"), "m_sent"))
                {
                    object[] arguments = (object[])Get(sent, "Value");
                    object message = Activator.CreateInstance(routed.GetNestedType("RoutedRPCData"));
                    object package = arguments[0];
                    Call(package, "SetPos", 0);
                    Call(message, "Deserialize", package);
                    if ((int)Get(message, "m_methodHash") == Hash("CysaRa_StartValues"))
                    {
                        asked.Add(message);
                    }
                }
                seen["asked"] = asked.Count;
            }
            finally
            {
                peers.Remove(server);
                Call(rpc, "RemovePeer", server);
                Put(rpc, "m_server", true);
                Put(zNet, "m_isServer", true);
            }
        }

        // ── The tests ══════════════════════

        [Fact]
        public void CreaturesTabShowsItsControlsAndSpawnsTheAmountPicked()
        {
            Dictionary<string, object> seen = Seen.Value;
            Assert.Equal(true, seen["open"]);
            Assert.Equal("Creatures", seen["tab"]);
            Assert.Equal(true, seen["controls"]);
            Assert.Equal(true, seen["spawn button"]);
            Assert.Equal(0, seen["before"]);
            Assert.Equal(2, seen["after"]);
        }

        [Fact]
        public void SettingsSitUnderTheirFeatureInAPlaceWithItsLever()
        {
            Dictionary<string, object> seen = Seen.Value;
            Assert.Equal("Settings", seen["settings tab"]);
            Assert.Equal(true, seen["world lever"]);
            Assert.Equal(false, seen["health before"]);
            Assert.Equal(true, seen["red one fold"]);
            Assert.Equal(true, seen["health under its feature"]);
        }

        // A group shut during a search opens again in the next search, after one that matched nothing too (Expanding
        // clears the shut groups).
        [Fact]
        public void GroupsShutInASearchOpenAgainInTheNext()
        {
            Dictionary<string, object> seen = Seen.Value;
            Assert.Equal(true, seen["search shows"]);
            Assert.Equal(false, seen["shut in search"]);
            Assert.Equal(true, seen["search again shows"]);
            Assert.Equal(true, seen["search after no match shows"]);
        }

        [Fact]
        public void TheLeaderboardShowsThePlayersKillsAgainAsNewAnswersArrive()
        {
            Dictionary<string, object> seen = Seen.Value;
            string name = (string)Call(HostRun.LocalPlayer, "GetPlayerName");
            Assert.Contains(name + "\n<size=13><color=#a99bb0>Kills: 1   Boss kills: 0", (string)seen["board"]);
            Assert.Contains(name + "\n<size=13><color=#a99bb0>Kills: 2   Boss kills: 1", (string)seen["board again"]);
        }

        [Fact]
        public void ASettingSwitchedOnItsCardIsInTheAuditLogOnlyWhileAdminChangeLogIsOn()
        {
            Dictionary<string, object> seen = Seen.Value;
            Assert.Contains("local: set cysara 3 - Building/Supporter names true -> false", (string)seen["audit on"]);
            Assert.DoesNotContain("Supporter names false -> true", (string)seen["audit off"]);
        }

        [Fact]
        public void TheFactionsTabListsTheActiveFactionsWithTheirSeats()
        {
            string shown = (string)Seen.Value["factions"];
            Assert.Contains("Hearthguard\n<size=13><color=#a99bb0>No seat</color>", shown);
            Assert.Contains("Ashen Host\n<size=13><color=#a99bb0>No seat</color>", shown);
        }

        [Fact]
        public void SupportersAreLookedUpInTheList()
        {
            Dictionary<string, object> seen = Seen.Value;
            Assert.Contains("Skald of the hall", (string)seen["hover name"]);
            Assert.Equal(3, seen["body"]);
            Assert.Equal(-1, seen["body of nobody"]);
        }

        [Fact]
        public void ANewCharacterAsksForItsStartingValuesOnceTheServersSettingsArrive()
        {
            Assert.Equal(1, Seen.Value["asked"]);
        }

        // The excavation window, opened with its key while a pickaxe is held: the shape picked and the sizes typed in it
        // are what the dig takes, its snaps turn the facing to 45° and onto the grid, and its action digs.
        [Fact]
        public void TheExcavationWindowSetsWhatTheDigTakesAndItsSnapsTurnTheFacing()
        {
            _context = HostRun.InProcessStart;
            Type excavation = Type("CysaRa", "CysaRa.Content.Excavation");
            object player = HostRun.LocalPlayer;
            object pickaxe = Call(player, "PickupPrefab", Call(Get(Type("assembly_valheim", "ObjectDB"), "instance"), "GetItemPrefab", "PickaxeAntler"), 0, true);
            Put(Get(pickaxe, "m_shared"), "m_skillType", Enum.Parse(Type("assembly_valheim", "Skills+SkillType"), "Pickaxes"));
            Call(player, "EquipItem", pickaxe, true);
            try
            {
                Press("Keypad3");
                Click(ButtonWith(Get(Panel, "_excavation"), "Pit"));
                foreach ((int field, string text) in new[] { (0, "12"), (1, "6"), (2, "3") })
                {
                    object[] fields = (object[])Call(Get(Panel, "_excavation"), "GetComponentsInChildren", Type("UnityEngine", "UnityEngine.UI.InputField"), true);
                    Call(Get(fields[field], "onEndEdit"), "Invoke", text);
                    Frames();
                }
                object job = Call(excavation, "Current", player);
                Assert.Equal("Line 12 6 3", string.Join(" ", new[] { "Mode", "Length", "Width", "Height" }.Select(name => Get(job, name))));
                Put(excavation, "Yaw", 67f);
                Click(ButtonWith(Get(Panel, "_excavation"), "Snap to 45°"));
                Assert.Equal(45f, Get(excavation, "Yaw"));
                Click(ButtonWith(Get(Panel, "_excavation"), "Snap to the grid"));
                Assert.EndsWith(", on the grid", (string)Get(Get(Panel, "_excavationFacing"), "text"));
                // The window's action digs: the dig closes the window, or says why it could not (the stand-in's world has
                // no ground under it).
                var log = (IList)Get(Get(Type("assembly_valheim", "MessageHud"), "instance"), "m_messageLog");
                int before = log.Count;
                Click(ButtonWith(Get(Panel, "_excavation"), "Dig"));
                Assert.True(log.Count == before + 1 || !(bool)Get(Panel, "ExcavationOpen"), "the window's action did not dig");
            }
            finally
            {
                Call(excavation, "Close");
                Call(player, "UnequipItem", pickaxe, false);
                Call(Call(player, "GetInventory"), "RemoveItem", pickaxe);
            }
        }

        // ── Reaching the started game ══════════════════════

        private static Type Panel => Type("CysaRa", "CysaRa.Content.AdminPanel");

        private static Type Type(string assembly, string name)
        {
            return HostRun.Loaded(_context, assembly).GetType(name, true);
        }

        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        private static object Get(object owner, string name) => HostRun.Field(owner, name);

        private static void Put(object owner, string name, object value)
        {
            Type type = owner as Type ?? owner.GetType();
            object target = owner is Type ? null : owner;
            for (Type declaring = type; declaring != null; declaring = declaring.BaseType)
            {
                FieldInfo field = declaring.GetField(name, Any);
                if (field != null)
                {
                    field.SetValue(target, value);
                    return;
                }
                PropertyInfo property = declaring.GetProperty(name, Any);
                if (property != null)
                {
                    property.SetValue(target, value);
                    return;
                }
            }
            throw new MissingMemberException(type.FullName, name);
        }

        private static object Call(object owner, string name, params object[] arguments)
        {
            Type type = owner as Type ?? owner.GetType();
            object target = owner is Type ? null : owner;
            MethodInfo method = type.GetMethods(Any).First(candidate => candidate.Name == name && !candidate.IsGenericMethod
                && candidate.GetParameters().Length == arguments.Length
                && candidate.GetParameters().Select((parameter, i) => arguments[i] == null || parameter.ParameterType.IsInstanceOfType(arguments[i])).All(fits => fits));
            return method.Invoke(target, arguments);
        }

        private static int Hash(string text)
        {
            return (int)Call(Type("assembly_valheim", "StringExtensionMethods"), "GetStableHashCode", text);
        }

        // Taps a key as the host's #press line does, then lets frames run.
        private static void Press(string key)
        {
            Type engine = Type("UnityEngine", "UnityEngine.EngineStandIn");
            Call(engine, "Tap", Enum.Parse(Type("UnityEngine", "UnityEngine.KeyCode"), key));
            Frames();
        }

        private static void Frames()
        {
            Call(Type("UnityEngine", "UnityEngine.EngineStandIn"), "RunFrames", 6, 0.02f);
        }

        // Clicks a button (or the button on a game object) and lets frames run.
        private static void Click(object button)
        {
            Assert.NotNull(button);
            if (button.GetType().Name == "GameObject")
            {
                button = Call(button, "GetComponent", Type("UnityEngine", "UnityEngine.UI.Button"));
            }
            Call(Get(button, "onClick"), "Invoke");
            Frames();
        }

        private static void Search(string text)
        {
            object field = Call(Get(Panel, "_entryList"), "GetComponentInChildren", Type("UnityEngine", "UnityEngine.UI.InputField"));
            Call(Get(field, "onEndEdit"), "Invoke", text);
            Frames();
        }

        private static string Name(object unityObject)
        {
            return (string)Get(unityObject, "name");
        }

        private static IEnumerable<object> Children(object gameObject)
        {
            object transform = Get(gameObject, "transform");
            int count = (int)Get(transform, "childCount");
            for (int i = 0; i < count; i++)
            {
                yield return Get(Call(transform, "GetChild", i), "gameObject");
            }
        }

        private static IEnumerable<string> Texts(object gameObject)
        {
            object[] texts = (object[])Call(gameObject, "GetComponentsInChildren", Type("UnityEngine", "UnityEngine.UI.Text"), true);
            return texts.Select(text => (string)Get(text, "text"));
        }

        // A group's header on the settings page, by its title.
        private static object Fold(string title)
        {
            object list = Get(Get(Panel, "_entryList"), "gameObject");
            return Children(list).FirstOrDefault(child => Name(child) == "Fold" && Texts(child).Any(text => text.Contains("   " + title + "   <color")));
        }

        // Clicks the switch on a setting's card, found by a search for it.
        private static void Switch(string key)
        {
            Search(key);
            object list = Get(Get(Panel, "_entryList"), "gameObject");
            object card = Children(list).First(child => Name(child) == "Setting" && Texts(child).Any(text => text.StartsWith(key, StringComparison.Ordinal)));
            Click(ButtonWith(Get(card, "transform"), "On") ?? ButtonWith(Get(card, "transform"), "Off"));
            Search("");
        }

        // What the Audit tab shows, opened from the settings page's row of tabs and left again for the settings.
        private static string Audit()
        {
            Click(ButtonWith(Get(Panel, "_leafRow"), "Audit"));
            string shown = string.Join("|", Texts(Get(Get(Panel, "_content"), "gameObject")));
            Click(ButtonWith(Get(Panel, "_leafRow"), "Settings"));
            return shown;
        }

        // Whether a setting's card is on the settings page.
        private static bool Shows(string key)
        {
            object list = Get(Get(Panel, "_entryList"), "gameObject");
            return Children(list).Any(child => Name(child) == "Setting" && Texts(child).Any(text => text.StartsWith(key, StringComparison.Ordinal)));
        }

        private static object ButtonWith(object parent, string label)
        {
            object gameObject = Get(parent, "gameObject");
            object[] buttons = (object[])Call(gameObject, "GetComponentsInChildren", Type("UnityEngine", "UnityEngine.UI.Button"), true);
            return buttons.FirstOrDefault(button => Texts(Get(button, "gameObject")).Contains(label));
        }

        // The creatures of a prefab within a few metres of the player.
        private static List<object> Near(object player, string prefab)
        {
            Type vector = Type("UnityEngine", "UnityEngine.Vector3");
            object at = Get(Get(player, "transform"), "position");
            object[] characters = (object[])Call(Type("UnityEngine", "UnityEngine.Object"), "FindObjectsOfType", Type("assembly_valheim", "Character"));
            return characters.Where(character => Name(character).StartsWith(prefab + "(Clone)", StringComparison.Ordinal)
                && (float)Call(vector, "Distance", Get(Get(character, "transform"), "position"), at) < 6f).ToList();
        }
    }
}
