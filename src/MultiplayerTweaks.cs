/*
 * Applies Harmony patches and a throttled tick that reshape multiplayer behaviour from player
 * options and synced settings: skipping the Valkyrie arrival, marking tutorials as seen while the
 * game has them turned off, redirecting the first-arrival shout, forcing PvP on or off, filtering
 * pings, and hiding some map location pins until the player has passed near them. Places the
 * player has found are stored as a semicolon-joined list in the player's custom data; FindPlaces
 * writes that list and the minimap postfix reads it. Prefix and finalizer pairs raise a flag for
 * the duration of one game method, so a later patch can tell which caller it is serving. Group
 * sends deliver one routed chat RPC to each party or guild member and to the sender.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class MultiplayerTweaks
    {
        /// <summary>
        /// Modes are compared with == against the synced values, so a setting must hold one of
        /// these strings exactly; any other text falls through to the game's behaviour.
        /// </summary>
        internal const string AsInGame = "As in the game";
        internal const string NoShout = "No shout";
        internal const string GroupOnly = "Group only";
        internal const string Off = "Off";
        internal const string OnceThere = "Once you have been there";
        internal const string Hidden = "Hidden";
        internal const string PlayersChoose = "Players choose";
        internal const string AlwaysOn = "Always on";
        internal const string AlwaysOff = "Always off";

        /// <summary>
        /// These fields stay null until the settings are created; the properties below then fall
        /// back to defaults.
        /// </summary>
        internal static PlayerOption<bool> SkipValkyrie;
        internal static PlayerOption<bool> TutorialsRead;
        internal static Synced<string> Arrival;
        internal static Synced<string> PlacePins;
        internal static Synced<string> Pvp;
        internal static Synced<string> Pings;

        /// <summary>
        /// Each use of these field accessors checks for null first, so a field that cannot be found
        /// disables the feature that needs it.
        /// </summary>
        private static readonly AccessTools.FieldRef<Game, bool> QueuedIntroOf =
            SafeAccess.FieldRef<Game, bool>("m_queuedIntro");
        private static readonly AccessTools.FieldRef<Game, bool> FirstSpawnOf =
            SafeAccess.FieldRef<Game, bool>("m_firstSpawn");

        private const string SeenKey = "CysaRa_PlacesSeen";

        // How close you have to pass a place to count as having been there.
        private const float FoundReach = 50f;
        /// <summary>
        /// The seen list keeps only the newest entries; the oldest are dropped first.
        /// </summary>
        private const int MaxSeen = 200;

        /// <summary>
        /// True only while UpdateRespawn runs with the first-spawn flag set, so the SendText prefix
        /// can recognise the arrival shout.
        /// </summary>
        private static bool _arriving;
        /// <summary>
        /// Makes sure a failing tick is logged once and does not flood the log every frame.
        /// </summary>
        private static bool _tickFailed;

        internal const string RuleId = "multiplayer_tweaks";

        // Somebody else spoke for these.
        private static bool Aside { get { return StepAside.AsideMod(RuleId) != null; } }

        /// <summary>
        /// When another mod claims this rule, both switches read false no matter what the player
        /// chose.
        /// </summary>
        private static bool SkipValkyrieOn { get { return SkipValkyrie != null && SkipValkyrie.Value && !Aside; } }
        private static bool TutorialsReadOn { get { return TutorialsRead != null && TutorialsRead.Value && !Aside; } }

        /// <summary>
        /// With no settings, behaviour matches the game; PvP defaults to letting players choose,
        /// which means no forcing.
        /// </summary>
        private static string ArrivalMode { get { return Arrival == null ? AsInGame : Arrival.Value; } }
        private static string PlaceMode { get { return PlacePins == null ? AsInGame : PlacePins.Value; } }
        private static string PvpMode { get { return Pvp == null ? PlayersChoose : Pvp.Value; } }
        private static string PingMode { get { return Pings == null ? AsInGame : Pings.Value; } }

        /// <summary>
        /// Runs the time-gated jobs. Any exception is caught here, so a failure costs only the rest
        /// of this tick.
        /// </summary>
        internal static void Tick()
        {
            try
            {
                // The game arms this the moment the world is built - every single time.
                if (SkipValkyrieOn && Game.instance != null && QueuedIntroOf != null && QueuedIntroOf(Game.instance))
                    QueuedIntroOf(Game.instance) = false;

                // Both timers advance only once a local player exists.
                Player player = Player.m_localPlayer;
                if (player == null) return;

                // _pvpAt starts at zero, so the first tick with a player enforces PvP at once,
                // then every half second.
                if (Time.time >= _pvpAt)
                {
                    _pvpAt = Time.time + 0.5f;
                    ForcePvp(player);
                }

                if (Time.time >= _placesAt)
                {
                    _placesAt = Time.time + 2f;
                    FindPlaces(player);
                }
            }
            catch (Exception e)
            {
                // Only the first failure is logged; later ones are swallowed silently.
                if (!_tickFailed)
                {
                    _tickFailed = true;
                    Plugin.Log.LogError("The multiplayer tweaks tripped up on their tick. The rest keeps going. " + e);
                }
            }
        }

        private static float _pvpAt;
        private static float _placesAt;

        /// <summary>
        /// Reports whether the mode forces PvP and which way. "Always off" returns true with want
        /// false; "Players choose" returns false.
        /// </summary>
        private static bool Forced(out bool want)
        {
            string mode = PvpMode;
            want = mode == AlwaysOn;
            return mode == AlwaysOn || mode == AlwaysOff;
        }

        private static void ForcePvp(Player player)
        {
            bool want;
            if (!Forced(out want)) return;

            ZNetView view = player.GetComponent<ZNetView>();
            // Only the owner of the player's network view changes its PvP state.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;

            // Calls SetPVP only on a mismatch, not every half second.
            if (player.IsPVPEnabled() != want)
                player.SetPVP(want);
        }

        // The places that are somebody's shop or comfort, and not worth hunting down.
        private static bool Kept(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            string n = name.ToLowerInvariant();
            if (n == "starttemple" || n.StartsWith("vendor_")) return true;    // the home post, and the merchants
            // Hildir's and the bog witch's places count only when they are camps, e.g.
            // "Hildir_camp" lowercases to "hildir_camp" and is kept.
            if (n.Contains("hildir") || n.Contains("bogwitch"))
                if (n.Contains("camp")) return true;
            return false;
        }

        private static string PlaceKey(Vector3 pos)
        {
            // The key is the world seed plus x and z rounded to whole metres, ignoring height.
            // Seed 1234 and position (100.4, 30, -55.6) give "1234:100:-56", so one character's
            // list can span several worlds. Without a world generator the seed is 0.
            int seed = WorldGenerator.instance != null ? WorldGenerator.instance.GetSeed() : 0;
            return seed + ":" + Mathf.RoundToInt(pos.x) + ":" + Mathf.RoundToInt(pos.z);
        }

        private static bool Seen(Player player, Vector3 pos)
        {
            string list;
            // With no player or no stored list nothing counts as seen, so in the map filter every
            // kept pin stays hidden.
            if (player == null || !player.m_customData.TryGetValue(SeenKey, out list) || string.IsNullOrEmpty(list))
                return false;
            string key = PlaceKey(pos);
            // A linear scan over at most MaxSeen entries.
            foreach (string one in list.Split(';'))
                if (one == key) return true;
            return false;
        }

        private static void MarkSeen(Player player, Vector3 pos)
        {
            // The list is rebuilt and appended without a duplicate check; FindPlaces calls Seen
            // first, so each place is added once.
            List<string> all = new List<string>();
            string list;
            if (player.m_customData.TryGetValue(SeenKey, out list) && !string.IsNullOrEmpty(list))
                all.AddRange(list.Split(';'));
            // New keys go at the end, so trimming from index 0 drops the earliest finds.
            all.Add(PlaceKey(pos));
            while (all.Count > MaxSeen) all.RemoveAt(0);        // worlds go on for years
            player.m_customData[SeenKey] = string.Join(";", all.ToArray());
        }

        /// <summary>
        /// A reusable buffer, cleared before each fill.
        /// </summary>
        private static readonly Dictionary<Vector3, string> Icons = new Dictionary<Vector3, string>();

        private static void FindPlaces(Player player)
        {
            // Discovery matters only in the "Once you have been there" mode.
            if (PlaceMode != OnceThere || ZoneSystem.instance == null) return;

            Icons.Clear();
            // HidePlaces also patches this call, but _inMinimap is false here, so the full set of
            // icons comes back.
            ZoneSystem.instance.GetLocationIcons(Icons);

            Vector3 here = player.transform.position;
            foreach (KeyValuePair<Vector3, string> pair in Icons)
            {
                if (!Kept(pair.Value)) continue;
                // Distance is measured flat, so a place 50 m away horizontally counts however high
                // or low the player stands.
                if (Utils.DistanceXZ(pair.Key, here) > FoundReach) continue;
                // Checking before marking means each place is announced once per character.
                if (Seen(player, pair.Key)) continue;

                MarkSeen(player, pair.Key);
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("tweaks_place_on_map"));
            }
        }

        /// <summary>
        /// Starting at -100 forces a rebuild on the first call.
        /// </summary>
        private static float _groupAt = -100f;
        private static readonly HashSet<long> Group = new HashSet<long>();

        private static long MyUid()
        {
            return ZNet.GetUID();
        }

        // Everybody you have committed to, online in this game: your party, and your guild
        // if you have one.
        private static HashSet<long> GroupUids()
        {
            // The set is cached for two seconds and the same instance is returned each time;
            // SendToGroup copies it before adding to it.
            if (Time.time - _groupAt < 2f) return Group;
            _groupAt = Time.time;

            Group.Clear();
            // With no network the set stays empty, and that empty result is kept for the next two
            // seconds.
            if (ZNet.instance == null) return Group;

            foreach (Parties.Mate mate in Parties.Roster)
                if (mate.Online && !mate.Character.IsNone()) Group.Add(mate.Character.UserID);

            if (Guilds.On)
            {
                HashSet<string> namesNearby = new HashSet<string>();
                // Guild mates are known by name, so an online player whose name equals an online
                // guild mate's name is added by their character UserID.
                foreach (Guilds.Mate mate in Guilds.Roster)
                    if (mate.Online && !string.IsNullOrEmpty(mate.Name)) namesNearby.Add(mate.Name);
                if (namesNearby.Count > 0)
                    foreach (ZNet.PlayerInfo one in ZNet.instance.GetPlayerList())
                        if (!one.m_characterID.IsNone() && namesNearby.Contains(one.m_name))
                            Group.Add(one.m_characterID.UserID);
            }

            // The local player is removed here; SendToGroup adds it back on its own.
            Group.Remove(MyUid());
            return Group;
        }

        private static void SendToGroup(Vector3 pos, Talker.Type type, string text)
        {
            if (ZRoutedRpc.instance == null || ZNet.instance == null) return;

            UserInfo user = UserInfo.GetLocalUser();
            List<long> recipients = new List<long>(GroupUids());
            recipients.Add(MyUid());                            // the same route is how somebody's own words come back to them

            // One routed RPC per recipient, not a broadcast, so only the group and the sender
            // receive the message.
            foreach (long uid in recipients)
                ZRoutedRpc.instance.InvokeRoutedRPC(uid, "ChatMessage", pos, (int)type, user, text ?? "");
        }

        // --- ODIN'S SLEEP ---

        [HarmonyPostfix, HarmonyPatch(typeof(Game), "Start")]
        private static void NoValkyrieQueued(Game __instance)
        {
            // Clears the intro as soon as the game starts; Tick catches the flag when it is armed
            // again later.
            if (SkipValkyrieOn && QueuedIntroOf != null) QueuedIntroOf(__instance) = false;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Game), "SpawnPlayer")]
        private static void NoValkyrieRide(ref bool spawnValkyrie)
        {
            // Spawning then goes ahead with no Valkyrie ride.
            if (spawnValkyrie && SkipValkyrieOn) spawnValkyrie = false;
        }

        // --- THE TUTORIALS ---

        [HarmonyPrefix, HarmonyPatch(typeof(Player), "ShowTutorial")]
        private static void ReadWhileOff(Player __instance, string name)
        {
            if (!TutorialsReadOn) return;
            if (Raven.m_tutorialsEnabled) return;              // game is on - the game takes care of it
            if (__instance == null || __instance != Player.m_localPlayer) return;
            // Names starting with "mp_" are left alone, compared ordinally.
            if (string.IsNullOrEmpty(name) || name.StartsWith("mp_", StringComparison.Ordinal)) return;

            // Marking a tutorial seen while the game's tutorials are off means it will not pop up
            // if they are turned back on.
            if (!__instance.HaveSeenTutorial(name)) __instance.SetSeenTutorial(name);
        }

        // --- THE FIRST ARRIVAL'S REMARK ---

        [HarmonyPrefix, HarmonyPatch(typeof(Game), "UpdateRespawn")]
        private static void ArrivalWatch(Game __instance)
        {
            // Raised only while this UpdateRespawn call runs for the first spawn.
            _arriving = FirstSpawnOf != null && FirstSpawnOf(__instance);
        }

        [HarmonyFinalizer, HarmonyPatch(typeof(Game), "UpdateRespawn")]
        private static Exception ArrivalDone(Exception __exception)
        {
            // A finalizer runs even when UpdateRespawn throws, so the flag cannot stay raised; the
            // exception is returned unchanged and still propagates.
            _arriving = false;
            return __exception;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Chat), "SendText")]
        private static bool ArrivalMessage(Talker.Type type, string text)
        {
            // Clearing the flag means only the first shout of an arrival is handled, and the
            // resent normal message below passes straight through.
            if (!_arriving || type != Talker.Type.Shout) return true;
            _arriving = false;

            string mode = ArrivalMode;
            // Off drops the shout entirely.
            if (mode == Off) return false;

            if (mode == NoShout)
            {
                // Says the same text as normal talk; returning false skips the original shout.
                if (Chat.instance != null) Chat.instance.SendText(Talker.Type.Normal, text);
                return false;
            }

            if (mode == GroupOnly)
            {
                Player player = Player.m_localPlayer;
                // Sends the shout from the head point to the group and to the local player.
                if (player != null) SendToGroup(player.GetHeadPoint(), Talker.Type.Shout, text);
                return false;
            }

            // "As in the game", or any unknown mode, lets the original shout go out.
            return true;
        }

        // --- PINGS, THROUGH THE PEOPLE PLAYING WITH YOU ---

        private static float _toldPingAt = -100f;

        [HarmonyPrefix, HarmonyPatch(typeof(Chat), "SendPing")]
        private static bool PingRules(Vector3 position)
        {
            string mode = PingMode;
            if (mode == Off)
            {
                Player mine = Player.m_localPlayer;
                // The "pings are off" notice appears at most once every three seconds.
                if (mine != null && Time.time - _toldPingAt > 3f)
                {
                    _toldPingAt = Time.time;
                    mine.Message(MessageHud.MessageType.Center, Loc.T("tweaks_pings_off"));
                }
                return false;
            }

            if (mode == GroupOnly)
            {
                Player mine = Player.m_localPlayer;
                if (mine != null)
                {
                    Vector3 level = position;
                    level.y = mine.transform.position.y;        // the marker throws its own height over it
                    // A ping carries empty text.
                    SendToGroup(level, Talker.Type.Ping, "");
                }
                return false;
            }

            return true;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Chat), "RPC_ChatMessage")]
        private static bool PingFilter(long sender, int type)
        {
            // Only pings are filtered; every other chat type passes.
            if (type != (int)Talker.Type.Ping) return true;
            if (ZNet.instance == null || sender == MyUid()) return true;   // your own, coming back to you

            string mode = PingMode;
            if (mode == Off) return false;
            // Group-only keeps pings from current group members; other modes keep all pings.
            return mode != GroupOnly || GroupUids().Contains(sender);
        }

        // --- YOURSELF KEPT MEANINGFUL ---

        [HarmonyPrefix, HarmonyPatch(typeof(InventoryGui), "UpdateCharacterStats")]
        private static void PvpToggleFollows(InventoryGui __instance)
        {
            // Before the game refreshes the panel, the toggle is set to the forced value without
            // firing its change handler.
            bool want;
            if (__instance == null || __instance.m_pvp == null || !Forced(out want)) return;
            if (__instance.m_pvp.isOn != want) __instance.m_pvp.SetIsOnWithoutNotify(want);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(InventoryGui), "UpdateCharacterStats")]
        private static void PvpToggleLocked(InventoryGui __instance)
        {
            // After the refresh, the toggle is made non-interactable while a mode forces PvP.
            bool want;
            if (__instance != null && __instance.m_pvp != null && Forced(out want))
                __instance.m_pvp.interactable = false;
        }

        // --- WHERE YOU HAVE BEEN ---

        [HarmonyPrefix, HarmonyPatch(typeof(Minimap), "UpdateLocationPins")]
        private static void LocationPinsStart() { _inMinimap = true; }

        /// <summary>
        /// Cleared even if the update throws, so later GetLocationIcons calls are not filtered by
        /// mistake.
        /// </summary>
        [HarmonyFinalizer, HarmonyPatch(typeof(Minimap), "UpdateLocationPins")]
        private static Exception LocationPinsDone(Exception __exception) { _inMinimap = false; return __exception; }

        /// <summary>
        /// True only during Minimap.UpdateLocationPins.
        /// </summary>
        private static bool _inMinimap;

        // Only for what the map asks for while it updates its location pins.
        [HarmonyPostfix, HarmonyPatch(typeof(ZoneSystem), "GetLocationIcons")]
        private static void HidePlaces(Dictionary<Vector3, string> icons)
        {
            // Calls made outside the minimap update, such as FindPlaces, get the full set.
            if (!_inMinimap || icons == null || icons.Count == 0) return;

            string mode = PlaceMode;
            if (mode != OnceThere && mode != Hidden) return;

            Player player = Player.m_localPlayer;
            List<Vector3> gone = new List<Vector3>();

            foreach (KeyValuePair<Vector3, string> pair in icons)
            {
                if (!Kept(pair.Value)) continue;

                // Hidden removes every kept place; "Once you have been there" removes those not
                // yet seen.
                if (mode == Hidden) gone.Add(pair.Key);
                else if (!Seen(player, pair.Key)) gone.Add(pair.Key);
            }

            // Keys are removed after the loop, because a dictionary cannot be changed while it is
            // being enumerated.
            foreach (Vector3 at in gone) icons.Remove(at);
        }
    }
}
