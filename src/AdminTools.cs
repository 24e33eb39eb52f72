/*
 * Runs admin commands from the F5 console, chat, the admin panel, key presses and the join setting
 * through one path. Parts splits a line at semicolons and Words splits each part, then aliases are
 * expanded. RunOne then runs a known verb locally, forwards it to the server over routed RPCs, or
 * hands it to the game's own terminal. On the server, OnCommand checks the sender's rights and a
 * per-sender rate window before ServerRun acts, then replies and writes an audit entry. FileLines
 * runs command-file lines, skips ids it has already seen and writes results beside the world. The
 * admin map gathers notable places, pins them by kind, can clear fog and can teleport on a
 * modified click; MapWatch resets all map state whenever the ZNet instance changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    // Admin console commands, the command file, and the admin map.
    internal static class AdminTools
    {
        /// <summary>
        /// Key handed to StepAside.IsAside; while that reports aside, ConsoleOn is false and
        /// RegisterConsole registers nothing, so another devcommands mod keeps the console.
        /// </summary>
        internal const string ConsoleKey = "1 - Quality of Life/Admin console commands";
        /// <summary>
        /// Execute refuses a line once its depth passes this value. Each alias expansion adds one
        /// level, so an alias that expands to itself stops after eight expansions and shows the
        /// loop message instead of recursing without end.
        /// </summary>
        private const int MaxDepth = 8;
        /// <summary>
        /// Combined with the BepInEx config folder in AliasPath; each line of the file is an alias
        /// name, a tab, then the command text.
        /// </summary>
        private const string AliasFileName = "cysara-aliases.txt";
        /// <summary>
        /// Upper clamp for levels in ParseLevel and Spawn, and for item quality in Spawn; the lower
        /// clamp is always 1.
        /// </summary>
        internal const int MaxLevel = 100;
        /// <summary>
        /// Spawn clamps the requested amount to 1..MaxSpawn, so "spawn Boar 5000" makes 1000 and
        /// "spawn Boar 0" still makes one.
        /// </summary>
        internal const int MaxSpawn = 1000;
        /// <summary>
        /// FileSay uses this platform tag and HallName to build the chat sender, so command-file
        /// messages appear in chat under that name.
        /// </summary>
        internal const string HallPlatform = "MPHall";
        internal const string HallName = "Server";
        /// <summary>
        /// Most characters kept from a say message, and from a line or reply when Plain shortens it
        /// for the audit and the results file.
        /// </summary>
        private const int SayLimit = 300;
        /// <summary>
        /// Size in bytes (256 × 1024) above which FileResult rewrites the results file with only
        /// its newer half of lines before it appends.
        /// </summary>
        private const int ResultLimit = 262144;
        /// <summary>
        /// How many command-file line ids FileSeen remembers. Past this count the oldest id is
        /// dropped first through FileSeenOrder, so an id can run again once 500 newer ids have
        /// arrived.
        /// </summary>
        private const int SeenLimit = 500;
        /// <summary>
        /// Client to server: an admin's request for the map place list. MapListRpc carries the
        /// server's reply.
        /// </summary>
        internal const string MapAskRpc = "CysaRa_AdminMapAsk";
        internal const string MapListRpc = "CysaRa_AdminMapList";
        /// <summary>
        /// Length of every per-kind array below. The kind numbers that follow index MapKindWords,
        /// MapKindKeys, MapKindIcons, MapKindShown and MapKindCount, so all of them must keep the
        /// same order.
        /// </summary>
        internal const int MapKinds = 6;
        private const int MapBoss = 0;
        private const int MapTrader = 1;
        private const int MapDungeon = 2;
        private const int MapVillage = 3;
        private const int MapOurs = 4;
        private const int MapRumour = 5;
        /// <summary>
        /// First int of both the map ask and the map list package. OnMapList drops any list whose
        /// format differs.
        /// </summary>
        private const int MapFormat = 1;
        /// <summary>
        /// Map list requests allowed per sender inside one WindowTicks window, enforced by Take
        /// under the key "m".
        /// </summary>
        private const int MapAsksPerWindow = 4;
        /// <summary>
        /// Cap on places, applied both when MapGather builds the list and to the count read from
        /// the server in OnMapList.
        /// </summary>
        private const int MostMapPlaces = 8000;
        /// <summary>
        /// Per-kind pin cap in MapApply; when a kind has more places, the ones nearest the player
        /// are kept.
        /// </summary>
        internal const int MostMapPins = 400;
        /// <summary>
        /// TeleportFromMap refuses any spot whose horizontal distance from the world origin exceeds
        /// this.
        /// </summary>
        private const float MapEdge = 10400f;
        /// <summary>
        /// Seconds of unscaled time between the slower checks MapWatch makes.
        /// </summary>
        private const float MapWatchEvery = 2f;
        /// <summary>
        /// Seconds after a map teleport during which MapLandTick may still move the landing height
        /// to the loaded ground.
        /// </summary>
        private const float MapLandFor = 30f;
        /// <summary>
        /// Client to server: one command line to run. The server answers on CommandResultRpc.
        /// LogRpc carries a client's own-command note for the audit, and WeatherRpc carries a
        /// weather name to every peer.
        /// </summary>
        internal const string CommandRpc = "CysaRa_AdminCommand";
        internal const string CommandResultRpc = "CysaRa_AdminCommandResult";
        internal const string LogRpc = "CysaRa_AdminCommandLog";
        internal const string WeatherRpc = "CysaRa_AdminWeather";
        /// <summary>
        /// Per-sender caps for OnCommand ("c") and OnLog ("l") inside one window.
        /// </summary>
        private const int CommandsPerWindow = 12;
        private const int LogsPerWindow = 40;
        /// <summary>
        /// DateTime ticks are 100 ns each, so this is ten seconds; Take treats it as a sliding
        /// window.
        /// </summary>
        private const long WindowTicks = 100000000L;
        /// <summary>
        /// Trim cuts every line sent to or read on the server to this many characters, after
        /// turning line breaks into spaces.
        /// </summary>
        private const int LineLimit = 400;

        /// <summary>
        /// Above zero while our own code is running a command through the terminal. It is raised in
        /// the console callback and in RunInTerminal and lowered in finally blocks. FromTerminal
        /// and CheatsForRemoteAdmin read it to tell our own runs from typed ones.
        /// </summary>
        private static int _inside;
        /// <summary>
        /// Cache for CheatsForRemoteAdmin, valid only for the frame stored in _cheatFrame.
        /// </summary>
        private static bool _cheatAnswer;
        private static bool _toldAside;
        /// <summary>
        /// Join-command state. _joinNet is the ZNet it belongs to, _joinAt the time to run, and
        /// _joinDone stops a second run in the same session.
        /// </summary>
        private static bool _joinDone;
        private static ZNet _joinNet;
        private static GameObject _mapLabel;
        private static Text _mapText;
        /// <summary>
        /// Count of devcommands requests that FromTerminal blocked because nobody typed them.
        /// </summary>
        internal static int DevKeptOff;
        /// <summary>
        /// Sorted prefab names, rebuilt when the prefab count differs from _prefabCount.
        /// </summary>
        private static List<string> _prefabNames;
        /// <summary>
        /// Values last written to the map label; ShowMapLabel compares against them to skip
        /// rewriting unchanged text.
        /// </summary>
        private static Text _mapShownOn;
        private static bool _mapEveryone;
        private static int _mapAx;
        private static int _mapAz;
        private static int _mapMx;
        private static int _mapMz;
        private static int _mapFar;
        private static float _mapAgainAt;
        /// <summary>
        /// Loaded from the alias file on first use through the Aliases property; null until then.
        /// </summary>
        private static Dictionary<string, string> _aliases;
        /// <summary>
        /// Body of the last online list written, so FileOnline can skip writing identical content.
        /// </summary>
        private static string _onlineSig;
        /// <summary>
        /// Set once FileLines has run; until then FileOnline writes only if its file already
        /// exists.
        /// </summary>
        private static bool _fileUsed;
        /// <summary>
        /// ZNet the map state belongs to; a different instance makes MapWatch call MapForget.
        /// </summary>
        private static ZNet _mapNet;
        /// <summary>
        /// _mapAll shows place pins, _mapFog clears fog, _mapClick lets Ctrl-click teleport, and
        /// _mapHave is set once a place list has arrived. _mapFogStale asks MapWatch to repaint the
        /// fog.
        /// </summary>
        private static bool _mapAll;
        private static bool _mapFog;
        private static bool _mapClick;
        private static bool _mapHave;
        private static bool _mapFogStale;
        private static float _mapWatch;
        private static Vector3 _mapLandAt;
        private static float _mapLandUntil;
        private static int _cheatFrame = -1;
        private static float _joinAt = -1f;
        private static int _prefabCount = -1;

        /// <summary>
        /// Bound through SafeAccess and may be null, so MapTick and MapClicked check it before
        /// calling.
        /// </summary>
        private static readonly Func<Minimap, Vector3, Vector3> MapPoint = SafeAccess.Call<Func<Minimap, Vector3, Vector3>>(typeof(Minimap), "ScreenToWorldPoint");
        /// <summary>
        /// Verbs RegisterConsole adds as F5 commands; each must also appear in Verbs, since a name
        /// Find cannot resolve is skipped.
        /// </summary>
        private static readonly string[] ConsoleVerbs = { "tp", "where", "settime", "weather", "broadcast", "kill", "alias", "unalias" };
        private static readonly FieldInfo TerminalInput = AccessTools.Field(typeof(Terminal), "m_input");
        private static readonly Dictionary<Heightmap.Biome, string> BiomeWords = new Dictionary<Heightmap.Biome, string>();
        private static readonly Dictionary<Heightmap.Biome, string> LandKeys = new Dictionary<Heightmap.Biome, string>();
        /// <summary>
        /// The verbs this code runs itself: name, usage text, a server flag stored as Verb.Server,
        /// and argument kinds. OptionsFor uses only the first kind for F5 completion.
        /// </summary>
        internal static readonly Verb[] Verbs =
        {
            new Verb("god", "god", false),
            new Verb("ghost", "ghost", false),
            new Verb("fly", "fly", false),
            new Verb("nocost", "nocost", false),
            new Verb("heal", "heal [player|all]", false, Arg.Player),
            new Verb("kill", "kill [radius]", false, Arg.Number),
            new Verb("spawn", "spawn <prefab> [amount] [level|2*]", false, Arg.Prefab, Arg.Number, Arg.Level),
            new Verb("tp", "tp <player|all|me> <player|me|x z [y]|portal name|location name|village|spawn>", true, Arg.Player, Arg.Place),
            new Verb("goto", "goto <player|x z [y]|portal name|location name|village|spawn>", false, Arg.Place),
            new Verb("where", "where [player]", true, Arg.Player),
            new Verb("settime", "settime <morning|noon|evening|night|0 to 1>", true, Arg.Time),
            new Verb("weather", "weather <name|reset> [all]", false, Arg.Weather, Arg.Text),
            new Verb("broadcast", "broadcast <text>", true, Arg.Text),
            new Verb("pos", "pos", false),
            new Verb("alias", "alias [name] [command]", false, Arg.Alias, Arg.Command),
            new Verb("unalias", "unalias <name>", false, Arg.Alias),
        };
        /// <summary>
        /// Verbs that, clicked in the panel while LocalDevOn is false, go to AdminPanel.RunClassic
        /// instead; "heal" with a target is the exception.
        /// </summary>
        private static readonly string[] ClassicWords = { "god", "ghost", "fly", "nocost", "heal", "spawn", "pos" };
        /// <summary>
        /// Completion words for a place or player; Candidates leaves out "all" for a place.
        /// </summary>
        internal static readonly string[] Places = { "me", "portal", "location", "village", "spawn", "all" };
        internal static readonly string[] Times = { "morning", "noon", "evening", "night" };
        /// <summary>
        /// Reflected static field of Terminal read by the Commands property.
        /// </summary>
        private static readonly FieldInfo CommandsField = AccessTools.Field(typeof(Terminal), "commands");
        /// <summary>
        /// Newest first and at most six entries, kept by Tell; exposed read-only as Recent.
        /// </summary>
        private static readonly List<string> Said = new List<string>();
        private static readonly Action<Terminal> RefreshCommandList = SafeAccess.Call<Action<Terminal>>(typeof(Terminal), "updateCommandList");
        /// <summary>
        /// ZDO keys Protected reads: index 0 as a string, 1 as an int and 2 as a vector, in that
        /// order.
        /// </summary>
        private static readonly string[] LodgeKeys = { "MPL_QNpc", "MPL_FolkLook", "MPL_FolkHome" };
        private static readonly Action<ItemDrop> SaveDrop = SafeAccess.Call<Action<ItemDrop>>(typeof(ItemDrop), "Save", Type.EmptyTypes);
        /// <summary>
        /// Recently spawned prefab names, newest first and at most 30, kept by Remember.
        /// </summary>
        private static readonly List<string> Spawned = new List<string>();
        /// <summary>
        /// Command-file verbs that go beyond the built-in ones in FileRun; all but pregen go on to
        /// ServerRun.
        /// </summary>
        private static readonly string[] FileVerbs = { "where", "settime", "weather", "heal", "pregen" };
        private static readonly HashSet<string> FileSeen = new HashSet<string>(StringComparer.Ordinal);
        private static readonly Queue<string> FileSeenOrder = new Queue<string>();
        /// <summary>
        /// A command-file id must be 6 to 40 lowercase letters or digits; FileLines lowercases the
        /// id before testing it.
        /// </summary>
        private static readonly Regex FileId = new Regex("^[a-z0-9]{6,40}$");
        /// <summary>
        /// Angle-bracket tags of 1 to 40 characters, which Plain removes so rich-text markup stays
        /// out of logs and files.
        /// </summary>
        private static readonly Regex Tags = new Regex("<[^>]{1,40}>");
        internal static readonly string[] MapKindWords = { "bosses", "traders", "dungeons", "villages", "cysara", "rumours" };
        private static readonly string[] MapKindKeys = { "admin_map_kind_boss", "admin_map_kind_trader", "admin_map_kind_dungeon", "admin_map_kind_village", "admin_map_kind_ours", "admin_map_kind_rumour" };
        private static readonly Minimap.PinType[] MapKindIcons = { Minimap.PinType.Boss, Minimap.PinType.Icon2, Minimap.PinType.Icon4, Minimap.PinType.Icon1, Minimap.PinType.Icon0, Minimap.PinType.EventArea };
        /// <summary>
        /// Dungeons and villages start hidden; MapToggleKind flips these flags.
        /// </summary>
        private static readonly bool[] MapKindShown = { true, true, false, false, true, true };
        private static readonly int[] MapKindCount = new int[MapKinds];
        /// <summary>
        /// Matched by exact name in MapKindOf; names holding "Boss" or "FrozenKing" also count as
        /// bosses.
        /// </summary>
        private static readonly string[] MapBosses = { "StartTemple", "Eikthyrnir", "GDKing", "Bonemass", "Dragonqueen", "GoblinKing", "Mistlands_DvergrBossEntrance1", "FaderLocation" };
        /// <summary>
        /// Matched as name prefixes after the trader test, so "Hildir_camp" is a trader while
        /// "Hildir_crypt" falls to the "Hildir_" entry and is a dungeon.
        /// </summary>
        private static readonly string[] MapDungeons = { "Crypt", "SunkenCrypt", "MountainCave", "TrollCave", "Mistlands_DvergrTownEntrance", "MorgenHole", "CharredFortress", "Hildir_", "BearCave", "MorkHalla", "TheDarkestHole", "TheHole" };
        private static readonly string[] MapVillages = { "GoblinCamp", "WoodVillage", "NorthVillage" };
        /// <summary>
        /// Matched after VillageStyleMath.BaseOf; any other "MP_" name gets no kind at all, even
        /// one holding "Boss".
        /// </summary>
        private static readonly string[] MapOurPlaces = { "MP_MosskinAltar", "MP_GravejarlAltar", "MP_VordrAltar", "MP_UlfarrAltar", "MP_HraevengrAltar", "MP_RedShrine", "MP_Village", "MP_VillageStart", "MP_VillageHamlet", "MP_VillageTown", "MP_VillageStronghold", "MP_BokrAltar", "MP_ThognAltar", "MP_VillageSwamp", "MP_VillageMountain", "MP_VillagePlains", "MP_VillageMistlands", "MP_VillageAshlands", "MP_VillageNorth" };
        /// <summary>
        /// Location name prefix to label key. MapName picks the longest prefix that matches, so
        /// "MP_VillageTown" uses village_tier_2 rather than the shorter "MP_Village". Keys starting
        /// with "$" go through the game's localization and the rest through Loc.T.
        /// </summary>
        private static readonly Dictionary<string, string> MapNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "StartTemple", "admin_map_pin_start" },
            { "Eikthyrnir", "$enemy_eikthyr" },
            { "GDKing", "$enemy_gdking" },
            { "Bonemass", "$enemy_bonemass" },
            { "Dragonqueen", "$enemy_dragon" },
            { "GoblinKing", "$enemy_goblinking" },
            { "Mistlands_DvergrBossEntrance", "$enemy_seekerqueen" },
            { "FaderLocation", "$enemy_fader" },
            { "Vendor_BlackForest", "$npc_haldor" },
            { "Hildir_camp", "$npc_hildir" },
            { "BogWitch", "$npc_bogwitch" },
            { "Crypt", "$location_forestcrypt" },
            { "TrollCave", "$location_forestcave" },
            { "SunkenCrypt", "$location_sunkencrypt" },
            { "MountainCave", "$location_mountaincave" },
            { "Mistlands_DvergrTownEntrance", "$location_dvergrtown" },
            { "MorgenHole", "$location_morgenhole" },
            { "BearCave", "$location_bearcave" },
            { "MorkHalla", "$location_morkhalla" },
            { "TheDarkestHole", "$location_darkesthole" },
            { "TheHole", "$location_thehole" },
            { "CharredFortress", "admin_map_pin_fortress" },
            { "Hildir_crypt", "admin_map_pin_hildir_crypt" },
            { "Hildir_cave", "admin_map_pin_hildir_cave" },
            { "Hildir_plainsfortress", "admin_map_pin_hildir_tower" },
            { "GoblinCamp", "admin_map_pin_fuling" },
            { "WoodVillage", "admin_map_pin_draugr" },
            { "NorthVillage", "admin_map_pin_north" },
            { "MP_MosskinAltar", "mosskin_altar_pin" },
            { "MP_GravejarlAltar", "gravejarl_altar_pin" },
            { "MP_VordrAltar", "vordr_altar_pin" },
            { "MP_UlfarrAltar", "ulfarr_altar_pin" },
            { "MP_HraevengrAltar", "hraevengr_altar_pin" },
            { "MP_BokrAltar", "bokr_altar_pin" },
            { "MP_ThognAltar", "thogn_altar_pin" },
            { "MP_RedShrine", "rest_shrine_name" },
            { "MP_Village", "village_name" },
            { "MP_VillageStart", "village_name" },
            { "MP_VillageHamlet", "village_tier_0" },
            { "MP_VillageTown", "village_tier_2" },
            { "MP_VillageStronghold", "village_tier_3" },
            { "MP_VillageSwamp", "vbiome_kind_0" },
            { "MP_VillageMountain", "vbiome_kind_1" },
            { "MP_VillagePlains", "vbiome_kind_2" },
            { "MP_VillageMistlands", "vbiome_kind_3" },
            { "MP_VillageAshlands", "vbiome_kind_4" },
            { "MP_VillageNorth", "vbiome_kind_5" },
        };
        /// <summary>
        /// Field accessors bound through SafeAccess; each may be null, and every user checks before
        /// calling.
        /// </summary>
        private static readonly AccessTools.FieldRef<Minimap, BitArray> MapExploredOf = SafeAccess.FieldRef<Minimap, BitArray>("m_explored");
        private static readonly AccessTools.FieldRef<Minimap, Texture2D> MapFogOf = SafeAccess.FieldRef<Minimap, Texture2D>("m_fogTexture");
        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> MapPinsOf = SafeAccess.FieldRef<Minimap, List<Minimap.PinData>>("m_pins");
        private static readonly AccessTools.FieldRef<Player, Vector3> TeleportTargetOf = SafeAccess.FieldRef<Player, Vector3>("m_teleportTargetPos");
        /// <summary>
        /// MapPlaces holds every place received, MapPinned those with a live pin. MapStray holds
        /// pins removed while CarriedMap was showing, which MapWatch removes again later.
        /// </summary>
        private static readonly List<MapPlace> MapPlaces = new List<MapPlace>();
        private static readonly List<MapPlace> MapPinned = new List<MapPlace>();
        private static readonly List<Minimap.PinData> MapStray = new List<Minimap.PinData>();
        /// <summary>
        /// Take's request times, keyed by a kind letter plus the sender id, for example "c12345".
        /// </summary>
        private static readonly Dictionary<string, List<long>> Asked = new Dictionary<string, List<long>>(StringComparer.Ordinal);
        /// <summary>
        /// The only verbs OnCommand accepts from a client; anything else is refused and audited.
        /// </summary>
        private static readonly string[] ServerVerbs = { "tp", "where", "settime", "weather", "heal", "broadcast", "pregen" };

        internal static bool CheatsForRemoteAdmin()
        {
            var zero = ZNet.instance;
            // A server or an unloaded world never gets this answer.
            if (zero == null || zero.IsServer()) return false;
            // Neither our own run nor the game's cheat flag is active, so nothing needs answering.
            if (_inside <= 0 && !Terminal.m_cheat) return false;
            var frame = Time.frameCount;
            // Worked out at most once per frame. Inside our own run DevOn decides, otherwise
            // ConsoleOn does; AdminLock and AdminPanel must also both allow the local player.
            if (frame != _cheatFrame) { _cheatFrame = frame; _cheatAnswer = (_inside > 0 ? DevOn : ConsoleOn) && AdminLock.LocalAllowed() && AdminPanel.LocalAdmin(); }
            return _cheatAnswer;
        }

        internal static bool TypedHere(Terminal terminal, string text)
        {
            // Text counts as typed only while the console or chat has focus and its input field
            // reads back through reflection.
            if (terminal == null || TerminalInput == null || !Typed()) return false;
            var input = TerminalInput.GetValue(terminal) as TMPro.TMP_InputField;
            var words = (input?.text ?? "").Trim();
            // A chat line such as "/god" is compared as "god"; the match ignores case and outer
            // spaces.
            if (words.StartsWith("/")) words = words.Substring(1).Trim();
            return words.Length > 0 && string.Equals(words, (text ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        internal static bool AsksDevcommands(string text)
        {
            // Any semicolon part counts, so "pos; devcommands" is caught as well.
            foreach (var part in Parts(text ?? ""))
            {
                var verb = Words(part);
                if (verb.Count > 0 && string.Equals(verb[0], "devcommands", StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        internal static bool FromTerminal(Terminal terminal, string text)
        {
            // A devcommands request that does not match what the user typed is blocked and
            // counted. Returning false stops the game from handling it.
            if (_inside <= 0 && !Terminal.m_cheat && AsksDevcommands(text) && !TypedHere(terminal, text))
            {
                DevKeptOff++;
                Plugin.Log.LogInfo("CysaRa kept devcommands off: \"" + text + "\" was not typed by you in the console or chat. A key bind, another mod or a controller press asked for it.");
                return false;
            }
            // The host typing a cheat command switches the game's devcommands on through
            // HostCheats and says so in the console.
            if (_inside <= 0 && terminal != null && !string.IsNullOrEmpty(text) && !Terminal.m_cheat && HostWorld && TypedHere(terminal, text))
            {
                var words = Words(text);
                if (words.Count > 0 && IsCheatWord(words[0]) && HostCheats(terminal)) terminal.AddString(Loc.T("admin_host_cheats_on"));
            }
            // Returning true hands the line back to the game: our own nested run, an empty line,
            // no terminal or the console turned off.
            if (_inside > 0 || string.IsNullOrEmpty(text) || terminal == null || !ConsoleOn) return true;
            var parts = Words(text);
            if (parts.Count == 0) return true;
            var word = parts[0].ToLowerInvariant();
            // Only multi-part lines, aliases and the panel forms Ours accepts are taken over. For
            // example, "heal" alone and "goto 100 200" stay with the game, while "heal Bob" and
            // "goto portal Home" run here.
            if (!(Parts(text).Count > 1 || AliasOf(word) != null || Ours(word, parts)))
            {
                // The game's own cheat command just ran: note it like a panel command.
                if (Commands != null && Commands.TryGetValue(word, out var ran) && ran != null && ran.IsCheat && AdminPanel.LocalAdmin()) Record(text, "");
                return true;
            }
            // Handled here, so false keeps the game from running the same line again.
            Execute(text, Source.Console);
            return false;
        }

        // Only a line that is our verb with the words the panel offers.
        private static bool Ours(string word, List<string> words)
        {
            // "spawn Troll 3 2*" is ours because of the star on the level; "spawn Troll 3 2" stays
            // with the game.
            switch (word)
            {
                case "heal": return words.Count >= 2;
                case "goto": return words.Count >= 2 && !float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out _);
                case "spawn": return words.Count >= 4 && words[3].EndsWith("*", StringComparison.Ordinal);
                default: return false;
            }
        }

        internal static void RegisterConsole()
        {
            StepAside.Check();
            // While another devcommands mod has the console, nothing is registered and the reason
            // is logged only once.
            if (ConsoleAside)
            {
                if (!_toldAside)
                {
                    _toldAside = true;
                    Plugin.Log.LogInfo("Server devcommands is loaded, so CysaRa leaves the F5 console and chat to it: Admin console commands stays off here, and the admin panel's command search keeps working as before.");
                }
                return;
            }
            // Each name comes from ConsoleVerbs and must resolve through Find, since its usage
            // text and completion come from the Verb.
            foreach (var name in ConsoleVerbs)
            {
                // A command of the same name that some other code registered is left alone. One
                // whose description starts with "CysaRa" is ours from an earlier call, so it
                // is registered again.
                if (Commands != null && Commands.TryGetValue(name, out var already) && already != null && !(already.Description ?? "").StartsWith("CysaRa", StringComparison.Ordinal)) continue;

                var verb = Find(name);
                if (verb == null) continue;
                var help = verb.Usage;
                var options = OptionsFor(verb);
                new Terminal.ConsoleCommand(name, "CysaRa admin: " + help, args =>
                {
                    // ConsoleOn is checked at run time, because the settings can change after the
                    // command is registered.
                    if (!ConsoleOn) { args.Context?.AddString(Loc.T("admin_console_off")); return; }
                    // Marks the run as ours, so when FromTerminal sees the same line it passes it
                    // through instead of running it twice.
                    _inside++;
                    try { Execute(args.FullLine, Source.Console); }
                    finally { _inside--; }
                }, false, false, false, false, false, false, options, true, false, false);
            }
        }

        // The option list F5 shows when an argument is typed.
        private static Terminal.ConsoleOptionsFetcher OptionsFor(Verb verb)
        {
            // Only the first argument gets completion, capped at 200 entries and built with an
            // empty previous word.
            if (verb.Args.Length == 0) return null;
            var first = verb.Args[0];
            return () => Candidates(first, "").Take(200).ToList();
        }

        internal static IEnumerable<string> Candidates(Arg kind, string before)
        {
            // before is the word typed just ahead; for a place, "location" lists location names
            // and "portal" lists nothing.
            switch (kind)
            {
                case Arg.Prefab: return PrefabNames();
                case Arg.Player: return new[] { "me", "all" }.Concat(PlayerNames());
                case Arg.Place:
                    if (string.Equals(before, "location", StringComparison.OrdinalIgnoreCase)) return LocationNames();
                    if (string.Equals(before, "portal", StringComparison.OrdinalIgnoreCase)) return new string[0];
                    return Places.Where(p => p != "all").Concat(PlayerNames());
                case Arg.Weather: return new[] { "reset" }.Concat(AdminPanel.WeatherNames());
                case Arg.Time: return Times;
                case Arg.Level: return new[] { "0*", "1*", "2*", "3*", "4*", "5*" };
                case Arg.Alias: return AllAliases.Select(pair => pair.Key);
                case Arg.Text: return new[] { "all" };
                case Arg.Number: return new[] { "10", "30", "50", "100" };
                default: return new string[0];
            }
        }

        // Every prefab name, rebuilt only when the prefab count changes.
        internal static List<string> PrefabNames()
        {
            var scene = ZNetScene.instance;
            // Outside a loaded scene this is an empty list and the cache is left as it was.
            if (scene == null || scene.m_prefabs == null) return new List<string>();
            if (_prefabNames == null || _prefabCount != scene.m_prefabs.Count)
            {
                _prefabCount = scene.m_prefabs.Count;
                // Null prefabs are skipped and duplicate names are merged before a
                // case-insensitive sort.
                _prefabNames = scene.m_prefabs.Where(p => p != null).Select(p => p.name).Distinct().OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
            }
            return _prefabNames;
        }

        internal static IEnumerable<string> PlayerNames()
        {
            var net = ZNet.instance;
            if (net == null) return new string[0];
            // Empty names and duplicates are removed; any exception from the player list gives an
            // empty result.
            try { return net.GetPlayerList().Select(p => p.m_name).Where(n => !string.IsNullOrEmpty(n)).Distinct().ToList(); }
            catch (Exception) { return new string[0]; }
        }

        internal static IEnumerable<string> LocationNames()
        {
            var zones = ZoneSystem.instance;
            if (zones == null || zones.m_locations == null) return new string[0];
            var names = new List<string>();
            foreach (var location in zones.m_locations)
            {
                // Disabled locations are never offered. When reading the prefab name throws or
                // gives nothing, m_prefabName is used instead.
                if (location == null || !location.m_enable) continue;
                var name = "";
                try { name = location.m_prefab.Name; }
                catch (Exception) { name = ""; }
                if (string.IsNullOrEmpty(name)) name = location.m_prefabName ?? "";
                if (name.Length > 0) names.Add(name);
            }
            return names.Distinct().OrderBy(n => n, StringComparer.OrdinalIgnoreCase);
        }

        internal static void Tick()
        {
            // Called once per frame. The palette key is ignored while text is being typed or
            // before a local player exists.
            JoinTick();
            MapTick();
            MapWatch();
            if (Plugin.CommandPaletteKey != null && Player.m_localPlayer != null && !KeyActions.Typing() && Shortcuts.Down(Plugin.CommandPaletteKey.Value)) AdminPanel.OpenPalette();
        }

        // Join commands: run once, a few seconds after this world's local player exists.
        private static void JoinTick()
        {
            var net = ZNet.instance;
            // A new ZNet means a new session, so the join lines may run once more.
            if (net != _joinNet)
            {
                _joinNet = net;
                _joinDone = false;
                _joinAt = -1f;
            }
            if (net == null || _joinDone || Player.m_localPlayer == null) return;
            var lines = Plugin.AdminCommandsOnJoin != null ? (Plugin.AdminCommandsOnJoin.Value ?? "").Trim() : "";
            // An empty setting finishes the session's join work at once.
            if (lines.Length == 0) { _joinDone = true; return; }
            // The first frame with a player only arms a five-second delay measured in Time.time.
            if (_joinAt < 0f) { _joinAt = Time.time + 5f; return; }
            if (Time.time < _joinAt) return;
            // Marked done before the permission check, so a refusal is logged once and not every
            // frame.
            _joinDone = true;
            if (!AdminPanel.AdminAvailable || !LocalDevOn)
            {
                Plugin.Log.LogInfo("Admin commands on join has something in it, but you're not an admin here with Admin devcommands on, so it was not run.");
                return;
            }
            // Source.Join sends the results to the HUD and the log, not the console.
            Execute(lines, Source.Join);
        }

        private static void MapTick()
        {
            var map = Minimap.instance;
            // Only the big map counts; the minimap never shows the label.
            var open = map != null && Minimap.IsOpen() && map.m_largeRoot != null && map.m_largeRoot.activeInHierarchy;
            // The admin label wins when both settings are on, since everyone requires admin to be
            // false.
            var admin = open && AdminPanel.AdminAvailable && Plugin.MapCursorCoordinates != null && Plugin.MapCursorCoordinates.Value;
            var everyone = open && !admin && Plugin.MapCoordinatesForPlayers != null && Plugin.MapCoordinatesForPlayers.Value && Player.m_localPlayer != null;
            if (!(admin || everyone) && _mapLabel != null) _mapLabel.SetActive(false);
            if (!(admin || everyone) || MapPoint == null) return;

            Vector3 world;
            // A projection that throws leaves the label as it was for this frame.
            try { world = MapPoint(map, Input.mousePosition); }
            catch (Exception) { return; }
            ShowMapLabel(map, world, everyone);
        }

        // The coordinates under the cursor, on the big map only.
        private static void ShowMapLabel(Minimap map, Vector3 at, bool everyone)
        {
            // Built once under the big map's root, bottom-centre and 64 px up, with raycasts off
            // so it never catches map clicks.
            if (_mapLabel == null || _mapText == null)
            {
                _mapLabel = new GameObject("CysaRaMapCoordinates", typeof(RectTransform));
                _mapLabel.transform.SetParent(map.m_largeRoot.transform, false);
                var rect = (RectTransform)_mapLabel.transform;
                rect.anchorMin = new Vector2(0.5f, 0f);
                rect.anchorMax = new Vector2(0.5f, 0f);
                rect.pivot = new Vector2(0.5f, 0f);
                rect.anchoredPosition = new Vector2(0f, 64f);
                rect.sizeDelta = new Vector2(900f, 30f);
                _mapText = _mapLabel.AddComponent<Text>();
                _mapText.font = AdminPanel.PanelFont;
                _mapText.fontSize = 18;
                _mapText.alignment = TextAnchor.MiddleCenter;
                _mapText.color = new Color32(234, 190, 99, 255);
                _mapText.raycastTarget = false;
                _mapLabel.AddComponent<Outline>().effectColor = new Color(0f, 0f, 0f, 0.8f);
            }
            if (!_mapLabel.activeSelf) _mapLabel.SetActive(true);

            var x = Mathf.RoundToInt(at.x);
            var z = Mathf.RoundToInt(at.z);
            // In the admin form the player's position stays zero, so the "you" and distance fields
            // never change it.
            var you = everyone ? Player.m_localPlayer.transform.position : Vector3.zero;
            var far = everyone ? Vector2.Distance(new Vector2(you.x, you.z), new Vector2(at.x, at.z)) : 0f;
            var whereX = Mathf.RoundToInt(you.x);
            var whereZ = Mathf.RoundToInt(you.z);
            var away = Mathf.RoundToInt(far);
            var now = Time.unscaledTime;
            // Text is rewritten only when a shown value changed or the one-second window ran out;
            // with nothing changing, the label is refreshed about once a second.
            if (_mapShownOn == _mapText && _mapEveryone == everyone && _mapAx == x && _mapAz == z && _mapMx == whereX && _mapMz == whereZ && _mapFar == away && now < _mapAgainAt && now >= _mapAgainAt - 1f) return;
            _mapShownOn = _mapText;
            _mapEveryone = everyone;
            _mapAx = x;
            _mapAz = z;
            _mapMx = whereX;
            _mapMz = whereZ;
            _mapFar = away;
            _mapAgainAt = now + 1f;
            if (everyone)
            {
                // Players see a localized biome name with their own position and the distance;
                // admins get the raw enum name.
                var kind = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(at) : Heightmap.Biome.None;
                var land = kind != Heightmap.Biome.None && Localization.instance != null ? LandName(kind) : "";
                _mapText.text = Loc.T("map_coords_player", Number(at.x), Number(at.z), land, Number(you.x), Number(you.z), Number(far));
                return;
            }
            var biome = WorldGenerator.instance != null ? BiomeWord(WorldGenerator.instance.GetBiome(at)) : "";
            _mapText.text = Loc.T("admin_map_coords", Number(at.x), Number(at.z), biome);
        }

        private static string BiomeWord(Heightmap.Biome kind)
        {
            // Enum names are cached per biome so the label does not build a new string each frame.
            if (!BiomeWords.TryGetValue(kind, out var word))
            {
                word = kind.ToString();
                BiomeWords[kind] = word;
            }
            return word;
        }

        private static string LandName(Heightmap.Biome kind)
        {
            if (!LandKeys.TryGetValue(kind, out var key))
            {
                // For example, Meadows gives "$biome_meadows". Only the key is cached;
                // localization runs on every call.
                key = "$biome_" + kind.ToString().ToLowerInvariant();
                LandKeys[kind] = key;
            }
            return Localization.instance.Localize(key);
        }

        internal static Dictionary<string, Terminal.ConsoleCommand> Commands
        {
            get
            {
                // Null when the field is missing or reading it throws, so every caller checks for
                // null.
                try { return CommandsField?.GetValue(null) as Dictionary<string, Terminal.ConsoleCommand>; }
                catch (Exception) { return null; }
            }
        }

        internal static IReadOnlyList<string> Recent { get { return Said; } }

        internal static bool DevOn { get { return Plugin.AdminDevcommands != null && Plugin.AdminDevcommands.Value; } }

        internal static bool ConsoleAside { get { return StepAside.IsAside(ConsoleKey); } }
        /// <summary>
        /// The host always gets the console, others need both Admin devcommands and console
        /// commands on, and the StepAside hand-off overrides both.
        /// </summary>
        internal static bool ConsoleOn { get { return (HostWorld || (DevOn && Plugin.AdminConsoleCommands != null && Plugin.AdminConsoleCommands.Value)) && !ConsoleAside; } }

        /// <summary>
        /// Also true with no ZNet at all, as in the main menu; a dedicated server never counts, and
        /// AdminLock must allow the local player.
        /// </summary>
        internal static bool HostHere { get { return (ZNet.instance == null || (ZNet.instance.IsServer() && !ZNet.instance.IsDedicated())) && AdminLock.LocalAllowed(); } }

        /// <summary>
        /// HostHere narrowed to a loaded world.
        /// </summary>
        internal static bool HostWorld { get { return ZNet.instance != null && HostHere; } }

        /// <summary>
        /// Either Admin devcommands is on or this is the host, who needs no setting.
        /// </summary>
        internal static bool LocalDevOn { get { return DevOn || HostHere; } }

        private static bool Typed()
        {
            return Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus());
        }

        // The host's own typed cheat command turns the game's devcommands on.
        internal static bool HostCheats(Terminal terminal, bool clicked = false)
        {
            // A click from the panel skips the typed check; otherwise only typed input turns
            // cheats on, and only once, since an active cheat flag returns false.
            if (Terminal.m_cheat || !HostWorld || (!clicked && !Typed())) return false;
            Terminal.m_cheat = true;
            Plugin.Log.LogInfo("You're the host of this world, so CysaRa turned the game's devcommands on for you when you used a cheat command.");
            var open = terminal ?? Console.instance;
            // The game's command list is refreshed so the newly unlocked cheat commands show; a
            // failure only logs a warning.
            if (open != null && RefreshCommandList != null)
                try { RefreshCommandList(open); }
                catch (Exception problem) { Plugin.Log.LogWarning("Could not refresh the console command list: " + problem.Message); }
            return true;
        }

        internal static bool IsCheatWord(string word)
        {
            // Lowercased first, because the game's command table uses lowercase keys.
            if (Commands != null && Commands.TryGetValue((word ?? "").ToLowerInvariant(), out var c) && c != null) return c.IsCheat;
            return false;
        }

        internal static bool NeedsConfirm(string word)
        {
            // Confirmation is needed only for a cheat command other than confirmcheats, with
            // KeepAchievements off and nothing cheated yet. If the achievements check throws, no
            // confirmation is asked.
            if (!IsCheatWord(word) || string.Equals(word, "confirmcheats", StringComparison.OrdinalIgnoreCase) || KeepAchievements.On) return false;
            try { return !Achievements.IsCheatedAtAll(); }
            catch (Exception) { return false; }
        }

        private static string AliasPath { get { return System.IO.Path.Combine(Paths.ConfigPath, AliasFileName); } }

        internal static Verb Find(string word)
        {
            var wanted = (word ?? "").Trim();
            // Linear scan over the small verb table, ignoring case and outer spaces.
            foreach (var verb in Verbs) if (string.Equals(verb.Name, wanted, StringComparison.OrdinalIgnoreCase)) return verb;
            return null;
        }

        internal static bool Ready(out string why)
        {
            // On refusal, why holds the localized reason the caller shows.
            why = null;
            if (!AdminPanel.AdminAvailable) { why = Loc.T("admin_not_admin"); return false; }
            if (!LocalDevOn) { why = Loc.T("admin_dev_off"); return false; }
            return true;
        }

        /// <summary>
        /// The setting may list verbs split by commas, semicolons or spaces; "spawn, kill" turns
        /// both off, and an empty word is never off.
        /// </summary>
        internal static bool TurnedOff(string word) { var off = Plugin.AdminCommandsOff == null ? "" : (Plugin.AdminCommandsOff.Value ?? ""); var wanted = (word ?? "").Trim(); return wanted.Length > 0 && off.Split(',', ';', ' ').Any(s => string.Equals(s.Trim(), wanted, StringComparison.OrdinalIgnoreCase)); }

        internal static void Execute(string line, Source source)
        {
            Execute(line, source, 0);
        }

        private static void Execute(string line, Source source, int depth)
        {
            // Stops a loop of aliases; see MaxDepth.
            if (depth > MaxDepth) { Tell(Loc.T("admin_alias_loop"), source); return; }
            foreach (var part in Parts(line))
            {
                var words = Words(part);
                // Blank parts were already dropped by Parts; a part that is only empty quotes
                // still gives no words here.
                if (words.Count == 0) continue;
                var word = words[0].ToLowerInvariant();
                var alias = AliasOf(word);
                if (alias != null)
                {
                    // A refused alias ends the whole line, including any parts after it.
                    if (!Ready(out var refused)) { Tell(refused, source); return; }
                    // The expanded text can hold several parts and further aliases, so it goes
                    // back through Execute one level deeper.
                    Execute(Expand(alias, words), source, depth + 1);
                    continue;
                }
                RunOne(part.Trim(), words, word, source);
            }
        }

        private static void RunOne(string line, List<string> words, string word, Source source)
        {
            var verb = Find(word);
            // From the panel without LocalDevOn, the classic verbs fall through to RunClassic
            // below, except a heal aimed at someone.
            if (verb != null && !LocalDevOn && source == Source.Panel && Array.IndexOf(ClassicWords, word) >= 0 && !(word == "heal" && words.Count >= 2)) verb = null;
            if (verb == null)
            {
                // A word we do not run: typed lines go to the game's terminal, other sources to
                // the panel's classic runner.
                if (source == Source.Console) RunInTerminal(line); else AdminPanel.RunClassic(line, source);
                return;
            }
            if (!Ready(out var refused)) { Tell(refused, source); return; }
            if (TurnedOff(word)) { Tell(Loc.T("admin_cmd_turned_off", word), source); return; }
            string echo;
            // An exception becomes a localized failure message and a warning, so one bad part does
            // not stop the parts after it.
            try { echo = RunVerb(verb, line, words, source); }
            catch (Exception problem) { Plugin.Log.LogWarning("Admin command " + line + " failed: " + problem); echo = Loc.T("admin_cmd_failed", word, problem.Message); }
            // Verbs return null when there is nothing to say, such as no local player.
            if (echo != null) Tell(echo, source);
        }

        // Through the game's own Terminal.TryRunCommand, so every console command runs exactly as
        // it does when typed.
        internal static void RunInTerminal(string line)
        {
            // Without a console instance the line is dropped silently.
            if (Console.instance == null) return;
            // Raised around the call so FromTerminal passes this line straight to the game.
            _inside++;
            try { Console.instance.TryRunCommand(line, silentFail: false); }
            finally { _inside--; }
        }

        private static string RunVerb(Verb verb, string line, List<string> words, Source source)
        {
            var player = Player.m_localPlayer;
            switch (verb.Name)
            {
                case "god":
                    // The four toggles flip state on the local player, note the line for the
                    // server audit, and report the new state read back from the player.
                    if (player == null) return null;
                    player.SetGodMode(!player.InGodMode());
                    Record(line, "");
                    return Mode("admin_mode_god", player.InGodMode());
                case "ghost":
                    if (player == null) return null;
                    player.SetGhostMode(!player.InGhostMode());
                    Record(line, "");
                    return Mode("admin_mode_ghost", player.InGhostMode());
                case "fly":
                    if (player == null) return null;
                    player.ToggleDebugFly();
                    Record(line, "");
                    return Mode("admin_mode_fly", player.IsDebugFlying());
                case "nocost":
                    if (player == null) return null;
                    player.ToggleNoPlacementCost();
                    Record(line, "");
                    return Mode("admin_mode_nocost", player.NoCostCheat());
                case "heal":
                    // No target, "me" or the player's own name heals here; any other target goes
                    // to the server.
                    if (words.Count < 2 || Me(words[1]))
                    {
                        var healed = HealHere(player);
                        Record(line, healed);
                        return healed;
                    }
                    return Send(line);
                case "kill":
                    return Kill(line, words);
                case "spawn":
                    return SpawnVerb(line, words);
                case "tp":
                    return Teleport(line, words);
                case "goto":
                    return Goto(line, words);
                case "where":
                case "settime":
                case "broadcast":
                    // "where" may have no argument and lists everyone; settime and broadcast need
                    // one.
                    if (words.Count < 2 && verb.Name != "where") return Usage(verb);
                    return Send(line);
                case "weather":
                    return Weather(line, words);
                case "pos":
                    return Pos();
                case "alias":
                    return AliasVerb(line, words);
                case "unalias":
                    return Unalias(words);
                default:
                    return Usage(verb);
            }
        }

        internal static string Usage(Verb verb)
        {
            return Loc.T("admin_usage", verb.Usage, verb.About);
        }

        private static string Mode(string key, bool on)
        {
            // For example "God mode" with "on"; the word for each state comes from the panel's
            // localization keys.
            return Loc.T("admin_mode_now", Loc.T(key), Loc.T(on ? "panel_on" : "panel_off"));
        }

        private static bool Me(string word)
        {
            // "me" in any case, or the local player's own name.
            if (string.Equals(word, "me", StringComparison.OrdinalIgnoreCase)) return true;
            var player = Player.m_localPlayer;
            return player != null && string.Equals(word, player.GetPlayerName(), StringComparison.OrdinalIgnoreCase);
        }

        // Heals the player and the tamed creatures and companions close by.
        private static string HealHere(Player player)
        {
            if (player == null) return null;
            // Health, stamina and eitr are all filled to their maximum.
            player.Heal(player.GetMaxHealth(), true);
            player.AddStamina(player.GetMaxStamina());
            player.AddEitr(player.GetMaxEitr());
            var farmhands = 0;
            foreach (var creature in Character.GetAllCharacters())
            {
                if (creature == null || creature == player || creature.IsPlayer() || creature.IsDead()) continue;
                // Only tamed creatures or members of the companion group within 30 m are healed;
                // players other than you are skipped here.
                if (!creature.IsTamed() && !(creature.m_group == "CysaRaCompanion")) continue;
                if (Vector3.Distance(creature.transform.position, player.transform.position) > 30f) continue;
                creature.Heal(creature.GetMaxHealth(), true);
                farmhands++;
            }
            // The count picks between the plain and the "with n" message.
            return farmhands <= 0 ? Loc.T("admin_healed") : Loc.T("admin_healed_with", farmhands);
        }

        private static string Kill(string line, List<string> words)
        {
            var player = Player.m_localPlayer;
            if (player == null) return null;
            var radius = 30f;
            // Radius defaults to 30; a non-number gives the usage text, and the value is clamped
            // to 1..1000.
            if (words.Count >= 2 && !float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out radius)) return Usage(Find("kill"));
            radius = Mathf.Clamp(radius, 1f, 1000f);
            var killed = 0;
            foreach (var creature in Character.GetAllCharacters().ToList())
            {
                if (creature == null || creature.IsPlayer() || creature.IsDead()) continue;
                // Tamed creatures, companions and protected village and lodge folk are skipped.
                if (creature.IsTamed()) continue;
                if (creature.m_group == "CysaRaCompanion") continue;
                if (Vector3.Distance(creature.transform.position, player.transform.position) > radius) continue;
                if (Protected(creature)) continue;
                // A hit of 1e10 damage is dealt rather than removing the object.
                creature.Damage(new HitData(1e10f));
                killed++;
            }
            var echo = Loc.T("admin_killed", killed, Mathf.RoundToInt(radius));
            Record(line, echo);
            return echo;
        }

        // Lodge folk and villagers are never killed.
        private static bool Protected(Character creature)
        {
            // Prefab names mark village folk directly. Otherwise any of the lodge or village ZDO
            // keys being set marks the creature as protected.
            var name = Utils.GetPrefabName(creature.gameObject) ?? "";
            if (name.StartsWith("MPL_", StringComparison.Ordinal) || name.StartsWith("MP_Villager", StringComparison.Ordinal) || name == "MP_VillageTrader") return true;
            var view = creature.GetComponent<ZNetView>();
            var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null) return false;
            if (zdo.GetString(LodgeKeys[0], "").Length > 0 || zdo.GetInt(LodgeKeys[1], 0) != 0 || zdo.GetVec3(LodgeKeys[2], Vector3.zero) != Vector3.zero) return true;
            return zdo.GetVec3("MP_VillageHome", Vector3.zero) != Vector3.zero || zdo.GetString("MP_VillagerName", "").Length > 0;
        }

        private static string SpawnVerb(string line, List<string> words)
        {
            if (words.Count < 2) return Usage(Find("spawn"));
            var prefab = FindPrefab(words[1]);
            if (prefab == null) return Loc.T("admin_no_prefab", words[1]);
            var count = 1;
            // Amount and level are optional, but a word that is present and fails to parse gives
            // the usage text.
            if (words.Count >= 3 && !int.TryParse(words[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out count)) return Usage(Find("spawn"));
            var level = 1;
            if (words.Count >= 4 && !ParseLevel(words[3], out level)) return Usage(Find("spawn"));
            var made = Spawn(prefab, count, level, false, 0, 0);
            // The message shows stars, one less than the level; level 3 prints as two stars.
            var echo = Loc.T("admin_spawned", made, prefab.name, level - 1);
            Record(line, echo);
            return echo;
        }

        // "2*" means two stars, which is level three.
        internal static bool ParseLevel(string word, out int level)
        {
            // Worked cases: "2*" gives 3, "0*" gives 1, "-3*" clamps to 1, "5" gives 5 and "150"
            // clamps to 100. Anything non-numeric fails and leaves level at 1.
            level = 1;
            var text = (word ?? "").Trim();
            if (text.EndsWith("*", StringComparison.Ordinal))
            {
                if (!int.TryParse(text.Substring(0, text.Length - 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var stars)) return false;
                level = Mathf.Clamp(stars + 1, 1, MaxLevel);
                return true;
            }
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var plain)) return false;
            level = Mathf.Clamp(plain, 1, MaxLevel);
            return true;
        }

        // Exact name first, then any case, then the one prefab whose name contains it.
        internal static GameObject FindPrefab(string name)
        {
            var scene = ZNetScene.instance;
            if (scene == null || string.IsNullOrEmpty(name)) return null;
            // Exact match through the scene lookup first; a case-insensitive equal name returns at
            // once.
            var exact = scene.GetPrefab(name);
            if (exact != null) return exact;
            GameObject only = null;
            var found = 0;
            foreach (var prefab in scene.m_prefabs)
            {
                if (prefab == null) continue;
                if (string.Equals(prefab.name, name, StringComparison.OrdinalIgnoreCase)) return prefab;
                if (prefab.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    only = prefab;
                    found++;
                }
            }
            // A substring shared by two or more prefabs gives null, so "rol" finds nothing if two
            // names contain it.
            return found == 1 ? only : null;
        }

        internal static int Spawn(GameObject prefab, int count, int level, bool tamed, int trait, int rarity = 0)
        {
            var player = Player.m_localPlayer;
            if (player == null || prefab == null) return 0;
            // The clamps repeat ParseLevel's so panel callers passing raw numbers stay in range.
            count = Mathf.Clamp(count, 1, MaxSpawn);
            level = Mathf.Clamp(level, 1, MaxLevel);
            // Whether spawns declare the cheat is decided once, before the loop.
            var declare = !GameAccess.CheatChecksBypassed && !KeepAchievements.On;
            var made = 0;
            for (var i = 0; i < count; i++)
            {
                // Scatter radius grows with the amount: one spawn sits exactly on the spot, 10
                // spread over 0.7 m, and 175 or more reach the 4 m cap.
                var spot = UnityEngine.Random.insideUnitSphere * (count == 1 ? 0f : Mathf.Min(0.5f + count * 0.02f, 4f));
                // Kept non-negative, so nothing starts below the spawn point.
                spot.y = Mathf.Abs(spot.y);
                // Two metres ahead of the player and one metre up, plus the scatter.
                var creature = BossOrigin.Raise(prefab, player.transform.position + player.transform.forward * 2f + Vector3.up + spot, Quaternion.identity);
                made++;
                var view = creature.GetComponent<ZNetView>();
                if (view != null && view.IsValid()) GameAccess.MarkCheated(view.GetZDO(), declare);
                var item = creature.GetComponent<ItemDrop>();
                // Called for every spawned object, item or not, with the same declare flag.
                ItemDrop.OnCreateNew(creature, declare);
                if (item != null)
                {
                    // Item quality follows the level but never exceeds the item's own maximum
                    // quality.
                    if (level > 1) item.SetQuality(Mathf.Clamp(level, 1, Mathf.Max(1, item.m_itemData.m_shared.m_maxQuality)));
                    item.m_itemData.m_durability = item.m_itemData.GetMaxDurability();
                    if (rarity > 0 && LootRarity.On) LootRarity.Give(item.m_itemData, rarity);
                    SaveDrop?.Invoke(item);
                }
                var character = creature.GetComponent<Character>();
                if (character == null) continue;
                if (level > 1) character.SetLevel(level);
                if (tamed)
                {
                    var ai = creature.GetComponent<MonsterAI>();
                    if (ai != null) ai.MakeTame();
                    else character.SetTamed(true);
                }
                // A trait is stored clamped to 0..20 with its extra flag cleared, then the trait
                // code adjusts health and starts watching the character.
                if (trait > 0 && view != null && view.IsValid())
                {
                    view.GetZDO().Set("MP_Affix", Mathf.Clamp(trait, 0, 20));
                    view.GetZDO().Set("MP_AffixMore", 0);
                    TraitPowers.Rehealth(character);
                    TraitWatch.Note(character);
                }
            }
            // Noted once per call, whatever the amount.
            Remember(prefab.name);
            return made;
        }

        // Newest first, capped.
        internal static IReadOnlyList<string> RecentlySpawned { get { return Spawned; } }
        internal static void Remember(string prefab)
        {
            // Moved to the front if already listed, then trimmed to 30.
            Spawned.Remove(prefab);
            Spawned.Insert(0, prefab);
            if (Spawned.Count > 30) Spawned.RemoveAt(Spawned.Count - 1);
        }

        private static string Teleport(string line, List<string> words)
        {
            // Needs both a who and a where: "tp Bob me" has three words.
            if (words.Count < 3) return Usage(Find("tp"));
            var target = words.Skip(2).ToList();
            // A lone "me" target becomes the caller's own coordinates, so the server can find the
            // spot without knowing who "me" was.
            if (target.Count == 1 && Me(target[0]))
            {
                var player = Player.m_localPlayer;
                if (player == null) return null;
                var here = player.transform.position;
                target = new List<string> { Number(here.x), Number(here.z), Number(here.y) };
            }
            // Moving yourself to plain coordinates needs no server trip.
            if (Me(words[1]) && Coordinates(target, 0, out var spot, out var haveY)) return TeleportSelf(line, spot, haveY);
            // Everything else is rebuilt with quoting and sent, so names with spaces survive Words
            // on the server.
            return Send(Join(new List<string> { "tp", words[1] }.Concat(target)));
        }

        private static string Goto(string line, List<string> words)
        {
            if (words.Count < 2) return Usage(Find("goto"));
            var target = words.Skip(1).ToList();
            // Coordinates move you here; any other target goes out as "tp me ..." to the server.
            if (Coordinates(target, 0, out var spot, out var haveY)) return TeleportSelf(line, spot, haveY);
            return Send(Join(new List<string> { "tp", "me" }.Concat(target)));
        }

        // "x z" or "x z y".
        internal static bool Coordinates(List<string> words, int start, out Vector3 spot, out bool haveY)
        {
            spot = Vector3.zero;
            haveY = false;
            // Only two or three words from start are accepted. A trailing comma on x or z is
            // dropped, so "100, 200" works, and the optional third word is the height.
            if (words.Count - start < 2 || words.Count - start > 3) return false;
            if (!float.TryParse(words[start].TrimEnd(','), NumberStyles.Float, CultureInfo.InvariantCulture, out var x) || !float.TryParse(words[start + 1].TrimEnd(','), NumberStyles.Float, CultureInfo.InvariantCulture, out var z)) return false;
            var y = 0f;
            if (words.Count - start == 3)
            {
                if (!float.TryParse(words[start + 2], NumberStyles.Float, CultureInfo.InvariantCulture, out y)) return false;
                haveY = true;
            }
            spot = new Vector3(x, y, z);
            return true;
        }

        // Without a height, the ground or the water surface, whichever is higher.
        internal static Vector3 Ground(Vector3 spot, bool haveY)
        {
            // A given height is used exactly as given.
            if (haveY) return spot;
            var height = 30f;
            try { if (WorldGenerator.instance != null) height = WorldGenerator.instance.GetHeight(spot.x, spot.z); }
            catch (Exception) { height = 30f; }
            var water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            // Ground 40 with water 30 gives y 41.5. Without a world generator the ground counts as
            // 30, and a failed height read also falls back to 30.
            spot.y = Mathf.Max(height, water) + 1.5f;
            return spot;
        }

        private static string TeleportSelf(string line, Vector3 spot, bool haveY)
        {
            var player = Player.m_localPlayer;
            if (player == null) return null;
            var to = Ground(spot, haveY);
            player.TeleportTo(to, player.transform.rotation, true);
            var echo = Loc.T("admin_tp_you", Mathf.RoundToInt(to.x), Mathf.RoundToInt(to.z));
            Record(line, echo);
            return echo;
        }

        private static string Weather(string line, List<string> words)
        {
            if (words.Count < 2) return Usage(Find("weather"));
            // "all" may follow the name anywhere after it, as in "weather Rain all".
            var all = words.Skip(2).Any(w => string.Equals(w, "all", StringComparison.OrdinalIgnoreCase));
            var name = WeatherName(words[1]);
            if (name == null) return Loc.T("admin_no_weather", words[1]);
            // A reset for everyone goes out as the word "reset", which the server's WeatherName
            // turns back into "".
            if (all) return Send("weather " + Quote(name.Length == 0 ? "reset" : name) + " all");
            if (EnvMan.instance == null) return null;
            // Without "all", only this machine's weather override changes.
            EnvMan.instance.m_debugEnv = name;
            var echo = name.Length == 0 ? Loc.T("panel_weather_released") : Loc.T("panel_weather_set", name);
            Record(line, echo);
            return echo;
        }

        // "" for reset, null for an unknown name.
        internal static string WeatherName(string word)
        {
            var wanted = (word ?? "").Trim();
            // "reset" and "normal" both give "". A known name is returned in its listed casing,
            // whatever casing was typed.
            if (string.Equals(wanted, "reset", StringComparison.OrdinalIgnoreCase) || string.Equals(wanted, "normal", StringComparison.OrdinalIgnoreCase)) return "";
            foreach (var name in AdminPanel.WeatherNames()) if (string.Equals(name, wanted, StringComparison.OrdinalIgnoreCase)) return name;
            return null;
        }

        private static string Pos()
        {
            var player = Player.m_localPlayer;
            if (player == null) return null;
            var here = player.transform.position;
            var text = Number(here.x) + " " + Number(here.z) + " " + Number(here.y);
            // The "x z y" text is copied to the clipboard, the same order Coordinates reads back.
            GUIUtility.systemCopyBuffer = text;
            var biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(here).ToString() : "";
            return Loc.T("admin_pos", text, biome);
        }

        internal static string Number(float value)
        {
            // Rounded to whole metres with invariant digits, so the text parses again as
            // coordinates.
            return Mathf.RoundToInt(value).ToString(CultureInfo.InvariantCulture);
        }

        // ----- aliases -----

        private static Dictionary<string, string> Aliases
        {
            get
            {
                // Loaded on first use; a failed read leaves an empty set, which a later save then
                // writes out.
                if (_aliases == null) _aliases = LoadAliases();
                return _aliases;
            }
        }

        /// <summary>
        /// Sorted without case; SaveAliases writes in this order too.
        /// </summary>
        internal static IEnumerable<KeyValuePair<string, string>> AllAliases { get { return Aliases.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase); } }

        internal static string AliasOf(string word)
        {
            return Aliases.TryGetValue(word ?? "", out var text) ? text : null;
        }

        private static Dictionary<string, string> LoadAliases()
        {
            var aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (File.Exists(AliasPath))
                {
                    foreach (var line in File.ReadAllLines(AliasPath, Encoding.UTF8))
                    {
                        var tab = line.IndexOf('\t');
                        // Lines with no tab, or a tab at the start, are skipped. A later line with
                        // the same name, in any case, replaces an earlier one.
                        if (tab <= 0) continue;
                        var name = line.Substring(0, tab).Trim();
                        var text = line.Substring(tab + 1).Trim();
                        if (ValidAliasName(name) && text.Length > 0) aliases[name] = text;
                    }
                }
            }
            catch (Exception problem) { Plugin.Log.LogWarning("Could not read cysara-aliases.txt: " + problem.Message); }
            return aliases;
        }

        private static void SaveAliases()
        {
            // The whole file is rewritten on every change, UTF-8 without a byte order mark; a
            // failure only logs.
            try { File.WriteAllLines(AliasPath, AllAliases.Select(pair => pair.Key + "\t" + pair.Value).ToArray(), new UTF8Encoding(false)); }
            catch (Exception problem) { Plugin.Log.LogWarning("Could not write cysara-aliases.txt: " + problem.Message); }
        }

        internal static bool ValidAliasName(string name)
        {
            // One to 32 characters, each a letter, a digit, '_' or '-'.
            if (string.IsNullOrEmpty(name) || name.Length > 32) return false;
            return name.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '-');
        }

        internal static string SetAlias(string name, string text)
        {
            // Names are stored lowercase. One pair of outer quotes around the command is removed.
            var key = (name ?? "").Trim().ToLowerInvariant();
            var value = (text ?? "").Trim();
            if (value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"') value = value.Substring(1, value.Length - 2).Trim();
            if (!ValidAliasName(key)) return Loc.T("admin_alias_bad_name", name);
            // A name our verbs or the game's commands already use is refused, since aliases are
            // looked up before verbs in Execute.
            if (Find(key) != null || (Commands != null && Commands.ContainsKey(key))) return Loc.T("admin_alias_taken", key);
            if (value.Length == 0) return Loc.T("admin_alias_empty");
            Aliases[key] = value;
            SaveAliases();
            return Loc.T("admin_alias_saved", key, value);
        }

        internal static string RemoveAlias(string name)
        {
            var key = (name ?? "").Trim();
            // The dictionary ignores case, so removal works whatever casing was typed.
            if (!Aliases.Remove(key)) return Loc.T("admin_alias_none", key);
            SaveAliases();
            return Loc.T("admin_alias_removed", key);
        }

        private static string AliasVerb(string line, List<string> words)
        {
            // No arguments lists every name, one argument shows that alias, and more sets it.
            if (words.Count == 1)
            {
                if (Aliases.Count == 0) return Loc.T("admin_alias_list_empty");
                return Loc.T("admin_alias_list", string.Join(", ", AllAliases.Select(pair => pair.Key).ToArray()));
            }
            if (words.Count == 2)
            {
                var text = AliasOf(words[1]);
                return text != null ? Loc.T("admin_alias_is", words[1], text) : Loc.T("admin_alias_none", words[1]);
            }
            // After keeps the raw text with its quotes. For example, alias h "heal all; pos"
            // stores heal all; pos as one alias, because Parts did not split inside the quotes.
            return SetAlias(words[1], After(line, 2));
        }

        private static string Unalias(List<string> words)
        {
            if (words.Count < 2) return Usage(Find("unalias"));
            return RemoveAlias(words[1]);
        }

        // $$ is every argument, $1..$9 one each; without either the arguments go on the end.
        internal static string Expand(string alias, List<string> words)
        {
            // Each argument is re-quoted, so a name with spaces stays one word when the expansion
            // is split again.
            var rest = words.Skip(1).ToList();
            var joined = string.Join(" ", rest.Select(Quote).ToArray());
            var used = false;
            var text = alias;
            if (text.Contains("$$"))
            {
                // "$$" is replaced before the numbered marks.
                text = text.Replace("$$", joined);
                used = true;
            }
            for (var n = 9; n >= 1; n--)
            {
                var mark = "$" + n.ToString(CultureInfo.InvariantCulture);
                if (!text.Contains(mark)) continue;
                // A mark with no matching argument becomes empty. Alias "tp $1 spawn" with "Bob"
                // gives "tp Bob spawn", and with no argument gives "tp  spawn".
                text = text.Replace(mark, n <= rest.Count ? Quote(rest[n - 1]) : "");
                used = true;
            }
            // With no marks, arguments go on the end: alias "spawn Troll" called with 5 becomes
            // "spawn Troll 5".
            if (!used && rest.Count > 0) text = text + " " + joined;
            return text;
        }

        // The line after its first words, quotes kept.
        internal static string After(string line, int skip)
        {
            var text = (line ?? "").TrimStart();
            // Each step removes one word, keeping a quoted group together, so spaces and quotes
            // inside the remaining text are kept as typed.
            for (var i = 0; i < skip; i++) text = SkipWord(text);
            return text.Trim();
        }

        private static string SkipWord(string text)
        {
            var at = 0;
            var quoted = false;
            while (at < text.Length && char.IsWhiteSpace(text[at])) at++;
            // Quotes only switch the state; the scan stops at the first space outside quotes.
            for (; at < text.Length; at++)
            {
                var c = text[at];
                if (c == '"') quoted = !quoted;
                else if (!quoted && char.IsWhiteSpace(c)) break;
            }
            return text.Substring(at).TrimStart();
        }

        internal static List<string> Words(string line)
        {
            var words = new List<string>();
            var word = new StringBuilder();
            var quoted = false;
            var have = false;
            var text = line ?? "";
            // Quotes group words and are removed. `tp "Old Bob" me` gives tp, Old Bob, me, and ""
            // alone still makes an empty word.
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                if (c == '"')
                {
                    quoted = !quoted;
                    have = true;
                }
                else if (!quoted && char.IsWhiteSpace(c))
                {
                    if (!have) continue;
                    words.Add(word.ToString());
                    word.Length = 0;
                    have = false;
                }
                else
                {
                    word.Append(c);
                    have = true;
                }
            }
            if (have) words.Add(word.ToString());
            return words;
        }

        // A line split at semicolons outside quotes.
        internal static List<string> Parts(string line)
        {
            var parts = new List<string>();
            var part = new StringBuilder();
            var quoted = false;
            var text = line ?? "";
            // Quote characters stay in each part, so Words can group them later; blank parts are
            // dropped at the end.
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                if (c == '"') quoted = !quoted;
                if (c == ';' && !quoted)
                {
                    parts.Add(part.ToString());
                    part.Length = 0;
                }
                else part.Append(c);
            }
            parts.Add(part.ToString());
            return parts.Where(p => p.Trim().Length > 0).ToList();
        }

        internal static string Quote(string word)
        {
            var text = word ?? "";
            // Plain words come back unchanged. Empty words and words with spaces or semicolons are
            // wrapped in quotes after their own quotes are removed, so "" becomes a pair of
            // quotes.
            if (text.Length != 0 && !text.Any(char.IsWhiteSpace) && !text.Contains(";")) return text;
            return "\"" + text.Replace("\"", "") + "\"";
        }

        internal static string Join(IEnumerable<string> words)
        {
            return string.Join(" ", words.Select(Quote).ToArray());
        }

        internal static void Tell(string text, Source source)
        {
            // Empty text is dropped. Otherwise the text goes to Recent, the log, the console when
            // typed there, the top-left HUD and the panel.
            if (string.IsNullOrEmpty(text)) return;
            Said.Insert(0, text);
            if (Said.Count > 6) Said.RemoveAt(Said.Count - 1);
            Plugin.Log.LogInfo("Admin commands: " + text);
            if (source == Source.Console && Console.instance != null)
                foreach (var line in text.Split('\n')) Console.instance.AddString(line);
            var player = Player.m_localPlayer;
            if (player != null) player.Message(MessageHud.MessageType.TopLeft, text, 0, null, false);
            AdminPanel.CommandSaid();
        }

        // ----- command file -----

        // Runs the lines of a server's command file and writes each result beside the world.
        internal static void FileLines(string bare, string text)
        {
            // bare is the path prefix each output file name is appended to; without one nothing
            // runs.
            if (string.IsNullOrEmpty(bare)) return;
            _fileUsed = true;
            // CR and LF both end lines; blank lines are skipped without a result row.
            foreach (var raw in (text ?? "").Replace('\r', '\n').Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0) continue;
                var id = "-";
                // "#abc123 say hi" runs "say hi" under id abc123, with the id lowercased. Lines
                // without "#" get id "-" and run every time.
                if (line[0] == '#')
                {
                    var gap = line.IndexOfAny(new[] { ' ', '\t' });
                    id = (gap < 0 ? line.Substring(1) : line.Substring(1, gap - 1)).ToLowerInvariant();
                    line = gap < 0 ? "" : line.Substring(gap + 1).Trim();
                    // A bad id still gets a result row, under "-", so the file's writer sees the
                    // refusal.
                    if (!FileId.IsMatch(id))
                    {
                        FileResult(bare, "-", "refused", line, "The line id is not 6 to 40 lowercase letters and digits, so nothing ran.");
                        continue;
                    }
                    // A repeated id is skipped with only a log warning and no result row.
                    if (FileSeen.Contains(id))
                    {
                        Plugin.Log.LogWarning("Command file: line " + id + " already ran, so it was skipped.");
                        continue;
                    }
                    FileSeen.Add(id);
                    FileSeenOrder.Enqueue(id);
                    while (FileSeenOrder.Count > SeenLimit) FileSeen.Remove(FileSeenOrder.Dequeue());
                }
                string status;
                string reply;
                // An exception becomes a "failed" row naming the exception type and message.
                try { reply = FileRun(line, out status); }
                catch (Exception problem)
                {
                    status = "failed";
                    reply = problem.GetType().Name + ": " + problem.Message;
                }
                FileResult(bare, id, status, line, reply);
                AdminPanel.AuditCommand("Command file", "", line, Plain(reply, SayLimit), "file");
                Plugin.Log.LogInfo("Command file: " + status + " \"" + Plain(line, 200) + "\": " + Plain(reply, 400));
            }
            // The online list is rewritten after every batch, even when unchanged.
            FileOnline(bare, true);
        }

        private static string FileRun(string line, out string status)
        {
            // Stays "refused" unless a branch sets another status.
            status = "refused";
            var words = Words(line);
            // The command may start with a leading "cysara" word. It is dropped from both the
            // word list and the raw line, so After() below gets the verb as the first word.
            if (words.Count > 0 && string.Equals(words[0], "cysara", StringComparison.OrdinalIgnoreCase))
            {
                words.RemoveAt(0);
                line = After(line, 1);
            }
            if (words.Count == 0) return "The line was empty.";
            var net = ZNet.instance;
            // Needs a running server with its world loaded; anything else is reported as failed,
            // not refused.
            if (net == null || !net.IsServer() || ZNet.World == null)
            {
                status = "failed";
                return "The world is not loaded yet.";
            }
            var verb = words[0].ToLowerInvariant();
            var rest = After(line, 1);
            switch (verb)
            {
                case "say": return FileSay(rest, out status);
                case "save":
                    net.SaveWorldAndPlayerProfiles();
                    status = "ok";
                    return "Saving the world and every online character now.";
                case "players":
                    status = "ok";
                    return FilePlayers();
                case "kick": return FileKick(rest, out status);
                case "ban": return FileBan(rest, out status);
                case "unban": return FileUnban(rest, out status);
                case "banned":
                    status = "ok";
                    return FileBanned();
                // "time noon" runs as "settime noon" through ServerRun.
                case "time": return FileServer("settime " + rest, out status);
                case "sleep":
                    {
                        var env = EnvMan.instance;
                        if (env == null)
                        {
                            status = "failed";
                            return "The day cycle is not running yet.";
                        }
                        env.SkipToMorning();
                        status = "ok";
                        return "Skipping to the next morning, like everyone slept.";
                    }
                default:
                    // The reply lists every verb the file accepts.
                    if (!FileVerbs.Contains(verb)) return "Unknown command " + Plain(verb, 40) + ". Allowed: say, save, players, kick, ban, unban, banned, time, sleep, " + string.Join(", ", FileVerbs) + ".";
                    // This Ready() is the peer-list overload; with no peers online, where and heal
                    // answer at once.
                    if ((verb == "where" || verb == "heal") && Ready().Count == 0)
                    {
                        status = "ok";
                        return "Nobody is online.";
                    }
                    // Pregen is run directly and logged, without going through ServerRun.
                    if (verb == "pregen")
                    {
                        var answer = WorldPregen.Run(words);
                        Plugin.Log.LogInfo("World pregen: ran \"" + Plain(line, 200) + "\" from the command file: " + Plain(answer, SayLimit));
                        status = "ok";
                        return answer;
                    }
                    // Runs with sender 0, the host's own identity, which Pick uses for "me".
                    return FileServer(line, out status);
            }
        }

        private static string FileServer(string line, out string status)
        {
            var answer = ServerRun(0L, line);
            // Always "ok", even when ServerRun answers with usage or a no-player message.
            status = "ok";
            return answer;
        }

        private static string FileSay(string rest, out string status)
        {
            status = "refused";
            var text = rest ?? "";
            // One pair of outer quotes is removed. Angle brackets become spaces so no markup tags
            // form, then Clean caps the text at SayLimit.
            if (text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"') text = text.Substring(1, text.Length - 2);
            text = Clean(text.Replace('<', ' ').Replace('>', ' '), SayLimit);
            if (text.Length == 0) return "Write the message after say.";
            var rpc = ZRoutedRpc.instance;
            if (rpc == null)
            {
                status = "failed";
                return "The server is not ready to send messages.";
            }
            // The same text goes to the centre of the screen and into chat.
            rpc.InvokeRoutedRPC(0L, "ShowMessage", (int)MessageHud.MessageType.Center, text);
            // The chat sender is built from HallName and HallPlatform rather than any real player.
            var hall = new UserInfo { Name = HallName, UserId = new Splatform.PlatformUserID(HallPlatform, "server") };
            rpc.InvokeRoutedRPC(0L, "ChatMessage", Vector3.zero, (int)Talker.Type.Normal, hall, text);
            status = "ok";
            // Counts ready peers only; a host's own local player is not a peer.
            var count = Ready().Count;
            return "Told " + count + (count == 1 ? " player" : " players") + " in the middle of the screen and in chat: " + text;
        }

        // The peers that are connected and ready.
        private static List<ZNetPeer> Ready()
        {
            var ready = new List<ZNetPeer>();
            var net = ZNet.instance;
            if (net == null) return ready;
            // Only peers that are ready and have a socket.
            foreach (var peer in net.GetPeers()) if (peer != null && peer.IsReady() && peer.m_socket != null) ready.Add(peer);
            return ready;
        }

        private static string PeerId(ZNetPeer peer)
        {
            var host = "";
            try { host = peer.m_socket.GetHostName() ?? ""; }
            catch (Exception) { }
            // The socket's host name turned into a full id by AdminLock, or left as is when that
            // gives null.
            return AdminLock.FullId(host) ?? host;
        }

        private static string HostOf(ZNetPeer peer)
        {
            try { return peer?.m_socket?.GetHostName() ?? ""; }
            catch (Exception) { return ""; }
        }

        private static string FilePlayers()
        {
            var peers = Ready();
            if (peers.Count == 0) return "Nobody is online.";
            var names = peers.Select(p => Clean(p.m_playerName, 40) + " (" + PeerId(p) + ")").ToList();
            return peers.Count + (peers.Count == 1 ? " player online: " : " players online: ") + string.Join(", ", names.ToArray());
        }

        // By name first, then by id.
        private static List<ZNetPeer> Matching(string wanted)
        {
            var w = (wanted ?? "").Trim();
            // One pair of outer quotes is removed first. An exact name match, ignoring case, wins;
            // only when none exists are ids compared.
            if (w.Length >= 2 && w[0] == '"' && w[w.Length - 1] == '"') w = w.Substring(1, w.Length - 2).Trim();
            var peers = Ready();
            if (w.Length == 0) return new List<ZNetPeer>();
            var named = peers.Where(p => string.Equals((p.m_playerName ?? "").Trim(), w, StringComparison.OrdinalIgnoreCase)).ToList();
            if (named.Count > 0) return named;
            // An id may match by IdEquals or through CrossplayIds against the peer's host name and
            // PlayFab id.
            return peers.Where(p => IdEquals(PeerId(p), w) || CrossplayIds.Listed(new[] { w }, HostOf(p), p.m_playfabId)).ToList();
        }

        private static bool IdEquals(string full, string wanted)
        {
            if (string.IsNullOrEmpty(full) || string.IsNullOrEmpty(wanted)) return false;
            var whole = AdminLock.FullId(wanted) ?? wanted;
            return string.Equals(full, wanted, StringComparison.OrdinalIgnoreCase) || string.Equals(full, whole, StringComparison.OrdinalIgnoreCase);
        }

        private static bool LooksLikeId(string text)
        {
            if (string.IsNullOrEmpty(text) || text.IndexOf(' ') >= 0) return false;
            // No spaces allowed: five or more digits, or a platform user id whose user part is
            // letters and digits only.
            if (text.Length >= 5 && text.All(char.IsDigit)) return true;
            if (Splatform.PlatformUserID.TryParse(text, out var id) && id.IsValid && !string.IsNullOrEmpty(id.m_userID)) return id.m_userID.All(char.IsLetterOrDigit);
            return false;
        }

        private static string FileKick(string rest, out string status)
        {
            status = "refused";
            var peers = Matching(rest);
            if (peers.Count == 0) return "Nobody online is called or has the id " + Clean(rest, 60) + ".";
            // A kick happens only with exactly one match; several matches list their ids instead.
            if (peers.Count > 1) return "More than one player matches " + Clean(rest, 60) + ", so use the id: " + string.Join(", ", peers.Select(p => PeerId(p)).ToArray()) + ".";
            var peer = peers[0];
            var id = PeerId(peer);
            ZNet.instance.Kick(id);
            status = "ok";
            return "Kicked " + Clean(peer.m_playerName, 40) + " (" + id + ").";
        }

        private static string FileBan(string rest, out string status)
        {
            status = "refused";
            var wanted = Clean(rest, 80);
            if (wanted.Length == 0) return "Write a name or id after ban.";
            var peers = Matching(wanted);
            if (peers.Count > 1) return "More than one player matches " + wanted + ", so use the id: " + string.Join(", ", peers.Select(p => PeerId(p)).ToArray()) + ".";
            var net = ZNet.instance;
            var peer = peers.Count == 1 ? peers[0] : null;
            string id;
            // An online match is banned by its id. Offline text is turned into a full id when it
            // looks like one, otherwise banned exactly as written.
            if (peer != null) id = PeerId(peer);
            else id = LooksLikeId(wanted) ? AdminLock.FullId(wanted) ?? wanted : wanted;
            // An entry already on the list is not added again; an online player is still kicked.
            var already = BanEntries(id).Count > 0;
            if (!already) net.Ban(id);
            if (peer != null) net.Kick(id);
            status = "ok";
            var who = peer != null ? Clean(peer.m_playerName, 40) + " (" + id + ")" : id;
            var how = peer == null && !LooksLikeId(wanted) ? " by name, since nobody with that name is online" : "";
            return (already ? "Already banned: " : "Banned ") + who + how + (peer != null ? ", and kicked." : ".");
        }

        // The ban list entries that name this id, with or without the Steam_ prefix.
        private static List<string> BanEntries(string wanted)
        {
            var entries = new List<string>();
            var net = ZNet.instance;
            if (net == null || string.IsNullOrEmpty(wanted)) return entries;
            var full = AdminLock.FullId(wanted) ?? wanted;
            // "Steam_123" is also matched as "123", and the other way round, since FullId adds the
            // prefix.
            var bare = full.StartsWith("Steam_", StringComparison.OrdinalIgnoreCase) ? full.Substring(6) : full;
            foreach (var entry in net.Banned.ToList())
            {
                var text = (entry ?? "").Trim();
                if (text.Length == 0) continue;
                if (string.Equals(text, wanted, StringComparison.OrdinalIgnoreCase) || string.Equals(text, full, StringComparison.OrdinalIgnoreCase) || string.Equals(text, bare, StringComparison.OrdinalIgnoreCase)) entries.Add(entry);
            }
            return entries;
        }

        private static string FileUnban(string rest, out string status)
        {
            status = "refused";
            var wanted = Clean(rest, 80);
            if (wanted.Length == 0) return "Write a name or id after unban.";
            var entries = BanEntries(wanted);
            if (entries.Count == 0) return wanted + " is not on the ban list.";
            // Every matching entry is removed, covering both prefixed and plain forms.
            foreach (var entry in entries) ZNet.instance.Unban(entry);
            status = "ok";
            return "Unbanned " + string.Join(", ", entries.Select(h => Clean(h, 60)).ToArray()) + ".";
        }

        private static string FileBanned()
        {
            var bans = ZNet.instance.Banned.Where(e => !string.IsNullOrEmpty(e) && e.Trim().Length > 0).Select(e => Clean(e, 60)).ToList();
            if (bans.Count == 0) return "The ban list is empty.";
            // The count covers all bans, but at most 100 are listed.
            return bans.Count + (bans.Count == 1 ? " ban: " : " bans: ") + string.Join(", ", bans.Take(100).ToArray());
        }

        // Writes who is online beside the world, once the command file has been used.
        internal static void FileOnline(string bare, bool force = false)
        {
            if (string.IsNullOrEmpty(bare)) return;
            var path = bare + ".cysara-online.txt";
            try
            {
                // Nothing is written until the command file has been used or the online file
                // already exists.
                if (!_fileUsed && !File.Exists(path)) return;
                var peers = Ready();
                var lines = new StringBuilder();
                foreach (var peer in peers) lines.Append("p\t").Append(Clean(peer.m_playerName, 40)).Append('\t').Append(Clean(PeerId(peer), 80)).Append('\n');
                var sig = lines.ToString();
                // Skipped when the peer lines match the last write, unless forced.
                if (!force && sig == _onlineSig) return;
                _onlineSig = sig;
                // Header line: "at", the UTC time and the player count, tab-separated, followed by
                // one "p" line per player.
                var text = "at\t" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) + "\t" + peers.Count + "\n" + sig;
                var temp = path + ".tmp";
                // Written to a temporary file and then moved into place, so the online file is
                // replaced whole.
                File.WriteAllText(temp, text, new UTF8Encoding(false));
                if (File.Exists(path)) File.Delete(path);
                File.Move(temp, path);
            }
            catch (Exception problem) { Plugin.Log.LogDebug("Command file: could not write the online list: " + problem.Message); }
        }

        private static void FileResult(string bare, string id, string status, string line, string reply)
        {
            var path = bare + ".cysara-command-results.txt";
            // One tab-separated row: UTC time, id, status, line and reply, each cleaned so tabs
            // and line breaks cannot split fields.
            var row = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) + "\t" + id + "\t" + status + "\t" + Plain(line, SayLimit) + "\t" + Plain(reply, 2000) + "\n";
            try
            {
                var file = new FileInfo(path);
                // Past ResultLimit the older half of the lines is dropped before the new row is
                // appended.
                if (file.Exists && file.Length > ResultLimit)
                {
                    var lines = File.ReadAllLines(path, Encoding.UTF8);
                    File.WriteAllLines(path, lines.Skip(lines.Length / 2).ToArray(), new UTF8Encoding(false));
                }
                File.AppendAllText(path, row, new UTF8Encoding(false));
            }
            catch (Exception problem) { Plugin.Log.LogWarning("Command file: could not write the result to " + path + ": " + problem.Message); }
        }

        private static string Clean(string text, int most)
        {
            var clean = new StringBuilder();
            var source = text ?? "";
            for (var i = 0; i < source.Length; i++)
            {
                var c = source[i];
                // Control characters and tabs become spaces, since the files use tabs as
                // separators; the result is trimmed and then cut to most.
                clean.Append(char.IsControl(c) || c == '\t' ? ' ' : c);
            }
            var result = clean.ToString().Trim();
            return result.Length <= most ? result : result.Substring(0, most);
        }

        private static string Plain(string text, int most)
        {
            // Line breaks become " | " and tags are removed before Clean, keeping each entry on
            // one line.
            return Clean(Tags.Replace((text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", " | "), ""), most);
        }

        // ----- admin map -----

        internal static event Action MapChanged;

        internal static bool MapAllOn { get { return _mapAll; } }
        internal static bool MapFogOn { get { return _mapFog; } }
        internal static bool MapClickOn { get { return _mapClick; } }
        /// <summary>
        /// True while an admin asked for all places and the server's list has not arrived.
        /// </summary>
        internal static bool MapWaiting { get { return _mapAll && !_mapHave; } }
        internal static int MapPinCount { get { return MapPinned.Count; } }
        internal static int MapPlaceCount { get { return MapPlaces.Count; } }

        internal static bool MapKindOn(int kind)
        {
            return kind >= 0 && kind < MapKinds && MapKindShown[kind];
        }

        internal static string MapKindLabel(int kind)
        {
            // Counts are added only once a list is held; before that just the name shows.
            var label = Loc.T(MapKindKeys[kind]);
            if (!_mapHave) return label;
            return label + " (" + MapKindCount[kind].ToString(CultureInfo.InvariantCulture) + ")";
        }

        internal static List<string> MapCommand(string[] args)
        {
            var lines = new List<string>();
            // args[0] is the command word itself; args[1] picks the setting and args[2] the value.
            var what = args != null && args.Length > 1 ? args[1].ToLowerInvariant() : "";
            var value = args != null && args.Length > 2 ? args[2].ToLowerInvariant() : "";
            if (ZNet.instance == null || Player.m_localPlayer == null)
            {
                lines.Add(Loc.T("tabs_load_world"));
                return lines;
            }
            // "on", "1" or "true" sets, "off", "0" or "false" clears, anything else toggles: "map
            // fog" flips and "map fog 0" turns it off.
            var on = value == "on" || value == "1" || value == "true";
            var off = value == "off" || value == "0" || value == "false";
            switch (what)
            {
                case "all":
                case "show":
                    lines.Add(MapSetAll(on || off ? on : !_mapAll));
                    break;
                case "fog":
                case "reveal":
                    lines.Add(MapSetFog(on || off ? on : !_mapFog));
                    break;
                case "click":
                case "teleport":
                case "tp":
                    lines.Add(MapSetClick(on || off ? on : !_mapClick));
                    break;
                case "kind":
                    // The kind must be one of MapKindWords, such as "dungeons".
                    var kind = Array.IndexOf(MapKindWords, value);
                    if (kind < 0)
                    {
                        lines.Add(Loc.T("admin_map_usage"));
                        break;
                    }
                    MapToggleKind(kind);
                    lines.Add(Mode(MapKindKeys[kind], MapKindShown[kind]));
                    break;
                default:
                    lines.Add(Loc.T("admin_map_usage"));
                    lines.Add(Loc.T("admin_map_all", Loc.T(_mapAll ? "panel_on" : "panel_off")) + "   " + Loc.T("admin_map_fog", Loc.T(_mapFog ? "panel_on" : "panel_off")) + "   " + Loc.T("admin_map_click", Loc.T(_mapClick ? "panel_on" : "panel_off")));
                    break;
            }
            return lines;
        }

        internal static void MapToggleKind(int kind)
        {
            if (kind < 0 || kind >= MapKinds) return;
            // Flipping a kind re-pins everything at once.
            MapKindShown[kind] = !MapKindShown[kind];
            MapApply();
        }

        private static bool MapMay(out string why)
        {
            if (!Ready(out why)) return false;
            // Besides Ready, "map" listed in Admin commands turned off blocks every map feature.
            if (TurnedOff("map"))
            {
                why = Loc.T("admin_cmd_turned_off", "map");
                return false;
            }
            return true;
        }

        private static string MapSetAll(bool on)
        {
            // Only turning on needs permission; turning off always works.
            if (on && !MapMay(out var why)) return why;
            if (!on)
            {
                _mapAll = false;
                _mapHave = false;
                MapPlaces.Clear();
                MapApply();
                return Loc.T("admin_map_all_off");
            }
            var net = ZNet.instance;
            _mapAll = true;
            // A host gathers its own places without a round trip.
            if (net.IsServer())
            {
                MapTake(MapGather());
                return Loc.T("admin_map_all_on", MapPinned.Count);
            }
            var server = net.GetServerPeer();
            if (server == null || ZRoutedRpc.instance == null)
            {
                // No server to ask, so the setting goes back off.
                _mapAll = false;
                return Loc.T("panel_no_server");
            }
            // The old list is cleared and the request sent; OnMapList fills it when the answer
            // arrives.
            _mapHave = false;
            MapPlaces.Clear();
            var ask = new ZPackage();
            ask.Write(MapFormat);
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, MapAskRpc, ask);
            MapApply();
            return Loc.T("admin_map_asked");
        }

        private static string MapSetFog(bool on)
        {
            if (on && !MapMay(out var why)) return why;
            var map = Minimap.instance;
            // Asking for the current state repaints nothing.
            if (on == _mapFog) return Loc.T(on ? "admin_map_fog_on" : "admin_map_fog_off");
            // When painting fails the flag ends off, whichever way was asked.
            if (map == null || !MapFogPaint(map, on))
            {
                _mapFog = false;
                MapChanged?.Invoke();
                return Loc.T("admin_map_fog_failed");
            }
            _mapFog = on;
            _mapFogStale = false;
            MapChanged?.Invoke();
            return Loc.T(on ? "admin_map_fog_on" : "admin_map_fog_off");
        }

        private static string MapSetClick(bool on)
        {
            if (on && !MapMay(out var why)) return why;
            _mapClick = on;
            MapChanged?.Invoke();
            return Loc.T(on ? "admin_map_click_on" : "admin_map_click_off");
        }

        // Paints the fog texture clear, or back to what this player explored.
        private static bool MapFogPaint(Minimap map, bool reveal)
        {
            var fog = MapFogOf != null ? MapFogOf(map) : null;
            var explored = MapExploredOf != null ? MapExploredOf(map) : null;
            if (fog == null || explored == null) return false;
            try
            {
                var pixels = fog.GetPixels();
                // Each pixel matches one explored bit, so the sizes must agree.
                if (pixels.Length != explored.Length) return false;
                // Red 0 marks a clear pixel: everything when revealing, otherwise only explored
                // pixels, with the rest at 1.
                for (var i = 0; i < pixels.Length; i++) pixels[i].r = reveal || explored[i] ? 0f : 1f;
                fog.SetPixels(pixels);
                fog.Apply();
                return true;
            }
            catch (Exception problem)
            {
                Plugin.Log.LogWarning("Admin map: could not repaint the map fog, so it is left as it was: " + problem.Message);
                return false;
            }
        }

        internal static void MapFogTouched()
        {
            // The game's fog changed underneath; MapWatch repaints on its next pass.
            if (_mapFog) _mapFogStale = true;
        }

        private static int MapKindOf(string name)
        {
            if (string.IsNullOrEmpty(name)) return -1;
            // "MP_" names are tested first and only count when their base name is listed.
            if (name.StartsWith("MP_", StringComparison.Ordinal)) return Array.IndexOf(MapOurPlaces, VillageStyleMath.BaseOf(name)) < 0 ? -1 : MapOurs;
            if (Array.IndexOf(MapBosses, name) >= 0 || name.IndexOf("Boss", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("FrozenKing", StringComparison.OrdinalIgnoreCase) >= 0) return MapBoss;
            // Traders come before dungeons, so Hildir_camp is never caught by the "Hildir_"
            // dungeon prefix.
            if (name.StartsWith("Vendor_", StringComparison.OrdinalIgnoreCase) || name.StartsWith("BogWitch", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "Hildir_camp", StringComparison.OrdinalIgnoreCase)) return MapTrader;
            foreach (var dungeon in MapDungeons) if (name.StartsWith(dungeon, StringComparison.OrdinalIgnoreCase)) return MapDungeon;
            foreach (var village in MapVillages) if (name.StartsWith(village, StringComparison.OrdinalIgnoreCase)) return MapVillage;
            return -1;
        }

        private static List<MapPlace> MapGather()
        {
            var places = new List<MapPlace>();
            var zones = ZoneSystem.instance;
            if (zones != null && zones.m_locationInstances != null)
            {
                foreach (var instance in zones.m_locationInstances.Values)
                {
                    var name = LocationNameOf(instance);
                    var kind = MapKindOf(name);
                    // Locations with no kind are left out.
                    if (kind >= 0) places.Add(new MapPlace { Kind = kind, Key = name, At = instance.m_position });
                }
            }
            if (LegendRumours.On)
            {
                foreach (var legend in SupporterLegendaries.All)
                {
                    if (legend == null || string.IsNullOrEmpty(legend.Id)) continue;
                    var home = LegendRumours.Home(legend);
                    // Rumour places use the legend's id as key and its home as position.
                    if (home != null) places.Add(new MapPlace { Kind = MapRumour, Key = legend.Id, At = home.At });
                }
            }
            // Places past the cap are dropped in gathering order, not by distance.
            if (places.Count > MostMapPlaces) places.RemoveRange(MostMapPlaces, places.Count - MostMapPlaces);
            return places;
        }

        private static void MapTake(List<MapPlace> places)
        {
            MapPlaces.Clear();
            MapPlaces.AddRange(places);
            _mapHave = true;
            MapApply();
        }

        // The longest matching name prefix decides the pin's label.
        private static string MapName(MapPlace place)
        {
            if (place.Kind == MapRumour)
            {
                // A rumour's label is its legend's name, or the id if that legend is gone.
                foreach (var legend in SupporterLegendaries.All) if (legend != null && legend.Id == place.Key) return SupporterLegendaries.NameOf(legend);
                return place.Key ?? "";
            }
            var key = place.Key ?? "";
            string label = null;
            var longest = -1;
            foreach (var pair in MapNames)
            {
                if (pair.Key.Length > longest && key.StartsWith(pair.Key, StringComparison.OrdinalIgnoreCase))
                {
                    longest = pair.Key.Length;
                    label = pair.Value;
                }
            }
            if (label == null) return key;
            // Keys without "$" come from this mod's own localization.
            if (label[0] != '$') return Loc.T(label);
            var shown = Localization.instance != null ? Localization.instance.Localize(label) : "";
            // Text that still holds '[' or '$' counts as not localized, and the raw location name
            // is shown instead.
            if (!string.IsNullOrEmpty(shown) && shown.IndexOf('[') < 0 && shown.IndexOf('$') < 0) return shown;
            return key;
        }

        private static Sprite MapIcon(Minimap map, MapPlace place)
        {
            // Traders first try the game's own icon for that location name.
            if (place.Kind == MapTrader && map.m_locationIcons != null)
            {
                foreach (var icon in map.m_locationIcons)
                    if (icon.m_icon != null && string.Equals(icon.m_name, place.Key, StringComparison.OrdinalIgnoreCase)) return icon.m_icon;
            }
            Sprite fallback = null;
            foreach (var sprite in map.m_icons)
            {
                if (sprite.m_name == MapKindIcons[place.Kind] && sprite.m_icon != null) return sprite.m_icon;
                // The Icon3 sprite is kept as a fallback; when neither is found the pin gets a
                // null icon.
                if (sprite.m_name == Minimap.PinType.Icon3) fallback = sprite.m_icon;
            }
            return fallback;
        }

        private static void MapUnpin(Minimap map)
        {
            foreach (var place in MapPinned)
            {
                if (place.Pin == null) continue;
                if (map != null) map.RemovePin(place.Pin);
                // While the carried map is showing, removed pins are also kept so MapWatch removes
                // them again once it closes.
                if (CarriedMap.Showing) MapStray.Add(place.Pin);
                place.Pin = null;
            }
            MapPinned.Clear();
        }

        // Re-pins every shown kind, the nearest first when a kind has too many.
        private static void MapApply()
        {
            var map = Minimap.instance;
            MapUnpin(map);
            for (var kind = 0; kind < MapKinds; kind++) MapKindCount[kind] = 0;
            // Counts cover every place received, shown kinds or not, so the labels can report
            // hidden kinds.
            foreach (var place in MapPlaces) MapKindCount[place.Kind]++;
            // Pins are added only with all places on, a map present and the carried map closed.
            if (_mapAll && map != null && !CarriedMap.Showing)
            {
                var player = Player.m_localPlayer;
                // Distance is measured from the player, or from the world origin before a player
                // exists.
                var from = player != null ? player.transform.position : Vector3.zero;
                for (var kind = 0; kind < MapKinds; kind++)
                {
                    if (!MapKindShown[kind]) continue;
                    var wanted = kind;
                    var places = MapPlaces.FindAll(p => p.Kind == wanted);
                    if (places.Count > MostMapPins)
                    {
                        // Over 400 in a kind, only the 400 nearest are pinned.
                        places.Sort((a, b) => Utils.DistanceXZ(a.At, from).CompareTo(Utils.DistanceXZ(b.At, from)));
                        places.RemoveRange(MostMapPins, places.Count - MostMapPins);
                    }
                    foreach (var place in places)
                    {
                        // Added unsaved, with no type, then given this mod's icon and label.
                        var pin = map.AddPin(place.At, Minimap.PinType.None, MapName(place), false, false, 0L, default(Splatform.PlatformUserID));
                        if (pin == null) continue;
                        pin.m_icon = MapIcon(map, place);
                        // Rumour pins cover a wide area rather than one spot.
                        if (kind == MapRumour) pin.m_worldSize = 1400f;
                        place.Pin = pin;
                        MapPinned.Add(place);
                    }
                }
            }
            // Listeners are told even when nothing was pinned.
            MapChanged?.Invoke();
        }

        private static MapPlace MapPinAt(Minimap map, Vector3 at)
        {
            // The map's pin-remove radius scaled by zoom, so the click reach grows when zoomed
            // out.
            var reach = map.m_removeRadius * (map.LargeZoom * 2f);
            MapPlace nearest = null;
            var best = float.MaxValue;
            foreach (var place in MapPinned)
            {
                var distance = Utils.DistanceXZ(place.At, at);
                if (distance < reach && distance < best)
                {
                    best = distance;
                    nearest = place;
                }
            }
            return nearest;
        }

        internal static bool MapModifierHeld()
        {
            if (Minimap.instance == null || !Minimap.IsOpen() || CarriedMap.Showing || !AdminPanel.AdminAvailable) return false;
            // With click teleport on, Left Ctrl alone is enough; otherwise the configured teleport
            // key decides when it has a main key.
            if (_mapClick && Keys.Held(KeyCode.LeftControl)) return true;
            if (Plugin.MapTeleportKey != null && Plugin.MapTeleportKey.Value.MainKey != KeyCode.None) return Shortcuts.Held(Plugin.MapTeleportKey.Value);
            return false;
        }

        // A big-map click with the modifier held teleports there, or to the pin under it.
        internal static bool MapClicked(Minimap map)
        {
            // Returning true means the click was used here, even when the teleport then fails.
            if (map == null || map != Minimap.instance || MapPoint == null || !MapModifierHeld()) return false;
            Vector3 at;
            try { at = MapPoint(map, Input.mousePosition); }
            catch (Exception) { return true; }
            // A zero point is treated as a miss.
            if (at == Vector3.zero) return true;
            var pinned = MapPinAt(map, at);
            // Clicking near a pin lands on the pin's place; a successful jump closes the big map.
            if (TeleportFromMap(pinned != null ? pinned.At : at, pinned != null ? MapName(pinned) : null)) map.SetMapMode(Minimap.MapMode.Small);
            return true;
        }

        internal static bool TeleportFromMap(Vector3 spot, string label)
        {
            if (!Ready(out var why))
            {
                Tell(why, Source.Key);
                return false;
            }
            if (TurnedOff("goto"))
            {
                Tell(Loc.T("admin_cmd_turned_off", "goto"), Source.Key);
                return false;
            }
            // Checked on the horizontal distance from the origin only.
            if (Utils.LengthXZ(spot) > MapEdge)
            {
                Tell(Loc.T("admin_map_edge"), Source.Key);
                return false;
            }
            var player = Player.m_localPlayer;
            if (player == null || player.IsTeleporting()) return false;
            var to = Ground(spot, false);
            // The landing spot is kept so MapLandTick can correct its height once the area loads.
            if (!player.TeleportTo(to, player.transform.rotation, true)) return false;
            _mapLandAt = to;
            _mapLandUntil = Time.time + MapLandFor;
            var echo = label == null ? Loc.T("admin_tp_you", Number(to.x), Number(to.z)) : Loc.T("admin_map_tp_pin", label, Number(to.x), Number(to.z));
            // Audited as a goto with rounded coordinates.
            Record("goto " + Number(to.x) + " " + Number(to.z), echo);
            Tell(echo, Source.Key);
            return true;
        }

        // Once the area has loaded, the landing height is moved to the real ground.
        private static void MapLandTick()
        {
            if (_mapLandUntil <= 0f) return;
            var player = Player.m_localPlayer;
            // The correction ends when time runs out, the teleport finishes, or the target field
            // cannot be read.
            if (player == null || Time.time > _mapLandUntil || !player.IsTeleporting() || TeleportTargetOf == null)
            {
                _mapLandUntil = 0f;
                return;
            }
            if (ZNetScene.instance == null || ZoneSystem.instance == null || !ZNetScene.instance.IsAreaReady(_mapLandAt)) return;
            // Waits until the area is loaded and has a height.
            if (!Heightmap.GetHeight(_mapLandAt, out var height)) return;
            _mapLandUntil = 0f;
            var target = TeleportTargetOf(player);
            // A target moved by some other teleport is left alone.
            if (Utils.DistanceXZ(target, _mapLandAt) > 1f) return;
            // One metre above the higher of ground and water.
            target.y = Mathf.Max(height, ZoneSystem.instance.m_waterLevel) + 1f;
            TeleportTargetOf(player) = target;
        }

        private static void MapForget()
        {
            // Clears every flag, list and count without repainting fog or removing pins.
            _mapAll = false;
            _mapFog = false;
            _mapClick = false;
            _mapHave = false;
            _mapFogStale = false;
            _mapLandUntil = 0f;
            MapPlaces.Clear();
            MapPinned.Clear();
            MapStray.Clear();
            for (var kind = 0; kind < MapKinds; kind++) MapKindCount[kind] = 0;
            MapChanged?.Invoke();
        }

        private static void MapWatch()
        {
            var net = ZNet.instance;
            if (net != _mapNet)
            {
                _mapNet = net;
                MapForget();
            }
            // The landing check runs every frame; the rest waits MapWatchEvery seconds and runs
            // only while a feature is on or stray pins remain.
            MapLandTick();
            if ((!_mapAll && !_mapFog && !_mapClick && MapStray.Count == 0) || Time.unscaledTime < _mapWatch) return;
            _mapWatch = Time.unscaledTime + MapWatchEvery;
            var map = Minimap.instance;
            if (map == null || Player.m_localPlayer == null) return;
            // Stray pins are removed once the carried map is closed.
            if (MapStray.Count > 0 && !CarriedMap.Showing)
            {
                foreach (var pin in MapStray) map.RemovePin(pin);
                MapStray.Clear();
            }
            // Losing permission turns every map feature off, puts back the explored fog and tells
            // the player why.
            if ((_mapAll || _mapFog || _mapClick) && !MapMay(out var why))
            {
                var fogged = _mapFog;
                _mapAll = false;
                _mapClick = false;
                _mapFog = false;
                _mapHave = false;
                MapPlaces.Clear();
                if (fogged) MapFogPaint(map, false);
                MapApply();
                Tell(why, Source.Key);
                return;
            }
            if (_mapFog && _mapFogStale)
            {
                _mapFogStale = false;
                MapFogPaint(map, true);
            }
            if (_mapAll && _mapHave && !CarriedMap.Showing && MapPinsOf != null)
            {
                var pins = MapPinsOf(map);
                var any = false;
                for (var kind = 0; kind < MapKinds; kind++) any |= MapKindShown[kind] && MapKindCount[kind] > 0;
                // Re-pins when the first pin is no longer in the map's list, meaning our pins were
                // removed from the map.
                if (pins != null && any && (MapPinned.Count == 0 || !pins.Contains(MapPinned[0].Pin))) MapApply();
            }
        }

        internal static void OnMapAsk(long sender, ZPackage package)
        {
            // Server only, limited to MapAsksPerWindow per sender; a request past the limit gets
            // no answer at all.
            if (!Hosting || package == null || ZRoutedRpc.instance == null || !Take(sender, "m", MapAsksPerWindow)) return;
            var name = AdminPanel.PeerName(sender);
            var id = AdminPanel.PeerId(sender);
            string refused = null;
            string why = null;
            // Checks run in order and the first failure is the reason: Admin devcommands, admin
            // rights, the Steam ID lock, then the off list.
            if (!DevOn) { refused = Loc.T("admin_dev_off"); why = "Admin devcommands is off"; }
            else if (!AdminPanel.IsAdmin(sender)) { refused = Loc.T("admin_not_admin"); why = "not a server admin"; }
            else if (!AdminLock.PeerAllowed(AdminPanel.PeerHost(sender))) { refused = AdminLock.Locked; why = "not on Admin panel Steam IDs"; }
            else if (TurnedOff("map")) { refused = Loc.T("admin_cmd_turned_off", "map"); why = "turned off in Admin commands turned off"; }
            var answer = new ZPackage();
            answer.Write(MapFormat);
            // A refusal is sent as format, false, reason, and is audited and logged.
            if (refused != null)
            {
                Plugin.Log.LogWarning("Refused the admin map list for " + name + " (" + id + "): " + why + ".");
                AdminPanel.AuditCommand(name, id, "cysara map all on", refused, "REFUSED: " + why);
                answer.Write(false);
                answer.Write(refused);
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, MapListRpc, answer);
                return;
            }
            List<MapPlace> places;
            // A gathering failure sends an empty list rather than nothing.
            try { places = MapGather(); }
            catch (Exception problem)
            {
                Plugin.Log.LogWarning("Could not gather the admin map list for " + name + ": " + problem);
                places = new List<MapPlace>();
            }
            // Success is sent as format, true, count, then kind, key and position for each place.
            answer.Write(true);
            answer.Write(places.Count);
            foreach (var place in places)
            {
                answer.Write(place.Kind);
                answer.Write(place.Key ?? "");
                answer.Write(place.At);
            }
            Plugin.Log.LogInfo("Admin " + name + " (" + id + ") was sent the admin map list: " + places.Count + " places.");
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, MapListRpc, answer);
        }

        internal static void OnMapList(long sender, ZPackage package)
        {
            // Accepted only on a client and only from the server.
            if (package == null || Hosting || !ConfigSync.FromServer(sender)) return;
            try
            {
                if (package.ReadInt() != MapFormat) return;
                // A refusal clears a pending all-places request and shows the server's reason.
                if (!package.ReadBool())
                {
                    var refused = package.ReadString();
                    if (_mapAll)
                    {
                        _mapAll = false;
                        _mapHave = false;
                        MapPlaces.Clear();
                        MapApply();
                    }
                    Tell(Loc.T("panel_server_reply", refused), Source.Panel);
                    return;
                }
                // The count is clamped, and unknown kinds are still read and then dropped so the
                // rest of the package stays in step.
                var count = Mathf.Clamp(package.ReadInt(), 0, MostMapPlaces);
                var places = new List<MapPlace>(count);
                for (var i = 0; i < count; i++)
                {
                    var kind = package.ReadInt();
                    var key = package.ReadString();
                    var at = package.ReadVector3();
                    if (kind >= 0 && kind < MapKinds) places.Add(new MapPlace { Kind = kind, Key = key, At = at });
                }
                // Ignored if the admin turned the setting off or lost rights while waiting.
                if (!_mapAll || !AdminPanel.AdminAvailable) return;
                MapTake(places);
                Tell(Loc.T("admin_map_all_on", MapPinned.Count), Source.Panel);
            }
            catch (Exception problem) { Plugin.Log.LogWarning("Could not read the admin map list from the server: " + problem.Message); }
        }

        // ----- server side -----

        private static bool Hosting { get { return ZNet.instance != null && ZNet.instance.IsServer(); } }

        internal static string Forward(string line)
        {
            return Send(line);
        }

        // Runs on the host itself, or sends the line to the server.
        private static string Send(string line)
        {
            var net = ZNet.instance;
            if (net == null) return Loc.T("tabs_load_world");
            if (net.IsServer())
            {
                // A host runs the line itself and audits it as local.
                var answer = ServerRun(0L, line);
                AdminPanel.AuditCommand(AdminPanel.LocalName(), AdminLock.LocalAuditId(), line, answer, "local");
                return answer;
            }
            var server = net.GetServerPeer();
            if (server == null || ZRoutedRpc.instance == null) return Loc.T("panel_no_server");
            var package = new ZPackage();
            package.Write(Trim(line));
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, CommandRpc, package);
            return Loc.T("admin_sent", line);
        }

        // The note an admin's own command leaves in the server's audit.
        internal static void Record(string line, string result)
        {
            var net = ZNet.instance;
            if (net == null || string.IsNullOrEmpty(line)) return;
            // The host audits directly; a client sends its note only while it is a local admin.
            if (net.IsServer())
            {
                AdminPanel.AuditCommand(AdminPanel.LocalName(), AdminLock.LocalAuditId(), line, result ?? "", "local");
                return;
            }
            var server = net.GetServerPeer();
            if (server == null || ZRoutedRpc.instance == null || !AdminPanel.LocalAdmin()) return;
            var package = new ZPackage();
            package.Write(Trim(line));
            package.Write(Trim(result ?? ""));
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, LogRpc, package);
        }

        private static string Trim(string text)
        {
            var line = (text ?? "").Replace('\r', ' ').Replace('\n', ' ');
            return line.Length <= LineLimit ? line : line.Substring(0, LineLimit);
        }

        // At most this many asks of one kind per sender in the window.
        private static bool Take(long sender, string kind, int most)
        {
            var now = DateTime.UtcNow.Ticks;
            var key = kind + sender.ToString(CultureInfo.InvariantCulture);
            // Past 400 keys, every key whose times have all expired is removed.
            if (Asked.Count > 400)
                foreach (var old in Asked.Where(pair => pair.Value.All(at => now - at > WindowTicks)).Select(pair => pair.Key).ToList()) Asked.Remove(old);
            if (!Asked.TryGetValue(key, out var times))
            {
                times = new List<long>();
                Asked[key] = times;
            }
            // Sliding window: with most 12, a thirteenth ask within ten seconds of the first is
            // refused, and it is allowed again once the first falls out.
            times.RemoveAll(at => now - at > WindowTicks);
            if (times.Count >= most) return false;
            times.Add(now);
            return true;
        }

        internal static void OnCommand(long sender, ZPackage package)
        {
            // Over-limit commands are dropped with no reply.
            if (!Hosting || package == null || ZRoutedRpc.instance == null || !Take(sender, "c", CommandsPerWindow)) return;
            string line;
            try { line = Trim(package.ReadString()); }
            catch (Exception problem)
            {
                Plugin.Log.LogWarning("Could not read an admin command from peer " + sender + ": " + problem.Message);
                return;
            }
            var name = AdminPanel.PeerName(sender);
            var id = AdminPanel.PeerId(sender);
            var words = Words(line);
            var word = words.Count > 0 ? words[0].ToLowerInvariant() : "";
            string refused = null;
            string why = null;
            // Pregen passes the devcommands check, but still needs admin rights, the Steam ID
            // lock, ServerVerbs and the off list.
            if (!DevOn && word != "pregen") { refused = Loc.T("admin_dev_off"); why = "Admin devcommands is off"; }
            else if (!AdminPanel.IsAdmin(sender)) { refused = Loc.T("admin_not_admin"); why = "not a server admin"; }
            else if (!AdminLock.PeerAllowed(AdminPanel.PeerHost(sender))) { refused = AdminLock.Locked; why = "not on Admin panel Steam IDs"; }
            else if (Array.IndexOf(ServerVerbs, word) < 0) { refused = Loc.T("admin_not_server_command", word); why = "not a command the server runs"; }
            else if (TurnedOff(word)) { refused = Loc.T("admin_cmd_turned_off", word); why = "turned off in Admin commands turned off"; }
            if (refused != null)
            {
                Plugin.Log.LogWarning("Refused the admin command " + line + " from " + name + " (" + id + "): " + why + ".");
                AdminPanel.AuditCommand(name, id, line, refused, "REFUSED: " + why);
                Reply(sender, refused);
                return;
            }
            string answer;
            // An exception becomes a failure message that is still logged, audited and replied.
            try { answer = ServerRun(sender, line); }
            catch (Exception problem)
            {
                Plugin.Log.LogWarning("The admin command " + line + " from " + name + " failed: " + problem);
                answer = Loc.T("admin_cmd_failed", word, problem.Message);
            }
            Plugin.Log.LogInfo("Admin " + name + " (" + id + ") ran " + line + ": " + answer);
            AdminPanel.AuditCommand(name, id, line, answer, null);
            Reply(sender, answer);
        }

        private static void Reply(long sender, string text)
        {
            var package = new ZPackage();
            package.Write(text ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, CommandResultRpc, package);
        }

        internal static void OnCommandResult(long sender, ZPackage package)
        {
            // Only the server's answers are shown.
            if (package == null || Hosting || !ConfigSync.FromServer(sender)) return;
            try { Tell(Loc.T("panel_server_reply", package.ReadString()), Source.Panel); }
            catch (Exception problem) { Plugin.Log.LogWarning("Could not read the server's answer to an admin command: " + problem.Message); }
        }

        internal static void OnLog(long sender, ZPackage package)
        {
            if (!Hosting || package == null || !Take(sender, "l", LogsPerWindow)) return;
            string line;
            string result;
            try
            {
                line = Trim(package.ReadString());
                result = Trim(package.ReadString());
            }
            catch (Exception) { return; }
            // Notes from non-admins or senders outside the lock are dropped without a word.
            if (!AdminPanel.IsAdmin(sender) || !AdminLock.PeerAllowed(AdminPanel.PeerHost(sender))) return;
            AdminPanel.AuditCommand(AdminPanel.PeerName(sender), AdminPanel.PeerId(sender), line, result, "own");
        }

        internal static void OnWeather(long sender, ZPackage package)
        {
            if (package == null || EnvMan.instance == null) return;
            // A client applies weather only from the server.
            if (!Hosting && !ConfigSync.FromServer(sender)) return;
            string weather;
            try { weather = package.ReadString(); }
            catch (Exception) { return; }
            // On the host, only a message sent by the host itself is applied.
            if (Hosting && sender != ZNet.GetUID()) return;
            // An empty name clears the override and brings back normal weather.
            EnvMan.instance.m_debugEnv = weather ?? "";
            var player = Player.m_localPlayer;
            if (player != null) player.Message(MessageHud.MessageType.TopLeft, string.IsNullOrEmpty(weather) ? Loc.T("admin_weather_everyone_back") : Loc.T("admin_weather_everyone", weather), 0, null, false);
        }

        private static string ServerRun(long sender, string line)
        {
            // sender 0 means the host or the command file, which Pick treats as the host for "me".
            var parts = Words(line);
            if (parts.Count == 0) return "";
            switch (parts[0].ToLowerInvariant())
            {
                case "tp": return ServerTeleport(sender, parts);
                case "where": return ServerWhere(sender, parts);
                case "settime": return ServerTime(parts);
                case "weather": return ServerWeather(parts);
                case "heal": return ServerHeal(sender, parts);
                case "broadcast": return ServerBroadcast(line);
                case "pregen": return WorldPregen.Run(parts);
                default: return Loc.T("admin_not_server_command", parts[0]);
            }
        }

        // Every connected character, the host's own included.
        private static List<Someone> Everyone()
        {
            var everyone = new List<Someone>();
            var net = ZNet.instance;
            if (net == null) return everyone;
            // Peers without a character yet are skipped.
            foreach (var peer in net.GetPeers())
                if (peer != null && !peer.m_characterID.IsNone()) everyone.Add(new Someone { Name = peer.m_playerName ?? "", Uid = peer.m_uid, Character = peer.m_characterID, At = peer.m_refPos });
            var player = Player.m_localPlayer;
            // The local player is added last and marked Host; a dedicated server has none.
            if (player != null) everyone.Add(new Someone { Name = player.GetPlayerName(), Uid = ZNet.GetUID(), Character = player.GetZDOID(), At = player.transform.position, Host = true });
            return everyone;
        }

        // "all", "me", an exact name, an id, then part of a name.
        private static List<Someone> Pick(string token, long sender)
        {
            var everyone = Everyone();
            var wanted = (token ?? "").Trim();
            if (string.Equals(wanted, "all", StringComparison.OrdinalIgnoreCase)) return everyone;
            // "me" is the host when sender is 0, otherwise the peer with the sender's uid.
            if (string.Equals(wanted, "me", StringComparison.OrdinalIgnoreCase)) return everyone.Where(s => sender == 0L ? s.Host : s.Uid == sender).ToList();
            var named = everyone.Where(s => string.Equals(s.Name, wanted, StringComparison.OrdinalIgnoreCase)).ToList();
            if (named.Count > 0) return named;
            // Ids are tried only for peers, never the host.
            var byId = everyone.Where(s => !s.Host && IdMatches(s.Uid, wanted)).ToList();
            if (byId.Count > 0) return byId;
            // Last, any name containing the text: "bo" finds both Bob and Bodil, and an empty text
            // finds nobody.
            return everyone.Where(s => wanted.Length > 0 && s.Name.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        }

        private static bool IdMatches(long uid, string wanted)
        {
            var host = AdminPanel.PeerHostByUid(uid);
            if (string.IsNullOrEmpty(host) || string.IsNullOrEmpty(wanted)) return false;
            var full = AdminLock.FullId(host);
            // Matches the raw host name, its full id, or the full id with "Steam_" put in front of
            // the wanted text.
            return string.Equals(host, wanted, StringComparison.OrdinalIgnoreCase) || string.Equals(full, wanted, StringComparison.OrdinalIgnoreCase) || string.Equals(full, "Steam_" + wanted, StringComparison.OrdinalIgnoreCase);
        }

        private static bool Place(List<string> words, int start, Vector3 from, long sender, out Vector3 spot, out bool haveY, out string label)
        {
            spot = Vector3.zero;
            haveY = false;
            label = "";
            if (words.Count <= start) return false;
            // Coordinates come first, so a player named "12" can only be reached through other
            // words.
            if (Coordinates(words, start, out spot, out haveY))
            {
                label = Number(spot.x) + ", " + Number(spot.z);
                return true;
            }
            var word = words[start].ToLowerInvariant();
            // The words after the keyword form the portal or location name.
            var rest = string.Join(" ", words.Skip(start + 1).ToArray()).Trim();
            switch (word)
            {
                case "portal": return Portal(rest, from, out spot, out haveY, out label);
                case "location": return Location(rest, from, false, out spot, out haveY, out label);
                case "village":
                    // "village" tries MP_Village and then MP_VillageStart, exact names only;
                    // "spawn" finds the start temple.
                    if (Location("MP_Village", from, true, out spot, out haveY, out label)) return true;
                    return Location("MP_VillageStart", from, true, out spot, out haveY, out label);
                case "spawn": return Location("StartTemple", from, true, out spot, out haveY, out label);
            }
            // Anything else is a player, taken as all the remaining words, and the first pick is
            // used.
            var others = Pick(string.Join(" ", words.Skip(start).ToArray()), sender);
            if (others.Count == 0) return false;
            var other = others[0];
            // 1.5 m to the side and 0.5 m up from that player, with the height kept as is.
            spot = other.At + new Vector3(1.5f, 0.5f, 0f);
            haveY = true;
            label = other.Name;
            return true;
        }

        // The nearest portal whose tag contains the name, two steps in front of it.
        private static bool Portal(string name, Vector3 from, out Vector3 spot, out bool haveY, out string label)
        {
            spot = Vector3.zero;
            haveY = true;
            label = "";
            var best = float.MaxValue;
            var found = false;
            foreach (var entry in PortalPicker.Spots())
            {
                var tag = entry.Tag ?? "";
                // An empty name accepts every portal, so the nearest one is chosen.
                if (name.Length > 0 && tag.IndexOf(name, StringComparison.OrdinalIgnoreCase) < 0) continue;
                var distance = Vector3.Distance(entry.Position, from);
                if (distance >= best) continue;
                best = distance;
                // Two metres in front of the portal, facing the way it faces, and half a metre up.
                spot = entry.Position + entry.Rotation * Vector3.forward * 2f + Vector3.up * 0.5f;
                label = tag.Length > 0 ? tag : Loc.T("admin_portal_unnamed");
                found = true;
            }
            return found;
        }

        private static bool Location(string name, Vector3 from, bool exact, out Vector3 spot, out bool haveY, out string label)
        {
            spot = Vector3.zero;
            haveY = false;
            label = "";
            var zones = ZoneSystem.instance;
            if (zones == null || zones.m_locationInstances == null || string.IsNullOrEmpty(name)) return false;
            var best = float.MaxValue;
            var found = false;
            foreach (var instance in zones.m_locationInstances.Values)
            {
                var place = LocationNameOf(instance);
                if (place.Length == 0) continue;
                // Exact names for the keywords, any part of the name for "location"; the nearest
                // match wins.
                if (!(exact ? string.Equals(place, name, StringComparison.OrdinalIgnoreCase) : place.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                var distance = Vector3.Distance(instance.m_position, from);
                if (distance >= best) continue;
                best = distance;
                // haveY stays false, so Ground chooses the landing height.
                spot = instance.m_position;
                label = place;
                found = true;
            }
            return found;
        }

        internal static string LocationNameOf(ZoneSystem.LocationInstance instance)
        {
            try
            {
                var location = instance.m_location;
                if (location == null) return "";
                var name = location.m_prefab.Name;
                // Falls back to m_prefabName when the prefab name is empty; any exception gives
                // "".
                return !string.IsNullOrEmpty(name) ? name : location.m_prefabName ?? "";
            }
            catch (Exception) { return ""; }
        }

        private static string ServerTeleport(long sender, List<string> words)
        {
            if (words.Count < 3) return Usage(Find("tp"));
            var who = Pick(words[1], sender);
            if (who.Count == 0) return Loc.T("admin_no_player", words[1]);
            // Places are searched from the first picked player's position, so "tp all portal" uses
            // that player's nearest portal.
            if (!Place(words, 2, who[0].At, sender, out var spot, out var haveY, out var label)) return Loc.T("admin_no_place", string.Join(" ", words.Skip(2).ToArray()));
            // Everyone picked is moved to the same spot.
            var to = Ground(spot, haveY);
            foreach (var someone in who)
            {
                if (someone.Host)
                {
                    var player = Player.m_localPlayer;
                    if (player != null) player.TeleportTo(to, player.transform.rotation, true);
                }
                else ZRoutedRpc.instance.InvokeRoutedRPC(someone.Uid, "RPC_TeleportPlayer", to, Quaternion.identity, true);
            }
            return Loc.T("admin_tp_done", string.Join(", ", who.Select(s => s.Name).ToArray()), label);
        }

        private static string ServerWhere(long sender, List<string> words)
        {
            var who = words.Count < 2 ? Everyone() : Pick(string.Join(" ", words.Skip(1).ToArray()), sender);
            if (who.Count == 0)
            {
                if (words.Count >= 2) return Loc.T("admin_no_player", string.Join(" ", words.Skip(1).ToArray()));
                return Loc.T("tabs_nobody_online");
            }
            var lines = new List<string>();
            // At most 20 players are listed.
            foreach (var someone in who.Take(20))
            {
                var biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(someone.At).ToString() : "";
                lines.Add(Loc.T("admin_where_line", someone.Name, Number(someone.At.x), Number(someone.At.z), Number(someone.At.y), biome));
            }
            return string.Join("\n", lines.ToArray());
        }

        // Moves the clock forward to the next time of day asked for.
        private static string ServerTime(List<string> words)
        {
            if (words.Count < 2 || !DayFraction(words[1], out var shown)) return Usage(Find("settime"));
            var env = EnvMan.instance;
            var net = ZNet.instance;
            if (env == null || net == null) return Loc.T("tabs_load_world");
            // Day length is at least 60 seconds.
            double dayLength = Math.Max(60L, env.m_dayLengthSec);
            var now = net.GetTimeSeconds();
            var today = now % dayLength / dayLength;
            double ahead = Daylight.Unscale(shown) - today;
            // If the unscaled fraction asked for is 0.4 while today is at 0.5, ahead is -0.1, so
            // one day is added and the clock moves 0.9 of a day forward; time never goes back.
            if (ahead <= 0.001) ahead++;
            var then = now + ahead * dayLength;
            net.SetNetTime(then);
            var day = env.GetDay(then);
            var echo = Loc.T("admin_time_set", words[1], day);
            // With seasons active, the current season and its days left are added.
            if (Seasons.Active) echo = echo + "  " + Loc.T("admin_time_season", Seasons.NameOf(Seasons.Current), Seasons.DaysLeft);
            return echo;
        }

        internal static bool DayFraction(string word, out float shown)
        {
            shown = 0f;
            switch ((word ?? "").Trim().ToLowerInvariant())
            {
                case "morning":
                case "dawn":
                    shown = 0.27f;
                    return true;
                case "noon":
                case "day":
                    shown = 0.5f;
                    return true;
                case "evening":
                case "dusk":
                    shown = 0.73f;
                    return true;
                case "night":
                case "midnight":
                    shown = 0.97f;
                    return true;
                default:
                    // Any other word must be a number from 0 to 1 inclusive.
                    return float.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out shown) && shown >= 0f && shown <= 1f;
            }
        }

        private static string ServerWeather(List<string> words)
        {
            if (words.Count < 2) return Usage(Find("weather"));
            var name = WeatherName(words[1]);
            if (name == null) return Loc.T("admin_no_weather", words[1]);
            var package = new ZPackage();
            package.Write(name);
            // Sent to every peer, and the host's own override is set directly as well.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, WeatherRpc, package);
            if (EnvMan.instance != null) EnvMan.instance.m_debugEnv = name;
            return name.Length != 0 ? Loc.T("admin_weather_all", name) : Loc.T("admin_weather_all_back");
        }

        private static string ServerHeal(long sender, List<string> words)
        {
            if (words.Count < 2) return Usage(Find("heal"));
            var who = Pick(string.Join(" ", words.Skip(1).ToArray()), sender);
            if (who.Count == 0) return Loc.T("admin_no_player", string.Join(" ", words.Skip(1).ToArray()));
            foreach (var someone in who)
            {
                if (someone.Host) HealHere(Player.m_localPlayer);
                else ZRoutedRpc.instance.InvokeRoutedRPC(someone.Uid, someone.Character, "RPC_Heal", 100000f, true);
            }
            return Loc.T("admin_healed_them", string.Join(", ", who.Select(s => s.Name).ToArray()));
        }

        private static string ServerBroadcast(string line)
        {
            var text = After(line, 1);
            // One pair of outer quotes is removed; nothing is sent when the rest is blank.
            if (text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"') text = text.Substring(1, text.Length - 2);
            if (text.Trim().Length == 0) return Usage(Find("broadcast"));
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "ShowMessage", (int)MessageHud.MessageType.Center, text);
            return Loc.T("admin_broadcast_sent", text);
        }

        internal sealed class Verb
        {
            public readonly string Name;
            public readonly string Usage;
            public readonly Arg[] Args;
            public readonly bool Server;

            public Verb(string name, string usage, bool server, params Arg[] args)
            {
                Name = name;
                Usage = usage;
                Server = server;
                Args = args;
            }

            /// <summary>
            /// Description looked up from "admin_verb_" plus the verb name, for example
            /// admin_verb_kill.
            /// </summary>
            public string About { get { return Loc.T("admin_verb_" + Name); } }
        }

        private sealed class MapPlace
        {
            public int Kind;
            public string Key;
            public Vector3 At;
            /// <summary>
            /// Null while the place is not pinned; MapUnpin clears it.
            /// </summary>
            public Minimap.PinData Pin;
        }

        private sealed class Someone
        {
            public string Name;
            public long Uid;
            public ZDOID Character;
            public Vector3 At;
            /// <summary>
            /// Marks the local player, who is moved and healed directly rather than by RPC.
            /// </summary>
            public bool Host;
        }

        /// <summary>
        /// Which completion list Candidates offers; Command has no list of its own.
        /// </summary>
        internal enum Arg
        {
            Prefab = 0,
            Player = 1,
            Place = 2,
            Weather = 3,
            Time = 4,
            Number = 5,
            Level = 6,
            Alias = 7,
            Command = 8,
            Text = 9,
        }

        /// <summary>
        /// Where a command came from. Console also prints results there, Panel fallbacks go to
        /// RunClassic, and Key and Join only reach the HUD and the log.
        /// </summary>
        internal enum Source
        {
            Panel = 0,
            Console = 1,
            Key = 2,
            Join = 3,
        }
    }
}
